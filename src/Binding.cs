using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ODB
{
    public class Binding
    {
        /// <summary>
        /// This constructor leaves both collections null; every subclass constructor shown here
        /// creates them instead.
        /// </summary>
        public Binding()
        {

        }

        /// <summary>
        /// Columnes de la base de dades amb les que podremos fer el binding
        /// </summary>
        [XmlElement(ElementName = "VariableBDD")]
        public ObservableCollection<VariableBDDXML> VariablesBDD { get; set; }

        [XmlElement(ElementName = "VariablesEscriureBDD")]
        public ObservableCollection<string> VariablesEscriureBDD { get; set; }
    }
}
