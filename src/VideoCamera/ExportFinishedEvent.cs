/*
 * Carries an export's outcome to Exported subscribers: exporter type, task parameters, status,
 * produced file name and error text.
 */
using System;

namespace ODB.VideoCamera
{
    public class ExportFinishedEvent : EventArgs
    {
        public ExporterType ExporterType { get; set; }
        public ExportTaskParameters ExportTaskParameters { get; set; }
        public string FileName { get; set; }
        public ExportStatus ExportStatus { get; set; }
        public string ErrorMessage { get; set; }
    }
}
