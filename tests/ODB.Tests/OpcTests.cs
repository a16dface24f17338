/*
 * Runs in the shared "Substituts" collection, and each constructor empties the tables first. Each
 * test starts its own ODB with OPC enabled and waits for the subscription message. It then drives
 * the PLC substitute with set and heartbeat commands and checks the Paletitzador rows or the log.
 */
using Xunit;

namespace ODB.Tests
{
    /// <summary>
    /// Connexió OPC UA, heartbeat, inserció per canvi i inserció periòdica, contra el substitut del PLC.
    /// </summary>
    [Collection("Substituts")]
    public class OpcTests
    {
        /// <summary>
        /// The message ODB logs once all four PLC1 variables are subscribed; tests treat it as the
        /// point where ODB is ready.
        /// </summary>
        private const string SUBSCRITES = "Variables subscrites de PLC1. Total: 4, connectades: 4";
        private readonly Entorn entorn;

        public OpcTests(Entorn entorn)
        {
            this.entorn = entorn;
            entorn.Netejar();
        }

        private int Files() => entorn.Consulta("SELECT Id FROM Paletitzador").Count;

        [Fact]
        public void SenseServidorReintentaCadaIntervalFinsAlMaximDIntents()
        {
            // Points PLC1 at port 4999, where no substitute listens, and allows 3 attempts one
            // second apart.
            string xml = entorn.Xml(opc: true).Replace($"Port=\"{Entorn.PortOpc}\"", "Port=\"4999\"")
                .Replace("MaxIntentsConnexioOPC=\"0\" IntervalConnexioOPC=\"5000\"", "MaxIntentsConnexioOPC=\"3\" IntervalConnexioOPC=\"1000\"");
            using var odb = new ProcesODB(entorn, xml);
            odb.Esperar("Error a l'obrir la connexió amb PLC1 a la direcció IP 127.0.0.1 i port 4999", 30, 3);
            // After the third error, 4 more seconds would be enough for further one-second
            // retries, so the count must still be exactly 3.
            Thread.Sleep(4000);
            Assert.Equal(3, odb.Vegades("Error a l'obrir la connexió amb PLC1"));
        }

        [Fact]
        public void UnCanviDeLaVariableDisparadoraInsereixUnaFilaAmbTotsElsValors()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml(opc: true));
            odb.Esperar(SUBSCRITES, 30);
            entorn.Plc("set Cadencia 12.5");
            entorn.Plc("set ProductesTotals 42");
            entorn.Plc("set Alarma 7");
            // Gives ODB time to receive the three values before the trigger variable changes, so
            // the new row carries them.
            Thread.Sleep(1500);
            int abans = Files();

            // The value comes from the row count: with 5 rows Estat becomes 8, and the row must
            // then hold 8.
            entorn.Plc("set Estat " + (abans + 3));
            Entorn.Esperar(() => Files() == abans + 1, 10, "fila per canvi d'Estat");
            object[] fila = entorn.Consulta("SELECT Estat, Alarma, Cadencia, ProductesTotals, Inici FROM Paletitzador ORDER BY Id DESC")[0];
            // Compares only Estat, Alarma, Cadencia and ProductesTotals; Inici is checked
            // separately against the current time.
            Assert.Equal(new object[] { abans + 3, 7, 12.5, 42 }, fila.Take(4));
            Assert.True((DateTime.Now - (DateTime)fila[4]).Duration() < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void CadaFrequenciaEscriureInsereixUnaFilaPerTaula()
        {
            entorn.Plc("set Cadencia 3.5");
            // With writes every 1000 ms, the 4.5-second wait gives about 4 rows; the range 3 to 6
            // allows for timing.
            using var odb = new ProcesODB(entorn, entorn.Xml(opc: true).Replace("FrequenciaEscriure=\"0\"", "FrequenciaEscriure=\"1000\""));
            odb.Esperar(SUBSCRITES, 30);
            int abans = Files();
            Thread.Sleep(4500);
            Assert.InRange(Files() - abans, 3, 6);
            Assert.Equal(3.5, entorn.Consulta("SELECT Cadencia FROM Paletitzador ORDER BY Id DESC")[0][0]);
        }

        [Fact]
        public void SenseHeartbeatDelPlcReiniciaLaConnexioISubscriuDeNou()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml(opc: true));
            odb.Esperar(SUBSCRITES, 30);
            var valors = new HashSet<string>();
            // Ten reads 250 ms apart, about 2.5 seconds in all, must see exactly two distinct
            // HeartbeatPC values.
            for (int i = 0; i < 10; i++, Thread.Sleep(250)) valors.Add(entorn.Plc("get HeartbeatPC"));
            Assert.Equal(2, valors.Count);

            entorn.Plc("heartbeat stop");
            try
            {
                odb.Esperar("No s'ha actualitzat el heartbeat del PLC per la connexió PLC1", 45);
                odb.Esperar("Reiniciem la connexió OPC-UA PLC1", 10);
                // Two occurrences are needed: the first subscription and the one after the
                // restart.
                odb.Esperar("Variables de Heartbeat subscrites per PLC1.", 20, 2);
            }
            finally
            {
                // Restarts the heartbeat even if a wait fails, because the PLC substitute is
                // shared with later tests.
                entorn.Plc("heartbeat start");
            }
            Thread.Sleep(1500);
            int abans = Files();
            entorn.Plc("set Estat " + (abans + 100));
            Entorn.Esperar(() => Files() == abans + 1, 10, "fila després de reconnectar");
        }
    }
}
