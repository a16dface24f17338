/*
 * Describes a machine type for XML, keeping a localized display name that follows its name.
 */
using System.Xml.Serialization;
using DrabetecTools;

namespace ODB
{
    public class TipusMaquina
    {
        [XmlIgnore]
        string nom;

        [XmlIgnore]
        string nomVisible;

        [XmlAttribute]
        public int ID { get; set; }

        [XmlAttribute]
        public string Nom
        {
            get => nom;
            set
            {
                // Setting the same name again skips the lookup; a new name is translated at once
                // through L10n, so NomVisible stays in step with Nom.
                if (nom == value) return;
                nom = value;
                nomVisible = L10n.T(nom);
            }
        }

        [XmlAttribute]
        public string PrefixMaquina { get; set; }

        [XmlIgnore]
        public string NomVisible => nomVisible;

    }
}
