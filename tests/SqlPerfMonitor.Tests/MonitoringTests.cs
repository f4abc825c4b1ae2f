/*
 * Covers the sampling loop and the pattern ratings. NextSample subscribes to Monitor.Broadcast,
 * starts the monitor and waits for a "sample" event, and the route tests then read results through
 * /api/history and /api/status. Pattern and Rate skip the loop and pass hand-built samples
 * straight to Patterns.EvaluateAll, so a rating can be checked for chosen counter values. The
 * connection tests expect the reported instance name, login and permissions, and expect that
 * saving a connection clears the history.
 */
using System.Text.Json.Nodes;
using SqlPerfMonitor.Core;
using Xunit;
using Monitor = SqlPerfMonitor.Core.Monitor;

namespace SqlPerfMonitor.Tests;

public class MonitoringTests
{
    /// <summary>Starts the monitor (once per process) and waits for its next sample.</summary>
    static async Task NextSample()
    {
        var got = new TaskCompletionSource();
        // TrySetResult is used instead of SetResult because more samples may arrive before the
        // handler is removed.
        Action<string, object?> on = (e, _) => { if (e == "sample") got.TrySetResult(); };
        Monitor.Broadcast += on;
        // WaitAsync throws after 30 s if no sample arrives, and the handler is removed in finally
        // either way.
        try { Monitor.Start(); await got.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { Monitor.Broadcast -= on; }
    }

    [Fact]
    public async Task MonitorSamplesRatesAndAssessesEveryArea()
    {
        JsonNode? last = null;
        // Batch requests is a per-second rate and needs an earlier sample to compare against, so
        // up to ten samples are awaited until it appears.
        for (int i = 0; i < 10 && last?["v"]?["batch_req"] == null; i++)
        {
            await NextSample();
            last = (await TestEnv.Call("GET", "/api/history")).Json!["samples"]!.AsArray()[^1];
        }
        // state.json: Batch Requests/sec grows by 850 a second; the database cache is 9 GB.
        Assert.InRange((double)last!["v"]!["batch_req"]!, 800, 900);
        // 675 matches 300 seconds per 4 GB of cache: 9 / 4 × 300 = 675.
        Assert.Equal(675, (double)last["v"]!["ple_threshold"]!);
        var (_, latest) = Monitor.Snapshot();
        foreach (var area in new[] { "memory", "external", "cpu", "disk" })
            Assert.NotEmpty(latest!["assess"]![area]!.AsArray());
        Assert.Equal("SalesDb", (string?)latest!["files"]![0]!["db"]);
        var (_, status) = await TestEnv.Call("GET", "/api/status");
        Assert.True((int)status!["samples"]! >= 2);
    }

    /// <summary>The area's pattern rated over the samples, one a second, the last a second ago.</summary>
    static JsonNode Pattern(string area, string id, params Values[] samples) =>
        Patterns.EvaluateAll(samples.Select((v, i) => new Sample(Clock.Now - 1000L * (samples.Length - i), v)).ToList(), null, null, null)[area]!
            .AsArray().First(p => (string?)p!["id"] == id)!;

    /// <summary>
    /// Rates pattern C5 on a single sample built from the given pairs and returns its state,
    /// handing out its signals for further checks.
    /// </summary>
    static string Rate(out JsonNode signals, params (string Key, double Value)[] values)
    {
        var v = new Values();
        foreach (var (k, x) in values) v[k] = x;
        var c5 = Pattern("cpu", "C5", v);
        signals = c5["signals"]!;
        return (string)c5["state"]!;
    }

    [Fact]
    public void PatternRatings()
    {
        Assert.Equal("match", Rate(out _, ("w_threadpool", 5), ("work_queue", 2)));
        Assert.Equal("possible", Rate(out _, ("w_threadpool", 5), ("work_queue", 0)));
        Assert.Equal("no", Rate(out _, ("w_threadpool", 0), ("work_queue", 0)));
        // Without the work queue counter only one of two signals is known.
        Assert.Equal("unknown", Rate(out var signals, ("w_threadpool", 5)));
        // The second signal's value is null because its counter was never set.
        Assert.Null(signals[1]!["value"]);
        // B's first signal: PLE climbing within the window is no drop; falling below half its peak is.
        bool? PleDropped(params double[] ple) => (bool?)Pattern("memory", "B", [.. ple.Select(p => new Values { ["ple"] = p })])["signals"]![0]!["value"];
        Assert.False(PleDropped(100, 1000));
        // A reading of 100 after a peak of 1000 is below 500, half the peak, so it counts as a
        // drop.
        Assert.True(PleDropped(1000, 100));
    }

    [Fact]
    public async Task SysinfoRefreshAnswersTheInstance()
    {
        var (status, json) = await TestEnv.Call("POST", "/api/sysinfo/refresh");
        Assert.Equal(200, status);
        Assert.Equal("SQLSTANDIN01", (string?)json!["server_name"]);
        Assert.Equal(12288, (long)json["max_server_memory_mb"]!);
        Assert.Equal(16383, (long)json["physical_memory_mb"]!);
        (_, json) = await TestEnv.Call("GET", "/api/status");
        Assert.Equal("Developer Edition (64-bit)", (string?)json!["sysinfo"]!["edition"]);
    }

    [Fact]
    public async Task ConnectionTestGoodAndWrongPassword()
    {
        var (status, json) = await TestEnv.Call("POST", "/api/connection/test", "{}");
        Assert.Equal(200, status);
        Assert.Equal(("SQLSTANDIN01", "perfmon", 1, 1, 1), ((string?)json!["server_name"], (string?)json["login_name"],
            (int)json["view_server_state"]!, (int)json["alter_event_session"]!, (int)json["alter_settings"]!));
        (status, json) = await TestEnv.Call("POST", "/api/connection/test", """{"sql":{"password":"wrong"}}""");
        Assert.Equal(500, status);
        Assert.Equal("Login failed for user 'perfmon'.", (string?)json!["error"]);
    }

    [Fact]
    public async Task SavingTheConnectionResetsHistory()
    {
        // Right after a sample the next one is at least a second away.
        await NextSample();
        try
        {
            // The finally block sets the database back to master, so later tests keep the usual
            // connection even if an assertion fails.
            var (status, json) = await TestEnv.Call("POST", "/api/connection", """{"sql":{"database":"SalesDb"}}""");
            // The history is already empty when the save returns.
            Assert.Equal(0, Monitor.Count);
            Assert.Equal(200, status);
            Assert.Equal("SQLSTANDIN01", (string?)json!["sysinfo"]!["server_name"]);
            Assert.Equal("SalesDb", (string?)JsonNode.Parse(File.ReadAllText(AppConfig.ConfigFile))!["sql"]!["database"]);
        }
        finally { await TestEnv.Call("POST", "/api/connection", """{"sql":{"database":"master"}}"""); }
    }
}
