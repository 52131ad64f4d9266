// Stand-in for the TV server's database library (TvDatabase), which can't be had: in place of
// the database server it reads TvDatabase.xml from the current directory afresh on each call,
// one element a row: <channel idChannel displayName isTv isRadio/>,
// <program idChannel title startTime endTime/>, <channelgroup idGroup groupName/> and
// <groupmap idGroup idChannel/>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TvDatabase
{
    public class Channel
    {
        public int IdChannel { get; private set; }

        public string DisplayName { get; private set; }

        public bool IsTv { get; private set; }

        public bool IsRadio { get; private set; }

        public Program CurrentProgram
        {
            get
            {
                var now = DateTime.Now;

                return (from program in TvBusinessLayer.Rows("program")
                        where (int)program.Attribute("idChannel") == IdChannel && (DateTime)program.Attribute("startTime") <= now && now < (DateTime)program.Attribute("endTime")
                        select new Program { Title = (string)program.Attribute("title") }).FirstOrDefault();
            }
        }

        public static List<Channel> ListAll()
        {
            return (from channel in TvBusinessLayer.Rows("channel")
                    select new Channel
                    {
                        IdChannel = (int)channel.Attribute("idChannel"),
                        DisplayName = (string)channel.Attribute("displayName"),
                        IsTv = (bool)channel.Attribute("isTv"),
                        IsRadio = (bool)channel.Attribute("isRadio")
                    }).ToList();
        }
    }

    public class Program
    {
        public string Title { get; internal set; }
    }

    public class ChannelGroup
    {
        internal int IdGroup { get; set; }

        public IList<GroupMap> ReferringGroupMap()
        {
            return (from groupMap in TvBusinessLayer.Rows("groupmap")
                    where (int)groupMap.Attribute("idGroup") == IdGroup
                    select new GroupMap { IdChannel = (int)groupMap.Attribute("idChannel") }).ToList();
        }
    }

    public class GroupMap
    {
        public int IdChannel { get; internal set; }
    }

    public class TvBusinessLayer
    {
        public ChannelGroup GetGroupByName(string name)
        {
            return (from channelGroup in Rows("channelgroup")
                    where (string)channelGroup.Attribute("groupName") == name
                    select new ChannelGroup { IdGroup = (int)channelGroup.Attribute("idGroup") }).FirstOrDefault();
        }

        internal static IEnumerable<XElement> Rows(string name)
        {
            return XDocument.Load("TvDatabase.xml").Root.Elements(name);
        }
    }
}
