/*
 * Starts the Avalonia desktop app: it loads the XAML, logs and absorbs UI-thread exceptions, and
 * builds the main window either as the visible main window or hidden in the tray. When a show
 * signal is set, a background thread waits on it and asks the UI thread to bring the window back.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Win32;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop;

public class App : Application
{
    /// <summary>Quando lançada automaticamente com o Windows, esconde na bandeja.</summary>
    public static bool StartInTray { get; set; }
    /// <summary>Sinal que, quando sinalizado, mostra a janela a partir da bandeja.</summary>
    public static EventWaitHandle? ShowSignal { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                AppLog.Error("UI não tratada", e.Exception);
                e.Handled = true; // não derruba o app
            };

            var win = new MainWindow(StartInTray);
            // In tray mode the window is not handed to the lifetime as MainWindow, so it is not
            // shown; StartAsync runs instead.
            if (StartInTray) win.StartAsync();
            else desktop.MainWindow = win;

            var signal = ShowSignal;
            if (signal != null)
                new Thread(() => { while (signal.WaitOne()) Avalonia.Threading.Dispatcher.UIThread.Post(win.ShowFromTray); }) { IsBackground = true, Name = "BelneNia show" }.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
