/*
 * Logs into the home view with Desk and checks its jobs one test at a time: library search and
 * filters, opening a game, relay probing and route choice, game servers, multipath, custom
 * servers, plan and verification banners, connecting, navigation, the account menu, the inbox and
 * settings. Controls are looked up by name under the home, and their text or visibility is read
 * after a click, a key or a property change. Where the view works in the background, the probe,
 * the inbox load or a connection, the tests wait with Desk.Until. Settings are read back from disk
 * through AppPrefs.Load, and the backend's state through d.Store.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Core.Net;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;

namespace BelneNia.Tests.Desktop;

/// <summary>HomeView after login on the backend stand-in (the service's worker serving the engine
/// pipe where a test connects), one test per job.</summary>
[Collection("Desktop")]
public sealed class HomeViewTests
{
    /// <summary>
    /// The result is null-forgiven, so a wrong name fails only where the control is first used.
    /// </summary>
    private static T N<T>(Desk d, string name) where T : Control => d.Home.FindControl<T>(name)!;
    private static string? Text(Desk d, string name) => N<TextBlock>(d, name).Text;
    /// <summary>
    /// Searches the logical tree, which holds controls that have not been laid out yet, such as
    /// those in a flyout or a page not yet drawn.
    /// </summary>
    private static Button Labeled(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);
    private static void Key(Control c, Key key) =>
        c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    /// <summary>
    /// Only GameItem entries count, so any other item in the list is ignored.
    /// </summary>
    private static IEnumerable<string> Shown(ListBox list) => list.Items.OfType<GameItem>().Select(g => g.Name);

    /// <summary>Opens the library on the given game, as Enter on the list does.</summary>
    private static void Open(Desk d, string game)
    {
        Desk.Click(N<Button>(d, "NavGames"));
        var list = N<ListBox>(d, "GamesList");
        // Single fails if the library lists the game twice or not at all.
        list.SelectedItem = list.Items.OfType<GameItem>().Single(g => g.Name == game);
        Key(list, Avalonia.Input.Key.Enter);
    }

    /// <summary>Waits for the relay probe the view runs once shown, which also writes the best route to the game's server.</summary>
    private static Task Probed(Desk d) => Desk.Until(() => Text(d, "FooterText")?.StartsWith("Melhor rota até ") == true);

    private static void Type(Desk d, string box, string text)
    {
        N<TextBox>(d, box).Text = text;
        // Running the dispatcher's queued jobs applies the filter that the text change starts,
        // before the test looks at the list.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task The_library_is_searched_and_filtered_by_category()
    {
        await using var d = await Desk.StartAsync();
        Desk.Click(N<Button>(d, "NavGames"));
        var list = N<ListBox>(d, "GamesList");
        Assert.Contains("Navegador Teste", Shown(list));
        // The MMO category narrows the library to Reino Teste alone.
        Desk.Click(N<StackPanel>(d, "CategoryBar").Children.OfType<Button>().Single(b => b.Content as string == "MMO"));
        Assert.Equal(["Reino Teste"], Shown(list));
        // A search for "arena" within MMO matches nothing, so the empty-result box shows.
        Type(d, "SearchBox", "arena");
        Assert.Empty(Shown(list));
        Assert.True(N<Border>(d, "EmptyResult").IsVisible);
        Desk.Click(N<StackPanel>(d, "CategoryBar").Children.OfType<Button>().Single(b => b.Content as string == "Todos"));
        Assert.Equal(["Arena Teste"], Shown(list));
    }

    [AvaloniaFact]
    public async Task A_game_opens_from_the_library_and_back_returns_to_it()
    {
        await using var d = await Desk.StartAsync();
        Open(d, "Reino Teste");
        Assert.True(N<ScrollViewer>(d, "GameDetail").IsVisible);
        Assert.Equal("Reino Teste", Text(d, "GameTitle"));
        // Opening the game selects its first server, Reino BR, which also appears as the route in
        // the info panel.
        Assert.Equal("Reino BR", Assert.IsType<GameServerDto>(N<ComboBox>(d, "ServersList").SelectedItem).Name);
        Assert.Equal("Reino BR", Text(d, "InfoRoute"));
        Desk.Click(Labeled(d.Home, "‹ Voltar"));
        Assert.True(N<DockPanel>(d, "LibraryView").IsVisible);

        // A click on the card, then Esc from the keyboard: the library that held the focus is hidden.
        // The inbox's promo banner, shown above the library once loaded, moves the cards down.
        await Desk.Until(() => N<Border>(d, "PromoBanner").IsVisible);
        var list = N<ListBox>(d, "GamesList");
        d.Win.UpdateLayout();
        var arena = list.ContainerFromItem(list.Items.OfType<GameItem>().Single(g => g.Name == "Arena Teste"))!;
        // A point 20 pixels into the card, in window coordinates, is where the mouse clicks below.
        var card = arena.TranslatePoint(new(20, 20), d.Win)!.Value;
        // Input hit-tests the last frame drawn: waits until the library shown again is in it.
        await Desk.Until(() => (d.Win.InputHitTest(card) as Visual)?.FindAncestorOfType<ListBoxItem>(true) == arena);
        // A real press and release through the headless window opens the game from its card, which
        // the library selection alone would not do.
        d.Win.MouseDown(card, MouseButton.Left);
        d.Win.MouseUp(card, MouseButton.Left);
        Assert.Equal("Arena Teste", Text(d, "GameTitle"));
        // Escape goes to the window as a key press and closes the game detail.
        d.Win.KeyPress(Avalonia.Input.Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(N<ScrollViewer>(d, "GameDetail").IsVisible);
    }

    [AvaloniaFact]
    public async Task The_relays_are_probed_the_fastest_is_picked_and_a_pick_sets_the_route()
    {
        await using var d = await Desk.StartAsync();
        await Probed(d);
        var relays = N<ComboBox>(d, "RelaysList");
        var regions = relays.Items.OfType<RegionItem>().ToList();
        // Every relay has a measured ping rather than an estimate once the probe has finished.
        Assert.All(regions, r => Assert.True(r.PingMs is not null && !r.Estimated));
        // The relay picked on its own is the one with the lowest GameMs, the time to the game
        // through it.
        Assert.Same(regions.OrderBy(r => r.GameMs).First(), relays.SelectedItem);

        // The Miami pick is made with the drop-down open.
        relays.IsDropDownOpen = true;
        relays.SelectedItem = regions.Single(r => r.Name == "Miami");
        Assert.Equal("Rota via Miami (us-mia)", Text(d, "RouteText"));
        // Probing again puts the selection back on the fastest relay, replacing the Miami pick.
        Desk.Click(N<Button>(d, "ProbeButton"));
        await Desk.Until(() => N<Button>(d, "ProbeButton").IsEnabled);
        Assert.Same(regions.OrderBy(r => r.GameMs).First(), relays.SelectedItem);
    }

    [AvaloniaFact]
    public async Task A_game_server_is_kept_for_the_game_and_its_direct_ping_is_compared()
    {
        // The stand-in's game servers listen on loopback, and it measures each relay's way to them.
        await using var d = await Desk.StartAsync();
        Desk.Click(N<Button>(d, "NavGames"));
        Assert.Equal("Arena SA", Assert.IsType<GameServerDto>(N<ComboBox>(d, "ServersList").SelectedItem).Name);
        // The chosen server is saved at once under the game in AppPrefs.GameServers.
        Assert.Equal(100, AppPrefs.Load().GameServers[10]);
        // The comparison reads either " · " or " → " between the direct ping and the ping through
        // BelneNia, and the test accepts both.
        await Desk.Until(() => Text(d, "CompareText") is { } t && t.StartsWith("Até Arena SA: direto ")
            && (t.Contains(" ms · pelo BelneNia ~") || t.Contains(" ms → pelo BelneNia ~")));
        Assert.True(N<Border>(d, "CompareBox").IsVisible);
    }

    [AvaloniaFact]
    public async Task Multipath_is_switched_on_and_off()
    {
        await using var d = await Desk.StartAsync();
        var check = N<CheckBox>(d, "MultipathCheck");
        // Each change updates the protocol label and saves the preference at once, with no wait.
        check.IsChecked = true;
        Assert.Equal("UDP · multipath", Text(d, "InfoProtocol"));
        Assert.True(AppPrefs.Load().Multipath);
        check.IsChecked = false;
        Assert.Equal("UDP", Text(d, "InfoProtocol"));
        Assert.False(AppPrefs.Load().Multipath);
    }

    [AvaloniaFact]
    public async Task A_custom_server_is_added_and_opened()
    {
        await using var d = await Desk.StartAsync();
        await Probed(d);
        Desk.Click(N<Button>(d, "NavGames"));
        var path = CustomServerStore.DefaultPath(AppInfo.DataDir);
        try
        {
            // The add button asks twice, first for the host and then for a name, each in its own
            // prompt.
            Desk.Click(Labeled(d.Home, "+ IP / host"));
            foreach (var answer in new[] { "127.0.0.1", "Meu servidor" })
            {
                await Desk.Until(() => d.Win.OwnedWindows.OfType<PromptDialog>().Any());
                var prompt = d.Win.OwnedWindows.OfType<PromptDialog>().Single();
                prompt.ValueBox.Text = answer;
                Key(prompt.ValueBox, Avalonia.Input.Key.Enter);
                // Each prompt must have closed before the next one is looked for, since Single
                // would fail with two open.
                await Desk.Until(() => !prompt.IsVisible);
            }
            await Desk.Until(() => Text(d, "GameTitle") == "Meu servidor");
            Assert.Equal("Servidor Meu servidor adicionado.", Text(d, "FooterText"));
            Assert.Contains(CustomServerStore.Load(path), c => c is { Name: "Meu servidor", Host: "127.0.0.1" });
        }
        finally { CustomServerStore.Save(path, CustomServerStore.Load(path).Where(c => c.Name != "Meu servidor").ToList()); }
    }

    [AvaloniaFact]
    public async Task An_unpaid_account_cannot_connect_and_sees_why()
    {
        await using var d = await Desk.StartAsync(engine: true);
        Desk.Click(N<Button>(d, "NavGames"));
        // A route showing "Rota via" means the probe has finished, so the disabled connect button
        // is the final state and not a load in progress.
        await Desk.Until(() => Text(d, "RouteText")!.StartsWith("Rota via"));
        Assert.False(N<Button>(d, "ConnectButton").IsEnabled);
        Assert.True(N<Border>(d, "Banner").IsVisible);
        Assert.Equal("Sua conta não tem um plano ativo. Assine um plano no site para conectar.", Text(d, "BannerText"));
    }

    [AvaloniaFact]
    public async Task A_paid_account_cancels_a_starting_server_then_connects_with_live_figures_and_disconnects()
    {
        // maxApps: 1 gives the account a paid plan.
        await using var d = await Desk.StartAsync(maxApps: 1, engine: true);
        Open(d, "Arena Teste");
        var connect = N<Button>(d, "ConnectButton");
        var relays = N<ComboBox>(d, "RelaysList");
        await Desk.Until(() => connect.IsEnabled && N<Button>(d, "ProbeButton").IsEnabled);

        relays.IsDropDownOpen = true;
        relays.SelectedItem = relays.Items.OfType<RegionItem>().Single(r => r.Name == "Miami");
        Desk.Click(connect);
        // The first click starts the connect, and clicking again while "LIGANDO…" cancels it.
        await Desk.Until(() => Text(d, "ConnectLabel") == "LIGANDO…");
        Desk.Click(connect);
        await Desk.Until(() => Text(d, "ConnectLabel") == "CONECTAR");

        relays.SelectedItem = relays.Items.OfType<RegionItem>().Single(r => r.Name == "São Paulo");
        Desk.Click(connect);
        // With São Paulo picked the connection completes, and the button then offers to
        // disconnect.
        await Desk.Until(() => Text(d, "ConnectLabel") == "DESCONECTAR", 40);
        // The chart and the timer fill in only once live figures arrive.
        await Desk.Until(() => !N<TextBlock>(d, "ChartEmpty").IsVisible && Text(d, "TimeValue") != "00:00", 40);
        Assert.StartsWith("Conectado · São Paulo", Text(d, "StatusPillText"));
        Assert.EndsWith(" ms", Text(d, "PingValue"));
        Assert.EndsWith("%", Text(d, "LossValue"));
        Assert.EndsWith(" ms", Text(d, "JitterValue"));

        // The status pill brings the connected game back from any page.
        Desk.Click(N<Button>(d, "NavHome"));
        // Any dialogs the main window owns are closed before the status pill is pressed.
        foreach (var dialog in d.Win.OwnedWindows.ToList()) dialog.Close();
        d.Press(N<TextBlock>(d, "StatusPillText"));
        // The pill opens the games page on the connected game, not on the library.
        Assert.True(d.Shows("GamesShell") && N<ScrollViewer>(d, "GameDetail").IsVisible);
        Assert.Equal("Arena Teste", Text(d, "GameTitle"));
        Desk.Click(connect);
        await Desk.Until(() => Text(d, "ConnectLabel") == "CONECTAR");
        // Disconnecting from the detail resets both the button and the status pill.
        Assert.Equal("Desconectado", Text(d, "StatusPillText"));
    }

    [AvaloniaFact]
    public async Task The_nav_buttons_show_their_pages()
    {
        await using var d = await Desk.StartAsync();
        foreach (var (nav, page) in new[] { ("NavGames", "GamesShell"), ("NavApps", "AppsHost"), ("NavRooms", "RoomsHost"),
                     ("NavTools", "ToolsHost"), ("NavBoost", "ToolsHost"), ("SettingsButton", "SettingsShell"), ("NavHome", "DashHost") })
        {
            Desk.Click(N<Button>(d, nav));
            Assert.True(d.Shows(page), page);
            // The clicked button gets the "on" class, the one the test checks to see which page is
            // active.
            Assert.True(N<Button>(d, nav).Classes.Contains("on"), nav);
        }
    }

    [AvaloniaFact]
    public async Task The_account_menu_shows_the_account_and_logs_out()
    {
        await using var d = await Desk.StartAsync();
        var menu = N<Button>(d, "AccountMenuButton");
        // The flyout is opened from code, which builds the account name into the tree.
        menu.Flyout!.ShowAt(menu);
        Assert.Equal("Jogador Teste", Text(d, "AccountName"));
        Assert.Equal("Olá, Jogador!", Text(d, "GreetingText"));
        Desk.Click(N<Button>(d, "AccountButton"));
        // Choosing an item in the menu closes the flyout.
        Assert.False(menu.Flyout.IsOpen);
        Desk.Click(N<Button>(d, "LogoutButton"));
        await Desk.Until(() => d.Win.Content is LoginView);
    }

    [AvaloniaFact]
    public async Task An_unverified_account_resends_the_email_and_checks_again()
    {
        await using var d = await Desk.StartAsync();
        // The account is registered straight in the backend's store and stays unverified.
        d.Store.Register(new RegisterRequest("nova@belnenia.local", "senha-nova", "Nova Conta"));
        Desk.Click(N<Button>(d, "LogoutButton"));
        await Desk.Until(() => d.Win.Content is LoginView);
        var login = (LoginView)d.Win.Content!;
        login.FindControl<TextBox>("EmailBox")!.Text = "nova@belnenia.local";
        login.FindControl<TextBox>("PasswordBox")!.Text = "senha-nova";
        Desk.Click(login.FindControl<Button>("SubmitButton")!);
        await Desk.Until(() => d.Win.Content is HomeView);
        // The probe finishing means the account state has loaded, so the banner is final.
        await Probed(d);

        Assert.Equal("Confirme seu e-mail para liberar o teste grátis.", Text(d, "BannerText"));
        // An unverified account is not offered plans.
        Assert.False(N<Button>(d, "PlansButton").IsVisible);
        Desk.Click(N<Button>(d, "ResendButton"));
        await Desk.Until(() => Text(d, "FooterText") == "Enviamos um novo e-mail de confirmação.");
        Desk.Click(N<Button>(d, "RefreshButton"));
        // The recheck finds the e-mail still unconfirmed and repeats the banner's message in the
        // footer.
        await Desk.Until(() => Text(d, "FooterText") == "Confirme seu e-mail para liberar o teste grátis.");
    }

    [AvaloniaFact]
    public async Task The_inbox_bell_marks_the_messages_read_and_the_promo_banner_is_dismissed()
    {
        await using var d = await Desk.StartAsync();
        await Desk.Until(() => N<Border>(d, "PromoBanner").IsVisible && N<Border>(d, "InboxBadge").IsVisible);
        // The badge counts the two unread messages in the seeded inbox.
        Assert.Equal("2", Text(d, "InboxBadgeText"));
        Assert.Equal("Jogue sem lag: Conheça os planos do BelneNia.", Text(d, "PromoText"));

        Desk.Click(N<Button>(d, "BellButton"));
        // Opening the bell lists both messages and hides the badge, since they are now read.
        await Desk.Until(() => N<ItemsControl>(d, "InboxList").ItemCount == 2 && !N<Border>(d, "InboxBadge").IsVisible);
        // A fresh token from the store's own login lets the test read the inbox on the server
        // side.
        var token = d.Store.Login(new LoginRequest(Desk.Email, "belnenia123")).AccessToken;
        // The view has sent the read marks to the backend, not just hidden the badge locally.
        await Desk.Until(() => d.Store.Inbox(token).Messages.All(m => m.Read));
        Desk.Click(Labeled(N<Border>(d, "PromoBanner"), "✕"));
        // The close button on the promo banner hides it at once.
        Assert.False(N<Border>(d, "PromoBanner").IsVisible);
    }

    [AvaloniaFact]
    public async Task Settings_change_the_tray_the_language_and_reload_the_account_config()
    {
        await using var d = await Desk.StartAsync();
        await Probed(d);
        Desk.Click(N<Button>(d, "SettingsButton"));
        Assert.StartsWith("BelneNia 1.4.0 · ", Text(d, "VersionText"));

        N<CheckBox>(d, "TrayCheck").IsChecked = false;
        // The checkbox saves as soon as it changes; it is set back to true after the check.
        Assert.False(AppPrefs.Load().MinimizeToTray);
        N<CheckBox>(d, "TrayCheck").IsChecked = true;

        var lang = N<ComboBox>(d, "LangCombo");
        // Languages are picked by the item's Tag; the labels and the greeting switch at once,
        // without a restart.
        lang.SelectedItem = lang.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == "en");
        Assert.Equal("Games", Text(d, "NavGamesLabel"));
        Assert.Equal("Hi, Jogador!", Text(d, "GreetingText"));
        lang.SelectedItem = lang.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == "pt-BR");
        Assert.Equal("Jogos", Text(d, "NavGamesLabel"));

        Desk.Click(Labeled(d.Home, "Recarregar"));
        await Desk.Until(() => Text(d, "FooterText") == "Configurações da conta atualizadas.");
        // Reloading fetches the account's config from the backend, which has multipath off.
        Assert.StartsWith("Multipath desligado", Text(d, "AccountConfigText"));
    }
}
