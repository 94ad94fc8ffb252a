// Stand-in for Microsoft SQL Server, used by this project's tests and example only. It serves the
// TDS protocol (as far as Mono's SqlClient and LINQ to SQL use it) on 127.0.0.1 and runs each
// statement on PostgreSQL, after a few rewrites of the T-SQL text.
// Usage: SqlServer [port, default 14330]; PostgreSQL is reached through the connection string in
// the environment variable SQLSERVER_STUB_PG (the database is taken from the TDS login).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

/// <summary>
/// Accepts TDS clients on the loopback interface, each on its own background thread with a Session
/// that opens one PostgreSQL connection at login. A Session reads one request message from one or
/// more packets, writes its reply into a buffer and sends that buffer as response packets before it
/// reads the next message. SQL batches and RPC calls are rewritten for PostgreSQL, split at
/// semicolons and run one statement at a time. Result sets go back as TDS rows of six column kinds.
/// </summary>
static class Program
{
    public static string PgConnectionString;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
        PgConnectionString = Environment.GetEnvironmentVariable("SQLSERVER_STUB_PG")
            ?? "Host=127.0.0.1;Port=54330;Username=sqlserver_stub;Password=sqlserver_stub";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection, backed by one PostgreSQL connection.</summary>
class Session
{
    // Token types and DONE status bits from [MS-TDS].
    const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

    readonly TcpClient client;
    readonly NetworkStream net;
    NpgsqlConnection pg;
    int packetSize = 4096;
    readonly MemoryStream buf = new MemoryStream();
    readonly BinaryWriter w;

