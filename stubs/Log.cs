// Stand-in for the TV server's log (TvLibrary.Log), which can't be had: writes to standard error.
using System;

namespace TvLibrary.Log
{
    public static class Log
    {
        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
