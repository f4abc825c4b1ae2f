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

    /// <summary>A cumulative figure: value plus rate (per second) times the seconds since load; a missing rate keeps it as given.</summary>
    public double Grow(JsonNode? value, JsonNode? rate) => (Num(value) ?? 0) + (Num(rate) ?? 0) * Elapsed;

    /// <summary>a[i], or null past its end (the optional rate columns).</summary>
    public static JsonNode? At(JsonArray a, int i) => i < a.Count ? a[i] : null;

    /// <summary>A number whether parsed from the file or set in code (a cast would refuse an Int64 read as double).</summary>
    public static double? Num(JsonNode? n) => n == null ? null : double.Parse(n.ToString(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Root[key] as an array (empty when missing).</summary>
    public JsonArray Arr(string key) => Root[key] as JsonArray ?? new JsonArray();
}
