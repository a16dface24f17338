// Substitut de SCPLibrary, la llibreria client OPC UA que ODB fa servir i que no es serveix:
// només els membres que ODB.cs i Config.cs criden. La feina OPC UA la fa node-opcua-client
// en un procés node fill (pont.js), amb línies JSON per l'entrada i la sortida estàndard.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SCPLibrary.Connection;
using SCPLibrary.Events;

namespace Opc.Ua
{
    /// <summary>
    /// Estats d'un servidor OPC UA (enumeració ServerState de l'especificació).
    /// </summary>
    public enum ServerState
    {
        Running = 0,
        Failed = 1,
        NoConfiguration = 2,
        Suspended = 3,
        Shutdown = 4,
        Test = 5,
        CommunicationFault = 6,
        Unknown = 7
    }
}

namespace SCPLibrary
{
    public delegate void ServerStatusChangedHandler(ServerStatusChangedEventArgs e);

    /// <summary>
    /// Gestor de connexions OPC UA.
    /// </summary>
    public class SCP
    {
        public event ServerStatusChangedHandler ServerStatusChanged;

        private readonly object lockPont = new object();
        private Process pont;
        private int numPeticio;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> peticions = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly ConcurrentDictionary<string, bool> connectades = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Fil únic que llança les notificacions, fora del fil que llegeix el pont.
        /// </summary>
        internal static readonly BlockingCollection<Action> Notificacions = new BlockingCollection<Action>();

        static SCP()
        {
            new Thread(() => { foreach (Action a in Notificacions.GetConsumingEnumerable()) { try { a(); } catch (Exception) { } } }) { IsBackground = true }.Start();
        }

        public void OpenConnection(string id, ConnectorConfiguration cc)
        {
            string url = "opc.tcp://" + cc.Ip + ":" + cc.Port + (string.IsNullOrEmpty(cc.NomServei) ? "" : "/" + cc.NomServei);
            Peticio(new JObject { ["op"] = "open", ["id"] = id, ["url"] = url, ["session"] = cc.SessionName, ["publishingInterval"] = cc.PublishingInterval }, 60000);
            connectades[id] = true;
            CanviEstat(id, Opc.Ua.ServerState.Running);
        }

        public void CloseConnection(string id)
        {
            connectades[id] = false;
            MarcarBindingsDesconnectats(id);
            Peticio(new JObject { ["op"] = "close", ["id"] = id });
        }

        public void CloseAllConnections()
        {
            foreach (string id in connectades.Keys.ToList())
            {
                CloseConnection(id);
            }
        }

        public bool IsConnected(string id)
        {
            return connectades.TryGetValue(id, out bool c) && c;
        }

        private static void MarcarBindingsDesconnectats(string id)
        {
            foreach (Binding.VariableBinding b in Binding.BindingFactory.Bindings.Where(b => b.ConnectorId == id))
            {
                b.MarcarDesconnectat();
            }
        }

        private void CanviEstat(string id, Opc.Ua.ServerState estat)
        {
            var args = new ServerStatusChangedEventArgs(new ConnectionStatusNotification(new Connector(id), estat));
            Notificacions.Add(() => ServerStatusChanged?.Invoke(args));
        }

        /// <summary>
        /// Envia una petició al pont i n'espera la resposta; llança una excepció si falla.
        /// </summary>
        internal JToken Peticio(JObject peticio, int timeoutMs = 10000)
        {
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (lockPont)
            {
                IniciarPont();
                int rq = ++numPeticio;
                peticio["rq"] = rq;
                peticions[rq] = tcs;
                pont.StandardInput.WriteLine(peticio.ToString(Newtonsoft.Json.Formatting.None));
                pont.StandardInput.Flush();
            }
            if (!tcs.Task.Wait(timeoutMs))
            {
                throw new TimeoutException("OPC UA: " + peticio["op"] + " sense resposta");
            }
            JObject resposta = tcs.Task.Result;
            if (!(bool)resposta["ok"])
            {
                throw new Exception((string)resposta["error"]);
            }
            return resposta["value"];
        }

        private void IniciarPont()
        {
            if (pont != null && !pont.HasExited) return;
            string script = typeof(SCP).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PontJs").Value;
            var psi = new ProcessStartInfo("node", "\"" + script + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            pont = Process.Start(psi);
            Process p = pont;
            new Thread(() => LlegirPont(p)) { IsBackground = true }.Start();
        }

        private void LlegirPont(Process p)
        {
            string linia;
            while ((linia = p.StandardOutput.ReadLine()) != null)
            {
                JObject m;
                try { m = JObject.Parse(linia); } catch (Exception) { continue; }

                if (m["rq"] != null && peticions.TryRemove((int)m["rq"], out var tcs))
                {
                    tcs.SetResult(m);
                }
                else if ((string)m["ev"] == "estat")
                {
                    string id = (string)m["id"];
                    var estat = Enum.Parse<Opc.Ua.ServerState>((string)m["estat"]);
                    connectades[id] = estat == Opc.Ua.ServerState.Running;
                    CanviEstat(id, estat);
                }
                else if ((string)m["ev"] == "valor")
                {
                    Binding.BindingFactory.NouValor((int)m["handle"], m["value"]);
                }
            }
            foreach (var tcs in peticions.Values)
            {
                tcs.TrySetResult(new JObject { ["ok"] = false, ["error"] = "El pont OPC UA s'ha aturat" });
            }
        }
    }
}

namespace SCPLibrary.Connection
{
    /// <summary>
    /// Tipus de servidor OPC UA al que es connecta.
    /// </summary>
    public enum ConnectorType
    {
        PLC,
        Kepware
    }

    /// <summary>
    /// Paràmetres d'una connexió OPC UA.
    /// </summary>
    public class ConnectorConfiguration
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string NomServei { get; set; }
        public ConnectorType ConnectorType { get; set; }
        public int PublishingInterval { get; set; }
        public string SessionName { get; set; }
        public bool BrowseOnlyVariables { get; set; }
    }
}

namespace SCPLibrary.Events
{
    public class Connector
    {
        public Connector(string id) { Id = id; }
        public string Id { get; }
    }

    public class ConnectionStatusNotification
    {
        public ConnectionStatusNotification(Connector connector, Opc.Ua.ServerState serverState)
        {
            Connector = connector;
            ServerState = serverState;
        }
        public Connector Connector { get; }
        public Opc.Ua.ServerState ServerState { get; }
    }

    public class ServerStatusChangedEventArgs : EventArgs
    {
        public ServerStatusChangedEventArgs(ConnectionStatusNotification notificacio) { ConnectionStatusNotification = notificacio; }
        public ConnectionStatusNotification ConnectionStatusNotification { get; }
    }

    public enum BindingConnectionEventType
    {
        Connected,
        ConnectionError
    }

    public class BindingConnectionEventArgs : EventArgs
    {
        public BindingConnectionEventType EventType { get; set; }
        public Binding.IVariableBinding VariableBinding { get; set; }
        public Exception Exception { get; set; }
    }
}
