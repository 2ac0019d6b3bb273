/*
 * Samples this process's CPU use and the machine's free RAM. CPU is measured between calls from
 * static state shared under a lock. RAM comes from the Windows memory API or, on other systems,
 * from /proc/meminfo.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BelneNia.Core.Windows;

/// <summary>CpuPercent is this process's share of all cores; null values could not be read.</summary>
public sealed record HardwareSample(double? CpuPercent, double? AvailableRamMb, int ProcessorCount);

/// <summary>Uso de processador do BelneNia e memória livre do PC, agora.</summary>
public static class HardwareMonitor
{
    private static readonly object Lock = new();
    /// <summary>
    /// Processor time and wall time at the previous call; both are default until the first call.
    /// </summary>
    private static TimeSpan _lastCpu;
    private static DateTime _lastAt;

    /// <summary>CPU since the previous call (the first call: since the process started).</summary>
    public static HardwareSample Read()
    {
        double? cpu = null;
        try
        {
            using var self = Process.GetCurrentProcess();
            var now = DateTime.UtcNow;
            lock (Lock)
            {
                var since = _lastAt == default ? self.StartTime.ToUniversalTime() : _lastAt;
                // With 4 cores and 1000 ms since the last call the capacity is 4000 ms, so 1000 ms
                // of CPU used gives 25.0.
                var used = self.TotalProcessorTime - _lastCpu;
                var wall = (now - since).TotalMilliseconds * Environment.ProcessorCount;
                // Two calls at the same clock reading give zero wall time, so CPU stays null for
                // that sample.
                if (wall > 0) cpu = Math.Round(Math.Clamp(100 * used.TotalMilliseconds / wall, 0, 100), 1);
                _lastCpu = self.TotalProcessorTime;
                _lastAt = now;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        return new HardwareSample(cpu, AvailableRamMb(), Environment.ProcessorCount);
    }

    private static double? AvailableRamMb()
    {
        if (OperatingSystem.IsWindows())
        {
            // The API requires Length to be set to the structure's size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            // AvailPhys is in bytes, so dividing twice by 1024 gives MB.
            return GlobalMemoryStatusEx(ref status) ? status.AvailPhys / 1024.0 / 1024.0 : null;
        }
        // Linux: "MemAvailable:  123456 kB".
        try
        {
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:"));
            // The second field is the kB count: 123456 kB / 1024 ≈ 120.6 MB. A missing file, as on
            // systems without /proc, is an IOException and gives null.
            return line is null ? null : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024.0;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Field order and sizes must match the native structure, and Sequential layout keeps that
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
