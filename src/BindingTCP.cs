/*
 * Binds one TCP tag to the database columns it feeds and decides whether its latest value should
 * start video capture. The caller keeps PreviousValue and CurrentValue up to date; neither is
 * serialized. CurrentValueTriggersVideo then searches the columns of a given table for the first
 * one whose video triggers accept the current value.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ODB
{
    using System;

    public class BindingTCP : Binding
    {
        /// <summary>
        /// Constructor buit
        /// </summary>
        public BindingTCP()
        {
            VariablesBDD = new ObservableCollection<VariableBDDXML>();
            VariablesEscriureBDD = new ObservableCollection<string>();
            VariableTCP = new VariableTCP();
        }

        /// <summary>
        /// Constructor principal
        /// </summary>
        /// <param name="connectorId"></param>
        /// <param name="type"></param>
        /// <param name="index"></param>
        /// <param name="nom"></param>
        public BindingTCP(string connectorId, System.Type type, int index, string nom)
        {
            VariablesBDD = new ObservableCollection<VariableBDDXML>();
            VariablesEscriureBDD = new ObservableCollection<string>();
            VariableTCP = new VariableTCP(connectorId, type, index, nom);
        }

        /// <summary>
        /// Constructor a partir d'una variable TCP existent
        /// </summary>
        /// <param name="variableTCP"></param>
        public BindingTCP(VariableTCP variableTCP)
        {
            // The given object is stored by reference, so later changes to it are seen through
            // this binding.
            VariableTCP = variableTCP;
            VariablesBDD = new ObservableCollection<VariableBDDXML>();
            VariablesEscriureBDD = new ObservableCollection<string>();
        }

        [XmlElement]
        public VariableTCP VariableTCP { get; set; }

        [XmlIgnore]
        public string PreviousValue;

        [XmlIgnore]
        public string CurrentValue;

        /// <summary>
        /// Comprova el valor de triggers de video
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public VariableBDDXML CurrentValueTriggersVideo(string table)
        {
            VariableBDDXML variableBDDVideoActiva = null;

            foreach (VariableBDDXML variableBDD in VariablesBDD)
            {
                if (variableBDD.Taula == table)
                {
                    // A column is checked only on a real change since the last reading, a value
                    // other than "0", and an existing previous reading, so the first value ever
                    // seen never fires. Example: previous "0" and current "3" passes; previous
                    // null and current "3" does not.
                    if (CurrentValue != PreviousValue && CurrentValue != "0" && PreviousValue != null)
                    {
                        try
                        {
                            var list = variableBDD.ValueTriggersVideo(CurrentValue);
                            if (list != null && list.Count > 0)
                            {
                                variableBDDVideoActiva = variableBDD;
                                break;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }

            // Null means no column of the table fired for this value.
            return variableBDDVideoActiva;
        }
    }
}
