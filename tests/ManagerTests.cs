/*
 * Drives Manager.Process against a small channel table that the constructor writes to
 * TvDatabase.xml before each test, since xUnit builds a new instance per test. The Process helper
 * runs each request through a fresh, initialised Manager as host localhost, port 8080, and reads
 * the answer as text. The tests check the order and filtering of the listing, the links and
 * descriptions it builds, the stylesheet chosen by format with its mime type, and what a broken or
 * out-of-folder stylesheet gives. TransformFolder finds the stylesheet folder from Manager.cs's
 * source text.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using ChannelList;
using StreamTv2;
using Xunit;

namespace Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Rows are out of id order and the names sort differently from the ids, so the expected
        /// order Tv Two, Tv Three, Radio One, Radio Four shows TV before radio, each by id. Only
        /// News spans the present; Over has ended. Group Fav maps channels 3 and 1.
        /// </summary>
        private const string Database = @"<tvdatabase>
  <channel idChannel='1' displayName='Radio One' isTv='false' isRadio='true'/>
  <channel idChannel='3' displayName='Tv Three' isTv='true' isRadio='false'/>
  <channel idChannel='2' displayName='Tv Two' isTv='true' isRadio='false'/>
  <channel idChannel='4' displayName='Radio Four' isTv='false' isRadio='true'/>
  <program idChannel='2' title='News' startTime='2000-01-01T00:00:00' endTime='2100-01-01T00:00:00'/>
  <program idChannel='3' title='Over' startTime='2000-01-01T00:00:00' endTime='2001-01-01T00:00:00'/>
  <channelgroup idGroup='7' groupName='Fav'/>
  <groupmap idGroup='7' idChannel='3'/>
  <groupmap idGroup='7' idChannel='1'/>
</tvdatabase>";

        public ManagerTests()
        {
            File.WriteAllText("TvDatabase.xml", Database);
        }

        [Fact]
        public void ListsTvThenRadioChannelsAsXml()
        {
            string mime, text;
            Assert.Equal(ErrorCode.OK, Process("format=xml&timeshiftUrl=stream", out mime, out text));
            var channels = XDocument.Parse(text).Descendants("channel").ToList();

            Assert.Equal("application/xml", mime);
            Assert.Equal(new[] { "Tv Two", "Tv Three", "Radio One", "Radio Four" }, channels.Select(c => (string)c.Element("title")));
            Assert.Equal("http://localhost:8080/stream?ChannelId=2", (string)channels[0].Element("link"));
            // Only channel 2 has a program running now, so the other three descriptions are empty
            // strings.
            Assert.Equal(new[] { "News", "", "", "" }, channels.Select(c => (string)c.Element("description")));

            Process("format=xml&rtsp=true", out mime, out text);
            Assert.Equal("http://localhost:8080/?ChannelId=2&rtsp=True", (string)XDocument.Parse(text).Descendants("link").ElementAt(1));
        }

        /// <summary>
        /// With the full order Tv Two, Tv Three, Radio One, Radio Four: index=3 keeps ids 3 and 4,
        /// while count=3 keeps the first three. Non-numeric index and count, an unknown group and a
        /// group of one space (%20) all leave the full list.
        /// </summary>
        [Theory]
        [InlineData("tv=true", "Tv Two,Tv Three")]
        [InlineData("radio=true", "Radio One,Radio Four")]
        [InlineData("group=Fav", "Tv Three,Radio One")]
        [InlineData("group=Nope", "Tv Two,Tv Three,Radio One,Radio Four")]
        [InlineData("group=%20", "Tv Two,Tv Three,Radio One,Radio Four")]
        [InlineData("index=3", "Tv Three,Radio Four")]
        [InlineData("count=3", "Tv Two,Tv Three,Radio One")]
        [InlineData("index=x&count=y", "Tv Two,Tv Three,Radio One,Radio Four")]
        public void QueryNarrowsTheListing(string query, string titles)
        {
            string mime, text;
            Process("format=xml&" + query, out mime, out text);

            Assert.Equal(titles, string.Join(",", XDocument.Parse(text).Descendants("channel").Select(c => (string)c.Element("title"))));
        }

        [Fact]
        public void TransformsThroughTheStylesheetOfTheFormat()
        {
            string mime, text;
            // An empty query gives the RSS format: four items under the root's channel element.
            Assert.Equal(ErrorCode.OK, Process("", out mime, out text));
            Assert.Equal("application/rss+xml", mime);
            Assert.Equal(4, XDocument.Parse(text).Root.Element("channel").Elements("item").Count());

            Assert.Equal(ErrorCode.OK, Process("format=html", out mime, out text));
            Assert.Equal("text/html", mime);
            Assert.Contains("<a href=\"http://localhost:8080/?ChannelId=2\">Tv Two</a>", text);
        }

        [Fact]
        public void BrokenStylesheetAnswersNotFoundAndLogs()
        {
            // A format picks the stylesheet ChannelList.<format>.xslt in the transform folder;
            // this one is truncated, so loading it fails.
            var stylesheet = TransformFolder() + @"\ChannelList.broken.xslt";
            File.WriteAllText(stylesheet, "<xsl:stylesheet");
            var log = new StringWriter();
            // Redirects standard error, where the log writes, so the message can be asserted.
            Console.SetError(log);
            string mime, text;

            var code = Process("format=broken", out mime, out text);
            // Deleted before the assertions, so a failed assertion still removes it.
            File.Delete(stylesheet);

            Assert.Equal(ErrorCode.NotFound, code);
            Assert.Contains("Transform File Failed", log.ToString());
        }

        [Fact]
        public void FormatOutsideTheTransformFolderGivesPlainXml()
        {
            // The stylesheet sits in the transform folder's parent.
            var stylesheet = TransformFolder() + @"\..\outside.xslt";
            File.WriteAllText(stylesheet, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'><outside/></xsl:template></xsl:stylesheet>");
            string mime, text;

            // The name resolves to folder\ChannelList.x\..\..\outside.xslt, that is the parent's
            // outside.xslt; the expected plain XML with the channellisting root shows that such a
            // format is not applied.
            var code = Process(@"format=x\..\..\outside", out mime, out text);
            File.Delete(stylesheet);

            Assert.Equal(ErrorCode.OK, code);
            Assert.Equal("application/xml", mime);
            Assert.Equal("channellisting", XDocument.Parse(text).Root.Name);
        }

        private static ErrorCode Process(string query, out string mime, out string text)
        {
            var manager = new Manager();
            manager.Initialize(null);
            // ParseQueryString decodes the query, turning %20 into a space.
            var details = new RequestDetails { Query = HttpUtility.ParseQueryString(query), HostName = "localhost", ServerPort = 8080 };
            Stream media;

            var code = manager.Process("client", details, out media, out mime);
            // The stream is read only on OK; any other code leaves text null.
            text = code == ErrorCode.OK ? new StreamReader(media).ReadToEnd() : null;

            return code;
        }

        /// <summary>
        /// The folder that Process names, read from Manager.cs as the set-up does.
        /// </summary>
        private static string TransformFolder([CallerFilePath] string testFile = "")
        {
            var source = File.ReadAllText(Path.Combine(Path.GetDirectoryName(testFile), "..", "src", "Manager.cs"));

            // CallerFilePath gives this test file's path at build time, from which Manager.cs is
            // found. The first text running from Team to transform with no double quote in it is
            // appended, after a backslash, to the common application data folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Regex.Match(source, @"Team[^""]*transform").Value;
        }
    }
}
