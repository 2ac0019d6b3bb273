using BelneNia.Core.Net;
using BelneNia.Core.Windows;

namespace BelneNia.Core.Engine;

/// <summary>
/// Ações privilegiadas (scripts PowerShell de DNS, QoS e boost, trims de memória)
/// executadas via <c>ElevatedShell</c>.
/// </summary>
public static class ElevatedActions
{
    public static async Task<string?> RunAsync(string action, string? script, string? json)
    {
        // An action whose script is null or empty fails its guard and lands in the default arm,
        // throwing "unknown action".
        return action switch
        {
            "powershell" when !string.IsNullOrEmpty(script) =>
                await RunPs(script!),
            // DNS: aplica o script e em seguida limpa o cache DNS.
            "dns-apply" when !string.IsNullOrEmpty(script) => await RunPs(
                script! + Environment.NewLine + DnsOptimizer.BuildFlushScript()),
            "dns-flush" => await RunPs(DnsOptimizer.BuildFlushScript()),
            "dns-undo" => await RunPs(DnsOptimizer.BuildUndoScript()),
            "qos-apply" when !string.IsNullOrEmpty(script) => await RunPs(script!),
            "qos-clear" => await RunPs(QosShaper.BuildClearScript()),
            "boost-apply" when !string.IsNullOrEmpty(script) => await RunPs(script!),
            "boost-ram" => $"trimmed={PcBoost.TrimWorkingSets()}",
            "boost-undo" when !string.IsNullOrEmpty(script) => await RunPs(script!),
            _ => throw new InvalidOperationException($"Ação desconhecida: {action}")
        };
    }

    private static async Task<string?> RunPs(string script)
    {
        var (exit, stderr) = await ElevatedShell.RunPowerShellAsync(script);
        // A non-zero exit throws only when stderr is blank. Otherwise the stderr text is returned
        // regardless of exit code, so null (success, as callers take it) means no stderr output.
        if (exit != 0 && string.IsNullOrWhiteSpace(stderr))
            throw new InvalidOperationException($"PowerShell saiu com código {exit}.");
        return string.IsNullOrWhiteSpace(stderr) ? null : stderr;
    }
}
