/*
 * Runs a PowerShell script in a hidden child process and returns its exit code and trimmed error
 * output, killing the process after two minutes.
 */
using System.Diagnostics;
using System.Text;

namespace BelneNia.Core.Windows;

/// <summary>Roda um script PowerShell no processo já elevado (serviço ou engine como admin).</summary>
public static class ElevatedShell
{
    public static async Task<(int ExitCode, string StdErr)> RunPowerShellAsync(string script)
    {
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no quoting.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                     "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        // Stdout is read and discarded so a script that writes a lot cannot fill the pipe and
        // block.
        _ = p.StandardOutput.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            // The whole process tree is killed first, and -1 with a fixed message marks the
            // timeout.
            return (-1, "O PowerShell não respondeu a tempo.");
        }
        return (p.ExitCode, (await stderr).Trim());
    }
}
