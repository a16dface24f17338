/*
 * Reads settings from ODB.xml, connects to the configured OPC-UA servers through SCP and writes
 * the values of the subscribed variables as rows into SQL tables, both on a fixed interval and
 * when a watched value changes. Inicialitzar loads the configuration and starts Iniciar on its own
 * thread. Iniciar builds the per-table and per-variable maps, then either starts the service at
 * once or lets a once-a-minute schedule timer start and stop it. IniciarODB creates timers and
 * first-run tasks for connecting, heartbeat, inserts, maintenance and optimisation, and Aturar
 * waits for those tasks and disposes them. A mutex per connector in semaforsOPCUA serialises
 * connecting, subscribing, reconnecting and value reads on that connector, and finished video
 * exports get their link written back into the alarm row.
 */
namespace ODB
{
    using global::ODB.TCP;
    using global::ODB.VideoCamera;
    using SCPLibrary;
    using SCPLibrary.Binding;
    using SCPLibrary.Connection;
    using SCPLibrary.Events;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Xml.Serialization;
    using DrabetecTools;
    using Timer = System.Timers.Timer;


    internal class ODB
    {

        /// <summary>
        /// Keeps its default instance if Inicialitzar cannot load ODB.xml, because Inicialitzar
        /// then returns before replacing it; every other method reads its settings from here.
        /// </summary>
        public static ConfiguracioODB Config = new ConfiguracioODB();

        public static List<string> queriesToInsertToAws = new List<string>();

        /// <summary>
        /// Enabled connections, rebuilt from Config.ConnexionsOPC on each start; heartbeat and
        /// subscription look up connectors in this list.
        /// </summary>
        private static List<ConnexioOPC> connexionsHabilitades = new List<ConnexioOPC>();

        /// <summary>
        /// Enabled connections not yet opened. ConnectarOPC removes each one that opens from inside
        /// parallel iterations, so every access goes through lockConnexionsPendents.
        /// </summary>
        private static List<ConnexioOPC> connexionsPendents = new List<ConnexioOPC>();
        private static readonly object lockConnexionsPendents = new object();

        private static Timer timerEscriureBDD;
        private static Timer timerManteniment;
        private static Timer timerOptimitzador;
        private static Timer timerConnectarOPC;
        /// <summary>
        /// Counts connection rounds since the last IniciarODB, not single attempts; it is compared
        /// with MaxIntentsConnexioOPC, where 0 means no limit.
        /// </summary>
        public static int nIntentsConnexioOPC = 0;
        private static Timer timerHeartbeatOPC;
        private static Timer timerHorariODB;

        /// <summary>
        /// Maps a table name to its TaulaBDD, whose column list is filled in configuration order in
        /// Iniciar and used as-is by every insert.
        /// </summary>
        private static readonly Dictionary<string, TaulaBDD> TaulesBDD = new Dictionary<string, TaulaBDD>();
        /// <summary>
        /// Keyed by IDVariable. Dictionary.Add throws on a repeated ID, which makes Iniciar log the
        /// error and stop before the service starts.
        /// </summary>
        private static readonly Dictionary<string, BindingOPC> BindingsODB = new Dictionary<string, BindingOPC>();
        /// <summary>
        /// Bindings still waiting to be subscribed. SubscriureVariablesOPC removes entries that
        /// succeed, and HeartbeatOPC puts a connector's entries back before it reopens that
        /// connection.
        /// </summary>
        private static ConcurrentDictionary<string, BindingOPC> BindingsODB_PerSubscriure = new ConcurrentDictionary<string, BindingOPC>();
        /// <summary>
        /// Live bindings keyed by variable ID. Entries survive a reconnect, so a later subscription
        /// reconnects the existing object instead of creating a second one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IVariableBinding> Bindings = new ConcurrentDictionary<string, IVariableBinding>();

        /// <summary>
        /// Each of these locks keeps a timer callback from overlapping with itself when one run
        /// lasts longer than its interval.
        /// </summary>
        private static readonly object _lockerEscriureBDD = new object();
        private static readonly object _lockerManteniment = new object();
        private static readonly object _lockerOptimitzador = new object();
        /// <summary>
        /// Shared by GestionarODB, IniciarODB and Aturar. C# lock is re-entrant, so GestionarODB
        /// can call the other two while it already holds it.
        /// </summary>
        private static readonly object _lockerODB = new object();
        private static readonly List<TCPClientSync> listClientTCP = new List<TCPClientSync>();
        public static Dictionary<string, TaulaManteniment> dictionaryTaulesManteniment = new Dictionary<string, TaulaManteniment>();

        /// <summary>
        /// Run the first round of each job straight away instead of after a full interval; Aturar
        /// waits on them before disposing them.
        /// </summary>
        private static Task taskConnectarOPCInicial;
        private static Task taskEscriureBDDInicial;
        private static Task taskMantenimentInicial;
        private static Task taskOptimitzadorInicial;

        /// <summary>
        /// Serialises the read of the current video link and its update for exported videos.
        /// </summary>
        private static readonly object _lockDBAccess = new object();

        private static SCP scp;
        public static CameraExporterManager exporterManager;

        /// <summary>
        /// One Mutex per connector, replaced on each start. A Mutex must be released by the thread
        /// that acquired it, so every WaitOne below is paired with ReleaseMutex in the same method
        /// or lambda.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Mutex> semaforsOPCUA = new ConcurrentDictionary<string, Mutex>();
        /// <summary>
        /// Taken with a zero timeout, so a heartbeat tick skips a connector whose previous tick is
        /// still running instead of queuing behind it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Mutex> semaforsHeartbeatOPCUA = new ConcurrentDictionary<string, Mutex>();

        /// <summary>
        /// Sortable date-time pattern; with ".fff" appended it is used for timestamps embedded as
        /// SQL literals.
        /// </summary>
        public static readonly string FORMAT_DATA = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// True for a connector once its heartbeat variables are subscribed, or when it is not set
        /// to reconnect its heartbeat. HeartbeatOPC does nothing for a connector while this is
        /// false.
        /// </summary>
        private static readonly ConcurrentDictionary<String, Boolean> heartbeatConnectat = new ConcurrentDictionary<String, Boolean>();

