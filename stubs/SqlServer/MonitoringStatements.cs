// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SqlServerStandIn;

/// <summary>SqlCollector's SysinfoSql and SampleSql and Sql.TestConnection's statement, answered from the state.</summary>
public static class MonitoringStatements
{
    /// <summary>The result sets, or null when the statement is not a monitoring one.</summary>
    public static List<ResultSet>? Handle(ServerState st, Session s, string sql, IReadOnlyDictionary<string, object?> p)
    {
        var n = Engine.Norm(sql);
        lock (st.Gate)
        {
            if (n.StartsWith("SELECT @@SERVERNAME AS server_name, SUSER_SNAME() AS login_name,")) return [TestConnection(st, s)];
            if (n.StartsWith("SELECT @@SERVERNAME AS server_name, CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS product_version, CAST(SERVERPROPERTY('Edition')"))
                return [Sysinfo(st, n)];
            // Only statements whose whitespace-collapsed text starts with one of these exact
            // prefixes are answered here. SQL Server parses any statement, but this stub returns
            // null for everything else, so the next handler or Engine's SqlError 50000 takes over.
            if (!n.StartsWith("-- 1 performance counters")) return null;
            // SampleSql: nine statements, each after its "-- n" comment line, answered in order.
            var sets = new List<ResultSet>();
            // The batch is cut at each comment line and every piece is answered as its own
            // statement, so one unknown piece fails the whole batch. SQL Server runs the batch as
            // written and treats the comments as no-ops.
            foreach (var part in Regex.Split(sql, @"^--.*$", RegexOptions.Multiline).Select(Engine.Norm).Where(x => x.Length > 0))
                sets.Add(Sample(st, part) ?? throw new SqlError(50000, "Stand-in does not know the statement: " + part[..Math.Min(80, part.Length)]));
            return sets;
        }
    }

    static string Srv(ServerState st, string key) => (string)st.Root["server"]![key]!;

    static ResultSet TestConnection(ServerState st, Session s)
    {
        var perms = st.Root["login"]!["permissions"]!;
        int Has(string perm) => (bool?)perms[perm] == true ? 1 : 0;
        return new ResultSet("server_name:s", "login_name:s", "product_version:s", "view_server_state:i", "alter_event_session:i", "alter_settings:i")
            .Add(Srv(st, "name"), s.Login, Srv(st, "version"), Has("VIEW SERVER STATE"), Has("ALTER ANY EVENT SESSION"), Has("ALTER SETTINGS"));
    }

    static ResultSet Sysinfo(ServerState st, string n)
    {
        var si = st.Root["sysInfo"]!;
        var rs = new ResultSet("server_name:s", "product_version:s", "edition:s", "cpu_count:i", "scheduler_count:i", "socket_count:i", "cores_per_socket:i",
            "numa_node_count:i", "physical_memory_mb:l", "sql_memory_model_desc:s", "sqlserver_start_time:d");
        var row = new List<object?> { Srv(st, "name"), Srv(st, "version"), Srv(st, "edition"), (int)si["cpu_count"]!, (int)si["scheduler_count"]!,
            (int)si["socket_count"]!, (int)si["cores_per_socket"]!, (int)si["numa_node_count"]!, (long)si["physical_memory_kb"]! / 1024,
            (string?)si["sql_memory_model_desc"], st.Started.AddMilliseconds(-(double)si["ms_ticks"]!) };
        // One column per configuration subquery, named and cast as the statement says.
        foreach (Match m in Regex.Matches(n, @"SELECT CAST\(value_in_use AS (\w+)\) FROM sys\.configurations WHERE name = N'([^']+)'\) AS (\w+)"))
        {
            rs.Columns.Add(new(m.Groups[3].Value, m.Groups[1].Value == "bigint" ? SqlType.BigInt : SqlType.Int));
            row.Add(ServerState.Num(st.Arr("configurations").FirstOrDefault(c => (string?)c!["name"] == m.Groups[2].Value)?["value_in_use"]));
        }
        return rs.Add(row.ToArray());
    }

