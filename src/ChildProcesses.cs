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

    static void KillAll()
    {
        lock (Children)
            foreach (var c in Children)
                try { if (!c.HasExited) c.Kill(entireProcessTree: true); } catch { }
    }
}
