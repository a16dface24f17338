/*
 * Turns an alarm's camera bitmask into one export job per matching camera configuration and runs
 * each job on a background task. ProtocolTCP.RecordVideo calls Export with the table, the inserted
 * row id, the column, the trigger's camera mask and the trigger value. Export decodes the mask
 * with GetCamerasIDs and creates an AxxonCameraExporter for each Axxon configuration with that
 * camera id. Each exporter's Exported event is forwarded through this class's own Exported event
 * before the exporter is dropped from runningExporters. Export does not wait for the jobs to
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ODB.VideoCamera
{
    class CameraExporterManager
    {
        /// <summary>
        /// Bit flags where CAMERA_n is 1 &lt;&lt; (n - 1); GetCamerasIDs maps the same bits to ids
        /// 1 to 16.
        /// </summary>
        public enum CameraCode: int
        {
            CAMERA_1 = 1,
            CAMERA_2 = 2,
            CAMERA_3 = 4,
            CAMERA_4 = 8,
            CAMERA_5 = 16,
            CAMERA_6 = 32,
            CAMERA_7 = 64,
            CAMERA_8 = 128,
            CAMERA_9 = 256,
            CAMERA_10 = 512,
            CAMERA_11 = 1024,
            CAMERA_12 = 2048,
            CAMERA_13 = 4096,
            CAMERA_14 = 8192,
            CAMERA_15 = 16384,
            CAMERA_16 = 32768
        }

        private readonly ConfiguracioApiAxxon configuracioApiAxxon;     

        private readonly List<ConfiguracioCamera> configuracioCameres = new List<ConfiguracioCamera>();

        /// <summary>
        /// Holds exporters started by Export until Ce_Exported forwards their finish event.
        /// </summary>
        private readonly List<ICameraExporter> runningExporters = new List<ICameraExporter>(); 
        

        public event EventHandler Exported;


        public CameraExporterManager(ConfiguracioApiAxxon configuracioApiAxxon, List<ConfiguracioCamera> configuracions)
        {
            this.configuracioApiAxxon = configuracioApiAxxon;

            foreach (ConfiguracioCamera cc in configuracions)
            {                
                configuracioCameres.Add(cc);
            }
        }

        /// <summary>
        /// All configurations of one camera id share a single ExportTaskParameters object.
        /// Configurations that are not ConfiguracioCameraAxxon are skipped, and a camera id with no
        /// configuration produces no job.
        /// </summary>
        public void Export(string taula, int rowInLocalDatabaseID, string column, int cameras, DateTime alarmTime, int alarmId)
        {
            List<int> camerasToExport = GetCamerasIDs(cameras);

            foreach (var cameraID in camerasToExport)
            {
                List<ConfiguracioCamera> l = configuracioCameres.FindAll(x => x.ID == cameraID);

                ExportTaskParameters etp = new ExportTaskParameters
                {
                    CameraID = cameraID,
                    TableInDatabase = taula,
                    RowInLocalDatabaseID = rowInLocalDatabaseID,
                    ColumnInDatabase = column,
                    AlarmID = alarmId,
                    AlarmTime = alarmTime
                };
               
                foreach (var cc in l)
                {
                    if(cc is ConfiguracioCameraAxxon)
                    {
                        AxxonCameraExporter ace = new AxxonCameraExporter(configuracioApiAxxon, (ConfiguracioCameraAxxon)cc);
                        ace.Exported += Ce_Exported;
                        runningExporters.Add(ace);

                        // The task is not awaited, so results arrive only through Exported.
                        Task.Run(() =>
                        {
                            return ace.Export(etp);
                        });
                    }
                }
            }
        }        

        /// <summary>
        /// Re-raises the event with the exporter as sender, so subscribers can tell which exporter
        /// finished.
        /// </summary>
        private void Ce_Exported(object sender, EventArgs e)
        {
            if(Exported != null)
            {
                Exported(sender, e);
                runningExporters.Remove((ICameraExporter)sender);
            }
        }

        /// <summary>
        /// Each set bit k (0 to 15) adds id k + 1, in ascending order. For example, 5 (binary 101)
        /// gives [1, 3], 0 gives an empty list, and bits above 15 are ignored.
        /// </summary>
        public List<int> GetCamerasIDs(int Cameras)
        {
            List<int> l = new List<int>();

            if((Cameras & (1 << 0)) > 0)
            {
                l.Add(1);
            }
            if ((Cameras & (1 << 1)) > 0)
            {
                l.Add(2);
            }
            if ((Cameras & (1 << 2)) > 0)
            {
                l.Add(3);
            }
            if ((Cameras & (1 << 3)) > 0)
            {
                l.Add(4);
            }
            if ((Cameras & (1 << 4)) > 0)
            {
                l.Add(5);
            }
            if ((Cameras & (1 << 5)) > 0)
            {
                l.Add(6);
            }
            if ((Cameras & (1 << 6)) > 0)
            {
                l.Add(7);
            }
            if ((Cameras & (1 << 7)) > 0)
            {
                l.Add(8);
            }
            if ((Cameras & (1 << 8)) > 0)
            {
                l.Add(9);
            }
            if ((Cameras & (1 << 9)) > 0)
            {
                l.Add(10);
            }
            if ((Cameras & (1 << 10)) > 0)
            {
                l.Add(11);
            }
            if ((Cameras & (1 << 11)) > 0)
            {
                l.Add(12);
            }
            if ((Cameras & (1 << 12)) > 0)
            {
                l.Add(13);
            }
            if ((Cameras & (1 << 13)) > 0)
            {
                l.Add(14);
            }
            if ((Cameras & (1 << 14)) > 0)
            {
                l.Add(15);
            }
            if ((Cameras & (1 << 15)) > 0)
            {
                l.Add(16);
            }
            return l;
        }
        
    }
}
