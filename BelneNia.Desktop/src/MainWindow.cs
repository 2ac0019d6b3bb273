using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;

namespace BelneNia.Desktop;

/// <summary>
/// The app window: login or home, the engine and the tray. Closing hides it to the tray when the
/// prefs say so; only "Sair" ends the app.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AppPrefs _prefs = AppPrefs.Load();
    private readonly string _serverUrl = AppSettings.Load().ServerUrl;
    private readonly BelneNiaApiClient _api;
    private Task<IEngineClient?>? _engineTask;
    private IEngineClient? _engine;
    private Tray? _tray;
    private HomeView? _home;
    private Task? _start;
    private bool _exiting, _updating;

    public MainWindow(bool startInTray)
    {
        _api = new BelneNiaApiClient(_serverUrl) { AppVersion = AppInfo.Version };
        Title = "BelneNia";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BelneNia/Assets/belnenia.ico")));
        Width = 1280;
        Height = 800;
        MinWidth = 1000;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Brush("Bg");
        // In tray mode App calls StartAsync; otherwise the window starts once it is shown.
        if (!startInTray) Opened += (_, _) => StartAsync();
        // Panels marked "drag" (LoginView's columns) move the window.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.Source is Control c && c.Classes.Contains("drag") && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        });
    }

    /// <summary>Engine, tray, then the saved session or the login. Runs once.</summary>
    public Task StartAsync() => _start ??= StartCoreAsync();

    private async Task StartCoreAsync()
    {
        _engineTask = ConnectEngineAsync();
        _tray = new Tray(ShowFromTray,
            () => _ = _engine?.DisconnectAsync(),
            () => _ = Browser.OpenAccountAsync(_api, "/conta"),
            () => _ = ExitAsync());
        // A saved, unexpired token skips the login while the server still accepts it.
        if (SessionStore.Load(_serverUrl) is { } token)
        {
            _api.AccessToken = token;
            try
            {
                await ShowHomeAsync();
                return;
            }
            catch (ApiException ex)
            {
                AppLog.Warn("Sessão salva recusada: " + ex.Message);
                if (ex.Unauthorized) SessionStore.Clear();
                _api.AccessToken = null;
            }
        }
        ShowLogin(null);
    }

    private async Task<IEngineClient?> ConnectEngineAsync(bool again = false)
    {
        var engine = await EngineConnector.CreateAsync(_serverUrl, AppLog.Engine);
        // While the service is away, the tries that find nothing are not logged.
        if (engine != null || !again) AppLog.Info(engine is null ? "Engine: indisponível" : "Engine: " + engine.Mode);
        if (engine != null) engine.StatusChanged += s => Dispatcher.UIThread.Post(() => _tray?.Update(s));
        _ = FindEngineAgainAsync(engine);
        return _engine = engine;
    }

    /// <summary>
    /// The service can stop and come back: once its pipe closes, or while nothing answers, the engine
    /// is looked for again as at start and the new one goes to the home screen. An in-process engine
    /// lives as long as the app.
    /// </summary>
    private async Task FindEngineAgainAsync(IEngineClient? engine)
    {
        if (engine is PipeEngineClient pipe) { await pipe.Closed; await pipe.DisposeAsync(); }
        else if (engine is not null) return;
        await Task.Delay(TimeSpan.FromSeconds(2));
        if (_exiting) return;
        _engineTask = ConnectEngineAsync(again: true);
        if (await _engineTask is { } found) _home?.SetEngine(found);
    }

    private void ShowLogin(string? message)
    {
        var login = new LoginView(_api, message);
        login.LoggedIn += OnLoggedIn;
        Content = login;
    }

    private async void OnLoggedIn(AuthResponse auth)
    {
        _api.AccessToken = auth.AccessToken;
        // A session that cannot be saved only means that the next start asks again.
        try { SessionStore.Save(auth.AccessToken, auth.ExpiresAt, _serverUrl); }
        catch (Exception ex) { AppLog.Warn("Sessão não salva: " + ex.Message); }
        try { await ShowHomeAsync(); }
        catch (ApiException ex) { ShowLogin(ex.Message); }
    }

    private async Task ShowHomeAsync()
    {
        var catalog = await _api.GetCatalogAsync();
        var home = new HomeView(_api, catalog, await _engineTask!, _prefs);
        home.LoggedOut += () => BackToLogin(home, null);
        home.SessionExpired += () => BackToLogin(home, "Sua sessão expirou. Entre de novo.");
        home.UpdateRequired += () => _ = UpdateAsync();
        _home = home;
        Content = home;
    }

    private void BackToLogin(HomeView home, string? message)
    {
        // Both events can arrive more than once from one view; only the shown one counts.
        if (_home != home) return;
        _home = null;
        home.Shutdown();
        SessionStore.Clear();
        _api.AccessToken = null;
        ShowLogin(message);
    }

    /// <summary>The server refused this version: download the installer, run it and exit.</summary>
    private async Task UpdateAsync()
    {
        if (_updating) return;
        _updating = true;
        try
        {
            var v = await _api.GetAppVersionAsync();
            if (!v.UpdateAvailable) return;
            if (!await NoticeDialog.ConfirmAsync(this, "Atualização necessária",
                    $"A versão {v.LatestVersion} do BelneNia é necessária para conectar. Baixar e instalar agora?", "Atualizar"))
                return;
            var path = await Updater.DownloadAsync(v, null, CancellationToken.None);
            Updater.RunInstaller(path);
            await ExitAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Atualização: " + ex.Message);
            await NoticeDialog.ShowAsync(this, "Atualização", ex.Message);
        }
        finally { _updating = false; }
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        _ = StartAsync();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_exiting && _prefs.MinimizeToTray && _tray != null)
        {
            e.Cancel = true;
            Hide();
            if (!_prefs.TrayHintShown)
            {
                _tray.Notify("BelneNia segue na bandeja", "Clique no ícone para abrir. Para fechar de vez, use Sair.");
                _prefs.TrayHintShown = true;
                _prefs.Save();
            }
        }
        else if (!_exiting)
        {
            _ = ExitAsync();
        }
        base.OnClosing(e);
    }

    private async Task ExitAsync()
    {
        _exiting = true;
        _home?.Shutdown();
        _tray?.Dispose();
        // The in-process engine ends with the app; the service keeps its tunnels.
        if (_engineTask != null && await _engineTask is { } engine) await engine.DisposeAsync();
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
