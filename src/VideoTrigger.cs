/*
 * One trigger rule: the tag value to match and the camera to use. VariableBDDXML treats a Value of
 * -1 as a match for any value.
 */
using System.Xml.Serialization;

namespace ODB
{
    public class VideoTrigger
    {
        // value a buscar
        [XmlAttribute]
        public int Value { get; set; }

        // 0, 1, 2...
        [XmlAttribute]
        public int Camera { get; set; }

        public VideoTrigger()
        {
           
        }

        public VideoTrigger(int value, int camera)
        {
            Value = value;
            Camera = camera;
        }
    }
}
