using System.Text.Json.Nodes;
using SqlPerfMonitor.Core;
using SqlServerStandIn;
using Xunit;

namespace SqlPerfMonitor.Tests;

/// <summary>Event sessions, threshold, SQL traces and XE import against the SQL Server stand-in.</summary>
public class XeTests
{
    /// <summary>
    /// Passes the answer's JSON as the assertion message, so a failed call shows the server's reply
    /// instead of a bare status.
    /// </summary>
    static async Task<JsonNode> Ok(string method, string path, string? body = null)
    {
        var (status, j) = await TestEnv.Call(method, path, body);
        Assert.True(status == 200, j?.ToJsonString());
        return j!;
    }

    /// <summary>
    /// Refusals arrive as status 500 with the reason under "error"; the cast throws if that field
    /// is missing.
    /// </summary>
    static async Task<string> Refused(string method, string path, string? body = null)
    {
        var (status, j) = await TestEnv.Call(method, path, body);
        Assert.Equal(500, status);
        return (string)j!["error"]!;
    }

    /// <summary>
    /// Null when no listed session has that name, which the drop checks use as proof of removal.
    /// </summary>
    static async Task<JsonNode?> Session(string name) =>
        (await Ok("GET", "/api/xe/sessions")).AsArray().FirstOrDefault(s => (string)s!["name"]! == name);