    public Session(TcpClient c) { client = c; net = c.GetStream(); w = new BinaryWriter(buf); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, msg) = ReadMessage();
                if (type < 0) return;
                Handle(type, msg);
                Flush();
            }
        }
        catch (Exception e) { Console.WriteLine("connection ended: " + e.Message); }
        finally { pg?.Dispose(); client.Dispose(); }
    }

    (int, byte[]) ReadMessage()
    {
        var msg = new MemoryStream();
        var head = new byte[8];
        int type;
        while (true)
        {
            if (!ReadFull(head, 8)) return (-1, null);
            type = head[0];
            var body = new byte[((head[2] << 8) | head[3]) - 8];
            if (!ReadFull(body, body.Length)) return (-1, null);
            msg.Write(body);
            if ((head[1] & 1) != 0) return (type, msg.ToArray()); // EOM; other status bits (reset connection) ignored
        }
    }

    bool ReadFull(byte[] b, int n)
    {
        for (int got = 0, r; got < n; got += r)
            if ((r = net.Read(b, got, n - got)) <= 0) return false;
        return true;
    }

    /// <summary>Sends the buffered response as tabular-result packets (type 4).</summary>
    void Flush()
    {
        var data = buf.ToArray();
        buf.SetLength(0);
        int off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            bool last = off + n >= data.Length;
            net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 });
            net.Write(data, off, n);
            off += n;
        } while (off < data.Length);
    }

    void Handle(int type, byte[] msg)
    {
        switch (type)
        {
            case 0x12: PreLogin(); break;
            case 0x10: Login(msg); break;
            case 0x01: Execute(Encoding.Unicode.GetString(msg, AllHeaders(msg), msg.Length - AllHeaders(msg)), new(StringComparer.OrdinalIgnoreCase), false); break;
            case 0x03: Rpc(msg); break;
            // An attention only gets a DONE with the attention bit and cancels nothing, since each
            // request has already run to its end, whereas SQL Server stops the running request.
            case 0x06: Done(DONE, DONE_ATTN, 0, 0); break;
            // Any other message, such as a transaction manager request, gets a bare DONE and does
            // nothing, whereas SQL Server begins, commits or rolls back a transaction for it.
            default: Done(DONE, 0, 0, 0); break;
        }
    }

    static int AllHeaders(byte[] msg) => BitConverter.ToInt32(msg, 0);

    void PreLogin()
    {
        // Options VERSION, ENCRYPTION (NOT_SUP: no TLS), INSTOPT, THREADID, MARS, then the terminator and the data.
        byte[][] data = { new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int off = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.Write((byte)i); WriteBE(off); WriteBE(data[i].Length);
            off += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
    }

    void WriteBE(int v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }

    void Login(byte[] msg)
    {
        packetSize = Math.Clamp(BitConverter.ToInt32(msg, 8), 512, 32767);
        string db = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
        try
        {
            var csb = new NpgsqlConnectionStringBuilder(Program.PgConnectionString);
            if (db.Length > 0) csb.Database = db.ToLowerInvariant();
            pg = new NpgsqlConnection(csb.ConnectionString);
            pg.Open();
        }
        catch (Exception e)
        {
            Error(18456, "Login failed: " + e.Message);
            Done(DONE, DONE_ERROR, 0, 0);
            Flush();
            throw;
        }
        EnvChange(1, BVarChar(db), BVarChar("master"));
        EnvChange(7, new byte[] { (byte)Collation.Length }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(4, BVarChar(packetSize.ToString()), BVarChar("4096"));
        var prog = BVarChar("Microsoft SQL Server");
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + prog.Length + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
        w.Write(prog); w.Write(new byte[] { 10, 50, 0x06, 0x40 }); // version 10.50.1600
        Done(DONE, 0, 0, 0);
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type); w.Write(newValue); w.Write(oldValue);
    }

    static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    void Done(byte token, ushort status, ushort curCmd, long count)
    {
        w.Write(token); w.Write(status); w.Write(curCmd); w.Write(count);
    }

    void Error(int number, string text)
    {
        var server = BVarChar("sqlserver-stub");
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + server.Length + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
        w.Write(server); w.Write((byte)0); w.Write(1);
    }

    // ---- RPC: sp_executesql, or a procedure called by name ----

    void Rpc(byte[] m)
    {
        int p = AllHeaders(m);
        ushort nameLen = BitConverter.ToUInt16(m, p); p += 2;
        string proc = null;
        if (nameLen == 0xFFFF) p += 2; // ProcID; the client sends only sp_executesql (10) this way
        else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
        p += 2; // option flags
        var prms = new List<(string Name, object Value, NpgsqlDbType Type)>();
        while (p < m.Length && m[p] < 0x80)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2).TrimStart('@');
            p += 1 + m[p] * 2 + 1; // name, status flags
            byte type = m[p++];
            object value = DBNull.Value;
            NpgsqlDbType t;
            if (type is 0xE7 or 0xEF) // NVARCHAR / NCHAR, possibly PLP (max)
            {
                bool plp = BitConverter.ToUInt16(m, p) == 0xFFFF;
                p += 2 + 5;
                t = NpgsqlDbType.Unknown;
                if (plp)
                {
                    ulong total = BitConverter.ToUInt64(m, p); p += 8;
                    if (total == ulong.MaxValue) { prms.Add((name, value, t)); continue; }
                    var s = new MemoryStream();
                    for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n) { p += 4; s.Write(m, p, n); }
                    p += 4;
                    value = Encoding.Unicode.GetString(s.ToArray());
                }
                else
                {
                    int n = BitConverter.ToUInt16(m, p); p += 2;
                    if (n != 0xFFFF) { value = Encoding.Unicode.GetString(m, p, n); p += n; }
                }
            }
            else
            {
                p++; // maximal length
                int n = m[p++];
                t = type switch { 0x26 => n == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer, 0x68 => NpgsqlDbType.Boolean, 0x6F => NpgsqlDbType.Timestamp,
                    _ => throw new NotSupportedException($"parameter type 0x{type:X2}") };
                if (n > 0)
                    value = type switch
                    {
                        0x68 => m[p] != 0,
                        0x6F => SqlEpoch.AddDays(BitConverter.ToInt32(m, p)).AddMilliseconds((long)(BitConverter.ToUInt32(m, p + 4) / 0.3 + 0.5)),
                        _ => n switch { 1 => (int)m[p], 2 => (int)BitConverter.ToInt16(m, p), 4 => BitConverter.ToInt32(m, p), _ => (object)BitConverter.ToInt64(m, p) },
                    };
                p += n;
            }
            prms.Add((name, value, t));
        }
        var vars = new Dictionary<string, (object, NpgsqlDbType?)>(StringComparer.OrdinalIgnoreCase);
        string sql;
        if (proc == null || Regex.IsMatch(proc, @"(^|\.)\[?sp_executesql\]?$", RegexOptions.IgnoreCase))
        {
            sql = (string)prms[0].Value; // statement, then the declarations, then the values
            foreach (var x in prms.Skip(2)) vars[x.Name] = (x.Value, x.Type);
        }
        else
        {
            // A procedure called by name runs as a PostgreSQL function with its arguments in the
            // order sent, and output parameters are never sent back, unlike SQL Server.
            sql = $"SELECT * FROM {proc}({string.Join(", ", prms.Select(x => "@" + x.Name))})";
            foreach (var x in prms) vars[x.Name] = (x.Value, x.Type);
        }
        Execute(sql, vars, true);
    }

    // ---- Running statements on PostgreSQL ----

    void Execute(string sql, Dictionary<string, (object Value, NpgsqlDbType? Type)> vars, bool rpc)
    {
        long start = buf.Length;
        try
        {
            sql = Rewrite(sql);
            // DECLARE @v is dropped; SET @v = expr evaluates expr and passes @v as a parameter afterwards.
            sql = Regex.Replace(sql, @"^[ \t]*(?:DECLARE\s+@\w+[^\r\n;]*|SET\s+@(\w+)\s*=([^\r\n;]*));?", m =>
            {
                if (m.Groups[1].Success)
                    using (var c = Command("SELECT " + m.Groups[2].Value, vars))
                        vars[m.Groups[1].Value] = (c.ExecuteScalar(), null);
                return "";
            }, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // Statements (split at ';') run one by one, in autocommit as in a SQL Server batch.
            var parts = new List<string>();
            for (int i = 0, e; i < sql.Length; i = e + 1)
                if ((e = Scan(sql, i, false)) > i && sql[i..e].Trim().Length > 0) parts.Add(sql[i..e]);
            for (int i = 0; i < parts.Count; i++)
            {
                start = buf.Length;
                using var cmd = Command(parts[i], vars);
                using var r = cmd.ExecuteReader();
                bool hasRows = r.FieldCount > 0;
                if (hasRows) ResultSet(r);
#pragma warning disable CS0618
                var st = r.Statements[0];
#pragma warning restore CS0618
                r.Close();
                ushort curCmd = (ushort)(hasRows ? 0xC1 : st.StatementType switch
                {
                    StatementType.Insert => 0xC3, StatementType.Delete => 0xC4, StatementType.Update => 0xC5, StatementType.Select => 0xC1, _ => 0,
                });
                ushort status = (ushort)((curCmd != 0 ? DONE_COUNT : 0) | (rpc || i < parts.Count - 1 ? DONE_MORE : 0));
                Done(rpc ? DONEINPROC : DONE, status, curCmd, curCmd != 0 ? (long)st.Rows : 0);
            }
            if (rpc)
            {
                // The return status is always 0 here, whereas SQL Server returns the value the
                // procedure returns.
                w.Write((byte)0x79); w.Write(0); // RETURNSTATUS 0
                Done(DONEPROC, 0, 0xE0, 0);
            }
            else if (parts.Count == 0) Done(DONE, 0, 0, 0);
        }
        catch (Exception e)
        {
            // The first failing statement ends the batch: its partial output is dropped, results
            // already written for earlier statements stay, and later statements never run, while
            // SQL Server goes on after many statement-level errors.
            buf.SetLength(start);
            Console.WriteLine($"error: {e.Message} in: {sql}");
            // Every failure is reported as error 50000 with PostgreSQL's message and SQLSTATE,
            // never with SQL Server's own error numbers.
            Error(50000, e is PostgresException pe ? $"{pe.MessageText} (PostgreSQL {pe.SqlState})" : e.Message);
            Done(rpc ? DONEPROC : DONE, DONE_ERROR, 0, 0);
        }
    }

    NpgsqlCommand Command(string sql, Dictionary<string, (object Value, NpgsqlDbType? Type)> vars)
    {
        var cmd = new NpgsqlCommand(sql, pg);
        foreach (var (name, (value, type)) in vars)
        {
            var p = new NpgsqlParameter(name, value is DateTime d ? DateTime.SpecifyKind(d, DateTimeKind.Unspecified) : value ?? DBNull.Value);
            if (type.HasValue) p.NpgsqlDbType = type.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    /// <summary>Rewrites the T-SQL that this project and LINQ to SQL (2008 mode) send into PostgreSQL.</summary>
    static string Rewrite(string sql)
    {
        // [name] -> name, outside string literals
        sql = Regex.Replace(sql, @"('(?:[^']|'')*')|[^']+", m => m.Groups[1].Success ? m.Value : Regex.Replace(m.Value, @"\[([^\]]*)\]", "$1"));
        // EXEC name -> SELECT * FROM name()
        sql = Regex.Replace(sql, @"^\s*EXEC(?:UTE)?\s+([\w.$]+)\s*;?\s*$", "SELECT * FROM $1()", RegexOptions.IgnoreCase);
        // CONVERT(type, expr[, style]) -> CAST(expr AS type)
        Match m;
        while ((m = Regex.Match(sql, @"\bCONVERT\s*\(", RegexOptions.IgnoreCase)).Success)
        {
            int a = m.Index + m.Length, comma = Scan(sql, a, true), end = Scan(sql, comma + 1, true);
            int close = end < sql.Length && sql[end] == ',' ? Scan(sql, end + 1, false) : end;
            string type = sql[a..comma].Trim();
            if (Regex.IsMatch(type, @"^n?(var)?char\b", RegexOptions.IgnoreCase)) type = "text";
            else if (type.Equals("bit", StringComparison.OrdinalIgnoreCase)) type = "boolean";
            sql = sql[..m.Index] + "CAST(" + sql[(comma + 1)..end].Trim() + " AS " + type + ")" + sql[Math.Min(close + 1, sql.Length)..];
        }
        // SELECT TOP n ... -> SELECT ... LIMIT n (up to the end of the statement or enclosing parenthesis)
        while ((m = Regex.Match(sql, @"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*([^)]+?)\s*\)|(\d+))", RegexOptions.IgnoreCase)).Success)
        {
            int a = m.Index + m.Length, end = Scan(sql, a, false);
            string n = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            sql = sql[..m.Index] + "SELECT" + m.Groups[1].Value + sql[a..end].TrimEnd() + " LIMIT " + n + sql[end..];
        }
        return sql;
    }

    /// <summary>Index of the first ')' closing an enclosing parenthesis, ';' (or ',' if asked) at depth 0, or the end.</summary>
    static int Scan(string s, int i, bool stopAtComma)
    {
        for (int depth = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') { do i = s.IndexOf('\'', i + 1); while (i >= 0 && i + 1 < s.Length && s[i + 1] == '\'' && ++i > 0); if (i < 0) return s.Length; }
            else if (c == '(') depth++;
            else if (c == ')' && depth-- == 0) return i;
            else if (depth == 0 && (c == ';' || (c == ',' && stopAtComma))) return i;
        }
        return s.Length;
    }

    // ---- Result sets ----

    enum Kind { Int, Bit, Dec, Flt, Date, Str }

    void ResultSet(NpgsqlDataReader r)
    {
        int n = r.FieldCount;
        var kinds = new Kind[n];
        var scales = new byte[n];
        w.Write((byte)0x81); w.Write((ushort)n); // COLMETADATA
        for (int i = 0; i < n; i++)
        {
            string tn = r.GetDataTypeName(i);
            // Integer columns of any width are declared as 4-byte int, real ones as float, date
            // and timestamp as datetime and everything else as nvarchar(max), so the client never
            // sees the source type, length or bigint width as SQL Server would report them.
            kinds[i] = tn switch
            {
                "integer" or "smallint" or "bigint" => Kind.Int, "boolean" => Kind.Bit, "real" or "double precision" => Kind.Flt,
                _ when tn.StartsWith("numeric") => Kind.Dec, _ when tn == "date" || tn.StartsWith("timestamp") => Kind.Date, _ => Kind.Str,
            };
            w.Write(0); w.Write((ushort)1); // user type, flags: nullable
            switch (kinds[i])
            {
                case Kind.Int: w.Write(new byte[] { 0x26, 4 }); break;
                case Kind.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                case Kind.Flt: w.Write(new byte[] { 0x6D, 8 }); break;
                case Kind.Date: w.Write(new byte[] { 0x6F, 8 }); break;
                case Kind.Str: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                case Kind.Dec:
                    var pm = Regex.Match(tn, @"\((\d+),(\d+)\)");
                    byte prec = pm.Success ? (byte)Math.Min(38, int.Parse(pm.Groups[1].Value)) : (byte)38;
                    scales[i] = pm.Success ? (byte)Math.Min((int)prec, int.Parse(pm.Groups[2].Value)) : (byte)10;
                    w.Write(new byte[] { 0x6A, 17, prec, scales[i] });
                    break;
            }
            w.Write(BVarChar(r.GetName(i)));
        }
        while (r.Read())
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < n; i++)
            {
                if (r.IsDBNull(i)) { if (kinds[i] == Kind.Str) w.Write(ulong.MaxValue); else w.Write((byte)0); continue; }
                switch (kinds[i])
                {
                    case Kind.Int: w.Write((byte)4); w.Write(Convert.ToInt32(r.GetValue(i))); break;
                    case Kind.Bit: w.Write((byte)1); w.Write((byte)(r.GetBoolean(i) ? 1 : 0)); break;
                    case Kind.Flt: w.Write((byte)8); w.Write(Convert.ToDouble(r.GetValue(i))); break;
                    case Kind.Date:
                        var dt = r.GetDateTime(i);
                        int days = (dt.Date - SqlEpoch).Days, ticks = (int)((dt.TimeOfDay.Ticks * 3 + 50000) / 100000);
                        if (ticks >= 300 * 86400) { days++; ticks = 0; }
                        w.Write((byte)8); w.Write(days); w.Write(ticks);
                        break;
                    case Kind.Dec:
                        decimal d = Math.Round(r.GetDecimal(i), scales[i]);
                        int[] bits = decimal.GetBits(d);
                        var mant = new BigInteger(new ReadOnlySpan<byte>(bits.Take(3).SelectMany(BitConverter.GetBytes).ToArray()), isUnsigned: true);
                        int cur = (bits[3] >> 16) & 0xFF;
                        mant = cur <= scales[i] ? mant * BigInteger.Pow(10, scales[i] - cur) : mant / BigInteger.Pow(10, cur - scales[i]);
                        var mb = new byte[16];
                        mant.ToByteArray(isUnsigned: true).CopyTo(mb, 0);
                        w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(mb);
                        break;
                    case Kind.Str:
                        var s = Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));
                        w.Write((ulong)s.Length);
                        if (s.Length > 0) { w.Write(s.Length); w.Write(s); }
                        w.Write(0);
                        break;
                }
            }
        }
    }
}
