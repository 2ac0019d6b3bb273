/*
 * Formats each message as a timestamped line with a three-letter level tag, adds it to the core
 * LogRing, then appends it to a per-day UTF-8 file in the logs folder under the app data
 * directory. Errors that carry an exception are also passed to CrashReporter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BelneNia.Core.Diagnostics;

namespace BelneNia.Desktop.Infrastructure;

/// <summary>
/// Desktop-only persistence around the core in-memory log ring.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static string? _path;
    public static string Dir => Path.Combine(AppInfo.DataDir, "logs");
    /// <summary>
    /// Reading the path creates the folder and fixes the file name, the same way the first Write
    /// does.
    /// </summary>
    public static string CurrentPath { get { EnsurePath(); return _path!; } }
    public static void Info(string message) => Write("INF", message);
    public static void Warn(string message) => Write("WRN", message);
    public static void Error(string message, Exception? ex = null)
    {
        // Only the exception's type name and message go into the line, and the full exception goes
        // to CrashReporter.
        Write("ERR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");
        if (ex is not null) CrashReporter.Report(ex, message);
    }
    public static void Engine(string message) => Write("ENG", message);
    public static void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            Process.Start(new ProcessStartInfo("explorer.exe", Dir) { UseShellExecute = true });
        }
        catch { }
    }

    private static void EnsurePath()
    {
        if (_path is not null) return;
        Directory.CreateDirectory(Dir);
        // The date is read only once, so a process that runs past midnight keeps writing to the
        // file named for its first day.
        _path = Path.Combine(Dir, $"belnenia-{DateTime.Now:yyyyMMdd}.log");
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        // The line reaches the ring before the disk write is tried, so it is kept in memory even
        // when the append fails.
        LogRing.Add(line);
        try
        {
            // The lock keeps concurrent appends and the one-time path setup from interleaving.
            lock (Gate)
            {
                EnsurePath();
                File.AppendAllText(_path!, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }
}
