/*
 * Drives the home screen: switching between its pages, choosing a game, server and relay,
 * comparing direct and relayed latency, loading the inbox and promo banner, first-run and
 * what's-new dialogs, the FPS overlay, and the account-settings summary. ShowPage sets which host
 * is visible, then refreshes that page or opens a tab of the shared ToolsView. Picking a game in
 * ApplySelectedGame fills the server list. A server selection change runs
 * ServersList_SelectionChanged, which saves the choice, probes the direct route once and feeds
 * UpdateGameCompare. The _loadingPrefs flag is raised while checkboxes are set from code so that
 * their change handlers skip saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.I18n;
using BelneNia.Core.Latency;
using BelneNia.Core.Net;
using BelneNia.Core.Text;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    internal void ShowPage(string page)
    {
        // "apps" and "rooms" need their optional views, so when a view is null the request falls
        // back to "home" rather than showing an empty host.
        if ((page == "apps" && _connections is null) || (page == "rooms" && _roomsView is null))
            page = "home";
        _page = page;
        var games = page == "games";
        var settings = page == "settings";
        var home = page == "home";
        var apps = page == "apps";
        var rooms = page == "rooms";
        RoomsHost.IsVisible = rooms;
        GamesShell.IsVisible = games;
        SettingsShell.IsVisible = settings;
        DashHost.IsVisible = home;
        AppsHost.IsVisible = apps;
        // ToolsHost is the catch-all: any page name other than these five, such as "analyzer",
        // "boost" or "hw", shows the tools area.
        ToolsHost.IsVisible = !games && !settings && !home && !apps && !rooms;
        SetNavHighlight(page);

        // Página nova: sempre parte do topo, mesmo que o usuário tenha rolado a anterior.
        var target = (Control)(games ? GamesShell : settings ? SettingsShell : home ? DashHost : apps ? AppsHost : rooms ? RoomsHost : ToolsHost);
        // The target is hidden first, then brought into view and shown at background priority,
        // after the layout of the newly visible host has run.
        target.Opacity = 0;
        Dispatcher.UIThread.Post(() =>
        {
            target.BringIntoView();
            target.Opacity = 1;
        }, DispatcherPriority.Background);

        // Each of the five named pages refreshes its own content and returns, so only tool pages
        // reach the ToolsView code below.
        if (games) { RefreshHistory(); return; }
        if (home) { RefreshDashboard(); return; }
        if (apps) { _connections?.Refresh(); return; }
        if (rooms) { _roomsView?.Refresh(); return; }
        if (settings) { UpdateAccountConfigText(); return; }
        try
        {
            // ToolsView is built once and reused. The lambdas read _regions and _games at call
            // time, so tabs always see the current lists.
            if (_tools is null)
            {
                _tools = new ToolsView(_api, _engine, _prefs,
                    () => _regions.Select(r => r.Dto).ToList(),
                    () => _games.SelectMany(g => g.Dto.Processes).ToList());
                // When the current page is a tool page, _page follows the tab the user switched
                // to, so the nav highlight tracks the tab. Otherwise only the highlight is
                // refreshed.
                _tools.TabChanged += tab => { if (ToolPages.Contains(_page)) _page = tab; SetNavHighlight(_page); };
            }
            ToolsHost.Content = _tools;
            // Tab names map as follows: "tools" opens "analyzer", "boost" stays "boost", and any
            // other name (for example "hw") is passed through unchanged.
            _tools.OpenTab(page switch { "tools" => "analyzer", "boost" => "boost", _ => page });
        }
        catch (Exception ex)
        {
            // On failure the dashboard is shown, and _page and the highlight are reset to "home"
            // so the nav does not point at a page that is not visible.
            SetFooter("Erro ao abrir ferramentas: " + ex.Message, error: true, ok: false);
            DashHost.IsVisible = true;
            ToolsHost.IsVisible = false;
            _page = "home";
            SetNavHighlight("home");
        }
    }

    // --------- navegação do topo (Início / Jogos / Ferramentas) ---------

    private void SetNavHighlight(string page)
    {
        // True for any page listed in ToolPages, which covers both the tools tabs and the boost/hw
        // section.
        var tool = ToolPages.Contains(page);
        NavHome.Classes.Set("on", page == "home");
        NavGames.Classes.Set("on", page == "games");
        NavApps.Classes.Set("on", page == "apps");
        NavRooms.Classes.Set("on", page == "rooms");
        // "Ferramentas" e "Melhorar conexão" são seções parecidas; só uma fica colorida.
        NavTools.Classes.Set("on", tool && page is not ("boost" or "hw"));
        NavBoost.Classes.Set("on", page is "boost" or "hw");
        SettingsButton.Classes.Set("on", page == "settings");
    }

    /// <summary>
    /// The history "see all" link opens the analyzer tab of the tools area.
    /// </summary>
    private void HistoryAll_Click(object? sender, RoutedEventArgs e) => ShowPage("analyzer");

    // --------- jogos ---------

    private void Search_Changed(object? sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Adding a custom server needs the "custom" game template from the server's game list. The
    /// host is asked first, then a name, which defaults to the host. The entry is persisted before
    /// the in-memory game list, category bar, filter and count are updated.
    /// </summary>
    private async void AddCustom_Click(object? sender, RoutedEventArgs e)
    {
        if (_customGameTemplate is null)
        {
            SetFooter("Jogo 'custom' ausente no painel. Atualize o servidor.", error: true, ok: false);
            return;
        }

        var owner = OwnerWindow;
        if (owner is null) return;

        var host = await PromptDialog.AskAsync(owner, "IP ou host do servidor:", Loc.T("games.custom.add"), "");
        // A cancelled or blank host aborts before anything is saved.
        if (string.IsNullOrWhiteSpace(host)) return;
        var name = await PromptDialog.AskAsync(owner, "Nome:", Loc.T("games.custom"), host);
        if (string.IsNullOrWhiteSpace(name)) name = host;

        // The whole stored list is loaded, appended to and written back, so existing custom
        // servers are kept. The id is a GUID in "N" form (32 hex digits, no dashes).
        var path = CustomServerStore.DefaultPath(AppInfo.DataDir);
        var list = CustomServerStore.Load(path);
        var srv = new CustomServer(Guid.NewGuid().ToString("N"), name.Trim(), host.Trim(), null);
        list.Add(srv);
        CustomServerStore.Save(path, list);

        // A record copy of the template with this server's name. CustomServerId ties the game item
        // to the stored entry.
        var dto = _customGameTemplate with { Name = srv.Name, Category = Loc.T("games.custom") };
        _games.Add(new GameItem(dto) { CustomServerId = srv.Id });
        BuildCategoryBar();
        ApplyFilter();
        OpenGame(_games.Last());
        UpdateGamesCount();
        SetFooter("Servidor " + srv.Name + " adicionado.", error: false, ok: true);
    }

    // --------- caixa de mensagens ---------

    private async void Inbox_Click(object? sender, RoutedEventArgs e) => await LoadInboxAsync(markRead: true);

    /// <summary>
    /// Fetches a fresh inbox and opens the news dialog. Any failure is swallowed, so the click
    /// simply does nothing.
    /// </summary>
    private async void Promo_Click(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            var data = await _api.GetInboxAsync();
            var dialog = new NewsPromoDialog(_api, data, _prefs);
            var win = OwnerWindow;
            // The dialog is modal only when the owner window is visible; otherwise it opens as a
            // standalone window.
            if (win is not null && win.IsVisible) await dialog.ShowDialog(OwnerWindow);
            else dialog.Show();
        }
        catch
        {
        }
    }

    private void PromoDismiss_Click(object? sender, RoutedEventArgs e) => PromoBanner.IsVisible = false;

    /// <summary>
    /// Refreshes the badge, promo banner, news rows and daily tip from one inbox fetch. markRead is
    /// true only when the user opens the inbox: that path skips banner application and the
    /// automatic dialog, and marks messages read.
    /// </summary>
    private async Task LoadInboxAsync(bool markRead = false)
    {
        try
        {
            var data = await _api.GetInboxAsync();
            var unread = data.Messages.Count(message => !message.Read);
            InboxBadge.IsVisible = unread > 0;
            // The badge is capped, so 12 unread shows "9+" and 3 shows "3".
            InboxBadgeText.Text = unread > 9 ? "9+" : unread.ToString();

            // Only the first banner is shown in the strip. With no banners the strip keeps its
            // current state.
            var banner = data.Banners.FirstOrDefault();
            if (banner is not null)
            {
                PromoText.Text = string.IsNullOrWhiteSpace(banner.Body) ? banner.Title : banner.Title + ": " + banner.Body;
                ToolTip.SetTip(PromoText, PromoText.Text);
                PromoBanner.IsVisible = true;
            }

            var rows = data.Messages.Take(20).Select(message => new InboxRow(
                message.Title, message.Body, message.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm"), !message.Read)).ToList();
            _dash.SetNews(rows, data.DailyGg);
            // The comparison uses the previous _inbox, so it must run before _inbox is overwritten
            // on the next line. Banners are reapplied only when they changed.
            if (!markRead && (_inbox is null || !SameBanners(_inbox, data))) ApplyBanners(data);
            _inbox = data;
            InboxList.ItemsSource = rows;
            InboxEmpty.IsVisible = rows.Count == 0;
            InboxTipBox.IsVisible = data.DailyGg is not null;
            InboxTip.Text = data.DailyGg is null ? "" : Loc.T("daily.gg") + ": " + data.DailyGg;

            // The automatic dialog opens only on background loads that have unread messages or
            // banners.
            if (!markRead && (unread > 0 || data.Banners.Count > 0))
                NewsPromoDialog.MaybeShowAsync(OwnerWindow, _api, data, _prefs);

            if (markRead)
            {
                // Each message is marked on its own, and a failed call is ignored so the remaining
                // ones are still marked. The badge is hidden afterwards regardless.
                foreach (var message in data.Messages.Where(message => !message.Read).Take(20))
                {
                    try { await _api.MarkMessageReadAsync(message.Id); } catch { }
                }
                InboxBadge.IsVisible = false;
            }
        }
        catch
        {
            // The error text is set only for user-opened loads when no list has been shown yet, so
            // an earlier successful list stays on screen.
            if (markRead && InboxList.ItemsSource is null) InboxEmpty.Text = "Não foi possível carregar as notificações agora.";
        }
    }

    /// <summary>
    /// Banners are compared in order by Id, Title, ImageUrl and Body through anonymous-type
    /// equality. A reorder or any changed field counts as different.
    /// </summary>
    private static bool SameBanners(AppInboxResponse a, AppInboxResponse b) =>
        a.Banners.Select(x => new { x.Id, x.Title, x.ImageUrl, x.Body })
            .SequenceEqual(b.Banners.Select(x => new { x.Id, x.Title, x.ImageUrl, x.Body }));

    // --------- boas-vindas + novidades (após atualizar) ---------

    private async Task MaybeOnboardingAsync()
    {
        // On first run the current version is also marked as seen, so what's-new does not follow
        // the welcome. Prefs are saved before the dialog opens.
        if (!_prefs.OnboardingDone)
        {
            _prefs.OnboardingDone = true;
            _prefs.WhatsNewSeen = ReleaseNotes.Normalize(AppInfo.Version);
            _prefs.Save();

            await NoticeDialog.ShowAsync(OwnerWindow, "Bem-vindo ao BelneNia",
                "1. " + Loc.T("onboarding.1") + "\n\n2. " + Loc.T("onboarding.2") + "\n\n3. " + Loc.T("onboarding.3"),
                "Começar");
            return;
        }
        await MaybeWhatsNewAsync();
    }

    private async Task MaybeWhatsNewAsync()
    {
        // The version is recorded as seen before the notes are looked up. A version without
        // release notes is therefore marked too and not checked again.
        var version = ReleaseNotes.Normalize(AppInfo.Version);
        if (_prefs.WhatsNewSeen == version) return;
        _prefs.WhatsNewSeen = version;
        _prefs.Save();

        var rel = ReleaseNotes.For(version);
        if (rel is null) return;
        var go = await WhatsNewDialog.ShowAsync(OwnerWindow, rel);
        // The dialog can return a navigation target, which is routed like a dashboard link.
        if (go is not null) OnDashNavigate(go);
    }

    private void ToggleOverlay()
    {
        _prefs.OverlayEnabled = !_prefs.OverlayEnabled;
        // The guard lets change handlers that test _loadingPrefs, as Multipath_Changed does,
        // ignore this programmatic check.
        _loadingPrefs = true;
        OverlayCheck.IsChecked = _prefs.OverlayEnabled;
        _loadingPrefs = false;
        _prefs.Save();
        ApplyOverlay();
    }

    /// <summary>
    /// Does nothing until an API client exists. The overlay window is created once and reused. FPS
    /// comes from the pipe engine when the engine is a PipeEngineClient, otherwise from the local
    /// PresentMonHost singleton. The pipe calls are not awaited.
    /// </summary>
    private void ApplyOverlay()
    {
        if (_api is null) return;
        if (_prefs.OverlayEnabled)
        {
            _overlay ??= new OverlayWindow();
            _overlay.Show();
            _overlay.SetStats(_status.Stats?.RelayRttMs, _fps);
            if (_engine is PipeEngineClient pipe) _ = pipe.StartFpsAsync();
            else PresentMonHost.Instance.Start();
        }
        else
        {
            _overlay?.Hide();
            if (_engine is PipeEngineClient pipe) _ = pipe.StopFpsAsync();
            else PresentMonHost.Instance.Stop();
        }
    }

    private void GamesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (GamesList.SelectedItem is not GameItem item)
        {
            return;
        }

        // While GameLocked is set, picking another game is undone.
        if (GameLocked && _current is not null && !ReferenceEquals(item, _current))
        {
            // Durante uma sessão, o seletor permanece no jogo selecionado.
            GamesList.SelectedItem = GamesList.ItemsSource is IEnumerable<GameItem> shown && shown.Contains(_current) ? _current : null;
            return;
        }
        // Reselecting the current game does nothing, so the server list is not rebuilt.
        if (ReferenceEquals(item, _current)) return;
        ApplySelectedGame(item);
    }

    /// <summary>
    /// Sets _current and all game-dependent UI. The server defaults to the one saved for this game
    /// when it is still in the list, otherwise to the first server. The list is disabled when empty
    /// or locked.
    /// </summary>
    private void ApplySelectedGame(GameItem g)
    {
        _current = g;
        GameTitle.Text = g.Name;
        GameCategory.Text = g.Category.ToUpperInvariant();
        ApplyRunningPill(g);
        ApplyGameArt(g);
        UpdateRouteText();
        UpdateConnectionInfo();
        var servers = g.Dto.Servers ?? [];
        ServersList.ItemsSource = servers;
        ServersList.IsEnabled = servers.Count > 0 && !GameLocked;
        ServersList.SelectedItem = servers.FirstOrDefault(x => _prefs.GameServers.TryGetValue(g.Dto.Id, out var sid) && sid == x.Id)
            ?? servers.FirstOrDefault();
        // With servers present, the selection change above leads to UpdateGameCompare. With none,
        // no such change occurs, so the comparison is cleared here.
        if (servers.Count == 0) UpdateGameCompare();
    }

    private async void ServersList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var cg = SelectedGame;
        if (cg != null && SelectedServer is { } cs && 
            (!_prefs.GameServers.TryGetValue(cg.Dto.Id, out var osid) || osid != cs.Id))
        {
            // The pref is written only when the choice differs from the stored one, which avoids
            // redundant synced saves.
            _prefs.GameServers[cg.Dto.Id] = cs.Id;
            _prefs.SaveSynced();
        }
        UpdateConnectionInfo();
        UpdateGameCompare();
        await MeasureDirectAsync();
    }

    /// <summary>Uma medição discreta do caminho direto até o servidor escolhido.</summary>
    private async Task MeasureDirectAsync()
    {
        var srv = SelectedServer;
        // A server is measured once. Its result is cached, including null after a failure, so it
        // is not probed again. While a probe runs, other selections get no probe.
        if (srv is null || _directGame.ContainsKey(srv.Id) || _measuringGame) return;
        _measuringGame = true;
        try
        {
            // Four probes with udp off and a 1500 ms timeout each. The average is stored.
            var t = await TargetProber.ProbeAsync(srv.ProbeHost, srv.ProbePort, udp: false, count: 4, timeoutMs: 1500);
            _directGame[srv.Id] = t.AvgMs;
        }
        catch { _directGame[srv.Id] = null; }
        finally { _measuringGame = false; }
        // Reruns the comparison so the text picks up the new direct value.
        UpdateGameCompare();
    }

    /// <summary>Compara "jogo pelo BelneNia" x "jogo direto" e sugere o relay mais rápido até o servidor.</summary>
    internal void UpdateGameCompare()
    {
        var srv = SelectedServer;
        // Ping até o servidor por cada relay (região → relay + relay → jogo), para o seletor.
        foreach (var r in _regions) r.GameMs = srv is not null && r.PingMs is { } rm && r.RelayToGame(srv.Id) is { } toGame ? rm + toGame : null;
        UpdateLegs();

        if (srv is null)
        {
            CompareBox.IsVisible = false;
            return;
        }

        // Se "Escolher" está no auto e há um relay claramente melhor até esse servidor, destaca no seletor.
        var best = _regions.Where(r => r.GameMs is not null).OrderBy(r => r.GameMs).FirstOrDefault();
        // The best relay is auto-selected only when the user has not picked one and the engine is
        // idle.
        if (best is not null && !_userPickedRelay && _status.State is EngineState.Idle)
            RelaysList.SelectedItem = best;

        _directGame.TryGetValue(srv.Id, out var direct);
        // Prefers the selected relay's figure and falls back to the best relay.
        var inGame = SelectedRelay?.GameMs ?? best?.GameMs;

        CompareBox.IsVisible = true;
        if (inGame is null)
        {
            CompareText.Text = direct is { } dv
                ? $"Até {srv.Name}: direto {dv:0} ms · medindo a rota pelo BelneNia…"
                : $"Medindo o ping até {srv.Name}…";
            CompareText.Foreground = Res("Muted");
        }
        else if (direct is { } dm && inGame < dm - 2)
        {
            // This branch runs only when the relay beats direct by more than 2 ms. Direct 50 with
            // relayed 47 shows "3 ms a menos"; relayed 48 falls to the next branch.
            CompareText.Text = $"Até {srv.Name}: direto {dm:0} ms → pelo BelneNia ~{inGame:0} ms ({dm - inGame:0} ms a menos)";
            CompareText.Foreground = Res("Accent");
        }
        else if (direct is { } dd)
        {
            CompareText.Text = $"Até {srv.Name}: direto {dd:0} ms · pelo BelneNia ~{inGame:0} ms. Sua rota direta já é boa; o BelneNia ainda ajuda com perda e oscilação.";
            CompareText.Foreground = Res("Muted");
        }
        else
        {
            CompareText.Text = $"Até {srv.Name}: pelo BelneNia ~{inGame:0} ms (o servidor do jogo não responde a ping direto).";
            CompareText.Foreground = Res("Muted");
        }
    }

    /// <summary>Atualiza as duas barras que mostram o efeito de cada perna da rota.</summary>
    private void UpdateLegs()
    {
        var r = SelectedRelay;
        // Leg 1 is client→relay: "~" marks an estimated ping, "···" means still measuring, and "—"
        // means no data.
        Leg1Text.Text = r?.PingMs is { } a ? $"{(r.Estimated ? "~" : "")}{a:0} ms" : r?.Measuring == true ? "···" : "—";
        Leg1Line.Background = r?.PingMs is { } b1 ? QualityBrush(b1) : Res("Line2");
        Leg1Text.Foreground = r?.PingMs is { } b2 ? QualityBrush(b2) : Res("Muted");

        var fwd = r is not null && SelectedServer is { } srv ? r.RelayToGame(srv.Id) : null;
        // Leg 2 is relay→game. "auto" means no server is chosen; "—" means the relay has no figure
        // for it.
        Leg2Text.Text = fwd is { } fv ? $"{fv:0} ms" : SelectedServer is null ? "auto" : "—";
        Leg2Line.Background = fwd is { } fw ? QualityBrush(fw) : Res("Line2");
        Leg2Text.Foreground = fwd is { } fg ? QualityBrush(fg) : Res("Muted");
    }

    /// <summary>
    /// Below 40 ms uses Accent, 40 to under 90 uses Warn, and 90 or more uses Danger, so exactly 40
    /// is Warn.
    /// </summary>
    private IBrush QualityBrush(double ms) => Res(ms < 40 ? "Accent" : ms < 90 ? "Warn" : "Danger");

    // --------- configurações da conta (na aba) ---------

    private void Multipath_Changed(object? sender, RoutedEventArgs e)
    {
        // Skips checkbox changes made from code under the _loadingPrefs guard.
        if (_loadingPrefs) return;
        _prefs.Multipath = MultipathCheck.IsChecked == true;
        _prefs.SaveSynced();
        UpdateConnectionInfo();
    }

    /// <summary>
    /// Reflects prefs into the settings tab. The saved server is reselected only when not locked
    /// and when its id is in the current list.
    /// </summary>
    private void OnAccountConfig()
    {
        _loadingPrefs = true;
        MultipathCheck.IsChecked = _prefs.Multipath;
        _loadingPrefs = false;
        if (!GameLocked && SelectedGame is { } sg && ServersList.ItemsSource is IReadOnlyList<GameServerDto> srvs &&
            _prefs.GameServers.TryGetValue(sg.Dto.Id, out var sid) && srvs.FirstOrDefault(x => x.Id == sid) is { } one)
            ServersList.SelectedItem = one;
        UpdateAccountConfigText();
    }

    private void UpdateAccountConfigText()
    {
        var parts = new List<string>
        {
            _prefs.Multipath ? "Multipath ligado" : "Multipath desligado",
            _prefs.MultiNetMode == "mirror" ? "Multi-Internet em espelho" : "Multi-Internet em reserva",
            $"limite de banda {_prefs.QosThrottleKbps} kbps"
        };
        if (_prefs.BoostOnConnect) parts.Add("prioridade alta para o jogo");
        AccountConfigText.Text = string.Join(" · ", parts) + ".";
        // Status priority: unsent local changes first, then the last cloud update time, then
        // "nothing saved".
        AccountConfigSync.Text = _prefs.CloudDirty
            ? "Mudanças deste PC ainda não enviadas (sem conexão com o site)."
            : _prefs.CloudUpdatedAt is { } up
                ? $"Sincronizado com a conta · última alteração {up.ToLocalTime():dd/MM HH:mm}"
                : "Ainda não há configurações salvas na conta.";
    }

    private async void AccountConfig_Click(object? sender, RoutedEventArgs e)
    {
        HideMenus();
        // Opens the web link that the API returns for "/app". Failures go to the footer.
        try { Browser.Open((await _api.GetWebLinkAsync("/app")).Url); }
        catch (Exception ex) { SetFooter("Não foi possível abrir o site: " + ex.Message, error: true, ok: false); }
    }

    private async void AccountConfigReload_Click(object? sender, RoutedEventArgs e)
    {
        // Pulls account prefs with an 8-second limit. False means the local prefs stay in use. The
        // text is refreshed in both cases.
        var ok = await _sync.PullAsync(TimeSpan.FromSeconds(8));
        UpdateAccountConfigText();
        SetFooter(ok ? "Configurações da conta atualizadas." : "Sem conexão com o site agora. Usando as deste PC.",
            error: !ok, ok: ok);
    }

    // --------- solicitar jogo ---------

    private async void RequestGame_Click(object? sender, RoutedEventArgs e)
    {
        var owner = OwnerWindow;
        // Without an owner window nothing opens.
        if (owner is not null)
            await new RequestGameWindow(_api, _engine).ShowDialog(owner);
    }

    private void RelaysList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Só conta como "escolha manual" se o usuário de fato abriu a lista ou interagiu com ela.
        if (RelaysList.IsDropDownOpen || RelaysList.IsKeyboardFocusWithin || RelaysList.IsPointerOver)
            _userPickedRelay = true;
        UpdateRouteText();
    }
}
