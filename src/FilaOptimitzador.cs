/*
 * Represents one state row: its start, end and duration, plus variable values keyed by destination
 * column name. The string properties format these times as text for SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace ODB
{
    public class FilaOptimitzador
    {
        public DateTime Inici { get; set; }
        public DateTime Final { get; set; }
        public TimeSpan Duracio { get; set; }

        public Dictionary<string, VariableOptimitzar> Variables;

        public FilaOptimitzador()
        {
        }

        public FilaOptimitzador(FilaOptimitzador original)
        {
            Inici = original.Inici;
            Final = original.Final;
            Duracio = original.Duracio;

            // Each variable is copied, so a merged row can change values such as the video link
            // without touching the source row's variables.
            Variables = original.Variables.ToDictionary(e => e.Key, e => new VariableOptimitzar(e.Value));
        }

        public string IniciStr => Inici.ToString(ODB.FORMAT_DATA + ".fff");
        public string FinalStr => Final.ToString(ODB.FORMAT_DATA + ".fff");
        public string DuracioStr => Convert.ToString(Duracio, CultureInfo.InvariantCulture);

    }
}
