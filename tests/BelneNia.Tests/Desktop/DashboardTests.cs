/*
 * Provides Desk, the harness every desktop test uses, and the dashboard tests built on it.
 * Desk.StartAsync saves the preferences, starts an in-process backend on a free port and
 * optionally gives the test account a plan. It then points the desktop's server setting at that
 * backend through an environment variable, optionally starts an EngineWorker, shows MainWindow and
 * logs in through the real form until HomeView appears. Tests reach views through Home, Dash and
 * Apps, act with Click, Press, PickRelay and Pick, and wait with Until, which pumps the headless
 * UI thread. DisposeAsync undoes all of it, so the next test finds no window, worker or setting
 * left over; StandInTests gives other test classes the same backend and setting without a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Backend;
using BelneNia.Core.Config;
using BelneNia.Core.Net;
using BelneNia.Desktop;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelneNia.Tests.Desktop;

/// <summary>
/// The desktop logged in on the in-process backend stand-in, optionally with the service's worker
/// serving the engine pipe: HomeView as the user reaches it, and its dashboard and Apps pages.
/// </summary>
internal sealed class Desk : IAsyncDisposable
{
    /// <summary>
    /// The account StartAsync logs in as and SetPlan targets; the backend host must know it with
    /// this password.
    /// </summary>
    public const string Email = "teste@belnenia.local";
    private WebApplication _backend = null!;
    private EngineWorker? _worker;
    private TrayIcon? _tray;
    public MainWindow Win { get; private set; } = null!;
    public BackendStore Store => _backend.Services.GetRequiredService<BackendStore>();
    public HomeView Home => (HomeView)Win.Content!;
    /// <summary>
    /// Dash and Apps cast the content of their page hosts, and Home casts the window's content, so
    /// each throws while another view is shown there.
    /// </summary>
    public DashboardView Dash => (DashboardView)Home.FindControl<ContentControl>("DashHost")!.Content!;
    public ConnectionsView Apps => (ConnectionsView)Home.FindControl<ContentControl>("AppsHost")!.Content!;

    /// <summary>
    /// <paramref name="maxApps"/> sets a plan (0 = the unpaid account); <paramref name="prefs"/>
    /// arranges the saved preferences, which start empty.
    /// </summary>
    public static async Task<Desk> StartAsync(int maxApps = 0, bool engine = false, Action<AppPrefs>? prefs = null)
    {
        // Preferences are written before the window exists, so MainWindow reads them when it
        // starts.
        var saved = new AppPrefs();
        prefs?.Invoke(saved);
        saved.Save();
        var d = new Desk { _backend = BackendHost.Build("http://127.0.0.1:0", 0) };
        await d._backend.StartAsync();
        // A limit of 1 becomes the "Solo" plan and 2 or more "Multi App", each ending in 30 days
        // with maxApps as its app limit.
        if (maxApps > 0) d.Store.SetPlan(Email, maxApps > 1 ? "Multi App" : "Solo", DateTimeOffset.UtcNow.AddDays(30), maxApps);
        // Set only after the backend starts, since its bound URL is known only then.
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, d._backend.Urls.First());
        if (engine)
        {
            d._worker = new EngineWorker(NullLogger<EngineWorker>.Instance);
            // The worker serves the engine pipe the desktop connects through; a desk without it
            // never gets a live connection.
            await d._worker.StartAsync(CancellationToken.None);
        }
        d.Win = new MainWindow(startInTray: false);
        try
        {
            d.Win.Show();
            await d.Win.StartAsync();
            var login = (LoginView)d.Win.Content!;
            login.FindControl<TextBox>("EmailBox")!.Text = Email;
            login.FindControl<TextBox>("PasswordBox")!.Text = "belnenia123";
            Click(login.FindControl<Button>("SubmitButton")!);
            await Until(() => d.Win.Content is HomeView);
            // Single: the app must hold exactly one tray icon, which DisposeAsync uses to quit.
            d._tray = TrayIcon.GetIcons(Application.Current!)!.Single();
            return d;
        }
        catch
        {
            // A worker left running would answer the next tests' pipe.
            await d.DisposeAsync();
            throw;
        }
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        // Polls seconds × 50 times about 20 ms apart: the default 20 gives up to 1000 polls,
        // roughly 20 seconds plus the time the jobs take. Each turn ticks the render timer and
        // runs queued UI jobs, since the headless platform advances neither by itself.
        for (var i = 0; i < seconds * 50 && !done(); i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // If done never became true, the test fails here instead of going on.
        Assert.True(done());
    }

    /// <summary>A click; a switch flips first, as a real click flips it.</summary>
    public static void Click(Control c)
    {
        // Null or false becomes true and true becomes false; SetCurrentValue changes the value
        // without removing a binding on IsChecked.
        if (c is ToggleSwitch t) t.SetCurrentValue(ToggleSwitch.IsCheckedProperty, t.IsChecked != true);
        c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>A left-button press on the control.</summary>
    public void Press(Control c) => c.RaiseEvent(new PointerPressedEventArgs(c, new Pointer(0, PointerType.Mouse, true), Win,
        new Point(4, 4), 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

    /// <summary>Picks a relay on the games page, as the user does before connecting.</summary>
    public void PickRelay(string name)
    {
        var relays = Home.FindControl<ComboBox>("RelaysList")!;
        relays.IsDropDownOpen = true;
        // First throws when no region has this name, so a wrong name fails the test at once.
        relays.SelectedItem = relays.Items.OfType<RegionItem>().First(r => r.Name == name);
        relays.IsDropDownOpen = false;
    }

    /// <summary>
    /// Tests see navigation through this: a page host's visibility.
    /// </summary>
    public bool Shows(string page) => Home.FindControl<Control>(page)!.IsVisible;

    /// <summary>Stops the service's worker and starts a new one, as a restart of the service does.</summary>
    public async Task RestartServiceAsync()
    {
        // Needs a desk started with engine: true; otherwise _worker is null and this throws.
        await _worker!.StopAsync(CancellationToken.None);
        _worker.Dispose();
        _worker = new EngineWorker(NullLogger<EngineWorker>.Instance);
        await _worker.StartAsync(CancellationToken.None);
    }

    /// <summary>A click on the tray menu's item.</summary>
    public static void Pick(TrayIcon tray, string item) =>
        ((INativeMenuItemExporterEventsImplBridge)tray.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == item)).RaiseClicked();

    public async ValueTask DisposeAsync()
    {
        // "Sair" from the tray, as the user ends the app: nothing of this window (its engine, its
        // search for the service) runs on into the next test.
        if (_tray?.IsVisible == true) Pick(_tray, "Sair");
        Win.Close();
        if (_worker is not null) { await _worker.StopAsync(CancellationToken.None); _worker.Dispose(); }
        // Cleared so a later desktop does not point at this backend once it is disposed.
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, null);
        // The backend goes last, after the window and the worker have stopped using it.
        await _backend.DisposeAsync();
    }
}

/// <summary>Each test gets its own backend stand-in, and the desktop's server setting points at it.</summary>
public abstract class StandInTests : IAsyncLifetime
{
    protected WebApplication _backend = null!;
    protected string _url = "";

    public async Task InitializeAsync()
    {
        // The same free-port host that Desk uses.
        _backend = BackendHost.Build("http://127.0.0.1:0", 0);
        await _backend.StartAsync();
        _url = _backend.Urls.First();
        // MainWindow reads the server from the settings, which take this first.
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, _url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, null);
        await _backend.DisposeAsync();
    }
}

/// <summary>The dashboard after login, one test per job.</summary>
[Collection("Desktop")]
public sealed class DashboardTests
{
    private static string? Text(Control view, string name) => view.FindControl<TextBlock>(name)!.Text;

    [AvaloniaFact]
    public async Task Carousel_shows_the_banners_turns_and_opens_the_slide_page()
    {
        await using var d = await Desk.StartAsync();
        // The first slide's title appears once the dashboard has its banners.
        await Desk.Until(() => Text(d.Dash, "SlideTitle") == "Jogue sem lag");
        Desk.Click(d.Dash.FindControl<Button>("NextButton")!);
        await Desk.Until(() => Text(d.Dash, "SlideTitle") == "Jogo, Discord e navegador juntos");
        // The second slide's button opens the Apps page; Prev on the dashboard then turns back to
        // the first slide.
        Desk.Click(d.Dash.FindControl<Button>("SlideButton")!);
        await Desk.Until(() => d.Shows("AppsHost"));
        Desk.Click(d.Dash.FindControl<Button>("PrevButton")!);
        await Desk.Until(() => Text(d.Dash, "SlideTitle") == "Jogue sem lag");
    }

    [AvaloniaFact]
    public async Task Super_connect_cancels_a_starting_server_then_connects_and_disconnects_the_quick_game()
    {
        // A one-app plan with the worker, so the quick button can really connect.
        await using var d = await Desk.StartAsync(maxApps: 1, engine: true);
        var quick = d.Dash.FindControl<Button>("QuickButton")!;
        await Desk.Until(() => quick.Content as string == "Conectar");
        d.PickRelay("Miami");
        Desk.Click(quick);
        // With Miami picked, connecting first passes through the server-starting state, when the
        // button offers cancel; the next click cancels back to disconnected.
        await Desk.Until(() => Text(d.Dash, "ConnTitle") == "Ligando o servidor…" && quick.Content as string == "Cancelar");
        Desk.Click(quick);
        await Desk.Until(() => Text(d.Dash, "ConnTitle") == "Desconectado");

        d.PickRelay("São Paulo");
        // São Paulo connects straight to the quick game, given up to 40 seconds, and a click on
        // the connected button disconnects it.
        Desk.Click(quick);
        await Desk.Until(() => Text(d.Dash, "ConnTitle") == "Conectado · Arena Teste", 40);
        Desk.Click(quick);
        await Desk.Until(() => Text(d.Dash, "ConnTitle") == "Desconectado");
    }

    [AvaloniaFact]
    public async Task A_recent_game_opens_in_the_library()
    {
        await using var d = await Desk.StartAsync();
        var list = d.Dash.FindControl<ItemsControl>("RecentList")!;
        await Desk.Until(() => list.GetVisualDescendants().OfType<Border>().Any(b => b.Classes.Contains("recent")));
        Assert.Equal("Populares agora", Text(d.Dash, "RecentTitle"));
        // Recent entries are Borders that react to a pointer press rather than buttons, so Press
        // is used; the last entry opens Reino Teste in the library.
        d.Press(list.GetVisualDescendants().OfType<Border>().Last(b => b.Classes.Contains("recent")));
        await Desk.Until(() => d.Shows("GamesShell") && Text(d.Home, "GameTitle") == "Reino Teste");
    }

    [AvaloniaFact]
    public async Task The_regions_tile_lists_the_servers_by_ping()
    {
        await using var d = await Desk.StartAsync();
        var list = d.Dash.FindControl<ItemsControl>("RegionsList")!;
        // Each region's ping, and under its code the way to the selected game's server.
        await Desk.Until(() => list.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text?.EndsWith(" ms") == true) == 4);
        // The region name and its code line are separate TextBlocks, so both are looked for in the
        // flat list of texts.
        var texts = list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("São Paulo", texts);
        Assert.Contains(texts, t => t?.StartsWith("us-mia · liga ao conectar · jogo ~") == true);
    }

    [AvaloniaFact]
    public async Task The_account_and_network_health_cards_show_the_plan_and_the_last_test()
    {
        var at = DateTimeOffset.Now;
        // The report is appended to the history file before the desktop starts, so the health card
        // reads it at load.
        NetworkScanner.AppendHistory(NetworkScanner.HistoryPath(AppInfo.DataDir),
            new ScanReport(at, "A", 92, "Cabo", [new ScanMetric("Internet (ping)", "18 ms", 100)]));
        // maxApps 3 gives the Multi App plan with a 3-app limit, which the badge repeats.
        await using var d = await Desk.StartAsync(maxApps: 3);
        await Desk.Until(() => Text(d.Dash, "PlanName") == "Multi App");
        Assert.Equal("30 dias restantes", Text(d.Dash, "PlanDays"));
        Assert.Equal("MULTI APP · 3 APPS", Text(d.Dash, "MultiBadgeText"));
        Assert.EndsWith(", Jogador!", Text(d.Dash, "HelloText"));
        Assert.Equal("A", Text(d.Dash, "HealthGrade"));
        Assert.Equal("Rede excelente", Text(d.Dash, "HealthTitle"));
        // The detail joins connection type, ping and the report's time in local dd/MM HH:mm, which
        // is why the time is taken with DateTimeOffset.Now.
        Assert.Equal($"Cabo · 18 ms · {at:dd/MM HH:mm}", Text(d.Dash, "HealthDetail"));
    }

    [AvaloniaFact]
    public async Task The_news_items_show_with_the_tip_and_their_action_opens_the_inbox()
    {
        await using var d = await Desk.StartAsync();
        var news = d.Dash.FindControl<ItemsControl>("NewsList")!;
        // Two news items, each with one action button.
        await Desk.Until(() => news.GetVisualDescendants().OfType<Button>().Count() == 2);
        Assert.Equal("Dica do dia: Dica: jogue na região com o menor ping.", Text(d.Dash, "TipText"));
        Desk.Click(news.GetVisualDescendants().OfType<Button>().First());
        // The first item's action opens the bell button's flyout, the inbox.
        await Desk.Until(() => d.Home.FindControl<Button>("BellButton")!.Flyout!.IsOpen);
    }

    [AvaloniaFact]
    public async Task The_quick_links_open_their_pages()
    {
        await using var d = await Desk.StartAsync();
        // Each pair is a link's text and the page host it must show.
        foreach (var (link, page) in new[] { ("Biblioteca", "GamesShell"), ("Ver rota", "GamesShell"), ("Conhecer o Multi App", "AppsHost"),
                                              ("Testar agora", "ToolsHost"), ("Abrir Salas", "RoomsHost") })
        {
            // Each turn starts from home, since the previous link left the dashboard.
            Desk.Click(d.Home.FindControl<Button>("NavHome")!);
            await Desk.Until(() => d.Shows("DashHost"));
            // Queried again on each poll, because the dashboard's buttons may not have rendered
            // yet after going home.
            Button? Link() => d.Dash.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == link);
            await Desk.Until(() => Link() is not null);
            Desk.Click(Link()!);
            await Desk.Until(() => d.Shows(page));
        }
    }
}
