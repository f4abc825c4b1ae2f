using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SqlPerfMonitor.Core;
using SqlServerStandIn;

// One process shares AppConfig, the collectors and Monitor: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SqlPerfMonitor.Tests;

/// <summary>Points the program at a temp config, the stand-ins on PATH and an in-process SQL Server
/// stand-in, before anything touches AppConfig.</summary>
public static class TestEnv
{
    public static string Root { get; private set; } = "";
    public static string Temp { get; private set; } = "";
    public static string StateFile { get; private set; } = "";
    public static StandIn StandIn { get; private set; } = null!;

    [ModuleInitializer]
    public static void Init()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "SqlPerfMonitor.sln"))) d = d.Parent;
        Root = d.FullName;
        Temp = Directory.CreateTempSubdirectory("sqlperf-tests-").FullName;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LOGMAN_STANDIN_DIR", Path.Combine(Temp, "logman"));
        // The user's own license key and settings stay out of the tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "appdata"));
        StateFile = Path.Combine(Temp, "state.json");
        File.Copy(Path.Combine(Root, "stubs", "SqlServer", "state.json"), StateFile);
        StandIn = StandIn.Start(StateFile, 0);
        var config = Path.Combine(Temp, "config.json");
        File.WriteAllText(config, new JsonObject
        {
            ["sql"] = new JsonObject
            {
                ["server"] = "127.0.0.1", ["port"] = StandIn.Port, ["authentication"] = "sql", ["user"] = "perfmon",
                ["password"] = "", ["database"] = "master", ["encrypt"] = false,
            },
            ["host"] = new JsonObject { ["mode"] = "off" },
            ["sampling"] = new JsonObject { ["intervalSeconds"] = 2, ["historyMinutes"] = 10, ["assessmentWindowMinutes"] = 5 },
            ["xe"] = new JsonObject { ["filePath"] = "", ["importDatabase"] = "PerfMonXe" },
        }.ToJsonString());
        Environment.SetEnvironmentVariable("SQLPERF_CONFIG", config);
        // The login's password reaches the program only as the SQL_PASSWORD override.
        Environment.SetEnvironmentVariable("SQL_PASSWORD", "perfmon-pass");
    }

    /// <summary>A request through Api.Handle, as the start hands it on; the answer's JSON parsed.</summary>
    public static async Task<(int Status, JsonNode? Json)> Call(string method, string path, string? body = null)
    {
        var r = await Api.Handle(method, path, body);
        return (r.Status, JsonNode.Parse(r.Json));
    }
}
