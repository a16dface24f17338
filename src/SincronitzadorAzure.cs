using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Auth;
using System;
using System.IO;
using System.Linq;
using DrabetecTools;

namespace ODB
{
    /// <summary>
    /// Uploads every file under the configured local folder to an Azure blob container and deletes
    /// each local file once it is uploaded.
    /// </summary>
    public class SincronitzadorAzure
    {
        #region Propietats
        /// <summary> Obté la configuració del sincronitzador. </summary>
        /// <returns> Retorna la configuració del sincronitzador. </returns>
        public ConfiguracioSincronitzador ConfigSinc
        {
            get { return ODB.Config.SincronitzadorAzure; }
        }
        #endregion
        #region Constructor
        public SincronitzadorAzure()
        {

        }
        #endregion

        #region Función

        /// <summary> (Aquesta funció es cridara per sincronitzar tots els fitxers de la carpeta local amb el compte de storage al que es cridi.) Sincroniza videos. </summary>
        public void SincronitzarVideos()
        {
            try
            {
                // The storage client is only built when the folder or its subfolders hold at least
                // one file. A missing folder throws and is logged under VIDEO.
                if (Directory.GetFiles(ConfigSinc.PathCarpetaLocal, "*.*", SearchOption.AllDirectories).Count() > 0)
                {

                    SincronitzarCarpeta();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message, LMType.VIDEO, LMLevel.ERROR);
            }
        }


        #endregion

        #region Funciones
        /// <summary> Obtenir compte azure. </summary>
        /// <returns> Retorna el compte d'azure al que s'ha de pujar el video. </returns>
        private CloudStorageAccount ObtenirCompteAzure()
        {
            // A configured BlobEndpoint takes precedence, with the queue, table and file endpoints
            // left null. Otherwise the default endpoints are derived from the account name over
            // HTTPS.
            if (!string.IsNullOrEmpty(ConfigSinc.BlobEndpoint))
                return new CloudStorageAccount(new StorageCredentials(ConfigSinc.AccountName, ConfigSinc.AccountKey), new Uri(ConfigSinc.BlobEndpoint), null, null, null);
            return new CloudStorageAccount(new StorageCredentials(ConfigSinc.AccountName, ConfigSinc.AccountKey), useHttps: true);
        }

        /// <summary> Sincronitza carpeta. </summary>
        private void SincronitzarCarpeta()
        {
            // Client.
            CloudBlobClient sincClient = ObtenirCompteAzure().CreateCloudBlobClient();
            try
            {
                // Aconseguim el container del nostre storage 
                var container = sincClient.GetContainerReference(ConfigSinc.NomContenidor);
                // The container is created on first use, and its access is set to private on every
                // sync.
                container.CreateIfNotExists();
                // Potser no l'utilitzarem
                container.SetPermissions(
                    new BlobContainerPermissions
                    {
                        PublicAccess = BlobContainerPublicAccessType.Off
                    });

                // Per cada arxiu dins de la carpeta
                foreach (var file in Directory.GetFiles(ConfigSinc.PathCarpetaLocal, "*.*", SearchOption.AllDirectories))
                {

                    // The blob name is the path relative to the local folder with '/' separators,
                    // e.g. "cam1\a.mp4" becomes "cam1/a.mp4". Every file is tagged video/mp4
                    // whatever its extension.
                    var blob = container.GetBlockBlobReference(Path.GetRelativePath(ConfigSinc.PathCarpetaLocal, file).Replace('\\', '/'));
                    blob.Properties.ContentType = "video/mp4";
                    blob.UploadFromFile(file);
                    Console.WriteLine("Uploaded " + Path.GetFileName(file));
 
                    // The file is deleted only after UploadFromFile returns. A failed upload
                    // throws before the delete and ends the loop, so the remaining files stay for
                    // the next call.
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log.Write(L10n.T("Error pujant arxius a azure. Error: {0}", ex.Message), LMType.BDD, LMLevel.ERROR);
            }

        }

        #endregion

    }
}
