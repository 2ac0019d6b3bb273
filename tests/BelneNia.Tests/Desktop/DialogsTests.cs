/*
 * Drives the Tools page, the dialogs, the request-a-game window, the overlay, the tray and the
 * updater through Avalonia's headless platform, and checks what they show and what leaves the app.
 * Some tests build a view alone against the backend at _url or against FakeEngine; others start
 * the whole desktop with Desk.StartAsync, which also runs the elevated service. Scripts sent to
 * PowerShell are read back from a shared log by byte offset, and pages handed to the system are
 * read back from OpenedLog. Owned waits for a dialog to appear and returns it; the test then
 * finishes it with a click or a key.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;
using BelneNia.Core.I18n;
using BelneNia.Core.Net;
using BelneNia.Core.Windows;
using BelneNia.Desktop;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using static BelneNia.Tests.Desktop.Desk;

namespace BelneNia.Tests.Desktop;

/// <summary>The Tools page, the dialogs, the request-a-game window, the overlay, the tray and the updater.</summary>
[Collection("Desktop")]
public sealed class DialogsTests : StandInTests
{
    /// <summary>
    /// What the app hands the system to open (a page in the browser, the installer): Process.Start
    /// runs xdg-open for it here, and this one, first on PATH, writes each down in this file. It is
    /// put on PATH before any test of the class runs (the static constructor), not at the first look
    /// at the file: the app's open can come before that look, and then finds no xdg-open.
    /// </summary>
    private static readonly string OpenedLog;

    static DialogsTests() => OpenedLog = OpenerLog();
    private async Task<BelneNiaApiClient> SignedIn()
    {
        // The client is built on the backend URL inherited from the base class, logs in with the
        // seeded test account, and keeps the returned token so that later calls are signed in.
        var api = new BelneNiaApiClient(_url);
        api.AccessToken = (await api.LoginAsync("teste@belnenia.local", "belnenia123")).AccessToken;
        return api;
    }

    /// <summary>
    /// Matches only buttons whose Content is a plain string; First throws when no button carries
    /// that text, so a renamed label fails the test at this lookup.
    /// </summary>
    private static Button ButtonNamed(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>
    /// Matches by prefix, so callers can pass only the fixed start of a message that ends in a
    /// count, a path or a name; a null Text never matches.
    /// </summary>
    private static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith(text) == true);

    /// <summary>
    /// Single throws if two windows of type T are open at once, so each dialog a test opens must be
    /// closed before the next one of the same type is awaited.
    /// </summary>
    private static async Task<T> Owned<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Single();
    }

    private static Window Owner()
    {
        // The owner must be shown before a dialog can be opened over it, and the dialog then
        // appears in its OwnedWindows.
        var owner = new Window();
        owner.Show();
        return owner;
    }

    private static ToolsView Tools(BelneNiaApiClient? api, IEngineClient? engine, AppPrefs prefs)
    {
        // Both list callbacks return empty lists, so the views that depend on them have no entries
        // to show.
        var tools = new ToolsView(api, engine, prefs, () => [], () => []);
        new Window { Content = tools }.Show();
        return tools;
    }

    private static string OpenerLog()
    {
        // A fresh temp directory per run keeps this log apart from the logs of earlier runs.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var opener = Path.Combine(dir, "xdg-open");
        // The script appends its first argument, the target the app asked to open, as one line to
        // the file "opened" in the same directory.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{dir}/opened'\n");
        // Process.Start can only run the script once it has the execute bit.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending the directory puts this xdg-open ahead of any real one on PATH, for this
        // process and its children.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return Path.Combine(dir, "opened");
    }

    /// <summary>
    /// Before anything has been opened the file does not exist, which counts as not opened rather
    /// than as an error; the target must equal a whole line exactly.
    /// </summary>
    private static bool Opened(string target) => File.Exists(OpenedLog) && File.ReadAllLines(OpenedLog).Contains(target);

    [AvaloniaFact]
    public async Task Tools_tabs_switch_the_header_and_the_shaper_refuses_a_rate_out_of_range()
    {
        var engine = new FakeEngine();
        // Unlike Tools(), the last list callback here returns one program name.
        var tools = new ToolsView(null, engine, new AppPrefs(), () => [], () => ["jogo.exe"]);
        new Window { Content = tools }.Show();

        tools.OpenTab("boost");
        Assert.Equal("Desempenho do PC", tools.PageTitle.Text);
        tools.OpenTab("shaper");
        // The shaper tab holds a single TextBox, so Single fails if another text box is added to
        // it.
        tools.GetVisualDescendants().OfType<TextBox>().Single().Text = "64";
        Click(ButtonNamed(tools, "Aplicar aos programas em segundo plano"));
        await Until(() => Shows(tools, "Use um número de 100"));
        // The rejected rate never reaches the engine: FakeEngine records every elevated call, and
        // none was made.
        Assert.Empty(engine.Elevated);
    }

    [AvaloniaFact]
    public async Task The_analyzer_exports_the_page_as_a_png()
    {
        var tools = Tools(null, null, new AppPrefs());

        Click(ButtonNamed(tools, "Exportar imagem"));
        await Until(() => Shows(tools, "Imagem salva em "));

        // The prefix "Imagem salva em " is 16 characters long, so [16..] leaves only the path; for
        // "Imagem salva em /tmp/a.png" it yields "/tmp/a.png".
        var path = tools.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text?.StartsWith("Imagem salva em ") == true).Text![16..];
        // Only the first four bytes are compared, which are the start of the PNG file signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(path)[..4]);
        File.Delete(path);
    }

    /// <summary>Where the powershell.exe stand-in writes down each script it gets.</summary>
    private static readonly string PowerShellLog = Path.Combine(Path.GetTempPath(), "powershell-stand-in.log");

    /// <summary>What the stand-in got since <paramref name="from"/> (the log's length before).</summary>
    private static string PowerShellSince(long from)
    {
        // Opening by path reads the log written by the service, and reading from the earlier
        // length returns only what was appended during this test.
        using var log = File.OpenRead(PowerShellLog);
        log.Position = from;
        return new StreamReader(log).ReadToEnd();
    }

    /// <summary>
    /// A log that does not exist yet counts as length 0, so the whole file is read once it appears.
    /// </summary>
    private static long PowerShellLogLength() => new FileInfo(PowerShellLog) is { Exists: true } f ? f.Length : 0;

    private static ToolsView ToolsOf(Desk d, string tab)
    {
        // The Tools page is reached through the home navigation, so the view returned is the one
        // the home built with the service's engine.
        Click(d.Home.FindControl<Button>("NavTools")!);
        var tools = (ToolsView)d.Home.FindControl<ContentControl>("ToolsHost")!.Content!;
        tools.OpenTab(tab);
        // The layout pass brings the newly opened tab's controls into the visual tree before the
        // test searches it.
        d.Win.UpdateLayout();
        return tools;
    }

    [AvaloniaFact]
    public async Task Dns_and_the_shaper_run_their_scripts_through_the_services_powershell()
    {
        await using var d = await Desk.StartAsync(engine: true);
        var tools = ToolsOf(d, "dns");
        var from = PowerShellLogLength();

        // Before a speed test has run there is no fastest server, so the view replies at once with
        // a message and the check needs no wait.
        Click(ButtonNamed(tools, "Aplicar o mais rápido"));
        Assert.True(Shows(tools, "Faça o teste primeiro."));
        foreach (var (label, done) in new[] { ("Limpar cache DNS", "Cache limpo."), ("Desfazer", "DNS original restaurado.") })
        {
            Click(ButtonNamed(tools, label));
            await Until(() => Shows(tools, done));
        }
        // Only the undo script is looked for; the cache-clear script lands in the same log slice.
        Assert.Contains(DnsOptimizer.BuildUndoScript(), PowerShellSince(from));

        tools.OpenTab("shaper");
        // The rate typed here is 1000, and it reaches the script as 1000000 bits per second, a
        // factor of 1000.
        tools.GetVisualDescendants().OfType<TextBox>().Single().Text = "1000";
        Click(ButtonNamed(tools, "Aplicar aos programas em segundo plano"));
        await Until(() => Shows(tools, "Limite aplicado a"));
        Assert.Contains("-ThrottleRateActionBitsPerSecond 1000000", PowerShellSince(from));
        Click(ButtonNamed(tools, "Remover limites"));
        await Until(() => Shows(tools, "Limites removidos."));
        // The clear script is the last text in the log, followed by the newline that ends each
        // logged script.
        Assert.EndsWith(QosShaper.BuildClearScript() + "\n", PowerShellSince(from));
    }

    [AvaloniaFact]
    public void Multi_internet_saves_the_mode_for_the_next_connect()
    {
        var prefs = new AppPrefs();
        var tools = Tools(null, null, prefs);
        tools.OpenTab("multinet");

        // Index 1 of the mode list is the one saved as "mirror"; the Save below writes it.
        tools.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 1;
        Click(ButtonNamed(tools, "Salvar"));

        Assert.True(Shows(tools, "0 conexão(ões) · modo espelho."));
        // AppPrefs.Load reads from disk, so this proves the mode was persisted and not only held
        // by the view.
        Assert.Equal("mirror", AppPrefs.Load().MultiNetMode);
    }

    [AvaloniaFact]
    public async Task Boost_applies_frees_ram_with_its_count_and_undo_restores_from_the_snapshot()
    {
        await using var d = await Desk.StartAsync(engine: true);
        var tools = ToolsOf(d, "boost");
        // The snapshot is written on apply and deleted on undo, so its presence tracks whether the
        // tweaks are active.
        var snapshot = PcBoost.SnapshotPath(AppInfo.DataDir);
        var from = PowerShellLogLength();

        Click(ButtonNamed(tools, Loc.T("boost.apply")));
        await Until(() => Shows(tools, "Boost aplicado."));
        Assert.True(File.Exists(snapshot));
        Assert.Contains(PcBoost.ApplyScript(true, true, true), PowerShellSince(from));
        Click(ButtonNamed(tools, Loc.T("boost.ram")));
        await Until(() => Shows(tools, "Memória RAM liberada."));
        // Asks the service for the RAM trim directly and expects "trimmed=" with a count that has
        // no leading zero and is at least 1.
        Assert.Matches("^trimmed=[1-9][0-9]*$", await ((IRoomsHost)d.Home).Engine!.RunElevatedAsync("boost-ram"));
        Click(ButtonNamed(tools, Loc.T("boost.undo")));
        await Until(() => Shows(tools, "Ajustes desfeitos."));

        Assert.False(File.Exists(snapshot));
    }

    [AvaloniaFact]
    public async Task Hardware_shows_the_daily_tip_from_the_inbox()
    {
        using var api = await SignedIn();
        var tools = Tools(api, null, new AppPrefs());
        tools.OpenTab("hw");

        // The line shown is the daily.gg label in the current language, a colon and the tip text
        // from the seeded inbox.
        await Until(() => Shows(tools, Loc.T("daily.gg") + ": Dica: jogue na região com o menor ping."));
    }

    [AvaloniaFact]
    public async Task Request_a_game_records_the_picked_process_and_sends_its_destinations()
    {
        using var api = await SignedIn();
        var engine = new FakeEngine();
        // The window takes the signed-in client to send the request and FakeEngine to record
        // traffic.
        var window = new RequestGameWindow(api, engine);
        window.Show();
        window.ProcessList.ItemsSource = new[] { new RequestGameWindow.Proc("jogo.exe", "Jogo Online") };
        window.ProcessList.SelectedIndex = 0;
        // Selecting a process fills the name box with its display name, not its exe name.
        Assert.Equal("Jogo Online", window.NameBox.Text);

        // The first click starts recording for the selected exe.
        Click(window.RecordButton);
        await Until(() => engine.Recording == "jogo.exe");
        // The second click stops recording and sends the request; when it is done the button turns
        // into "Fechar".
        Click(window.RecordButton);
        await Until(() => window.RecordButton.Content as string == "Fechar");

        // The last request the backend store received must be this game request, carrying the
        // name, the exe and the endpoint that FakeEngine.StopRecordingAsync returned.
        var sent = Assert.IsType<GameRequestCreate>(_backend.Services.GetRequiredService<BackendStore>().Received.Last());
        Assert.Equal(("Jogo Online", "jogo.exe"), (sent.Name, sent.ExeName));
        Assert.Equal("203.0.113.9", Assert.Single(sent.Endpoints).Ip);
    }

    [AvaloniaFact]
    public async Task Request_a_game_lets_the_user_retry_after_a_network_error()
    {
        using var api = new BelneNiaApiClient("http://127.0.0.1:9");
        var window = new RequestGameWindow(api, null);
        window.Show();
        window.ProcessList.ItemsSource = new[] { new RequestGameWindow.Proc("jogo.exe", "Jogo") };
        window.ProcessList.SelectedIndex = 0;

        Click(window.RecordButton);
        // Holds only once the status text is non-null and no longer starts with "O serviço"; a
        // null text keeps the wait going.
        await Until(() => window.StatusText.Text?.StartsWith("O serviço") == false);
        // The record button is enabled again, so the user can retry the request.
        await Until(() => window.RecordButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task News_switch_tabs_open_the_promo_and_stay_away_once_dismissed()
    {
        using var api = await SignedIn();
        var inbox = await api.GetInboxAsync();
        var prefs = new AppPrefs();
        var owner = Owner();

        // Not awaited yet: the task completes only after the dialog is closed.
        var first = NewsPromoDialog.MaybeShowAsync(owner, api, inbox, prefs);
        var dialog = await Owned<NewsPromoDialog>(owner);
        Click(dialog.TabPromoBtn);
        Assert.True(dialog.PromoScrollViewer.IsVisible);
        Assert.False(dialog.ChangelogScrollViewer.IsVisible);
        Click(dialog.PromoActionBtn);
        // The promo's action hands the backend's plans page to xdg-open.
        await Until(() => Opened(_url + "/conta/planos"));
        dialog.DontShowAgainCheck.IsChecked = true;
        Click(ButtonNamed(dialog, "Entendi, vamos jogar!"));
        await first;

        // The last seen id is the highest message id in the inbox; with no messages it would be 1.
        Assert.Equal(inbox.Messages.Select(m => m.Id).DefaultIfEmpty(1).Max(), prefs.LastSeenAnnouncementId);
        var read = inbox with { Messages = inbox.Messages.Select(m => m with { Read = true }).ToList() };
        // Once every message is read and the dialog has been dismissed, the call returns a
        // completed task without showing anything, so no dialog is added to the owner.
        Assert.True(NewsPromoDialog.MaybeShowAsync(owner, api, read, prefs).IsCompleted);
        Assert.Empty(owner.OwnedWindows.OfType<NewsPromoDialog>());
    }

    [AvaloniaFact]
    public async Task Notice_confirm_and_prompt_return_what_was_chosen()
    {
        var owner = Owner();

        // Each ConfirmAsync resolves true for OK and false for Cancel; the dialog is closed before
        // the next one is opened, as Owned requires.
        var confirm = NoticeDialog.ConfirmAsync(owner, "Título", "Texto", "Sim");
        Click((await Owned<NoticeDialog>(owner)).OkButton);
        Assert.True(await confirm);
        var cancel = NoticeDialog.ConfirmAsync(owner, "Título", "Texto", "Sim");
        Click((await Owned<NoticeDialog>(owner)).CancelButton);
        Assert.False(await cancel);

        var ask = PromptDialog.AskAsync(owner, "Host:", "Servidor", "1.2.3.4");
        var prompt = await Owned<PromptDialog>(owner);
        prompt.ValueBox.Text = "meu.servidor";
        // Enter returns the typed text; Escape, further down, returns null even though the box has
        // a default value.
        prompt.ValueBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("meu.servidor", await ask);
        var esc = PromptDialog.AskAsync(owner, "Host:", "Servidor", "x");
        (await Owned<PromptDialog>(owner)).ValueBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Null(await esc);
        var ok = PromptDialog.AskAsync(owner, "Host:", "Servidor", "outro");
        // OK returns the default value left in the box unchanged.
        Click(ButtonNamed(await Owned<PromptDialog>(owner), "OK"));
        Assert.Equal("outro", await ok);
        var no = PromptDialog.AskAsync(owner, "Host:", "Servidor", "x");
        Click(ButtonNamed(await Owned<PromptDialog>(owner), "Cancelar"));
        Assert.Null(await no);
    }

    [AvaloniaFact]
    public async Task Whats_new_after_an_update_opens_the_page_it_names()
    {
        // Onboarding is done and the last seen version is older than the app's, so the "what's
        // new" dialog opens at startup over the main window.
        await using var d = await Desk.StartAsync(prefs: p => (p.OnboardingDone, p.WhatsNewSeen) = (true, "1.3.0"));

        var dialog = await Owned<WhatsNewDialog>(d.Win);
        // The shown notes must not contain the word "example".
        Assert.DoesNotContain("example", dialog.NotesText.Text ?? "");
        Click(dialog.MainButton);

        // The main button navigates to the page the notes name, here the rooms page.
        await Until(() => d.Shows("RoomsHost"));
    }

    [AvaloniaFact]
    public async Task Ctrl_shift_i_toggles_the_overlay_at_the_top_right_with_ping_and_fps()
    {
        await using var d = await Desk.StartAsync();
        OverlayWindow? overlay = null;
        // The class handler captures the overlay when it opens; disposing it at the end of the
        // test removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<OverlayWindow>((o, _) => overlay = o);
        void Toggle() => d.Home.RaiseEvent(new KeyEventArgs
            { RoutedEvent = InputElement.KeyDownEvent, Key = Key.I, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift });

        Toggle();
        await Until(() => overlay?.IsVisible == true);
        var area = overlay!.Screens.Primary!.WorkingArea;
        // A position right of the working area's centre and above it places the overlay in the
        // top-right quarter; the message shows the position if the check fails.
        Assert.True(overlay.Position.X > area.Center.X && overlay.Position.Y < area.Center.Y, overlay.Position.ToString());
        overlay.SetStats(23.6, null);
        // A ping of 23.6 is rounded to "24 ms", and a null FPS is shown as a dash.
        Assert.Equal(("24 ms", "— FPS"), (overlay.PingText.Text, overlay.FpsText.Text));
        Toggle();
        // The second shortcut press hides the overlay at once, with no wait.
        Assert.False(overlay.IsVisible);
    }

    [AvaloniaFact]
    public async Task The_tray_and_its_toast_open_the_window_disconnect_show_the_account_and_exit()
    {
        await using var d = await Desk.StartAsync(maxApps: 1, engine: true);
        // The app registers exactly one tray icon, and the menu items below are picked on it by
        // their labels.
        var tray = Assert.Single(TrayIcon.GetIcons(Application.Current!)!);
        void Pick(string item) => Desk.Pick(tray, item);
        Toast? toast = null;
        // Closing the main window hides it instead of exiting and shows a toast; the handler is
        // scoped to the close only.
        using (Window.WindowOpenedEvent.AddClassHandler<Toast>((t, _) => toast = t))
            d.Win.Close();
        Assert.False(d.Win.IsVisible);
        await Until(() => toast is not null);
        // Pressing the toast brings the main window back.
        d.Press(toast!);
        Assert.True(d.Win.IsVisible);
        d.Win.Hide();
        Pick("Abrir BelneNia");
        Assert.True(d.Win.IsVisible);

        // maxApps: 1 and the running service let the quick button connect once it reads
        // "Conectar".
        var quick = d.Dash.FindControl<Button>("QuickButton")!;
        await Until(() => quick.Content as string == "Conectar");
        d.PickRelay("São Paulo");
        Click(quick);
        // The tray tooltip follows the connection state, so it is used to tell connected from
        // disconnected.
        await Until(() => tray.ToolTipText?.StartsWith("BelneNia · conectado") == true, 40);
        Pick("Desconectar");
        await Until(() => tray.ToolTipText == "BelneNia · desconectado");

        Pick("Minha conta");
        // "Minha conta" opens the account page under the backend URL that the app reads from
        // ClientConfig.EnvVar.
        await Until(() => Opened(Environment.GetEnvironmentVariable(ClientConfig.EnvVar) + "/conta"));
        Pick("Sair");
        // "Sair" hides the tray icon.
        Assert.False(tray.IsVisible);
    }

    [AvaloniaFact]
    public async Task After_the_service_restarts_the_home_gets_its_new_pipe_and_the_old_one_answers_closed()
    {
        await using var d = await Desk.StartAsync(engine: true);
        // The first pipe client is kept so it can be tried again once the service has restarted.
        var first = Assert.IsType<PipeEngineClient>(((IRoomsHost)d.Home).Engine);

        await d.RestartServiceAsync();
        // The home swaps in a new PipeEngineClient after the restart; reference inequality tells
        // it apart from the old one.
        await Until(() => ((IRoomsHost)d.Home).Engine is PipeEngineClient again && again != first);

        var closed = await Assert.ThrowsAsync<IOException>(() => first.RunElevatedAsync("nada"));
        Assert.Equal("O serviço do BelneNia fechou a conexão.", closed.Message);
        // An unknown action coming back as InvalidOperationException shows the new pipe reaches a
        // live service, while the old pipe fails with an IOException.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => ((IRoomsHost)d.Home).Engine!.RunElevatedAsync("nada"));
        Assert.Equal("Ação desconhecida: nada", again.Message);
    }

    [AvaloniaFact]
    public async Task A_required_update_is_downloaded_checked_and_handed_to_the_installer()
    {
        // The stand-in with a newer version whose minimum this one is below.
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        (seed["latestVersion"], seed["minVersion"]) = ("9.9.0", "9.0.0");
        // The modified seed goes to its own temp directory so the shared seed file is left
        // untouched.
        var seedFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "seed.json");
        File.WriteAllText(seedFile, seed.ToJsonString());
        // Port 0 lets the system pick a free port, and backend.Urls.First() returns the address
        // actually bound.
        await using var backend = BackendHost.Build("http://127.0.0.1:0", 0, seedFile);
        await backend.StartAsync();
        // An active Solo plan lets the connect go ahead until the update check stops it.
        backend.Services.GetRequiredService<BackendStore>().SetPlan(Email, "Solo", DateTimeOffset.UtcNow.AddDays(30), 1);
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, backend.Urls.First());
        // Onboarding done and the current version marked as seen mean no startup dialog covers the
        // login.
        new AppPrefs { OnboardingDone = true, WhatsNewSeen = AppInfo.Version }.Save();
        using var worker = new EngineWorker(NullLogger<EngineWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        var win = new MainWindow(startInTray: false);
        try
        {
            win.Show();
            await win.StartAsync();
            var login = (LoginView)win.Content!;
            login.FindControl<TextBox>("EmailBox")!.Text = Email;
            login.FindControl<TextBox>("PasswordBox")!.Text = "belnenia123";
            Click(login.FindControl<Button>("SubmitButton")!);
            await Until(() => win.Content is HomeView);
            var dash = (DashboardView)((HomeView)win.Content!).FindControl<ContentControl>("DashHost")!.Content!;
            var quick = dash.FindControl<Button>("QuickButton")!;
            await Until(() => quick.Content as string == "Conectar");
            // Connecting checks the app version against the backend's minimum, and the app is
            // below 9.0.0.
            Click(quick);

            var confirm = await Owned<NoticeDialog>(win);
            Assert.Equal("Atualização necessária", confirm.TitleText.Text);
            Click(confirm.OkButton);
            // The installer is downloaded under the temp directory, in BelneNia-update, with the
            // version in its name.
            var installer = Path.Combine(Path.GetTempPath(), "BelneNia-update", "BelneNia-Setup-9.9.0.exe");
            await Until(() => Opened(installer));
            // The bytes handed to xdg-open must be the backend's installer for 9.9.0, byte for
            // byte.
            Assert.Equal(BackendStore.Installer("9.9.0"), await File.ReadAllBytesAsync(installer));
        }
        finally
        {
            win.Close();
            await worker.StopAsync(CancellationToken.None);
            // Clearing the variable in finally stops later tests from reaching this backend after
            // it has been disposed.
            Environment.SetEnvironmentVariable(ClientConfig.EnvVar, null);
        }
    }

    /// <summary>
    /// No window is created here.
    /// </summary>
    [Fact]
    public async Task An_update_whose_sha256_differs_is_deleted()
    {
        using var api = new BelneNiaApiClient(_url);
        var update = await api.GetAppVersionAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Updater.DownloadAsync(update with { Sha256 = new string('0', 64) }, null, CancellationToken.None));
        // The downloaded file is deleted when its digest is wrong, so no installer is left under
        // the versioned name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BelneNia-update", $"BelneNia-Setup-{update.LatestVersion}.exe")));
    }

    /// <summary>An engine that records what the view asks of it; elevated actions succeed, as the service answers them.</summary>
    private sealed class FakeEngine : IEngineClient
    {
        /// <summary>
        /// Each elevated call is stored with its action and script, in the order the calls arrived.
        /// </summary>
        public List<(string Action, string? Script)> Elevated { get; } = [];
        public string? Recording { get; private set; }
        public string Mode => "test";
        public EngineStatus Status => new(EngineState.Idle);
        /// <summary>
        /// The event accessors do nothing, so status and FPS changes never reach a subscriber.
        /// </summary>
        public event Action<EngineStatus>? StatusChanged { add { } remove { } }
        public event Action<double?>? FpsChanged { add { } remove { } }
        public Task ConnectAsync(ConnectCommand command) => Task.CompletedTask;
        public Task CancelAsync() => Task.CompletedTask;
        public Task DisconnectAsync() => Task.CompletedTask;
        public Task StartRecordingAsync(string exeName) { Recording = exeName; return Task.CompletedTask; }
        /// <summary>
        /// Stopping a recording always yields the same single UDP endpoint.
        /// </summary>
        public Task<List<ObservedEndpoint>> StopRecordingAsync() => Task.FromResult(new List<ObservedEndpoint> { new("203.0.113.9", 7000, "UDP", 40) });
        public Task<string?> RunElevatedAsync(string action, string? script = null, string? json = null)
        {
            Elevated.Add((action, script));
            // Every elevated action succeeds with a null result.
            return Task.FromResult<string?>(null);
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