    /// <summary>Runs body with the given current culture, then puts the earlier one back.</summary>
    static async Task InCulture(string name, Func<Task> body)
    {
        // The finally restores the saved culture even when an assertion inside body throws, so no
        // later test runs under de-DE or th-TH.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new(name);
        try { await body(); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>The template's session, made anew in the LOG folder and running.</summary>
    static async Task Fresh(string name)
    {
        // An empty path switches back to the server's LOG folder, as the folder test shows with
        // usesLogFolder, undoing any folder an earlier test set.
        await Ok("POST", "/api/xe/folder", """{"path":""}""");
        // Dropping first avoids the "already exists" refusal that a second create gets.
        if (await Session(name) != null) await Ok("POST", $"/api/xe/sessions/{name}/drop");
        await Ok("POST", $"/api/xe/templates/{name}/create");
    }

    [Fact]
    public async Task Folder_RefusalsThenSetCreateAndLogFolder()
    {
        // A relative path and a path with a quote are both refused before anything is stored.
        Assert.StartsWith("Use an absolute path", await Refused("POST", "/api/xe/folder", """{"path":"XE"}"""));
        Assert.Equal("The path must not contain quotes", await Refused("POST", "/api/xe/folder", """{"path":"E:\\X'E"}"""));
        // The folder is accepted while it does not exist yet; only session creation then refuses
        // until /folder/create makes it.
        var f = await Ok("POST", "/api/xe/folder", """{"path":"E:\\XE\\perf"}""");
        Assert.False((bool)f["exists"]!);
        Assert.Contains("does not exist on the SQL Server", await Refused("POST", "/api/xe/templates/SlowIO/create"));
        Assert.True((bool)(await Ok("POST", "/api/xe/folder/create"))["exists"]!);
        // The fourth template's script must now name the new folder, with the file written as an
        // N'' string literal.
        Assert.Contains(@"N'E:\XE\perf\SlowIO.xel'", (string)(await Ok("GET", "/api/xe/templates"))[3]!["sql"]!);
        f = await Ok("POST", "/api/xe/folder", """{"path":""}""");
        Assert.Equal(@"C:\Program Files\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQL\Log", (string)f["path"]!);
        Assert.True((bool)f["exists"]! && (bool)f["usesLogFolder"]!);
    }

    [Fact]
    public async Task TemplateSession_ListStopStartDrop()
    {
        await Fresh("SlowIO");
        var s = (await Session("SlowIO"))!;
        // running comes back as 1 or 0 rather than a bool.
        Assert.Equal(1, (int)s["running"]!);
        Assert.False((bool)s["system"]!);
        Assert.EndsWith(@"\Log\SlowIO.xel", (string)s["file_name"]!);
        Assert.Contains("sqlserver.file_read_completed", (string)s["events"]!);
        // A second create of a session that still exists is refused.
        Assert.Contains("already exists", await Refused("POST", "/api/xe/templates/SlowIO/create"));
        await Ok("POST", "/api/xe/sessions/SlowIO/stop");
        Assert.Equal(0, (int)(await Session("SlowIO"))!["running"]!);
        await Ok("POST", "/api/xe/sessions/SlowIO/start");
        Assert.Equal(1, (int)(await Session("SlowIO"))!["running"]!);
        await Ok("POST", "/api/xe/sessions/SlowIO/drop");
        Assert.Null(await Session("SlowIO"));
        Assert.Equal("Event session \"SlowIO\" does not exist", await Refused("POST", "/api/xe/sessions/SlowIO/stop"));
    }

    [Fact]
    public async Task BlockedProcessThreshold_SetAndNonNumberRefused()
    {
        // The setting's answer already carries the running value, 15 here.
        var r = await Ok("POST", "/api/xe/blocked-process-threshold", """{"seconds":15}""");
        Assert.Equal(15, (int)r["running"]!);
        Assert.Equal("Value must be an integer between 0 and 86400",
            await Refused("POST", "/api/xe/blocked-process-threshold", """{"seconds":"abc"}"""));
        // A numeric string reads the same whatever the culture: under de-DE "1.5" would be 15.
        await InCulture("de-DE", async () =>
            Assert.StartsWith("Value must be", await Refused("POST", "/api/xe/blocked-process-threshold", """{"seconds":"1.5"}""")));
        // The refused values left the earlier 15 in place, both configured and running.
        r = await Ok("GET", "/api/xe/blocked-process-threshold");
        Assert.Equal(15, (int)r["configured"]!);
        Assert.Equal(15, (int)r["running"]!);
    }

    [Fact]
    public async Task SqlTraces_StopCloseAndDefaultRefused()
    {
        // Null when the listing has no trace with that id.
        static async Task<JsonNode?> Trace(int id) =>
            (await Ok("GET", "/api/sqltrace")).AsArray().FirstOrDefault(t => (int)t!["id"]! == id);
        // Trace 1 is left out of the listing, yet closing it below is refused as the default
        // trace.
        Assert.Null(await Trace(1));
        // Times are ISO-8601 whatever the culture: the Thai calendar would give 2568.
        await InCulture("th-TH", async () =>
        {
            Assert.Equal("2025-05-01T08:00:00.000Z", (string?)(await Trace(2))!["start_time"]);
            // 10:00 at +02:00 serializes as 08:00 UTC, with milliseconds and a Z suffix.
            Assert.Equal("\"2025-05-01T08:00:00.000Z\"", Json.Serialize(new DateTimeOffset(2025, 5, 1, 10, 0, 0, TimeSpan.FromHours(2))));
        });
        // Stop keeps the trace listed with status 0; only close removes it, after which stop is
        // refused.
        await Ok("POST", "/api/sqltrace/2/stop");
        Assert.Equal(0, (int)(await Trace(2))!["status"]!);
        await Ok("POST", "/api/sqltrace/2/close");
        Assert.Null(await Trace(2));
        Assert.Equal("Trace 2 does not exist", await Refused("POST", "/api/sqltrace/2/stop"));
        Assert.StartsWith("The default trace is not stopped here", await Refused("POST", "/api/sqltrace/1/close"));
    }

    [Fact]
    public async Task StopAll_StopsUserSessionAndTraceSkipsSystemSession()
    {
        await Fresh("BlockedProcess");
        // The extra trace row is added under st.Gate, the lock the state object exposes for its
        // Root.
        var st = TestEnv.StandIn.State;
        // A running user trace of its own, whatever the other tests did to the seed's.
        lock (st.Gate) st.Root["traces"]!.AsArray().Add(JsonNode.Parse("""{"id":7,"status":1,"path":"D:\\T\\t7.trc","is_default":false}"""));
        // Each row is compared as its compact JSON text, so the whole row has to match, keys and
        // order included.
        var rows = (await Ok("POST", "/api/traces/stop-all", """{"logman":false}""")).AsArray().Select(r => r!.ToJsonString()).ToList();
        Assert.Contains("""{"kind":"xe","name":"BlockedProcess","stopped":true}""", rows);
        Assert.Contains("""{"kind":"xe","name":"system_health","skipped":"system session"}""", rows);
        Assert.Contains("""{"kind":"sqltrace","name":"Trace 7 (D:\\T\\t7.trc)","stopped":true}""", rows);
        Assert.Equal(0, (int)(await Session("BlockedProcess"))!["running"]!);
        // The system session is reported as skipped and keeps running.
        Assert.Equal(1, (int)(await Session("system_health"))!["running"]!);
    }

    [Fact]
    public async Task ImportObjects_StatusInstallAndMissingDatabase()
    {
        // The setting is changed on the live AppConfig.Current object; the finally puts back
        // PerfMonXe, the name TestEnv's config gives, so later tests see it again.
        var xe = AppConfig.Current.Xe;
        try
        {
            xe.ImportDatabase = "NoSuchDb";
            Assert.False((bool)(await Ok("GET", "/api/xe/import-objects"))["databaseExists"]!);
            Assert.StartsWith("Database \"NoSuchDb\" does not exist", await Refused("POST", "/api/xe/import-objects/install"));
            // A database no other test installs into.
            xe.ImportDatabase = "SalesDb";
            var st = await Ok("GET", "/api/xe/import-objects");
            Assert.True((bool)st["databaseExists"]! && !(bool)st["installed"]!);
            // Importing is refused while the current import database lacks the objects.
            Assert.StartsWith("Import objects are not installed", await Refused("POST", "/api/xe/sessions/system_health/import"));
            // The install answer reports 3 batches.
            Assert.Equal(3, (int)(await Ok("POST", "/api/xe/import-objects/install"))["batches"]!);
            Assert.True((bool)(await Ok("GET", "/api/xe/import-objects"))["installed"]!);
        }
        finally { xe.ImportDatabase = "PerfMonXe"; }
    }

    [Fact]
    public async Task ImportSession_CountsOnceAndDataNewestFirst()
    {
        await Ok("POST", "/api/xe/import-objects/install");
        await Fresh("HighCpuQueries");
        var file = (string)(await Session("HighCpuQueries"))!["file_name"]!;
        var dir = XeStatements.MapPath(TestEnv.StandIn.State, file[..file.LastIndexOf('\\')])!;
        File.WriteAllLines(Path.Combine(dir, "HighCpuQueries_0_1.xel"),
        [
            """{"event_time_utc":"2025-05-01T10:00:00Z","event_name":"rpc_completed","cpu_time_ms":1500,"statement":"EXEC dbo.a"}""",
            """{"event_time_utc":"2025-05-01T11:00:00Z","event_name":"sql_batch_completed","cpu_time_ms":2500,"batch_text":"SELECT 2"}""",
        ]);
        var r = await Ok("POST", "/api/xe/sessions/HighCpuQueries/import");
        // One file read, two events taken from its two JSON lines.
        Assert.Equal((1, 2), ((int)r["files_read"]!, (int)r["events_imported"]!));
        // A second import adds nothing, so events already imported are not counted again.
        Assert.Equal(0, (int)(await Ok("POST", "/api/xe/sessions/HighCpuQueries/import"))["events_imported"]!);
        var data = (await Ok("GET", "/api/xe/sessions/HighCpuQueries/data")).AsArray();
        // The 11:00 event comes before the 10:00 one, and sql_text is filled from batch_text or
        // statement alike.
        Assert.Equal(["SELECT 2", "EXEC dbo.a"], data.Select(d => (string)d!["sql_text"]!));
        Assert.Equal(2500, (int)data[0]!["cpu_time_ms"]!);
    }
}
