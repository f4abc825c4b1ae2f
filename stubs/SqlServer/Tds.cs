// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlServerStandIn;

/// <summary>The TDS 7.4 protocol (MS-TDS) for one connection: PRELOGIN, LOGIN7, SQLBatch, RPC, token stream out.</summary>
sealed class Tds(Stream io, ServerState st)
{
    static int _lastSpid = 50;
    // SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, case and accent flags, sort id 52).
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly int _spid = Interlocked.Increment(ref _lastSpid);
    readonly Session _s = new();
    int _packetSize = 4096;
    bool _loggedIn;

    /// <summary>Serves messages until the client closes the connection.</summary>
    public async Task Run()
    {
        while (true)
        {
            var (type, status, d) = await Read();
            var w = new BinaryWriter(new MemoryStream());
            if (type == 0x12) { PreLogin(w); await Send(0x04, w); continue; }
            if (type == 0x10) { Login(d, w); await Send(0x04, w); continue; }
            if (!_loggedIn) return;
            // A reset of a pooled connection is acknowledged (ENVCHANGE type 18).
            if ((status & 0x18) != 0) w.Write(new byte[] { 0xE3, 3, 0, 18, 0, 0 });
            if (type == 0x06) Done(w, 0xFD, 0x20, 0); // attention: acknowledge, nothing runs long here
            else if (type == 0x01) Batch(w, Encoding.Unicode.GetString(d, Skip(d), d.Length - Skip(d)), new Dictionary<string, object?>(), false);
            else if (type == 0x03) try { Rpc(d, w); } catch (SqlError e) { Error(w, e); Done(w, 0xFE, 2, 0); }
            else Done(w, 0xFD, 0, 0);
            await Send(0x04, w);
        }
    }

    /// <summary>One message: packets joined until the end-of-message bit.</summary>
    async Task<(byte Type, byte Status, byte[] Data)> Read()
    {
        var ms = new MemoryStream(); var h = new byte[8]; byte status = 0;
        for (bool first = true; ; first = false)
        {
            await io.ReadExactlyAsync(h);
            if (first) status = h[1];
            var body = new byte[((h[2] << 8) | h[3]) - 8];
            await io.ReadExactlyAsync(body);
            ms.Write(body);
            if ((h[1] & 1) != 0) return (h[0], status, ms.ToArray());
        }
    }