        /// <summary>
        /// Set at the end of IniciarODB and cleared by Aturar; GestionarODB checks it so it neither
        /// starts twice nor stops a stopped service.
        /// </summary>
        private static Boolean odbIniciat = false;


        /// <summary>
        /// Entry point. Loads the configuration, sets up localisation and logging, and returns at
        /// once while a separate thread does the rest of the start-up.
        /// </summary>
        public static void Inicialitzar()
        {
            // Any read or parse error is logged and ends the method, so nothing is started and
            // Config keeps its defaults.
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(ConfiguracioODB));
                using (StreamReader reader = new StreamReader("ODB.xml"))
                {
                    Config = (ConfiguracioODB)s.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error al carregar la configuració del fitxer {0}: {1}", "ODB.xml", e.Message), LMType.CONFIG, LMLevel.ERROR);
                return;
            }

            L10n.AfegirNoTrobats = Config.ConfiguracioL10n.AfegirNoTrobats;
            L10n.IdiomaSeleccionat = Config.ConfiguracioL10n.IdiomaSeleccionat;

            // Reading the property back and comparing it with the requested value detects that the
            // chosen language did not take effect.
            if (L10n.IdiomaSeleccionat != Config.ConfiguracioL10n.IdiomaSeleccionat)
            {
                Log.Write(L10n.T("No s'ha trobat l'idioma actual al fitxer de traducció. Revisar fitxer L10n.csv"), LMType.CONFIG, LMLevel.ERROR);
            }

            // Logging is initialised only here because its directory and file limits come from the
            // loaded configuration.
            Log.Init(Config.ConfiguracioLog.Directori, "odb", Config.ConfiguracioLog.MidaMaxFitxer, Config.ConfiguracioLog.NumMaxFitxers);
            Log.Write(L10n.T("Iniciant {0}", EinesGenerals.GetAssemblyNameVersion(typeof(ODB).Assembly)), LMType.GENERAL, LMLevel.EVENT);

            // Iniciar runs on its own thread so that the caller of Inicialitzar is not blocked by
            // start-up work.
            Thread iniciar = new Thread(Iniciar);

            iniciar.Start();
            
        }



        private static void Iniciar()
        {
            // The exporter is created before the service starts; Video_Exported handles every
            // export result it reports.
            exporterManager = new CameraExporterManager(Config.ConfiguracioApiAxxon, Config.ConfiguracionsCameres);
            exporterManager.Exported += Video_Exported;

            // Generar dict taules bdd i dict bindings
            try
            {
                // Registers each binding under its variable ID and adds one column entry to each
                // table it writes to, creating the TaulaBDD the first time a table is named. For
                // example, two bindings that both list table T give T two VariableBDD entries, in
                // configuration order.
                foreach (BindingOPC b in Config.BindingsOPC)
                {

                    VariableOPC v = b.VariableOPC;
                    BindingsODB.Add(v.IDVariable, b);

                    foreach (VariableBDDXML vBDD in b.VariablesBDD)
                    {
                        if (!TaulesBDD.ContainsKey(vBDD.Taula))
                        {
                            TaulesBDD.Add(vBDD.Taula, new TaulaBDD(vBDD.Taula));
                        }

                        TaulesBDD[vBDD.Taula].Variables.Add(new VariableBDD(vBDD.Nom, v.IDVariable));
                    }
                }

                // Starts with every binding pending; IniciarODB replaces this copy again on each
                // start.
                BindingsODB_PerSubscriure = new ConcurrentDictionary<string, BindingOPC>(BindingsODB);
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error al inicialitzar les variables a partir de la configuració: {0}", e.Message), LMType.CONFIG, LMLevel.ERROR);
                return;
            }

            // With a schedule, a per-minute timer decides whether to run. The direct call below
            // applies the schedule immediately instead of waiting for the first tick.
            if (Config.Horari.Activat)
            {
                //Timer per iniciar/aturar instancies segons l'horari.
                timerHorariODB = new Timer()
                {
                    Interval = 1000 * 60 // 1 x minut
                };
                timerHorariODB.Elapsed += GestionarODB;
                timerHorariODB.Start();

                GestionarODB(timerHorariODB, null);
            }
            else
            {
                IniciarODB();
            }
        }

        /// <summary>
        /// Starts the service inside the daily window and stops it outside. Both bounds are
        /// inclusive and are compared as times of day, so with a window of 08:00 to 18:00 a check
        /// at exactly 18:00 still counts as inside.
        /// </summary>
        private static void GestionarODB(object sender, ElapsedEventArgs e)
        {
            lock (_lockerODB)
            {
                var horaActual = DateTime.Now.TimeOfDay;
                if (horaActual >= Config.Horari.HoraInici && horaActual <= Config.Horari.HoraFinal)
                {
                    if (!odbIniciat)
                    {
                        IniciarODB();
                    }
                }
                else
                {
                    if (odbIniciat)
                    {
                        Aturar();
                    }
                }
            }
        }

