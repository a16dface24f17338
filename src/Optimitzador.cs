/*
 * Merges the rows of a source table, each a timestamped sample of variables, into state intervals
 * in a destination table, then deletes the merged source rows. OptimitzarTaula repeats
 * OptimitzarInterval. Each pass reads the source rows in Inici order, groups them with CrearDefs,
 * writes the groups with InserirDefs and deletes all but the newest source row. A group closes on
 * a gap longer than Cfg.DuracioMaximaEstat, on a trigger change found by EstatDiferent, or after
 * 24 hours. VariablesOptimitzar decides which columns are read and written.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using DrabetecTools;
using System.Xml.Serialization;
using System.Xml;

namespace ODB
{
    // Classe que defineix el que es pot configurar en quant a l'optimització:
    //  ConfigOptimitzador: Paràmetres que defineixen la taula a optimitzar.
    public class Optimitzador
    {
        // Noms de variables que no s'han de modificar mai i s'utilitzen a diversos indrets del codi.
        private const string NOM_INICI = "Inici";
        private const string NOM_FINAL = "Final";
        private const string NOM_DURACIO = "Duracio";
        /// <summary>
        /// A pass that reads fewer rows than this is the last one; with this many or more,
        /// OptimitzarTaula runs another pass.
        /// </summary>
        private const int MAX_TEMPORALS = 1000;

        public Optimitzador()
        {
            VariablesOptimitzar = new List<VariableOptimitzar>();
            Cfg = new ConfigOptimitzador();
        }

        /// <summary>
        /// With proves true, this fills a fixed test setup with EstatId and AlarmaId as triggers
        /// and seven source columns; with proves false, Nom, Cfg and VariablesOptimitzar all stay
        /// null.
        /// </summary>
        public Optimitzador(bool proves)
        {
            if (proves)
            {
                Cfg = new ConfigOptimitzador
                {
                    DuracioMaximaEstatXml = 10,
                    TaulaOriginal = "Paletitzador_stacker",
                    TaulaDefinitiva = "PROVES_Pal_Apil",
                    VariablesTrigger = new List<string>()
                    {
                        "EstatId",
                        "AlarmaId",
                    }
                };

                VariablesOptimitzar = new List<VariableOptimitzar>()
                {
                    new VariableOptimitzar
                    {
                    // An empty NomDefinitiva means the column is selected from the source but
                    // never stored in a row or written to the destination.
                    NomOriginal = "Id",
                    NomDefinitiva = "",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "CurrentState",
                    NomDefinitiva = "EstatId",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "InfoId",
                    NomDefinitiva = "InfoId",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "Cadence",
                    NomDefinitiva = "Cadencia",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "Alarma",
                    NomDefinitiva = "AlarmaId",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "VideoFile",
                    NomDefinitiva = "EnllacVideo",
                    Tipus = TipusVariableOptimitzar.CadenaCaracters,
                    },
                    new VariableOptimitzar
                    {
                    NomOriginal = "TotalProducts",
                    NomDefinitiva = "ProductesTotals",
                    Tipus = TipusVariableOptimitzar.Numeric,
                    },
                };

                Nom = "Prova";
            }
        }

        /// <summary>
        /// Nom de l'optimitzador.
        /// </summary>
        [XmlAttribute]
        public string Nom { get; set; }
        /// <summary>
        /// Variables a llegir per l'optimitzador.
        /// </summary>
        public List<VariableOptimitzar> VariablesOptimitzar { get; set; }
        /// <summary>
        /// Configuració necessària per fer la optimització.
        /// </summary>
        public ConfigOptimitzador Cfg { get; set; }

        /// <summary>
        /// Runs passes until OptimitzarInterval reports the last one, then logs completion. An
        /// exception from a pass or from an interval read stops the loop and is logged at error
        /// level rather than rethrown.
        /// </summary>
        public void OptimitzarTaula()
        {
            try
            {
                ObtenirIntervalTaula();
                bool exit = false;
                while (!exit)
                {
                    exit = OptimitzarInterval();
                    ObtenirIntervalTaula();
                }

                Log.Write(L10n.T( "Optimització {2} finalitzada de la taula {0} a la taula {1}.", Cfg.TaulaOriginal, Cfg.TaulaDefinitiva, Nom), LMType.BDD, LMLevel.DEBUG);
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error optimitzant {1}. {0}", e.Message, Nom), LMType.BDD, LMLevel.ERROR);
            }
        }

        /// <summary>
        /// Llegeix el interval sobre el que es treballarà.
        /// </summary>
        private IntervalOptimitzador ObtenirIntervalTaula()
        {
            // MIN and MAX over an empty table return NULL, so the DBNull checks leave both dates
            // at DateTime.MinValue. An aggregate with no GROUP BY yields one row, so the loop body
            // runs once.
            IntervalOptimitzador interval = new IntervalOptimitzador();
            string taulaOrigen = Cfg.TaulaOriginal;
            string query = "select MAX(" + NOM_INICI + ") as max, MIN(" + NOM_INICI + ") as min from " + taulaOrigen;
            try
            {
                using (SqlConnection conn = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
                {
                    using (SqlCommand command = new SqlCommand(query, conn))
                    {
                        conn.Open();
                        SqlDataReader query_reader = command.ExecuteReader();
                        while (query_reader.Read())
                        {
                            if (query_reader["min"] != DBNull.Value)
                            {
                                interval.DataMinima = Convert.ToDateTime(query_reader["min"]);
                            }

                            if (query_reader["max"] != DBNull.Value)
                            {
                                interval.DataMaxima = Convert.ToDateTime(query_reader["max"]);
                            }
                        }
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(L10n.T("Error llegint interval taula. Error: {0}", e.Message), e);
            }

            return interval;
        }

        /// <summary>
        /// Funció pública que optimitzarà el interval insertat.
        /// </summary>
        public bool OptimitzarInterval()
        {
            List<FilaOptimitzador> temporals = new List<FilaOptimitzador>();
            List<FilaOptimitzador> aEscriure = new List<FilaOptimitzador>();
            try
            {
                LlegirTemporals(temporals);
            }
            catch (Exception e)
            {
                throw new Exception( L10n.T( "Error llegint valors temporals a la taula {1}. Error: {0}", e.Message, Cfg.TaulaOriginal), e);
            }
            bool exit = false;

            // An empty source table means nothing is written or deleted, and the pass reports
            // itself as the last one.
            if (temporals.Count == 0)
            {
                Log.Write( L10n.T("Optimització finalitzada sense cap registre per optimitzar a la taula {0}.", Cfg.TaulaOriginal), LMType.BDD, LMLevel.DEBUG);

                return true;
            }
            // LlegirTemporals reads the whole table, so 999 rows makes this the last pass, while
            // 1000 asks for another.
            if (temporals.Count < MAX_TEMPORALS)
            {
                exit = true;
            }

            try
            {
                CrearDefs(temporals, aEscriure);
            }
            catch (Exception e)
            {
                throw new Exception( L10n.T( "Error ajuntant temporals. Error: {0}", e.Message), e);
            }

            try
            {
                InserirDefs(aEscriure);
            }
            catch (Exception e)
            {
                throw new Exception(L10n.T("Error a l'inserir definitius a la taula {1}. Error: {0}", e.Message, Cfg.TaulaDefinitiva), e);
            }

            try
            {
                // Only the row count is used here. Deleting after InserirDefs means source rows
                // are removed only once their groups have been written.
                EliminarTemporals(temporals);
            }
            catch (Exception e)
            {
                throw new Exception(L10n.T("Error eliminant temporals de la taula {1}. Error: {0}", e.Message, Cfg.TaulaOriginal), e);
            }

            return exit;
        }

        /// <summary>
        /// Returns true as soon as any trigger variable marks a change between the two rows,
        /// comparing text values keyed by NomDefinitiva. An empty trigger list gives false. A
        /// trigger name missing from either row makes the dictionary indexer throw.
        /// </summary>
        private bool EstatDiferent(FilaOptimitzador linia, FilaOptimitzador liniaTemp)
        {
            foreach (string variableTrigger in Cfg.VariablesTrigger)
            {
                // ProductesActuals counts as unchanged only when both values are "0": 0 and 0
                // continue, while 5 and 5, or 4 and 5, report a change.
                if (variableTrigger == "ProductesActuals")
                {
                    if (linia.Variables[variableTrigger].Valor == liniaTemp.Variables[variableTrigger].Valor && linia.Variables[variableTrigger].Valor == "0")
                    {
                        continue;
                    }
                    else
                    {
                        return true;
                    }

                }

                // With Conveyor_Status, equal values still report a change when they parse as an
                // integer above 2. For example, 3 and 3 return true, 1 and 1 or two nulls
                // continue, and any difference returns true.
                if (variableTrigger == "Conveyor_Status")
                {
                    if (linia.Variables[variableTrigger].Valor == liniaTemp.Variables[variableTrigger].Valor)
                    {
                        string valor = linia.Variables[variableTrigger].Valor;
                        if (valor == null || !(int.TryParse(valor, out int codi) && codi > 2))
                        {
                            continue;
                        }
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }

                // Any other trigger changes state only when its two strings differ; two nulls
                // count as equal.
                if (linia.Variables[variableTrigger].Valor != liniaTemp.Variables[variableTrigger].Valor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the oldest Count-1 source rows by Inici, so 5 rows read deletes 4 and 1 row read
        /// gives TOP(0), which deletes nothing. The newest row stays in the source table and is
        /// read again in the next pass.
        /// </summary>
        private void EliminarTemporals(List<FilaOptimitzador> files)
        {
            string sentenciaEliminacio = $"WITH T AS (SELECT TOP({files.Count - 1}) * FROM {Cfg.TaulaOriginal} ORDER BY {NOM_INICI} ASC) DELETE FROM T";
            using (SqlConnection conn = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand(sentenciaEliminacio, conn))
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Tries to extend the newest destination row (by Inici) with the first group instead of
        /// inserting that group. The remaining groups are sent as INSERT statements joined by
        /// semicolons in a single command.
        /// </summary>
        private void InserirDefs(List<FilaOptimitzador> filesEscriure)
        {
            if (filesEscriure.Count <= 0) { return; }

            FilaOptimitzador anterior = null;
            int idAnterior = 0;

            string query = "SELECT TOP(1) * FROM " + Cfg.TaulaDefinitiva + " ORDER BY Inici DESC";
            //Diem l'últim fitxer que hi ha en la BBDD enviat i modifiquem /inserim totes les files necessàries
            using (SqlConnection conn = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand(query, conn))
                {
                    conn.Open();
                    SqlDataReader query_reader = command.ExecuteReader();
                    // Every path ends in break, so the body runs at most once. With an empty
                    // destination table, anterior stays null and every group is inserted.
                    while (query_reader.Read())
                    {
                        idAnterior = (int)query_reader["Id"];
                        anterior = ObtenirLiniaDeSql(query_reader, true);
                        FilaOptimitzador actual = filesEscriure.First();
                        // A first group that starts before the stored row ends is logged as out of
                        // order and inserted as a new row instead of merged.
                        if (actual.Inici < anterior.Final)
                        {
                            Log.Write(L10n.T( "S'ha detectat una seqüència de dates incorrectes al optimitzar la taula {0} - Anterior: {1} Següent: {2}", Cfg.TaulaOriginal, anterior.Final, actual.Inici), LMType.BDD, LMLevel.WARN);
                            anterior = null;
                            break;
                        }

                        // For example, a stored row from 08:00 to 08:30 and a first group from
                        // 08:35 to 08:50 in the same state become 08:00 to 08:50, 50 minutes. The
                        // stored row keeps its own variable values.
                        if ((actual.Inici - anterior.Final) <= Cfg.DuracioMaximaEstat && !EstatDiferent(actual, anterior))
                        {
                            // Modifica la linia del baix per afegir duració.
                            anterior.Final = actual.Final;
                            anterior.Duracio = anterior.Final - anterior.Inici;
                        }
                        else
                        {
                            anterior = null;
                        }
                        break;
                    }
                    conn.Close();
                }
            }

            // A merged row of 24 hours or more is not updated, and the first group is inserted as
            // its own row. Otherwise the stored row is updated by Id and the first group is
            // dropped from the list.
            if (anterior != null && anterior.Duracio < TimeSpan.FromHours(24))
            {
                string setVariables = ValorsUpdate(anterior);
                string queryActualitzacio = $"UPDATE {Cfg.TaulaDefinitiva} SET {setVariables} WHERE Id = {idAnterior}";
                //Updatem la seqüencia de la taula
                using (SqlConnection connTemporal = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connTemporal.Open();
                        command.Connection = connTemporal;
                        command.CommandText = queryActualitzacio;
                        command.ExecuteNonQuery();
                    }
                }

                filesEscriure.RemoveAt(0);
                if (filesEscriure.Count <= 0) { return; } //S'ha acabat d'escriure.
            }

            //Insereix la resta.
            List<string> llistaQueries = new List<string>();
            // The column list is built once. ValorsInsercio's values pair with it by position.
            string parametresInserir = ParametresInsercio();

            foreach (FilaOptimitzador fila in filesEscriure)
            {
                string queryInsercio = "INSERT INTO " + Cfg.TaulaDefinitiva +" "+ parametresInserir + " VALUES " + ValorsInsercio(fila);
                llistaQueries.Add(queryInsercio);
            }

            string queryFinal = string.Join(";", llistaQueries);

            using (SqlConnection connTemporal = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    connTemporal.Open();
                    command.Connection = connTemporal;
                    command.CommandText = queryFinal;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Walks the rows in Inici order, growing one open group and pushing it to filesEscriure
        /// when a rule closes it; the last open group is always pushed at the end. Rows read from
        /// the source have zero Duracio, so a group's Final equals the Inici of the last row it
        /// absorbed. files must not be empty, or First throws.
        /// </summary>
        private void CrearDefs(List<FilaOptimitzador> files, List<FilaOptimitzador> filesEscriure)
        {
            // Only this first group is a deep copy. Later groups are the row objects in files
            // themselves and are changed in place; EliminarTemporals only uses the count.
            FilaOptimitzador definitiu = new FilaOptimitzador(files.First());
            definitiu.Final = definitiu.Inici + definitiu.Duracio;
            for (int i = 1; i < files.Count; i++)
            {
                FilaOptimitzador actual = files[i];
                // For example, with Final at 10:04, a next row at 10:20 and a limit of 10 minutes,
                // the 16 minute gap closes the group at 10:04 without stretching it.
                if (actual.Inici - definitiu.Final > Cfg.DuracioMaximaEstat)
                {
                    filesEscriure.Add(definitiu);
                    definitiu = actual;
                }
                else if (EstatDiferent(actual, definitiu))
                {
                    // The group is stretched to the changing row's start before it closes. A head
                    // at 10:00 with a change at 10:06 gives 6 minutes, and the 10:06 row opens the
                    // next group.
                    definitiu.Duracio = actual.Inici - definitiu.Inici;
                    definitiu.Final = definitiu.Inici + definitiu.Duracio;
                    filesEscriure.Add(definitiu);
                    definitiu = actual;
                }
                else if ((actual.Inici - definitiu.Inici) >= TimeSpan.FromHours(24))
                {
                    // The group closes, and when the previous row is later than the head, the next
                    // group starts from that row with i decremented so the current row is tested
                    // again. For example, with a head at 00:00 and rows every 5 minutes, the 24:00
                    // row closes a group ending 23:55 and the 23:55 row opens the next one. The
                    // strict comparison matters: if the previous row were the head itself, this
                    // step would repeat forever.
                    filesEscriure.Add(definitiu);
                    definitiu = files[i - 1].Inici > definitiu.Inici ? files[--i] : actual;
                }
                else
                {
                    // The row has the same state, so the group extends to the row's start and
                    // takes its video link if the group has none yet.
                    definitiu.Duracio = actual.Inici - definitiu.Inici;
                    if (definitiu.Variables.TryGetValue("EnllacVideo", out VariableOptimitzar enllac) &&
                        string.IsNullOrEmpty(enllac.Valor))
                    {
                        enllac.Valor = actual.Variables["EnllacVideo"].Valor;
                    }
                }
                // Recomputed after every branch, so a newly opened group gets a Final equal to its
                // Inici.
                definitiu.Final = definitiu.Inici + definitiu.Duracio;
            }

            filesEscriure.Add(definitiu);
        }

        /// <summary>
        /// Selects each configured column with a non-empty NomOriginal, comma-separated, from the
        /// whole source table in Inici order. It converts each record with ObtenirLiniaDeSql; i
        /// counts columns so that a comma goes before all but the first.
        /// </summary>
        private void LlegirTemporals(List<FilaOptimitzador> files)
        {
            StringBuilder queryBuilder = new StringBuilder("SELECT ");

            int i = 0;
            try
            {
                foreach (VariableOptimitzar variable in VariablesOptimitzar)
                {
                    if (variable.NomOriginal != "")
                    {
                        if (i > 0)
                        {
                            queryBuilder.Append(", ");
                        }
                        queryBuilder.Append(variable.NomOriginal);
                        i++;
                    }
                }

                queryBuilder.Append(" FROM " + Cfg.TaulaOriginal +" ORDER BY Inici ASC");
            }
            catch (Exception e)
            {
                throw new Exception( L10n.T( "Error creant query per llegir estats temporals a la taula {1}. Error: {0}", e.Message, Cfg.TaulaOriginal), e);
            }

            using (SqlConnection connection = new SqlConnection(ODB.Config.ConfiguracioBDD.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand(queryBuilder.ToString(), connection))
                {
                    connection.Open();
                    SqlDataReader query_reader = command.ExecuteReader();
                    while (query_reader.Read())
                    {
                        files.Add(ObtenirLiniaDeSql(query_reader));
                    }
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Source records (definitiu false) are read by NomOriginal and need an Inici column; Final
        /// and Duracio keep their defaults. Destination records are read by NomDefinitiva and also
        /// need Final and a Duracio column that converts to TimeSpan.
        /// </summary>
        private FilaOptimitzador ObtenirLiniaDeSql(SqlDataReader reader, bool definitiu = false)
        {
            FilaOptimitzador fila = new FilaOptimitzador
            {
                Variables = new Dictionary<string, VariableOptimitzar>()
            };
            fila.Inici = (DateTime)reader[NOM_INICI];

            if (definitiu)
            {
                fila.Final = (DateTime)reader[NOM_FINAL];
                fila.Duracio = (TimeSpan)reader[NOM_DURACIO];
            }

            foreach (VariableOptimitzar v in VariablesOptimitzar)
            {
                // Variables with no NomDefinitiva, or that map to the three fixed fields, are left
                // out and never compared or written. Two variables with the same NomDefinitiva
                // would make Add throw.
                if (!String.IsNullOrEmpty(v.NomDefinitiva) && v.NomOriginal != NOM_INICI
                    && v.NomDefinitiva != NOM_FINAL && v.NomDefinitiva != NOM_DURACIO)
                {
                    VariableOptimitzar copia = new VariableOptimitzar(v);
                    string columna = definitiu ? copia.NomDefinitiva : copia.NomOriginal;
                    // A variable with no source column reads nothing and keeps the Valor copied
                    // from the configuration.
                    if (v.NomOriginal != "")
                    {
                        // Dates become FORMAT_DATA text and other values become invariant text. A
                        // DBNull column converts to an empty string, which the insert and update
                        // helpers write as NULL.
                        if (reader[columna].GetType() == typeof(DateTime))
                        {
                            copia.Valor = ((DateTime)reader[columna]).ToString(ODB.FORMAT_DATA);
                        }
                        else
                        {
                            copia.Valor = Convert.ToString(reader[columna], CultureInfo.InvariantCulture);
                        }
                    }
                    fila.Variables.Add(copia.NomDefinitiva, copia);
                }
            }

            return fila;
        }

        /// <summary>
        /// Builds "(Inici,Final,Duracio,...)" followed by each NomDefinitiva in VariablesOptimitzar
        /// order, skipping empty names and the three fixed ones.
        /// </summary>
        private string ParametresInsercio()
        {
            StringBuilder queryBuilder = new StringBuilder("(");

            List<string> parametres = new List<string>() { NOM_INICI, NOM_FINAL, NOM_DURACIO };
            parametres.AddRange(VariablesOptimitzar.Where(v => !String.IsNullOrEmpty(v.NomDefinitiva) && v.NomDefinitiva != NOM_INICI && v.NomDefinitiva != NOM_FINAL && v.NomDefinitiva != NOM_DURACIO).Select(v => v.NomDefinitiva).ToList());
            queryBuilder.Append(string.Join(",", parametres));

            queryBuilder.Append(")");
            return queryBuilder.ToString();
        }

        /// <summary>
        /// Writes Inici and Final as quoted text with milliseconds and Duracio as quoted TimeSpan
        /// text such as '00:06:00'. Empty values become NULL, text values are quoted with inner
        /// quotes doubled (it's gives 'it''s'), and numbers go in as they are. The pairing relies
        /// on linia.Variables listing its values in VariablesOptimitzar order.
        /// </summary>
        private string ValorsInsercio(FilaOptimitzador linia)
        {
            StringBuilder queryBuilder = new StringBuilder("(");

            List<string> parametres = new List<string>() { "\'" + linia.IniciStr + "\'", "\'" + linia.FinalStr + "\'", "\'" + linia.DuracioStr + "\'" };
            parametres.AddRange(linia.Variables.Values.Where(v => !String.IsNullOrEmpty(v.NomDefinitiva) && v.NomDefinitiva != NOM_INICI && v.NomDefinitiva != NOM_FINAL && v.NomDefinitiva != NOM_DURACIO).Select(v => (String.IsNullOrEmpty(v.Valor) ? "NULL" : v.Tipus == TipusVariableOptimitzar.CadenaCaracters ? "\'" + v.Valor.Replace("\'", "\'\'") + "\'" : v.Valor)).ToList());

            queryBuilder.Append(string.Join(",", parametres));

            queryBuilder.Append(")");
            return queryBuilder.ToString();
        }

        /// <summary>
        /// Builds "column = value" pairs by index from the same column and value rules as the
        /// insert helpers, for example Duracio = '00:50:00'.
        /// </summary>
        private string ValorsUpdate(FilaOptimitzador linia)
        {
            List<string> variables = new List<string>() { NOM_INICI, NOM_FINAL, NOM_DURACIO };
            variables.AddRange(VariablesOptimitzar.Where(v => !String.IsNullOrEmpty(v.NomDefinitiva) && v.NomDefinitiva != NOM_INICI && v.NomDefinitiva != NOM_FINAL && v.NomDefinitiva != NOM_DURACIO).Select(v => v.NomDefinitiva).ToList());

            List<string> valors = new List<string>() { "\'" + linia.IniciStr + "\'", "\'" + linia.FinalStr + "\'", "\'" + linia.DuracioStr + "\'" };
            valors.AddRange(linia.Variables.Values.Where(v => !String.IsNullOrEmpty(v.NomDefinitiva) && v.NomDefinitiva != NOM_INICI && v.NomDefinitiva != NOM_FINAL && v.NomDefinitiva != NOM_DURACIO).Select(v => (String.IsNullOrEmpty(v.Valor) ? "NULL" : v.Tipus == TipusVariableOptimitzar.CadenaCaracters ? "\'" + v.Valor.Replace("\'", "\'\'") + "\'" : v.Valor)).ToList());

            List<string> parells = new List<string>();
            for (int i = 0; i < variables.Count; i++)
            {
                parells.Add(variables[i] + " = " + valors[i]);
            }

            return string.Join(", ", parells);
        }
    }
}
