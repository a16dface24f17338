using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODB
{
    public class VariableTCP
    {
        /// <summary>
        /// Constructor buit
        /// </summary>
        public VariableTCP()
        {

        }

        /// <summary>
        /// Constructor principal
        /// </summary>
        /// <param name="connectorId"></param>
        /// <param name="type"></param>
        /// <param name="index"></param>
        /// <param name="nom"></param>
        public VariableTCP(string connectorId, System.Type type, int index, string nom)
        {
            // Neither constructor sets Disparador, Guardar or VariablesDispara. VariablesDispara
            // stays null unless the XML fills it.
            ConnectorId = connectorId;
            // Only the type's name is kept, e.g. typeof(int) gives "System.Int32". A null type
            // throws NullReferenceException here.
            Type = type.ToString();
            Index = index;
            Nom = nom;
        }

        /// <summary>
        /// UID del device dintre del connector
        /// </summary>
        [XmlElement]
        public string ConnectorId { get; set; }

        /// <summary>
        /// Tipus de variable amb la que estem treballant
        /// </summary>
        [XmlElement]
        public string Type { get; set; }

        /// <summary>
        /// Posiciño de l'array de tags del device en el que es guarda la variable
        /// </summary>
        [XmlElement]
        public int Index { get; set; }

        /// <summary>
        /// Nom del tag a la posició index del device, només s'utilitza per mostrar les coses a la GUI
        /// </summary>
        [XmlElement]
        public string Nom { get; set; }

        /// <summary>
        /// Identificador d'escritura del valor del tag. Escolta els canvis per disparar recerca d'imatges o per captuyrar imatge posterior
        /// </summary>
        [XmlElement]
        public string Disparador { get; set; }

        /// <summary>
        /// En certes ocasions, per traçabilitats complexes jo pot tenir altres variables que captura un algorisme per guardar-les amb
        /// les imatges de la maquina
        /// </summary>
        [XmlElement]
        public string Guardar { get; set; }

        /// <summary>
        /// Variables que es disparen en l'opció de captura posterior amb el seu delay inclos
        /// </summary>
        public List<Variable> VariablesDispara { get; set; }

    }
}
