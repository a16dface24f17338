/*
 * Holds the video triggers for one database column, written as a VideoTriggers element with one
 * VideoTrigger child per trigger. The constructor creates an empty list, so a new object starts
 * with no triggers rather than null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODB
{
    public class VideoConfiguration
    {
        public VideoConfiguration()
        {
            VideoTriggers = new List<VideoTrigger>();
        }

        [XmlAttribute]
        public string TriggersVideo { get; set; }

        // cada valor té les coses relacionades amb triggers
        [XmlArray("VideoTriggers")]
        [XmlArrayItem(typeof(VideoTrigger), ElementName = "VideoTrigger")]
        public List<VideoTrigger> VideoTriggers { get; set; }
    }
}
