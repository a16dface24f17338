using System.Xml.Serialization;

namespace ODB
{
    /// <summary>
    /// Settings for the Azure video uploader. XmlSerializer reads them from XML attributes: each
    /// public field maps to the attribute with the same name.
    /// </summary>
    public class ConfiguracioSincronitzador
    {
        /// <summary> Nom del compte de Storage a Azure. </summary>
        [XmlAttribute]
        public string AccountName;

        /// <summary> Contrasenya del compte de Storage a Azure. </summary>
        [XmlAttribute]
        public string AccountKey;

        /// <summary> Nom del container que utilitzarem del nostre compte a on pujarem els videos. </summary>
        [XmlAttribute]
        public string NomContenidor;

        /// <summary> Ruta de la carpeta local a on el sincronitzador agafa el video. </summary>
        [XmlAttribute]
        public string PathCarpetaLocal;

        /// <summary> L'enllaç azure </summary>
        [XmlAttribute]
        public string EnllacAzure;

        /// <summary> Punt d'accés dels blobs (per exemple Azurite en aquesta màquina); buit: els punts públics d'Azure. </summary>
        [XmlAttribute]
        public string BlobEndpoint;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It creates the object and then fills
        /// the fields from the attributes.
        /// </summary>
        public ConfiguracioSincronitzador()
        {

        }

        /// <summary> (Aquesta funció s'utilitza per inicialitzar un objecte de configuració del sincronitzador amb els paràmetres necessaris per pujar un video a azure.) Inicialitza una nova instància del <see cref="ConfiguracioSincronitzador"/> class. </summary>
        /// <param name= "accountName"> El nom del compte de blobstorage en el que es vol pujar el video </param>
        /// <param name= "accountKey"> La clau del compte de blobstorage en el que es vol pujar el video </param>
        /// <param name= "nomContenidor"> El nom del contenidor on es guardarà el video. </param>
        /// <param name= "pathCarpetaLocal"> El path de la localització local del video que volem guardar </param>
        /// <param name= "diesMaxims"> La quantitat de dies de duració que té el link per descarregar el vídeo. </param>
        /// <param name= "enllac"> El enllaç </param>
        public ConfiguracioSincronitzador(string accountName, string accountKey, string nomContenidor, string pathCarpetaLocal, int diesMaxims, string enllac)
        {
            AccountName = accountName;
            AccountKey = accountKey;
            NomContenidor = nomContenidor;
            PathCarpetaLocal = pathCarpetaLocal;
            // The link is used as a prefix: exported file names are appended to it directly.
            EnllacAzure    = enllac;
        }


    }
}
