using System.Diagnostics;
using System.Globalization;

namespace BelneNia.Core.Engine;

/// <summary>
/// FPS do jogo para o overlay, lido do PresentMon (ETW, só Windows) que acompanha o programa.
/// Fora do Windows não inicia nada e informa "sem dados" (null).
/// </summary>
public sealed class PresentMonHost
{
    public static PresentMonHost Instance { get; } = new();

    private readonly object _lock = new();
    private Process? _process;

    private PresentMonHost() { }

    /// <summary>Quadros por segundo, a cada segundo; null = sem dados.</summary>
    public event Action<double?>? FpsChanged;

    public void Start()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");
        if (!OperatingSystem.IsWindows() || !File.Exists(exe))
        {
            FpsChanged?.Invoke(null);
            return;
        }
        lock (_lock)
        {
            if (_process is not null) return;
            var psi = new ProcessStartInfo(exe, "-output_stdout -stop_existing_session -session_name BelneNia -no_top")
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
            };
            _process = Process.Start(psi);
            if (_process is { } p) _ = Task.Run(() => ReadLoop(p));
        }
    }

    public void Stop()
    {
        Process? p;
        lock (_lock) { p = _process; _process = null; }
        if (p is null) return;
        try { p.Kill(); } catch { }
        p.Dispose();
        FpsChanged?.Invoke(null);
    }

    // CSV: a header line, then one line per present; MsBetweenPresents gives the frame time.
    private void ReadLoop(Process p)
    {
        try
        {
            var column = -1;
            double sum = 0;
            var frames = 0;
            var since = Stopwatch.GetTimestamp();
            while (p.StandardOutput.ReadLine() is { } line)
            {
                var cells = line.Split(',');
                if (column < 0)
                {
                    column = Array.FindIndex(cells, c => c.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
                    continue;
                }
                if (column >= cells.Length || !double.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)) continue;
                sum += ms;
                frames++;
                if (Stopwatch.GetElapsedTime(since) < TimeSpan.FromSeconds(1)) continue;
                FpsChanged?.Invoke(sum > 0 ? Math.Round(1000.0 * frames / sum, 0) : null);
                sum = 0; frames = 0; since = Stopwatch.GetTimestamp();
            }
        }
        catch { }
        FpsChanged?.Invoke(null);
    }
}
