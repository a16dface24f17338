using System.Xml.Serialization;

namespace ODB
{
    public class VariableOPC
    {
        /// <summary>
        /// Constructor buit
        /// </summary>
        public VariableOPC() { }

        /// <summary>
        /// Constructor principal
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="idConnector"></param>
        /// <param name="freqLlegir"></param>
        public VariableOPC(string nodeID, string idConnector, int freqLlegir)
        {
            NodeID = nodeID;
            ConnectorID = idConnector;
            // This is a period, not a rate: 1000 means one read per second.
            FrequenciaLlegir = freqLlegir;
        }

        /// <summary>
        /// NodeID que ens retorna Kepware en l'arbre d'etiquetes
        /// </summary>
        [XmlAttribute]
        public string NodeID { get; set; }

        /// <summary>
        /// ID de Connector OPC en el que tenim a dins la variable
        /// </summary>
        [XmlAttribute]
        public string ConnectorID { get; set; }

        /// <summary>
        /// Periode de captura en ms
        /// </summary>
        [XmlAttribute]
        public int FrequenciaLlegir { get; set; }

        /// <summary>
        /// Aquesta funció retorna el nom de la variable pel traçador i en les coses pùbliques
        /// </summary>
        [XmlIgnore]
        public string IDVariable { get { return ObtenirID(ConnectorID, NodeID); } }

        /// <summary>
        /// Aquesta funcio retorna el nom d'una variable que utilitzem per tota la resta del programa, sempre es generarà el mateix nom per una mateixa 
        /// combinació de connector i node ID, per tant hem de fer servir aquest mètode per obtenir la informació referent a una variable OPC que tenim a 
        /// totes les classes referents a la serialització de l'arxiu de configuració
        /// </summary>
        /// <param name="idConnector"></param>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public static string ObtenirID(string idConnector, string nodeID)
        {
            // This is plain concatenation with no escaping, e.g. connector "C1" and node
            // "ns=2;s=Tag" give "C1_ns=2;s=Tag". IDVariable calls this on every get, so it follows
            // later changes to ConnectorID or NodeID.
            return idConnector + "_" + nodeID;
        }
    }
}
