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

        private int Alarma(ProcesODB odb, int codi)
        {
            odb.Esperar("Connexió realitzada al PLC", 30);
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
            using var odb = new ProcesODB(entorn, entorn.Xml(tcp: true));
            int id = Alarma(odb, 9);

            Entorn.Esperar(() => entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0] is string e && e.Contains('#'), 60, "dos enllaços");
            string[] enllacos = ((string)entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0]).Split('#');
            Assert.Equal(2, enllacos.Length);
            using var http = new HttpClient();
            foreach (string camera in new[] { "1", "2" })
            {
                string enllac = Assert.Single(enllacos, e => e.Contains("_Cam_" + camera + "_"));
                string nom = enllac.Substring(enllac.LastIndexOf('/') + 1);
                Assert.StartsWith($"http://127.0.0.1:{Entorn.PortBlob}/devstoreaccount1/videos/Alarma_9_Cam_{camera}_", enllac);
                byte[] local = File.ReadAllBytes(Path.Combine(odb.Carpeta, "videos", "desti", nom));
                Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(local, 4, 4));
                Assert.Equal(local, http.GetByteArrayAsync(enllac).Result);
            }
            Assert.Empty(Directory.GetFiles(Path.Combine(odb.Carpeta, "videos", "temporal")));
        }

        [Fact]
        public void SenseAxxonRegistraLErrorILaFilaQuedaSenseEnllac()
        {
            using var odb = new ProcesODB(entorn, entorn.Xml(tcp: true).Replace($"Port=\"{Entorn.PortAxxon}\"", "Port=\"8199\""));
            int id = Alarma(odb, 5);
            odb.Esperar("Error exportant arxiu de vídeo de la càmera 1 com a resposta a l'alarma 5 a la línia " + id, 20);
            Thread.Sleep(1000);
            Assert.Equal(DBNull.Value, entorn.Consulta($"SELECT EnllacVideo FROM Alarmes WHERE ID = {id}")[0][0]);
        }
    }
}
