/*
 * Defines an abstract camera exporter whose default Export returns null, and the fields describing
 * one export: camera, alarm, time, and the database table, column and row involved.
 */
using System;
using DrabetecTools;

namespace ODB.VideoCamera
{
    abstract class ICameraExporter
    {
        public int ID { get; set; }

        public virtual string Export( ExportTaskParameters etp )
        {
            return null;
        }
    }

    public class ExportTaskParameters
    {
        public int CameraID;
        public string TableInDatabase;
        public string ColumnInDatabase;
        public int RowInLocalDatabaseID;
        public DateTime AlarmTime;
        public int AlarmID;
    }
}
