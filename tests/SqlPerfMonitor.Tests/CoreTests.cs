/*
 * Drives the monitor's core HTTP routes through TestEnv.Call, which returns each answer as a
 * status code and parsed JSON, and checks licence signing and validation directly. A refused
 * request is expected to come back as status 500, with the reason under "error". The tests share
 * the static AppConfig.Current and its config file, so the sampling test puts the interval back
 * before it ends. The last test binds a real loopback port and calls Program.Serve itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SqlPerfMonitor.Core;
using Xunit;

namespace SqlPerfMonitor.Tests;

public class CoreTests
{
    [Fact]
    public async Task SamplingIsSavedAndBadIntervalsRefused()
    {
        var (status, json) = await TestEnv.Call("POST", "/api/settings/sampling", """{"intervalSeconds":7}""");
        Assert.Equal(200, status);
        Assert.Equal(7, (int)json!["sampling"]!["intervalSeconds"]!);
        // Reading the value back from the file on disk, not only from the response, checks that
        // the change was saved.
        var saved = JsonNode.Parse(File.ReadAllText(AppConfig.ConfigFile))!;
        Assert.Equal(7, (int)saved["sampling"]!["intervalSeconds"]!);
        // These are a value below the minimum, a number that is not an integer, and a string; each
        // must be refused with the same message.
        foreach (var bad in new[] { "1", "2.5", "\"abc\"" })
        {
            (status, json) = await TestEnv.Call("POST", "/api/settings/sampling", $$"""{"intervalSeconds":{{bad}}}""");
            Assert.Equal(500, status);
            Assert.Equal("Refresh interval must be an integer between 2 and 3600 seconds", (string?)json!["error"]);
        }
        Assert.Equal(7, AppConfig.Current.Sampling.IntervalSeconds);
        // Puts the shared interval back to 2, the lowest accepted value, so later tests do not
        // sample every 7 seconds.
        await TestEnv.Call("POST", "/api/settings/sampling", """{"intervalSeconds":2}""");
        // The config file holds no password: the one in force comes from SQL_PASSWORD.
        Assert.Equal("***", (string?)AppConfig.PublicConfig()["sql"]!["password"]);
    }

    [Theory]
    [InlineData("""{"sql":{"server":""}}""", "SQL Server name is required")]
    [InlineData("""{"sql":{"authentication":"kerberos"}}""", "Invalid authentication")]
    [InlineData("""{"sql":{"authentication":"sql","user":""}}""", "User name is required for SQL / NTLM authentication")]
    public async Task ConnectionTestRefusesIncompleteCandidates(string body, string error)
    {
        var (status, json) = await TestEnv.Call("POST", "/api/connection/test", body);
        Assert.Equal(500, status);
        Assert.Equal(error, (string?)json!["error"]);
    }

    [Fact]
    public async Task AboutReportsProductAndMissingLicense()
    {
        var (status, json) = await TestEnv.Call("GET", "/api/about");
        Assert.Equal(200, status);
        Assert.Equal("SQL Server Performance Monitor", (string?)json!["productName"]);
        Assert.False(string.IsNullOrEmpty((string?)json["version"]));
        Assert.Equal("Missing", (string?)json["licenseState"]!["Status"]);
        (status, json) = await TestEnv.Call("POST", "/api/help/open", """{"link":"nope"}""");
        Assert.Equal(500, status);
        Assert.Contains("could not be opened", (string?)json!["error"]);
    }

    [Fact]
    public void LicenseRules()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var day = new DateOnly(2030, 6, 30);
        var dated = License.Create(7, day, key);
        // Expiry is inclusive: a dated key is Valid on its expiry day and Expired from the next
        // day.
        Assert.Equal(LicenseStatus.Valid, License.Validate(dated, day, pub).Status);
        Assert.Equal(LicenseStatus.Expired, License.Validate(dated, day.AddDays(1), pub).Status);
        // A key created with a null expiry still validates 50 years later and keeps its serial.
        var perpetual = License.Validate(License.Create(8, null, key), day.AddYears(50), pub);
        Assert.Equal((LicenseStatus.Valid, 8u, (DateOnly?)null), (perpetual.Status, perpetual.Info!.Serial, perpetual.Info.Expires));
        // Swaps the character at index 10 ('A' becomes 'B', anything else becomes 'A'), so the
        // text no longer matches what was signed and must be rated Invalid.
        var changed = dated[..10] + (dated[10] == 'A' ? 'B' : 'A') + dated[11..];
        Assert.Equal(LicenseStatus.Invalid, License.Validate(changed, day, pub).Status);
        Assert.Equal(LicenseStatus.Invalid, License.Validate("not-a-key!", day, pub).Status);
        // Input that is only whitespace counts as no key at all, not as a bad key.
        Assert.Equal(LicenseStatus.Missing, License.Validate(" ", day, pub).Status);
        // A key signed with another key pair is refused against the product's own key, and not saved.
        Assert.False(LegacyLicense.Instance.Activate(License.Create(9, null, key)).Valid);
        Assert.False(File.Exists(License.UserKeyFile));
    }

    [Fact]
    public async Task TheStartServesTheApi()
    {
        // Binding to port 0 lets the OS pick a free loopback port, and the probe is stopped so
        // Program.Serve can bind that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The listener that Serve returns is stopped in finally, even when the request or an
        // assertion fails.
        var listener = Program.Serve(port);
        try
        {
            using var http = new HttpClient();
            var status = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/api/status"))!;
            Assert.NotNull(status["maxSamples"]);
        }
        finally { listener.Stop(); }
    }
}
