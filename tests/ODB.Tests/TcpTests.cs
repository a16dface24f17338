/*
 * Tests the TCP client against the PLC endpoint that Entorn starts, stops and drives with text
 * commands through Plc. The constructor empties the tables. Tests check connection and
 * reconnection messages, counters of exchanged structures, and rows inserted into Alarmes when the
 * protocol byte changes. PLC restarts sit in finally blocks, so that a failed wait does not leave
 * the PLC down for later tests.
 */
using Xunit;

namespace ODB.Tests
{
    /// <summary>
    /// Intercanvi d'estructures TCP amb el PLC i inserció per protocol.
    /// </summary>
    [Collection("Substituts")]
    public class TcpTests
    {
        private readonly Entorn entorn;

        public TcpTests(Entorn entorn)
        {
            this.entorn = entorn;
            entorn.Netejar();
        }

        /// <summary>
        /// The "rebuts" reply is a space-separated list of integers. The test compares the first
        /// two before and after a pause.
        /// </summary>
        private int[] Rebuts() => entorn.Plc("rebuts").Split(' ').Select(int.Parse).ToArray();

        [Fact]
        public void IntercanviaEstructuresIReconnectaQuanElPlcTorna()
        {
            // The PLC is stopped before the process starts, so the first connection attempt fails
            // and the reconnect delay is logged.
            entorn.AturarPlc();
            // odb is declared outside the try, so the using block below can still dispose it after
            // the PLC has restarted.
            ProcesODB odb;
            try
            {
                odb = new ProcesODB(entorn, entorn.Xml(tcp: true));
                odb.Esperar("No s'ha pogut realitzar la connexió amb el PLC", 30);
                odb.Esperar("Reconnectant en 5000 mil·lisegons...", 5);
            }
            finally
            {
                entorn.IniciarPlc();
            }
            using (odb)
            {
                odb.Esperar("Connexió realitzada al PLC: 127.0.0.1:" + Entorn.PortTcp, 15);
                int[] abans = Rebuts();
                Thread.Sleep(2000);
                int[] despres = Rebuts();
                // Over the 2-second pause the first counter must rise by 8 to 30, and the second
                // must rise by the same amount, so exchanges go both ways in step.
                Assert.InRange(despres[0] - abans[0], 8, 30);
                Assert.Equal(despres[0] - abans[0], despres[1] - abans[1]);

                entorn.AturarPlc();
                try
                {
                    odb.Esperar("S'ha perdut la connexió amb el servidor 127.0.0.1", 15);
                }
                finally
                {
                    entorn.IniciarPlc();
                }
                // The same message was already logged by the first connection, so this wait passes
                // 2 as an extra argument.
                odb.Esperar("Connexió realitzada al PLC", 20, 2);
                Assert.Equal(0, odb.Aturar());
                Assert.Contains("Finalitzant client", odb.Sortida);
            }
        }

        [Fact]
        public void UnaAdrecaIncorrectaNoReiniciaElClientSensePararIElServeiSAtura()
        {
            // The IP address is replaced by the host name "PLC1".
            using var odb = new ProcesODB(entorn, entorn.Xml(tcp: true).Replace("<ConfiguracioTCP ConnectorID=\"PLC1_TCP\" DireccioIP=\"127.0.0.1\"", "<ConfiguracioTCP ConnectorID=\"PLC1_TCP\" DireccioIP=\"PLC1\""));
            odb.Esperar("S'ha reinciat per la gracia de Deu", 30);
            Thread.Sleep(2000);
            // After two more seconds the restart message has still appeared only once.
            Assert.Equal(1, odb.Vegades("S'ha reinciat per la gracia de Deu"));
            Assert.Equal(0, odb.Aturar());
        }

        [Fact]
        public void UnCanviDelByteProtocolInsereixElsValorsDeLesVariablesQueNomenaElDisparador()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml(tcp: true));
            odb.Esperar("Connexió realitzada al PLC", 30);
            // Each command sets a typed field at offset 0. Without a change of the protocol byte,
            // no row is inserted.
            entorn.Plc("tcp Uint 0 3");
            entorn.Plc("tcp Usint 0 2");
            entorn.Plc("tcp Real 0 21.5");
            entorn.Plc("tcp Udint 0 123456");
            Thread.Sleep(1000);
            Assert.Empty(entorn.Consulta("SELECT ID FROM Alarmes"));

            entorn.Plc("protocol 7");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 1, 10, "fila d'alarma");
            object[] fila = entorn.Consulta("SELECT AlarmaId, Estat, Temperatura, Comptador, EnllacVideo, Inici FROM Alarmes")[0];
            // Trace: Uint 3 goes to AlarmaId, Usint 2 to Estat, Real 21.5 to Temperatura and Udint
            // 123456 to Comptador, and there is no link.
            Assert.Equal(new object[] { 3, 2, 21.5, 123456, DBNull.Value }, fila.Take(5));
            Assert.True((DateTime.Now - (DateTime)fila[5]).Duration() < TimeSpan.FromSeconds(10));

            // Changing a value alone inserts nothing. Setting the protocol back to 0 is also a
            // change, and it inserts a second row with the new temperature.
            entorn.Plc("tcp Real 0 30.25");
            Thread.Sleep(1500);
            Assert.Single(entorn.Consulta("SELECT ID FROM Alarmes"));
            entorn.Plc("protocol 0");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 2, 10, "segona fila d'alarma");
            Assert.Equal(30.25, entorn.Consulta("SELECT Temperatura FROM Alarmes ORDER BY ID DESC")[0][0]);
        }
    }
}
