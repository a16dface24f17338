/*
 * Wraps a single static logger so any code can write messages tagged with a type and level. Init
 * must run first to point output at a set of log files; until then every Write only prints to the
 * console. Each Write sends the message to the logger method that matches its level.
 */
using System.IO;
using DrabetecTools;

namespace ODB
{
    public static class Log
    {
        static Logger logger;

        /// <summary>
        /// Init logger to create log files in path.
        /// </summary>
        public static void Init(string path, string name, int maxFileSize, int maxFileNumber)
        {
            // maxFileSize is given in megabytes and converted to bytes, e.g. 5 gives 5242880; the
            // file count is passed as one less, so maxFileNumber 10 gives 9.
            logger = new Logger("ODB", Path.Combine(path, name + ".log"), Path.Combine(path, name + "_{##}.log"), 0, maxFileSize * 1048576, maxFileNumber - 1, true, 0);
        }

        /// <summary>
        /// Escriu missatge al Log.
        /// </summary>
        public static void Write(string message, LMType lmtype, LMLevel lmlevel = LMLevel.INFO)
        {
            if (logger == null) { System.Console.WriteLine(message); return; }
            // WARN and ERROR have their own logger methods; every other level is written through
            // Info, still carrying its own level.
            switch (lmlevel)
            {
                case LMLevel.WARN:
                    logger.Warn(lmtype, lmlevel, message);
                    break;
                case LMLevel.ERROR:
                    logger.Error(lmtype, lmlevel, message);
                    break;
                default:
                    logger.Info(lmtype, lmlevel, message);
                    break;
            }
        }

        /// <summary>
        /// Escriu missatge al Log amb missatge d'exepció informat.
        /// </summary>
        public static void Write(string message, string exceptionMessage, LMType lmtype, LMLevel lmlevel = LMLevel.ERROR)
        {
            // Before Init, the message and the exception text are joined by a space on the
            // console.
            if (logger == null) { System.Console.WriteLine(message + " " + exceptionMessage); return; }
            switch (lmlevel)
            {
                case LMLevel.WARN:
                    logger.Warn(lmtype, lmlevel, message, exceptionMessage);
                    break;
                case LMLevel.ERROR:
                    logger.Error(lmtype, lmlevel, message, exceptionMessage);
                    break;
                default:
                    logger.Info(lmtype, lmlevel, message, exceptionMessage);
                    break;
            }
        }
    }
}
