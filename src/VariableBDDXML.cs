using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODB
{
    /// <summary>
    /// XML-serialised binding target: the database variable Nom in table Taula, plus its video
    /// trigger settings.
    /// </summary>
    public class VariableBDDXML
    {
        /// <summary>
        /// Parameterless constructor required by XmlSerializer.
        /// </summary>
        public VariableBDDXML()
        {

        }

        public VariableBDDXML(string nom, string taula)
        {
            Nom = nom;
            Taula = taula;
        }

        /// <summary>
        /// Classe que conté les configuracions relativaces am video triggers
        /// </summary>
        private VideoConfiguration videoConfiguration = new VideoConfiguration();
        public VideoConfiguration VideoConfiguration
        {
            get { return videoConfiguration; }
            set { videoConfiguration = value; }
        }

        /// <summary>
        /// Nom de la variable de la base de dades a la que estem fent binding
        /// </summary>
        [XmlAttribute]
        public string Nom { get; set; }
        /// <summary>
        /// Nom de la taula de la base de dades a la que estem fent binding
        /// </summary>
        [XmlAttribute]
        public string Taula { get; set; }

        /// <summary>
        /// Obtenim la llista de valors que son actius en el valor passat com a parametre
        /// </summary>
        /// <param name="value">Valor actiu a comprovar, per exemple "3"</param>
        /// <returns>La llista nomès conte la llista de valors que estan actius</returns>
        public List<VideoTrigger> ValueTriggersVideo(string value)
        {
            // Returns an empty list, never null, when nothing matches.
            List<VideoTrigger> list = new List<VideoTrigger>();
            foreach (VideoTrigger videoTrigger in videoConfiguration.VideoTriggers)
            {
                // Because of short-circuiting, a -1 wildcard matches without parsing. A
                // non-numeric value makes int.Parse throw, the empty catch skips that trigger, and
                // only wildcards match.
                try
                {
                    // si el valor és el que se passa per paràmetre ho afegim
                    // si el valor és -1 el valor triggers video és qualsevol
                    if (videoTrigger.Value == -1 || videoTrigger.Value == int.Parse(value))
                    {
                        list.Add(videoTrigger);
                    }
                }
                catch (System.Exception)
                {

                }
            }
            return list;
        }
    }

}
