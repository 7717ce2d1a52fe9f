// Stand-in for SQL Server, for running and testing Mukatabat App where no SQL Server can be had.
// It speaks the part of TDS 7.4 that System.Data.SqlClient (under Mono) and Entity Framework 6 send, and hands
// every statement to SQLite after a few T-SQL rewrites. master and each database that CREATE DATABASE makes are
// one SQLite file each in the data folder; master's table "databases" is sys.databases.
// Usage: SqlServerStandIn <data folder> <login> <password> [port, 1433 by default]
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

static class StandIn
{
    public static string DataDir, Login, Password;

    static void Main(string[] args)
    {
        DataDir = Path.GetFullPath(args[0]);
        Login = args[1];
        Password = args[2];
        Directory.CreateDirectory(DataDir);
        using (var master = Open("master"))
        using (var cmd = master.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS databases (database_id INTEGER PRIMARY KEY, name TEXT UNIQUE COLLATE NOCASE);" +
                              "INSERT OR IGNORE INTO databases VALUES (1, 'master')";
            cmd.ExecuteNonQuery();
        }
        // Listens on the loopback address only, so only programs on the same machine can connect.
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 3 ? int.Parse(args[3]) : 1433);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}, data in {DataDir}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    public static SqliteConnection Open(string database)
    {
        var conn = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(DataDir, database + ".db"));
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA foreign_keys = ON; ATTACH DATABASE $master AS sys";
            cmd.Parameters.AddWithValue("$master", Path.Combine(DataDir, "master.db"));
            cmd.ExecuteNonQuery();
        }
        return conn;
    }
}

