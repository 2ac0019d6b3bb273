using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Infrastructure;

/// <summary>
/// Two-way sync of the account's persisted client config. `PullAsync` runs
/// once right after login: the cloud copy replaces the local one
/// field-by-field — unless local edits haven't reached the cloud yet, in
/// which case those are pushed instead, so nothing done offline gets lost.
/// `Applied` fires whenever a copy was applied; the caller re-applies the
/// preferences (e.g. reloads per-game network settings). Edits push back
/// debounced (1.5 s), even mid-session.
/// </summary>
public sealed class ConfigSync : IDisposable
{
    private readonly BelneNiaApiClient _api;
    private readonly AppPrefs _prefs;
    private CancellationTokenSource? _debounce;

    public ConfigSync(BelneNiaApiClient api, AppPrefs prefs)
    {
        _api = api;
        _prefs = prefs;
        _prefs.SyncedChanged += PushSoon;
    }

    public void Dispose() => _prefs.SyncedChanged -= PushSoon;

    public event Action? Applied;

    /// <returns>true when the remote read succeeded (even if nothing changed)</returns>
    public async Task<bool> PullAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // Offline edits win: they are pushed, and the server's echoed copy is applied instead
            // of reading the cloud one.
            if (_prefs.CloudDirty)
            {
                Apply(await _api.SaveConfigAsync(FromPrefs(), cts.Token));
                return true;
            }

            var remote = await _api.GetConfigAsync(cts.Token);
            // Local prefs stay as they are and CloudDirty is untouched, yet the read still counts
            // as successful.
            if (remote.UpdatedAt is null) return true;    // nunca salvo na conta
            Apply(remote);
            return true;
        }
        catch (Exception ex)
        {
            // Cloud unreachable or slow: run with the cached copy.
            AppLog.Info("Config da conta indisponível, usando a cópia local: " + ex.Message);
            // False only when the call threw or the timeout cancelled it.
            return false;
        }
    }

    private void PushSoon()
    {
        // Each edit cancels the pending push and restarts the 1.5 s wait, so a burst of edits
        // sends a single save.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1500, cts.Token);
                // Prefs are read after the delay, so the save carries the values as of send time,
                // not as of the first edit.
                var saved = await _api.SaveConfigAsync(FromPrefs(), cts.Token);
                // Runs on the UI thread, where the current debounce source is compared against
                // this push's one.
                Dispatcher.UIThread.Post(() =>
                {
                    if (!ReferenceEquals(_debounce, cts)) return;  // a newer edit superseded this push
                    _prefs.CloudDirty = false;                     // `saved` is the stored truth
                    _prefs.CloudUpdatedAt = saved.UpdatedAt;
                    _prefs.Save();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Info("Config da conta não enviada (fica para depois): " + ex.Message); }
        });
    }

    private AppConfigDto FromPrefs() => new(
        _prefs.Multipath, _prefs.MultiNetMode, _prefs.QosThrottleKbps, _prefs.BoostOnConnect,
        new Dictionary<int, int>(_prefs.GameServers));

    private void Apply(AppConfigDto c)
    {
        c = AppConfigRules.Sanitize(c);  // reconciles Multipath x MultiNetMode from the cloud
        _prefs.Multipath = c.Multipath;
        _prefs.MultiNetMode = c.MultiNetMode;
        _prefs.QosThrottleKbps = c.QosThrottleKbps;
        _prefs.BoostOnConnect = c.BoostOnConnect;
        // A missing map from the cloud becomes empty; it is copied so prefs never share the DTO's
        // dictionary.
        _prefs.GameServers = new Dictionary<int, int>(c.GameServers ?? new Dictionary<int, int>());
        _prefs.CloudDirty = false;                        // pulled copy is now the agreed truth
        _prefs.CloudUpdatedAt = c.UpdatedAt;
        _prefs.Save();
        // Fires after Save, so handlers see persisted values; PullAsync also reaches here with the
        // pushed copy.
        Applied?.Invoke();
    }
}
