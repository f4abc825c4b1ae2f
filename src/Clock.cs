namespace SqlPerfMonitor.Core;

/// <summary>Milliseconds since the Unix epoch (UTC).</summary>
public static class Clock
{
    /// <summary>
    /// Used as a millisecond timestamp for sample age checks.
    /// </summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
