/*
 * Exports a time window of recorded video from one camera through an Axxon server's HTTP API and
 * reports the outcome through the Exported event. Export asks the server to build an AVI around
 * the alarm time, then Progress polls the export status once a second until it finishes or fails.
 * When the export is done and copy folders are configured, the file is copied locally, converted
 * to MP4 with ffmpeg, staged in the temporary folder, synchronized through SincronitzadorAzure,
 * and old local files are pruned. TaskParameters, BeginTime, EndTime, ExportId and Status are
 * instance state that Export sets and that the URI properties and Progress read.
 * CameraExporterManager creates a fresh instance for each export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Diagnostics;
using System.Timers;
using DrabetecTools;

namespace ODB.VideoCamera
{
    class AxxonCameraExporter : ICameraExporter
    {
        /// <summary>
        /// Camera settings: ApiID, Pre, Post and CopiaFitxerExportat drive the export window, the
        /// URIs and the copy step.
        /// </summary>
        public ConfiguracioCameraAxxon configuracio {get; set;}

        public event EventHandler Exported;

        public string ApiID
        {
            get
            {
                return this.configuracio.ApiID;
            }
        }


        public ExportStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string BeginTime { get; set; }
        public string EndTime { get; set; }
        public string BaseURI { get; set; }

        private readonly string baseURISenseCredencials;
        /// <summary>
        /// Holds "user:password", which is sent Base64-encoded as an HTTP Basic Authorization
        /// header on every request.
        /// </summary>
        private readonly string credencials;

        /// <summary>
        /// Combines BaseURI, the camera's ApiID and the BeginTime/EndTime stamps, so Export must
        /// set the stamps before this is read.
        /// </summary>
        public string ExportURI
        {
            get
            {
                return BaseURI + "/export/archive/" + ApiID + "/" + BeginTime + "/" + EndTime;
            }
        }

        /// <summary>
        /// ExportId holds the Location header returned by the server, so the status URI is BaseURI
        /// followed directly by that location and "/status".
        /// </summary>
        public string StatusURI
        {
            get
            {
                return BaseURI + ExportId + "/status";
            }
        }


        public bool Exporting { get; set; }
        public string ExportId { get; set; }
        public float Percentage { get; set; }

        /// <summary>
        /// Each of the three folder properties returns null when CopiaFitxerExportat is not
        /// configured.
        /// </summary>
        public string DestinationFolder
        {
            get { return configuracio.CopiaFitxerExportat?.Desti; }
        }
        public string SourceFolder
        {
            get { return configuracio.CopiaFitxerExportat?.Origen; }
        }
        public string TempFolder
        {
            get { return configuracio.CopiaFitxerExportat?.Temporal; }
        }

        public ExportTaskParameters TaskParameters { get; set; }

        /// <summary>
        /// True only when both the source and destination folders are configured; otherwise Export
        /// skips copy, conversion and upload, and only reports the Axxon result.
        /// </summary>
        public Boolean Exportar
        {
            get
            {
                return SourceFolder != null && DestinationFolder != null;
            }
        }

        /// <summary>
        /// Called only after a successful MP4 conversion and the copy into TempFolder.
        /// </summary>
        public SincronitzadorAzure sincAzure = new SincronitzadorAzure();


        public AxxonCameraExporter(ConfiguracioApiAxxon configuracioApiAxxon, ConfiguracioCameraAxxon configuracioCameraAxxon)
        {
            ID = configuracioCameraAxxon.ID;
            configuracio = configuracioCameraAxxon;

            BaseURI = "http://" + configuracioApiAxxon.User + ":" + configuracioApiAxxon.Password + "@" + configuracioApiAxxon.DireccioIP + ":" + configuracioApiAxxon.Port.ToString();
            baseURISenseCredencials = "http://" + configuracioApiAxxon.DireccioIP + ":" + configuracioApiAxxon.Port.ToString();
            credencials = configuracioApiAxxon.User + ":" + configuracioApiAxxon.Password;
        }


        /// <summary>
        /// Returns the server-side path of the exported AVI, or "" when the request was refused or
        /// failed. On every path Exported is raised exactly once.
        /// </summary>
        public override string Export(ExportTaskParameters etp)
        {
            TaskParameters = etp;

            Log.Write("Exporting Axxon video from camera " + etp.CameraID + " as response to alarm " + etp.AlarmID + " in database row " + etp.RowInLocalDatabaseID, LMType.VIDEO,LMLevel.INFO);
            // The alarm time is converted to UTC, then Pre seconds are subtracted and Post seconds
            // added. For an alarm at 10:00:00 UTC with Pre 5 and Post 10, the stamps carry
            // 09:59:55 and 10:00:10 in the yyyyMMddTHHmmss format.
            var alarmTimePlusOffsetPost = TaskParameters.AlarmTime.ToUniversalTime();
            var alarmTimePlusOffsetPre = alarmTimePlusOffsetPost.AddMilliseconds(-configuracio.Pre*1000);
            alarmTimePlusOffsetPost = alarmTimePlusOffsetPost.AddMilliseconds(configuracio.Post*1000);

            BeginTime = alarmTimePlusOffsetPre.ToString("yyyyMMddTHHmmss");
            EndTime = alarmTimePlusOffsetPost.ToString("yyyyMMddTHHmmss");

            //Request
            using (var client = new HttpClient())
            {
                byte[] byteArray = Encoding.ASCII.GetBytes(credencials);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",Convert.ToBase64String(byteArray));
               // The request body asks for AVI output; the vc value is passed as it is.
               var data = new StringContent(@"{""format"":""avi"", ""vc"":3}", Encoding.UTF8, "application/json");

                // A timeout after five seconds throws out of .Result into the catch below. It is
                // reported as an error with an empty file name.
                client.Timeout = new TimeSpan(0, 0, 5);
                try
                {
                    var response = client.PostAsync(ExportURI, data).Result;
                    // Only 202 Accepted counts as success; any other status, including 200, is
                    // reported as an error. The Location header becomes ExportId, which StatusURI
                    // and Copy both use.
                    if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        Log.Write("Axxon accepted request with URI " + SenseCredencials(ExportURI) + ". File location: " + response.Headers.Location, LMType.VIDEO, LMLevel.INFO);
                        Exporting = true;
                        ExportId = response.Headers.Location.ToString();
                    }
                    else
                    {
                        OnExportFinished(TaskParameters, ExportStatus.ERROR, "", "Axxon no ha acceptat la petició: " + response.StatusCode);
                        return "";
                    }

                }
                catch (Exception e)
                {
                    OnExportFinished(TaskParameters, ExportStatus.ERROR, "", "Timeout consultant api d'Axxon" + e.Message);
                    return "";
                }


            }
                //Bucle status, espera a que Axxon acabi de generar el vídeo
                var exportFile =  Progress();

                // Stays empty unless the MP4 conversion succeeds, so Exported otherwise reports an
                // empty FileName.
                var exportName = "";

                //Copia

                if (Status == ExportStatus.DONE)
                {
                    // Reached only when polling ended with DONE; an ERROR skips straight to the
                    // final event with the status and message from Progress.
                    Log.Write(L10n.T("DONE {0}", exportFile), LMType.VIDEO, LMLevel.INFO);
                    try
                   {
                         if (Exportar)
                         {
                             // Copy rethrows on failure. That lands in the outer catch, which
                             // reports "generated but not copied" with the Axxon file path.
                             Copy(exportFile);
                             

                            //Conversió
                            int result = ToMP4(exportFile, out exportName, out string mp4Source, etp.AlarmTime, etp.AlarmID, etp.CameraID);
                             

                            //Subir-ho al Blob Storage
                            if (result > 0)
                             {
                                 // Any ffmpeg exit code above zero marks the export as failed, so
                                 // the final event carries ERROR and an empty file name.
                                 Status = ExportStatus.ERROR;
                                 Log.Write(L10n.T("Error exportant a MP4"), LMType.VIDEO, LMLevel.ERROR);
                             }
                             else if (result == 0)
                             {
                                //Un cop amb el té que se convertir a mp4, s'ELIMINA l'original.
                                try
                                 {
                                     // mp4Source is the copied AVI in DestinationFolder, not the
                                     // server's file, and it is deleted only after conversion
                                     // succeeded. The MP4 is then copied into TempFolder before
                                     // synchronizing, and files older than DiesMaximsLocal days
                                     // are pruned. A failure in any of these steps is logged under
                                     // the delete message and leaves Status as DONE.
                                     File.Delete(mp4Source);
                                     File.Copy(DestinationFolder + exportName, TempFolder + exportName);
                                    sincAzure.SincronitzarVideos();
                                    EliminarArxiusAntics(DestinationFolder, configuracio.CopiaFitxerExportat.DiesMaximsLocal);
                                 }
                                 catch (Exception)
                                 {
                                     Log.Write(L10n.T("Error eliminant el vídeo d'origen: {0}", mp4Source), LMType.VIDEO, LMLevel.ERROR);
                                 }
                             }                            
                         }


                   }
                   catch (Exception e)
                   {
                       Exporting = false;
                       OnExportFinished(TaskParameters, ExportStatus.ERROR, exportFile, "Video generat, però no copiat " + e.Message);
                       return exportFile;
                   }



                }
                



            // The final report carries the Status from polling (ERROR after a failed conversion),
            // the MP4 name as FileName and the server's error text.
            Exporting = false;
            OnExportFinished(TaskParameters, Status,exportName,ErrorMessage);

            return exportFile;
        }


        /// <summary>
        /// Deletes files directly in path, not in subfolders, whose last write is older than
        /// diesMaxims days. With 7, a file last written 8 days ago is removed and one written 6
        /// days ago stays. An error is logged and stops the rest of the cleanup.
        /// </summary>
        private void EliminarArxiusAntics(string path, int diesMaxims)
        {
            try
            {
                List<FileInfo> files = Directory.GetFiles(path)
                        .Select(f => new FileInfo(f))
                        .Where(f => f.LastWriteTime < DateTime.Now.AddDays(-diesMaxims))
                        .ToList();
                files.ForEach(f => f.Delete());
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error netejant directori videos locals. Error: {0}", e.Message), LMType.VIDEO, LMLevel.ERROR);
            }
        }

        /*
         * 
         * ===============================
         * 
         *     PRIVATE FUNCTIONS
         * 
         * ===============================
         * 
         */


        protected virtual void OnExportFinished(ExportTaskParameters taskParameters, ExportStatus exportStatus, string fileName, string errorMessage)
        {
            // Reading the delegate into a local first means the null check and the call see the
            // same subscriber list.
            EventHandler handler = Exported;
            ExportFinishedEvent exportFinishedEvent = new ExportFinishedEvent
            {
                ExporterType = ExporterType.AXXON,
                ExportTaskParameters = taskParameters,
                ExportStatus = exportStatus,
                FileName = fileName,
                ErrorMessage = errorMessage
            };

            // Subscribers receive an ExportFinishedEvent and must cast the EventArgs to read it.
            handler?.Invoke(this, exportFinishedEvent);
        }


        /// <summary>
        /// Blocks the thread while Axxon generates the file
        /// </summary>
        string Progress()
        {
            // Stays empty unless the server reports DONE with progress of at least 1.0; it then
            // becomes the first entry of the JSON files array.
            string exportFile = "";

            // The calling thread blocks on this event. Every branch that stops the timer also sets
            // it, so the wait ends on DONE, ERROR or any exception in a poll. While the server
            // reports any other state, polling continues.
            var allDone = new ManualResetEvent(false);
            allDone.Reset();
            // busy makes a tick skip its request while the previous poll is still running, because
            // a status request can take longer than the one-second interval.
            var busy = false;

            System.Timers.Timer aTimer = new System.Timers.Timer(1000);
            aTimer.Start();
            aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
            {

                if (!busy)
                {
                    busy = true;
                    try
                    {
                    using (HttpClient client = new HttpClient())
                    {
                        byte[] byteArray = Encoding.ASCII.GetBytes(credencials);
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                        var response = client.GetAsync(StatusURI).Result;

                        var content = response.Content.ReadAsStringAsync().Result;

                        var json = JObject.Parse(content);

                        // Completion needs both progress of at least 1.0 and the DONE state. state
                        // is cast straight to ExportStatus, so the enum's numeric values must
                        // match the server's state codes.
                        Percentage = (float)json["progress"];
                        ErrorMessage = (string)json["error"];
                        Status = (ExportStatus)((int)json["state"]);
                        busy = false;
                          
                        if(Percentage >= 1.0f && Status == ExportStatus.DONE)
                        {
                            exportFile = (string)json["files"][0];                             
                            aTimer.Stop();
                            allDone.Set();
                            return;
                        }

                        if (Status == ExportStatus.ERROR)
                        {
                            Log.Write(L10n.T("Error retornat al solicitar l'estat amb URI {0}", SenseCredencials(StatusURI)), LMType.VIDEO, LMLevel.ERROR);
                            aTimer.Stop();
                            allDone.Set();
                        }
                    }
                    }
                    catch (Exception e)
                    {
                        // A failed poll ends the wait with ERROR and the exception message; this
                        // covers network errors, timeouts and unparsable JSON.
                        Status = ExportStatus.ERROR;
                        ErrorMessage = e.Message;
                        aTimer.Stop();
                        allDone.Set();
                    }
                }
            };

            allDone.WaitOne();
            allDone.Dispose();
            aTimer.Dispose();

            return exportFile;
        }

        string SenseCredencials(string uri)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(BaseURI))
            {
                return uri;
            }
            return uri.Replace(BaseURI, baseURISenseCredencials);
        }

        /// <summary>
        /// Paths are joined by plain concatenation with ExportId, so the configured folders need
        /// trailing separators. An existing destination file is overwritten, and failures are
        /// logged and rethrown.
        /// </summary>
        void Copy(string fileName)
        {
            string sourceFullPath = SourceFolder + ExportId + "/" + fileName;
            string destinationFullPath = DestinationFolder + fileName;

            Log.Write(L10n.T("Copiant de {0} a {1}", sourceFullPath, destinationFullPath), LMType.VIDEO, LMLevel.INFO);

            try
            {                
                File.Copy(sourceFullPath, destinationFullPath, true);
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error copiant fitxer {0} a {1}: {2}", sourceFullPath, destinationFullPath, e.Message), LMType.VIDEO, LMLevel.ERROR);
                throw;
            }

        }

        /// <summary>
        /// Starts ffmpeg.exe by its bare name, waits for it to exit and returns its exit code,
        /// where 0 means success. fullSource is set before conversion so the caller can delete it,
        /// and mp4FileName is set only on exit 0. For example, alarm 12 and camera 3 give
        /// Alarma_12_Cam_3_, then the alarm time as yyyyMMddHHmmss, then .mp4.
        /// </summary>
        int ToMP4(string fileName, out string mp4FileName, out string fullSource, DateTime alarmTime, int idAlarma, int idCamera)
        {
            mp4FileName = "";

            //Convertir a mp4
            fullSource = DestinationFolder + fileName;
            string mp4Destination = DestinationFolder + "Alarma_" + idAlarma + "_Cam_" + idCamera + "_" + alarmTime.ToString("yyyyMMddHHmmss") + ".mp4";

            Log.Write(L10n.T("Exportant de {0} a {1}", fullSource, mp4Destination),LMType.VIDEO, LMLevel.INFO);

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "ffmpeg.exe",
                Arguments = "-i \"" + fullSource + "\" \"" + mp4Destination + "\""
            };
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();

            int exitCode = process.ExitCode;

            if (exitCode == 0)
            {
                try
                {
                    mp4FileName = Path.GetFileName(mp4Destination);
                }
                catch (Exception e)
                {
                    Log.Write(L10n.T("Error obtenint el nom de l'arxiu a partir de la ruta: {0}", e.Message), LMType.VIDEO, LMLevel.ERROR);
                }
            }
            process.Dispose();

            return exitCode;
        }

    }
}
