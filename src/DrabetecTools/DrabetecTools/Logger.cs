using System;
using System.IO;
using ODB;

namespace DrabetecTools
{
    /// <summary>
    /// Escriu línies datades a un fitxer de log que, passada la mida màxima, es rota a fitxers numerats.
    /// </summary>
    public class Logger
    {
        private readonly object _locker = new object();
        private readonly string nom;
        private readonly string fitxer;
        private readonly string patroFitxerRotat;
        private readonly int nivellMaximFitxer;
        private readonly long midaMaxima;
        private readonly int numFitxersRotats;
        private readonly bool escriureConsola;
        private readonly int nivellMaximConsola;

        /// <param name="nom">Nom que encapçala cada línia.</param>
        /// <param name="fitxer">Fitxer de log actual.</param>
        /// <param name="patroFitxerRotat">Patró dels fitxers rotats: {##} és el número, amb tantes xifres com #.</param>
        /// <param name="nivellMaximFitxer">Nivell (LMLevel) més detallat que s'escriu al fitxer; 0: tots.</param>
        /// <param name="midaMaxima">Mida màxima en bytes del fitxer actual abans de rotar-lo.</param>
        /// <param name="numFitxersRotats">Nombre de fitxers rotats que es guarden.</param>
        /// <param name="escriureConsola">Escriu també les línies a la consola.</param>
        /// <param name="nivellMaximConsola">Nivell (LMLevel) més detallat que s'escriu a la consola; 0: tots.</param>
        public Logger(string nom, string fitxer, string patroFitxerRotat, int nivellMaximFitxer, long midaMaxima, int numFitxersRotats, bool escriureConsola, int nivellMaximConsola)
        {
            this.nom = nom;
            this.fitxer = fitxer;
            this.patroFitxerRotat = patroFitxerRotat;
            this.nivellMaximFitxer = nivellMaximFitxer;
            this.midaMaxima = midaMaxima;
            this.numFitxersRotats = numFitxersRotats;
            this.escriureConsola = escriureConsola;
            this.nivellMaximConsola = nivellMaximConsola;

            string directori = Path.GetDirectoryName(Path.GetFullPath(fitxer));
            Directory.CreateDirectory(directori);
        }

        public void Info(LMType tipus, LMLevel nivell, string missatge, string missatgeExcepcio = null)
        {
            Escriure("INFO", tipus, nivell, missatge, missatgeExcepcio);
        }

        public void Warn(LMType tipus, LMLevel nivell, string missatge, string missatgeExcepcio = null)
        {
            Escriure("WARN", tipus, nivell, missatge, missatgeExcepcio);
        }

        public void Error(LMType tipus, LMLevel nivell, string missatge, string missatgeExcepcio = null)
        {
            Escriure("ERROR", tipus, nivell, missatge, missatgeExcepcio);
        }

        private void Escriure(string severitat, LMType tipus, LMLevel nivell, string missatge, string missatgeExcepcio)
        {
            string linia = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] [{3}] [{4}] {5}{6}", DateTime.Now, nom, severitat, nivell, tipus,
                missatge, missatgeExcepcio == null ? "" : " - " + missatgeExcepcio);
            lock (_locker)
            {
                if (nivellMaximConsola == 0 || (int)nivell <= nivellMaximConsola)
                {
                    if (escriureConsola) Console.WriteLine(linia);
                }
                if (nivellMaximFitxer != 0 && (int)nivell > nivellMaximFitxer) return;

                FileInfo info = new FileInfo(fitxer);
                if (info.Exists && info.Length > 0 && info.Length + linia.Length > midaMaxima)
                {
                    Rotar();
                }
                File.AppendAllText(fitxer, linia + Environment.NewLine);
            }
        }

        private void Rotar()
        {
            File.Delete(NomRotat(numFitxersRotats));
            for (int i = numFitxersRotats - 1; i >= 1; i--)
            {
                if (File.Exists(NomRotat(i))) File.Move(NomRotat(i), NomRotat(i + 1), true);
            }
            if (numFitxersRotats > 0) File.Move(fitxer, NomRotat(1), true);
            else File.Delete(fitxer);
        }

        private string NomRotat(int numero)
        {
            int inici = patroFitxerRotat.IndexOf("{#");
            int final = patroFitxerRotat.IndexOf('}', inici);
            return patroFitxerRotat.Substring(0, inici) + numero.ToString(new string('0', final - inici - 1)) + patroFitxerRotat.Substring(final + 1);
        }
    }
}
