using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DrabetecTools;

namespace ODB.TCP
{
    /// <summary>
    /// Watches the protocol signal received over TCP. On every change of that signal it inserts the
    /// configured variables for each trigger and exports videos tied to the inserted row.
    /// </summary>
    class ProtocolTCP
    {

        private static readonly object dbAccessLock = new object();

        /*
         * Structs de les dades de comunicació
         */
        private DadesTCP_typ dadesAnteriors;

        /// <summary>
        /// Both snapshots change only when the signal changes, so dadesAnteriors is the frame from
        /// the previous change, not the previous cycle.
        /// </summary>
        private DadesTCP_typ dadesActuals;

        /// <summary>
        /// Both signals start at 0, so a first frame with a nonzero signal counts as a change.
        /// </summary>
        private byte senyalProtocolAnt;

        private byte senyalProtocolAct;

        /// <summary>
        /// Dades estructurats llegits a l'arrencar el programa, caracteritzava les variables del protocol.
        /// </summary>
        public DadesTCP_typ anteriorStruct;

        /// <summary>
        /// Dades estructurats llegits a l'arrencar el programa, caracteritzava les variables del protocol.
        /// </summary>
        public DadesTCP_typ actualStruct;

        /// <summary>
        /// Booleà que determina si el protocol està en marxa.
        /// </summary>
        private bool running = true;
        
        /// <summary>
        /// Temps del cicle del protocol
        /// </summary>
        public int tempsCiclic = 50;

        /// <summary>
        /// Llistat de variables associades amb els seves bindings corresponents, que inclouen quines BDD's guarden la variable particular.
        /// </summary>
        public List<BindingTCP> BindingsTCP = new List<BindingTCP>();

        /// <summary>
        /// Llistat de variables associades amb els seves disparadors de BDD, que inclouen quines BDD's guarden la variable particular i tenen en compte la variable que els dispara.
        /// </summary>
        public List<BindingTCP> Disparadors = new List<BindingTCP>();

        /// <summary>
        /// Diccionari que emmagatzema per a cada taula, les variables corresponents.
        /// </summary>
        public Dictionary<string, List<BindingTCP>> tableToVariables = new Dictionary<string, List<BindingTCP>>();
        

        /// <summary>
        /// Constructor de la classe on es passen els paràmetres per a configurar les variables del protocol.
        /// </summary>
        /// <param name="bindings">Llista de bindings rebuts que contenen informació de les varaibles de protocol.</param>
        /// <param name="disparadors">Llista de disparadors rebuts que contenen informació de les varaibles de disparadors de protocol corresponents.</param>
        public ProtocolTCP(List<BindingTCP> bindings, List<BindingTCP> disparadors)
        {
            // The caller's lists are kept as given, not copied.
            BindingsTCP = bindings;
            Disparadors = disparadors;
        }

        /// <summary>
        /// Inicialització del protocol: s'ha de cridar abans de la funció Run()! 
        /// Necessari per obtenir correctament la llista de Dictionary tableToVariables.
        /// </summary>
        public void Init()
        {
            // Per a cada parell variable i varbiable de control (escriptura), guardem a un diccionari, 
            // la llista corresponent de variables per cada taula.
            foreach (BindingTCP bindingTCP in BindingsTCP)
            {
                // A binding is added once per database variable in a table, so two variables of
                // one binding in the same table list it twice. Calling Init again appends
                // duplicates.
                foreach (VariableBDDXML VBDD in bindingTCP.VariablesBDD)
                {
                    if (tableToVariables.ContainsKey(VBDD.Taula))
                    {
                        tableToVariables[VBDD.Taula].Add(bindingTCP);
                    }
                    else
                    {
                        List<BindingTCP> selectedTCPs = new List<BindingTCP>
                        {
                            bindingTCP
                        };
                        tableToVariables.Add(VBDD.Taula, selectedTCPs);
                    }
                }
            }
        }