        private static void IniciarODB()
        {
            lock (_lockerODB)
            {
                Log.Write(L10n.T("Iniciant ODB."), LMType.GENERAL, LMLevel.EVENT);

                //OPC
                scp = new SCP();
                scp.ServerStatusChanged += Scp_ServerStatusChanged;

                BindingFactory.SCP = scp;
                // Removing the handler before adding it keeps this static event from collecting
                // duplicate handlers across stop and start cycles.
                BindingFactory.BindingConnectionEvent -= BindingFactory_BindingConnectionEvent;
                BindingFactory.BindingConnectionEvent += BindingFactory_BindingConnectionEvent;
                // Resetting the pending list to all bindings makes a restart subscribe every
                // variable again.
                BindingsODB_PerSubscriure = new ConcurrentDictionary<string, BindingOPC>(BindingsODB);
                nIntentsConnexioOPC = 0;

                connexionsHabilitades = Config.ConnexionsOPC.Where(c => c.Habilitada).ToList();
                lock (lockConnexionsPendents)
                {
                    connexionsPendents = connexionsHabilitades.ToList();
                }

                // Fresh mutexes replace the ones Aturar disposed, and the indexer overwrites any
                // entry left from an earlier run.
                foreach (ConnexioOPC connexio in connexionsHabilitades)
                {
                    semaforsOPCUA[connexio.ConnectorID] = new Mutex();
                    semaforsHeartbeatOPCUA[connexio.ConnectorID] = new Mutex();
                }

                // With AutoReset off the timer fires once; ConnectarOPC restarts it only while
                // connections are still pending. A configured interval of zero or less falls back
                // to the default.
                timerConnectarOPC = new Timer()
                {
                    Interval = Config.General.IntervalConnexioOPC > 0 ? Config.General.IntervalConnexioOPC : ConfiguracioGeneral.INTERVAL_CONNEXIO_OPC_DEFECTE,
                    AutoReset = false
                };
                timerConnectarOPC.Elapsed += ConnectarOPC;

                // The first connection attempt runs at once on a task rather than after one
                // interval.
                taskConnectarOPCInicial = new Task(() => { ConnectarOPC(timerConnectarOPC, null); });
                taskConnectarOPCInicial.Start();


                // The heartbeat check runs every second for all enabled connections.
                timerHeartbeatOPC = new Timer()
                {
                    Interval = 1000,
                };
                timerHeartbeatOPC.Elapsed += HeartbeatOPC;
                timerHeartbeatOPC.Start();



                // TCP
                foreach (ConfiguracioTCP config in Config.ConfiguracionsTCP)
                {
                    // Each TCP client is started here and kept in listClientTCP so that Aturar can
                    // join it.
                    TCPClientSync clientTCP = new TCPClientSync(config.DireccioIP, config.Port, 5000, 1000, config.ConnectorID);
                    clientTCP.Start();
                    listClientTCP.Add(clientTCP);
                }
                //BDD
                if (Config.ConfiguracioBDD.FrequenciaEscriure > 0)
                {
                    timerEscriureBDD = new Timer()
                    {
                        Interval = Config.ConfiguracioBDD.FrequenciaEscriure
                    };
                    timerEscriureBDD.Elapsed += EscriureBDD;
                    timerEscriureBDD.Start();

                    taskEscriureBDDInicial = new Task(() => { EscriureBDD(timerEscriureBDD, null); });
                    taskEscriureBDDInicial.Start();
                }

                // Maintenance runs once at start and then every 86,400,000 ms, which is 24 hours.
                if (Config.TaulesManteniment.Count > 0)
                {
                    timerManteniment = new Timer()
                    {
                        Interval = 86400000 // 1 dia
                    };
                    timerManteniment.Elapsed += RealitzarManteniment;
                    timerManteniment.Start();

                    taskMantenimentInicial = new Task(() => { RealitzarManteniment(timerManteniment, null); });
                    taskMantenimentInicial.Start();
                }

                if (Config.Optimitzador.FreqExecucio > 0)
                {
                    timerOptimitzador = new Timer()
                    {
                        Interval = Config.Optimitzador.FreqExecucio
                    };
                    timerOptimitzador.Elapsed += Optimitzar;
                    timerOptimitzador.Start();

                    taskOptimitzadorInicial = new Task(() => { Optimitzar(timerOptimitzador, null); });
                    taskOptimitzadorInicial.Start();
                }

                // Set last, still under the lock, so GestionarODB never sees a half-started
                // service as running.
                odbIniciat = true;
                Log.Write(L10n.T("ODB Iniciat."), LMType.GENERAL, LMLevel.EVENT);
            }

        }


        /// <summary>
        /// Stops the service. It waits briefly for OPC work in progress, closes connections and TCP
        /// clients, waits for the first-run tasks and then stops and disposes the timers. The
        /// connector mutexes are disposed in the finally block even if a step fails.
        /// </summary>
        private static void Aturar()
        {
            lock (_lockerODB)
            {
                try
                {
                    // Acquiring and then releasing each connector mutex acts as a barrier: it
                    // waits up to 10 seconds per connector for in-flight connect, subscribe or
                    // read work before the connections close.
                    Parallel.ForEach(semaforsOPCUA.Values, semafor => { if (semafor.WaitOne(10000)) { semafor.ReleaseMutex(); } });

                    Log.Write(L10n.T("Aturant ODB."), LMType.GENERAL, LMLevel.EVENT);

                    //OPC
                    if (scp != null)
                    {
                        // Detaching the handler first keeps status changes caused by closing the
                        // connections from reaching Scp_ServerStatusChanged.
                        scp.ServerStatusChanged -= Scp_ServerStatusChanged;
                        scp.CloseAllConnections();
                    }

                    //TCP
                    if (listClientTCP.Count > 0)
                    {
                        // Join blocks until each client has stopped; the list is then cleared so
                        // the next start begins empty.
                        foreach (TCPClientSync clientTCP in listClientTCP)
                        {
                            clientTCP.Join();
                        }

                        listClientTCP.Clear();
                    }

                    //Elimnar tasks
                    taskConnectarOPCInicial?.Wait();
                    taskConnectarOPCInicial?.Dispose();

                    taskEscriureBDDInicial?.Wait();
                    taskEscriureBDDInicial?.Dispose();

                    taskMantenimentInicial?.Wait();
                    taskMantenimentInicial?.Dispose();

                    taskOptimitzadorInicial?.Wait();
                    taskOptimitzadorInicial?.Dispose();

                    //Elimnar timers
                    timerEscriureBDD?.Stop();
                    timerManteniment?.Stop();
                    timerOptimitzador?.Stop();
                    timerConnectarOPC?.Stop();
                    timerHeartbeatOPC?.Stop();

                    timerEscriureBDD?.Dispose();
                    timerManteniment?.Dispose();
                    timerOptimitzador?.Dispose();
                    timerConnectarOPC?.Dispose();
                    timerHeartbeatOPC?.Dispose();


                    Log.Write(L10n.T("ODB Aturat."), LMType.GENERAL, LMLevel.EVENT);
                    // The flag is cleared only when every step succeeded; the finally block still
                    // disposes the mutexes if a step failed.
                    odbIniciat = false;
                }
                finally
                {
                    // All mutexes are closed here; IniciarODB creates new ones on the next start.
                    foreach (Mutex semafor in semaforsOPCUA.Values)
                    {
                        semafor?.Close();
                        semafor?.Dispose();
                    }

                    foreach (Mutex semafor in semaforsHeartbeatOPCUA.Values)
                    {
                        semafor?.Close();
                        semafor?.Dispose();
                    }
                }
            }
        }


