using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>
/// The config file's settings (camelCase keys). A missing key keeps its default, so a missing or
/// partial file still gives working settings.
/// </summary>
public sealed class Settings
{
    public SqlSettings Sql { get; } = new();
    public HostSettings Host { get; } = new();
    public SamplingSettings Sampling { get; } = new();
    public XeSettings Xe { get; } = new();

    public Settings(JsonObject raw)
    {
        var s = raw["sql"] as JsonObject;
        Sql.Server = Str(s?["server"], Sql.Server);
        Sql.Port = Int(s?["port"], Sql.Port);
        Sql.InstanceName = Str(s?["instanceName"], Sql.InstanceName);
        Sql.Database = Str(s?["database"], Sql.Database);
        Sql.Authentication = Str(s?["authentication"], Sql.Authentication);
        Sql.Domain = Str(s?["domain"], Sql.Domain);
        Sql.User = Str(s?["user"], Sql.User);
        Sql.Password = Str(s?["password"], Sql.Password);
        Sql.Encrypt = Bool(s?["encrypt"], Sql.Encrypt);
        Sql.TrustServerCertificate = Bool(s?["trustServerCertificate"], Sql.TrustServerCertificate);
        var h = raw["host"] as JsonObject;
        Host.Mode = Str(h?["mode"], Host.Mode);
        Host.ComputerName = Str(h?["computerName"], Host.ComputerName);
        Host.Protocol = Str(h?["protocol"], Host.Protocol);
        Host.User = Str(h?["user"], Host.User);
        Host.Password = Str(h?["password"], Host.Password);
        var p = raw["sampling"] as JsonObject;
        Sampling.IntervalSeconds = Int(p?["intervalSeconds"], Sampling.IntervalSeconds);
        Sampling.HistoryMinutes = Int(p?["historyMinutes"], Sampling.HistoryMinutes);
        Sampling.AssessmentWindowMinutes = Int(p?["assessmentWindowMinutes"], Sampling.AssessmentWindowMinutes);
        var x = raw["xe"] as JsonObject;
        Xe.FilePath = Str(x?["filePath"], Xe.FilePath);
        Xe.ImportDatabase = Str(x?["importDatabase"], Xe.ImportDatabase);
    }

    /// <summary>The settings as the config file holds them; passwords masked on request.</summary>
    public JsonObject ToJson(bool maskPasswords)
    {
        string? Pw(string v) => maskPasswords && v.Length > 0 ? "***" : v;
        return new JsonObject
        {
            ["sql"] = new JsonObject
            {
                ["server"] = Sql.Server, ["port"] = Sql.Port, ["instanceName"] = Sql.InstanceName,
                ["database"] = Sql.Database, ["authentication"] = Sql.Authentication, ["domain"] = Sql.Domain,
                ["user"] = Sql.User, ["password"] = Pw(Sql.Password), ["encrypt"] = Sql.Encrypt,
                ["trustServerCertificate"] = Sql.TrustServerCertificate,
            },
            ["host"] = new JsonObject
            {
                ["mode"] = Host.Mode, ["computerName"] = Host.ComputerName, ["protocol"] = Host.Protocol,
                ["user"] = Host.User, ["password"] = Pw(Host.Password),
            },
            ["sampling"] = Sampling.ToJson(),
            ["xe"] = new JsonObject { ["filePath"] = Xe.FilePath, ["importDatabase"] = Xe.ImportDatabase },
        };
    }

    // A value of the wrong JSON kind is treated like a missing key.
    static string Str(JsonNode? n, string def) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;
    static bool Bool(JsonNode? n, bool def) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
    static int Int(JsonNode? n, int def) =>
        n is JsonValue v && (v.TryGetValue<int>(out var i) || int.TryParse(v.ToString(), out i)) ? i : def;
}

/// <summary>SQL Server connection. Authentication is "sql", "ntlm" or "windows".</summary>
public sealed class SqlSettings
{
    public string Server { get; set; } = "localhost";
    public int Port { get; set; } = 1433;
    public string InstanceName { get; set; } = "";
    public string Database { get; set; } = "master";
    public string Authentication { get; set; } = "windows";
    public string Domain { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; } = true;

    public SqlSettings Clone() => (SqlSettings)MemberwiseClone();

    /// <summary>Takes every field of o, keeping this instance (AppConfig.Current holds it).</summary>
    public void CopyFrom(SqlSettings o)
    {
        Server = o.Server; Port = o.Port; InstanceName = o.InstanceName; Database = o.Database;
        Authentication = o.Authentication; Domain = o.Domain; User = o.User; Password = o.Password;
        Encrypt = o.Encrypt; TrustServerCertificate = o.TrustServerCertificate;
    }
}

/// <summary>Windows host counters. Mode is "remote", "local" or "off"; Protocol "Dcom" or "Wsman".</summary>
public sealed class HostSettings
{
    public string Mode { get; set; } = "local";
    public string ComputerName { get; set; } = "";
    public string Protocol { get; set; } = "Dcom";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";

    public HostSettings Clone() => (HostSettings)MemberwiseClone();

    /// <summary>Takes every field of o, keeping this instance (AppConfig.Current holds it).</summary>
    public void CopyFrom(HostSettings o)
    {
        Mode = o.Mode; ComputerName = o.ComputerName; Protocol = o.Protocol; User = o.User; Password = o.Password;
    }
}

/// <summary>Sampling interval, history length and the assessment window of the patterns.</summary>
public sealed class SamplingSettings
{
    public int IntervalSeconds { get; set; } = 5;
    public int HistoryMinutes { get; set; } = 60;
    public int AssessmentWindowMinutes { get; set; } = 15;

    public JsonObject ToJson() => new()
    {
        ["intervalSeconds"] = IntervalSeconds, ["historyMinutes"] = HistoryMinutes,
        ["assessmentWindowMinutes"] = AssessmentWindowMinutes,
    };
}

/// <summary>Event session files (empty = the SQL Server LOG folder) and the database the import objects live in.</summary>
public sealed class XeSettings
{
    public string FilePath { get; set; } = "";
    public string ImportDatabase { get; set; } = "PerfMonXe";
}
