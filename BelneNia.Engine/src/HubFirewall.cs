using System.Diagnostics;

namespace BelneNia.Engine;

/// <summary>
/// Libera a entrada UDP da porta da sala no Firewall do Windows, numa regra de nome fixo,
/// no perfil "qualquer" e atrelada ao executável, e registra o resultado no log.
/// </summary>
public static class HubFirewall
{
    public const string RuleName = "BelneNia - Salas pelo host";

    public static void Allow(int port, Action<string> log)
    {
        // A port of zero or less does nothing and logs nothing.
        if (!OperatingSystem.IsWindows() || port <= 0)
        {
            return;
        }

        // o caminho do executável
        var program = Environment.ProcessPath ?? "";

        // recria a regra fresca (sem duplicar em cada ida e vinda)
        Run("advfirewall firewall delete rule name=\"" + RuleName + "\"");
        // With no executable path, the rule has no program filter and applies to any program.
        var programPart = program.Length > 0 ? $" program=\"{program}\"" : "";
        // The delete's result is ignored, since it fails when no rule exists yet.
        var code = Run(
            $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
            $"protocol=UDP localport={port}{programPart} profile=any");

        if (code == 0)
        {
            log($"Firewall do Windows: porta UDP {port} liberada para a sala.");
        }
        else
        {
            log($"Firewall do Windows: não foi possível liberar a porta {port} (código {code}).");
        }
    }

    private static int Run(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            p.WaitForExit(10_000);
            // Returns -1 when netsh cannot start or is still running after 10 s. Any non-zero code
            // is logged as a failure.
            return p.HasExited ? p.ExitCode : -1;
        }
        catch
        {
            return -1;
        }
    }
}
