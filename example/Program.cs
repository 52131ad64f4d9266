/*
 * Serves the Manager plug-in over HTTP on localhost, at the port given as the first argument or
 * 8080. Manager is initialised once with a null controller before listening starts, and requests
 * are then handled one at a time. A request gets the media stream only when its path is "/" plus
 * manager.Name and Process returns OK; every other request gets 404.
 */
using System;
using System.IO;
using System.Net;
using ChannelList;
using StreamTv2;

namespace Example
{
    /// <summary>
    /// Does the streaming web host's part: a request for the plug-in's Name goes to Process,
    /// any other path or a NotFound answers 404.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // A non-numeric argument makes int.Parse throw before anything listens.
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var manager = new Manager();
            manager.Initialize(null);

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Listening on http://localhost:{0}/", port);

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var clientId = request.RemoteEndPoint.ToString();
                var details = new RequestDetails { Query = request.QueryString, HostName = request.Url.Host, ServerPort = request.Url.Port };
                Stream media;
                string mime;

                // Because of the &&, Process runs only for the plug-in's path, so media and mime
                // are read only after it has run and returned OK.
                if (request.Url.AbsolutePath == "/" + manager.Name && manager.Process(clientId, details, out media, out mime) == ErrorCode.OK)
                {
                    context.Response.ContentType = mime;
                    media.CopyTo(context.Response.OutputStream, manager.BufferSize(clientId));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }
    }
}
