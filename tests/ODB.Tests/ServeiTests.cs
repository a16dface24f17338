/*
 * Starts the service as a separate process through ProcesODB, using an XML configuration taken
 * from the shared Entorn fixture. Each test then checks what the process wrote to its output, its
 * log file or its translation file. Most tests change the base XML by plain string replacement, so
 * the replaced attribute text must match the fixture's XML exactly, or the test runs with the
 * unchanged setting. The last test builds a Logger directly in a new temporary folder, so it
 * checks log rotation without starting a process.
 */
using DrabetecTools;
using Xunit;

namespace ODB.Tests
{
    /// <summary>
    /// Arrencada i aturada, traducció i log.
    /// </summary>
    [Collection("Substituts")]
    public class ServeiTests
    {
        private readonly Entorn entorn;

        /// <summary>
        /// xUnit injects the Entorn shared by the "Substituts" collection, and classes in one
        /// collection do not run in parallel.
        /// </summary>
        public ServeiTests(Entorn entorn) { this.entorn = entorn; }

        [Fact]
        public void ArrencaIAturaElServeiIEscriuAlLog()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml());
            odb.Esperar("ODB Iniciat.", 30);
            // Aturar's result is compared with 0, the value expected from a clean stop. The log is
            // read only after this call, so the closing "ODB Aturat." line is already in the file.
            Assert.Equal(0, odb.Aturar());
            string log = File.ReadAllText(Path.Combine(odb.Carpeta, "logs", "odb.log"));
            Assert.Contains("Iniciant ODB ", log);
            Assert.Contains("ODB Iniciat.", log);
            Assert.Contains("ODB Aturat.", log);
        }

        [Theory]
        [InlineData(null, "Error al carregar la configuració del fitxer ODB.xml")]
        [InlineData("ODB.xml", "Error iniciant ODB:")]
        public void UnODBxmlQueFallaRegistraLErrorINoArrenca(string directoriLog, string error)
        {
            // The null row passes no XML, which is expected to fail while the configuration loads.
            // The other row loads the configuration but sets the log Directori to "ODB.xml", and
            // startup is then expected to fail.
            using var odb = new ProcesODB(entorn, directoriLog == null ? null : entorn.Xml().Replace("Directori=\"logs\"", $"Directori=\"{directoriLog}\""));
            odb.Esperar(error, 30);
            // The pause gives the process time to exit, and the next line checks that it has not:
            // a failed start leaves the service running but not started.
            Thread.Sleep(2000);
            Assert.False(odb.HasExited);
            Assert.DoesNotContain("ODB Iniciat.", odb.Sortida);
            Assert.Equal(0, odb.Aturar());
        }

        [Fact]
        public void TradueixALIdiomaSeleccionatAmbArgumentsIDeixaElsTextosSenseTraduccio()
        {
            // The first row lists the language columns, and each later row gives one text per
            // language, separated by ';'. With "es" selected, "Iniciant {0}" with the argument ODB
            // comes out as "Iniciando ODB ".
            string l10n = "ca;es\nIniciant {0};Iniciando {0}\nODB Iniciat.;ODB iniciado.\n";
            using var odb = new ProcesODB(entorn, entorn.Xml().Replace("IdiomaSeleccionat=\"ca\"", "IdiomaSeleccionat=\"es\""), l10n);
            odb.Esperar("ODB iniciado.", 30);
            Assert.Contains("Iniciando ODB ", odb.Sortida);
            // "Iniciant ODB." comes from a text that has no row in the file, so it stays in the
            // source language.
            Assert.Contains("Iniciant ODB.", odb.Sortida);
            Assert.DoesNotContain("ODB Iniciat.", odb.Sortida);
        }

        [Fact]
        public void UnIdiomaQueElFitxerNoTeDeixaLActualIEsRegistra()
        {
            // The file has no "de" column, so the current language is kept and "ODB Iniciat."
            // stays untranslated.
            string l10n = "ca;es\nODB Iniciat.;ODB iniciado.\n";
            using var odb = new ProcesODB(entorn, entorn.Xml().Replace("IdiomaSeleccionat=\"ca\"", "IdiomaSeleccionat=\"de\""), l10n);
            odb.Esperar("ODB Iniciat.", 30);
            Assert.Contains("No s'ha trobat l'idioma actual al fitxer de traducció", odb.Sortida);
        }

        [Fact]
        public void AfegirNoTrobatsAfegeixElsTextosNousUnSolCop()
        {
            // The file holds only a header with three languages. Each new text is appended with
            // empty translations, so "ODB Iniciat.;;" has one ';' per other language.
            // Assert.Single checks that a text used more than once is written only once.
            using var odb = new ProcesODB(entorn, entorn.Xml().Replace("AfegirNoTrobats=\"false\"", "AfegirNoTrobats=\"true\""), "ca;es;en\n");
            odb.Esperar("ODB Iniciat.", 30);
            odb.Aturar();
            string[] linies = File.ReadAllLines(Path.Combine(odb.Carpeta, "L10n.csv"));
            Assert.Equal("ca;es;en", linies[0]);
            Assert.Single(linies, "ODB Iniciat.;;");
            Assert.Single(linies, "Iniciant {0};;");
        }

        [Fact]
        public void ElLogEsRotaPassadaLaMidaIGuardaElsFitxersIndicats()
        {
            string carpeta = Path.Combine(Directory.CreateTempSubdirectory("odb-log-").FullName, "logs");
            // The assertions below link 400 to the largest size of a file in bytes and 2 to the
            // number of numbered files kept, with {##} becoming a two-digit index.
            var logger = new Logger("ODB", Path.Combine(carpeta, "odb.log"), Path.Combine(carpeta, "odb_{##}.log"), 0, 400, 2, false, 0);
            for (int i = 0; i < 20; i++)
            {
                // Each message is about 70 characters before the header, so 20 of them are well
                // over three 400-byte files, and the oldest messages, including "Missatge 00",
                // must be dropped.
                logger.Info(LMType.GENERAL, LMLevel.INFO, "Missatge " + i.ToString("00") + new string('.', 60));
            }
            // Ordinal order puts "odb.log" first, because '.' sorts before '_'.
            Assert.Equal(new[] { "odb.log", "odb_01.log", "odb_02.log" }, Directory.GetFiles(carpeta).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            Assert.All(Directory.GetFiles(carpeta), f => Assert.True(new FileInfo(f).Length <= 400));
            Assert.Contains("Missatge 19", File.ReadAllText(Path.Combine(carpeta, "odb.log")));
            Assert.Contains("[INFO] [INFO] [GENERAL]", File.ReadAllText(Path.Combine(carpeta, "odb_01.log")));
            Assert.DoesNotContain("Missatge 00", string.Concat(Directory.GetFiles(carpeta).Select(File.ReadAllText)));
        }
    }
}
