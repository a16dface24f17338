/*
 * Hosts ServeiODB as a service through Topshelf. Topshelf builds the instance, and start, stop and
 * shutdown go to static ServeiODB methods. The service runs as LocalSystem under a name, display
 * name and description taken from ServeiODB constants.
 */
using ODB.Servei;
using Topshelf;


namespace ODB
{
    class Program
    {

        static void Main()
        {
            HostFactory.Run(x =>
            {
                x.Service<ServeiODB>(service =>
                {
                    service.ConstructUsing(s => new ServeiODB());
                    service.WhenStarted(s => ServeiODB.Start());
                    service.WhenStopped(s => ServeiODB.Stop());
                    service.WhenShutdown(s => ServeiODB.Stop());
                });
                x.RunAsLocalSystem();

                x.SetServiceName(ServeiODB.NOM_SERVEI_ODB);
                x.SetDisplayName(ServeiODB.NOM_VISIBLE_SERVEI_ODB);
                x.SetDescription(ServeiODB.DESC_SERVEI_ODB);
                // Only crashes trigger recovery: the first restart is immediate and the later ones
                // follow the commented delays.
                x.EnableServiceRecovery(rc =>
                {
                    rc.OnCrashOnly();
                    rc.RestartService(0);
                    rc.RestartService(1); //servicio parado durante 1 minuto
                    rc.RestartService(1); //servicio parado durante 1 minuto
                    rc.SetResetPeriod(1); //servicio configurado en dias
                });

                // enable the exe to respond to Shutdown and pause, continue
                x.EnableShutdown();
                x.EnablePauseAndContinue();

            });
        }
    }
}
