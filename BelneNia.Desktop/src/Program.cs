using System.Linq;
using Avalonia;
using Avalonia.Controls;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop;

static class Program
{
    // Single instance
    static System.Threading.Mutex? _single;

    /// <summary>
    /// The UI thread must be a single-threaded apartment for Windows COM features.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        BelneNia.Core.Diagnostics.CrashReporter.Initialize(
            "desktop",
            AppInfo.Version,
            msg => AppLog.Info("[Telemetry] " + msg),
            System.IO.Path.Combine(AppInfo.DataDir, "crash-pending"),
            BelneNia.Core.Diagnostics.LogRing.Tail);
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as System.Exception;
            AppLog.Error("AppDomain", ex);
            BelneNia.Core.Diagnostics.CrashReporter.ReportFatal(ex, "AppDomain.UnhandledException");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Task", e.Exception);
            BelneNia.Core.Diagnostics.CrashReporter.Report(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marks the exception as handled after it is logged and reported.
            e.SetObserved();
        };
        AppLog.Info($"=== BelneNia {AppInfo.Version} iniciando (args: {string.Join(' ', args)}) ===");
        AppLog.Info("Log: " + AppLog.CurrentPath);

        // initiallyOwned is true, so `first` is false when another process in this session already
        // holds the name; that instance keeps running and this one exits.
        _single = new System.Threading.Mutex(true, @"Local\BelneNia.App", out var first);
        // Created before the ownership check so both the new and the running instance open the
        // same named event. AutoReset means each Set wakes one wait. Named events exist only on
        // Windows; elsewhere there is no show signal.
        var showSignal = OperatingSystem.IsWindows()
            ? new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\BelneNia.App.Show")
            : null;
        if (!first)
        {
            // Já há um BelneNia rodando (que pode estar escondido na bandeja) — traz ele pra frente.
            AppLog.Info("Outra instância já aberta — trazendo para frente.");
            // Asks the running instance to show itself, then exits without starting any UI.
            showSignal?.Set();
            return 0;
        }

        App.StartInTray = args.Contains("--tray");   // autostart do Windows: sobe minimizado
        App.ShowSignal = showSignal;                 // instância viva checa isso e se mostra

        try
        {
            // OnExplicitShutdown keeps the process alive when the window closes, so the app can
            // stay in the tray.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            // ReleaseMutex throws if the calling thread does not own the mutex; the error is
            // swallowed so the exit code still returns.
            try { _single.ReleaseMutex(); } catch { }
        }
    }

    public static AppBuilder BuildAvaloniaApp() => Configure(AppBuilder.Configure<App>().UsePlatformDetect());

    // Também usado pelos testes de janela (Avalonia.Headless).
    public static AppBuilder Configure(AppBuilder builder) => builder
        .WithInterFont()
        .With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
        .LogToTrace();
}