        /// <summary>
        /// Run de l'aplicació, per executar (si s'escau) el protocol configurat al protocol TCP XML.
        /// </summary>
        /// <param name="dadesRebudes">Estructura sencera amb totes les dades rebudes per TCP.</param>
        public async void Run(DadesTCP_typ dadesRebudes)
        {
            // After Stop, frames are ignored and the stored signal is no longer updated.
            if (!running)
            {
                return;
            }
            try
            {
                // Only byte 0 of Protocol is compared. The old value must be saved before the new
                // one is read.
                senyalProtocolAnt = senyalProtocolAct;
                senyalProtocolAct = dadesRebudes.Protocol[0];

                //Si el senyal del protocol ha canviat, guardem les dades actuals com a anteriors un sol cop per a tots els disparadors.
                if (senyalProtocolAnt != senyalProtocolAct)
                {
                    // The first time this runs, dadesAnteriors gets whatever dadesActuals held
                    // before any frame, which is why MapVariableChanges reads the previous arrays
                    // with ?.
                    dadesAnteriors = dadesActuals;
                    dadesActuals = dadesRebudes;
                }

                if (Disparadors.Count > 0)
                {
                    // Each trigger has its own try, so one failing trigger does not stop the rest.
                    foreach (BindingTCP disparador in Disparadors)
                    {
                        try
                        {
                            //Si el senyal del protocol ha canviat respecte l'anterior, s'executa.
                            if (senyalProtocolAnt != senyalProtocolAct)
                            {
                                //Creem la llista de bindings a actualitzar només per la taula corresponent del disparador.
                                MapVariableChanges(BindingsTCP);

                                // The trigger's first database variable decides the table. A table
                                // with no binding throws KeyNotFoundException, which is logged
                                // below.
                                List<BindingTCP> selectedTCPs = tableToVariables[disparador.VariablesBDD[0].Taula];

                                // InsertDB returns -1 when the insert fails, and with no row id
                                // there is nothing to attach videos to.
                                int rowInLocalDatabaseId = InsertDB(disparador.VariablesBDD[0].Taula, tableToVariables[disparador.VariablesBDD[0].Taula], disparador);
                                if (rowInLocalDatabaseId < 0)
                                {
                                    continue;
                                }

                                foreach (var s in selectedTCPs)
                                {
                                    VariableBDDXML VBDDvt = s.CurrentValueTriggersVideo(disparador.VariablesBDD[0].Taula);

                                    if (VBDDvt != null)
                                    {
                                        // The name is rewritten on the shared configuration
                                        // object, so every later frame exports under "AlarmaId".
                                        if (VBDDvt.Nom == "AlarmaID")
                                        {
                                            VBDDvt.Nom = "AlarmaId";
                                        }

                                        Log.Write(L10n.T("Id alarma: {0}", rowInLocalDatabaseId),LMType.BDD, LMLevel.INFO);

                                        // One value can match several triggers, and each is
                                        // exported with the same row id.
                                        foreach (VideoTrigger vt in VBDDvt.ValueTriggersVideo(s.CurrentValue))
                                        {
                                            RecordVideo(disparador.VariablesBDD[0].Taula, VBDDvt.Nom, rowInLocalDatabaseId, vt);
                                        }
                                    } 
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString(), LMType.BDD, LMLevel.ERROR);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message, LMType.GENERAL, LMLevel.ERROR);
            }
        }


       


        /// <summary>
        /// Inserta dades a la BDD, en una taula determinada, en un binding de variables concret.
        /// </summary>
        /// <param name="taula">Taula de la Base de Dades on s'inserten els valors dels bindings.</param>
        /// <param name="bindings">Llista de bindings que tenen activada la taula corresponent.</param>
        /// <param name="disparador">Binding de control corresponent que ha disparat la insercó a la BDD.</param>
        private int InsertDB(string taula, List<BindingTCP> bindings, BindingTCP disparador = null)
        {
            // Stays -1 if opening, executing or converting the scalar throws.
            int idDisp = -1;
            var sqlString = "";

            StringBuilder columnesSqlSB = new StringBuilder();
            StringBuilder valorsSqlSB = new StringBuilder();
            List<SqlParameter> parametresSql = new List<SqlParameter>();

            //Omplir els parametres de la query insert per a cada taula
            try
            {
                for (int i = 0; i < bindings.Count; i++)
                {
                    // With no trigger every binding is used. With one, a binding needs to be a
                    // non-trigger or marked to save, and must be listed in the trigger's
                    // VariablesDispara. && binds tighter than ||, so the null check guards the
                    // dereference.
                    if (disparador == null ||
                        (bindings[i].VariableTCP.Disparador != "True" || bindings[i].VariableTCP.Guardar == "True") &&
                         disparador.VariableTCP.VariablesDispara.Count(x => x.Nom == bindings[i].VariableTCP.Nom) > 0)
                    {
                        foreach (VariableBDDXML VBDD in bindings[i].VariablesBDD)
                        {
                            VariableTCP ControlVariable = bindings[i].VariableTCP;
                            if (VBDD.Taula == taula)
                            {
                                string valorFinal = bindings[i].CurrentValue;
                                // Empty values are left out, so the column gets whatever the table
                                // gives when omitted.
                                if (valorFinal != "")
                                {
                                    if (columnesSqlSB.Length > 0) columnesSqlSB.Append(",");
                                    if (valorsSqlSB.Length > 0) valorsSqlSB.Append(",");

                                    if (ControlVariable.Type == "Real")
                                    {
                                        // A value formatted with a decimal comma gets a dot, e.g.
                                        // "3,5" becomes "3.5".
                                        if (valorFinal.Contains(","))
                                        {
                                            valorFinal = valorFinal.Replace(',', '.');
                                        }
                                    }

                                    // Names follow the list count (@p0, @p1, …), so they stay
                                    // unique. Table and column names come from configuration and
                                    // go into the text directly.
                                    string nomParametre = "@p" + parametresSql.Count;
                                    parametresSql.Add(new SqlParameter(nomParametre, valorFinal));
                                    valorsSqlSB.Append(nomParametre);
                                    columnesSqlSB.Append(VBDD.Nom);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A build error does not stop the insert; it runs with the columns gathered so far
                // plus Inici.
                Log.Write(L10n.T("Error al construir els paràmetres d'inserció de dades: {0}", ex.Message), LMType.BDD, LMLevel.ERROR);
            }

            // Inici is always present, so with no values the statement is still valid, e.g.
            // "INSERT INTO T (Inici) VALUES (@Inici)".
            columnesSqlSB.Append(columnesSqlSB.Length > 0 ? ", Inici" : "Inici");
            valorsSqlSB.Append(valorsSqlSB.Length > 0 ? ", @Inici" : "@Inici");
            // The timestamp is sent as text in FORMAT_DATA with milliseconds appended.
            parametresSql.Add(new SqlParameter("@Inici", DateTime.Now.ToString(ODB.FORMAT_DATA + ".fff")));

            // SCOPE_IDENTITY in the same batch returns the identity generated by this insert, and
            // ExecuteScalar reads it.
            sqlString = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) SELECT SCOPE_IDENTITY()", taula, columnesSqlSB, valorsSqlSB);

            try
            {
                using (var connexio = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
                {
                    using (var command = new SqlCommand(sqlString, connexio))
                    {
                        command.Parameters.AddRange(parametresSql.ToArray());
                        connexio.Open();
                        idDisp = Convert.ToInt32(command.ExecuteScalar());
                        connexio.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Write(L10n.T("Error al inserir dades alarma: {0}", ex.Message), LMType.BDD, LMLevel.ERROR);
            }

            return idDisp;
        }
        
        /// <summary>
        /// Mapeja només els canvis de les variables de protocol rebudes per TCP. Així s'evita reescriure innecessáriament 
        /// dades a les BBDD correctes.
        /// </summary>
        /// <param name="bindings">Llista de bindings dels quals s'actualitzen els valors actual i anterior.</param>
        public void MapVariableChanges(List<BindingTCP> bindings)
        {
            foreach (BindingTCP b in bindings)
            {                
                // Types are matched as exact strings, and a binding of any other type keeps its
                // earlier values. An Index outside the array throws and ends the mapping for every
                // remaining binding.
                if (b.VariableTCP.Type == "Bool")
                {
                    b.CurrentValue = dadesActuals.IO_Bool[b.VariableTCP.Index].ToString();
                    // The ?. makes PreviousValue null when the previous snapshot has no array of
                    // this type.
                    b.PreviousValue = dadesAnteriors.IO_Bool?[b.VariableTCP.Index].ToString();
                }
                if (b.VariableTCP.Type == "Int")
                {
                    b.CurrentValue = dadesActuals.IO_Int[b.VariableTCP.Index].ToString();
                    b.PreviousValue = dadesAnteriors.IO_Int?[b.VariableTCP.Index].ToString();
                }
                if (b.VariableTCP.Type == "Real")
                {
                    b.CurrentValue = dadesActuals.IO_Real[b.VariableTCP.Index].ToString();
                    b.PreviousValue = dadesAnteriors.IO_Real?[b.VariableTCP.Index].ToString();
                }
                if (b.VariableTCP.Type == "Udint")
                {
                    b.CurrentValue = dadesActuals.IO_Udint[b.VariableTCP.Index].ToString();
                    b.PreviousValue = dadesAnteriors.IO_Udint?[b.VariableTCP.Index].ToString();
                }
                if (b.VariableTCP.Type == "Uint")
                {
                    b.CurrentValue = dadesActuals.IO_Uint[b.VariableTCP.Index].ToString();
                    b.PreviousValue = dadesAnteriors.IO_Uint?[b.VariableTCP.Index].ToString();
                }
                if (b.VariableTCP.Type == "Usint")
                {
                    b.CurrentValue = dadesActuals.IO_Usint[b.VariableTCP.Index].ToString();
                    b.PreviousValue = dadesAnteriors.IO_Usint?[b.VariableTCP.Index].ToString();
                }
            }
        }




        private void RecordVideo(string table, string column, int LocalRowID, VideoTrigger vt)
        {
            try
            {
                // The export is keyed by table, inserted row id and column, and stamped with the
                // current time.
                ODB.exporterManager.Export(table, LocalRowID, column, vt.Camera, DateTime.Now, vt.Value);
            }
            catch (Exception ex)
            {
                Log.Write(L10n.T("Exception exporting videos {0}", ex.Message), LMType.VIDEO, LMLevel.ERROR);
            }
        }

        /// <summary>
        /// Retorna els triggers de vídeo possibles en aquella taula quan hi ha hagut una inserció de dades a la BDD.
        /// </summary>
        /// <param name="table">Taula de la Base de Dades on s'inserten les VideoTriggers (Si s'escau).</param>
        /// <param name="b">BindingTCP concret de dades.</param>
        /// <param name="vbdd">Variable Externa a la que les dades s'emmagatzemen a la BDD.</param>
        private VideoTrigger GetTriggeredVideos(string table, BindingTCP b, VariableBDDXML vbdd)
        {
            if (vbdd.Taula == table)
            {
                if (vbdd.VideoConfiguration.TriggersVideo == "True")
                {
                    return null;
                }
                else
                {
                    return null;
                }

            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// Mètode que determina subjectivament quan s'ha de finalitzar l'execució del programa. En aquest cas es basa en un Booleà per al bucle infinit.
        /// </summary>
        public void Stop()
        {
            // Only sets the flag; a Run already past the check completes. Nothing shown sets it
            // back to true.
            running = false;
        }
    }
}