    /// <summary>T-SQL LIKE (case-insensitive): % any run, _ one character, [..] a class.</summary>
    static bool Like(string v, string pattern) => Regex.IsMatch(v, "^" + Regex.Replace(pattern, @"\[[^\]]*\]|%|_|[^%_\[]+",
        m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value[0] == '[' ? m.Value : Regex.Escape(m.Value)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    static string[] List(string s) => Regex.Matches(s, @"N'([^']*)'").Select(m => m.Groups[1].Value).ToArray();

    static long L(double v) => (long)Math.Floor(v);

    /// <summary>The values a statement reads from ring-buffer records, by the XPath in its .value() calls.</summary>
    static Dictionary<string, string?> Xml(string stmt, string record)
    {
        var doc = XDocument.Parse(record);
        return Regex.Matches(stmt, @"x\.r\.value\('\(([^)]*)\)\[1\]', '[^']*'\) AS (\w+)")
            .ToDictionary(m => m.Groups[2].Value, m => doc.XPathSelectElement(m.Groups[1].Value)?.Value);
    }

    /// <summary>One statement of SampleSql, recognised by the view it reads; null when unknown.</summary>
    static ResultSet? Sample(ServerState st, string q)
    {
        if (q.Contains("FROM sys.dm_os_performance_counters"))
        {
            // The object filters of the WHERE clause: plain LIKEs, and one LIKE narrowed to an instance and counters.
            var plain = Regex.Matches(q, @"(?<!\()object_name LIKE N'([^']*)'").Select(m => m.Groups[1].Value).ToList();
            var narrow = Regex.Matches(q, @"\(object_name LIKE N'([^']*)' AND instance_name = N'([^']*)' AND counter_name IN \(([^)]*)\)\)").ToList();
            var rs = new ResultSet("o:s", "c:s", "i:s", "v:l", "t:i");
            foreach (JsonArray c in st.Arr("counters").Cast<JsonArray>())
            {
                string o = (string)c[0]!, name = (string)c[1]!, inst = (string)c[2]!;
                // Pattern matching here always ignores case. SQL Server's LIKE instead follows the
                // collation of the column.
                if (plain.Any(x => Like(o, x)) || narrow.Any(m => Like(o, m.Groups[1].Value) && inst == m.Groups[2].Value && List(m.Groups[3].Value).Contains(name, StringComparer.OrdinalIgnoreCase)))
                    rs.Add(o, name, inst, L(st.Grow(c[3], ServerState.At(c, 5))), (int)c[4]!);
            }
            return rs;
        }
        if (q.Contains("FROM sys.dm_os_wait_stats"))
        {
            // Each wait row: type, then three cumulative figures, then their rates.
            var waits = st.Arr("waits").Cast<JsonArray>().Select(w => (Type: (string)w[0]!, V: Enumerable.Range(1, 3).Select(i => L(st.Grow(w[i], ServerState.At(w, i + 3)))).ToArray()));
            if (Regex.Match(q, @"wait_type NOT IN \(([^)]*)\) AND wait_type NOT LIKE N'([^']*)'") is { Success: true } ex)
            {
                var kept = waits.Where(w => !List(ex.Groups[1].Value).Contains(w.Type) && !Like(w.Type, ex.Groups[2].Value)).ToList();
                return new ResultSet("w:l", "s:l").Add(kept.Count == 0 ? null : kept.Sum(w => w.V[0]), kept.Count == 0 ? null : kept.Sum(w => w.V[1]));
            }
            var inList = List(Regex.Match(q, @"wait_type IN \(([^)]*)\)").Groups[1].Value);
            var rs = new ResultSet("wait_type:s", "wait_time_ms:l", "signal_wait_time_ms:l", "waiting_tasks_count:l");
            foreach (var w in waits.Where(w => inList.Contains(w.Type))) rs.Add(w.Type, w.V[0], w.V[1], w.V[2]);
            return rs;
        }
        if (q.Contains("FROM sys.dm_os_schedulers"))
        {
            // This filter is fixed: scheduler id below 255 and a status starting with VISIBLE. The
            // statement's own WHERE clause is never read, unlike SQL Server, which applies
            // whatever the query states.
            var s = st.Arr("schedulers").Cast<JsonArray>().Where(x => (int)x[0]! < 255 && ((string)x[1]!).StartsWith("VISIBLE")).ToList();
            int Sum(int i) => s.Sum(x => (int)x[i]!);
            return new ResultSet("avg_runnable:f", "runnable:i", "work_queue:l", "workers:i", "offline_schedulers:i").Add(s.Count == 0 ? null : s.Average(x => (double)x[2]!),
                Sum(2), (long)Sum(3), Sum(4), s.Count(x => (string)x[1]! == "VISIBLE OFFLINE"));
        }
        if (q.Contains("FROM sys.dm_os_sys_memory"))
        {
            var m = st.Root["memory"]!;
            return new ResultSet("total_physical_memory_kb:l", "available_physical_memory_kb:l", "system_memory_state_desc:s", "low_signal:i",
                "physical_memory_in_use_kb:l", "locked_page_allocations_kb:l", "memory_utilization_percentage:i", "process_physical_low:i")
                .Add((long)m["total_physical_memory_kb"]!, (long)m["available_physical_memory_kb"]!, (string?)m["system_memory_state_desc"],
                    (bool)m["system_low_memory_signal_state"]! ? 1 : 0, (long)m["physical_memory_in_use_kb"]!, (long)m["locked_page_allocations_kb"]!,
                    (int)m["memory_utilization_percentage"]!, (bool)m["process_physical_memory_low"]! ? 1 : 0);
        }
        if (q.Contains("FROM sys.dm_os_ring_buffers"))
        {
            var type = Regex.Match(q, @"rb\.ring_buffer_type = N'(\w+)'").Groups[1].Value;
            var like = Regex.Match(q, @"rb\.record LIKE N'([^']*)'") is { Success: true } lk ? lk.Groups[1].Value : "%";
            var recs = st.Arr("ringBuffer").Cast<JsonArray>().Where(r => (string)r[0]! == type && Like((string)r[2]!, like))
                .Select(r => (Ts: (double)r[1]!, X: Xml(q, (string)r[2]!))).ToList();
            if (q.Contains("TOP (1)"))
            {
                // The latest record (ORDER BY timestamp DESC), as int columns.
                var rs = new ResultSet(Regex.Matches(q, @"'int'\) AS (\w+)").Select(m => m.Groups[1].Value + ":i").ToArray());
                foreach (var (_, x) in recs.OrderByDescending(r => r.Ts).Take(1)) rs.Add(rs.Columns.Select(c => (object?)(x[c.Name] is { } v ? int.Parse(v) : null)).ToArray());
                return rs;
            }
            // Notifications of the last window: records newer than ms_ticks minus the statement's span.
            var si = st.Root["sysInfo"]!;
            var from = st.Grow(si["ms_ticks"], si["ms_ticksRate"]) - double.Parse(Regex.Match(q, @"si\.ms_ticks - (\d+)").Groups[1].Value);
            var win = recs.Where(r => r.Ts > from && r.X["n"] == "RESOURCE_MEMPHYSICAL_LOW").ToList();
            int? Count(string k) => recs.Count(r => r.Ts > from) == 0 ? null : win.Count(r => int.Parse(r.X[k] ?? "0") > 0);
            return new ResultSet("ext_low:i", "int_low:i").Add(Count("isys"), Count("iproc"));
        }
        if (q.Contains("FROM sys.dm_io_virtual_file_stats(NULL, NULL)"))
        {
            var rs = new ResultSet("database_id:i", "file_id:i", "db:s", "file_name:s", "file_type:i", "physical_name:s", "num_of_reads:l", "num_of_bytes_read:l",
                "io_stall_read_ms:l", "num_of_writes:l", "num_of_bytes_written:l", "io_stall_write_ms:l");
            foreach (var db in st.Arr("databases"))
                foreach (var f in db!["files"]!.AsArray())
                {
                    JsonArray io = f!["io"]!.AsArray(), rate = f["rate"] as JsonArray ?? new();
                    rs.Add([(int)db["id"]!, (int)f["file_id"]!, (string?)db["name"], (string?)f["name"], (int)f["type"]!, (string?)f["physical_name"],
                        .. Enumerable.Range(0, 6).Select(i => (object)L(st.Grow(io[i], ServerState.At(rate, i))))]);
                }
            return rs;
        }
        if (q.Contains("FROM sys.dm_io_pending_io_requests"))
        {
            var slowMs = int.Parse(Regex.Match(q, @"io_pending_ms_ticks > (\d+)").Groups[1].Value);
            var pend = st.Arr("pendingIo").Cast<JsonArray>().Where(x => (int)x[0]! == 1).ToList();
            return new ResultSet("pending:i", "slow:i").Add(pend.Count, pend.Count == 0 ? null : pend.Count(x => (int)x[1]! > slowMs));
        }
        return null;
    }
}
