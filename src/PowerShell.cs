using System.Diagnostics;
using System.Text;
namespace SqlPerfMonitor.Core;

public static class PowerShell
{
    /// script path ordinarily; accepts full path too
    public static string Script(string name) => Path.Combine(AppConfig.BaseDir, "ps", name);

    /// Build a PowerShell process start info. Script + args go after -File,
    /// env vars are passed to the child. Output is read as UTF-8.
    public static ProcessStartInfo StartInfo(string script, IEnumerable<string> args,
        IDictionary<string, string>? env = null)
    {
        // powershell.exe is resolved from PATH; arguments go through ArgumentList, so each one is
        // quoted separately and none is split on spaces.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // Arguments after -File go to the script, not to PowerShell, so the switches must come
        // before -File.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Script(script) }.Concat(args))
            psi.ArgumentList.Add(arg);
        psi.Environment.Remove("PSModulePath"); // child resolves its own module path
        psi.Environment.Remove("HOST_USER");    // never pass our own credentials to the child
        psi.Environment.Remove("HOST_PASSWORD");
        // Caller entries are applied last, so they overwrite inherited values and can set the
        // removed variables again.
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    public static Task<(int ExitCode, string Stdout, string Stderr, bool TimedOut)> Run(
        string script, IEnumerable<string> args, IDictionary<string, string>? env, TimeSpan timeout)
        => ChildProcesses.Run(StartInfo(script, args, env), timeout);
}
