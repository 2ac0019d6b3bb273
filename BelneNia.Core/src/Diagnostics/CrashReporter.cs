/*
 * Sends crash reports to the server and keeps on disk the ones it could not send. Initialize
 * stores the settings every report uses and starts a background pass over the pending folder.
 * SetIdentity can fill in email and device later. Report sends in the background and falls back to
 * a pending file. ReportFatal writes the file first and deletes it only after a send that finishes
 * within three seconds.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;

namespace BelneNia.Core.Diagnostics;

/// <summary>
/// Envia falhas ao servidor como <see cref="ClientCrashReportDto"/>. O que não pôde ser enviado
/// fica na pasta de pendentes e vai na próxima abertura.
/// </summary>
public static class CrashReporter
{
    private static string _source = "app";
    private static string _appVersion = "0.0.0";
    /// <summary>
    /// A no-op until Initialize, so logging before it never throws.
    /// </summary>
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Null turns pending files off: Keep writes nothing and the pending pass returns at once.
    /// </summary>
    private static string? _pendingDir;
    private static Func<string>? _recentLog;
    private static string? _email;
    private static string? _deviceId;

    public static void Initialize(string source, string appVersion, Action<string>? log = null,
        string? pendingDir = null, Func<string>? recentLog = null)
    {
        _source = source;
        _appVersion = appVersion;
        _log = log ?? (_ => { });
        _pendingDir = pendingDir;
        _recentLog = recentLog;
        // Runs after the fields are set, because SendPendingAsync reads the pending folder and
        // Send reads the version.
        _ = Task.Run(SendPendingAsync);
    }

    public static void SetIdentity(string? email, string? deviceId)
    {
        _email = email;
        _deviceId = deviceId;
    }

    public static void Report(Exception ex, string context) => _ = Task.Run(() => SendAsync(Build(ex, context)));

    /// <summary>The process is going down: the report is kept on disk first, then sent if there is time.</summary>
    public static void ReportFatal(Exception? ex, string context)
    {
        var report = Build(ex, context);
        var file = Keep(report);
        try
        {
            // When Wait returns false the file is left for the next start. A send that throws
            // surfaces here as an AggregateException and is swallowed by the catch.
            if (Send(report).Wait(TimeSpan.FromSeconds(3)) && file is not null) File.Delete(file);
        }
        catch { /* stays pending */ }
    }

    private static ClientCrashReportDto Build(Exception? ex, string context)
    {
        string? log = null;
        // A failing log source must not stop the report, so the report then goes out with no log.
        try { log = _recentLog?.Invoke(); } catch { }
        return new ClientCrashReportDto(_appVersion, RuntimeInformation.OSDescription, _source,
            ex?.GetType().FullName, ex?.Message, ex?.ToString(), context,
            _deviceId ?? DeviceIdentity.Get(), _email, DateTimeOffset.UtcNow, log);
    }

    private static async Task SendAsync(ClientCrashReportDto report)
    {
        try { await Send(report); }
        catch (Exception e)
        {
            _log($"Relatório de falha não enviado: {e.Message}");
            Keep(report);
        }
    }

    private static async Task Send(ClientCrashReportDto report)
    {
        using var api = new BelneNiaApiClient(ClientConfig.ResolveServerUrl()) { AppVersion = _appVersion, DeviceId = report.DeviceId };
        await api.ReportCrashAsync(report);
        _log($"Relatório de falha enviado ({report.Context}).");
    }

    private static string? Keep(ClientCrashReportDto report)
    {
        if (_pendingDir is null) return null;
        try
        {
            Directory.CreateDirectory(_pendingDir);
            // The timestamp down to the millisecond plus a GUID gives two reports made in the same
            // millisecond distinct names.
            var file = Path.Combine(_pendingDir, $"{report.Timestamp:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(report));
            return file;
        }
        catch { return null; }
    }

    private static async Task SendPendingAsync()
    {
        if (_pendingDir is null || !Directory.Exists(_pendingDir)) return;
        foreach (var file in Directory.GetFiles(_pendingDir, "*.json"))
        {
            try
            {
                var report = JsonSerializer.Deserialize<ClientCrashReportDto>(File.ReadAllText(file));
                // A file that parses to null is deleted without being sent.
                if (report is not null) await Send(report);
                File.Delete(file);
            }
            catch (Exception e)
            {
                _log($"Relatório pendente não enviado: {e.Message}");
                // Stops at the first failure, so while the server can't be reached the remaining
                // files are left for the next Initialize.
                return;
            }
        }
    }
}
