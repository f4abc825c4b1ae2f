// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
namespace SqlServerStandIn;

/// <summary>The column types the stand-in sends (all nullable TDS types).</summary>
public enum SqlType { NVarChar, Int, BigInt, Float, Bit, DateTime }

/// <summary>One result column.</summary>
public sealed record Column(string Name, SqlType Type);

/// <summary>One result set: columns and rows of values (string, int, long, double, bool, DateTime or null).</summary>
public sealed class ResultSet
{
    public List<Column> Columns = new();
    public List<object?[]> Rows = new();

    /// <summary>Columns written as "name:type" with type one of s,i,l,f,b,d (nvarchar, int, bigint, float, bit, datetime).</summary>
    public ResultSet(params string[] cols)
    {
        foreach (var c in cols)
        {
            var i = c.LastIndexOf(':');
            Columns.Add(new(c[..i], c[(i + 1)..] switch
            {
                "i" => SqlType.Int, "l" => SqlType.BigInt, "f" => SqlType.Float,
                "b" => SqlType.Bit, "d" => SqlType.DateTime, _ => SqlType.NVarChar
            }));
        }
    }

    /// <summary>Adds a row and returns this set, for chaining.</summary>
    public ResultSet Add(params object?[] row) { Rows.Add(row); return this; }
}

/// <summary>A server error: sent as an ERROR token, so the client throws SqlException with this number and message.</summary>
public sealed class SqlError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number = number;
    public byte Severity = severity;
    public byte State = state;
}
