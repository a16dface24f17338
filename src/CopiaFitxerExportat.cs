/*
 * Holds the origin, destination and temporary paths plus a day count for copying exported files,
 * each written as an XML attribute; the day count starts at zero.
 */
using System.Xml.Serialization;

namespace ODB
{
    public class CopiaFitxerExportat
    {
        [XmlAttribute]
        public string Origen { get; set; }

        [XmlAttribute]
        public string Desti { get; set; }

        [XmlAttribute]
        public string Temporal { get; set; }

        [XmlAttribute]
        public int DiesMaximsLocal { get; set; }

        public CopiaFitxerExportat()
        {

        }
    }
}
