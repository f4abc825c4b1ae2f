namespace SqlPerfMonitor.Core;

/// Collector output/input bag: column name -> boxed value (null == SQL NULL).
public sealed class Values : Dictionary<string, object?>
{
    /// <summary>
    /// Only a boxed double is returned; int, decimal or string values give null rather than being
    /// converted.
    /// </summary>
    public double? N(string key) => TryGetValue(key, out var v) && v is double d ? d : null;
}
