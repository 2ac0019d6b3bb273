using Avalonia;

namespace BelneNia.Desktop;

class Program
{
    /// <summary>
    /// The UI thread must be a single-threaded apartment for Windows COM features.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
