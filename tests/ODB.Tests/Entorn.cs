/*
 * Starts the SQL Server, Axxon, Azurite and PLC substitutes as child processes on fixed ports, and
 * waits until each one accepts TCP connections. It shares one instance of them with every test
 * class in the "Substituts" collection. Tests use its helpers to build an ODB.xml aimed at those
 * ports, read and change the database, send line commands to the PLC substitute and poll for
 * conditions. ProcesODB runs ODB.dll in its own temporary working folder, captures its output and
 * stops it with SIGTERM.
 */
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ODB.Tests
{
    [CollectionDefinition("Substituts")]
    public class ColleccioSubstituts : ICollectionFixture<Entorn> { }

    /// <summary>
    /// Substituts compartits pels tests (SQL Server, PLC, Axxon, Azurite) en ports propis, i execucions d'ODB.
    /// </summary>
    public class Entorn : IDisposable
    {
        /// <summary>
        /// Xml replaces the program's own ports with these: 14330 becomes 14331, 4840 becomes 4940,
        /// 4841 becomes 4941, 8088 becomes 8188 and blob port 10000 becomes 10010.
        /// </summary>
        public const int PortSql = 14331, PortOpc = 4940, PortTcp = 4941, PortOrdres = 4950, PortAxxon = 8188, PortBlob = 10010;
        /// <summary>
        /// Computed once per test run by walking up from the build output folder to the first
        /// folder that holds start.sh.
        /// </summary>
        public static readonly string Arrel = TrobarArrel();
        public readonly string Carpeta = Directory.CreateTempSubdirectory("odb-tests-").FullName;
        public string ConnectionString => $"Server=tcp:127.0.0.1,{PortSql};Database=ODB;User Id=odb;Password=odb;";
        /// <summary>
        /// Every process started through Iniciar, so Dispose can kill them; plc is kept apart so
        /// AturarPlc can stop it and IniciarPlc can start it again.
        /// </summary>
        private readonly List<Process> processos = new List<Process>();
        private Process plc;

        public Entorn()
        {
            // Written before IniciarPlc because the PLC substitute is given this file through
            // --config, with both the OPC and the TCP sections kept.
            File.WriteAllText(Path.Combine(Carpeta, "ODB.xml"), Xml(true, true));
            Iniciar("dotnet", $"\"{AppContext.BaseDirectory}SqlServer.dll\" --port {PortSql} --db \"{Carpeta}/odb.db\" --schema \"{Arrel}/src/ODB.sql\"", PortSql);
            Iniciar("node", $"\"{Arrel}/stubs/axxon/axxon.js\" --port {PortAxxon} --root \"{Carpeta}/axxon\" --user odb --password odb", PortAxxon);
            Iniciar($"{Arrel}/stubs/node_modules/.bin/azurite-blob", $"--blobHost 127.0.0.1 --blobPort {PortBlob} --location \"{Carpeta}/azurite\" --silent --skipApiVersionCheck --disableTelemetry", PortBlob);
            IniciarPlc();
        }

        /// <summary>
        /// ODB.xml del programa apuntant als ports dels tests; sense OPC ni TCP si no es demanen, sense escriptura periòdica ni optimitzador.
        /// </summary>
        public string Xml(bool opc = false, bool tcp = false)
        {
            // Each Replace needs the exact attribute text of src/ODB.xml; if that text changes,
            // the replacement does nothing and the program keeps its own port or setting.
            string xml = File.ReadAllText(Path.Combine(Arrel, "src", "ODB.xml"))
                .Replace("Port=\"14330\"", $"Port=\"{PortSql}\"").Replace("Port=\"4840\"", $"Port=\"{PortOpc}\"")
                .Replace("Port=\"4841\"", $"Port=\"{PortTcp}\"").Replace("Port=\"8088\"", $"Port=\"{PortAxxon}\"")
                .Replace("127.0.0.1:10000", $"127.0.0.1:{PortBlob}").Replace("Origen=\"videos/axxon\"", $"Origen=\"{Carpeta}/axxon\"")
                .Replace("FrequenciaEscriure=\"60000\"", "FrequenciaEscriure=\"0\"").Replace("FreqExecucioMinuts=\"5\"", "FreqExecucioMinuts=\"0\"");
            // Singleline lets .* cross line breaks, and the greedy match removes everything from
            // the first opening tag to the last closing tag.
            if (!opc) xml = Regex.Replace(xml, "<ConnexionsOPC>.*</ConnexionsOPC>", "<ConnexionsOPC />", RegexOptions.Singleline);
            if (!tcp) xml = Regex.Replace(xml, "<ConfiguracionsTCP>.*</ConfiguracionsTCP>", "<ConfiguracionsTCP />", RegexOptions.Singleline);
            return xml;
        }

        public void IniciarPlc()
        {
            // Iniciar waits for PortOpc to accept connections, not for the command port.
            plc = Iniciar("node", $"\"{Arrel}/stubs/plc/plc.js\" --config \"{Carpeta}/ODB.xml\" --cmd-port {PortOrdres}", PortOpc);
        }

        public void AturarPlc()
        {
            // Kill(true) ends the whole process tree; waiting for the exit before removing it
            // keeps Dispose from killing it a second time.
            plc.Kill(true);
            plc.WaitForExit();
            processos.Remove(plc);
        }

        /// <summary>
        /// Envia una ordre al substitut del PLC i en retorna la resposta.
        /// </summary>
        public string Plc(string ordre)
        {
            // Each command opens its own connection and sends one newline-terminated line. Only
            // the first reply line is read, and any reply starting with "error" fails the calling
            // test.
            using var client = new TcpClient("127.0.0.1", PortOrdres);
            using var s = client.GetStream();
            s.Write(Encoding.UTF8.GetBytes(ordre + "\n"));
            string resposta = new StreamReader(s).ReadLine();
            Assert.False(resposta.StartsWith("error"), resposta);
            return resposta;
        }

        public List<object[]> Consulta(string sql)
        {
            using var c = new SqlConnection(ConnectionString);
            c.Open();
            using var r = new SqlCommand(sql, c).ExecuteReader();
            var files = new List<object[]>();
            while (r.Read())
            {
                var fila = new object[r.FieldCount];
                // GetValues fills the array in column order, with DBNull for SQL NULL.
                r.GetValues(fila);
                files.Add(fila);
            }
            return files;
        }

        public void Executar(string sql)
        {
            using var c = new SqlConnection(ConnectionString);
            c.Open();
            new SqlCommand(sql, c).ExecuteNonQuery();
        }

        public void Netejar()
        {
            // Called from each OpcTests constructor, so every test starts with these four tables
            // empty.
            Executar("DELETE FROM Paletitzador; DELETE FROM PaletitzadorEstats; DELETE FROM Alarmes; DELETE FROM AlarmesBackup");
            Plc("protocol 0");
        }

        public static void Esperar(Func<bool> condicio, int segons, string que)
        {
            // Polls every 200 ms: a 10-second limit gives about 50 checks. The condition is
            // checked before the limit, so a condition that turns true just in time still passes.
            var limit = DateTime.Now.AddSeconds(segons);
            while (!condicio())
            {
                Assert.True(DateTime.Now < limit, "No ha passat a temps: " + que);
                Thread.Sleep(200);
            }
        }

        private Process Iniciar(string programa, string args, int port)
        {
            var p = Process.Start(new ProcessStartInfo(programa, args) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Carpeta });
            // The empty handlers and BeginOutputReadLine keep the redirected pipes drained, so a
            // full pipe buffer cannot block the child.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            processos.Add(p);
            Esperar(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 60, programa + " al port " + port);
            return p;
        }

        private static string TrobarArrel()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "start.sh"))) d = d.Parent;
            return d.FullName;
        }

        public void Dispose()
        {
            // Exceptions of this type are ignored so that the remaining processes still get
            // killed.
            foreach (var p in processos) { try { p.Kill(true); } catch (InvalidOperationException) { } }
        }
    }

    /// <summary>
    /// Una execució del programa ODB (dotnet ODB.dll) en una carpeta de treball pròpia, amb la sortida capturada.
    /// </summary>
    public class ProcesODB : IDisposable
    {
        public readonly string Carpeta;
        private readonly Process p;
        private readonly StringBuilder sortida = new StringBuilder();

        public ProcesODB(Entorn entorn, string xml, string l10n = null)
        {
            // With WorkingDirectory set to this folder, the relative names ODB.xml and L10n.csv
            // resolve here; a null xml leaves the run without an ODB.xml.
            Carpeta = Directory.CreateTempSubdirectory("odb-run-").FullName;
            if (xml != null) File.WriteAllText(Path.Combine(Carpeta, "ODB.xml"), xml);
            File.WriteAllText(Path.Combine(Carpeta, "L10n.csv"), l10n ?? File.ReadAllText(Path.Combine(Entorn.Arrel, "src", "L10n.csv")));
            Directory.CreateDirectory(Path.Combine(Carpeta, "videos", "desti"));
            Directory.CreateDirectory(Path.Combine(Carpeta, "videos", "temporal"));
            var psi = new ProcessStartInfo("dotnet", $"\"{AppContext.BaseDirectory}ODB.dll\"") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Carpeta };
            // Puts the stubs folder, joined with the Unix ':' separator, ahead of the inherited
            // PATH, so programs that ODB starts by name are looked up there first.
            psi.Environment["PATH"] = Path.Combine(Entorn.Arrel, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            p = Process.Start(psi);
            // The handlers run on thread-pool threads, hence the lock; the null Data that ends
            // each stream adds an empty line.
            p.OutputDataReceived += (s, e) => { lock (sortida) sortida.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (sortida) sortida.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public string Sortida { get { lock (sortida) return sortida.ToString(); } }

        public bool HasExited => p.HasExited;

        /// <summary>
        /// Counts non-overlapping literal occurrences, because Regex.Escape neutralises the regex
        /// metacharacters in the text.
        /// </summary>
        public int Vegades(string text) => Regex.Matches(Sortida, Regex.Escape(text)).Count;

        public void Esperar(string text, int segons, int vegades = 1)
        {
            // The failure message carries the whole captured output.
            Entorn.Esperar(() => Vegades(text) >= vegades, segons, text + "\n" + Sortida);
        }

        /// <summary>
        /// Atura el programa amb SIGTERM, com ho faria el sistema, i n'espera el final.
        /// </summary>
        public int Aturar()
        {
            if (!p.HasExited)
            {
                // After SIGTERM the process gets 20 seconds to exit before its tree is killed. The
                // final WaitForExit without a timeout makes ExitCode readable.
                Process.Start("kill", "-TERM " + p.Id).WaitForExit();
                if (!p.WaitForExit(20000)) p.Kill(true);
            }
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Dispose()
        {
            if (!p.HasExited) p.Kill(true);
        }
    }
}
