/*
 * Manages Extended Events sessions and server-side SQL traces on the connected SQL Server through
 * Sql.Query, and imports session files into a configured database. The session folder is either
 * Cfg.FilePath or, when that is empty, the error log directory, which XeFolder works out on the
 * server; folder creation, template creation and GetTemplates all resolve it through XeFolder.
 * Session names from callers are checked by AssertSession and then reach dynamic SQL only through
 * QUOTENAME. ImportSession and SessionData need ImportObjectsInstalled to confirm
 * usp_XE_ImportFile and vXE_Trace in Cfg.ImportDatabase. StopAll lists sessions and traces and
 * stops them one by one, recording a result for each item instead of failing on the first error.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SqlPerfMonitor.Core;

/// <summary>
/// Session (XE) monitoring. Sessions are managed on the SQL Server (ALTER EVENT SESSION).
/// </summary>
public static class Xe
{
    /// <summary>
    /// Evaluated on every access rather than cached, so each method sees whatever AppConfig.Current
    /// holds at call time, including a folder just saved by SetXeFolder.
    /// </summary>
    private static XeSettings Cfg => AppConfig.Current.Xe;

    /// <summary>
    /// Name is both the lookup key for CreateFromTemplate and the session name in the generated
    /// CREATE statement. Report and Description are passed through to GetTemplates unchanged. Sql
    /// turns a folder path into the full CREATE EVENT SESSION text.
    /// </summary>
    private sealed record Template(string Name, string Report, string Description, Func<string, string> Sql);

    /// <summary>
    /// Every template writes to an event_file target in the given folder, keeping at most 5
    /// rollover files, and uses STARTUP_STATE = ON. The numeric filters follow the descriptions:
    /// cpu_time is in microseconds, so 1000000 is 1 s, and granted_memory_kb &gt; 102400 means
    /// 102400 / 1024 = 100 MB.
    /// </summary>
    private static readonly Template[] Templates =
    {
        new("MemoryPressure", "memory",
            "Out-of-memory errors (701, 802, 8645, 8651), sort / hash spills and large memory grants (> 100 MB).",
            dir => @"
CREATE EVENT SESSION [MemoryPressure] ON SERVER
ADD EVENT sqlserver.error_reported
(
    ACTION (sqlserver.client_app_name, sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
    WHERE ([error_number] = 701 OR [error_number] = 802 OR [error_number] = 8645 OR [error_number] = 8651)
),
ADD EVENT sqlserver.sort_warning
(
    ACTION (sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
),
ADD EVENT sqlserver.hash_warning
(
    ACTION (sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
),
ADD EVENT sqlserver.query_memory_grant_usage
(
    ACTION (sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
    WHERE ([granted_memory_kb] > 102400)
)
ADD TARGET package0.event_file
(
    SET filename = N'" + XeFile(dir, "MemoryPressure") + @"', max_file_size = 50, max_rollover_files = 5
)
WITH (STARTUP_STATE = ON);"),

        new("HighCpuQueries", "cpu",
            "Statements, RPCs and batches with more than 1 s CPU time, plus recompiles (chatty – time-limited use).",
            dir => @"
CREATE EVENT SESSION [HighCpuQueries] ON SERVER
ADD EVENT sqlserver.rpc_completed
(
    ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,
            sqlserver.session_id, sqlserver.sql_text, sqlserver.username)
    WHERE ([cpu_time] > 1000000)
),
ADD EVENT sqlserver.sql_batch_completed
(
    ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,
            sqlserver.session_id, sqlserver.sql_text, sqlserver.username)
    WHERE ([cpu_time] > 1000000)
),
ADD EVENT sqlserver.sql_statement_recompile
(
    ACTION (sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
)
ADD TARGET package0.event_file
(
    SET filename = N'" + XeFile(dir, "HighCpuQueries") + @"', max_file_size = 100, max_rollover_files = 5
)
WITH (STARTUP_STATE = ON);"),

        new("BlockedProcess", "cpu",
            "Blocked process reports. Requires \"blocked process threshold (s)\" > 0 (recommended 15).",
            dir => @"
CREATE EVENT SESSION [BlockedProcess] ON SERVER
ADD EVENT sqlserver.blocked_process_report
ADD TARGET package0.event_file
(
    SET filename = N'" + XeFile(dir, "BlockedProcess") + @"', max_file_size = 50, max_rollover_files = 5
)
WITH (STARTUP_STATE = ON);"),

        new("SlowIO", "disk",
            "Single file reads / writes slower than 100 ms, IO requests > 15 s (error 833) and file growths.",
            dir => @"
CREATE EVENT SESSION [SlowIO] ON SERVER
ADD EVENT sqlserver.file_read_completed
(
    ACTION (sqlserver.database_name, sqlserver.session_id)
    WHERE ([duration] > 100)
),
ADD EVENT sqlserver.file_write_completed
(
    ACTION (sqlserver.database_name, sqlserver.session_id)
    WHERE ([duration] > 100)
),
ADD EVENT sqlserver.error_reported
(
    ACTION (sqlserver.database_name)
    WHERE ([error_number] = 833)
),
ADD EVENT sqlserver.database_file_size_change
(
    ACTION (sqlserver.database_name, sqlserver.session_id, sqlserver.sql_text)
)
ADD TARGET package0.event_file
(
    SET filename = N'" + XeFile(dir, "SlowIO") + @"', max_file_size = 50, max_rollover_files = 5
)
WITH (STARTUP_STATE = ON);"),
    };

    /// <summary>
    /// Matched case-insensitively by IsSystemSession. ListSessions flags these sessions, and
    /// StopAll reports them as skipped instead of stopping them.
    /// </summary>
    private static readonly string[] SystemSessions =
    {
        "system_health", "AlwaysOn_health", "telemetry_xevents", "sp_server_diagnostics session",
        "hkenginexesession", "QuickSessionStandard", "QuickSessionTSQL",
    };

    /// <summary>
    /// Builds the parameter dictionary that Sql.Query takes. A repeated key makes ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, object?> P(params (string Key, object? Value)[] p) =>
        p.ToDictionary(x => x.Key, x => x.Value);

    /// <summary>
    /// Trailing backslashes are trimmed, so "E:\XE\" and "E:\XE" both give "E:\XE\SlowIO.xel".
    /// Single quotes are doubled because the result is pasted inside an N'...' literal in the
    /// template SQL.
    /// </summary>
    private static string XeFile(string dir, string name) =>
        (dir.TrimEnd('\\') + "\\" + name + ".xel").Replace("'", "''");

    /// <summary>XE folder info (server-side path, effective folder, existence).</summary>
    public static async Task<JsonObject> XeFolder()
    {
        // A null or blank setting becomes "", which the query below treats as "use the error log
        // folder".
        var configured = (Cfg.FilePath ?? "").Trim();
        // For an empty @p, the query takes the directory part of ErrorLogFileName. REVERSE plus
        // CHARINDEX finds the last backslash from the end, and LEFT keeps everything before it.
        // For example, "D:\Log\ERRORLOG" has 15 characters, and the backslash is the 9th from the
        // end, so LEFT(…, 6) gives "D:\Log". dm_os_file_exists returns a single row, hence [0].
        var row = (await Sql.Query(@"
DECLARE @p nvarchar(260) = @configured;
IF @p = N'' SET @p = LEFT(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)),
                          LEN(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260))) - CHARINDEX(N'\', REVERSE(CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)))));
SELECT @p AS path, f.file_exists, f.file_is_a_directory, f.parent_directory_exists
FROM sys.dm_os_file_exists(@p) AS f;",
            P(("configured", configured))))[0];
        // "exists" comes from file_is_a_directory, not file_exists, so a plain file sitting at the
        // path counts as a missing folder.
        return new JsonObject
        {
            ["configured"] = configured, ["path"] = row.Str("path"),
            ["usesLogFolder"] = configured.Length == 0,
            ["exists"] = Truthy(row["file_is_a_directory"]),
            ["parentExists"] = Truthy(row["parent_directory_exists"]),
        };
    }

    private static bool Truthy(object? v) => v is bool b ? b : Convert.ToDouble(v) != 0;

    /// <summary>Creates the effective session folder on the SQL Server (xp_create_subdir, via sysadmin login).</summary>
    public static async Task<JsonObject> CreateXeFolder()
    {
        // Returns at once if the directory is already there. Otherwise it creates the directory
        // and queries again, so the result shows the server's actual state afterwards.
        var info = await XeFolder();
        if (info["exists"]!.GetValue<bool>()) return info;
        await Sql.Query("EXEC master.sys.xp_create_subdir @p;",
            P(("p", info["path"]!.GetValue<string>())));
        return await XeFolder();
    }

    /// <summary>Saves the session folder (absolute path, UNC allowed). Empty = SQL Server LOG folder.</summary>
    public static async Task<JsonObject> SetXeFolder(string? p)
    {
        var path = (p ?? "").Trim();
        // Only drive paths such as "E:\…" or UNC paths starting with "\\" pass. An empty path
        // skips this check and falls back to the log folder.
        if (path.Length > 0 && !Regex.IsMatch(path, @"^([a-zA-Z]:\\|\\\\)"))
            throw new InvalidOperationException(
                "Use an absolute path on the SQL Server (e.g. E:\\XE or \\\\server\\share\\XE), or leave it empty for the SQL Server LOG folder");
        // Both single and double quotes are refused anywhere in the path.
        if (Regex.IsMatch(path, "['\"]")) throw new InvalidOperationException("The path must not contain quotes");
        // The setting is saved before the folder is checked, so a path that does not exist yet is
        // still stored. The returned XeFolder result tells the caller whether it exists.
        Cfg.FilePath = path;
        AppConfig.Save();
        return await XeFolder();
    }

    /// <summary>Chip templates with the current folder in the XE file path.</summary>
    public static async Task<JsonArray> GetTemplates()
    {
        // This fallback text or raw setting is what the templates show when XeFolder throws. The
        // empty catch keeps it so the template list still builds without a reachable server.
        var dir = string.IsNullOrWhiteSpace(Cfg.FilePath) ? @"<SQL Server LOG folder>" : Cfg.FilePath.Trim();
        try { dir = (await XeFolder())["path"]!.GetValue<string>(); } catch { }
        var arr = new JsonArray();
        foreach (var t in Templates)
            arr.Add(new JsonObject
            {
                ["name"] = t.Name, ["report"] = t.Report, ["description"] = t.Description,
                ["sql"] = t.Sql(dir).Trim(),
            });
        return arr;
    }

    public static bool IsSystemSession(string name) =>
        SystemSessions.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lists Extended Events sessions with state, targets and event counts.</summary>
    public static async Task<List<Row>> ListSessions()
    {
        // running is 1 only when a started session of the same name appears in sys.dm_xe_sessions.
        // events and targets are comma-joined package.name lists. file_name is the first
        // 'filename' field and is NULL when no such field is set, which ImportSession relies on.
        var rows = await Sql.Query(@"
SELECT s.name,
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
ORDER BY s.name;");
        // Adds the computed "system" flag to each row for callers.
        foreach (var r in rows) r["system"] = IsSystemSession(r.Str("name")!);
        return rows;
    }

    /// <summary>
    /// Precondition for SetState, Drop and ImportSession: it turns an unknown name into a readable
    /// error before any ALTER, DROP or import runs.
    /// </summary>
    private static async Task AssertSession(string name)
    {
        var rows = await Sql.Query("SELECT 1 AS ok FROM sys.server_event_sessions WHERE name = @name",
            P(("name", name)));
        if (rows.Count == 0) throw new InvalidOperationException($"Event session \"{name}\" does not exist");
    }

    /// <summary>Creates and starts a session from a chip template (STARTUP_STATE = ON).</summary>
    public static async Task CreateFromTemplate(string name)
    {
        // The match is exact and case-sensitive against the template names.
        var t = Templates.FirstOrDefault(x => x.Name == name)
                ?? throw new InvalidOperationException($"Unknown template \"{name}\"");
        var info = await XeFolder();
        // The folder must already exist as a directory on the server. Otherwise the session is
        // refused before anything is created.
        if (!info["exists"]!.GetValue<bool>())
            throw new InvalidOperationException(
                $"The folder \"{info["path"]}\" does not exist on the SQL Server. " +
                @"Create it with the ""Create folder"" button on the Traces page, choose another folder, or leave the folder empty to use the SQL Server LOG folder.");
        // Creation and start are separate calls. STARTUP_STATE = ON only covers server restarts,
        // so the explicit START is what makes the session run now.
        await Sql.Query(t.Sql(info["path"]!.GetValue<string>()));
        await Sql.Query($"ALTER EVENT SESSION [{t.Name}] ON SERVER STATE = START;");
    }

    /// <summary>Starts or stops a session.</summary>
    public static async Task SetState(string name, bool start)
    {
        await AssertSession(name);
        // An event session name cannot be a parameter in ALTER EVENT SESSION, so the name goes
        // through QUOTENAME inside dynamic SQL. START or STOP is chosen in C# from the bool.
        await Sql.Query(
            "DECLARE @s nvarchar(max) = N'ALTER EVENT SESSION ' + QUOTENAME(@name) + N' ON SERVER STATE = "
            + (start ? "START" : "STOP") + ";'; EXEC (@s);",
            P(("name", name)));
    }

    /// <summary>Drops a session (also removes its definition from the SQL Server).</summary>
    public static async Task Drop(string name)
    {
        await AssertSession(name);
        // Same QUOTENAME pattern as SetState. DROP removes the definition, so a running session
        // disappears entirely.
        await Sql.Query("DECLARE @s nvarchar(max) = N'DROP EVENT SESSION ' + QUOTENAME(@name) + N' ON SERVER;'; EXEC (@s);",
            P(("name", name)));
    }

    /// <summary>Installed import objects in the target database.</summary>
    public static async Task<JsonObject> ImportObjectsInstalled()
    {
        var db = Cfg.ImportDatabase;
        // DB_ID and OBJECT_ID return NULL for missing objects, which gives the null checks below.
        // The three-part names are built with QUOTENAME so an odd database name still resolves.
        var row = (await Sql.Query(@"SELECT DB_ID(@db) AS db_id,
       OBJECT_ID(QUOTENAME(@db) + N'.dbo.usp_XE_ImportFile') AS proc_id,
       OBJECT_ID(QUOTENAME(@db) + N'.dbo.vXE_Trace') AS view_id", P(("db", db))))[0];
        return new JsonObject
        {
            ["database"] = db,
            ["databaseExists"] = row["db_id"] != null,
            ["installed"] = row["proc_id"] != null && row["view_id"] != null,
        };
    }

    /// <summary>Installs the latest import scripts (deployment script).</summary>
    public static async Task<JsonObject> InstallImportObjects()
    {
        var st = await ImportObjectsInstalled();
        var db = st["database"]!.GetValue<string>();
        // The target database must already exist, because the script is run inside it and not used
        // to create it.
        if (!st["databaseExists"]!.GetValue<bool>())
            throw new InvalidOperationException($"Database \"{db}\" does not exist – create it first or change xe.importDatabase in config.json");
        // The script is read from the scripts folder under AppConfig.ProjectRoot at call time, so
        // editing the file changes what gets installed.
        var sql = await File.ReadAllTextAsync(Path.Combine(AppConfig.ProjectRoot, "scripts", "xe_import_to_table.sql"));
        var batches = await Sql.RunScript(sql, db);
        return new JsonObject { ["batches"] = batches };
    }

    /// <summary>Imports a session's files into vXE_Trace (usp_XE_ImportFile).</summary>
    public static async Task<Row> ImportSession(string name)
    {
        await AssertSession(name);
        var st = await ImportObjectsInstalled();
        if (!st["installed"]!.GetValue<bool>())
            throw new InvalidOperationException("Import objects are not installed (dbo.usp_XE_ImportFile) – install them first");
        var sessions = await ListSessions();
        // The event_file path is taken from ListSessions' file_name column. A session without one
        // cannot be imported.
        var fileName = sessions.FirstOrDefault(s => s.Str("name") == name)?.Str("file_name");
        if (string.IsNullOrEmpty(fileName)) throw new InvalidOperationException("Session has no event_file target");
        // Strips a trailing ".xel" (any case) and appends "*.xel" so rollover files match as well.
        // For example, "E:\XE\SlowIO.xel" becomes "E:\XE\SlowIO*.xel".
        var pattern = Regex.Replace(fileName, @"\.xel$", "", RegexOptions.IgnoreCase) + "*.xel";
        // EXEC on a variable runs the procedure whose name it holds, which lets the database come
        // from configuration. @KeepRawXml = 1 is always passed.
        var result = await Sql.Query(@"DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.dbo.usp_XE_ImportFile';
EXEC @proc @SessionName = @name, @FilePattern = @pattern, @KeepRawXml = 1;",
            P(("db", st["database"]!.GetValue<string>()), ("name", name), ("pattern", pattern)));
        // Returns the procedure's first result row, or null if it returned none; the "!" only
        // silences the nullable warning.
        return result.FirstOrDefault()!;
    }

    /// <summary>Recent events of an already imported session from vXE_Trace.</summary>
    public static async Task<List<Row>> SessionData(string name)
    {
        var st = await ImportObjectsInstalled();
        if (!st["installed"]!.GetValue<bool>())
            throw new InvalidOperationException("Import objects are not installed");
        // The database name is quoted into the dynamic text, while the session name stays a real
        // sp_executesql parameter. The query returns the newest 200 events by UTC time, and
        // sql_text is the first non-null of statement, batch_text and sql_text, cut to 4000
        // characters.
        return await Sql.Query(@"DECLARE @s nvarchar(max) = N'
SELECT TOP (200) event_time_local, event_name, database_name, client_app_name, username,
       duration_ms, cpu_time_ms, logical_reads, physical_reads, writes, row_count, result,
       LEFT(COALESCE(statement, batch_text, sql_text), 4000) AS sql_text
FROM ' + QUOTENAME(@db) + N'.dbo.vXE_Trace
WHERE session_name = @name
ORDER BY event_time_utc DESC;';
EXEC sys.sp_executesql @s, N'@name sysname', @name = @name;",
            P(("db", st["database"]!.GetValue<string>()), ("name", name)));
    }

    // ---- blocked process report (instance option) ----

    /// <summary>Configured and running value of "blocked process threshold (s)" (0 = disabled).</summary>
    public static async Task<Row?> GetBlockedProcessThreshold()
    {
        var rows = await Sql.Query(@"SELECT CAST(value AS int) AS configured, CAST(value_in_use AS int) AS running
FROM sys.configurations WHERE name = N'blocked process threshold (s)'");
        // Null when sys.configurations has no row for the option.
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Sets the threshold in seconds (0 = off), accepted range 0–86400.
    /// </summary>
    public static async Task<Row?> SetBlockedProcessThreshold(JsonNode? seconds)
    {
        // Starting at NaN means a null node, or an object or array node, skips the parse and is
        // refused. For example, "15" and 15 pass, 15.5 fails the Floor check, and 86401 fails the
        // range check.
        double v = double.NaN;
        // Accepts a JSON number or a numeric string (invariant culture). Anything else ("abc", true)
        // is set back to NaN, because a failed TryParse leaves 0 in v, and so is refused below.
        if (seconds is JsonValue jv && !jv.TryGetValue<double>(out v) && !double.TryParse(jv.ToString(), System.Globalization.CultureInfo.InvariantCulture, out v)) v = double.NaN;
        if (double.IsNaN(v) || v != Math.Floor(v) || v < 0 || v > 86400)
            throw new InvalidOperationException("Value must be an integer between 0 and 86400");
        // "blocked process threshold (s)" is an advanced option, so "show advanced options" is
        // switched on first. It is left at 1 afterwards.
        await Sql.Query(@"EXEC sys.sp_configure N'show advanced options', 1; RECONFIGURE;
EXEC sys.sp_configure N'blocked process threshold (s)', @v; RECONFIGURE;",
            P(("v", (int)v)));
        return await GetBlockedProcessThreshold();
    }

    // ---- SQL traces (sys.traces – deprecated but still widely used) ----

    /// <summary>Running SQL traces (sys.traces, no default trace).</summary>
    public static Task<List<Row>> ListSqlTraces() => Sql.Query(
        "SELECT id, status, path, max_size, start_time, last_event_time, event_count, is_rowset\nFROM sys.traces WHERE is_default = 0 ORDER BY id");

    /// <summary>Stops (and optionally closes, which deletes the server trace) a SQL trace by id.</summary>
    public static async Task StopSqlTrace(string id, bool close)
    {
        // A non-numeric id is reported the same way as an unknown trace.
        if (!int.TryParse(id, out var tid)) throw new InvalidOperationException($"Trace {id} does not exist");
        var row = (await Sql.Query("SELECT status, is_default FROM sys.traces WHERE id = @tid", P(("tid", tid)))).FirstOrDefault()
                  ?? throw new InvalidOperationException($"Trace {tid} does not exist");
        if (Truthy(row["is_default"])) throw new InvalidOperationException("The default trace is not stopped here (sp_configure \"default trace enabled\")");
        // Status 1 means running, and it is set to 0 (stopped) before any close. Status 2 then
        // closes the trace and deletes its definition from the server.
        if (row.Num("status") == 1) await Sql.Query("EXEC sys.sp_trace_setstatus @traceid = @tid, @status = 0;", P(("tid", tid)));
        if (close) await Sql.Query("EXEC sys.sp_trace_setstatus @traceid = @tid, @status = 2;", P(("tid", tid)));
    }

    /// <summary>Stops watching: running non-system XE sessions and SQL traces.</summary>
    public static async Task<List<JsonObject>> StopAll(bool includeXe, bool includeSqlTrace)
    {
        var results = new List<JsonObject>();
        if (includeXe)
            foreach (var s in await ListSessions())
            {
                var name = s.Str("name")!;
                // Only running sessions are touched; stopped ones produce no result entry.
                if (!Truthy(s["running"])) continue;
                if (IsSystemSession(name)) { results.Add(new JsonObject { ["kind"] = "xe", ["name"] = name, ["skipped"] = "system session" }); continue; }
                // Errors are caught per session so one failure does not abort the rest. SetState
                // checks again that the session exists.
                try { await SetState(name, false); results.Add(new JsonObject { ["kind"] = "xe", ["name"] = name, ["stopped"] = true }); }
                catch (Exception e) { results.Add(new JsonObject { ["kind"] = "xe", ["name"] = name, ["error"] = e.Message }); }
            }
        if (includeSqlTrace)
            foreach (var tr in await ListSqlTraces())
            {
                // Only running traces (status 1) are stopped. close is false, so their definitions
                // stay on the server.
                if (tr.Num("status") != 1) continue;
                var id = tr.Str("id")!; var path = tr.Str("path");
                try { await StopSqlTrace(id, false); results.Add(new JsonObject { ["kind"] = "sqltrace", ["name"] = $"Trace {id}" + (string.IsNullOrEmpty(path) ? "" : $" ({path})"), ["stopped"] = true }); }
                catch (Exception e) { results.Add(new JsonObject { ["kind"] = "sqltrace", ["name"] = $"Trace {id}", ["error"] = e.Message }); }
            }
        return results;
    }

}
