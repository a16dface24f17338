/*
 * Tests the background table jobs (optimizer, maintenance and schedule) against the shared
 * database. The constructor calls Netejar, so each test starts with empty tables. Optimizer tests
 * insert raw rows into Paletitzador as SQL value lists. They then run one process pass with
 * FreqExecucioMinuts raised from 0 to 5, and read PaletitzadorEstats back as short text lines so
 * that whole results can be compared at once. Maintenance and schedule tests only change the XML
 * and check the log and the tables afterwards.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ODB.Tests
{
    /// <summary>
    /// Optimitzador, manteniment i horari: treballs amb temporitzador propi.
    /// </summary>
    [Collection("Substituts")]
    public class TaulesTests
    {
        /// <summary>
        /// This is the exact log line that marks the end of one optimizer pass, and every optimizer
        /// test waits for it.
        /// </summary>
        private const string FI_OPTIMITZACIO = "Optimització Paletitzador finalitzada de la taula Paletitzador a la taula PaletitzadorEstats.";
        private readonly Entorn entorn;

        public TaulesTests(Entorn entorn)
        {
            this.entorn = entorn;
            entorn.Netejar();
        }

        /// <summary>
        /// Each call is one whole pass: it starts a process, waits for the end of the optimization,
        /// then stops the process. Calling it again processes only the rows added since.
        /// </summary>
        private void Optimitzar()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml().Replace("FreqExecucioMinuts=\"0\"", "FreqExecucioMinuts=\"5\""));
            odb.Esperar(FI_OPTIMITZACIO, 30);
            odb.Aturar();
        }

        private void Temporals(params string[] files)
        {
            foreach (string f in files)
            {
                // Each argument is a raw SQL value list in column order Estat, Alarma, Cadencia,
                // ProductesTotals, EnllacVideo, Inici.
                entorn.Executar("INSERT INTO Paletitzador (Estat, Alarma, Cadencia, ProductesTotals, EnllacVideo, Inici) VALUES (" + f + ")");
            }
        }

        private List<string> Definitius()
        {
            // Each row becomes "start-end duration E<EstatId> A<AlarmaId> link". Trim removes the
            // trailing space when EnllacVideo is null.
            return entorn.Consulta("SELECT Inici, Final, Duracio, EstatId, AlarmaId, EnllacVideo FROM PaletitzadorEstats ORDER BY Inici")
                .Select(f => $"{f[0]:HH:mm}-{f[1]:HH:mm} {f[2]} E{f[3]} A{f[4]} {f[5]}".Trim()).ToList();
        }

        [Fact]
        public void LOptimitzadorConverteixLesFilesEnIntervalsDEstat()
        {
            Temporals("1, 0, 10, 100, NULL, '2026-12-10T08:00:00.000'", "1, 0, 11, 101, NULL, '2026-12-10T08:01:00.000'",
                "2, 0, 12, 102, NULL, '2026-12-10T08:02:00.000'", "2, 0, 12, 103, NULL, '2026-12-10T08:03:00.000'");
            // Trace: state 1 at 08:00 and 08:01 runs until state 2 appears at 08:02, giving
            // 08:00-08:02. Then 08:02-08:03 is built from the two state-2 rows.
            Optimitzar();
            Assert.Equal(new[] { "08:00-08:02 00:02:00 E1 A0", "08:02-08:03 00:01:00 E2 A0" }, Definitius());
            // After the pass only the latest raw row (state 2, 103) stays in Paletitzador, so the
            // next pass can continue from it.
            Assert.Equal(new object[] { 2, 103 }, entorn.Consulta("SELECT Estat, ProductesTotals FROM Paletitzador").Single());
        }

        [Fact]
        public void LOptimitzadorTallaPerTriggerIPerBuitPortaLEnllacIAllargaLUltimaFila()
        {
            // A pass over an empty table writes no intervals.
            Optimitzar();
            Assert.Empty(Definitius());

            Temporals("1, 0, 10, 100, NULL, '2026-12-10T08:00:00.000'", "1, 0, 10, 101, 'http://v/a.mp4', '2026-12-10T08:01:00.000'",
                "1, 0, 10, 102, NULL, '2026-12-10T08:02:00.000'", "1, 4, 10, 103, NULL, '2026-12-10T08:03:00.000'",
                "1, 4, 10, 104, NULL, '2026-12-10T08:04:00.000'", "1, 4, 10, 105, NULL, '2026-12-10T08:30:00.000'",
                "1, 4, 10, 106, NULL, '2026-12-10T08:31:00.000'");
            // Trace: the alarm change from 0 to 4 at 08:03 cuts the first interval, and the gap
            // from 08:04 to 08:30 starts a new one. The link on the 08:01 row is carried onto the
            // interval that contains it.
            Optimitzar();
            Assert.Equal(new[] { "08:00-08:03 00:03:00 E1 A0 http://v/a.mp4", "08:03-08:04 00:01:00 E1 A4", "08:30-08:31 00:01:00 E1 A4" }, Definitius());

            Temporals("1, 4, 10, 107, NULL, '2026-12-10T08:32:00.000'", "1, 4, 10, 108, NULL, '2026-12-10T08:33:00.000'");
            // The next pass extends the open interval 08:30-08:31 to 08:33 instead of adding a
            // row, and keeps the 108 row as the new remaining raw row.
            Optimitzar();
            Assert.Equal(new[] { "08:00-08:03 00:03:00 E1 A0 http://v/a.mp4", "08:03-08:04 00:01:00 E1 A4", "08:30-08:33 00:03:00 E1 A4" }, Definitius());
            Assert.Equal(108, entorn.Consulta("SELECT ProductesTotals FROM Paletitzador").Single()[0]);
        }

        [Fact]
        public void LOptimitzadorTallaUnEstatDeMesDe24HoresIAcceptaUnaColumnaSenseOrigenAlFinal()
        {
            // The first row is 25 hours before the second.
            Temporals("1, 0, 10, 100, NULL, '2026-12-09T08:00:00.000'", "1, 0, 10, 101, NULL, '2026-12-10T09:00:00.000'",
                "1, 0, 10, 102, NULL, '2026-12-10T09:01:00.000'");
            string cadencia = "<VariableOptimitzar NomOriginal=\"Cadencia\" NomDefinitiva=\"Cadencia\" Tipus=\"Numeric\" />";
            // The Cadencia variable is moved to the end of the list with an empty NomOriginal, so
            // the target column gets no source value.
            string xml = entorn.Xml().Replace("FreqExecucioMinuts=\"0\"", "FreqExecucioMinuts=\"5\"").Replace("DuracioMaximaEstatXml=\"10\"", "DuracioMaximaEstatXml=\"2000\"")
                .Replace(cadencia, "").Replace("</VariablesOptimitzar>", cadencia.Replace("NomOriginal=\"Cadencia\"", "NomOriginal=\"\"") + "</VariablesOptimitzar>");
            using (var odb = new ProcesODB(entorn, xml))
            {
                odb.Esperar(FI_OPTIMITZACIO, 30);
            }
            // The state that lasted more than 24 hours is closed at its own start with zero
            // duration, and a new interval starts at 09:00.
            Assert.Equal(new[] { "08:00-08:00 00:00:00 E1 A0", "09:00-09:01 00:01:00 E1 A0" }, Definitius());
            Assert.Equal(DBNull.Value, entorn.Consulta("SELECT Cadencia FROM PaletitzadorEstats").First()[0]);
        }

        [Fact]
        public void ElMantenimentPassaLesFilesAntiguesALaTaulaDeBackup()
        {
            // The format matches the SQL literals used elsewhere. Since exactly the two 40-day-old
            // rows are expected to move, the retention period falls between 2 and 40 days.
            string antic = DateTime.Now.AddDays(-40).ToString("yyyy-MM-ddTHH:mm:ss.fff");
            string nou = DateTime.Now.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fff");
            foreach (var (codi, timestamp) in new[] { (1, antic), (2, nou), (3, antic) })
            {
                entorn.Executar($"INSERT INTO Alarmes (AlarmaId, Inici, timestamp) VALUES ({codi}, '{timestamp}', '{timestamp}')");
            }
            using var odb = new ProcesODB(entorn, entorn.Xml());
            // The test waits for the delete message. The copy message is asserted after it, and
            // both report the same count of 2.
            odb.Esperar("S'han eliminat dades antigues de la taula Alarmes. Número de files afectades: 2.", 30);
            Assert.Contains("S'han copiat dades de la taula Alarmes a la taula de backup AlarmesBackup. Número de files afectades: 2.", odb.Sortida);
            Assert.Equal(new object[] { 1, 3 }, entorn.Consulta("SELECT AlarmaId FROM AlarmesBackup ORDER BY AlarmaId").Select(f => f[0]));
            Assert.Equal(new object[] { 2 }, entorn.Consulta("SELECT AlarmaId FROM Alarmes").Select(f => f[0]));
        }

        [Fact]
        public void LHorariArrencaIAturaODBSegonsLaFinestra()
        {
            TimeSpan ara = DateTime.Now.TimeOfDay;
            // The whole Horari element is replaced with a window relative to the current time of
            // day, written as TimeSpan ticks.
            string Horari(TimeSpan inici, TimeSpan final) => Regex.Replace(entorn.Xml(), "<Horari [^>]*>",
                $"<Horari Activat=\"true\" Inici=\"{(ara + inici).Ticks}\" Final=\"{(ara + final).Ticks}\" />");
            // dins's window opened a minute ago and closes in 20 seconds. abans's window opens in
            // 20 seconds.
            using var dins = new ProcesODB(entorn, Horari(TimeSpan.FromMinutes(-1), TimeSpan.FromSeconds(20)));
            using var abans = new ProcesODB(entorn, Horari(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(3)));

            dins.Esperar("ODB Iniciat.", 30);
            abans.Esperar("Iniciant ODB ", 30);
            // abans has logged that it is starting, but its window has not opened yet, so it must
            // not report that it has started.
            Thread.Sleep(3000);
            Assert.DoesNotContain("ODB Iniciat.", abans.Sortida);

            abans.Esperar("ODB Iniciat.", 80);
            // When dins's window closes, the service stops but the process stays alive.
            dins.Esperar("ODB Aturat.", 10);
            Assert.False(dins.HasExited);
        }
    }
}
