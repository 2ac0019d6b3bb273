/*
 * Lets the user pick a running windowed process, name the game, optionally record that process's
 * network destinations through the engine for up to two minutes, and send a game request to the
 * API. The first click on the record button starts recording and a one-second timer; a second
 * click, or the countdown reaching zero, stops it and sends. Without an engine, the click sends at
 * once with no endpoints. The shared _recording flag keeps a click and the timer from both
 * stopping the recording. After a successful send, the button is rewired to close the window.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;

namespace BelneNia.Desktop.Views;

public partial class RequestGameWindow : Window
{
    private readonly BelneNiaApiClient _api;
    private readonly IEngineClient? _engine;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _started;
    private bool _recording;

    public RequestGameWindow() : this(null!, null) { }

    public RequestGameWindow(BelneNiaApiClient api, IEngineClient? engine)
    {
        InitializeComponent();
        _api = api;
        _engine = engine;
        ProcessList.ItemsSource = ListProcesses();
        _timer.Tick += (_, _) => Tick();
        if (engine is null)
        {
            ShowStatus("O serviço do BelneNia não está rodando: não dá para gravar. Você ainda pode mandar só o nome e o executável.", true);
            RecordButton.Content = "Enviar sem gravar";
        }
        // Closing mid-recording still stops the engine's recording, and any failure there is
        // ignored.
        Closed += async (_, _) =>
        {
            _timer.Stop();
            if (_recording && _engine is not null) { try { await _engine.StopRecordingAsync(); } catch { } }
        };
    }

    public sealed record Proc(string Exe, string Title);

    // Janelas com título que parecem jogos. A lista do Windows inclui de tudo; o
    // usuário também pode escrever o nome na mão se o jogo não aparecer aqui.
    private static List<Proc> ListProcesses()
    {
        var list = new List<Proc>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Reading a process's window properties can throw for processes the user cannot
                // access. The catch skips those, and finally disposes every Process.
                if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                var name = p.ProcessName;
                // Skips this app itself and some shell and system processes that also have titled
                // windows.
                if (name is "BelneNia" or "explorer" or "TextInputHost" or "ApplicationFrameHost" or "SystemSettings") continue;
                list.Add(new Proc(p.ProcessName + ".exe", p.MainWindowTitle));
            }
            catch { }
            finally { p.Dispose(); }
        }
        // Keeps one entry per executable, compared case-insensitively, so two "chrome.exe" windows
        // give a single row. The rows are then sorted by title.
        return list.GroupBy(x => x.Exe, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(x => x.Title).ToList();
    }

    private Proc? Selected => ProcessList.SelectedItem as Proc;

    private void ProcessList_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // While not recording, any selection overwrites the name box. A 75-character title is cut
        // to its first 60 characters.
        if (Selected is { } p && (string.IsNullOrWhiteSpace(NameBox.Text) || !_recording))
            NameBox.Text = p.Title.Length > 60 ? p.Title[..60] : p.Title;
    }

    private async void Record_Click(object? sender, RoutedEventArgs e)
    {
        var proc = Selected;
        if (proc is null) { ShowStatus("Escolha o jogo na lista (ele precisa estar aberto).", error: true); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowStatus("Escreva o nome do jogo.", error: true); return; }

        if (_engine is null) { await SendAsync(proc, []); return; }

        if (!_recording)
        {
            try
            {
                await _engine.StartRecordingAsync(proc.Exe);
                // The state changes come only after the start succeeds, so a failed start leaves
                // the window idle and clickable.
                _recording = true;
                _started = DateTime.UtcNow;
                ProcessList.IsEnabled = false;
                RecordButton.Content = "Parar e enviar";
                _timer.Start();
                // Shows the countdown immediately instead of one second later.
                Tick();
            }
            catch (Exception ex) { ShowStatus(ex.Message, error: true); }
        }
        else
        {
            await StopAndSendAsync(proc);
        }
    }

    private void Tick()
    {
        if (!_recording) return;
        // Thirty seconds in, left is 90 s. Past two minutes it goes negative, and the text shows
        // 0.
        var left = TimeSpan.FromMinutes(2) - (DateTime.UtcNow - _started);
        var seen = _engine?.Status.RecordingDestinations ?? 0;
        ShowStatus($"Gravando {Selected?.Exe}… jogue uma partida. {seen} destino(s) até agora. Termina sozinho em {Math.Max(0, (int)left.TotalSeconds)} s.");
        // Fire-and-forget. StopAndSendAsync clears _recording and stops the timer, so later ticks
        // do nothing.
        if (left <= TimeSpan.Zero && Selected is { } p) _ = StopAndSendAsync(p);
    }

    private async Task StopAndSendAsync(Proc proc)
    {
        // _recording is cleared before the await, so a click arriving during the stop returns here
        // instead of stopping twice.
        if (!_recording) return;
        _recording = false;
        _timer.Stop();
        // Stays disabled through the send. SendAsync or the failure path turns it back on.
        RecordButton.IsEnabled = false;
        List<ObservedEndpoint> endpoints;
        try
        {
            endpoints = await _engine!.StopRecordingAsync();
        }
        // The recording is still on, so the next click tries the stop again.
        catch (Exception ex) { _recording = true; ShowStatus("A gravação falhou: " + ex.Message, error: true); RecordButton.IsEnabled = true; return; }
        await SendAsync(proc, endpoints);
    }

    private async Task SendAsync(Proc proc, List<ObservedEndpoint> endpoints)
    {
        RecordButton.IsEnabled = false;
        try
        {
            // The note carries the window title the game was picked by.
            var res = await _api.CreateGameRequestAsync(new GameRequestCreate((NameBox.Text ?? "").Trim(), proc.Exe, endpoints, "Janela: " + proc.Title));
            ShowStatus(res.Message, ok: true);
            RecordButton.Content = "Fechar";
            RecordButton.IsEnabled = true;
            RecordButton.Click -= Record_Click;
            RecordButton.Click += (_, _) => Close();
        }
        // Network errors too, or the button would stay disabled.
        catch (Exception ex) { ShowStatus(ex.Message, error: true); RecordButton.IsEnabled = true; }
    }

    private void ShowStatus(string text, bool error = false, bool ok = false)
    {
        StatusBox.IsVisible = true;
        StatusText.Text = text;
        // Error wins over ok when both are set.
        StatusText.Foreground = Infrastructure.Palette.Brush(error ? "DangerText" : ok ? "Accent" : "Text");
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on a button, a text box or a list item, or anywhere inside one, keeps its normal
        // behaviour. A left press anywhere else drags the window.
        if (e.Source is Avalonia.Visual v && (v is Button or TextBox || v.GetVisualAncestors().Any(a => a is Button or TextBox or ListBoxItem))) return;
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
