/*
 * Gathers a sample every configured interval on one background loop, merging SQL and host
 * collector values and deriving the SQL I/O share. Each tick appends to a time-trimmed history,
 * evaluates patterns over it, stores the built JSON payload as the latest and raises it through
 * Broadcast as "sample". Gate guards History, _latest and _wake, and Snapshot and Count read them
 * under it. Start begins the loop; Reschedule cancels the current wait so a changed interval
 * applies at once.
 */
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>Ring buffer (HistoryMinutes long at the configured interval) + refresher.</summary>
public static class Monitor
{
    static readonly object Gate = new();
    static readonly List<Sample> History = [];
    static CancellationTokenSource _wake = new();
    static JsonObject? _latest;
    static Task? _loop;
    public static event Action<string, object?>? Broadcast;
    public static void Emit(string evt, object? data) => Broadcast?.Invoke(evt, data);

    /// <summary>
    /// Example: 60 history minutes at a 5 second interval gives 720; the history itself is trimmed
    /// by time in Tick, not by this count.
    /// </summary>
    public static int MaxSamples => (int)Math.Ceiling(AppConfig.Current.Sampling.HistoryMinutes * 60.0 / AppConfig.Current.Sampling.IntervalSeconds);

    public static object CollectorStatus() => new { sql = SqlCollector.Status(), windows = HostCollector.Status() };

    /// <summary>Copies the ring under a lock, so a reader can walk it without the refresher adding to it.</summary>
    public static (List<Sample> History, JsonObject? Latest) Snapshot() { lock (Gate) return ([.. History], (JsonObject?)_latest?.DeepClone()); }
    public static int Count { get { lock (Gate) return History.Count; } }

    /// <summary>
    /// The ??= keeps repeated Start calls from launching a second loop, though the host collector
    /// is started each time.
    /// </summary>
    public static void Start() { HostCollector.Start(); _loop ??= Task.Run(Loop); }
    public static void Stop() => HostCollector.Stop();

    static async Task Loop()
    {
        while (true)
        {
            long started = Clock.Now;
            // A failed tick is swallowed so one bad sample does not end the loop.
            try { await Tick(started); } catch { }
            // Example: a 5 s interval and a tick taking 1.2 s leaves 3800 ms; a tick longer than
            // the interval still waits 1000 ms.
            long wait = Math.Max(1000, AppConfig.Current.Sampling.IntervalSeconds * 1000L - (Clock.Now - started));
            CancellationTokenSource mine; lock (Gate) mine = _wake;
            // Reschedule cancels this wait; the loop then pauses one second and starts the next
            // tick.
            try { await Task.Delay(TimeSpan.FromMilliseconds(wait), mine.Token); }
            catch (TaskCanceledException) { await Task.Delay(1000); }
        }
    }

    static async Task Tick(long started)
    {
        Values v = await SqlCollector.Sample();
        var hostMetrics = HostCollector.Current();

        var values = new Values();
        foreach (var kv in v) values[kv.Key] = kv.Value;
        // Host values overwrite SQL values that share a key.
        if (hostMetrics is (Values hv, _)) foreach (var kv in hv) values[kv.Key] = kv.Value;

        // Share of SQL I/O in the whole host I/O - plausible only while there is real disk traffic;
        // meaningless in idle, when disk rates are ~0 and the share would read misleadingly high.
        var ioTotal = values.N("host_disk_read_mbs") is { } r && values.N("host_disk_write_mbs") is { } w ? r + w : (double?)null;
        var sqlIo = values.N("sql_read_mbs") is { } sr && values.N("sql_write_mbs") is { } sw ? sr + sw : (double?)null;
        // Example: host 10+5 MB/s and SQL 3+3 MB/s give 40; host total 0.4 gives null; the share
        // is capped at 100.
        values["sql_io_share_pct"] = ioTotal is > 0.5 && sqlIo is { } ? Math.Min(100, 100 * sqlIo.Value / ioTotal.Value) : null;

        var sample = new Sample(started, values);
        JsonObject output;
        lock (Gate)
        {
            History.Add(sample);
            // Example: with 10 history minutes, samples more than 600000 ms older than this one
            // are dropped.
            long keepFrom = started - AppConfig.Current.Sampling.HistoryMinutes * 60_000L;
            History.RemoveAll(x => x.t < keepFrom);
            var top = hostMetrics?.rest;
            var sysinfo = SqlCollector.Sysinfo;
            // Evaluated inside the lock so the history cannot change during evaluation.
            var assess = Patterns.EvaluateAll(History, sysinfo, HostCollector.Info, top?["mem"] as JsonArray);
            output = new JsonObject
            {
                ["t"] = sample.t,
                ["v"] = JsonNode.Parse(Json.Serialize(sample.v)),
                ["top"] = top?.DeepClone(),
                ["files"] = JsonNode.Parse(Json.Serialize(SqlCollector.Files)),
                ["assess"] = assess,
                ["status"] = JsonNode.Parse(Json.Serialize(CollectorStatus())),
                ["sysinfo"] = JsonNode.Parse(Json.Serialize(sysinfo)),
                ["host"] = HostCollector.Info?.DeepClone(),
            };
            _latest = output;
        }
        Emit("sample", output);
    }

    /// <summary>Wakes up the gather loop - the interval during the wait is updated without a restart.</summary>
    public static void Reschedule()
    {
        // The new source is installed before the old one is cancelled, so the woken loop picks up
        // the fresh token.
        lock (Gate) { var old = _wake; _wake = new CancellationTokenSource(); old.Cancel(); }
    }

    public static void ClearHistory() { lock (Gate) { History.Clear(); _latest = null; } }
}