    /// <summary>Sends the written tokens, split into packets of the negotiated size.</summary>
    async Task Send(byte type, BinaryWriter w)
    {
        var data = ((MemoryStream)w.BaseStream).ToArray();
        int max = _packetSize - 8, id = 1;
        for (int off = 0; off < data.Length || off == 0; off += max)
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(_spid >> 8); p[5] = (byte)_spid; p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            await io.WriteAsync(p);
            if (last) break;
        }
        await io.FlushAsync();
    }

    /// <summary>Length of the ALL_HEADERS block that starts SQLBatch and RPC data.</summary>
    static int Skip(byte[] d) => BitConverter.ToInt32(d, 0);

    string Str(string key) { lock (st.Gate) return (string?)st.Root["server"]?[key] ?? ""; }

    void PreLogin(BinaryWriter w)
    {
        var v = Str("version").Split('.').Select(int.Parse).ToArray();
        // Options VERSION, ENCRYPTION (2 = not supported: Encrypt=Mandatory fails in the client), INSTOPT, MARS.
        var opts = new (byte Id, byte[] Data)[]
        {
            (0, new[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2], (byte)0, (byte)0 }),
            (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 })
        };
        int off = opts.Length * 5 + 1;
        foreach (var (id, data) in opts) { w.Write(id); W16be(w, off); W16be(w, data.Length); off += data.Length; }
        w.Write((byte)0xFF);
        foreach (var (_, data) in opts) w.Write(data);
    }

    static void W16be(BinaryWriter w, int v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }

    void Login(byte[] d, BinaryWriter w)
    {
        string Field(int at, bool password = false)
        {
            int ib = BitConverter.ToUInt16(d, at), cch = BitConverter.ToUInt16(d, at + 2);
            var b = d.AsSpan(ib, cch * 2).ToArray();
            // The client swaps each byte's nibbles and XORs it with 0xA5; undone in reverse order.
            if (password) for (int i = 0; i < b.Length; i++) { var x = b[i] ^ 0xA5; b[i] = (byte)((x << 4) & 0xF0 | x >> 4); }
            return Encoding.Unicode.GetString(b);
        }
        var user = Field(40);
        var db = Field(68);
        // An empty database name falls back to master here, whereas SQL Server opens the login's
        // own default database.
        if (db.Length == 0) db = "master";
        _packetSize = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        bool ok, known;
        lock (st.Gate)
        {
            var login = st.Root["login"]!;
            // Only the one login in the state is known, and its name is compared case-sensitively,
            // unlike SQL Server under a case-insensitive server collation, where a login name
            // matches in any case.
            ok = user == (string?)login["name"] && Field(44, true) == (string?)login["password"];
            var match = st.Arr("databases").FirstOrDefault(x => string.Equals((string?)x!["name"], db, StringComparison.OrdinalIgnoreCase));
            known = match != null;
            if (known) db = (string)match!["name"]!;
        }
        if (!ok || !known)
        {
            _packetSize = 4096;
            Error(w, ok ? new SqlError(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.", 11)
                        : new SqlError(18456, $"Login failed for user '{user}'.", 14));
            Done(w, 0xFD, 2, 0);
            return;
        }
        _s.Login = user; _s.Database = db; _loggedIn = true;
        EnvChange(w, 1, Bv(db), Bv("master"));
        EnvChange(w, 7, [5, .. Collation], [0]);
        EnvChange(w, 4, Bv(_packetSize.ToString()), Bv("4096"));
        var prog = Bv("Microsoft SQL Server");
        var v = Str("version").Split('.').Select(int.Parse).ToArray();
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + prog.Length + 4));
        // The LOGINACK always reports TDS 7.4, whatever version the client's LOGIN7 asked for,
        // while SQL Server answers with the version it agrees to.
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); w.Write(prog);
        w.Write(new[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2] });
        Done(w, 0xFD, 0, 0);
    }

    /// <summary>B_VARCHAR: length in characters, then UTF-16.</summary>
    static byte[] Bv(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    static void EnvChange(BinaryWriter w, byte type, byte[] nv, byte[] old)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + nv.Length + old.Length)); w.Write(type); w.Write(nv); w.Write(old);
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        // Every DONE token carries the same current-command value, whatever statement ran, while
        // SQL Server reports the command of the statement that finished.
        w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(count);
    }

    void Error(BinaryWriter w, SqlError e)
    {
        var msg = Encoding.Unicode.GetBytes(e.Message);
        var srv = Bv(Str("name"));
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + srv.Length + 1 + 4));
        w.Write(e.Number); w.Write(e.State); w.Write(e.Severity);
        // The procedure name is always empty and the line number always 1, while SQL Server
        // reports the procedure and line where the error arose.
        w.Write((ushort)(msg.Length / 2)); w.Write(msg); w.Write(srv); w.Write((byte)0); w.Write(1);
    }

    /// <summary>Runs the statement and writes its result sets; rpc ends with DONEINPROC/RETURNSTATUS/DONEPROC.</summary>
    void Batch(BinaryWriter w, string sql, Dictionary<string, object?> p, bool rpc)
    {
        List<ResultSet> sets;
        try { sets = Engine.Execute(st, _s, sql, p); }
        catch (Exception e)
        {
            Error(w, e as SqlError ?? new SqlError(50000, e.Message));
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
            return;
        }
        for (int i = 0; i < sets.Count; i++)
        {
            WriteSet(w, sets[i]);
            Done(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(rpc || i < sets.Count - 1 ? 0x11 : 0x10), sets[i].Rows.Count);
        }
        // RETURNSTATUS is always 0 here, though a procedure on SQL Server can return other values.
        if (rpc) { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, 0, 0); }
        else if (sets.Count == 0) Done(w, 0xFD, 0, 0);
    }

    static void WriteSet(BinaryWriter w, ResultSet rs)
    {
        var n = rs.Columns.Count;
        // An nvarchar column with a value over 4000 characters goes out as nvarchar(max) (PLP).
        var max = rs.Columns.Select((c, i) => c.Type == SqlType.NVarChar && rs.Rows.Any(r => Plain(r[i]) is string s && s.Length > 4000)).ToArray();
        w.Write((byte)0x81); w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            var c = rs.Columns[i];
            w.Write(0); w.Write((ushort)1); // user type, flags: nullable
            switch (c.Type)
            {
                case SqlType.NVarChar: w.Write((byte)0xE7); w.Write((ushort)(max[i] ? 0xFFFF : 8000)); w.Write(Collation); break;
                case SqlType.Int: w.Write(new byte[] { 0x26, 4 }); break;
                case SqlType.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                case SqlType.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                case SqlType.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                default: w.Write(new byte[] { 0x6F, 8 }); break;
            }
            w.Write(Bv(c.Name));
        }
        foreach (var row in rs.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                var v = Plain(row[i]);
                switch (rs.Columns[i].Type)
                {
                    case SqlType.NVarChar:
                        var b = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!);
                        if (max[i]) { w.Write(b == null ? ulong.MaxValue : (ulong)b.Length); if (b != null) { if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0); } }
                        else if (b == null) w.Write(ushort.MaxValue);
                        else { w.Write((ushort)b.Length); w.Write(b); }
                        break;
                    case var _ when v == null: w.Write((byte)0); break;
                    case SqlType.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                    case SqlType.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                    case SqlType.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
                    case SqlType.Bit: w.Write((byte)1); w.Write(Convert.ToBoolean(v)); break;
                    default:
                        // DATETIME: days since 1900-01-01, then 1/300 seconds since midnight.
                        var t = Convert.ToDateTime(v);
                        w.Write((byte)8); w.Write((t.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)(t.TimeOfDay.Ticks * 3 / 100_000));
                        break;
                }
            }
        }
    }

    /// <summary>A JSON value from the state turned into its CLR value.</summary>
    static object? Plain(object? v) => v is not JsonValue j ? v : j.GetValueKind() switch
    {
        JsonValueKind.String => j.ToString(), JsonValueKind.True => true, JsonValueKind.False => false,
        JsonValueKind.Number => ServerState.Num(j), _ => null
    };

    /// <summary>RPC: sp_executesql (proc id 10 or by name) with @stmt, @params and the values.</summary>
    void Rpc(byte[] d, BinaryWriter w)
    {
        int pos = Skip(d);
        int nameLen = BitConverter.ToUInt16(d, pos); pos += 2;
        string proc;
        // Of the procedure ids a client may send in place of a name, only 10 is known; any other
        // becomes '#' plus the id and is then run as EXEC of that text, whereas SQL Server runs
        // each of its well-known procedures.
        if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(d, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(d, pos); pos += 2; }
        else { proc = Encoding.Unicode.GetString(d, pos, nameLen * 2); pos += nameLen * 2; }
        pos += 2; // option flags
        var values = new List<(string Name, object? Value)>();
        while (pos < d.Length && d[pos] != 0x80 && d[pos] != 0xFF && d[pos] != 0xFE)
        {
            var name = Encoding.Unicode.GetString(d, pos + 1, d[pos] * 2); pos += 1 + d[pos] * 2;
            pos++; // status flags
            values.Add((name.TrimStart('@'), Value(d, ref pos)));
        }
        var p = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (n, v) in values) p[n] = v;
            Batch(w, "EXEC " + proc, p, true);
            return;
        }
        // @stmt and @params come first (possibly unnamed); the rest are the statement's parameters.
        foreach (var (n, v) in values.Skip(2)) p[n] = v;
        Batch(w, values.Count > 0 ? values[0].Value as string ?? "" : "", p, true);
    }

    /// <summary>Reads a parameter's TYPE_INFO and value.</summary>
    static object? Value(byte[] d, ref int pos)
    {
        var type = d[pos++];
        switch (type)
        {
            case 0x26 or 0x6D or 0x68 or 0x6F: // INTN, FLTN, BITN, DATETIMN: max length, then length + bytes
            {
                pos++;
                int len = d[pos++], at = pos; pos += len;
                if (len == 0) return null;
                return type switch
                {
                    0x26 => len switch { 1 => (object)d[at], 2 => BitConverter.ToInt16(d, at), 4 => BitConverter.ToInt32(d, at), _ => BitConverter.ToInt64(d, at) },
                    0x6D => len == 4 ? BitConverter.ToSingle(d, at) : BitConverter.ToDouble(d, at),
                    0x68 => d[at] != 0,
                    _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, at)).AddTicks(BitConverter.ToUInt32(d, at + 4) * 100_000L / 3)
                };
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // (n)varchar, (n)char, varbinary, binary
            {
                int maxLen = BitConverter.ToUInt16(d, pos); pos += 2;
                if (type is not (0xA5 or 0xAD)) pos += 5; // collation
                byte[]? b;
                if (maxLen == 0xFFFF) // PLP: total length, then chunks until a zero-length one
                {
                    var total = BitConverter.ToUInt64(d, pos); pos += 8;
                    if (total == ulong.MaxValue) b = null;
                    else
                    {
                        var ms = new MemoryStream();
                        for (int n; (n = BitConverter.ToInt32(d, pos)) > 0; pos += n) { pos += 4; ms.Write(d, pos, n); }
                        pos += 4; b = ms.ToArray();
                    }
                }
                else
                {
                    int len = BitConverter.ToUInt16(d, pos); pos += 2;
                    b = len == 0xFFFF ? null : d.AsSpan(pos, len).ToArray();
                    if (b != null) pos += len;
                }
                if (b == null || type is 0xA5 or 0xAD) return b;
                return type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0x63 or 0x23: // ntext, text (a long @stmt): max length, collation, then LONGLEN + bytes
            {
                pos += 9;
                int len = BitConverter.ToInt32(d, pos); pos += 4;
                if (len < 0) return null;
                pos += len;
                return type == 0x63 ? Encoding.Unicode.GetString(d, pos - len, len) : Encoding.Latin1.GetString(d, pos - len, len);
            }
            // Parameters of types not listed here are refused with error 8000, though SQL Server
            // accepts them.
            default: throw new SqlError(8000, $"Stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }
}
