// Substitut de Topshelf (no es serveix): només les crides que fa Program.Main.
// HostFactory.Run executa el servei a la consola: el construeix, l'arrenca, espera Ctrl+C o SIGTERM i l'atura.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Command-line arguments are not read and nothing is returned, unlike Topshelf, whose Run
        /// parses verbs such as install and uninstall and returns an exit code.
        /// </summary>
        public static void Run(Action<HostConfigurator> configurar)
        {
            var host = new HostConfigurator();
            configurar(host);
            Console.WriteLine("{0} ({1}): {2}", host.ServiceName, host.DisplayName, host.Description);
            host.Servei.Executar(host);
        }
    }

    public class HostSettings
    {
        public string ServiceName { get; set; }
    }

    public class HostConfigurator : HostSettings
    {
        internal IServei Servei;
        public string DisplayName { get; private set; }
        public string Description { get; private set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configurar) where T : class
        {
            var servei = new ServiceConfigurator<T>();
            configurar(servei);
            Servei = servei;
        }

        // A la consola el servei s'executa amb l'usuari que l'arrenca, sense recuperació, apagada ni pausa del sistema.
        public void RunAsLocalSystem() { }
        public void SetServiceName(string nom) { ServiceName = nom; }
        public void SetDisplayName(string nom) { DisplayName = nom; }
        public void SetDescription(string descripcio) { Description = descripcio; }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configurar) { configurar(new ServiceRecoveryConfigurator()); }
        public void EnableShutdown() { }
        public void EnablePauseAndContinue() { }
    }

    public class ServiceRecoveryConfigurator
    {
        public void OnCrashOnly() { }
        public void RestartService(int minuts) { }
        public void SetResetPeriod(int dies) { }
    }

    internal interface IServei
    {
        void Executar(HostSettings settings);
    }

    public class ServiceConfigurator<T> : IServei where T : class
    {
        private Func<HostSettings, T> constructor;
        private Action<T> enArrencar;
        private Action<T> enAturar;
        private Action<T> enApagar;

        public void ConstructUsing(Func<HostSettings, T> f) { constructor = f; }
        public void WhenStarted(Action<T> a) { enArrencar = a; }
        public void WhenStopped(Action<T> a) { enAturar = a; }
        /// <summary>
        /// The shutdown action is stored but never called here, unlike Topshelf, which calls it
        /// when the system shuts down.
        /// </summary>
        public void WhenShutdown(Action<T> a) { enApagar = a; }

        void IServei.Executar(HostSettings settings)
        {
            var aturar = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; aturar.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; aturar.Set(); });

            T servei = constructor(settings);
            enArrencar?.Invoke(servei);
            aturar.Wait();
            enAturar?.Invoke(servei);
        }
    }
}
