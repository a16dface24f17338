/*
 * Tests alarm video handling end to end. A protocol change on the PLC inserts an alarm row, and
 * videos exported from Axxon are written as MP4 under videos/desti. They are uploaded to the
 * "videos" container of the Azurite development account, and their links are joined with '#' into
 * the row's EnllacVideo. Files placed in videos/temporal are uploaded under their folder name and
 * removed locally. The failure cases point Axxon at a wrong port, at a local HttpListener, with a
 * wrong password or with an empty source folder, and expect an error log and a row with no link.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace ODB.Tests
{
    /// <summary>
    /// Vídeo d'alarma: exportació d'Axxon, MP4, pujada a Azure (Azurite) i enllaç a la fila.
    /// </summary>
    [Collection("Substituts")]
    public class VideoTests
    {
        private readonly Entorn entorn;

        public VideoTests(Entorn entorn)
        {
            this.entorn = entorn;
            entorn.Netejar();
        }

        /// <summary>
        /// First protocol 1 with code 0 inserts a baseline row. Then the code is set and protocol 2
        /// inserts the alarm row. The pause gives the new code time to arrive before the trigger.
        /// The helper returns the alarm row's ID once the service has logged it.
        /// </summary>
        private int Alarma(ProcesODB odb, int codi)
        {
            odb.Esperar("Connexió realitzada al PLC", 30);
            entorn.Plc("tcp Uint 0 0");
            entorn.Plc("protocol 1");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 1, 10, "primera fila");
            entorn.Plc("tcp Uint 0 " + codi);
            Thread.Sleep(500);
            entorn.Plc("protocol 2");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 2, 10, "fila de l'alarma");
            int id = (int)entorn.Consulta("SELECT ID FROM Alarmes ORDER BY ID DESC")[0][0];
            odb.Esperar("Id alarma: " + id, 10);
            return id;
        }

        [Fact]
        public void UnaAlarmaAmbDuesCameresDeixaDosVideosAAzureIElsEnllacaALaFila()
        {
            string xml = entorn.Xml(tcp: true);
            // The account key is read from the AccountKey attribute of the same XML the service
            // uses, so both sides sign requests the same way.
            var credencials = new StorageCredentials("devstoreaccount1", Regex.Match(xml, "AccountKey=\"([^\"]+)\"").Groups[1].Value);
            // Blob downloads a blob with the shared-key credentials, which keeps working even
            // though the container refuses anonymous reads.
            byte[] Blob(string adreca) { using var ms = new MemoryStream(); new CloudBlockBlob(new Uri(adreca), credencials).DownloadToStream(ms); return ms.ToArray(); }
            using var odb = new ProcesODB(entorn, xml);
            string temporal = Path.Combine(odb.Carpeta, "videos", "temporal");
            // These files stand for already-exported videos left in temporal. The test expects
            // them to be uploaded as a/v.mp4 and b/v.mp4 and then deleted.
            foreach (string carpeta in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(temporal, carpeta));
                File.WriteAllText(Path.Combine(temporal, carpeta, "v.mp4"), "vídeo " + carpeta);
            }
            int id = Alarma(odb, 9);

            // The row holds several links joined by '#', so a '#' means both camera links have
            // been written.
            Entorn.Esperar(() => entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0] is string e && e.Contains('#'), 60, "dos enllaços");
            string[] enllacos = ((string)entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0]).Split('#');
            Assert.Equal(2, enllacos.Length);
            using var http = new HttpClient();
            foreach (string camera in new[] { "1", "2" })
            {
                string enllac = Assert.Single(enllacos, e => e.Contains("_Cam_" + camera + "_"));
                // The blob name after the last '/' is also the name of the local file in
                // videos/desti.
                string nom = enllac.Substring(enllac.LastIndexOf('/') + 1);
                Assert.StartsWith($"http://127.0.0.1:{Entorn.PortBlob}/devstoreaccount1/videos/Alarma_9_Cam_{camera}_", enllac);
                byte[] local = File.ReadAllBytes(Path.Combine(odb.Carpeta, "videos", "desti", nom));
                // Bytes 4 to 7 of an MP4 file hold the "ftyp" box type.
                Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(local, 4, 4));
                Assert.Equal(local, Blob(enllac));
                Assert.False(http.GetAsync(enllac).Result.IsSuccessStatusCode, "el contenidor no ha de ser públic");
            }
            string contenidor = $"http://127.0.0.1:{Entorn.PortBlob}/devstoreaccount1/videos/";
            Assert.Equal("vídeo a", System.Text.Encoding.UTF8.GetString(Blob(contenidor + "a/v.mp4")));
            Assert.Equal("vídeo b", System.Text.Encoding.UTF8.GetString(Blob(contenidor + "b/v.mp4")));
            Assert.Empty(Directory.GetFiles(temporal, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void AmbDosDisparadorsCadaFilaExportaElVideoDeLAlarma()
        {
            string xml = entorn.Xml(tcp: true);
            // The BindingTCP block is copied after itself, which gives two triggers. Each protocol
            // change then inserts two rows: 2 after protocol 1 and 4 after protocol 2.
            int inici = xml.IndexOf("<BindingTCP>"), final = xml.IndexOf("</BindingTCP>") + "</BindingTCP>".Length;
            using var odb = new ProcesODB(entorn, xml.Insert(final, xml.Substring(inici, final - inici)));
            odb.Esperar("Connexió realitzada al PLC", 30);
            entorn.Plc("tcp Uint 0 0");
            entorn.Plc("protocol 1");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 2, 10, "primeres files");
            entorn.Plc("tcp Uint 0 5");
            Thread.Sleep(500);
            entorn.Plc("protocol 2");
            Entorn.Esperar(() => entorn.Consulta("SELECT ID FROM Alarmes").Count == 4, 10, "files de l'alarma");
            foreach (object[] fila in entorn.Consulta("SELECT ID FROM Alarmes ORDER BY ID DESC").Take(2))
            {
                // Each of the last two rows gets its own export log for alarm 5.
                odb.Esperar("Exporting Axxon video from camera 1 as response to alarm 5 in database row " + fila[0], 10);
            }
        }

        [Theory]
        [InlineData("sense Axxon", "Timeout consultant api d'Axxon")]
        [InlineData("credencials errònies", "Unauthorized")]
        [InlineData("estat il·legible", "Estat: ERROR")]
        [InlineData("vídeo no copiat", "Video generat, però no copiat")]
        public void UnaExportacioFallidaRegistraLErrorILaFilaQuedaSenseEnllac(string cas, string missatge)
        {
            string xml = entorn.Xml(tcp: true);
            // The listener is started only for the unreadable-status case. In the "sense Axxon"
            // case port 8199 has no listener, so the request times out.
            using var axxon = new HttpListener();
            if (cas == "estat il·legible")
            {
                // Axxon accepta l'exportació però l'estat no és JSON.
                axxon.Prefixes.Add("http://127.0.0.1:8199/");
                axxon.Start();
                Task.Run(() =>
                {
                    while (axxon.IsListening)
                    {
                        var c = axxon.GetContext();
                        // A POST is accepted with 202 and a Location header, and any other
                        // request, such as the status check, gets 500.
                        c.Response.StatusCode = c.Request.HttpMethod == "POST" ? 202 : 500;
                        c.Response.Headers["Location"] = "/export/1";
                        c.Response.Close();
                    }
                });
            }
            // Both "sense Axxon" and "estat il·legible" use the default branch, which moves Axxon
            // to port 8199.
            xml = cas switch
            {
                "credencials errònies" => xml.Replace("Password=\"odb\"", "Password=\"altra\""),
                "vídeo no copiat" => xml.Replace("Origen=\"" + entorn.Carpeta + "/axxon\"", "Origen=\"" + entorn.Carpeta + "/buida\""),
                _ => xml.Replace($"Port=\"{Entorn.PortAxxon}\"", "Port=\"8199\""),
            };
            using var odb = new ProcesODB(entorn, xml);
            int id = Alarma(odb, 5);
            // The error names camera 1, alarm 5 and the row ID returned by Alarma.
            odb.Esperar("Error exportant arxiu de vídeo de la càmera 1 com a resposta a l'alarma 5 a la línia " + id, 20);
            Assert.Contains(missatge, odb.Sortida);
            Thread.Sleep(1000);
            // After a failed export the row's EnllacVideo stays null.
            Assert.Equal(DBNull.Value, entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0]);
        }
    }
}
