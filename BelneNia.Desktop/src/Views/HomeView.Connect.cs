/*
 * Runs the home screen's connect flow. The route text and the connect button's enabled state
 * follow the selected relay, the selected game and the engine state. The button cancels,
 * disconnects or builds a ConnectCommand, depending on the state held in _status. ApplyStatus
 * stores each new engine status, restyles the controls and, when the engine falls back to Idle,
 * routes the error code to session expiry, update-required or a catalog refresh. Background work
 * merges a fresh catalog into the region and game lists without dropping the connected region, and
 * a process scan flags which games are running. Shutdown stops the timers and detaches the engine
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Net;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    void UpdateRouteText()
    {
        // The relay's name and code are shown when a relay is selected; otherwise the user is
        // prompted to choose a server.
        RouteText.Text = SelectedRelay is { } r
            ? $"Rota via {r.Name} ({r.Dto.Code})"
            : "Escolha um servidor BelneNia";
        // Every relay change also refreshes the button state, the connection info and the route
        // legs.
        UpdateConnectEnabled();
        UpdateConnectionInfo();
        UpdateLegs();
        // The game comparison is recomputed only after the view has loaded and a game server is
        // selected.
        if (IsLoaded && SelectedServer != null) UpdateGameCompare();
    }

    /// <summary>
    /// Any non-Idle state keeps the button enabled so it can cancel or disconnect; in Idle it also
    /// needs an account allowed to connect, a game and a relay.
    /// </summary>
    void UpdateConnectEnabled()
        => ConnectButton.IsEnabled = _engine != null &&
                                     (_status.State != EngineState.Idle ||
                                      (_account.CanConnect && SelectedGame != null && SelectedRelay != null));

    async void Probe_Click(object? sender, RoutedEventArgs e)
    {
        // The manual probe clears the user-picked flag first, so the flag reads false while
        // ProbeAsync runs.
        _userPickedRelay = false;
        await ProbeAsync();
    }

    // ---------------- ping ----------------
    bool WindowOnScreen()
        => TopLevel.GetTopLevel(this) is Window { IsVisible: true, WindowState: not WindowState.Minimized };

    // ---------------- processos dos jogos ----------------
    void CheckRunningGames()
    {
        // Names are matched ignoring case, and a game's exe entries are compared without
        // extension, so "Game.exe" matches a running process named "game".
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            // Reading ProcessName can throw for processes this user cannot inspect; those are
            // skipped, and every Process handle is disposed either way.
            try { names.Add(p.ProcessName); } catch { /* sem acesso */ }
            finally { p.Dispose(); }
        }

        // The UI refresh below is keyed on the count of running games, not on which ones are
        // running.
        var before = _games.Count(g => g.IsRunning);
        foreach (var g in _games)
            g.IsRunning = g.Dto.Processes.Any(exe =>
                names.Contains(Path.GetFileNameWithoutExtension(exe)));

        var after = _games.Count(g => g.IsRunning);

        // conexões (otimização do jogo)
        _connections?.OnProcessesChecked();

        // Counts differ: dashboard, counter, category bar, filter and the selected game's pill may
        // all need redrawing.
        if (after != before)
        {
            if (_page == "home") RefreshDashboard();
            UpdateGamesCount();
            // This is true only when the count crosses zero, such as 0→1 or 2→0, not 1→2, because
            // only then does the open-games tab appear or vanish.
            if (before == 0 != (after == 0)) BuildCategoryBar(); // aba Abertos aparece/some
            if (_category == CatOpen) ApplyFilter();
            if (SelectedGame is { } sg) ApplyRunningPill(sg);
        }
    }

    // ---------------- conectar ----------------
    async void Connect_Click(object? sender, RoutedEventArgs e)
    {
        // Without an engine the button does nothing.
        if (_engine is null) return;
        try
        {
            // The one button acts by state: Connecting or Starting cancels, Connected disconnects,
            // and anything else starts a connection.
            switch (_status.State)
            {
                case EngineState.Connecting:
                case EngineState.Starting:
                    AppLog.Info("Cancel conectando/ligando");
                    await _engine.CancelAsync();
                    break;
                case EngineState.Connected:
                    AppLog.Info("Disconnect pedido pelo usuário");
                    await _engine.DisconnectAsync();
                    break;
                default:
                    // In Idle with no game selected the click is ignored.
                    if (SelectedGame is not { } g) break;
                    // Extra apps and per-app regions come from the connections controller; both
                    // are null when that controller is absent.
                    await ConnectGameAsync(g, _connections?.ExtrasFor(g.Dto.Id), _connections?.AppRegions());
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Connect_Click", ex);
            ApplyStatus(new EngineStatus(EngineState.Idle, ex.Message, true));
        }
    }

    async Task ConnectGameAsync(GameItem game, IReadOnlyList<int>? extraApps,
        IReadOnlyDictionary<int, int>? appRegions = null, RegionItem? forcedRegion = null)
    {
        // A forcedRegion overrides the relay selected in the list.
        if (_engine is null) return;
        try
        {
            var region = forcedRegion ?? SelectedRelay;
            // Connecting needs both a region and an API access token; missing either only shows a
            // footer error and leaves the state unchanged.
            if (region is null || _api.AccessToken is not { } token)
            {
                SetFooter("Nenhum servidor BelneNia disponível agora.", error: true);
                return;
            }

            // aplica o que o painel mudou agora (app convidado, conexão editada) antes de conectar
            await _sync.PullAsync(TimeSpan.FromSeconds(2));

            // The main game and duplicates are removed; e.g. extras [5,7,5,3] for game 5 become
            // [7,3].
            var extras = (extraApps ?? []).Where(id => id != game.Dto.Id).Distinct().ToList();
            AppLog.Info($"Connect game={game.Name}({game.Dto.Id}) region={region.Name}({region.Dto.Id}) " +
                        $"status={region.Dto.Status} server={SelectedServer?.Name ?? "-"} " +
                        $"multipath={MultipathCheck.IsChecked == true} apps=[{string.Join(",", extras)}]");
            // The UI switches to Connecting before any await, carrying game and region ids so the
            // connected game and region can be marked.
            ApplyStatus(new EngineStatus(EngineState.Connecting, $"Conectando {game.Name} via {region.Name}...", false,
                GameId: game.Dto.Id, RegionId: region.Dto.Id));

            // servidor escolhido na seleção do servidor do jogo (apps de grupo resolvem no
            // relay pela própria conexão — o servidor de um app só vale para ele)
            var server = ReferenceEquals(SelectedGame, game) ? SelectedServer?.Id : null;
            // ping medido aqui — o relay ranqueia por esses valores
            var pings = _regions.Where(r => r.PingMs.HasValue)
                                .Select(r => new RegionPing(r.Dto.Id, r.PingMs!.Value))
                                .ToList();
            // hosts próprios do jogo: o engine força só o tráfego deles pelo relay
            IReadOnlyList<string>? customCidrs = null;
            // A game with a custom server resolves that host to CIDRs; an unknown id or an empty
            // result throws, and the catch below reverts to Idle with an error.
            if (game.CustomServerId is { } cid)
            {
                var host = CustomServerStore.Load(
                        CustomServerStore.DefaultPath(AppInfo.DataDir))
                    .FirstOrDefault(c => c.Id == cid);
                if (host != null)
                    customCidrs = await CustomServerStore.ToCidrsAsync(host.Host);
                if (customCidrs is null or { Count: 0 })
                    throw new InvalidOperationException("Não foi possível resolver o host personalizado.");
            }
            // Multi-network IPs and mode are sent only when the IP list is non-empty. Extra apps
            // are dropped for custom-server games, and the app-region map keeps only extras routed
            // to a different region: extras [7,3], map {7:2,3:1,9:4}, region 1 → {7:2}.
            await _engine.ConnectAsync(new ConnectCommand(token, game.Dto.Id, region.Dto.Id,
                BelneNia.Core.Engine.DeviceIdentity.Get(), AppInfo.Version, server, MultipathCheck.IsChecked == true, pings, customCidrs,
                _prefs.MultiNetIps.Count > 0 ? _prefs.MultiNetIps : null,
                _prefs.MultiNetIps.Count > 0 ? _prefs.MultiNetMode : null,
                extras.Count > 0 && game.CustomServerId == null ? extras : null,
                extras.Count > 0 && game.CustomServerId == null && appRegions != null && appRegions.Count > 0
                    ? appRegions.Where(kv => extras.Contains(kv.Key) && kv.Value != region.Dto.Id)
                                .ToDictionary(kv => kv.Key, kv => kv.Value)
                    : null));
        }
        catch (Exception ex)
        {
            // Any failure, including engine or resolution errors, leaves the view in Idle with the
            // error flag set and the exception message shown.
            AppLog.Error("ConnectGameAsync", ex);
            ApplyStatus(new EngineStatus(EngineState.Idle, ex.Message, true));
        }
    }

    // ---------------- catálogo em segundo plano ----------------
    async Task RefreshAccountAsync()
    {
        // A reentrancy guard keeps overlapping timer or error-triggered refreshes from running
        // together; finally always clears it.
        if (_refreshingCatalog || _api is null) return;
        _refreshingCatalog = true;
        try
        {
            var catalog = await _api.GetCatalogAsync();
            _account = catalog.Account;
            ApplyAccount();
            MergeGames(catalog.Games);
            // A quiet re-probe runs only when MergeRegions reports a change while the engine is
            // idle.
            if (MergeRegions(catalog.Regions)) await ProbeAsync(quiet: true);
        }
        catch (ApiException ex) when (ex.Unauthorized)
        {
            // An unauthorized response ends the session; any other failure is only logged, and the
            // old catalog stays in place.
            SessionExpired?.Invoke();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Atualizar catálogo: " + ex.Message);
        }
        finally
        {
            _refreshingCatalog = false;
        }
    }

    /// <summary>
    /// Returns true only when at least one region actually changed and the engine is idle, meaning
    /// a re-probe is worthwhile.
    /// </summary>
    bool MergeRegions(IReadOnlyList<RegionDto> fresh)
    {
        // The list is left untouched during a probe, since the probe is working on these items.
        if (_probing) return false;
        // While connecting or connected, the active region is protected from removal even if the
        // catalog dropped it.
        int? connectedId = _status.State == EngineState.Idle ? null : _status.RegionId;
        var prevSelected = SelectedRelay;

        var changed = false;
        var structural = false;

        // servidor que saiu do catálogo
        foreach (var gone in _regions.Where(r => r.Dto.Id != connectedId &&
                                                 fresh.All(f => f.Id != r.Dto.Id)).ToList())
        {
            // A region gone from the catalog is removed, which counts as structural but not as a
            // change needing a probe.
            AppLog.Info($"Região saiu: {gone.Name}");
            _regions.Remove(gone);
            structural = true;
        }

        // The list is reordered to follow the catalog order, index by index. New items are
        // inserted at i, clamped to the list end, and existing ones are moved to i.
        for (var i = 0; i < fresh.Count; i++)
        {
            var dto = fresh[i];
            var item = _regions.FirstOrDefault(r => r.Dto.Id == dto.Id);
            if (item == null)
            {
                AppLog.Info($"Região nova: {dto.Name} ({dto.Status})");
                item = new RegionItem(dto);
                _regions.Insert(Math.Min(i, _regions.Count), item);
                changed = structural = true;
                continue;
            }
            // A differing DTO is handed to the item, which reports whether anything it cares about
            // changed; the connected flag lets Update treat the live region specially.
            if (item.Dto != dto)
            {
                if (item.Dto.Status != dto.Status)
                    AppLog.Info($"Região {dto.Name}: {item.Dto.Status} → {dto.Status}");
                changed |= item.Update(dto, dto.Id == connectedId);
                structural = true;
            }
            var current = _regions.IndexOf(item);
            // The bound guard matters because a protected connected region can keep the list
            // longer or shorter than the catalog.
            if (current != i && i < _regions.Count) _regions.Move(current, i);
        }

        // With no removal, insertion or DTO change, nothing downstream is refreshed.
        if (!structural) return false; // nada mudou

        // a seleção pode ter sumido do combo depois da reconstituição
        if (SelectedRelay == null)
            RelaysList.SelectedItem = prevSelected is { } p && _regions.Contains(p)
                ? prevSelected : _regions.FirstOrDefault();
        // The selection is restored or defaulted before the hint, button, dashboard and
        // connections are refreshed.
        UpdateRelayHint();
        UpdateConnectEnabled();
        _dash.SetRegions(_regions);
        _connections?.OnRegionsChanged();
        return changed && _status.State == EngineState.Idle;
    }

    void MergeGames(IReadOnlyList<GameDto> fresh)
    {
        // jogo aparecido desde a última vez — entra na lista e ganha capa
        var added = fresh.Where(g => g.Slug != "custom" && _games.All(x => x.Dto.Id != g.Id))
                         .Select(g => new GameItem(g)).ToList();
        // Only additions are handled here; games missing from a fresh catalog stay listed, and
        // "custom" slugs are never added from the catalog.
        if (added.Count == 0) return;
        foreach (var g in added) _games.Add(g);
        AppLog.Info("Jogos novos no catálogo: " + string.Join(", ", added.Select(g => g.Dto.Name)));
        BuildCategoryBar();
        ApplyFilter();
        UpdateGamesCount();
        // Covers load only for the newly added games.
        _covers.LoadCovers(added);
    }

    void UpdateRelayHint()
    {
        // The on-demand hint appears as soon as any region is marked OnDemand.
        RelayHint.Text = _regions.Count == 0
            ? "Nenhum servidor disponível no momento."
            : _regions.Any(r => r.Dto.OnDemand)
                ? "O menor ping é escolhido sozinho. Regiões \"liga ao conectar\" levam ~1–2 min na primeira conexão."
                : "O servidor BelneNia com menor ping é escolhido sozinho.";
    }

    public void Shutdown()
    {
        // All four timers stop first so no further tick touches the view.
        _processTimer.Stop();
        _catalogTimer.Stop();
        _pingTimer.Stop();
        _clock.Stop();
        // Unsubscribing stops engine status and fps callbacks from reaching this view after shutdown.
        if (_engine != null) { _engine.StatusChanged -= OnEngineStatus; _engine.FpsChanged -= OnEngineFps; }
        // The overlay is closed and the field cleared, so later status updates skip it.
        _overlay?.Close();
        _overlay = null;
    }

    void ApplyStatus(EngineStatus s)
    {
        // The previous status is kept so the code below can react to transitions rather than to
        // repeated updates.
        var prev = _status;
        _status = s;
        // The region named by the status, if still listed, has its Status text adjusted per state
        // below.
        var connectedRegion = s.RegionId is { } rid
            ? _regions.FirstOrDefault(r => r.Dto.Id == rid) : null;
        MarkConnectedGame(s);

        switch (s.State)
        {
            // Idle resets every metric, the chart, the clock and the controls, and colors the
            // footer and pill by the error flag.
            case EngineState.Idle:
                SetConnectLook("idle", "CONECTAR");
                ConnectSub.Text = "";
                StopAnimations();
                PingValue.Text = LossValue.Text = JitterValue.Text = "—";
                PingValue.Foreground = Res("Text");
                TimeValue.Text = "00:00";
                TimeStatus.Text = "Desconectado";
                TrafficValue.Text = "—";
                SetMetricGrade(PingGrade, PingGradeText, null);
                SetMetricGrade(LossGrade, LossGradeText, null);
                SetMetricGrade(JitterGrade, JitterGradeText, null);
                SetRouteControlsEnabled(true);
                FooterDot.Fill = Res(s.IsError ? "Danger" : "Accent");
                SetStatusPill(s.IsError ? "Danger" : "Faint", s.IsError ? "Falha ao conectar" : "Desconectado");
                ClearChart();
                RefreshQualityPanel(null);
                _clock.Stop();
                // A region this view marked "starting" goes back to "sleeping" when the attempt
                // ends.
                if (connectedRegion is { Status: "starting" }) connectedRegion.Status = "sleeping"; // havia ligado no clique
                break;
            case EngineState.Connecting:
            case EngineState.Starting:
                // Starting means the relay server is being powered on; Connecting uses the same
                // layout with different labels.
                var provisioning = s.State == EngineState.Starting;
                SetConnectLook("busy", provisioning ? "LIGANDO…" : "CONECTANDO…");
                // When the engine reports an ETA, it is shown in seconds next to the cancel hint.
                ConnectSub.Text = s.EtaSeconds is { } eta ? $"~{eta}s · clique para cancelar" : "Clique para cancelar";
                TimeStatus.Text = provisioning ? "Ligando servidor…" : "Conectando…";
                SetStatusPill("Warn", provisioning ? "Ligando servidor…" : "Conectando…");
                SetRouteControlsEnabled(false);
                // The spinner starts only when entering the busy state, not again on each Connecting
                // or Starting update.
                if (!prev.Busy) StartSpin();
                if (provisioning && connectedRegion != null) connectedRegion.Status = "starting";
                break;
            case EngineState.Connected:
                // One-time setup happens on entering Connected; later Connected updates only
                // refresh the pill, stats, time and overlay.
                if (prev.State != EngineState.Connected)
                {
                    SetConnectLook("connected", "DESCONECTAR");
                    ConnectSub.Text = "Tráfego do jogo passando pelo BelneNia";
                    StopAnimations();
                    StatusDot.Classes.Set("pulse", true);
                    FooterDot.Fill = Res("Accent");
                    TimeStatus.Text = "Conectado";
                    if (_prefs.BoostOnConnect && SelectedGame is { } boosted)
                        _ = Task.Run(() => BelneNia.Core.Windows.PcBoost.BoostGameProcesses(boosted.Dto.Processes));
                    SetRouteControlsEnabled(false);
                    _clock.Start();
                    if (connectedRegion != null) connectedRegion.Status = "online";
                }
                SetStatusPill("Accent", ConnectedPillText(connectedRegion, s.Stats?.RelayRttMs));
                RefreshStats(s.Stats);
                RefreshTime();
                _overlay?.SetStats(s.Stats?.RelayRttMs, _fps);
                break;
        }

        // A footer message is shown unless this is a repeat Connected update with the same error
        // flag, which avoids repainting it on every stats tick.
        if (s.Message is { } msg && (s.State != EngineState.Connected ||
                                     prev.State != EngineState.Connected || s.IsError != prev.IsError))
            SetFooter(msg, s.IsError, s.State == EngineState.Connected && !s.IsError);

        UpdateConnectEnabled();
        UpdateConnectionInfo();
        // Only the transition into Connected records the game as recent.
        if (s.State == EngineState.Connected && prev.State != EngineState.Connected
            && s.GameId is { } rememberedGame)
            RememberRecent(rememberedGame);
        // conexões (otimização do jogo)
        _connections?.OnStatus(s);
        // dashboard: conexão ao vivo (só em mudança de estado fora do Início)
        if (_page == "home" || s.State != prev.State) RefreshDashboardConnection();

        // Errors are dispatched when the code changes or on leaving a non-Idle state. For example,
        // Connected → Idle with no specific code falls to the default and refreshes the account.
        if (s.State == EngineState.Idle && (s.ErrorCode != prev.ErrorCode ||
                                            (prev.State != EngineState.Idle && s.State == EngineState.Idle)))
        {
            switch (s.ErrorCode)
            {
                case EngineError.Unauthorized:
                    SessionExpired?.Invoke(); break;
                case EngineError.Forbidden:
                case EngineError.Rejected:
                    // Forbidden and rejected attempts refresh the catalog so the account limits
                    // and regions shown are current.
                    _ = RefreshAccountAsync(); break;
                case EngineError.UpdateRequired:
                    UpdateRequired?.Invoke(); break;
                default:
                    _ = RefreshAccountAsync(); break;
            }
        }
    }

    // dashboard ao vivo: conexão atual e app principal
    void RefreshDashboardConnection()
    {
        // The region comes from the status when it has one, otherwise from the list selection.
        var reg = _status.RegionId is { } rid ? _regions.FirstOrDefault(r => r.Dto.Id == rid) : SelectedRelay;
        // Without app ids the session counts as one app.
        _dash.SetConnection(_status, QuickGame(), reg?.Name, _status.AppIds?.Count ?? 1);
    }

    // jogo agora conectado vai pro topo dos recentes — só depois de conectar de verdade;
    // custom/web não entram
    void RememberRecent(int gameId)
    {
        var g = _games.FirstOrDefault(x => x.Dto.Id == gameId);
        // Custom-server and web apps are never recorded.
        if (g == null || g.CustomServerId != null || ConnectionController.IsWebApp(g.Dto)) return;
        // The game moves to the front and the list is capped at 12: with 12 entries, adding a new
        // id drops the oldest.
        _prefs.RecentGames.Remove(gameId);
        _prefs.RecentGames.Insert(0, gameId);
        if (_prefs.RecentGames.Count > 12) _prefs.RecentGames.RemoveRange(12, _prefs.RecentGames.Count - 12);
        _prefs.Save();
        // app da sessão ativa (o principal)
        _connections?.EnsureApp(g, enabled: true);
    }

    void SetRouteControlsEnabled(bool enabled)
    {
        MultipathCheck.IsEnabled = ProbeButton.IsEnabled = enabled;
        // The servers list is enabled only when the selected game offers servers.
        ServersList.IsEnabled = enabled && (SelectedGame?.Dto.Servers?.Count ?? 0) > 0;
        RelaysList.IsEnabled = enabled;
    }
}
