/*
 * Serves a channel listing: Process reads query options, builds an XML document of TV and radio
 * channels from the TV database, and returns it as an in-memory stream with a MIME type. If a
 * stylesheet named after the requested format exists in the transform folder, the document is run
 * through it; otherwise the raw XML is returned. Helpers filter channels by group and by a running
 * item count, build each channel's stream link, and resolve MIME types from the Windows registry
 * before falling back to a fixed table.
 */
using System;
using System.Linq;
using System.Xml;
using StreamTv2;
using TvLibrary.Log;
using TvControl;
using TvDatabase;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Xsl;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ChannelList
{
    public class Manager : IWebService
    {
        /// <summary>
        /// Set by Initialize and not read anywhere else in this class.
        /// </summary>
        private IController controller = null;

        public string Name
        {
            get { return "ChannelList"; }
        }

        public int BufferSize(string clientId)
        {
            return 4096;
        }

        public void ClientDisconnected(string clientId)
        {

        }

        public void HeartBeat(string clientId)
        {

        }

        /// <summary>
        /// Always false, so HeartBeat and ClientDisconnected have nothing to track per client.
        /// </summary>
        public bool HeatbeatRequired(string clientId)
        {
            return false;
        }

        public void Initialize(IController tvController)
        {
            this.controller = tvController;
        }

        /// <summary>
        /// Returns OK with a stream positioned at 0 on success, and NotFound with null media and
        /// mime on any failure, including a failed stylesheet load or transform.
        /// </summary>
        public ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime)
        {
            bool tv = false;
            bool radio = false;
            bool rtsp = false;
            string groupName = "";
            int startListingFrom = 0;
            int items = 0;
            string format = "rss";

            // A missing or unparsable flag counts as false, so "yes" or "1" do not turn a list on.
            if (!bool.TryParse(details.Query["radio"], out radio))
                radio = false;

            if (!bool.TryParse(details.Query["tv"], out tv))
                tv = false;

            if (!bool.TryParse(details.Query["rtsp"], out rtsp))
                rtsp = false;

            if (details.Query.AllKeys.Contains("group"))
                groupName = details.Query["group"];

            // Index is compared with channel ids, not list positions, so index=10 keeps channels
            // whose IdChannel is 10 or more.
            bool parseSuccess = details.Query.AllKeys.Contains("index") && int.TryParse(details.Query["index"], out startListingFrom);

            if (!parseSuccess)
                startListingFrom = 0;

            parseSuccess = details.Query.AllKeys.Contains("count") && int.TryParse(details.Query["count"], out items);

            if (!parseSuccess)
                items = 0;

            if (details.Query.AllKeys.Contains("format"))
                format = details.Query["format"];

            // Quotes are stripped before the name is used as a group lookup.
            groupName = groupName.Replace("\"", "");
            groupName = groupName.Replace("'", "");

            // Asking for neither kind lists both, the same as asking for both.
            if (!radio && !tv)
            {
                radio = true;
                tv = true;
            }

            string transformFolder = string.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot\transform",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // The format value becomes part of a file name, so format=html looks for
            // ChannelList.html.xslt; IsInFolder later checks that the resolved path stays inside
            // the transform folder.
            string transformPath = string.Format(@"{0}\ChannelList.{1}.xslt", transformFolder, format);

            int currentChannelCount = 0;

            var pStream = new MemoryStream();

            var oXmlSettings = new XmlWriterSettings();
            oXmlSettings.Encoding = Encoding.UTF8;
            oXmlSettings.ConformanceLevel = ConformanceLevel.Auto;
            oXmlSettings.CheckCharacters = true;
            oXmlSettings.Indent = true;

            var xmlWriter = XmlWriter.Create(pStream, oXmlSettings);
            xmlWriter.Flush();
            pStream.Position = 0;

            try
            {
                // XElement enumerates each query as it is built, TV first and then radio, and both
                // share currentChannelCount. The count limit therefore applies to the combined
                // list: with count=3 and two matching TV channels, only one radio channel is
                // added. CheckItemCount sits last in each where clause, so only channels that pass
                // every other filter use up the count.
                var document = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("channellisting",
                            new XElement("information",
                                new XElement("title", "TvServer"),
                                new XElement("link", new UriBuilder("http", details.HostName, details.ServerPort, details.Query["channelListUrl"]).Uri.ToString()),
                                new XElement("description", "MediaPortal TvServer Channel Listing"),
                                new XElement("copyright", "Rights reserved until I have determined what needs to be put here."),
                                new XElement("ttl", 1),
                                new XElement("pubdate", DateTime.Now.ToString("r"))),
                            new XElement("channels",
                                (from channel in TvDatabase.Channel.ListAll() as List<Channel>
                                 orderby channel.IdChannel
                                 where tv && channel.IsTv && CheckChannelGroup(channel, groupName) && channel.IdChannel >= startListingFrom && CheckItemCount(items, ref currentChannelCount)
                                 select new XElement("channel",
                                     new XAttribute("type", "Television"),
                                     new XElement("title", channel.DisplayName),
                                     new XElement("link", GetCompleteLink(channel.IdChannel, "http", details.HostName, details.ServerPort, details.Query["timeshiftUrl"], rtsp).Uri.ToString()),
                                     new XElement("description", GetDescription(channel)),
                                     new XElement("guid", new XAttribute("ispermalink", false), new XText(Guid.NewGuid().ToString())),
                                     new XElement("pubdate", DateTime.Now.ToString("r"))
                                )
                             ),
                             (from channel in TvDatabase.Channel.ListAll() as List<Channel>
                              orderby channel.IdChannel
                              where radio && channel.IsRadio && CheckChannelGroup(channel, groupName) && channel.IdChannel >= startListingFrom && CheckItemCount(items, ref currentChannelCount)
                              select new XElement("channel",
                                     new XAttribute("type", "Radio"),
                                     new XElement("title", channel.DisplayName),
                                     new XElement("link", GetCompleteLink(channel.IdChannel, "http", details.HostName, details.ServerPort, details.Query["timeshiftUrl"], rtsp).Uri.ToString()),
                                     new XElement("description", GetDescription(channel)),
                                     new XElement("guid", new XAttribute("ispermalink", false), new XText(Guid.NewGuid().ToString())),
                                     new XElement("pubdate", DateTime.Now.ToString("r"))
                              )
                            )
                         )
                     )
                );

                XslCompiledTransform transform;

                // Without a matching stylesheet, the request still succeeds and returns the
                // untransformed XML.
                if (IsInFolder(transformPath, transformFolder) && File.Exists(transformPath))
                {
                    transform = new XslCompiledTransform();

                    try
                    {
                        using (var stylesheetReader = XmlReader.Create(transformPath))
                            transform.Load(stylesheetReader);

                        // The transform writes into the same XmlWriter and MemoryStream that the
                        // untransformed path uses.
                        transform.Transform(document.CreateReader(), xmlWriter);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("StreamTv: Plugin: ChannelList - Transform File Failed: {0}", ex);

                        media = null;
                        mime = null;

                        return ErrorCode.NotFound;
                    }

                    // Closing the writer flushes its buffer into pStream; the position is then
                    // rewound so the caller reads from the start.
                    xmlWriter.Close();
                    pStream.Position = 0;

                    media = pStream;
                    mime = GetMimeType(format);

                    return ErrorCode.OK;
                }
                else
                {
                    document.Save(xmlWriter);
                    xmlWriter.Close();
                    pStream.Position = 0;

                    media = pStream;
                    mime = GetMimeType("xml");

                    return ErrorCode.OK;
                }
            }
            catch (Exception ex)
            {
                Log.Error("StreamTv: Plugin: ChannelList - Channel Listing Failed: {0}", ex);

                media = null;
                mime = null;

                return ErrorCode.NotFound;
            }
        }

        /// <summary>
        /// An empty title gives an empty string, and an exception gives null, which XElement turns
        /// into an empty description element.
        /// </summary>
        private string GetDescription(Channel channelInformation)
        {
            try
            {
                if (String.IsNullOrEmpty(channelInformation.CurrentProgram.Title) == true)
                    return "";
                else
                    return channelInformation.CurrentProgram.Title;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A blank group name, or a name that matches no group, lets every channel through; only an
        /// existing group narrows the list. Each call creates a TvBusinessLayer and looks the group
        /// up again, once for every channel.
        /// </summary>
        private bool CheckChannelGroup(Channel channelInformation, string group)
        {
            if (string.IsNullOrEmpty(group.Trim()))
                return true;

            var businessLayer = new TvBusinessLayer();
            var channelGroup = businessLayer.GetGroupByName(group);

            if (channelGroup != null)
            {
                IList<GroupMap> groupMaps = channelGroup.ReferringGroupMap();

                // Membership means at least one group map refers to this channel's id.
                if (groupMaps.Count(o => o.IdChannel == channelInformation.IdChannel) >= 1)
                    return true;

                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Relative path comes from the timeshiftUrl query value. The rtsp flag is added only when
        /// true, and bool formats as "True", giving "?ChannelId=5&amp;rtsp=True".
        /// </summary>
        private UriBuilder GetCompleteLink(int channelId, string scheme, string hostName, int port, string relativePath, bool rtsp)
        {
            if (rtsp)
                return new UriBuilder(scheme, hostName, port, relativePath, string.Format("?ChannelId={0}&rtsp={1}", channelId, rtsp));

            return new UriBuilder(scheme, hostName, port, relativePath, string.Format("?ChannelId={0}", channelId));
        }

        /// <summary>
        /// Any exception while resolving either path, such as a malformed path, counts as not
        /// inside the folder.
        /// </summary>
        private static bool IsInFolder(string path, string folder)
        {
            try
            {
                // A separator is appended so that a sibling such as "transformX" does not match
                // "transform" as a prefix.
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);

                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A limit of 0 means unlimited and leaves the counter unchanged. With a limit of 2, the
        /// counter goes 0→1 and 1→2 with true results, and every later call returns false.
        /// </summary>
        private bool CheckItemCount(int numberToShow, ref int currentCount)
        {
            if (numberToShow == 0)
                return true;

            // The counter is passed by ref so that every call from both queries in Process
            // advances the same total.
            if (currentCount < numberToShow)
            {
                currentCount++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registry entries are checked first and the built-in table is used only when none
        /// matches.
        /// </summary>
        private string GetMimeType(string extension)
        {
            string lowerExtension = extension.ToLower();
            // Each subkey name under this key is a content type, and its Extension value holds the
            // file extension it maps to.
            using (RegistryKey contentTypes = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type"))
            {
                foreach (string contentType in contentTypes.GetSubKeyNames())
                {
                    using (RegistryKey contentTypeKey = contentTypes.OpenSubKey(contentType))
                    {
                        // The registry writes each extension with its leading dot.
                        if (("." + lowerExtension).Equals(contentTypeKey.GetValue("Extension")))
                            return contentType;
                    }
                }
            }

            // This switch uses the original extension without lowering it, so "RSS" reaches the
            // fallback below rather than "application/rss+xml".
            switch (extension)
            {
                case "rss":
                    return "application/rss+xml";
                case "xml":
                    return "application/xml";
                case "html":
                    return "text/html";
            }

            // Returned for any extension with neither a registry entry nor a built-in case.
            return "unknown/unknown";
        }
    }
}
