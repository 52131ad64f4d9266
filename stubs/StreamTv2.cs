// Stand-in for the streaming web host's plug-in interface (StreamTv2), which can't be had:
// only the members that Manager implements and the example calls.
using System.Collections.Specialized;
using System.IO;
using TvControl;

namespace StreamTv2
{
    public interface IWebService
    {
        string Name { get; }

        int BufferSize(string clientId);

        void ClientDisconnected(string clientId);

        void HeartBeat(string clientId);

        bool HeatbeatRequired(string clientId);

        void Initialize(IController tvController);

        ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime);
    }

    public class RequestDetails
    {
        public NameValueCollection Query { get; set; }

        public string HostName { get; set; }

        public int ServerPort { get; set; }
    }

    public enum ErrorCode
    {
        OK,
        NotFound
    }
}
