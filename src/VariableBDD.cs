using System.Xml.Serialization;

namespace ODB
{
    public class VariableBDD
    {
        public VariableBDD() { }

        /// <summary>
        /// The nomOPC argument is stored in IDVariableOPC; no separate name field exists.
        /// </summary>
        public VariableBDD(string nomBDD, string nomOPC)
        {
            NomBDD = nomBDD;
            IDVariableOPC = nomOPC;
        }

        /// <summary>
        /// Nom de la variable a la Base de Dades
        /// </summary>
        [XmlAttribute]
        public string NomBDD { get; set; }

        /// <summary>
        /// Identificador de la variable OPC amb la que estem fent el binding actual
        /// </summary>
        [XmlAttribute]
        public string IDVariableOPC { get; set; }
    }
}
