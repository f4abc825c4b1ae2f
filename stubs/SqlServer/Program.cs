// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
// Usage: dotnet run --project stubs/SqlServer -- --port 14333 [--state path]
using SqlServerStandIn;

int port = 14333; string? state = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--state") state = args[++i];
}
// Default state: state.json beside the program (copied there by the build).
state ??= Path.Combine(AppContext.BaseDirectory, "state.json");
using var s = StandIn.Start(state, port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{s.Port} (state {Path.GetFullPath(state)})");
await Task.Delay(Timeout.Infinite);
