/*
 * Handles the home screen's user actions: keyboard shortcuts, search and category filtering of the
 * game library, opening a game's detail panel, account and settings menus, and attaching an engine
 * client. Opening a game goes through OpenGame, then SelectGame, then ShowDetail. SelectGame
 * clears the filter when the game is hidden, and ShowDetail draws the art and then loads the hero
 * image in the background. While GameLocked is true, OpenGame sends any request to the game that
 * is already connected. Engine status and fps events are posted to the UI thread before they touch
 * _status, _fps or the overlay. The settings page sets _loadingPrefs while it fills its controls,
 * so the change handlers don't save those values back.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.I18n;
using BelneNia.Core.Net;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    /// <summary>
    /// Both members simply forward to this view's own OwnerWindow and SetFooter, so the rooms view
    /// reports through the same footer.
    /// </summary>
    Window? IRoomsHost.OwnerWindow => OwnerWindow;
    void IRoomsHost.Footer(string message, bool error, bool ok) => SetFooter(message, error, ok);
    /// <summary>
    /// Região ativa no motor (se ainda estiver na lista) ou, sem ela, a selecionada.
    /// </summary>
    int? IRoomsHost.RegionId => _status.RegionId is { } rid
        ? _regions.FirstOrDefault(r => r.Dto.Id == rid)?.Dto.Id
        : SelectedRelay?.Dto.Id;

    /// <summary>
    /// Shorthand for a palette lookup, used by ApplyAccount to colour the plan line.
    /// </summary>
    static IBrush Res(string key) => Palette.Brush(key);

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.I && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            ToggleOverlay();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && GameDetail.IsVisible && _page == "games")
        {
            ShowLibrary();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Rewrites every translated label from Loc.T. Lang_Changed calls it after switching language.
    /// </summary>
    void ApplyLoc()
    {
        NavGamesLabel.Text = Loc.T("nav.games");
        NavToolsLabel.Text = Loc.T("nav.tools");
        NavBoostLabel.Text = Loc.T("nav.boost");
        ProbeButton.Content = Loc.T("servers.probe");
        RequestGameButton.Content = Loc.T("games.request");
        AccountButton.Content = Loc.T("account");
        LogoutButton.Content = Loc.T("logout");
        AutostartLabel.Text = Loc.T("settings.autostart");
        TrayLabel.Text = Loc.T("settings.tray");
        OverlayLabel.Text = Loc.T("settings.overlay");
        SearchBox.Watermark = Loc.T("games.search");
        InboxTitle.Text = Loc.T("inbox");
        UpdateGamesCount();
    }

    void UpdateGamesCount()
    {
        var total = _games.Count;
        var open = _games.Count(g => g.IsRunning);
        // For example, 5 games with 2 running gives "5 jogos · 2 abertos agora", and 1 game with
        // none running gives "1 jogo".
        GamesCount.Text = (total == 1 ? "1 jogo" : $"{total} jogos")
                          + (open > 0 ? $" · {open} aberto{(open == 1 ? "" : "s")} agora" : "");
    }

    /// <summary>Monta as abas de categoria a partir do catálogo.</summary>
    void BuildCategoryBar()
    {
        // Clearing first keeps repeated rebuilds from stacking tabs. The "" tag means all games,
        // and the featured and open tabs appear only when at least one game qualifies.
        CategoryBar.Children.Clear();
        AddCategory("", "Todos");
        if (_games.Any(g => g.Featured)) AddCategory(CatFeatured, "Populares");
        if (_games.Any(g => g.IsRunning)) AddCategory(CatOpen, "Abertos agora");

        // The remaining categories are ordered by game count, most first, then by name.
        // Shooter(4), MOBA(4) and RPG(1) become MOBA, Shooter, RPG.
        foreach (var cat in _games.GroupBy(g => g.Category).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).Select(x => x.Key))
            AddCategory(cat, cat);
    }

    void CategoryScroll_Wheel(object? sender, PointerWheelEventArgs e)
    {
        // Turns the vertical wheel into horizontal scrolling at 60 px per unit of delta, clamped
        // at 0 on the left. At offset 100, a Delta.Y of -1 moves to 160.
        CategoryScroll.Offset = new Vector(Math.Max(0, CategoryScroll.Offset.X - e.Delta.Y * 60), 0);
        e.Handled = true;
    }

    void ApplyFilter()
    {
        // A null search box counts as an empty query, which is handed to each game's Matches.
        var query = SearchBox.Text ?? "";
        var all = _games.Where(g => g.Matches(query));
        // "" keeps every match, the two sentinel tags test flags, and any other tag needs an exact
        // category match. ToList materialises the result so Count, Contains and SelectGame's later
        // membership check all see the same list.
        var filtered = (_category switch
        {
            "" => all,
            CatFeatured => all.Where(g => g.Featured),
            CatOpen => all.Where(g => g.IsRunning),
            _ => all.Where(g => g.Category == _category),
        }).ToList();
        GamesList.ItemsSource = filtered;
        // The previous game is reselected only when it survived the filter.
        if (_current is not null && filtered.Contains(_current)) GamesList.SelectedItem = _current;
        EmptyResult.IsVisible = filtered.Count == 0;
    }

    /// <summary>
    /// Walks up from the clicked visual, itself included, to its ListBoxItem and returns that
    /// item's game. It returns null for clicks outside any item.
    /// </summary>
    static GameItem? GameFromEvent(RoutedEventArgs e) =>
        (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as GameItem;

    void GamesList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // While locked, the press is marked handled so the ListBox can't move its selection, and
        // OpenGame redirects to the connected game.
        if (GameLocked && GameFromEvent(e) is { } g)
        {
            e.Handled = true;
            OpenGame(g);
        }
    }

    void GamesList_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // When unlocked, the press has already let the ListBox select, so a left-button release
        // opens the game's detail.
        if (e.InitialPressMouseButton == MouseButton.Left && GameFromEvent(e) is { } g)
            OpenGame(g);
    }

    void GamesList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GamesList.SelectedItem is GameItem g)
        {
            OpenGame(g);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Entry point for opening a game from the list, the keyboard or the status pill.
    /// </summary>
    internal void OpenGame(GameItem g)
    {
        // Durante o vínculo não troca o jogo sob o motor — volta pro que está ativo.
        if (GameLocked)
        {
            var connected = _games.FirstOrDefault(x => x.IsConnected);
            if (connected is not null && !ReferenceEquals(connected, g))
            {
                // The footer explains the redirect as an error, and g is swapped for the connected
                // game.
                SetFooter("Desconecte de " + connected.Name + " para trocar de jogo.", true, false);
                g = connected;
            }
        }
        if (!ReferenceEquals(SelectedGame, g)) SelectGame(g);
        ShowDetail();
    }

    /// <summary>Atualiza a seleção para um jogo (que pode não estar na lista filtrada).</summary>
    void SelectGame(GameItem g)
    {
        // Selecionar um jogo fora do filtro atual significa “mostre esse jogo”.
        if (GamesList.ItemsSource is IEnumerable<GameItem> shown && !shown.Contains(g))
        {
            // Clears both category and search, and rebuilds the tabs so the games can be shown
            // with no active filter.
            _category = "";
            SearchBox.Text = "";
            BuildCategoryBar();
            ApplyFilter();
        }
        GamesList.SelectedItem = g;
        // ApplySelectedGame runs only when _current is a different object, so reselecting the same
        // game doesn't repeat that work.
        if (!ReferenceEquals(_current, g)) ApplySelectedGame(g);
    }

    void ShowDetail()
    {
        // With no selection there is no detail to show.
        if (SelectedGame is not { } g) return;
        LibraryView.IsVisible = false;
        GameDetail.IsVisible = true;
        GameDetail.ScrollToHome();
        ApplyGameArt(g);
        // The hero image loads without being awaited. LoadHeroAsync applies it only if the game is
        // still selected afterwards.
        _ = LoadHeroAsync(g);
    }

    void ShowLibrary()
    {
        GameDetail.IsVisible = false;
        LibraryView.IsVisible = true;
        // Keeps the selected game in view after returning to the list.
        if (SelectedGame is { } g) GamesList.ScrollIntoView(g);
    }

    void Back_Click(object? sender, RoutedEventArgs e) => ShowLibrary();

    /// <summary>
    /// Marks at most one game as connected, the one whose id matches the engine's game while the
    /// engine is not Idle.
    /// </summary>
    void MarkConnectedGame(EngineStatus s)
    {
        GameItem? active = null;
        // An Idle state or a missing game id leaves every game unmarked.
        if (s.State != EngineState.Idle && s.GameId is { } gid)
            active = _current is { } cur && cur.Dto.Id == gid ? cur : _games.FirstOrDefault(g => g.Dto.Id == gid);
        foreach (var g in _games) g.IsConnected = ReferenceEquals(g, active);
        if (SelectedGame is { } selected) ApplyRunningPill(selected);
    }

    async Task LoadHeroAsync(GameItem g)
    {
        await _covers.LoadHeroAsync(g);
        // The reference check keeps a late-finishing load from painting over a game the user has
        // since switched to.
        if (ReferenceEquals(SelectedGame, g)) ApplyGameArt(g);
    }

    /// <summary>
    /// Shows the cover when one exists and the initials otherwise. The backdrop prefers the hero
    /// image at opacity 0.65, or falls back to the cover blurred at radius 30 and opacity 0.30.
    /// </summary>
    void ApplyGameArt(GameItem g)
    {
        GameInitials.Text = g.Initials;
        GameCoverBox.Background = g.AccentGradient;
        GameCover.Source = g.Cover;
        GameCover.IsVisible = g.Cover is not null;
        GameInitials.IsVisible = g.Cover is null;
        GameBackdrop.Source = g.Hero ?? g.Cover;
        GameBackdrop.Effect = g.Hero is null && g.Cover is not null ? new BlurEffect { Radius = 30 } : null;
        GameBackdrop.Opacity = g.Hero is not null ? 0.65 : 0.30;
        var c = g.AccentColor;
        // Adds an accent glow from the top-right corner, starting at alpha 56 of 255 and fading to
        // transparent, 0.7 of the width across and 1.2 of the height down.
        HeroTint.Background = new RadialGradientBrush
        {
            Center = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(1, 0, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.7, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(1.2, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromArgb(56, c.R, c.G, c.B), 0), new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1) },
        };
    }

    void ApplyRunningPill(GameItem g)
    {
        GameRunningPill.IsVisible = g.IsRunning;
        // A connected game shows CONECTADO, and a game that is only running shows JOGO ABERTO.
        GameRunningText.Text = g.IsConnected ? "CONECTADO" : "JOGO ABERTO";
    }

    void LoadCustomServers()
    {
        // Sem molde do catálogo não há como montar os servidores salvos.
        if (_customGameTemplate is null) return;
        // Each saved server becomes a copy of the template with its own name, empty IpRanges and
        // the custom category. CustomServerId links the item back to its stored entry.
        foreach (var srv in CustomServerStore.Load(CustomServerStore.DefaultPath(AppInfo.DataDir)))
        {
            var dto = _customGameTemplate with
            {
                Id = _customGameTemplate.Id, // mesmo jogo no mapping
                Name = srv.Name,
                IpRanges = [],
                Category = Loc.T("games.custom"),
            };
            _games.Add(new GameItem(dto) { CustomServerId = srv.Id });
        }
    }

    public void SetEngine(IEngineClient? engine)
    {
        // Detach from the old engine first so its status and fps events stop reaching this view.
        if (_engine is not null) { _engine.StatusChanged -= OnEngineStatus; _engine.FpsChanged -= OnEngineFps; }
        _engine = engine;
        _roomsView?.SetEngine(engine);
        // The tools page keeps the engine it was built with, so it is built again on its next visit.
        _tools = null;
        if (engine is null)
        {
            // Without an engine the view falls back to Idle, and the footer error appears only
            // when _api is set. Admin rights on Windows choose which message is shown.
            ApplyStatus(EngineStatus.Idle);
            // Sem sessão só há serviço ausente/sem admin; sem conta o login é que importa.
            if (_api is not null)
                SetFooter(OperatingSystem.IsWindows() && Elevation.IsAdmin()
                    ? "Não foi possível iniciar a conexão neste PC."
                    : "O serviço do BelneNia não está rodando. Reinstale o BelneNia ou abra como administrador.",
                    true, false);
            return;
        }
        engine.StatusChanged += OnEngineStatus;
        engine.FpsChanged += OnEngineFps;
        ApplyStatus(engine.Status);
        ApplyOverlay();
        // If the engine is already running a known game, that game is marked connected and its
        // detail opened.
        if (engine.Status.GameId is { } gid
            && _games.FirstOrDefault(g => g.Dto.Id == gid) is { } game
            && engine.Status.State != EngineState.Idle)
        {
            // O motor já está rodando esse jogo.
            game.IsConnected = true;
            SelectGame(game);
            ShowDetail();
        }
        // Reabre na região que já estava ativa.
        if (engine.Status.RegionId is { } rid && _regions.FirstOrDefault(r => r.Dto.Id == rid) is { } r)
        {
            // The region the engine is using is selected, and _userPickedRelay is set as though
            // the user had chosen it.
            RelaysList.SelectedItem = r;
            _userPickedRelay = true;
        }
    }

    /// <summary>
    /// Engine events may arrive off the UI thread, so each one is queued onto Dispatcher.UIThread
    /// before any control is touched.
    /// </summary>
    void OnEngineStatus(EngineStatus s) => Dispatcher.UIThread.Post(() => ApplyStatus(s));
    /// <summary>
    /// Stores the fps and pushes it to the overlay together with the latest relay RTT from _status.
    /// </summary>
    void OnEngineFps(double? fps) => Dispatcher.UIThread.Post(() => { _fps = fps; _overlay?.SetStats(_status.Stats?.RelayRttMs, _fps); });

    void ApplyAccount()
    {
        // A blank display name falls back to the email. The greeting uses its first word, so "Ana
        // Souza" greets "Ana", and the avatar shows its first letter uppercased, or "?" when
        // empty.
        var name = string.IsNullOrWhiteSpace(_account.DisplayName) ? _account.Email : _account.DisplayName;
        GreetingText.Text = Loc.T("hello", name.Split(' ')[0]);
        AccountName.Text = name;
        AvatarText.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
        PlanText.Text = Format.PlanLine(_account);
        PlanText.Foreground = Res(_account.CanConnect ? "Muted" : "DangerText");
        Banner.IsVisible = !_account.CanConnect;
        BannerText.Text = _account.Reason ?? "";
        // Unverified accounts get the resend and refresh buttons, and verified accounts get the
        // plans button instead.
        ResendButton.IsVisible = RefreshButton.IsVisible = !_account.EmailVerified;
        PlansButton.IsVisible = _account.EmailVerified;
        UpdateConnectEnabled();
        _dash.SetAccount(_account);
        _connections?.Refresh();
    }

    void HideMenus()
    {
        AccountMenuButton.Flyout?.Hide();
        BellButton.Flyout?.Hide();
    }

    async void Logout_Click(object? sender, RoutedEventArgs e)
    {
        HideMenus();
        // The property pattern also checks that _engine is not null. Any active connection is
        // closed before LoggedOut is raised.
        if (_engine is { Status.State: var st } && st != EngineState.Idle)
            await _engine.DisconnectAsync();
        LoggedOut?.Invoke();
    }

    async void Account_Click(object? sender, RoutedEventArgs e)
    {
        HideMenus();
        await Browser.OpenAccountAsync(_api, "/conta");
    }

    async void Plans_Click(object? sender, RoutedEventArgs e)
    {
        HideMenus();
        await Browser.OpenAccountAsync(_api, "/conta/planos");
    }

    async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshAccountAsync();
        // Success is reported as ok, and any other outcome as an error carrying the account's
        // reason when it has one.
        var msg = _account.CanConnect ? "Tudo certo! Seu teste grátis está ativo." : (_account.Reason ?? "Ainda não confirmado.");
        var ok = _account.CanConnect;
        SetFooter(msg, !_account.CanConnect, ok);
    }
    internal void Settings_Click(object? sender, RoutedEventArgs e)
    {
        HideMenus();
        // The guard keeps Prefs_Changed from saving while the checkboxes are filled from _prefs.
        _loadingPrefs = true;
        AutostartCheck.IsChecked = _prefs.StartWithWindows;
        TrayCheck.IsChecked = _prefs.MinimizeToTray;
        OverlayCheck.IsChecked = _prefs.OverlayEnabled;
        var mode = _engine?.Mode;
        VersionText.Text = "BelneNia " + AppInfo.Version + " · " + (mode != null ? "conexão pelo " + mode : "modo autônomo");
        _loadingPrefs = false;
        ShowPage("settings");
    }

    void OpenLogs_Click(object? sender, RoutedEventArgs e) => AppLog.OpenFolder();

    void Prefs_Changed(object? sender, RoutedEventArgs e)
    {
        // All three options are saved together on each change, then autostart and the overlay are
        // applied at once.
        if (_loadingPrefs) return;
        _prefs.StartWithWindows = AutostartCheck.IsChecked == true;
        _prefs.MinimizeToTray = TrayCheck.IsChecked == true;
        _prefs.OverlayEnabled = OverlayCheck.IsChecked == true;
        _prefs.Save();
        Autostart.Apply(_prefs.StartWithWindows);
        ApplyOverlay();
    }

    void Lang_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingPrefs) return;
        // The item's Tag holds the language code. ApplyAccount runs again because the greeting
        // comes from Loc.T as well.
        if (LangCombo.SelectedItem is ComboBoxItem { Tag: string code })
        {
            Loc.Language = code;
            _prefs.Language = code;
            _prefs.Save();
            ApplyLoc();
            ApplyAccount();
        }
    }

    void Nav_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not string tag) return;
        // “Jogos” de novo, já na página, volta do detalhe para a lista.
        if (tag == "games" && _page == "games") { ShowLibrary(); return; }
        ShowPage(tag);
    }

    void StatusPill_Click(object? sender, PointerPressedEventArgs e)
    {
        // Acts only while locked with a connected game: it switches to the games page if needed
        // and opens that game's detail.
        if (GameLocked && _games.FirstOrDefault(g => g.IsConnected) is { } g)
        {
            e.Handled = true;
            if (_page != "games") ShowPage("games");
            OpenGame(g);
        }
    }
}
