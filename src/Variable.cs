/*
 * A named variable whose name is read and written as an XML attribute.
 */
using System.Xml.Serialization;

namespace ODB
{
    public class Variable
    {
        [XmlAttribute]
        public string Nom { get; set; }

        public Variable()
        {

        }

        public Variable(string nom)
        {
            Nom = nom;
        }
    }
}