        /// <summary>
        /// Public shutdown: stops the service and then the schedule timer, so the service is not
        /// restarted later by a schedule tick.
        /// </summary>
        public static void Finalitzar()
        {
            Aturar();
            timerHorariODB?.Stop();
            timerHorariODB?.Dispose();
        }


        /// <summary>
        /// Intenta establir la connexió amb els servidors OPC-UA definits a la config que encara no estiguin connctats.
        /// </summary>
        private static void ConnectarOPC(object sender, ElapsedEventArgs e)
        {
            // Works on a snapshot so that parallel iterations can remove connections from the
            // shared list while this round runs.
            List<ConnexioOPC> cPendents;
            lock (lockConnexionsPendents)
            {
                cPendents = connexionsPendents.ToList();
            }

            // Each pending connection is tried in parallel while its connector mutex is held, so
            // it cannot overlap with subscription or heartbeat work on the same connector.
            Parallel.ForEach(cPendents, (ConnexioOPC opc) =>
            {
                try
                {
                    semaforsOPCUA[opc.ConnectorID].WaitOne();

                    ConnectorConfiguration cc = new ConnectorConfiguration
                    {
                        Ip = opc.DireccioIP,
                        Port = opc.Port,
                        NomServei = opc.NomServei,
                        ConnectorType = opc.Tipus,
                        PublishingInterval = 5,
                        SessionName = "ODB:" + opc.ConnectorID
                    };


                    // Heartbeat checks are off for this connector until SubscriureVariablesOPC
                    // turns them on again after the server reports Running.
                    heartbeatConnectat[opc.ConnectorID] = false;

                    bool connectat = false;
                    try
                    {
                        // Opening the connection does not subscribe variables;
                        // Scp_ServerStatusChanged starts that when the server reports Running.
                        scp.OpenConnection(opc.ConnectorID, cc);
                        connectat = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(L10n.T("Error a l'obrir la connexió amb {0} a la direcció IP {1} i port {2}: {3}", opc.ConnectorID, opc.DireccioIP, opc.Port, ex.Message), LMType.OPCUA, LMLevel.ERROR);
                    }

                    // Only successful connections leave the pending list; failed ones are tried
                    // again in the next round.
                    if (connectat)
                    {
                        lock (lockConnexionsPendents)
                        {
                            connexionsPendents.Remove(opc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(L10n.T("Error al connectar {0} a la direcció IP {1} i port {2}: {3}", opc.ConnectorID, opc.DireccioIP, opc.Port, ex.Message), LMType.OPCUA, LMLevel.ERROR);
                }
                finally
                {
                    semaforsOPCUA[opc.ConnectorID].ReleaseMutex();
                }
            });

            // One increment per round. With MaxIntentsConnexioOPC = 3, rounds 1 and 2 restart the
            // timer while connections are pending, and after round 3 the count is 3, which is not
            // below 3, so no further round runs. A limit of 0 keeps retrying while any connection
            // is pending.
            nIntentsConnexioOPC++;
            lock (lockConnexionsPendents)
            {
                if (connexionsPendents.Count > 0)
                {
                    if ((Config.General.MaxIntentsConnexioOPC == 0) || (nIntentsConnexioOPC < Config.General.MaxIntentsConnexioOPC))
                    { timerConnectarOPC.Start(); }
                }
            }
        }

        /// <summary>
        /// Dona d'alta a les variables
        /// </summary>
        private static void SubscriureVariablesOPC(string connectorId, int intentConnectarVariables)
        {
            // The count is incremented before use, so the first call (passed 0) runs at once. Runs
            // 2 to 10 log a warning and wait one second first, and the 11th call logs an error and
            // gives up, which allows at most 10 runs.
            if (++intentConnectarVariables > 1)
            {
                if (intentConnectarVariables > 10)
                {
                    Log.Write(L10n.T("Hi ha hagut algun error al connectar les variables per la connexió {0}.", connectorId), LMType.OPCUA, LMLevel.ERROR);
                    return;
                }
                Log.Write(L10n.T("Hi ha hagut algun error al connectar les variables per la connexió {0}. Ho tornem a intentar...", connectorId), LMType.OPCUA, LMLevel.WARN);
                Thread.Sleep(1000);
            }

            bool reprogramarConnexio = false;
            try
            {
                // The connector mutex is held for the whole subscription, so heartbeat restarts
                // and value reads on this connector wait until it is done.
                semaforsOPCUA[connectorId].WaitOne();

                try
                {
                    ConnexioOPC c = connexionsHabilitades.FirstOrDefault(c => c.ConnectorID == connectorId);
                    // Item1 and Item2 report the PC and PLC heartbeat variables. The connector is
                    // marked ready only when both succeed; otherwise it stays unmarked and
                    // HeartbeatOPC skips it. Without heartbeat reconnection it is marked ready
                    // straight away.
                    if (c.ReconnectarHeartbeat)
                    {
                        Tuple<bool, bool> resultat = c.ConnectarHeartbeat();
                        if (resultat.Item1 && resultat.Item2)
                        {
                            Log.Write(L10n.T("Variables de Heartbeat subscrites per {0}.", connectorId), LMType.OPCUA, LMLevel.DEBUG);
                            heartbeatConnectat[connectorId] = true;
                        }
                        else
                        {
                            if (resultat.Item1)
                            {
                                Log.Write(L10n.T("Variable de Heartbeat PC subscrita per {0}.", connectorId), LMType.OPCUA, LMLevel.DEBUG);
                            }

                            if (resultat.Item2)
                            {
                                Log.Write(L10n.T("Variable de Heartbeat PLC subscrita per {0}.", connectorId), LMType.OPCUA, LMLevel.DEBUG);
                            }
                        }
                    }
                    else
                    {
                        heartbeatConnectat[connectorId] = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(L10n.T("Error al subscriure les variables de heartbeat: {0}", e.Message), LMType.OPCUA, LMLevel.ERROR);
                    // A heartbeat failure does not stop the variable subscription below; it only
                    // schedules another run.
                    reprogramarConnexio = true;
                }

                //Variables ODB
                Dictionary<string, BindingOPC> bodbPerSubscriure = BindingsODB_PerSubscriure.Where(b => b.Value.VariableOPC.ConnectorID == connectorId).ToDictionary(b => b.Key, b => b.Value);
                int nTotal = bodbPerSubscriure.Count();
                int nConnectades = 0;
                int nReconnectades = 0;
                int nIgnorades = 0;
                foreach (KeyValuePair<string, BindingOPC> bodbAux in bodbPerSubscriure)
                {
                    VariableOPC variable = bodbAux.Value.VariableOPC;

                    try
                    {
                        // A binding left from an earlier connection is reconnected only if it
                        // feeds database writes. Others are counted as ignored but still leave the
                        // pending list.
                        if (Bindings.TryGetValue(variable.IDVariable, out IVariableBinding binding))
                        {
                            //Si el exiteix nomes el reconnectem si és del tipus que escriu a la BDD
                            if (bodbAux.Value.VariablesEscriureBDD.Count > 0)
                            {
                                binding.Disconnect();
                                binding.Connect();
                                nReconnectades++;
                            }
                            else
                            {
                                nIgnorades++;
                            }
                        }
                        else
                        {
                            // New bindings are stored even if not yet connected. Only those that
                            // feed database writes get the change handler, and ones still
                            // disconnected are picked up by ConnectPendingBindings below.
                            IVariableBinding nouBinding = BindingFactory.Create(connectorId, variable.NodeID, variable.FrequenciaLlegir);
                            //Només capturem els canvis a les varaibles que escriuen a la BDD
                            if (bodbAux.Value.VariablesEscriureBDD.Count > 0)
                            {
                                nouBinding.BindingChangedNotification += BindingChanged;
                            }

                            Bindings.TryAdd(variable.IDVariable, nouBinding);
                            if (nouBinding.Connected) { nConnectades++; }
                        }

                        // Removed from the pending list only when no exception was thrown, so
                        // failed bindings are tried again on the next run.
                        BindingsODB_PerSubscriure.TryRemove(bodbAux.Key, out _);
                    }
                    catch (Exception e)
                    {
                        Log.Write(L10n.T("Error al subscriure la variable {0}: {1}", variable.IDVariable, e.Message), LMType.OPCUA, LMLevel.ERROR);
                        reprogramarConnexio = true;
                    }
                }

                Log.Write(L10n.T("Variables subscrites de {0}. Total: {1}, connectades: {2}, reconnectades: {3}, ignorades: {4}", connectorId, nTotal, nConnectades, nReconnectades, nIgnorades), LMType.OPCUA, LMLevel.DEBUG);

                // Counts disconnected bindings before and after ConnectPendingBindings. For
                // example, 5 before and 2 after gives 3 reconnected, and since 3 < 5 another run
                // is scheduled. Only when all 5 reconnect is no retry scheduled.
                int nPending = BindingFactory.CountDisconnected(connectorId);
                if (nPending > 0)
                {

                    BindingFactory.ConnectPendingBindings(connectorId);
                    int nReconnectadesPendents = nPending - BindingFactory.CountDisconnected(connectorId);
                    if (nReconnectadesPendents < nPending)
                    {
                        reprogramarConnexio = true;
                    }

                    Log.Write(L10n.T("Variables reconnectades de {0}. Total: {1}, reconnectades: {2}", connectorId, nPending, nReconnectadesPendents), LMType.OPCUA, LMLevel.DEBUG);
                }
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error al subscriure les variables de {0}: {1}", connectorId, e.Message), LMType.OPCUA, LMLevel.ERROR);
            }
            finally
            {
                // The mutex is released before the retry task is created so the retry can take it;
                // the retry carries the incremented count forward.
                semaforsOPCUA[connectorId].ReleaseMutex();
                if (reprogramarConnexio)
                {
                    new Task(
                        () =>
                        {
                            SubscriureVariablesOPC(connectorId, intentConnectarVariables);
                        }
                    ).Start();
                }
            }

        }

        /// <summary>
        /// Running starts subscription on a new task with a fresh count, so the event handler does
        /// not wait on the connector mutex. Any other state marks the heartbeat as not ready under
        /// that mutex, which stops HeartbeatOPC from checking the connector until the next
        /// subscription.
        /// </summary>
        private static void Scp_ServerStatusChanged(ServerStatusChangedEventArgs e)
        {
            string connectorId = e.ConnectionStatusNotification.Connector.Id;

            if (e.ConnectionStatusNotification.ServerState == Opc.Ua.ServerState.Running)
            {
                Log.Write(L10n.T("Estat de la connexió {0}: {1}", e.ConnectionStatusNotification.Connector.Id, e.ConnectionStatusNotification.ServerState), LMType.OPCUA, LMLevel.EVENT);

                new Task(() => { SubscriureVariablesOPC(connectorId, 0); }).Start();
            }
            else
            {
                Log.Write(L10n.T("Estat de la connexió {0}: {1}", e.ConnectionStatusNotification.Connector.Id, e.ConnectionStatusNotification.ServerState), LMType.OPCUA, LMLevel.ERROR);

                try
                {
                    semaforsOPCUA[connectorId].WaitOne();
                    heartbeatConnectat[connectorId] = false;
                }
                finally
                {
                    semaforsOPCUA[connectorId].ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Connection errors of single bindings are only logged, at DEBUG level; successful
        /// connections need no action here.
        /// </summary>
        private static void BindingFactory_BindingConnectionEvent(BindingConnectionEventArgs e)
        {
            switch (e.EventType)
            {
                case (BindingConnectionEventType.Connected):
                    break;

                case (BindingConnectionEventType.ConnectionError):
                    Log.Write(L10n.T("Error al subscriure la variable {0} de la connexió {1}: {2}", e.VariableBinding.NodeId, e.VariableBinding.ConnectorId, e.Exception), LMType.OPCUA, LMLevel.DEBUG);
                    break;
            }
        }

        /// <summary>
        /// Ignores changes that affect only the status. For a value change it inserts one row into
        /// each table linked to the changed variable and passes the variable's ID, so
        /// InsertTaulaBDD uses the value just notified instead of refreshing it.
        /// </summary>
        private static void BindingChanged(IVariableBinding b, bool valueChanged, bool statusChanged)
        {
            if (!valueChanged) { return; }

            string varID = VariableOPC.ObtenirID(b.ConnectorId, b.NodeId);

            // Selects the bindings whose keys the changed binding lists in VariablesEscriureBDD,
            // then the distinct tables those bindings write to. If A lists B and C, with B writing
            // to T1 and C to T1 and T2, one row goes to T1 and one to T2.
            var tauletes = BindingsODB
                .Where(bODB => BindingsODB[varID].VariablesEscriureBDD.Contains(bODB.Key))
                .SelectMany(bODB => bODB.Value.VariablesBDD.Select(vBDD => vBDD.Taula)).Distinct();

            foreach (string taula in tauletes)
            {
                InsertTaulaBDD(TaulesBDD[taula], varID);
            }
        }

        /// <summary>
        /// Runs every second over all enabled connections in parallel. It writes the PC heartbeat
        /// and checks whether the PLC heartbeat has moved, and it restarts the OPC connection when
        /// the PLC has not been active.
        /// </summary>
        private static void HeartbeatOPC(object sender, ElapsedEventArgs e)
        {
            Parallel.ForEach(connexionsHabilitades, (ConnexioOPC connexioOPC) =>
            {
                string connectorID = connexioOPC.ConnectorID;
                // Skips connectors that are not connected or whose heartbeat variables are not
                // ready yet.
                if (!scp.IsConnected(connectorID) || !heartbeatConnectat[connectorID])
                { return; }

                // Non-blocking attempt: if the previous tick for this connector still holds the
                // mutex, this tick skips the connector.
                if (!semaforsHeartbeatOPCUA[connectorID].WaitOne(0))
                { return; }

                bool plcNoHaEstatActiu = false;
                try
                {
                    try
                    {
                        connexioOPC.EstablirHeartbeat();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(L10n.T("Error a l'escriure la variable de heartbeat per la connexió {0}...", connectorID), ex.Message, LMType.OPCUA, LMLevel.WARN);
                        // Returning here still runs the finally block, so the heartbeat mutex is
                        // released and no restart is attempted on a write or check error.
                        return;
                    }

                    try
                    {
                        plcNoHaEstatActiu = !connexioOPC.ComprovarHeartbeat();
                        if (plcNoHaEstatActiu)
                        {
                            Log.Write(L10n.T("No s'ha actualitzat el heartbeat del PLC per la connexió {0}...", connectorID), LMType.OPCUA, LMLevel.WARN);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(L10n.T("Error a l'actualitzar la variable de heartbeat per la connexió {0}...", connectorID), ex.Message, LMType.OPCUA, LMLevel.WARN);
                        return;
                    }

                }
                finally
                {
                    semaforsHeartbeatOPCUA[connectorID].ReleaseMutex();
                }

                // The heartbeat mutex is already released before the connector mutex is taken, so
                // this path never holds both. The flag is checked again because a status change
                // may have cleared it in the meantime.
                if (plcNoHaEstatActiu && heartbeatConnectat[connectorID])
                {
                    semaforsOPCUA[connectorID].WaitOne();
                    try
                    {
                        Log.Write(L10n.T("Reiniciem la connexió OPC-UA {0}...", connectorID), LMType.OPCUA, LMLevel.EVENT);

                        if (connexioOPC is not null)
                        {
                            ConnectorConfiguration cc = new ConnectorConfiguration
                            {
                                Ip = connexioOPC.DireccioIP,
                                Port = connexioOPC.Port,
                                NomServei = connexioOPC.NomServei,
                                ConnectorType = connexioOPC.Tipus,
                                BrowseOnlyVariables = true,
                                SessionName = "ODB:" + connexioOPC.ConnectorID + ":r",
                            };

                            // Stops the heartbeat, closes the connection and puts all of this
                            // connector's bindings back into the pending list before reopening
                            // with a ":r" session name. Subscription then follows the Running
                            // status event.
                            connexioOPC.DesconnectarHeartbeat();
                            heartbeatConnectat[connectorID] = false;

                            scp.CloseConnection(connectorID);
                            foreach (KeyValuePair<string, BindingOPC> p in BindingsODB.Where(p => p.Value.VariableOPC.ConnectorID == connectorID))
                            {
                                BindingsODB_PerSubscriure[p.Key] = p.Value;
                            }


                            scp.OpenConnection(connectorID, cc);
                        }
                    }
                    finally
                    {
                        semaforsOPCUA[connectorID].ReleaseMutex();
                    }
                }
            });
        }
        private static void InsertTaulaBDD(TaulaBDD taula, string idBinding)
        {
            StringBuilder strParamNom = new StringBuilder();
            StringBuilder strParamValor = new StringBuilder();
            try
            {
                for (int i = 0; i < taula.Variables.Count; i++)
                {
                    if (i > 0)
                    {
                        strParamNom.Append(",");
                        strParamValor.Append(",");
                    }

                    strParamNom.Append(taula.Variables[i].NomBDD);
                    strParamValor.Append("@" + taula.Variables[i].NomBDD);
                }
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error al construir els paràmetres d'inserció de dades: {0}", e.Message), LMType.BDD, LMLevel.ERROR);
            }

            string query = "";

            // Inici is written as a timestamp literal with milliseconds taken from the local
            // clock, not as a parameter.
            strParamNom.Append(", Inici");
            strParamValor.Append(", '" + DateTime.Now.ToString(FORMAT_DATA + ".fff") + "'");
            try
            {
                using (SqlConnection connection = new SqlConnection(Config.ConfiguracioBDD.ConnectionString))
                {
                    using (SqlCommand com = new SqlCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", taula.Nom, strParamNom, strParamValor), connection))
                    {
                        foreach (VariableBDD v in taula.Variables)
                        {
                            string valor = "";
                            // Values are read under each connector's mutex. Every variable except
                            // idBinding is refreshed first, and EscriureBDD passes null, so it
                            // refreshes all of them. If a refresh fails, the cached value is still
                            // used.
                            if (Bindings.TryGetValue(v.IDVariableOPC, out IVariableBinding b))
                            {
                                try
                                {
                                    semaforsOPCUA[b.ConnectorId].WaitOne();
                                    if (v.IDVariableOPC != idBinding)
                                    {
                                        try
                                        {
                                            b.RefreshValue();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(L10n.T("Error al refrescar el valor del binding OPC amb ID {0} al fer el insert a la BDD.", v.IDVariableOPC), e.Message, LMType.BDD, LMLevel.WARN);
                                        }
                                    }
                                    try
                                    {
                                        // A decimal comma becomes a dot, so "3,5" is stored as
                                        // "3.5". A null value leaves valor null, which becomes
                                        // DBNull; a variable with no live binding keeps the empty
                                        // string.
                                        valor = b.Value?.ToString().Replace(',', '.');
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(L10n.T("Error al obtenir el valor del binding OPC amb ID {0} al fer el insert a la BDD.", v.IDVariableOPC), e.Message, LMType.BDD, LMLevel.WARN);
                                    }
                                }
                                finally
                                {
                                    semaforsOPCUA[b.ConnectorId].ReleaseMutex();
                                }
                            }

                            com.Parameters.AddWithValue("@" + v.NomBDD, (object)valor ?? DBNull.Value);
                        }

                        // The connection opens only after all values are read, so no connector
                        // mutex is held during the SQL call. The command text is kept for the
                        // error logs below.
                        connection.Open();
                        query = com.CommandText;

                        if (com.ExecuteNonQuery() < 0)
                        {
                            Log.Write(L10n.T("Error a l'inserir dades a la base de dades."), LMType.BDD, LMLevel.WARN);
                        }
                        com.CommandText = "SELECT @@IDENTITY";
                        connection.Close();
                    }
                }
            }
            catch (SqlException e)
            {
                Log.Write(L10n.T("Error SQL a l'inserir dades a la base de dades: {0}", e.Message) + query, LMType.BDD, LMLevel.ERROR);
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Error a l'inserir dades a la base de dades: {0} ", e.Message) + query, LMType.BDD, LMLevel.ERROR);
                if (e.InnerException is not null)
                {
                    Log.Write(L10n.T("Error a l'inserir dades a la base de dades: {0}", e.InnerException.Message), LMType.BDD, LMLevel.ERROR);
                }
            }
        }

        //Funció per actualitzar el vídeo resultant de l'exportació a la BBDD
        private static void Video_Exported(object sender, EventArgs e)
        {

            ExportFinishedEvent exportFinishedEvent = (ExportFinishedEvent)e;

            // The lock statement is the whole body of this if, so the else below belongs to this
            // if.
            if (exportFinishedEvent.ExportStatus == ExportStatus.DONE)
            lock (_lockDBAccess)
            {
                Log.Write(L10n.T("Arxiu de vídeo exportat de la càmera {0} {1} com a resposta a l'alarma {2} a la línia {3}, columna: {4}. Arxiu: {5}",
                        exportFinishedEvent.ExportTaskParameters.CameraID, exportFinishedEvent.ExporterType, exportFinishedEvent.ExportTaskParameters.AlarmID,
                        exportFinishedEvent.ExportTaskParameters.RowInLocalDatabaseID, exportFinishedEvent.ExportTaskParameters.ColumnInDatabase, exportFinishedEvent.FileName
                    ), LMType.VIDEO, LMLevel.INFO);

                // The new link is the configured prefix plus the exported file name. An existing
                // link is kept in front with "#" between them, so an existing "x" and a new "y"
                // give "x#y", and several exports build up in one column.
                string linkAzure = Config.SincronitzadorAzure.EnllacAzure + exportFinishedEvent.FileName;

                string linkAlarmaOriginal = LinkActualAlarma("select enllacVideo from " + exportFinishedEvent.ExportTaskParameters.TableInDatabase
                    + " where id = " + exportFinishedEvent.ExportTaskParameters.RowInLocalDatabaseID.ToString());
                if (linkAlarmaOriginal != "")
                {
                    linkAzure = linkAlarmaOriginal + "#" + linkAzure;
                }

                string query = "UPDATE " + exportFinishedEvent.ExportTaskParameters.TableInDatabase + " SET EnllacVideo = @EnllacVideo WHERE ID = " + exportFinishedEvent.ExportTaskParameters.RowInLocalDatabaseID.ToString();

                try
                {
                    // Re-enters the lock already held by this thread, which C# allows.
                    lock (_lockDBAccess)
                    {
                        using (SqlConnection connection = new SqlConnection(Config.ConfiguracioBDD.ConnectionString))
                        {
                            using (SqlCommand com = new SqlCommand(query, connection))
                            {
                                com.Parameters.AddWithValue("@EnllacVideo", linkAzure);
                                connection.Open();
                                com.ExecuteNonQuery();
                                connection.Close();
                            }
                        }
                        Log.Write(L10n.T("Enllaç actualitzat correctament"), LMType.VIDEO, LMLevel.INFO);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(L10n.T("Error actualitzar enllaç: {0}", ex.Message), LMType.VIDEO, LMLevel.ERROR);
                }
            }
            else
            {
                Log.Write(L10n.T("Error exportant arxiu de vídeo de la càmera {0} com a resposta a l'alarma {1}" +
                    " a la línia {2}. Estat: {3}. Missatge d'error: {4}. Hora: {5}",
                        exportFinishedEvent.ExportTaskParameters.CameraID, exportFinishedEvent.ExportTaskParameters.AlarmID,
                        exportFinishedEvent.ExportTaskParameters.RowInLocalDatabaseID, exportFinishedEvent.ExportStatus,
                        exportFinishedEvent.ErrorMessage, exportFinishedEvent.ExportTaskParameters.AlarmTime), LMType.VIDEO, LMLevel.ERROR);
            }
        }

        /// <summary>
        /// Returns the last non-null EnllacVideo of the rows the query reads, or an empty string
        /// when there is no such row or on any error; Video_Exported treats the empty string as no
        /// existing link.
        /// </summary>
        private static string LinkActualAlarma(string query)
        {
            string res = "";
            try
            {
                lock (_lockDBAccess)
                {
                    using (SqlConnection connection = new SqlConnection(Config.ConfiguracioBDD.ConnectionString))
                    {
                        using (SqlCommand comm = new SqlCommand(query, connection))
                        {
                            connection.Open();
                            SqlDataReader reader = comm.ExecuteReader();
                            while (reader.Read())
                            {
                                if (reader["EnllacVideo"] != DBNull.Value)
                                {
                                    res = (string)reader["EnllacVideo"];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString(), LMType.VIDEO, LMLevel.ERROR);
            }

            return res;
        }

        /// <summary>
        /// Each tick inserts one row into every table, in dictionary order; the lock stops
        /// overlapping ticks from running at the same time.
        /// </summary>
        private static void EscriureBDD(object sender, ElapsedEventArgs e)
        {
            lock (_lockerEscriureBDD)
            {
                foreach (TaulaBDD t in TaulesBDD.Values)
                {
                    InsertTaulaBDD(t, null);
                }
            }
        }

        /// <summary>
        /// Runs the optimiser of each configured table in order. An exception ends this run for the
        /// remaining tables and is logged.
        /// </summary>
        private static void Optimitzar(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_lockerOptimitzador)
                {
                    foreach (Optimitzador opt in Config.Optimitzador.TaulesOptimitzar)
                    {
                        opt.OptimitzarTaula();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(L10n.T("Error al executar l'optimitzador. Error: {0}", ex.Message), LMType.BDD, LMLevel.ERROR);
            }
        }

        /// <summary>
        /// For each maintenance table, copies the rows older than NumDies days into its backup
        /// table and then deletes them from the source table. An exception stops the remaining
        /// tables for this run.
        /// </summary>
        private static void RealitzarManteniment(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_lockerManteniment)
                {
                    foreach (TaulaManteniment tManteniment in Config.TaulesManteniment)
                    {
                        //Backup de dades

                        DateTime d = DateTime.Now;
                        // The cutoff is now minus NumDies days; with NumDies = 30 it selects rows
                        // whose timestamp is more than 30 days old. The same cutoff string is used
                        // for both the copy and the delete.
                        d = d.AddDays(tManteniment.NumDies * -1);
                        string dAux = d.ToString(FORMAT_DATA + ".fff");

                        using (SqlConnection connection = new SqlConnection(Config.ConfiguracioBDD.ConnectionString))
                        {
                            using (SqlCommand cm = new SqlCommand(
                                "insert into " + tManteniment.NomTaulaBackup
                                + " select * from " + tManteniment.NomTaula
                                + " where timestamp<'" + dAux + "'", connection))
                            {
                                cm.CommandType = CommandType.Text;
                                connection.Open();

                                int nFiles = cm.ExecuteNonQuery();
                                connection.Close();

                                if (nFiles < 0)
                                {
                                    Log.Write(L10n.T("Error al copiar dades de la taula {0} a la taula de backup {1}.", tManteniment.NomTaula, tManteniment.NomTaulaBackup), LMType.BDD, LMLevel.WARN);
                                }
                                else
                                {
                                    Log.Write(L10n.T("S'han copiat dades de la taula {0} a la taula de backup {1}. Número de files afectades: {2}.", tManteniment.NomTaula, tManteniment.NomTaulaBackup, nFiles), LMType.BDD, LMLevel.EVENT);
                                }
                            }
                        }

                        //Esborrat de dades
                        using (SqlConnection connection = new SqlConnection(Config.ConfiguracioBDD.ConnectionString))
                        {
                            // Runs on its own connection after the copy has finished, using the
                            // same cutoff, so it removes the rows the copy just selected.
                            using (SqlCommand cm = new SqlCommand(
                                "delete from " + tManteniment.NomTaula
                                + " where timestamp<'" + dAux + "'", connection))
                            {
                                cm.CommandType = CommandType.Text;
                                connection.Open();

                                int nFiles = cm.ExecuteNonQuery();
                                connection.Close();

                                if (nFiles < 0)
                                {
                                    Log.Write(L10n.T("Error al eliminar dades antigues de la taula {0}.", tManteniment.NomTaula), LMType.BDD, LMLevel.WARN);
                                }
                                else
                                {
                                    Log.Write(L10n.T("S'han eliminat dades antigues de la taula {0}. Número de files afectades: {1}.", tManteniment.NomTaula, nFiles), LMType.BDD, LMLevel.EVENT);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(L10n.T("Error al realitzar el manteniment de les taules de la BDD: {0}", ex.Message), LMType.BDD, LMLevel.ERROR);
            }
        }
    }
}
