// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
// It answers what src/Xe.cs sends (folders, event sessions, sp_configure, SQL traces, the batches of
// scripts/xe_import_to_table.sql and the call of its procedure) from and into the state.
// Server paths: X:\a\b is <root>/X/a/b and \\srv\share\a is <root>/UNC/srv/share/a, where <root> is the
// state's "folderRoot" (relative to the state file; a temp folder when absent). The LOG folder of
// "errorLogFileName" is made when the root is first used. Relative event file names lie in the LOG folder.
// Event files: .xel is SQL Server's binary format, so the stand-in reads its own plain one: one event a line,
// a JSON object with dbo.vXE_Trace's columns, e.g. {"event_time_utc":"2025-05-01T10:00:00Z",
// "event_name":"rpc_completed","cpu_time_ms":1500,"statement":"EXEC dbo.p"}. An event is known by its
// file name and line number (its offset), so none is imported twice.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using P = System.Collections.Generic.IReadOnlyDictionary<string, object?>;

namespace SqlServerStandIn;

/// <summary>The statements src/Xe.cs sends.</summary>
public static class XeStatements
{
    delegate List<ResultSet> Run(ServerState st, Session s, P p);

    // Xe.cs's fixed statements, matched after whitespace normalisation.
    static readonly Dictionary<string, Run> Fixed = new Dictionary<string, Run>
    {
        [@"DECLARE @p nvarchar(260) = @configured;
IF @p = N'' SET @p = LEFT(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)),
                          LEN(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260))) - CHARINDEX(N'\', REVERSE(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)))));
SELECT @p AS path, f.file_exists, f.file_is_a_directory, f.parent_directory_exists
FROM sys.dm_os_file_exists(@p) AS f;"] = Folder,
        ["EXEC master.sys.xp_create_subdir @p;"] = CreateSubdir,
        [@"SELECT s.name,
       CAST(s.startup_state AS int) AS startup_state,
       CASE WHEN x.name IS NULL THEN 0 ELSE 1 END AS running,
       (SELECT STRING_AGG(CAST(e.package + N'.' + e.name AS nvarchar(max)), N', ') FROM sys.server_event_session_events AS e
         WHERE e.event_session_id = s.event_session_id) AS events,
       (SELECT TOP (1) CAST(f.value AS nvarchar(4000))
          FROM sys.server_event_session_fields AS f
         WHERE f.event_session_id = s.event_session_id AND f.name = N'filename') AS file_name,
       (SELECT STRING_AGG(CAST(t.package + N'.' + t.name AS nvarchar(max)), N', ') FROM sys.server_event_session_targets AS t
         WHERE t.event_session_id = s.event_session_id) AS targets
FROM sys.server_event_sessions AS s
LEFT JOIN sys.dm_xe_sessions AS x ON x.name = s.name
ORDER BY s.name;"] = ListSessions,
        ["SELECT 1 AS ok FROM sys.server_event_sessions WHERE name = @name"] = (st, _, p) =>
            One(Ses(st, Str(p, "name")) == null ? new ResultSet("ok:i") : new ResultSet("ok:i").Add(1)),
        [@"SELECT CAST(value AS int) AS configured, CAST(value_in_use AS int) AS running
FROM sys.configurations WHERE name = N'blocked process threshold (s)'"] = (st, _, _) =>
            One(Rows(new ResultSet("value:i", "value_in_use:i"), Configs(st).Where(c => Eq(c!["name"], "blocked process threshold (s)")), "configured", "running")),
        ["SELECT id, status, path, max_size, start_time, last_event_time, event_count, is_rowset\nFROM sys.traces WHERE is_default = 0 ORDER BY id"] = (st, _, _) =>
            One(Rows(new ResultSet("id:i", "status:i", "path:s", "max_size:l", "start_time:d", "last_event_time:d", "event_count:l", "is_rowset:b"),
                Traces(st).Where(t => V(t!["is_default"]) is not true).OrderBy(t => D(t!["id"])))),
        ["SELECT status, is_default FROM sys.traces WHERE id = @tid"] = (st, _, p) =>
            One(Rows(new ResultSet("status:i", "is_default:b"), Traces(st).Where(t => D(t!["id"]) == Num("@tid", p)))),
        [@"SELECT DB_ID(@db) AS db_id,
       OBJECT_ID(QUOTENAME(@db) + N'.dbo.usp_XE_ImportFile') AS proc_id,
       OBJECT_ID(QUOTENAME(@db) + N'.dbo.vXE_Trace') AS view_id"] = (st, _, p) =>
        {
            var db = Db(st, Str(p, "db"));
            return One(new ResultSet("db_id:i", "proc_id:i", "view_id:i").Add(V(db?["id"]), Obj(db, "dbo.usp_XE_ImportFile"), Obj(db, "dbo.vXE_Trace")));
        },
        [@"DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.dbo.usp_XE_ImportFile';
EXEC @proc @SessionName = @name, @FilePattern = @pattern, @KeepRawXml = 1;"] = Import,
        [@"DECLARE @s nvarchar(max) = N'
SELECT TOP (200) event_time_local, event_name, database_name, client_app_name, username,
       duration_ms, cpu_time_ms, logical_reads, physical_reads, writes, row_count, result,
       LEFT(COALESCE(statement, batch_text, sql_text), 4000) AS sql_text
FROM ' + QUOTENAME(@db) + N'.dbo.vXE_Trace
WHERE session_name = @name
ORDER BY event_time_utc DESC;';
EXEC sys.sp_executesql @s, N'@name sysname', @name = @name;"] = SessionData,
    }.ToDictionary(kv => Engine.Norm(kv.Key), kv => kv.Value);

    const string Name = @"(\[(?:[^\]]|\]\])+\]|\w+)";

    /// <summary>The result sets, or null when the statement is not an XE one.</summary>
    public static List<ResultSet>? Handle(ServerState st, Session s, string sql, P p)
    {
        var n = Engine.Norm(sql);
        lock (st.Gate)
        {
            if (Fixed.TryGetValue(n, out var run)) return run(st, s, p);
            Match m;
            // SetState's and Drop's dynamic SQL: the statement that EXEC (@s) runs.
            if ((m = R(n, @"^DECLARE @s nvarchar\(max\) = N'(.*)' \+ QUOTENAME\(@name\) \+ N'(.*)'; EXEC \(@s\);$")).Success)
                return Handle(st, s, m.Groups[1].Value + Quote(Str(p, "name")) + m.Groups[2].Value, p);
            if ((m = R(n, $@"^CREATE EVENT SESSION {Name} ON SERVER (.*)$")).Success) return Create(st, Unq(m.Groups[1].Value), m.Groups[2].Value);
            if ((m = R(n, $@"^ALTER EVENT SESSION {Name} ON SERVER STATE = (START|STOP);?$")).Success)
                return Alter(st, Unq(m.Groups[1].Value), m.Groups[2].Value.Equals("START", StringComparison.OrdinalIgnoreCase));
            if ((m = R(n, $@"^DROP EVENT SESSION {Name} ON SERVER;?$")).Success)
                return Sessions(st).Remove(Ses(st, Unq(m.Groups[1].Value)) ?? throw NoSession("drop", Unq(m.Groups[1].Value))) ? new() : null;
            if ((m = R(n, @"^EXEC sys\.sp_trace_setstatus @traceid = (@\w+|\d+), @status = (@\w+|\d+);?$")).Success)
            {
                // An unknown id only gives return code 9 on SQL Server, no error.
                var (t, status) = (Traces(st).FirstOrDefault(t => D(t!["id"]) == Num(m.Groups[1].Value, p)), (long)Num(m.Groups[2].Value, p));
                if (status == 2) Traces(st).Remove(t);
                else if (t != null) t["status"] = status;
                return new();
            }
            // The import script's batches, by kind (leading comments aside).
            if ((m = R(Engine.Norm(Regex.Replace(sql, @"^(\s*(--[^\n]*|/\*[\s\S]*?\*/))+", "")),
                    @"^(?:IF OBJECT_ID\(N?'([^']+)'(?:, ?N?'\w+')?\) IS NULL )?CREATE (TABLE|OR ALTER PROC(?:EDURE)?|OR ALTER VIEW) ([\w.\[\]]+)")).Success)
                return CreateObject(st, s, m.Groups[1].Success ? m.Groups[1].Value : null, m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value);
            return Configure(st, n, p);
        }
    }

    /// <summary>The real folder or file a Windows path of the server maps to; null for a relative path.</summary>
    public static string? MapPath(ServerState st, string win) => Map(Root(st), win);

    static string? Map(string root, string win)
    {
        var top = Regex.IsMatch(win, @"^[A-Za-z]:(\\|$)") ? win[..1].ToUpperInvariant() : win.StartsWith(@"\\") ? "UNC" : null;
        return top == null ? null : Path.Combine([root, top, .. win[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
    }

    static readonly ConditionalWeakTable<ServerState, string> Roots = new();

    static string Root(ServerState st) => Roots.GetValue(st, s =>
    {
        var r = s.Root["folderRoot"] is { } f ? Path.Combine(s.BaseDir, (string)f!) : Path.Combine(Path.GetTempPath(), "SqlServerStandIn");
        // The instance's LOG folder exists from its start, as on a real server.
        Directory.CreateDirectory(Map(r, LogDir(s)) ?? r);
        return r;
    });

    /// <summary>The folder of the error log, cut as the T-SQL does: LEFT(x, LEN(x) - CHARINDEX('\', REVERSE(x))).</summary>
    static string LogDir(ServerState st)
    {
        var log = (string?)st.Root["errorLogFileName"] ?? "";
        var i = log.LastIndexOf('\\');
        return log[..Math.Max(0, log.TrimEnd(' ').Length - (i < 0 ? 0 : log.Length - i))];
    }

    /// <summary>A relative event file name lies in the LOG folder.</summary>
    static string Full(ServerState st, string file) => file.Contains('\\') ? file : LogDir(st) + "\\" + file;

    static List<ResultSet> Folder(ServerState st, Session s, P p)
    {
        var path = Str(p, "configured");
        if (path.TrimEnd(' ') == "") path = LogDir(st);
        var d = MapPath(st, path) ?? "";
        return One(new ResultSet("path:s", "file_exists:b", "file_is_a_directory:b", "parent_directory_exists:b")
            .Add(path, File.Exists(d), Directory.Exists(d), d != "" && Directory.Exists(Path.GetDirectoryName(d))));
    }

    static List<ResultSet> CreateSubdir(ServerState st, Session s, P p)
    {
        Directory.CreateDirectory(MapPath(st, Str(p, "p")) ?? throw new SqlError(22048, "xp_create_subdir() returned error 161, 'The specified path is invalid.'"));
        return new();
    }

    static List<ResultSet> ListSessions(ServerState st, Session s, P p)
    {
        var rs = new ResultSet("name:s", "startup_state:i", "running:i", "events:s", "file_name:s", "targets:s");
        foreach (var x in Sessions(st).OrderBy(x => x!["name"]!.ToString(), StringComparer.OrdinalIgnoreCase))
            rs.Add(V(x!["name"]), V(x["startupState"]), V(x["running"]) is true ? 1 : 0, Join(x["events"]), V(x["fileName"]), Join(x["targets"]));
        return One(rs);
    }

    static string? Join(JsonNode? a) => a is JsonArray { Count: > 0 } j ? string.Join(", ", j) : null;

    static List<ResultSet> Create(ServerState st, string name, string body)
    {
        if (Ses(st, name) != null) throw new SqlError(25631, $"The event session, \"{name}\", already exists.  Choose a unique name for the event session.");
        JsonArray Names(string kind) =>
            new(Regex.Matches(body, $@"\bADD {kind} (?:\[[^\]]*\]\.)?(\w+\.\w+)", RegexOptions.IgnoreCase).Select(m => (JsonNode?)m.Groups[1].Value).ToArray());
        var file = R(body, @"\bfilename = N?'((?:[^']|'')*)'");
        Sessions(st).Add(new JsonObject
        {
            ["name"] = name, ["startupState"] = R(body, @"\bSTARTUP_STATE = ON\b").Success ? 1L : 0L, ["running"] = false,
            ["events"] = Names("EVENT"), ["targets"] = Names("TARGET"),
            ["fileName"] = file.Success ? file.Groups[1].Value.Replace("''", "'") : null,
        });
        return new();
    }

    static List<ResultSet> Alter(ServerState st, string name, bool start)
    {
        var x = Ses(st, name) ?? throw NoSession("alter", name);
        if (V(x["running"]) is true == start)
            throw start ? new SqlError(25705, "The event session has already been started.") : new SqlError(25704, "The event session has already been stopped.");
        // The event_file target opens its file on start, so its folder must exist.
        if (start && x["fileName"] is { } f && Full(st, f.ToString()) is var w && !Directory.Exists(MapPath(st, w[..w.LastIndexOf('\\')]) ?? ""))
            throw new SqlError(25602, "The target, \"5B2DA06D-898A-43C8-9309-39BBBE93EBBD.package0.event_file\", encountered a configuration error during initialization.  Object cannot be added to the event session. (null)", 17);
        x["running"] = start;
        return new();
    }

    static SqlError NoSession(string verb, string name) =>
        new(15151, $"Cannot {verb} the event session '{name}', because it does not exist or you do not have permission.");

    /// <summary>sp_configure and RECONFIGURE statements (SetBlockedProcessThreshold's batch); null for anything else.</summary>
    static List<ResultSet>? Configure(ServerState st, string n, P p)
    {
        var ms = n.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => R(x, @"^(?:EXEC (?:sys\.)?sp_configure N?'([^']+)', (@\w+|-?\d+)|RECONFIGURE(?: WITH OVERRIDE)?)$")).ToList();
        if (ms.Count == 0 || !ms.All(m => m.Success)) return null;
        foreach (var m in ms)
        {
            if (!m.Groups[1].Success) { foreach (var c in Configs(st)) c!["value_in_use"] = c["value"]?.DeepClone(); continue; }
            var name = m.Groups[1].Value;
            var o = Configs(st).FirstOrDefault(c => Eq(c!["name"], name));
            // Every option of the state but 'show advanced options' is an advanced one, hidden until that one is in use.
            var hidden = !Eq(name, "show advanced options") && D(Configs(st).FirstOrDefault(c => Eq(c!["name"], "show advanced options"))?["value_in_use"]) == 0;
            if (o == null || hidden) throw new SqlError(15123, $"The configuration option '{name}' does not exist, or it may be an advanced option.");
            o["value"] = (long)Num(m.Groups[2].Value, p);
        }
        return new();
    }

    static List<ResultSet> CreateObject(ServerState st, Session s, string? guard, string kind, string name)
    {
        var objs = Arr(Db(st, s.Database)!, "objects");
        if (guard != null && objs.Any(o => Eq(o!["name"], ObjName(guard)))) return new();
        var o = objs.FirstOrDefault(o => Eq(o!["name"], ObjName(name)));
        if (o != null && kind == "TABLE") throw new SqlError(2714, $"There is already an object named '{ObjName(name)[4..]}' in the database.");
        if (o == null) objs.Add(o = new JsonObject { ["name"] = ObjName(name), ["id"] = (long)Random.Shared.Next(1000000, int.MaxValue) });
        o["type"] = kind == "TABLE" ? "U" : kind.EndsWith("VIEW") ? "V" : "P";
        return new();
    }

    static string ObjName(string name) => name.Replace("[", "").Replace("]", "") is var n && n.Contains('.') ? n : "dbo." + n;

    static object? Obj(JsonObject? db, string name) => V((db?["objects"] as JsonArray)?.FirstOrDefault(o => Eq(o!["name"], name))?["id"]);

    /// <summary>usp_XE_ImportFile: the files matching @FilePattern; events not imported before go into the database.</summary>
    static List<ResultSet> Import(ServerState st, Session s, P p)
    {
        var db = Db(st, Str(p, "db"));
        if (Obj(db, "dbo.usp_XE_ImportFile") == null) throw new SqlError(2812, $"Could not find stored procedure '{Quote(Str(p, "db"))}.dbo.usp_XE_ImportFile'.");
        var (name, pattern) = (Str(p, "name"), Full(st, Str(p, "pattern")));
        var (i, events) = (pattern.LastIndexOf('\\'), Arr(db!, "xeEvents"));
        var dir = MapPath(st, pattern[..i]) ?? "";
        var seen = events.Select(e => $"{e!["session_name"]}|{e["file_name"]}|{e["file_offset"]}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        int files = 0, added = 0;
        foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir, pattern[(i + 1)..]).Order().ToArray() : [])
        {
            var (file, lines) = (pattern[..i] + "\\" + Path.GetFileName(f), File.ReadAllLines(f));
            if (lines.Any(l => l.Trim() != "")) files++;
            for (long k = 0; k < lines.Length; k++)
                if (lines[k].Trim() != "" && seen.Add($"{name}|{file}|{k}"))
                {
                    var e = JsonNode.Parse(lines[k])!.AsObject();
                    (e["session_name"], e["file_name"], e["file_offset"]) = (name, file, k);
                    events.Add(e);
                    added++;
                }
        }
        return One(new ResultSet("session_name:s", "files_read:i", "events_imported:i").Add(name, files, added));
    }

    /// <summary>The session's imported events from vXE_Trace, newest first, at most 200.</summary>
    static List<ResultSet> SessionData(ServerState st, Session s, P p)
    {
        var db = Db(st, Str(p, "db"));
        if (Obj(db, "dbo.vXE_Trace") == null) throw new SqlError(208, $"Invalid object name '{Quote(Str(p, "db"))}.dbo.vXE_Trace'.");
        static DateTime Utc(JsonNode e) => DateTime.Parse(e["event_time_utc"]!.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var rs = new ResultSet("event_time_local:d", "event_name:s", "database_name:s", "client_app_name:s", "username:s", "duration_ms:l",
            "cpu_time_ms:l", "logical_reads:l", "physical_reads:l", "writes:l", "row_count:l", "result:s", "sql_text:s");
        foreach (var e in Arr(db!, "xeEvents").Where(e => Eq(e!["session_name"], Str(p, "name"))).OrderByDescending(e => Utc(e!)).Take(200))
        {
            var row = rs.Columns.Select(c => V(e![c.Name])).ToArray();
            row[0] = Utc(e!).ToLocalTime();
            var text = (V(e!["statement"]) ?? V(e["batch_text"]) ?? V(e["sql_text"]))?.ToString();
            row[^1] = text?[..Math.Min(text.Length, 4000)];
            rs.Rows.Add(row);
        }
        return One(rs);
    }

    // ---- helpers ----

    static List<ResultSet> One(ResultSet rs) => new() { rs };
    static Match R(string s, string re) => Regex.Match(s, re, RegexOptions.IgnoreCase);
    static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
    static string Unq(string name) => name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;
    static bool Eq(JsonNode? a, string b) => string.Equals(a?.ToString(), b, StringComparison.OrdinalIgnoreCase);
    static string Str(P p, string key) => Convert.ToString(p.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>A literal number, or the value of the parameter it names (@x).</summary>
    static double Num(string token, P p) =>
        token.StartsWith('@') ? Convert.ToDouble(p.GetValueOrDefault(token[1..])) : double.Parse(token, CultureInfo.InvariantCulture);

    static double D(JsonNode? n) => ServerState.Num(n) ?? 0;

    /// <summary>A state value as a plain value (string, double, bool or null), read while the Gate is held.</summary>
    static object? V(JsonNode? n) => n?.GetValueKind() switch
    {
        JsonValueKind.String => n.ToString(), JsonValueKind.Number => D(n), JsonValueKind.True => true, JsonValueKind.False => false, _ => null,
    };

    /// <summary>Adds the items' values of the set's columns; names renames columns read under other keys.</summary>
    static ResultSet Rows(ResultSet rs, IEnumerable<JsonNode?> items, params string[] names)
    {
        foreach (var o in items) rs.Rows.Add(rs.Columns.Select(c => V(o![c.Name])).ToArray());
        for (int i = 0; i < names.Length; i++) rs.Columns[i] = rs.Columns[i] with { Name = names[i] };
        return rs;
    }

    static JsonArray Arr(JsonObject o, string key) => o[key] as JsonArray ?? (JsonArray)(o[key] = new JsonArray());
    static JsonArray Sessions(ServerState st) => Arr(st.Root, "eventSessions");
    static JsonArray Traces(ServerState st) => Arr(st.Root, "traces");
    static JsonArray Configs(ServerState st) => Arr(st.Root, "configurations");
    static JsonObject? Ses(ServerState st, string name) => Sessions(st).FirstOrDefault(x => Eq(x!["name"], name))?.AsObject();
    static JsonObject? Db(ServerState st, string name) => Arr(st.Root, "databases").FirstOrDefault(d => Eq(d!["name"], name))?.AsObject();
}
