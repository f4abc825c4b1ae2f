/*
 * Collects SQL Server health metrics by running one multi-result DMV batch per refresh and turning
 * its cumulative counters into per-second rates, percentages and latencies. Sample stores each raw
 * snapshot in static state and diffs it against the previous one, so the first call after start-up
 * or Reset returns null for every interval-based metric. Instance sizing facts come from a
 * separate query and are cached between refreshes. Sample also updates the top-file list and the
 * last-success and last-error status, all shared statically.
 */
namespace SqlPerfMonitor.Core;

public static class SqlCollector
{
    // Instance / sizing facts, cached for five minutes.
    private const string SysinfoSql = @"
SET NOCOUNT ON;
SELECT @@SERVERNAME AS server_name,
       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS product_version,
       CAST(SERVERPROPERTY('Edition') AS nvarchar(200)) AS edition,
       si.cpu_count, si.scheduler_count, si.socket_count, si.cores_per_socket, si.numa_node_count,
       si.physical_memory_kb / 1024 AS physical_memory_mb, si.sql_memory_model_desc, si.sqlserver_start_time,
       (SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = N'max server memory (MB)') AS max_server_memory_mb,
       (SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = N'min server memory (MB)') AS min_server_memory_mb,
       (SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'cost threshold for parallelism') AS cost_threshold,
       (SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'max degree of parallelism') AS maxdop,
       (SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'optimize for ad hoc workloads') AS optimize_adhoc,
       (SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'blocked process threshold (s)') AS blocked_process_threshold
FROM sys.dm_os_sys_info AS si;
";

    /// <summary>
    /// Wait types fetched individually on each sample. WaitRate and WaitAvgMs look types up by
    /// these exact names, so a name passed to them that is not listed here contributes nothing.
    /// </summary>
    private static readonly string[] TrackedWaits =
    {
        "RESOURCE_SEMAPHORE", "RESOURCE_SEMAPHORE_QUERY_COMPILE",
        "PAGEIOLATCH_SH", "PAGEIOLATCH_EX", "PAGEIOLATCH_UP",
        "CMEMTHREAD", "SOS_SCHEDULER_YIELD",
        "CXPACKET", "CXCONSUMER", "CXSYNC_PORT", "CXSYNC_CONSUMER",
        "THREADPOOL", "SOS_SPINLOCK", "IO_COMPLETION", "ASYNC_IO_COMPLETION", "WRITE_COMPLETION",
        "WRITELOG",
    };

    // Background / idle waits, excluded from the total wait time.
    private static readonly string[] BenignWaits =
    {
        "BROKER_EVENTHANDLER", "BROKER_RECEIVE_WAITFOR", "BROKER_TASK_STOP", "BROKER_TO_FLUSH",
        "BROKER_TRANSMITTER", "CHECKPOINT_QUEUE", "CLR_AUTO_EVENT", "CLR_MANUAL_EVENT", "CLR_SEMAPHORE",
        "DIRTY_PAGE_POLL", "DISPATCHER_QUEUE_SEMAPHORE", "FSAGENT", "FT_IFTS_SCHEDULER_IDLE_WAIT",
        "FT_IFTSHC_MUTEX", "KSOURCE_WAKEUP", "LAZYWRITER_SLEEP", "LOGMGR_QUEUE", "MEMORY_ALLOCATION_EXT",
        "ONDEMAND_TASK_QUEUE", "PARALLEL_REDO_DRAIN_WORKER", "PARALLEL_REDO_LOG_CACHE",
        "PARALLEL_REDO_TRAN_LIST", "PARALLEL_REDO_WORKER_SYNC", "PARALLEL_REDO_WORKER_WAIT_WORK",
        "PREEMPTIVE_XE_GETTARGETSTATE", "PWAIT_ALL_COMPONENTS_INITIALIZED", "PWAIT_DIRECTLOGCONSUMER_GETNEXT",
        "PVS_PREALLOCATE", "QDS_ASYNC_QUEUE", "QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP",
        "QDS_PERSIST_TASK_MAIN_LOOP_SLEEP", "QDS_SHUTDOWN_QUEUE", "REDO_THREAD_PENDING_WORK",
        "REQUEST_FOR_DEADLOCK_SEARCH", "RESOURCE_QUEUE", "SERVER_IDLE_CHECK", "SLEEP_BPOOL_FLUSH",
        "SLEEP_DBSTARTUP", "SLEEP_DCOMSTARTUP", "SLEEP_MASTERDBREADY", "SLEEP_MASTERMDREADY",
        "SLEEP_MASTERUPGRADED", "SLEEP_MSDBSTARTUP", "SLEEP_SYSTEMTASK", "SLEEP_TASK",
        "SLEEP_TEMPDBSTARTUP", "SNI_HTTP_ACCEPT", "SOS_WORK_DISPATCHER", "SP_SERVER_DIAGNOSTICS_SLEEP",
        "SQLTRACE_BUFFER_FLUSH", "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", "SQLTRACE_WAIT_ENTRIES",
        "UCS_SESSION_REGISTRATION", "VDI_CLIENT_OTHER", "WAIT_FOR_RESULTS", "WAITFOR",
        "WAITFOR_TASKSHUTDOWN", "WAIT_XTP_RECOVERY", "WAIT_XTP_HOST_WAIT",
        "WAIT_XTP_OFFLINE_CKPT_NEW_LOG", "WAIT_XTP_CKPT_CLOSE", "XE_DISPATCHER_JOIN", "XE_DISPATCHER_WAIT",
        "XE_TIMER_EVENT", "HADR_FILESTREAM_IOMGR_IOCOMPLETION", "HADR_WORK_QUEUE", "HADR_TIMER_TASK",
        "HADR_CLUSAPI_CALL", "HADR_LOGCAPTURE_WAIT", "HADR_NOTIFICATION_DEQUEUE",
    };

