using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODB
{
    public class TaulaBDD
    {
        /// <summary>
        /// Both constructors start with an empty Variables list. Nom stays null in the
        /// parameterless one, which XmlSerializer uses.
        /// </summary>
        public TaulaBDD()
        {
            Nom = null;
            Variables = new List<VariableBDD>();
        }

        public TaulaBDD(string nom)
        {
            Nom = nom;
            Variables = new List<VariableBDD>();
        }

        /// <summary>
        /// Nom de la taula
        /// </summary>
        [XmlAttribute]
        public string Nom { get; set; }

        /// <summary>
        /// Llista de variables que fa servir aquesta taula
        /// </summary>
        public List<VariableBDD> Variables { get; set; }
    }
}
