// Substitut de SCPLibrary (vegeu SCP.cs): bindings de variables OPC UA monitoritzades al servidor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SCPLibrary.Events;

namespace SCPLibrary.Binding
{
    public delegate void BindingChangedHandler(IVariableBinding binding, bool valueChanged, bool statusChanged);
    public delegate void BindingConnectionHandler(BindingConnectionEventArgs e);

    /// <summary>
    /// Variable OPC UA lligada a un node d'un servidor.
    /// </summary>
    public interface IVariableBinding
    {
        string ConnectorId { get; }
        string NodeId { get; }
        object Value { get; }
        bool B { get; set; }
        bool Connected { get; }
        event BindingChangedHandler BindingChangedNotification;
        void Connect();
        void Disconnect();
        void RefreshValue();
    }

    /// <summary>
    /// Crea els bindings i els manté entre connexions.
    /// </summary>
    public static class BindingFactory
    {
        public static SCP SCP { get; set; }
        public static event BindingConnectionHandler BindingConnectionEvent;

        internal static readonly List<VariableBinding> Bindings = new List<VariableBinding>();
        private static int numHandle;

        public static IVariableBinding Create(string connectorId, string nodeId, int samplingInterval)
        {
            var b = new VariableBinding(connectorId, nodeId, samplingInterval, Interlocked.Increment(ref numHandle));
            lock (Bindings) { Bindings.Add(b); }
            b.Connect();
            return b;
        }

        public static int CountDisconnected(string connectorId)
        {
            lock (Bindings) { return Bindings.Count(b => b.ConnectorId == connectorId && !b.Connected); }
        }

        public static void ConnectPendingBindings(string connectorId)
        {
            List<VariableBinding> pendents;
            lock (Bindings) { pendents = Bindings.Where(b => b.ConnectorId == connectorId && !b.Connected).ToList(); }
            pendents.ForEach(b => b.Connect());
        }

        internal static void Notificar(BindingConnectionEventArgs e)
        {
            SCP.Notificacions.Add(() => BindingConnectionEvent?.Invoke(e));
        }

        internal static void NouValor(int handle, JToken valor)
        {
            VariableBinding b;
            lock (Bindings) { b = Bindings.FirstOrDefault(x => x.Handle == handle); }
            b?.NouValor(valor);
        }
    }

    internal class VariableBinding : IVariableBinding
    {
        private readonly int samplingInterval;
        private object valor;

        public VariableBinding(string connectorId, string nodeId, int samplingInterval, int handle)
        {
            ConnectorId = connectorId;
            NodeId = nodeId;
            this.samplingInterval = samplingInterval;
            Handle = handle;
        }

        public int Handle { get; }
        public string ConnectorId { get; }
        public string NodeId { get; }
        public object Value => valor;
        public bool Connected { get; private set; }
        public event BindingChangedHandler BindingChangedNotification;

        public bool B
        {
            get { return Convert.ToBoolean(valor); }
            set
            {
                BindingFactory.SCP.Peticio(new JObject { ["op"] = "write", ["id"] = ConnectorId, ["node"] = NodeId, ["value"] = value });
                valor = value;
            }
        }

        public void Connect()
        {
            try
            {
                BindingFactory.SCP.Peticio(new JObject { ["op"] = "monitor", ["id"] = ConnectorId, ["node"] = NodeId, ["sampling"] = samplingInterval, ["handle"] = Handle });
                Connected = true;
                BindingFactory.Notificar(new BindingConnectionEventArgs { EventType = BindingConnectionEventType.Connected, VariableBinding = this });
            }
            catch (Exception e)
            {
                Connected = false;
                BindingFactory.Notificar(new BindingConnectionEventArgs { EventType = BindingConnectionEventType.ConnectionError, VariableBinding = this, Exception = e });
            }
        }

        public void Disconnect()
        {
            if (!Connected) return;
            Connected = false;
            BindingFactory.SCP?.Peticio(new JObject { ["op"] = "unmonitor", ["handle"] = Handle });
        }

        internal void MarcarDesconnectat()
        {
            Connected = false;
        }

        public void RefreshValue()
        {
            JToken v = BindingFactory.SCP.Peticio(new JObject { ["op"] = "read", ["id"] = ConnectorId, ["node"] = NodeId });
            valor = ((JValue)v).Value;
        }

        internal void NouValor(JToken v)
        {
            object nou = ((JValue)v).Value;
            bool canviat = !Equals(nou, valor);
            valor = nou;
            SCP.Notificacions.Add(() => BindingChangedNotification?.Invoke(this, canviat, false));
        }
    }
}
