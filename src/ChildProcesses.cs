using System.Diagnostics;

namespace SqlPerfMonitor.Core;

/// <summary>
/// The child processes this program started (PowerShell samplers, logman). They are killed when
/// the program exits, so none outlives it.
/// </summary>
public static class ChildProcesses
{
    static readonly List<Process> Children = [];

    static ChildProcesses() => AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();

    /// <summary>Registers a started child; exited ones are dropped on the next call.</summary>
    public static void Track(Process p)
    {
        lock (Children)
        {
            Children.RemoveAll(c => { try { return c.HasExited; } catch { return true; } });
            Children.Add(p);
        }
    }

    /// <summary>Runs a tracked child to its end, or kills it after the timeout.</summary>
    public static async Task<(int ExitCode, string Stdout, string Stderr, bool TimedOut)> Run(ProcessStartInfo psi, TimeSpan timeout)
    {
        using var p = Process.Start(psi)!;
        Track(p);
        // Both pipes are drained before waiting; if one fills, the child would block on write and
        // never exit.
        var outTask = p.StandardOutput.ReadToEndAsync();
        var errTask = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } return (-1, await outTask, await errTask, true); }
        return (p.ExitCode, await outTask, await errTask, false);
    }

    static void KillAll()
    {
        lock (Children)
            foreach (var c in Children)
                try { if (!c.HasExited) c.Kill(entireProcessTree: true); } catch { }
    }
}
