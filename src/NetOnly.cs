/*
 * Converts a user name and password into a Windows network-only access token through LogonUser and
 * throws a Win32Exception, carrying the last Win32 error, when the logon fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace SqlPerfMonitor.Core;

/// Network-only logon: a LogonUser(NEW_CREDENTIALS) token whose impersonation applies only
/// to outbound connections; no local profile load.
public static class NetOnly
{
    const int LOGON32_LOGON_NEW_CREDENTIALS = 9, LOGON32_PROVIDER_WINNT50 = 3;
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out SafeAccessTokenHandle token);

    public static SafeAccessTokenHandle Logon(string? domain, string user, string? password)
    {
        var d = domain ?? "";
        var u = user;
        var i = u.IndexOf('\\');
        // A "dom\name" user splits at the first backslash into domain "dom" and user "name", and
        // that prefix overrides the domain argument; a leading backslash (i == 0) leaves the name
        // unsplit.
        if (i > 0) { d = u.Substring(0, i); u = u[(i + 1)..]; }
        if (!LogonUser(u, d, password ?? "", LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Logon for {d}\\{u} failed");
        // The caller owns the returned handle and must dispose it.
        return token;
    }
}
