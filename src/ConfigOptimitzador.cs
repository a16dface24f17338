/*
 * Holds one optimization's XML settings: the source and destination tables, the maximum gap in
 * minutes (default 10) exposed as a TimeSpan, and the names of the trigger variables.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODB
{
    public class ConfigOptimitzador
    {
        [XmlAttribute]
        public string TaulaOriginal { get; set; }
        [XmlAttribute]
        public string TaulaDefinitiva { get; set; }
        [XmlIgnore]
        public TimeSpan DuracioMaximaEstat => TimeSpan.FromMinutes(DuracioMaximaEstatXml);
        [XmlAttribute]
        public int DuracioMaximaEstatXml { get; set; } = 10;
        public List<string> VariablesTrigger { get; set; } = new List<string>();
    }
}
