// Stand-in for the TV server's controller (TvControl), which can't be had: Manager only keeps it.
namespace TvControl
{
    public interface IController
    {
    }
}
