// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
namespace SqlServerStandIn;

/// <summary>The TDS 7.4 protocol for one connection.</summary>
sealed class Tds(Stream io, ServerState st)
{
    public Task Run() => Task.CompletedTask;
}
