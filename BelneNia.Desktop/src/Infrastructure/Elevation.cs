using System.Diagnostics;
using System.Security.Principal;

namespace BelneNia.Desktop.Infrastructure;

public static class Elevation
{
    public static bool IsAdmin()
    {
        // Off Windows there is no Administrators role: root is the elevated process.
        if (!OperatingSystem.IsWindows()) return Environment.IsPrivilegedProcess;
        // True only when the current Windows token is in the Administrators role.
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// Relança elevado (UAC). Devolve false se o usuário recusou.
    public static bool RestartAsAdmin()
    {
        try
        {
            // The runas verb needs shell execute. Declining the UAC prompt throws, which becomes
            // false. The relaunch carries no arguments, and this process keeps running.
            Process.Start(new ProcessStartInfo(Infrastructure.AppInfo.ExePath)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
