// Substitut de SQL Server per a ODB (no hi ha SQL Server en aquestes màquines): escolta TDS en un port
// d'aquesta màquina i executa les sentències sobre un fitxer SQLite (Microsoft.Data.Sqlite).
// Només les peces del protocol i les formes SQL que fa servir ODB.
// Ús: SqlServer --port 14330 --db odb.db [--schema ODB.sql]   (l'esquema s'executa si el fitxer és nou)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public static class Program
    {
        static readonly object lockBdd = new object();
        static SqliteConnection bdd;

        public static void Main(string[] args)
        {
            string Arg(string nom, string defecte) { int i = Array.IndexOf(args, nom); return i >= 0 && i + 1 < args.Length ? args[i + 1] : defecte; }
            int port = int.Parse(Arg("--port", "14330"));
            string fitxer = Arg("--db", "odb.db");
            string esquema = Arg("--schema", null);

            bool nou = !File.Exists(fitxer);
            bdd = new SqliteConnection("Data Source=" + fitxer);
            bdd.Open();
            if (nou && esquema != null)
            {
                foreach (string s in Traduir(File.ReadAllText(esquema)))
                {
                    using var cmd = new SqliteCommand(s, bdd);
                    cmd.ExecuteNonQuery();
                }
                Console.WriteLine("Esquema " + esquema + " creat a " + fitxer);
            }

            // Only loopback connections are accepted, unlike SQL Server, which can also take
            // connections over the network.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server (substitut) escoltant a 127.0.0.1:" + port + ", dades a " + Path.GetFullPath(fitxer));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Atendre(client)) { IsBackground = true }.Start();
            }
        }

        // ---------------------------------------------------------------- TDS
        static void Atendre(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream s = client.GetStream();
                    while (LlegirMissatge(s, out byte tipus, out byte[] dades))
                    {
                        switch (tipus)
                        {
                            // The prelogin request is not parsed: the reply is always the same
                            // fixed option set, with encryption not supported, whereas SQL Server
                            // answers according to the options the client sends.
                            case 0x12: Enviar(s, Prelogin()); break;
                            // The login record is not read, so every user name and password is
                            // accepted, unlike SQL Server, which checks the credentials and
                            // refuses the login when they fail.
                            case 0x10: Enviar(s, Login()); break;
                            case 0x01: Enviar(s, Executar(Text(dades, LongitudCapcaleres(dades), dades.Length), null, false)); break;
                            case 0x03: Enviar(s, Rpc(dades)); break;
                            case 0x06: Enviar(s, Done(0xFD, 0x0020, 0)); break;
                            default: Enviar(s, Error("Tipus de paquet TDS no suportat: " + tipus).Concat(Done(0xFD, 0x0002, 0)).ToArray()); break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException) { }
        }

        static bool LlegirMissatge(Stream s, out byte tipus, out byte[] dades)
        {
            var ms = new MemoryStream();
            tipus = 0;
            byte[] cap = new byte[8];
            while (true)
            {
                if (!LlegirExacte(s, cap, 8)) { dades = null; return false; }
                tipus = cap[0];
                int len = (cap[2] << 8) | cap[3];
                byte[] cos = new byte[len - 8];
                if (!LlegirExacte(s, cos, cos.Length)) { dades = null; return false; }
                ms.Write(cos);
                if ((cap[1] & 0x01) != 0) break;
            }
            dades = ms.ToArray();
            return true;
        }

        static bool LlegirExacte(Stream s, byte[] b, int n)
        {
            int llegits = 0;
            while (llegits < n)
            {
                int r = s.Read(b, llegits, n - llegits);
                if (r <= 0) return false;
                llegits += r;
            }
            return true;
        }

        static void Enviar(Stream s, byte[] dades)
        {
            const int mida = 4096 - 8;
            int pos = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(mida, dades.Length - pos);
                bool ultim = pos + n >= dades.Length;
                byte[] paquet = new byte[n + 8];
                paquet[0] = 0x04;
                paquet[1] = (byte)(ultim ? 0x01 : 0x00);
                paquet[2] = (byte)((n + 8) >> 8);
                paquet[3] = (byte)(n + 8);
                paquet[6] = id++;
                Buffer.BlockCopy(dades, pos, paquet, 8, n);
                s.Write(paquet);
                pos += n;
            } while (pos < dades.Length);
            s.Flush();
        }

        static byte[] Prelogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
            var opcions = new (byte token, byte[] valor)[]
            {
                (0x00, new byte[] { 16, 0, 0, 0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[] { 0, 0, 0, 0 }),
                (0x04, new byte[] { 0x00 }),
            };
            var ms = new MemoryStream();
            int offset = opcions.Length * 5 + 1;
            foreach (var o in opcions)
            {
                ms.WriteByte(o.token);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(o.valor.Length >> 8)); ms.WriteByte((byte)o.valor.Length);
                offset += o.valor.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in opcions) ms.Write(o.valor);
            return ms.ToArray();
        }

        static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static byte[] Login()
        {
            var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            // LOGINACK
            var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarchar(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 16, 0, 0, 0 });
            byte[] cosAck = ((MemoryStream)ack.BaseStream).ToArray();
            w.Write((byte)0xAD); w.Write((ushort)cosAck.Length); w.Write(cosAck);
            // The reply always reports a switch to database ODB, whatever database the client
            // named in its login, where SQL Server switches to the requested database.
            EnvChange(w, 1, Varchar("ODB"), Varchar("master"));
            EnvChange(w, 7, new byte[] { 5 }.Concat(COLLATION).ToArray(), new byte[] { 0 });
            EnvChange(w, 4, Varchar("4096"), Varchar("4096"));
            w.Write(Done(0xFD, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static void EnvChange(BinaryWriter w, byte tipus, byte[] nou, byte[] vell)
        {
            w.Write((byte)0xE3); w.Write((ushort)(1 + nou.Length + vell.Length)); w.Write(tipus); w.Write(nou); w.Write(vell);
        }

        static byte[] Varchar(string s) { return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray(); }
        static void BVarchar(BinaryWriter w, string s) { w.Write(Varchar(s)); }

        static byte[] Done(byte token, ushort estat, long files, ushort ordre = 0)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(token); w.Write(estat); w.Write(ordre); w.Write(files);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static byte[] Error(string missatge)
        {
            var cos = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            cos.Write(50000); cos.Write((byte)1); cos.Write((byte)16);
            cos.Write((ushort)missatge.Length); cos.Write(Encoding.Unicode.GetBytes(missatge));
            BVarchar(cos, "ODB-SqlServer"); BVarchar(cos, ""); cos.Write(1);
            byte[] b = ((MemoryStream)cos.BaseStream).ToArray();
            return new byte[] { 0xAA, (byte)b.Length, (byte)(b.Length >> 8) }.Concat(b).ToArray();
        }

        static int LongitudCapcaleres(byte[] d) { return BitConverter.ToInt32(d, 0); }
        static string Text(byte[] d, int inici, int final) { return Encoding.Unicode.GetString(d, inici, final - inici); }

        /// <summary>
        /// RPC: sp_executesql (id 10) amb la sentència, les declaracions i els valors dels paràmetres.
        /// </summary>
        static byte[] Rpc(byte[] d)
        {
            int p = LongitudCapcaleres(d);
            ushort lenNom = BitConverter.ToUInt16(d, p); p += 2;
            if (lenNom == 0xFFFF) p += 2; else p += lenNom * 2;
            p += 2; // opcions
            var valors = new List<(string nom, string valor)>();
            while (p < d.Length && d[p] != 0x80 && d[p] != 0xFF && d[p] != 0xFE)
            {
                int lenParam = d[p++];
                string nom = Text(d, p, p + lenParam * 2); p += lenParam * 2;
                p++; // estat
                byte tipus = d[p++];
                // Only NVARCHAR (0xE7) and NCHAR (0xEF) parameters are read, and each value
                // reaches SQLite as text or null, unlike SQL Server, which accepts every TDS
                // parameter type and keeps its type.
                if (tipus != 0xE7 && tipus != 0xEF) throw new NotSupportedException("Tipus de paràmetre no suportat: " + tipus);
                ushort maxLen = BitConverter.ToUInt16(d, p); p += 2 + 5;
                string valor;
                if (maxLen == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(d, p); p += 8;
                    if (total == ulong.MaxValue) valor = null;
                    else
                    {
                        var sb = new MemoryStream();
                        int tros;
                        while ((tros = BitConverter.ToInt32(d, p)) != 0) { p += 4; sb.Write(d, p, tros); p += tros; }
                        p += 4;
                        valor = Encoding.Unicode.GetString(sb.ToArray());
                    }
                }
                else
                {
                    ushort len = BitConverter.ToUInt16(d, p); p += 2;
                    valor = len == 0xFFFF ? null : Text(d, p, p + len);
                    if (len != 0xFFFF) p += len;
                }
                valors.Add((nom, valor));
            }
            // The procedure name or id was skipped, so any RPC runs as sp_executesql: the first
            // parameter is the statement, the second is dropped and the rest are bound by name,
            // unlike SQL Server, which executes the procedure the request names.
            var parametres = valors.Skip(2).ToList();
            byte[] res = Executar(valors[0].valor, parametres, true);
            byte[] retorn = { 0x79, 0, 0, 0, 0 };
            return res.Concat(retorn).Concat(Done(0xFE, 0, 0)).ToArray();
        }

        static byte[] Executar(string sql, List<(string nom, string valor)> parametres, bool dinsProc)
        {
            var w = new MemoryStream();
            byte tokenDone = dinsProc ? (byte)0xFF : (byte)0xFD;
            List<string> sentencies;
            try { sentencies = Traduir(sql); }
            catch (Exception e) { sentencies = new List<string>(); w.Write(Error(e.Message)); }
            if (sentencies.Count == 0) w.Write(Done(tokenDone, 0, 0));
            // One lock and one SQLite connection serve all clients, so statements from different
            // connections run one at a time and share a single session, unlike SQL Server, which
            // gives each connection its own session and runs them concurrently.
            lock (lockBdd)
            {
                for (int i = 0; i < sentencies.Count; i++)
                {
                    ushort mes = (ushort)(i < sentencies.Count - 1 ? 0x0001 : 0);
                    try
                    {
                        using var cmd = new SqliteCommand(sentencies[i], bdd);
                        foreach (var par in parametres ?? new List<(string, string)>())
                        {
                            if (Regex.IsMatch(sentencies[i], Regex.Escape(par.nom) + @"\b", RegexOptions.IgnoreCase))
                                cmd.Parameters.AddWithValue(par.nom, (object)par.valor ?? DBNull.Value);
                        }
                        using SqliteDataReader r = cmd.ExecuteReader();
                        if (r.FieldCount > 0)
                        {
                            long n = Resultat(w, r);
                            w.Write(Done(tokenDone, (ushort)(0x0010 | mes), n, 0xC1));
                        }
                        else
                        {
                            w.Write(Done(tokenDone, (ushort)(0x0010 | mes), Math.Max(r.RecordsAffected, 0)));
                        }
                    }
                    catch (SqliteException e)
                    {
                        w.Write(Error(e.Message));
                        w.Write(Done(tokenDone, (ushort)(0x0002 | mes), 0));
                    }
                }
            }
            return w.ToArray();
        }

        enum TipusCol { Int, BigInt, Float, Bit, DateTime, Time, NVarchar }

        static TipusCol Tipus(string nomTipus)
        {
            string t = (nomTipus ?? "").ToUpperInvariant();
            if (t == "BIGINT") return TipusCol.BigInt;
            if (t.Contains("INT")) return TipusCol.Int;
            if (t == "BIT") return TipusCol.Bit;
            if (t.Contains("DATE")) return TipusCol.DateTime;
            if (t == "TIME") return TipusCol.Time;
            // Decimal, numeric and money columns are sent as 8-byte floats and any unrecognised
            // type as nvarchar, unlike SQL Server, which returns each column in its declared type.
            if (t == "REAL" || t == "FLOAT" || t == "DOUBLE" || t == "DECIMAL" || t == "NUMERIC" || t == "MONEY") return TipusCol.Float;
            return TipusCol.NVarchar;
        }

        /// <summary>
        /// COLMETADATA i ROW, amb els tipus declarats a l'esquema (o el del valor, per a una expressió).
        /// </summary>
        static long Resultat(MemoryStream ms, SqliteDataReader r)
        {
            var files = new List<object[]>();
            var tipus = new TipusCol[r.FieldCount];
            bool primera = true;
            while (r.Read())
            {
                var fila = new object[r.FieldCount];
                r.GetValues(fila);
                files.Add(fila);
                if (primera) { for (int i = 0; i < r.FieldCount; i++) tipus[i] = Tipus(r.GetDataTypeName(i)); primera = false; }
            }
            if (primera)
            {
                for (int i = 0; i < r.FieldCount; i++) { try { tipus[i] = Tipus(r.GetDataTypeName(i)); } catch (Exception) { tipus[i] = TipusCol.NVarchar; } }
            }

            var w = new BinaryWriter(ms, Encoding.Unicode, true);
            w.Write((byte)0x81); w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                w.Write(0); w.Write((ushort)0x0001);
                switch (tipus[i])
                {
                    case TipusCol.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case TipusCol.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case TipusCol.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case TipusCol.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case TipusCol.DateTime: w.Write((byte)0x2A); w.Write((byte)7); break;
                    case TipusCol.Time: w.Write((byte)0x29); w.Write((byte)7); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(COLLATION); break;
                }
                BVarchar(w, r.GetName(i));
            }
            foreach (object[] fila in files)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < fila.Length; i++) Valor(w, tipus[i], fila[i]);
            }
            w.Flush();
            return files.Count;
        }

        static void Valor(BinaryWriter w, TipusCol tipus, object v)
        {
            try
            {
                if (v is DBNull || v == null) throw new InvalidCastException();
                var ci = CultureInfo.InvariantCulture;
                switch (tipus)
                {
                    case TipusCol.Int: int i = Convert.ToInt32(v, ci); w.Write((byte)4); w.Write(i); return;
                    case TipusCol.BigInt: long l = Convert.ToInt64(v, ci); w.Write((byte)8); w.Write(l); return;
                    case TipusCol.Float: double f = Convert.ToDouble(v, ci); w.Write((byte)8); w.Write(f); return;
                    case TipusCol.Bit: bool b = v is string s ? (s == "1" || bool.Parse(s)) : Convert.ToInt64(v) != 0; w.Write((byte)1); w.Write(b); return;
                    case TipusCol.DateTime:
                        DateTime d = DateTime.Parse(Convert.ToString(v, ci), ci);
                        long temps = d.TimeOfDay.Ticks;
                        int dies = (d.Date - DateTime.MinValue).Days;
                        w.Write((byte)8);
                        w.Write(BitConverter.GetBytes(temps), 0, 5);
                        w.Write(BitConverter.GetBytes(dies), 0, 3);
                        return;
                    case TipusCol.Time:
                        TimeSpan t = TimeSpan.Parse(Convert.ToString(v, ci), ci);
                        w.Write((byte)5);
                        w.Write(BitConverter.GetBytes(t.Ticks), 0, 5);
                        return;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, ci));
                        w.Write((ushort)text.Length); w.Write(text);
                        return;
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                if (tipus == TipusCol.NVarchar) w.Write((ushort)0xFFFF); else w.Write((byte)0);
            }
        }

        // ---------------------------------------------------------------- T-SQL -> SQLite
        const string ARA = "(strftime('%Y-%m-%dT%H:%M:%f','now','localtime'))";

        /// <summary>
        /// Tradueix a SQLite les formes T-SQL que fa servir ODB i les separa en sentències.
        /// </summary>
        public static List<string> Traduir(string tsql)
        {
            var resultat = new List<string>();
            tsql = Regex.Replace(tsql, @"^\s*GO\s*$", ";", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            foreach (string tros in Separar(tsql))
            {
                string s = tros.Trim();
                if (s == "") continue;
                Match m = Regex.Match(s, @"^(INSERT\s.*?)\s+SELECT\s+SCOPE_IDENTITY\(\)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    resultat.Add(m.Groups[1].Value);
                    resultat.Add("SELECT last_insert_rowid()");
                    continue;
                }
                m = Regex.Match(s, @"^WITH\s+(\w+)\s+AS\s*\(\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)\s+\*\s+FROM\s+(\S+)\s+ORDER\s+BY\s+(.+?)\)\s*DELETE\s+FROM\s+\1$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    s = $"DELETE FROM {m.Groups[3].Value} WHERE rowid IN (SELECT rowid FROM {m.Groups[3].Value} ORDER BY {m.Groups[4].Value} LIMIT {m.Groups[2].Value})";
                }
                m = Regex.Match(s, @"^SELECT\s+TOP\s*\(\s*(\d+)\s*\)\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    s = $"SELECT {m.Groups[2].Value} LIMIT {m.Groups[1].Value}";
                }
                s = Regex.Replace(s, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bGETDATE\(\)", ARA, RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bSCOPE_IDENTITY\(\)|@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
                resultat.Add(s);
            }
            return resultat;
        }

        static IEnumerable<string> Separar(string sql)
        {
            var sb = new StringBuilder();
            bool cometes = false;
            foreach (char c in sql)
            {
                if (c == '\'') cometes = !cometes;
                if (c == ';' && !cometes) { yield return sb.ToString(); sb.Clear(); }
                else sb.Append(c);
            }
            yield return sb.ToString();
        }
    }
}
