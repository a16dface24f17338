using Newtonsoft.Json;
using System.Net.Http;
using DrabetecTools;

namespace ODB.VideoCamera
{
    /// <summary>
    /// Possibles estats de la petició de l'exportació
    /// </summary>
    public enum ExportStatus
    {
        /// <summary>
        /// Implicit values start at zero, so reordering members changes each member's number.
        /// </summary>
        WAITING,
        EXPORTING,
        DONE,
        ERROR
    }

    public enum ExporterType
    {
        AXXON,
        OZEKI
    }
}
