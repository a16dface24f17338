/*
 * Static Start and Stop hooks that bring the ODB subsystem up and down, plus the name, display
 * name and description strings for the service. Start and Stop pass straight through to
 * ODB.Inicialitzar and ODB.Finalitzar.
 */
using System;
using DrabetecTools;

namespace ODB.Servei
{
    public class ServeiODB
    {
        public static string NOM_SERVEI_ODB = "ServeiODB";
        public static string NOM_VISIBLE_SERVEI_ODB = "Servei Comunicació PLC -> BDD";
        public static string DESC_SERVEI_ODB = "Servei de comunicació PLC -> BDD";
        
        //--------------------------------------------------
        //Inits
        //--------------------------------------------------
        public static void Start()
        {
            // An initialization failure is logged at error level under GENERAL and swallowed, so
            // the caller of Start never sees it.
            try
            {
                //Arrenquem el servei ODB
                ODB.Inicialitzar();
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error iniciant ODB: {0}", e.Message), LMType.GENERAL, LMLevel.ERROR);
            }
        }

        /// <summary>
        /// Unlike Start, any exception from Finalitzar reaches the caller.
        /// </summary>
        public static void Stop()
        {
            //Parem el servei ODB
            ODB.Finalitzar();
        }

        public ServeiODB()
        {
        }
    }
}
