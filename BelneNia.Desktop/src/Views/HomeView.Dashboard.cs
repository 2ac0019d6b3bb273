using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.I18n;
using BelneNia.Core.Net;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>
/// Tela principal do BelneNia: biblioteca de jogos, relays, status de conexão, mapa de rota,
/// saúde do roteador, plano/uso, aba de ferramentas e aba de configurações.
/// </summary>
public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    public HomeView(BelneNiaApiClient? api, CatalogResponse catalog, IEngineClient? engine, AppPrefs prefs)
    {
        InitializeComponent();
        GamesList.ItemTemplate = new FuncDataTemplate<GameItem>((_, _) => BuildCoverCard());
        RelaysList.ItemTemplate = new FuncDataTemplate<RegionItem>((_, _) => BuildListRow());
        InboxList.ItemTemplate = InfoItemTemplate;

        _api = api;
        _prefs = prefs;
        _covers = new CoverCache(api);
        _sync = new ConfigSync(api, prefs);
        _sync.Applied += OnAccountConfig;
        // The sync object lives only as long as this view stays in the visual tree, and it is
        // disposed on the first detach.
        DetachedFromVisualTree += (_, _) => _sync.Dispose();

        _account = catalog.Account;
        // This must be set before ApplyLoc and before the language combo is filled, so both see
        // the saved language.
        Loc.Language = _prefs.Language;

        // O jogo "custom" fica como modelo; os demais jogos entram na biblioteca.
        _customGameTemplate = catalog.Games.FirstOrDefault(g => g.Slug == "custom");
        // The "custom" slug is kept out of the library, so every lookup in _games only ever sees
        // real catalog entries plus custom servers.
        foreach (var g in catalog.Games.Where(g => g.Slug != "custom"))
            _games.Add(new GameItem(g));
        LoadCustomServers();
        foreach (var r in catalog.Regions)
            _regions.Add(new RegionItem(r));

        RelaysList.ItemsSource = _regions;
        BuildCategoryBar();
        ApplyFilter();
        _covers.LoadCovers(_games);
        SidebarVersion.Text = "v" + AppInfo.Version;
        UpdateGamesCount();
        ApplyAccount();
        ApplyLoc();
        RefreshHistory();
        RefreshQualityPanel(null);

        // An empty catalog leaves nothing selected, and later code has to tolerate a null
        // SelectedGame or SelectedRelay.
        if (_games.Count > 0) GamesList.SelectedIndex = 0;
        if (_regions.Count > 0) RelaysList.SelectedIndex = 0;
        UpdateRelayHint();

        _clock.Tick += (_, _) => RefreshTime();
        _catalogTimer.Tick += async (_, _) => await RefreshAccountAsync();
        // Without an API client there is no account to refresh, so this timer never starts.
        if (api is not null) _catalogTimer.Start();

        // Pings periódicos só enquanto a janela está visível.
        _pingTimer.Tick += async (_, _) =>
        {
            if (WindowOnScreen()) await ProbeAsync(quiet: true);
        };
        _pingTimer.Start();

        _processTimer.Tick += (_, _) => CheckRunningGames();
        _processTimer.Start();
        // Runs once right away, so IsRunning is filled before the first dashboard refresh instead
        // of waiting for the first tick.
        CheckRunningGames();

        // Preferências carregadas sem disparar os handlers.
        _loadingPrefs = true;
        // Setting IsChecked and SelectedItem raises change events, and _loadingPrefs keeps those
        // handlers from writing the same values back to prefs.
        MultipathCheck.IsChecked = _prefs.Multipath;
        OverlayCheck.IsChecked = _prefs.OverlayEnabled;
        // Idiomas disponíveis.
        foreach (var (code, label) in Loc.Languages)
            LangCombo.Items.Add(new ComboBoxItem { Content = label, Tag = code });
        // If the saved language is not in Loc.Languages, nothing is selected.
        LangCombo.SelectedItem = LangCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == Loc.Language);
        _loadingPrefs = false;

        // Clique/toque na biblioteca de jogos.
        GamesList.AddHandler(PointerPressedEvent, GamesList_PointerPressed, RoutingStrategies.Tunnel);
        // handledEventsToo is true, so the release still arrives after the ListBox marks it
        // handled.
        GamesList.AddHandler(PointerReleasedEvent, GamesList_PointerReleased, RoutingStrategies.Bubble, true);
        ChartArea.SizeChanged += (_, _) => DrawChart();
        // On the window, so the keys arrive even when nothing in the view has focus (a game opened by
        // a click hides the library that held it).
        AttachedToVisualTree += (_, e) => (e.Root as InputElement)?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        DetachedFromVisualTree += (_, e) => (e.Root as InputElement)?.RemoveHandler(KeyDownEvent, OnKeyDown);

        // Dashboard é o início: slides do inbox tomam o lugar dos locais quando chegam.
        DashHost.Content = _dash;
        _dash.SlideAction += OnSlideAction;
        _dash.QuickConnect += OnQuickConnect;
        _dash.OpenGame += g => { ShowPage("games"); OpenGame(g); };
        _dash.Navigate += OnDashNavigate;

        // Without an API the Apps and Rooms tabs stay empty, and _connections stays null, which
        // the ?. calls in OnQuickConnect rely on.
        if (api is not null)
        {
            _connections = new ConnectionsView(this, _prefs);
            AppsHost.Content = _connections;
            _roomsView = new RoomsView(this);
            RoomsHost.Content = _roomsView;
        }
        SetEngine(engine);
        // Abre no Dashboard: slides locais padrão até o inbox trazer os do site.
        ShowPage("home");
        RefreshDashboard();
        // If banners arrived first, _slidesFromBanners makes this a no-op.
        BuildDefaultSlides();

        // Ao entrar na tela: sincroniza a configuração, mede a rede e carrega o inbox.
        AttachedToVisualTree += async (_, _) =>
        {
            // This runs on every attach. The steps are awaited in order, so the probe and inbox
            // only start after the config pull finishes or its 5 s limit runs out.
            if (api is null) return;
            await _sync.PullAsync(TimeSpan.FromSeconds(5)); // traz favoritos/opções guardados no site
            await ProbeAsync(false);
            await LoadInboxAsync(false);
            await MaybeOnboardingAsync();  // na primeira vez, o tour do aplicativo
        };
    }

    // ---------- Sessão (estado da conexão) ----------

    /// <summary>O jogo do Super Connect: o conectado, senão um recente rodando, um do catálogo rodando,
    /// o mais recente ou o selecionado, nessa ordem de prioridade.</summary>
    private GameItem? QuickGame()
    {
        // When a session is active but no game is marked connected, this falls through to the
        // normal priority order.
        if (_status.State != EngineState.Idle)    // sessão ativa manda em tudo
        {
            var live = _games.FirstOrDefault(g => g.IsConnected);
            if (live is not null) return live;
        }
        // Prioridade: recente rodando > rodando agora (do catálogo) > mais recente > selecionado.
        var recent = RecentGames();
        var pick = recent.FirstOrDefault(g => g.IsRunning);
        if (pick is null)
        {
            pick = _games.FirstOrDefault(g => g.IsRunning && g.CustomServerId is null
                && !ConnectionController.IsWebApp(g.Dto)); // webapp roda no navegador, nunca é "em uso"
            pick ??= recent.FirstOrDefault();
            pick ??= SelectedGame;
        }
        return pick;
    }

    /// <summary>Jogos do catálogo principal usados recentemente, na ordem guardada nas preferências.</summary>
    private List<GameItem> RecentGames() =>
        _prefs.RecentGames.Select(id => _games.FirstOrDefault(g => g.Dto.Id == id && g.CustomServerId is null))
            .Where(g => g is not null).Select(g => g!).ToList();

    /// <summary>Números da conexão + jogo + saúde do roteador + jogos recentes no Dashboard.</summary>
    internal void RefreshDashboard()
    {
        var region = _status.RegionId is { } rid ? _regions.FirstOrDefault(r => r.Dto.Id == rid) : SelectedRelay;
        // If the engine reports no app list, the count shown is 1.
        _dash.SetConnection(_status, QuickGame(), region?.Name, _status.AppIds?.Count ?? 1);
        _dash.SetRegions(_regions);
        _dash.SetAccount(_account);

        // Recentes: jogos do catálogo principal rodando agora (sem servidor customizado nem
        // webapp) seguidos pelos usados recentemente; sem nenhum dos dois, os destaques do catálogo.
        var recent = RecentGames();
        var running = _games.Where(g => g.IsRunning && g.CustomServerId is null
            && !ConnectionController.IsWebApp(g.Dto) && !recent.Contains(g)).ToList();
        // Running games come first and are not duplicated in recent. For example, 3 running and 10
        // recent gives 3 + 9 = 12.
        var strip = running.Concat(recent).Take(12).ToList();
        // fromHistory is false only when the strip falls back to featured games.
        _dash.SetRecent(strip.Count > 0 ? strip : _games.Where(g => g.Featured
            && !ConnectionController.IsWebApp(g.Dto)).OrderBy(g => g.Dto.Sort).Take(12).ToList(),
            fromHistory: strip.Count > 0);

        var scan = NetworkScanner.LoadHistory(NetworkScanner.HistoryPath(AppInfo.DataDir)).FirstOrDefault();
        if (scan is null)
        {
            _dash.SetHealth(null, 0, null, null);
            return;
        }
        var inet = scan.Metrics.FirstOrDefault(m => m.Name.StartsWith("Internet", StringComparison.OrdinalIgnoreCase));
        // When no metric name starts with "Internet", the score text is shown instead.
        _dash.SetHealth(scan.Grade, scan.Score, scan.Medium + " · " + (inet?.Value ?? $"nota {scan.Score:0}"), scan.At);
    }

    /// <summary>Slides padrão do Dashboard: capas reais dos jogos de destaque + Salas + Multi App
    /// (este só para planos de um app).</summary>
    internal void BuildDefaultSlides(bool force = false)
    {
        // Banner slides from the inbox win over the defaults unless force is set.
        if (_slidesFromBanners && !force) return;
        var slides = new List<DashSlide>();
        foreach (var g in _games.Where(g => g.Featured && g.Dto.HeroUrl is not null)
                               .OrderBy(g => g.Dto.Sort).Take(4))
            slides.Add(new DashSlide
            {
                Kind = "game", Game = g, Title = g.Name, ButtonText = "Jogar agora",
                Body = "Rota otimizada até os servidores de " + g.Name
                       + ": menos ping, sem perda de pacotes."
            });
        // Rooms goes second, or first when there are no featured games with a hero image. With 4
        // games the order is game, Rooms, Multi App, game, game, game.
        slides.Insert(Math.Min(1, slides.Count), new DashSlide
        {
            Kind = "rooms", Title = "Salas: LAN com os amigos", Page = "rooms",
            ButtonText = "Abrir Salas",
            Body = "Crie uma sala, mande o código e jogue em LAN pela rede do BelneNia, vendo o ping de cada amigo. Seu IP real fica escondido."
        });
        if (_account.MaxApps <= 1)
            slides.Insert(Math.Min(2, slides.Count), new DashSlide
            {
                Kind = "multiapp", Title = "Jogo, Discord e navegador juntos", Page = "apps",
                ButtonText = "Conhecer o Multi App",
                Body = "Com o plano Multi App, cada app que você escolher passa pela rota do BelneNia ao mesmo tempo. Call limpa enquanto você joga."
            });
        SetSlides(slides);
    }

    private void SetSlides(List<DashSlide> slides)
    {
        _dash.SetSlides(slides);
        // Without an API no images are fetched, and slides keep whatever Image they already have.
        if (_api is null) return;
        foreach (var s in slides)
            _ = Task.Run(async () =>
            {
                // The banner image is tried first, and game slides fall back to the game's hero
                // cover.
                var img = s.ImageUrl is not null ? await _covers.GetBannerAsync(s.ImageUrl) : null;
                if (img is null && s.Game is not null) img = await _covers.GetHeroAsync(s.Game);
                if (img is null) return;
                // The loads run on the thread pool, so the slide is updated only on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() => { s.Image = img; _dash.ImageLoaded(s); });
            });
    }

    /// <summary>Banners do inbox viram slides; sem banners, voltam os slides padrão. Para planos de um
    /// app, o slide do Multi App entra se o inbox não trouxer um.</summary>
    private void ApplyBanners(AppInboxResponse inbox)
    {
        if (inbox.Banners.Count == 0)
        {
            // The flag is cleared before BuildDefaultSlides, which would otherwise return early
            // and keep the old banners on screen.
            _slidesFromBanners = false;
            BuildDefaultSlides();
            return;
        }
        _slidesFromBanners = true;
        var slides = inbox.Banners.Select(b =>
        {
            var game = b.GameId is { } gid
                ? _games.FirstOrDefault(g => g.Dto.Id == gid && g.CustomServerId is null) : null;
            return new DashSlide
            {
                Kind = b.Kind, Title = b.Title, Body = b.Body, ImageUrl = b.ImageUrl,
                Game = game, Url = b.Url, EndsAt = b.EndsAt,
                ButtonText = b.ButtonText ?? (game is not null ? "Jogar agora" : b.Url is not null ? "Saiba mais" : ""),
            };
        }).ToList();
        // The Multi App slide is appended only if no banner already has that kind, so it never
        // appears twice.
        if (_account.MaxApps <= 1
            && slides.All(s => s.Kind != "multiapp"))
            slides.Add(new DashSlide
            {
                Kind = "multiapp", Title = "Jogo, Discord e navegador juntos", Page = "apps",
                ButtonText = "Conhecer o Multi App",
                Body = "Com o plano Multi App, cada app que você escolher passa pela rota do BelneNia ao mesmo tempo."
            });
        SetSlides(slides);
    }

    /// <summary>Ações do carrossel: jogo abre no fluxo da biblioteca; campanha (app:X) abre a tela no app
    /// ou navega; link interno (/conta/...) leva pelo site; externo é validado e abre no navegador.</summary>
    private async void OnSlideAction(DashSlide s)
    {
        // The order of precedence is game, then page, then URL, and only the first match acts.
        if (s.Game is { } game) { ShowPage("games"); OpenGame(game); return; }   // slide de jogo: abre o jogo
        if (s.Page is { } page) { ShowPage(page); return; }
        if (s.Url is { } url)
        {
            if (url.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
            {
                var target = url.Substring(4).Trim().ToLowerInvariant();
                // Unknown app: targets are dropped without any message.
                if (target is "settings" or "apps" or "home" or "rooms" or "games" or "boost"
                              or "tools" or "route" or "plans" or "analyzer")
                {
                    // Settings goes through its click handler rather than OnDashNavigate.
                    if (target == "settings") Settings_Click(null, new());
                    else OnDashNavigate(target);
                }
                return;
            }
            try
            {
                // Relative paths are account pages and open through the API-aware account flow.
                if (url.StartsWith('/')) { await Browser.OpenAccountAsync(_api, url); return; }
                // Only absolute http or https links are opened, and any other scheme is ignored.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
                    Browser.Open(uri.ToString());
            }
            catch (Exception ex) { SetFooter("Não foi possível abrir o link: " + ex.Message, true); }
        }
    }

    /// <summary>Super Connect: conecta, desconecta ou cancela a sessão com o jogo do Dashboard.</summary>
    private async void OnQuickConnect(GameItem? game)
    {
        // The engine is captured once, so the awaited call goes to the same instance even if
        // SetEngine swaps it meanwhile.
        var eng = _engine;
        if (eng is null) { SetFooter("O serviço do BelneNia não está rodando.", true); return; }
        // Disconnect and cancel are checked before the game and account checks, so the button can
        // always stop a session.
        if (_status.State == EngineState.Connected) { await eng.DisconnectAsync(); return; }
        if (_status.Busy) { await eng.CancelAsync(); return; }
        if (game is null) { ShowPage("games"); return; }
        if (!_account.CanConnect) { SetFooter(_account.Reason ?? "Sua conta não pode conectar agora.", true); return; }
        // SelectGame runs only when the game differs, which avoids re-running selection side
        // effects.
        if (!ReferenceEquals(SelectedGame, game)) SelectGame(game);
        await ConnectGameAsync(game, _connections?.ExtrasFor(game.Dto.Id), _connections?.AppRegions());
    }

    /// <summary>Atalhos rápidos do Dashboard: ações (jogos/rota/planos/inbox) e abas da navegação.</summary>
    private void OnDashNavigate(string page)
    {
        switch (page)
        {
            case "games":
                ShowPage("games");
                ShowLibrary();
                break;
            case "route":
            {
                ShowPage("games");
                if (QuickGame() is { } route) OpenGame(route);
                break;
            }
            case "plans":
                Plans_Click(null, new());
                break;
            case "inbox":
                BellButton.Flyout?.ShowAt(BellButton);
                Inbox_Click(null, new());
                break;
            default:
                ShowPage(page);
                break;
        }
    }

    // ---------- IConnectionsHost: a aba "Aplicativos" opera sobre a sessão desta tela ----------

    IReadOnlyList<GameItem> IConnectionsHost.Games => _games;
    AccountDto IConnectionsHost.Account => _account;
    EngineStatus IConnectionsHost.Status => _status;
    string? IConnectionsHost.RegionName
    {
        get
        {
            var region = _status.RegionId is { } rid ? _regions.FirstOrDefault(r => r.Dto.Id == rid) : SelectedRelay;
            return region?.Name;
        }
    }
    IReadOnlyList<RegionItem> IConnectionsHost.Regions => _regions;

    async Task IConnectionsHost.ConnectAppsAsync(GameItem main, IReadOnlyList<int> extraApps,
        IReadOnlyDictionary<int, int>? appRegions, int? mainRegionId)
    {
        if (!ReferenceEquals(SelectedGame, main)) SelectGame(main);
        // Servidor escolhido pelo cliente vale; sem escolha (ou indisponível), o de menor ping.
        var region = mainRegionId is { } rid ? _regions.FirstOrDefault(r => r.Dto.Id == rid) : null;
        // A requested region missing from _regions only produces a warning, and null is passed on.
        if (mainRegionId is not null && region is null)
            SetFooter("O servidor escolhido para " + main.Name
                + " não está disponível agora: usando o de menor ping.", false, false);
        await ConnectGameAsync(main, extraApps, appRegions, region);
    }

    async Task IConnectionsHost.DisconnectAsync()
    {
        var eng = _engine;
        if (eng is null) return;
        // During connect or disconnect the operation is cancelled instead of starting a
        // disconnect.
        if (_status.Busy) await eng.CancelAsync();
        else await eng.DisconnectAsync();
    }

    async Task<string?> IConnectionsHost.SetAppsAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int>? appRegions)
    {
        var eng = _engine;
        if (eng is null) return "O serviço do BelneNia não está rodando.";
        try
        {
            var warning = await eng.SetAppsAsync(appIds,
                appRegions is { Count: > 0 } ? appRegions : null);
            AppLog.Info("Apps na conexão: " + string.Join(",", appIds)
                + (appRegions is { Count: > 0 }
                    ? " servidores [" + string.Join(",", appRegions.Select(kv => $"{kv.Key}→{kv.Value}")) + "]"
                    : "")
                + (warning is null ? "" : " aviso: " + warning));
            return warning;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public async Task ShowUpsellAsync(string? reason = null)
    {
        if (await NoticeDialog.ConfirmAsync(OwnerWindow, "Plano Multi App",
            (reason is null ? "" : reason + "\n\n")
            + "Com o Multi App, seu jogo, o Discord e o navegador passam pela rota do BelneNia ao mesmo tempo: call sem voz robótica, download e live sem atrapalhar a partida.",
            "Ver planos", "Agora não"))
            await Browser.OpenAccountAsync(_api, "/conta/planos");
    }

    void IConnectionsHost.Footer(string message, bool error, bool ok) => SetFooter(message, error, ok);
    /// <summary>
    /// This is null when the view is not hosted in a Window.
    /// </summary>
    private Window? OwnerWindow => TopLevel.GetTopLevel(this) as Window;

    BelneNiaApiClient IRoomsHost.Api => _api;
    IEngineClient? IRoomsHost.Engine => _engine;
}
