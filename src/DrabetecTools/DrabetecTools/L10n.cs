using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DrabetecTools
{
    /// <summary>
    /// Traducció dels textos del programa a partir del fitxer L10n.csv de la carpeta de treball.
    /// La primera fila anomena els idiomes; la primera columna és el text en català tal com l'escriu el codi.
    /// </summary>
    public static class L10n
    {
        /// <summary>
        /// The file name is relative, so it resolves against the current working directory, not the
        /// executable folder.
        /// </summary>
        private const string FITXER = "L10n.csv";
        private const char SEPARADOR = ';';

        /// <summary>
        /// All state is shared and loaded lazily. T can also append to the file, so every read or
        /// write goes through this lock.
        /// </summary>
        private static readonly object _locker = new object();
        private static List<string> idiomes;
        private static Dictionary<string, string[]> traduccions;
        private static string idiomaSeleccionat;

        /// <summary>
        /// Indica si els textos que no es troben al fitxer s'hi afegeixen com a fila nova.
        /// </summary>
        public static bool AfegirNoTrobats { get; set; }

        /// <summary>
        /// Idioma de les traduccions. Un idioma que el fitxer no té deixa l'actual sense canviar.
        /// </summary>
        public static string IdiomaSeleccionat
        {
            get { lock (_locker) { Carregar(); return idiomaSeleccionat; } }
            set
            {
                lock (_locker)
                {
                    // Loading first guarantees idiomes exists. The very first load also selects
                    // the first language in the header.
                    Carregar();
                    if (value != null && idiomes.Contains(value))
                    {
                        idiomaSeleccionat = value;
                    }
                }
            }
        }

        /// <summary>
        /// Retorna el text traduït a l'idioma seleccionat i formatat amb els arguments.
        /// </summary>
        public static string T(string text, params object[] args)
        {
            string traduccio = text;
            lock (_locker)
            {
                Carregar();
                if (traduccions.TryGetValue(text, out string[] fila))
                {
                    // Column 0 is the source text itself, so only i > 0 selects a translation.
                    // IndexOf gives -1 when nothing is selected. An empty cell or a short row
                    // falls back to the source text.
                    int i = idiomes.IndexOf(idiomaSeleccionat);
                    if (i > 0 && i < fila.Length && fila[i] != "")
                    {
                        traduccio = fila[i];
                    }
                }
                else if (AfegirNoTrobats)
                {
                    if (idiomes.Count == 0)
                    {
                        // Fitxer nou: la capçalera anomena l'idioma de la primera columna, el català del codi.
                        idiomes.Add("ca");
                        File.AppendAllText(FITXER, "ca" + Environment.NewLine, Encoding.UTF8);
                    }
                    // The text is registered in memory too, so later calls with the same text do
                    // not append it again.
                    traduccions[text] = new[] { text };
                    // Each new row gets one empty cell per language after the first. With three
                    // languages, "Hola" is written as "Hola;;".
                    File.AppendAllText(FITXER, Escapar(text) + new string(SEPARADOR, Math.Max(idiomes.Count - 1, 0)) + Environment.NewLine, Encoding.UTF8);
                }
            }
            // The text is formatted only when arguments are given, so braces in plain texts are
            // never parsed as placeholders.
            return args != null && args.Length > 0 ? string.Format(traduccio, args) : traduccio;
        }

        private static void Carregar()
        {
            // The file is read once per process. Later edits to it are not picked up.
            if (traduccions != null) return;
            idiomes = new List<string>();
            traduccions = new Dictionary<string, string[]>();
            if (!File.Exists(FITXER)) return;

            string[] linies = File.ReadAllLines(FITXER, Encoding.UTF8);
            // An empty or missing file leaves no languages, so the selected language stays null.
            if (linies.Length == 0) return;
            idiomes = Separar(linies[0]);
            idiomaSeleccionat = idiomes.FirstOrDefault();
            // Blank lines are skipped. A repeated source text keeps its last row.
            foreach (string linia in linies.Skip(1).Where(l => l != ""))
            {
                List<string> camps = Separar(linia);
                traduccions[camps[0]] = camps.ToArray();
            }
        }

        /// <summary>
        /// Splits one line on ';' and honours double quotes. Inside quotes, "" stands for one
        /// quote, so a;"b;c";"d""e" gives a, b;c and d"e. The result always has at least one field.
        /// </summary>
        private static List<string> Separar(string linia)
        {
            List<string> camps = new List<string>();
            StringBuilder camp = new StringBuilder();
            bool cometes = false;
            for (int i = 0; i < linia.Length; i++)
            {
                char c = linia[i];
                if (cometes && c == '"' && i + 1 < linia.Length && linia[i + 1] == '"') { camp.Append('"'); i++; }
                else if (c == '"') { cometes = !cometes; }
                else if (c == SEPARADOR && !cometes) { camps.Add(camp.ToString()); camp.Clear(); }
                else { camp.Append(c); }
            }
            camps.Add(camp.ToString());
            return camps;
        }

        /// <summary>
        /// Quotes only when needed and doubles inner quotes, so Separar reads the text back
        /// unchanged.
        /// </summary>
        private static string Escapar(string text)
        {
            return text.IndexOfAny(new[] { SEPARADOR, '"' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
