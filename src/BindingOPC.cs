/*
 * Pairs one OPC variable with the database columns it feeds and the names of variables to write
 * back, all serialized to XML. Both constructors create every collection and the OPC variable, so
 * a new binding starts with empty lists rather than null.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ODB
{
    public class BindingOPC : Binding
    {
        public BindingOPC()
        {
            VariablesBDD = new ObservableCollection<VariableBDDXML>();
            VariablesEscriureBDD = new ObservableCollection<string>();
            VariableOPC = new VariableOPC();
        }
        public BindingOPC(string nodeID, string idConnector, int freqLlegir)
        {
            VariablesBDD = new ObservableCollection<VariableBDDXML>();
            VariablesEscriureBDD = new ObservableCollection<string>();
            VariableOPC = new VariableOPC(nodeID, idConnector, freqLlegir);
        }

        [XmlElement]
        public VariableOPC VariableOPC { get; set; }
    }
}
