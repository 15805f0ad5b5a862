// A stand-in for SQL Server, not SQL Server: it speaks just the part of the TDS protocol that the
// library's jobs use with System.Data.SqlClient, and hands each statement to one in-memory SQLite database.
// Usage: SqlServer PORT SCHEMA.sql (listens on 127.0.0.1 only).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using static System.Text.RegularExpressions.RegexOptions;

public static class SqlServerStandIn
{
    /// <summary>
    /// All connections share this one in-memory database, which keep holds open. It is lost when
    /// the process exits, unlike a SQL Server database.
    /// </summary>
    const string Db = "Data Source=SqlServerStandIn;Mode=Memory;Cache=Shared";
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Dictionary<string, string> Procs = new(StringComparer.OrdinalIgnoreCase);
    static SqliteConnection keep;

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(int port, string schemaFile)
    {
        keep = new SqliteConnection(Db);
        keep.Open();
        foreach (var batch in Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", Multiline | IgnoreCase))
            Run(keep, batch, new(StringComparer.OrdinalIgnoreCase), new BinaryWriter(Stream.Null), false);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    static void Serve(TcpClient client)
    {
        using var s = client.GetStream();
        using var db = new SqliteConnection(Db);
        db.Open();
        var h = new byte[8];
        try
        {
            while (true)
            {
                var msg = new MemoryStream();
                do { s.ReadExactly(h); var b = new byte[(h[2] << 8 | h[3]) - 8]; s.ReadExactly(b); msg.Write(b); } while ((h[1] & 1) == 0);
                var w = new BinaryWriter(new MemoryStream());
                // This one lock serializes every request from every connection, whereas SQL Server
                // runs sessions concurrently.
                lock (Procs) Handle(db, h[0], msg.ToArray(), w);
                var data = ((MemoryStream)w.BaseStream).ToArray();
                for (int i = 0, id = 1; ; i += 4088, id++)
                {
                    int n = Math.Min(4088, data.Length - i), last = i + n >= data.Length ? 1 : 0;
                    s.Write(new byte[] { 4, (byte)last, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                    s.Write(data, i, n);
                    if (last == 1) break;
                }
            }
        }
        catch (IOException) { } // the client closed the connection
    }

    static void Handle(SqliteConnection db, byte type, byte[] p, BinaryWriter w)
    {
        if (type == 0x12) { w.Write((byte)0xFF); return; } // PRELOGIN: no options, so no encryption
        if (type == 0x10) // LOGIN7: any login is accepted
        {
            w.Write((byte)0xAD); w.Write((ushort)24); w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVar(w, "StandIn"); w.Write(1);
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(Collation); w.Write((byte)0);
            Done(w, 0xFD, 0, 0, 0);
            return;
        }
        var r = new BinaryReader(new MemoryStream(p));
        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
        var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var outs = new List<(int Ordinal, string Name, byte Size)>();
        string sql;
        bool rpc = type == 3;
        if (!rpc) sql = Encoding.Unicode.GetString(r.ReadBytes(p.Length - (int)r.BaseStream.Position));
        else
        {
            int len = r.ReadUInt16();
            string proc = len == 0xFFFF ? null : Str(r, len);
            if (proc == null) r.ReadUInt16(); // ProcID: only 10, sp_executesql, is sent
            r.ReadUInt16();
            var values = new List<object>();
            for (int i = 0; r.BaseStream.Position < p.Length; i++)
            {
                string name = Str(r, r.ReadByte());
                byte status = r.ReadByte();
                long at = r.BaseStream.Position;
                values.Add(Value(r));
                if ((status & 1) != 0) outs.Add((i, name, p[at + 1]));
                if (name != "") args[name] = values[i];
            }
            sql = proc == null ? (string)values[0] : Procs.TryGetValue(proc, out var body) ? body : null;
            if (sql == null) { Error(w, $"Could not find stored procedure '{proc}'.", 2812, rpc); return; }
        }
        try { Run(db, sql, args, w, rpc); }
        catch (Exception e) { Error(w, e.Message, 50000, rpc); return; }
        foreach (var (ordinal, name, size) in outs) // RETURNVALUE of each Int32/Int64 output parameter
        {
            w.Write((byte)0xAC); w.Write((ushort)ordinal); BVar(w, name);
            w.Write((byte)1); w.Write(0); w.Write((ushort)0); w.Write((byte)0x26); w.Write(size);
            var v = args.GetValueOrDefault(name);
            if (v is null or DBNull) w.Write((byte)0);
            else { w.Write(size); if (size == 4) w.Write(Convert.ToInt32(v)); else w.Write(Convert.ToInt64(v)); }
        }
        Done(w, rpc ? 0xFE : 0xFD, 0, 0, 0);
    }

    static object Value(BinaryReader r)
    {
        byte t = r.ReadByte();
        if (t == 0x26) { r.ReadByte(); int n = r.ReadByte(); return n == 4 ? r.ReadInt32() : n == 8 ? r.ReadInt64() : null; }
        if (t == 0x63) { r.ReadBytes(9); int n = r.ReadInt32(); return n < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(n)); }
        if (t != 0xE7) throw new NotSupportedException($"TDS type 0x{t:X2}");
        int max = r.ReadUInt16();
        r.ReadBytes(5);
        if (max != 0xFFFF) { int n = r.ReadUInt16(); return n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n)); }
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (int n; (n = r.ReadInt32()) > 0;) m.Write(r.ReadBytes(n));
        return Encoding.Unicode.GetString(m.ToArray());
    }

    // Runs a T-SQL batch or procedure body: CREATE PROCEDURE is stored, anything else runs statement by statement.
    static void Run(SqliteConnection db, string sql, Dictionary<string, object> args, BinaryWriter w, bool rpc)
    {
        sql = Regex.Replace(sql, @"INT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", IgnoreCase);
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", IgnoreCase);
        sql = Regex.Replace(sql, @"@@IDENTITY|SCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", IgnoreCase);
        int tok = rpc ? 0xFF : 0xFD;
        var create = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\w+).*?\bAS\b(.*)$", Singleline | IgnoreCase);
        // Only the body after AS is kept, so declared parameters, their types and OUTPUT marks are
        // dropped, and arguments bind by name. Creating a name that already exists replaces it,
        // where SQL Server reports that the object already exists.
        if (create.Success) { Procs[create.Groups[1].Value] = create.Groups[2].Value; Done(w, tok, 1, 0, 0); return; }
        foreach (var s in Regex.Split(sql, ";(?=(?:[^']*'[^']*')*[^']*$)").Where(s => s.Trim() != ""))
        {
            // SET @var = expr is run as a SELECT of expr. Other T-SQL passes to SQLite unchanged
            // apart from the rewrites above, so SQLite has to accept it.
            var set = Regex.Match(s, @"^\s*SET\s+(@\w+)\s*=(.*)$", Singleline | IgnoreCase);
            using var cmd = db.CreateCommand();
            cmd.CommandText = set.Success ? "SELECT " + set.Groups[2].Value : s;
            foreach (var name in Regex.Matches(cmd.CommandText, @"@\w+").Select(m => m.Value).Distinct())
                cmd.Parameters.AddWithValue(name, args.GetValueOrDefault(name) ?? DBNull.Value);
            if (set.Success) { args[set.Groups[1].Value] = cmd.ExecuteScalar(); continue; }
            using var reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); }
            if (reader.FieldCount == 0) // DDL gives no count, as SQL Server
            {
                bool ddl = Regex.IsMatch(s, @"^\s*(CREATE|DROP|ALTER)\b", IgnoreCase);
                Done(w, tok, ddl ? 1 : 0x11, 0, ddl ? 0 : reader.RecordsAffected);
                continue;
            }
            // Column type from the values: bigint when all are integers, else nvarchar(max).
            var ints = Enumerable.Range(0, reader.FieldCount).Select(c =>
                rows.Any(row => row[c] is long) && rows.All(row => row[c] is long or DBNull)).ToArray();
            w.Write((byte)0x81); w.Write((ushort)ints.Length);
            for (int c = 0; c < ints.Length; c++)
            {
                w.Write(0); w.Write((ushort)1);
                if (ints[c]) w.Write(new byte[] { 0x26, 8 });
                else { w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); }
                BVar(w, reader.GetName(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < ints.Length; c++)
                {
                    var v = row[c];
                    if (ints[c]) { if (v is long l) { w.Write((byte)8); w.Write(l); } else w.Write((byte)0); continue; }
                    if (v is DBNull) { w.Write(ulong.MaxValue); continue; }
                    var b = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)b.Length);
                    if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                    w.Write(0);
                }
            }
            Done(w, tok, 0x11, 0xC1, rows.Count);
        }
    }

    static void Error(BinaryWriter w, string message, int number, bool rpc)
    {
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)0); w.Write((byte)0); w.Write(0);
        Done(w, rpc ? 0xFE : 0xFD, 2, 0, 0);
    }

    static void Done(BinaryWriter w, int token, int status, int command, long count)
    {
        w.Write((byte)token); w.Write((ushort)status); w.Write((ushort)command); w.Write(count);
    }

    static void BVar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    static string Str(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
}
