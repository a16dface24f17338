/*
 * Camera settings that add an API identifier and, optionally, where exported files are copied,
 * serialized to XML. Only the four-argument constructor builds the copy settings; the others leave
 * CopiaFitxerExportat null.
 */
using System.Xml.Serialization;

namespace ODB
{
    public class ConfiguracioCameraAxxon : ConfiguracioCamera
    {
        [XmlAttribute]
        public string ApiID { get; set; }

        public CopiaFitxerExportat CopiaFitxerExportat { get; set; }

        public ConfiguracioCameraAxxon()
        {

        }

        public ConfiguracioCameraAxxon(string ApiID)
        {
            this.ApiID = ApiID;
        }

        public ConfiguracioCameraAxxon(string ApiID, string origen, string desti, string temporal)
        {
            this.ApiID = ApiID;
            this.CopiaFitxerExportat = new CopiaFitxerExportat()
            {
                Origen = origen,
                Desti = desti,
                Temporal = temporal
            };
        }


    }
}