class Session
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Regex StatementStart = new Regex(@"\G(SELECT|INSERT|UPDATE|DELETE|CREATE)\b", RegexOptions.IgnoreCase);
    static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+\[?([^\]\s]+)", RegexOptions.IgnoreCase);
    static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
    static readonly (Regex, string)[] Rewrites =
    {
        (new Regex(@"\[dbo\]\.|\bdbo\.", RegexOptions.IgnoreCase), ""),
        (new Regex(@"\bN'"), "'"),
        (new Regex(@"\bscope_identity\(\)", RegexOptions.IgnoreCase), "last_insert_rowid()"),
        (new Regex(@"@@ROWCOUNT", RegexOptions.IgnoreCase), "changes()"),
        (new Regex(@"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase), "INTEGER"),
        (new Regex(@"\(\s*max\s*\)", RegexOptions.IgnoreCase), ""),
        (new Regex(@"^(\s*INSERT)\s+(?!INTO\b)", RegexOptions.IgnoreCase), "$1 INTO "),
        (new Regex(@"^(\s*DELETE)\s+(?!FROM\b)", RegexOptions.IgnoreCase), "$1 FROM "),
    };

    readonly TcpClient client;
    readonly Stream net;
    readonly MemoryStream reply = new MemoryStream();
    readonly BinaryWriter w;
    int packetSize = 4096;
    SqliteConnection db;
    SqliteTransaction tx;

    public Session(TcpClient client)
    {
        this.client = client;
        net = client.GetStream();
        w = new BinaryWriter(reply);
    }

    public void Run()
    {
        try
        {
            byte[] msg;
            for (byte type; (msg = ReadMessage(out type)) != null; Flush())
            {
                if (type == 0x12) PreLogin();
                else if (type == 0x10) { if (!LogIn(msg)) { Flush(); return; } }
                else if (type == 0x01) Execute(Encoding.Unicode.GetString(msg, Headers(msg), msg.Length - Headers(msg)), null);
                else if (type == 0x03) Rpc(msg);
                else if (type == 0x0E) TransactionRequest(msg);
            }
        }
        catch (IOException) { }
        catch (Exception ex)
        {
            Console.Error.WriteLine("stand-in: " + ex);
        }
        finally
        {
            tx?.Dispose();
            db?.Dispose();
            client.Close();
        }
    }

    // ---- packets ----

    byte[] ReadMessage(out byte type)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadExactly(header)) return null;
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(part)) return null;
            body.Write(part, 0, part.Length);
        } while ((header[1] & 1) == 0);
        return body.ToArray();
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int n = 0, got; n < buffer.Length; n += got)
            if ((got = net.Read(buffer, n, buffer.Length - n)) == 0) return false;
        return true;
    }

    void Flush()
    {
        var data = reply.ToArray();
        reply.SetLength(0);
        int max = packetSize - 8;
        for (int pos = 0, id = 1; pos < data.Length || pos == 0; pos += max, id++)
        {
            int len = Math.Min(max, data.Length - pos);
            bool last = pos + len >= data.Length;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, (byte)id, 0 }, 0, 8);
            net.Write(data, pos, len);
            if (last) break;
        }
    }

    static int Headers(byte[] msg) => BitConverter.ToInt32(msg, 0);

    // ---- login ----

    void PreLogin()
    {
        // VERSION and ENCRYPTION (2 = not supported, so neither side encrypts), then the terminator.
        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
    }

    bool LogIn(byte[] m)
    {
        packetSize = BitConverter.ToInt32(m, 8);
        string user = Field(m, 40), database = Field(m, 68);
        var pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            pw[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        // Only the one login and password given on the command line are accepted, whereas SQL
        // Server checks its own logins; any other pair gets error 18456.
        if (user != StandIn.Login || Encoding.Unicode.GetString(pw) != StandIn.Password)
        {
            Error(18456, 14, $"Login failed for user '{user}'.");
            return false;
        }
        if (database == "") database = "master";
        using (var master = StandIn.Open("master"))
        using (var cmd = master.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM databases WHERE name = $name";
            cmd.Parameters.AddWithValue("$name", database);
            database = cmd.ExecuteScalar() as string;
        }
        if (database == null)
        {
            Error(4060, 11, $"Cannot open database \"{Field(m, 68)}\" requested by the login. The login failed.");
            return false;
        }
        db = StandIn.Open(database);
        EnvChange(1, BVarChar(database), BVarChar("master"));
        EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(4, BVarChar(packetSize.ToString()), BVarChar("4096"));
        var name = BVarChar("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        w.Write(name);
        w.Write(new byte[] { 11, 0, 0, 0 });
        DoneToken(Done, 0, 0, 0);
        return true;
    }

    static string Field(byte[] m, int at) =>
        Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);

    // ---- requests ----

    void Rpc(byte[] m)
    {
        int pos = Headers(m);
        int nameLength = BitConverter.ToUInt16(m, pos);
        pos += 2;
        bool executeSql = nameLength == 0xFFFF ? BitConverter.ToUInt16(m, pos) == 10
            : string.Equals(Encoding.Unicode.GetString(m, pos, nameLength * 2), "sp_executesql", StringComparison.OrdinalIgnoreCase);
        pos += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<(string, object)>();
        while (pos < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
            pos += 1 + m[pos] * 2 + 1;
            values.Add((name, ReadValue(m, ref pos)));
        }
        if (!executeSql)
        {
            // Every RPC other than sp_executesql gets this error, while SQL Server runs the
            // procedure it names, such as sp_prepare or a stored procedure of the database.
            Error(2812, 16, "Only sp_executesql is served by this stand-in.");
            return;
        }
        if (Execute((string)values[0].Item2, values.Skip(2).ToList()))
        {
            w.Write((byte)0x79);
            w.Write(0);
            DoneToken(DoneProc, 0, 0, 0);
        }
    }

    static object ReadValue(byte[] m, ref int pos)
    {
        byte type = m[pos++];
        switch (type)
        {
            case 0x26: case 0x2A: // INTN, DATETIME2N (time in 10^-scale seconds, then days since 0001-01-01)
                int len = m[pos + 1];
                pos += 2 + len;
                if (len == 0) return null;
                if (type == 0x26) return BitConverter.ToInt32(m, pos - 4);
                long time = 0;
                for (int i = len - 4; i >= 0; i--) time = time << 8 | m[pos - len + i];
                var date = new DateTime(1, 1, 1).AddDays(m[pos - 3] | m[pos - 2] << 8 | m[pos - 1] << 16);
                return date.AddTicks(time * (long)Math.Pow(10, 7 - m[pos - len - 2])).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            case 0xE7: case 0xA5: // NVARCHAR, VARBINARY
                bool max = BitConverter.ToUInt16(m, pos) == 0xFFFF;
                pos += 2 + (type == 0xE7 ? 5 : 0);
                byte[] bytes = max ? ReadPlp(m, ref pos) : ReadShort(m, ref pos);
                return bytes == null || type == 0xA5 ? bytes : Encoding.Unicode.GetString(bytes);
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    static byte[] ReadShort(byte[] m, ref int pos)
    {
        int len = BitConverter.ToUInt16(m, pos);
        pos += 2;
        if (len == 0xFFFF) return null;
        pos += len;
        return m.Skip(pos - len).Take(len).ToArray();
    }

    static byte[] ReadPlp(byte[] m, ref int pos)
    {
        ulong total = BitConverter.ToUInt64(m, pos);
        pos += 8;
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
            data.Write(m, pos += 4, chunk);
        pos += 4;
        return data.ToArray();
    }

    void TransactionRequest(byte[] m)
    {
        int request = BitConverter.ToUInt16(m, Headers(m));
        var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
        // The isolation level and transaction name carried by a begin request are ignored, unlike
        // SQL Server, which applies them.
        if (request == 5)
        {
            tx = db.BeginTransaction();
            EnvChange(8, descriptor, new byte[] { 0 });
        }
        else if (request == 7 || request == 8)
        {
            if (request == 7) tx?.Commit(); else tx?.Rollback();
            tx?.Dispose();
            tx = null;
            EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
        }
        DoneToken(Done, 0, 0, 0);
    }

    // Runs each statement of the T-SQL text; false when one fails (the error token is then written).
    bool Execute(string sql, List<(string, object)> parameters)
    {
        var statements = Split(sql);
        for (int s = 0; s < statements.Count; s++)
        {
            byte done = parameters == null ? Done : DoneInProc;
            ushort more = (ushort)(s < statements.Count - 1 || parameters != null ? 1 : 0);
            try
            {
                var created = CreateDatabase.Match(statements[s]);
                if (created.Success)
                {
                    // Only the name is recorded, and everything after it is ignored; the SQLite
                    // file appears when the database is first opened. SQL Server instead creates
                    // data and log files and applies the options given.
                    Run("INSERT INTO sys.databases (name) VALUES ($name)", new SqliteParameter("$name", created.Groups[1].Value));
                    DoneToken(done, more, 0, 0);
                    continue;
                }
                string text = Rewrites.Aggregate(statements[s], (t, r) => r.Item1.Replace(t, r.Item2));
                var top = Top.Match(text);
                if (top.Success) text = Top.Replace(text, "$1") + " LIMIT " + top.Groups[2].Value;
                using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = text;
                    if (parameters != null) cmd.Parameters.AddRange(parameters.Select(p => new SqliteParameter(p.Item1, p.Item2 ?? DBNull.Value)));
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                            DoneToken(done, (ushort)(more | 0x10), 0xC1, ResultSet(reader));
                        else
                            DoneToken(done, (ushort)(more | (reader.RecordsAffected >= 0 ? 0x10 : 0)), 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite error other than a constraint failure goes out as error 102 with
                // SQLite's own message, while SQL Server reports a number specific to each error.
                Error(ex.SqliteErrorCode == 19 ? 547 : 102, 16, ex.Message);
                return false;
            }
        }
        if (statements.Count == 0) DoneToken(Done, 0, 0, 0);
        return true;
    }

    void Run(string text, SqliteParameter parameter)
    {
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = text;
            cmd.Parameters.Add(parameter);
            cmd.ExecuteNonQuery();
        }
    }

    // Splits T-SQL into statements: at ';' and where a new statement begins a line, outside brackets and quotes.
    static List<string> Split(string sql)
    {
        var list = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i <= sql.Length; i++)
        {
            char c = i < sql.Length ? sql[i] : ';';
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if (c == '\'') quote = '\'';
            else if (c == '[') quote = ']';
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            bool end = depth == 0 && (c == ';' || (StatementStart.IsMatch(sql, i) && AtLineStart(sql, start, i)));
            if (!end) continue;
            if (sql.Substring(start, i - start).Trim() != "") list.Add(sql.Substring(start, i - start));
            start = c == ';' ? i + 1 : i;
        }
        return list;
    }

    static bool AtLineStart(string sql, int start, int i)
    {
        string before = sql.Substring(start, i - start);
        return before.TrimEnd(' ', '\t').EndsWith("\n") && !Regex.IsMatch(before, @"\b(UNION|ALL|EXCEPT|INTERSECT)\s*$", RegexOptions.IgnoreCase);
    }

    // ---- results ----

    int ResultSet(SqliteDataReader reader)
    {
        int n = reader.FieldCount;
        var kinds = new char[n];
        w.Write((byte)0x81);
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            string decl = reader.GetDataTypeName(i).ToLowerInvariant();
            // Each column's declared type is reduced to four kinds, so every text column goes out
            // as NVARCHAR(MAX) and every integer as a four-byte int, whatever the table declares.
            // SQL Server describes each column by its own type.
            kinds[i] = decl.Contains("bin") || decl.Contains("blob") ? 'B' : decl.Contains("date") ? 'D' : decl.Contains("int") ? 'I' : 'S';
            w.Write(0);
            w.Write((ushort)1);
            if (kinds[i] == 'S') { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); }
            else if (kinds[i] == 'B') { w.Write((byte)0xA5); w.Write((ushort)0xFFFF); }
            else w.Write(kinds[i] == 'D' ? new byte[] { 0x6F, 8 } : new byte[] { 0x26, 4 });
            w.Write(BVarChar(reader.GetName(i)));
        }
        int rows = 0;
        for (; reader.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = reader.GetValue(i);
                if (kinds[i] == 'S' || kinds[i] == 'B')
                {
                    if (v is DBNull) { w.Write(ulong.MaxValue); continue; }
                    var bytes = v as byte[] ?? (kinds[i] == 'S' ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                }
                else if (v is DBNull) w.Write((byte)0);
                else if (kinds[i] == 'I') { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
                else
                {
                    var date = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
            }
        }
        return rows;
    }

    // ---- tokens ----

    static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    void DoneToken(byte token, ushort status, ushort command, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    void Error(int number, byte severity, string message)
    {
        var server = BVarChar("127.0.0.1");
        var text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(text);
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
        DoneToken(Done, 0x02, 0, 0);
    }
}