    /// <summary>
    /// Quotes each name as an N'...' literal and joins them with commas, e.g. {"A","B"} gives
    /// N'A',N'B'. Names are inserted verbatim, so the lists must be non-empty and free of
    /// apostrophes. SampleSql calls this from a static initializer, and static fields initialize in
    /// textual order, so both wait arrays must stay declared above SampleSql.
    /// </summary>
    private static string InList(IEnumerable<string> a)
        => string.Join(",", a.Select(w => "N'" + w + "'"));

    // Per-refresh sample: counters, waits, schedulers, memory, CPU, notifications and file IO.
    private static readonly string SampleSql = $@"
SET NOCOUNT ON;
-- 1 performance counters
SELECT RTRIM(object_name) AS o, RTRIM(counter_name) AS c, RTRIM(instance_name) AS i, cntr_value AS v, cntr_type AS t
FROM sys.dm_os_performance_counters
WHERE object_name LIKE N'%:Buffer Manager%' OR object_name LIKE N'%:Buffer Node%' OR object_name LIKE N'%:Memory Manager%'
   OR object_name LIKE N'%:Plan Cache%' OR object_name LIKE N'%:SQL Statistics%' OR object_name LIKE N'%:Access Methods%'
   OR object_name LIKE N'%:Memory Broker Clerks%'
   OR (object_name LIKE N'%:Databases%' AND instance_name = N'_Total'
       AND counter_name IN (N'Log Flushes/sec', N'Log Bytes Flushed/sec', N'Log Flush Wait Time', N'Log Flush Waits/sec'));
-- 2 tracked waits
SELECT wait_type, wait_time_ms, signal_wait_time_ms, waiting_tasks_count
FROM sys.dm_os_wait_stats
WHERE wait_type IN ({InList(TrackedWaits)});
-- 3 wait totals (non-benign)
SELECT SUM(wait_time_ms) AS w, SUM(signal_wait_time_ms) AS s
FROM sys.dm_os_wait_stats
WHERE wait_type NOT IN ({InList(BenignWaits)}) AND wait_type NOT LIKE N'SLEEP[_]%';
-- 4 schedulers
SELECT AVG(CAST(runnable_tasks_count AS float)) AS avg_runnable,
       SUM(runnable_tasks_count) AS runnable,
       SUM(work_queue_count) AS work_queue,
       SUM(current_workers_count) AS workers,
       SUM(CASE WHEN status = N'VISIBLE OFFLINE' THEN 1 ELSE 0 END) AS offline_schedulers
FROM sys.dm_os_schedulers
WHERE scheduler_id < 255 AND status LIKE N'VISIBLE%';
-- 5 OS / process memory
SELECT sm.total_physical_memory_kb, sm.available_physical_memory_kb, sm.system_memory_state_desc,
       CAST(sm.system_low_memory_signal_state AS int) AS low_signal,
       pm.physical_memory_in_use_kb, pm.locked_page_allocations_kb, pm.memory_utilization_percentage,
       CAST(pm.process_physical_memory_low AS int) AS process_physical_low
FROM sys.dm_os_sys_memory AS sm CROSS JOIN sys.dm_os_process_memory AS pm;
-- 6 CPU from scheduler monitor ring buffer (latest record)
SELECT TOP (1)
       x.r.value('(Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS sql_cpu,
       x.r.value('(Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS idle
FROM sys.dm_os_ring_buffers AS rb
CROSS APPLY (SELECT CAST(rb.record AS xml)) AS x(r)
WHERE rb.ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND rb.record LIKE N'%<SystemHealth>%'
ORDER BY rb.[timestamp] DESC;
-- 7 memory notifications during the last 60 minutes
SELECT SUM(CASE WHEN d.n = 'RESOURCE_MEMPHYSICAL_LOW' AND d.isys > 0 THEN 1 ELSE 0 END) AS ext_low,
       SUM(CASE WHEN d.n = 'RESOURCE_MEMPHYSICAL_LOW' AND d.iproc > 0 THEN 1 ELSE 0 END) AS int_low
FROM (
    SELECT rb.[timestamp] AS ts,
           x.r.value('(Record/ResourceMonitor/Notification)[1]', 'varchar(60)') AS n,
           x.r.value('(Record/ResourceMonitor/IndicatorsProcess)[1]', 'int') AS iproc,
           x.r.value('(Record/ResourceMonitor/IndicatorsSystem)[1]', 'int') AS isys
    FROM sys.dm_os_ring_buffers AS rb
    CROSS APPLY (SELECT CAST(rb.record AS xml)) AS x(r)
    WHERE rb.ring_buffer_type = N'RING_BUFFER_RESOURCE_MONITOR'
) AS d
CROSS JOIN sys.dm_os_sys_info AS si
WHERE d.ts > si.ms_ticks - 3600000;
-- 8 file IO per database file (cumulative)
SELECT vfs.database_id, vfs.file_id, DB_NAME(vfs.database_id) AS db, mf.name AS file_name, mf.type AS file_type,
       mf.physical_name, vfs.num_of_reads, vfs.num_of_bytes_read, vfs.io_stall_read_ms,
       vfs.num_of_writes, vfs.num_of_bytes_written, vfs.io_stall_write_ms
FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
JOIN sys.master_files AS mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id;
-- 9 pending IO (issued by SQL Server, not completed by Windows)
SELECT COUNT(*) AS pending, SUM(CASE WHEN io_pending_ms_ticks > 100 THEN 1 ELSE 0 END) AS slow
FROM sys.dm_io_pending_io_requests
WHERE io_pending = 1;
";

    private sealed record Counter(double V, string O, string C, string I, long Type);
    /// <summary>
    /// Raw snapshot of one refresh. T is Clock.Now in milliseconds, counters are keyed
    /// "object|counter|instance", and files are keyed "database_id|file_id". It is kept as _prev so
    /// the next sample can diff against it.
    /// </summary>
    private sealed record Raw(long T, Dictionary<string, Counter> Counters, Dictionary<string, (double WaitMs, double SignalMs, double Tasks)> Waits, (double WaitMs, double SignalMs) WaitTot, Dictionary<string, Row> Files);

    /// <summary>
    /// Previous snapshot. Null means there is nothing to diff against, so rates, wait rates and
    /// file metrics come out null.
    /// </summary>
    private static Raw? _prev;
    /// <summary>
    /// Cached sysinfo row and the Clock time it was loaded. RefreshSysinfo uses both to decide when
    /// the five-minute cache has expired.
    /// </summary>
    private static Row? _sysinfo;
    private static long _sysinfoAt;
    /// <summary>
    /// Top-file list from the last computable interval. It is replaced only when a previous
    /// snapshot exists and elapsed time is positive; otherwise the earlier list stays visible.
    /// </summary>
    private static List<Dictionary<string, object?>> _files = new();
    /// <summary>
    /// Status pair read by Status(). A failed Sample sets the error but keeps the previous success
    /// time.
    /// </summary>
    private static string? _lastError;
    private static long? _lastOk;

    /// <summary>
    /// Null-safe lowercasing: null becomes an empty string, so keys never contain the text "null".
    /// </summary>
    private static string Lc(string? s) => (s ?? "").ToLowerInvariant();

    /// <summary>
    /// Drops everything up to and including the first colon, so an instance-specific prefix
    /// disappears, e.g. "SQLServer:Buffer Manager" becomes "buffer manager". Names without a colon
    /// are only lowercased.
    /// </summary>
    private static string ObjName(string o)
        => Lc(o.Contains(':') ? o[(o.IndexOf(':') + 1)..] : o);

    /// <summary>
    /// Compared against a counter's cntr_type in BulkInst to decide whether the value is diffed
    /// into a rate.
    /// </summary>
    private const long PerfCounterBulkCount = 272696576L;

    /// <summary>
    /// Builds the lookup map for one snapshot. Missing values or types become 0, and rows sharing
    /// the same object, counter and instance collapse into one entry.
    /// </summary>
    private static Dictionary<string, Counter> IndexCounters(List<Row> rows)
    {
        var map = new Dictionary<string, Counter>();
        foreach (var r in rows)
        {
            var cnt = new Counter(
                r.Num("v") ?? 0, ObjName(r.Str("o") ?? ""), Lc(r.Str("c")), Lc(r.Str("i")), (long)(r.Num("t") ?? 0));
            // Duplicate keys overwrite, so the last such row wins.
            map[$"{cnt.O}|{cnt.C}|{cnt.I}"] = cnt;
        }
        return map;
    }

    /// <summary>
    /// Exposes the cached objects themselves; callers see whatever the latest Sample or
    /// RefreshSysinfo stored.
    /// </summary>
    public static List<Dictionary<string, object?>> Files => _files;
    public static Row? Sysinfo => _sysinfo;

    /// <summary>
    /// Returns the cached row while it is under 300000 ms old, unless force is set. A query that
    /// returns no rows stores null, so the next call queries again instead of waiting out the
    /// interval. Exceptions from the query propagate to the caller.
    /// </summary>
    public static async Task<Row?> RefreshSysinfo(bool force)
    {
        if (!force && _sysinfo != null && Clock.Now - _sysinfoAt < 300_000) return _sysinfo;
        _sysinfo = (await Sql.Query(SysinfoSql)).FirstOrDefault();
        _sysinfoAt = Clock.Now;
        return _sysinfo;
    }

    /// <summary>
    /// Runs one refresh. Result sets are indexed 0 to 8, matching the numbered SQL sections 1 to 9.
    /// On any exception it returns empty Values and leaves _prev untouched, so the next successful
    /// sample diffs across the longer gap.
    /// </summary>
    public static async Task<Values> Sample()
    {
        try
        {
            // A sysinfo failure throws into the catch below and aborts the whole sample.
            await RefreshSysinfo(false);
            var sets = await Sql.QueryAll(SampleSql);
            // Missing result sets become empty lists, so a short batch yields null metrics rather
            // than an index exception.
            List<Row> Set(int i) => i < sets.Count ? sets[i] : new();

            var now = Clock.Now;
            var sched = Set(3).FirstOrDefault() ?? new Row();
            var counters = IndexCounters(Set(0));
            // ToDictionary throws on a null or repeated wait_type. The catch turns that into a
            // failed sample.
            var waits = Set(1).ToDictionary(w => w.Str("wait_type")!, w => (w.Num("wait_time_ms") ?? 0, w.Num("signal_wait_time_ms") ?? 0, w.Num("waiting_tasks_count") ?? 0));
            var wt = Set(2).FirstOrDefault();
            var waitTot = (wt?.Num("w") ?? 0d, wt?.Num("s") ?? 0d);
            var mem = Set(4).FirstOrDefault() ?? new Row();
            var cpu = Set(5).FirstOrDefault() ?? new Row();
            var notif = Set(6).FirstOrDefault() ?? new Row();
            // Keys are built from the id strings; a repeated database and file pair would throw
            // here in the same way.
            var files = Set(7).ToDictionary(f => $"{f.Str("database_id")}|{f.Str("file_id")}");

            var cur = new Raw(now, counters, waits, waitTot, files);
            // Compute must run before _prev is replaced. Assigning first would diff the snapshot
            // with itself, giving zero elapsed time and null rates.
            var v = Compute(cur, _prev, sched, mem, cpu, notif);
            // Pending IO is a point-in-time count, not cumulative, so it is stored directly
            // without diffing.
            var io = Set(8).FirstOrDefault();
            v["pending_io"] = io?.Num("pending") ?? 0;
            v["pending_io_slow"] = io?.Num("slow") ?? 0;
            _prev = cur;
            _lastError = null;
            _lastOk = now;
            return v;
        }
        catch (Exception e)
        {
            // Only the message is kept. _lastOk still shows the previous success so callers can
            // tell how stale the data is.
            _lastError = e.Message;
            return new Values();
        }
    }

    // Derived metrics. Also refreshes the companion <see cref="Files"/> list
    // (top files by IO stall during the interval).
    private static Values Compute(Raw cur, Raw? prv, Row sched, Row mem, Row cpu, Row notif)
    {
        // Seconds between snapshots, e.g. T values 10000 and 25000 give 15.0. It is null on the
        // first sample.
        double? elapsed = prv == null ? null : (cur.T - prv.T) / 1000.0;

        // Per-second delta of one cumulative counter. It returns null when either snapshot lacks
        // the key or the value went down (a counter reset), e.g. 1200 then 1500 over 15 s gives
        // 20.
        double? Rate(string obj, string counter, string inst = "")
        {
            if (prv == null || elapsed is null or <= 0) return null;
            var key = $"{obj}|{counter}|{inst}";
            if (!cur.Counters.TryGetValue(key, out var c) || !prv.Counters.TryGetValue(key, out var p)) return null;
            var d = c.V - p.V;
            return d < 0 ? null : d / elapsed;
        }
        // Raw current value, used for gauges that need no diffing.
        double? Val(string obj, string counter, string inst = "")
            => cur.Counters.TryGetValue($"{obj}|{counter}|{inst}", out var x) ? x.V : null;
        // Ratio counters are stored as a value plus a "<name> base" counter; e.g. 990 over 1000
        // gives 99. A zero or missing base gives null.
        double? Pct(string obj, string counter, string inst = "")
        {
            var v = Val(obj, counter, inst);
            var b = Val(obj, counter + " base", inst);
            return v == null || b == null || b == 0 ? null : 100.0 * v.Value / b.Value;
        }
        // Rates the counter only when its type matches PerfCounterBulkCount; any other type is
        // returned as its current raw value.
        double? BulkInst(string obj, string counter, string inst = "")
            => cur.Counters.TryGetValue($"{obj}|{counter}|{inst}", out var x) && x.Type == PerfCounterBulkCount
                ? Rate(obj, counter, inst) : Val(obj, counter, inst);
        // Sums per-second deltas over every instance of one counter. Instances absent from the
        // previous snapshot or whose value decreased are skipped, and it returns null if none
        // contributed.
        double? SumRate(string obj, string counter)
        {
            if (prv == null || elapsed is null or <= 0) return null;
            double sum = 0;
            var any = false;
            foreach (var c in cur.Counters.Values)
                if (c.O == obj && c.C == counter && prv.Counters.TryGetValue($"{c.O}|{c.C}|{c.I}", out var p) && c.V >= p.V)
                { sum += (c.V - p.V) / elapsed.Value; any = true; }
            return any ? sum : null;
        }
        // Lifted arithmetic keeps null as null.
        double? Kb2Mb(double? x) => x / 1024.0;

        var o = new Values();

        // --- Buffer pool ---
        var pageReads = Rate("buffer manager", "page reads/sec");
        // The pattern "is > 0 or < 0" used below means non-null and non-zero. NaN fails it and
        // falls to the null branch.
        var readAhead = Rate("buffer manager", "readahead pages/sec");
        o["ple"] = Val("buffer manager", "page life expectancy");
        // Lowest page life expectancy across buffer nodes. It is null when no node rows came back.
        o["ple_node_min"] = cur.Counters.Values
            .Where(x => x.O == "buffer node" && x.C == "page life expectancy")
            .Select(x => (double?)x.V).DefaultIfEmpty(null).Min();
        o["lazy_writes"] = Rate("buffer manager", "lazy writes/sec");
        o["free_list_stalls"] = Rate("buffer manager", "free list stalls/sec");
        o["page_reads"] = pageReads;
        o["readahead"] = readAhead;
        // Read-ahead share of page reads, capped at 100, e.g. 50 read-ahead over 200 reads gives
        // 25. Zero reads give 0 and unknown reads give null.
        o["readahead_pct"] = pageReads is > 0 or < 0 ? Math.Min(100, 100.0 * (readAhead ?? 0) / pageReads.Value)
            : pageReads == 0 ? 0 : null;
        o["page_writes"] = Rate("buffer manager", "page writes/sec");
        o["checkpoint_pages"] = Rate("buffer manager", "checkpoint pages/sec");
        o["bchr"] = Pct("buffer manager", "buffer cache hit ratio");

        // --- Memory ---
        var totalMem = Kb2Mb(Val("memory manager", "total server memory (kb)"));
        var targetMem = Kb2Mb(Val("memory manager", "target server memory (kb)"));
        var dbCache = Kb2Mb(Val("memory manager", "database cache memory (kb)"));
        var stolen = Kb2Mb(Val("memory manager", "stolen server memory (kb)"));
        var grantedWs = Kb2Mb(Val("memory manager", "granted workspace memory (kb)"));
        var maxWs = Kb2Mb(Val("memory manager", "maximum workspace memory (kb)"));
        o["total_mem_mb"] = totalMem;
        o["target_mem_mb"] = targetMem;
        o["db_cache_mb"] = dbCache;
        o["stolen_mb"] = stolen;
        o["free_mem_mb"] = Kb2Mb(Val("memory manager", "free memory (kb)"));
        o["grants_pending"] = Val("memory manager", "memory grants pending");
        o["grants_outstanding"] = Val("memory manager", "memory grants outstanding");
        o["granted_ws_mb"] = grantedWs;
        o["max_ws_mb"] = maxWs;
        o["reserved_mb"] = Kb2Mb(Val("memory manager", "reserved server memory (kb)"));
        o["lock_mem_mb"] = Kb2Mb(Val("memory manager", "lock memory (kb)"));
        o["optimizer_mem_mb"] = Kb2Mb(Val("memory manager", "optimizer memory (kb)"));
        // Null stolen or total memory yields null through lifted arithmetic, as do the next two
        // ratios.
        o["stolen_pct"] = totalMem is > 0 or < 0 ? 100.0 * stolen / totalMem : null;
        o["ws_grant_pct"] = maxWs is > 0 or < 0 ? 100.0 * grantedWs / maxWs : null;
        o["total_vs_target_pct"] = targetMem is > 0 or < 0 ? 100.0 * totalMem / targetMem : null;
        // Scales 300 by database cache per 4 GB and never goes below 300. For example, 16384 MB is
        // 16 GB, which gives 1200, while 2048 MB gives 150, which is raised to 300.
        o["ple_threshold"] = dbCache == null ? null : Math.Max(300.0, 300.0 * (dbCache.Value / 1024.0 / 4.0));

        // --- Plan cache / compilations ---
        var cachePages = Val("plan cache", "cache pages", "sql plans");
        var batchReq = Rate("sql statistics", "batch requests/sec");
        var compiles = Rate("sql statistics", "sql compilations/sec");
        var recompiles = Rate("sql statistics", "sql re-compilations/sec");
        var fullScans = Rate("access methods", "full scans/sec");
        var indexSearches = Rate("access methods", "index searches/sec");
        o["plan_cache_mb"] = cachePages == null ? null : cachePages * 8.0 / 1024.0; // 8 KB pages
        o["plan_cache_hit"] = Pct("plan cache", "cache hit ratio", "sql plans");
        o["batch_req"] = batchReq;
        o["compilations"] = compiles;
        o["recompilations"] = recompiles;
        // Compilations per 100 batches, e.g. 30 compiles against 600 batches gives 5. A missing
        // compile rate counts as 0.
        o["compile_pct"] = batchReq is > 0 or < 0 ? 100.0 * (compiles ?? 0) / batchReq.Value : batchReq == 0 ? 0 : null;
        // Same scheme relative to compilations: 6 recompiles against 30 compiles gives 20.
        o["recompile_pct"] = compiles is > 0 or < 0 ? 100.0 * (recompiles ?? 0) / compiles.Value : compiles == 0 ? 0 : null;
        o["workfiles"] = Rate("access methods", "workfiles created/sec");
        o["worktables"] = Rate("access methods", "worktables created/sec");
        o["full_scans"] = fullScans;
        o["index_searches"] = indexSearches;
        // Full scans per 100 index searches, with the same zero and null handling as compile_pct.
        o["full_scan_ratio"] = indexSearches is > 0 or < 0 ? 100.0 * (fullScans ?? 0) / indexSearches.Value
            : indexSearches == 0 ? 0 : null;

        // --- Memory pressure ---
        o["pressure_evictions"] = SumRate("memory broker clerks", "pressure evictions (pages/sec)");

        // --- Waits (ms per second since previous refresh) ---
        o["w_resource_semaphore"] = WaitRate(prv, cur, elapsed, "RESOURCE_SEMAPHORE");
        // Several types passed together are summed into one figure, as the PAGEIOLATCH and CX
        // groups below show.
        o["w_compile"] = WaitRate(prv, cur, elapsed, "RESOURCE_SEMAPHORE_QUERY_COMPILE");
        o["w_pageiolatch"] = WaitRate(prv, cur, elapsed, "PAGEIOLATCH_SH", "PAGEIOLATCH_EX", "PAGEIOLATCH_UP");
        o["w_cmemthread"] = WaitRate(prv, cur, elapsed, "CMEMTHREAD");
        o["w_sos_yield"] = WaitRate(prv, cur, elapsed, "SOS_SCHEDULER_YIELD");
        o["w_cx"] = WaitRate(prv, cur, elapsed, "CXPACKET", "CXCONSUMER", "CXSYNC_PORT", "CXSYNC_CONSUMER");
        o["w_threadpool"] = WaitRate(prv, cur, elapsed, "THREADPOOL");
        o["w_spinlock"] = WaitRate(prv, cur, elapsed, "SOS_SPINLOCK");
        o["w_writelog"] = WaitRate(prv, cur, elapsed, "WRITELOG");
        o["w_io_completion"] = WaitRate(prv, cur, elapsed, "IO_COMPLETION", "ASYNC_IO_COMPLETION");
        // Average milliseconds per wait over the interval, not a per-second rate.
        o["avg_pageiolatch_ms"] = WaitAvgMs(prv, cur, "PAGEIOLATCH_SH", "PAGEIOLATCH_EX", "PAGEIOLATCH_UP");
        o["avg_writelog_ms"] = WaitAvgMs(prv, cur, "WRITELOG");
        o["log_flushes"] = Rate("databases", "log flushes/sec", "_total");
        // Bytes per second divided by 1048576 to give MB per second.
        o["log_flush_mbs"] = Rate("databases", "log bytes flushed/sec", "_total") is { } lb ? lb / 1048576.0 : null;
        // Goes through BulkInst, so it is a rate or a raw value depending on the counter's
        // reported type.
        o["log_flush_wait_ms"] = BulkInst("databases", "log flush wait time", "_total");
        o["log_flush_waits"] = Rate("databases", "log flush waits/sec", "_total");

        // signal-wait share (SOS scheduler contention)
        if (prv != null)
        {
            // Uses the non-benign totals, not the tracked types. For example, 2000 ms of waiting
            // with 300 ms of signal wait gives 15. A zero delta gives 0 and a negative one gives
            // null. This block needs only a previous snapshot, not positive elapsed time.
            var dw = cur.WaitTot.WaitMs - prv.WaitTot.WaitMs;
            var ds = cur.WaitTot.SignalMs - prv.WaitTot.SignalMs;
            o["signal_wait_pct"] = dw > 0 && ds >= 0 ? 100.0 * ds / dw : dw == 0 ? 0 : null;
        }

        // --- Per-file IO stalls & latency, split data / log, split user / tempdb ---
        if (prv != null && elapsed.HasValue && elapsed.Value > 0)
        {
            // Data totals include tempdb data files; the tempdb totals hold the tempdb subset
            // again.
            double dataReads = 0, dataReadStallMs = 0, dataWrites = 0, dataWriteStallMs = 0, logWrites = 0, logWriteStallMs = 0; // SQL-wide data / log
            double tempdbReads = 0, tempdbWrites = 0, tempdbReadStallMs = 0, tempdbWriteStallMs = 0; // tempdb-only
            double bytesRead = 0, bytesWritten = 0, tempdbBytes = 0;
            var files = new List<Dictionary<string, object?>>();
            // Files that appeared since the previous snapshot have no baseline and are skipped.
            foreach (var (key, fr) in cur.Files)
            {
                if (!prv.Files.TryGetValue(key, out var p)) continue;
                // Negative deltas clamp to 0, so a file whose counters reset reports no IO rather
                // than a negative value.
                double R(string k) => Math.Max(0, (fr.Num(k) ?? 0) - (p.Num(k) ?? 0));
                var reads = R("num_of_reads"); var writes = R("num_of_writes");
                var readStallMs = R("io_stall_read_ms"); var writeStallMs = R("io_stall_write_ms");
                var fileBytesRead = R("num_of_bytes_read"); var fileBytesWritten = R("num_of_bytes_written");
                // file_type 1 marks a log file and database_id 2 is tempdb. A missing value
                // becomes -1, which classifies the file as a non-tempdb data file.
                var isLog = (fr.Num("file_type") ?? -1) == 1;
                var isTempdb = (fr.Num("database_id") ?? -1) == 2;
                // Log-file reads and read stalls are not added to any latency total, though their
                // bytes still count in the byte sums below.
                if (isLog) { logWrites += writes; logWriteStallMs += writeStallMs; }
                else { dataReads += reads; dataReadStallMs += readStallMs; dataWrites += writes; dataWriteStallMs += writeStallMs; if (isTempdb) { tempdbReads += reads; tempdbReadStallMs += readStallMs; tempdbWrites += writes; tempdbWriteStallMs += writeStallMs; } }
                // tempdb bytes include its log files, unlike the tempdb latency totals, which
                // cover data files only.
                if (isTempdb) tempdbBytes += fileBytesRead + fileBytesWritten;
                bytesRead += fileBytesRead; bytesWritten += fileBytesWritten;
                // Only files with IO in the interval are listed. The stallMs, reads and writes
                // entries are always doubles, which the casts in the ranking below rely on.
                // stallMs is a total for the interval, not a rate.
                if (reads + writes > 0) files.Add(new Dictionary<string, object?>
                {
                    ["db"] = fr.Str("db"), ["file"] = fr.Str("file_name"),
                    ["type"] = isLog ? "LOG" : "ROWS", ["path"] = fr.Str("physical_name"),
                    ["reads"] = reads / elapsed.Value, ["writes"] = writes / elapsed.Value,
                    ["readMBs"] = fileBytesRead / elapsed.Value / 1048576.0, ["writeMBs"] = fileBytesWritten / elapsed.Value / 1048576.0,
                    ["readMs"] = reads > 0 ? readStallMs / reads : null, ["writeMs"] = writes > 0 ? writeStallMs / writes : null,
                    ["stallMs"] = readStallMs + writeStallMs,
                });
            }
            // Average stall per operation, e.g. 600 ms over 40 reads gives 15 ms. No operations
            // give 0 rather than null.
            o["data_read_latency"] = dataReads > 0 ? dataReadStallMs / dataReads : 0.0; o["data_write_latency"] = dataWrites > 0 ? dataWriteStallMs / dataWrites : 0.0;
            o["log_write_latency"] = logWrites > 0 ? logWriteStallMs / logWrites : 0.0;
            o["tempdb_read_latency"] = tempdbReads > 0 ? tempdbReadStallMs / tempdbReads : 0.0;
            o["tempdb_write_latency"] = tempdbWrites > 0 ? tempdbWriteStallMs / tempdbWrites : 0.0;
            // per-second rates, summed over all files in this interval
            o["sql_data_reads"] = dataReads / elapsed.Value; o["sql_data_writes"] = dataWrites / elapsed.Value;
            o["sql_log_writes"] = logWrites / elapsed.Value;
            o["sql_read_mbs"] = bytesRead / elapsed.Value / 1048576.0; o["sql_write_mbs"] = bytesWritten / elapsed.Value / 1048576.0;
            // tempdb share of all bytes moved, e.g. 30 MB out of 120 MB gives 25.
            o["tempdb_io_share_pct"] = bytesRead + bytesWritten > 0 ? 100.0 * tempdbBytes / (bytesRead + bytesWritten) : 0;
            // top 25 by stall time, ties broken by IO count (catches busy-but-fast)
            _files = files.OrderByDescending(x => (double)x["stallMs"]!).ThenByDescending(x => (double)x["reads"]! + (double)x["writes"]!).Take(25).ToList();
        }

        // --- Schedulers / OS / process memory ---
        o["avg_runnable"] = sched.Num("avg_runnable");
        o["work_queue"] = sched.Num("work_queue");
        o["workers"] = sched.Num("workers");
        o["offline_schedulers"] = sched.Num("offline_schedulers");
        // OS memory metrics are set only when total physical memory is present. A zero total makes
        // the percentage non-finite, which the final sweep turns into null.
        if (mem.Num("total_physical_memory_kb") is { } totalKb)
        {
            var total = totalKb / 1024.0;
            var avail = (mem.Num("available_physical_memory_kb") ?? 0) / 1024.0;
            o["os_total_mb"] = total;
            o["os_available_mb"] = avail;
            o["os_available_pct"] = 100.0 * avail / total;
            o["os_low_signal"] = mem.Num("low_signal");
            o["memory_util_pct"] = mem.Num("memory_utilization_percentage");
            o["process_physical_low"] = mem.Num("process_physical_low");
            // A missing process value stays null through the division.
            o["sql_physical_mb"] = mem.Num("physical_memory_in_use_kb") / 1024.0;
            o["locked_pages_mb"] = mem.Num("locked_page_allocations_kb") / 1024.0;
            o["os_memory_state"] = mem.Str("system_memory_state_desc");
        }

        // --- CPU ---
        if (cpu.Num("sql_cpu") is { } sqlCpu)
        {
            var idle = cpu.Num("idle") ?? 0;
            var busy = 100.0 - idle;
            o["rb_sql_cpu"] = sqlCpu;
            o["rb_idle"] = idle;
            o["rb_other_cpu"] = Math.Max(0, 100.0 - idle - sqlCpu);
            o["rb_total_cpu"] = busy;
            o["rb_sql_share_pct"] = busy > 0 ? 100.0 * sqlCpu / busy : null;
        }

        // --- Notifications ---
        o["mem_low_ext_60m"] = notif.Num("ext_low") ?? 0;
        o["mem_low_int_60m"] = notif.Num("int_low") ?? 0;

        // Copies the keys first so entries can be reassigned during the loop, then replaces NaN
        // and Infinity with null.
        foreach (var k in o.Keys.ToList())
            if (o[k] is double dv && !double.IsFinite(dv)) o[k] = null;

        return o;
    }

    /// <summary>
    /// Sums the wait-time growth of each listed type present in both snapshots, skipping types that
    /// went down, and divides by seconds, e.g. 4500 ms over 15 s gives 300. When nothing matches it
    /// returns 0, not null.
    /// </summary>
    private static double? WaitRate(Raw? prv, Raw cur, double? elapsed, params string[] types)
    {
        if (prv == null || elapsed is null or <= 0) return null;
        double tot = 0;
        foreach (var t in types)
            if (cur.Waits.TryGetValue(t, out var a) && prv.Waits.TryGetValue(t, out var p) && a.WaitMs >= p.WaitMs)
                tot += a.WaitMs - p.WaitMs;
        return tot / elapsed.Value;
    }

    /// <summary>
    /// Wait time divided by new waiting tasks, e.g. 900 ms over 60 tasks gives 15 ms. No new tasks
    /// gives 0. Elapsed time is not needed because both values come from the same interval.
    /// </summary>
    private static double? WaitAvgMs(Raw? prv, Raw cur, params string[] types)
    {
        if (prv == null) return null;
        double d = 0, n = 0;
        foreach (var t in types)
            if (cur.Waits.TryGetValue(t, out var a) && prv.Waits.TryGetValue(t, out var p) && a.WaitMs >= p.WaitMs && a.Tasks >= p.Tasks)
            { d += a.WaitMs - p.WaitMs; n += a.Tasks - p.Tasks; }
        return n > 0 ? d / n : 0;
    }

    /// <summary>
    /// Snapshot of the last success time in Clock milliseconds and the last error message. Either
    /// may be null.
    /// </summary>
    public static object Status() => new { lastOk = _lastOk, lastError = _lastError };

    /// <summary>
    /// Clears every cached value, so the next Sample reloads sysinfo and returns null rates until a
    /// second sample has a baseline.
    /// </summary>
    public static void Reset()
    {
        _prev = null;
        _files = new();
        _sysinfo = null;
        _sysinfoAt = 0;
        _lastError = null;
        _lastOk = null;
    }
}
