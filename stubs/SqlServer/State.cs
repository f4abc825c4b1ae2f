// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SqlServerStandIn;

/// <summary>The instance's state, seeded from state.json; cumulative figures advance with time.</summary>
public sealed class ServerState
{
    /// <summary>state.json parsed; read and written under Gate only.</summary>
    public JsonObject Root { get; }
    /// <summary>The folder of the state file.</summary>
    public string BaseDir { get; }
    /// <summary>Lock for every access to Root.</summary>
    public object Gate { get; } = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>When the state was loaded (the instance's start time).</summary>
    public DateTime Started { get; } = DateTime.Now;

    public ServerState(string file)
    {
        BaseDir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        Root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
    }

    /// <summary>Seconds since the state was loaded.</summary>
    public double Elapsed => _clock.Elapsed.TotalSeconds;

    /// <summary>o[key] advanced by o["rate"] (or o[key + "Rate"]) per second since load; as given without a rate.</summary>
    public double Now(JsonNode o, string key = "value")
    {
        var rate = (double?)(o["rate"] ?? o[key + "Rate"]) ?? 0;
        if (key != "value" && o[key + "Rate"] == null) rate = 0;
        return ((double?)o[key] ?? 0) + rate * Elapsed;
    }

    /// <summary>Root[key] as an array (empty when missing).</summary>
    public JsonArray Arr(string key) => Root[key] as JsonArray ?? new JsonArray();
}
