using System.Net;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Text;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using static BelneNia.Tests.Desktop.Desk;

namespace BelneNia.Tests.Desktop;

/// <summary>The Tools page, the dialogs, the request-a-game window, the overlay and the updater.</summary>
[Collection("Desktop")]
public sealed class DialogsTests : IAsyncLifetime
{
    private WebApplication _backend = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        _backend = BackendHost.Build("http://127.0.0.1:0", 0);
        await _backend.StartAsync();
        _url = _backend.Urls.First();
    }

    public async Task DisposeAsync() => await _backend.DisposeAsync();

    private async Task<BelneNiaApiClient> SignedIn()
    {
        var api = new BelneNiaApiClient(_url);
        api.AccessToken = (await api.LoginAsync("teste@belnenia.local", "belnenia123")).AccessToken;
        return api;
    }

    private static Button ButtonNamed(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    private static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith(text) == true);

    private static async Task<T> Owned<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Single();
    }

    private static Window Owner()
    {
        var owner = new Window();
        owner.Show();
        return owner;
    }

    [AvaloniaFact]
    public async Task Tools_tabs_switch_the_header_and_the_shaper_sends_its_script_to_the_engine()
    {
        var engine = new FakeEngine();
        var tools = new ToolsView(null, engine, new AppPrefs(), () => [], () => ["jogo.exe"]);
        new Window { Content = tools }.Show();

        tools.OpenTab("boost");
        Assert.Equal("Desempenho do PC", tools.PageTitle.Text);
        tools.OpenTab("shaper");
        var rate = tools.GetVisualDescendants().OfType<TextBox>().Single();
        var apply = ButtonNamed(tools, "Aplicar aos programas em segundo plano");
        rate.Text = "64";
        Click(apply);
        await Until(() => Shows(tools, "Use um número de 100"));
        Assert.Empty(engine.Elevated);

        rate.Text = "1000";
        Click(apply);
        await Until(() => Shows(tools, "Limite aplicado a"));
        var (action, script) = Assert.Single(engine.Elevated);
        Assert.Equal("qos-apply", action);
        Assert.Contains("-ThrottleRateActionBitsPerSecond 1000000", script);
    }

    [AvaloniaFact]
    public async Task Request_a_game_records_the_picked_process_and_sends_its_destinations()
    {
        using var api = await SignedIn();
        var engine = new FakeEngine();
        var window = new RequestGameWindow(api, engine);
        window.Show();
        window.ProcessList.ItemsSource = new[] { new RequestGameWindow.Proc("jogo.exe", "Jogo Online") };
        window.ProcessList.SelectedIndex = 0;
        Assert.Equal("Jogo Online", window.NameBox.Text);

        Click(window.RecordButton);
        await Until(() => engine.Recording == "jogo.exe");
        Click(window.RecordButton);
        await Until(() => window.RecordButton.Content as string == "Fechar");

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
        await Until(() => window.StatusText.Text?.StartsWith("O serviço") == false);
        await Until(() => window.RecordButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task News_switch_tabs_and_stay_away_once_dismissed()
    {
        using var api = await SignedIn();
        var inbox = await api.GetInboxAsync();
        var prefs = new AppPrefs();
        var owner = Owner();

        var first = NewsPromoDialog.MaybeShowAsync(owner, api, inbox, prefs);
        var dialog = await Owned<NewsPromoDialog>(owner);
        Click(dialog.TabPromoBtn);
        Assert.True(dialog.PromoScrollViewer.IsVisible);
        Assert.False(dialog.ChangelogScrollViewer.IsVisible);
        dialog.DontShowAgainCheck.IsChecked = true;
        Click(ButtonNamed(dialog, "Entendi, vamos jogar!"));
        await first;

        Assert.Equal(inbox.Messages.Select(m => m.Id).DefaultIfEmpty(1).Max(), prefs.LastSeenAnnouncementId);
        var read = inbox with { Messages = inbox.Messages.Select(m => m with { Read = true }).ToList() };
        Assert.True(NewsPromoDialog.MaybeShowAsync(owner, api, read, prefs).IsCompleted);
        Assert.Empty(owner.OwnedWindows.OfType<NewsPromoDialog>());
    }

    [AvaloniaFact]
    public async Task Notice_confirm_and_prompt_return_what_was_chosen()
    {
        var owner = Owner();

        var confirm = NoticeDialog.ConfirmAsync(owner, "Título", "Texto", "Sim");
        Click((await Owned<NoticeDialog>(owner)).OkButton);
        Assert.True(await confirm);
        var cancel = NoticeDialog.ConfirmAsync(owner, "Título", "Texto", "Sim");
        Click((await Owned<NoticeDialog>(owner)).CancelButton);
        Assert.False(await cancel);

        var ask = PromptDialog.AskAsync(owner, "Host:", "Servidor", "1.2.3.4");
        var prompt = await Owned<PromptDialog>(owner);
        prompt.ValueBox.Text = "meu.servidor";
        prompt.ValueBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("meu.servidor", await ask);
        var esc = PromptDialog.AskAsync(owner, "Host:", "Servidor", "x");
        (await Owned<PromptDialog>(owner)).ValueBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Null(await esc);
    }

    [AvaloniaFact]
    public async Task Whats_new_opens_the_page_its_highlight_names()
    {
        var owner = Owner();
        var release = new ReleaseNotes.Release("9.9.0", new DateOnly(2026, 1, 1), "Salas", "Resumo",
            [new ReleaseNotes.Highlight("users", "Salas", "Jogue em LAN.", Page: "rooms")], []);

        var shown = WhatsNewDialog.ShowAsync(owner, release);
        var dialog = await Owned<WhatsNewDialog>(owner);
        Assert.DoesNotContain("example", dialog.NotesText.Text ?? "");
        Click(dialog.MainButton);

        Assert.Equal("rooms", await shown);
    }

    [AvaloniaFact]
    public void The_overlay_shows_ping_and_fps()
    {
        var overlay = new OverlayWindow();
        overlay.Show();
        overlay.SetStats(23.6, null);

        Assert.Equal("24 ms", overlay.PingText.Text);
        Assert.Equal("— FPS", overlay.FpsText.Text);
    }

    [Fact]
    public async Task An_update_is_kept_only_when_its_sha256_matches()
    {
        var installer = RandomNumberGenerator.GetBytes(4096);
        using var http = new HttpListener();
        var port = new Random().Next(20000, 60000);
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                await c.Response.OutputStream.WriteAsync(installer);
                c.Response.Close();
            }
        });
        var good = new AppVersionDto("9.9.0", true, true, $"http://127.0.0.1:{port}/setup.exe",
            Convert.ToHexString(SHA256.HashData(installer)), installer.Length, "");

        var path = await Updater.DownloadAsync(good, null, CancellationToken.None);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Updater.DownloadAsync(good with { Sha256 = new string('0', 64) }, null, CancellationToken.None));
        Assert.False(File.Exists(path));
    }

    /// <summary>An engine that records what the view asks of it; elevated actions succeed.</summary>
    private sealed class FakeEngine : IEngineClient
    {
        public List<(string Action, string? Script)> Elevated { get; } = [];
        public string? Recording { get; private set; }
        public string Mode => "test";
        public EngineStatus Status => new(EngineState.Idle);
        public event Action<EngineStatus>? StatusChanged { add { } remove { } }
        public event Action<double?>? FpsChanged { add { } remove { } }
        public Task ConnectAsync(ConnectCommand command) => Task.CompletedTask;
        public Task CancelAsync() => Task.CompletedTask;
        public Task DisconnectAsync() => Task.CompletedTask;
        public Task StartRecordingAsync(string exeName) { Recording = exeName; return Task.CompletedTask; }
        public Task<List<ObservedEndpoint>> StopRecordingAsync() => Task.FromResult(new List<ObservedEndpoint> { new("203.0.113.9", 7000, "UDP", 40) });
        public Task<string?> RunElevatedAsync(string action, string? script = null, string? json = null)
        {
            Elevated.Add((action, script));
            return Task.FromResult<string?>(null);
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
