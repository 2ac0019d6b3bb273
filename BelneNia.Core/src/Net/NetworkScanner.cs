using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelneNia.Core.Config;
using BelneNia.Core.Latency;

namespace BelneNia.Core.Net;

/// <summary>
/// Network Analyzer: mede a conexão deste PC (internet até o servidor BelneNia, perda, jitter,
/// gateway, Wi-Fi × cabo, DNS e MTU), dá uma nota de 0 a 100 e uma letra de A+ a F, e guarda o
/// histórico dos testes.
/// </summary>
public static class NetworkScanner
{
    private const int HistoryMax = 50;

    public static async Task<ScanReport> RunAsync(CancellationToken ct = default)
    {
        var metrics = new List<(ScanMetric Metric, int Weight)>();
        var nic = DefaultInterface();
        var medium = nic is null ? "Sem rede"
            : nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Cabo";

        // Internet: TCP até o servidor BelneNia, um intervalo por vez para ter o jitter.
        var (host, port) = ServerEndpoint();
        var samples = new List<double>();
        const int Attempts = 10;
        for (var i = 0; i < Attempts && host is not null; i++)
        {
            var r = await TargetProber.ProbeAsync(host, port, udp: false, count: 1, timeoutMs: 1500, ct: ct);
            if (r.AvgMs is { } ms) samples.Add(ms);
            await Task.Delay(100, ct);
        }
        var loss = 100.0 * (Attempts - samples.Count) / Attempts;
        double? avg = samples.Count > 0 ? samples.Average() : null;
        metrics.Add((new ScanMetric("Internet (servidor BelneNia)",
            avg is { } a ? $"{a:0} ms · {loss:0.#}% perda" : "sem resposta", avg is { } p ? PingScore(p) : 0, host), 3));
        metrics.Add((new ScanMetric("Perda de pacotes", $"{loss:0.#}%", LossScore(loss)), 2));
        if (samples.Count >= 2)
        {
            var jitter = samples.Zip(samples.Skip(1), (x, y) => Math.Abs(y - x)).Average();
            metrics.Add((new ScanMetric("Jitter", $"{jitter:0.#} ms", JitterScore(jitter)), 2));
        }

        if (nic is not null)
        {
            metrics.Add((new ScanMetric("Conexão", medium, medium == "Cabo" ? 100 : 70, nic.Name), 1));
            var props = nic.GetIPProperties();
            if (props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(IsUsableIpv4) is { } gateway)
            {
                var g = await TargetProber.ProbeAsync(gateway.ToString(), null, udp: false, count: 5, timeoutMs: 1000, ct: ct);
                metrics.Add((new ScanMetric("Gateway (roteador)",
                    g.AvgMs is { } gm ? $"{gm:0.#} ms · {g.LossPercent:0.#}% perda" : "sem resposta",
                    g.AvgMs is { } gs ? (gs < 3 ? 100 : gs < 10 ? 80 : gs < 30 ? 55 : 30) : 30, gateway.ToString()), 1));
            }
            if (props.DnsAddresses.FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork) is { } dns)
            {
                var d = (await DnsOptimizer.ProbeAsync([new DnsCandidate("DNS atual", dns.ToString())], count: 3, ct: ct))[0];
                metrics.Add((new ScanMetric("DNS", d.AvgMs is { } dm ? $"{dm:0} ms" : "falhou",
                    d.AvgMs is { } ds ? (ds < 20 ? 100 : ds < 50 ? 80 : ds < 100 ? 55 : 30) : 0, dns.ToString()), 1));
            }
        }

        if (host is not null && await PathMtuAsync(host) is { } mtu)
            metrics.Add((new ScanMetric("MTU", mtu.ToString(), mtu >= 1500 ? 100 : mtu >= 1450 ? 85 : mtu >= 1400 ? 70 : 50), 1));

        var score = Math.Round(metrics.Sum(m => m.Metric.Score * m.Weight) / metrics.Sum(m => m.Weight));
        return new ScanReport(DateTimeOffset.Now, ToGrade(score), score, medium, metrics.Select(m => m.Metric).ToList());
    }

    /// <summary>Same cut-offs for a scan and for the live quality panel: 95 A+, 90 A, 85 A-, 80 B+ … 45 D, below F.</summary>
    public static string ToGrade(double score) => score switch
    {
        >= 95 => "A+",
        >= 90 => "A",
        >= 85 => "A-",
        >= 80 => "B+",
        >= 75 => "B",
        >= 70 => "B-",
        >= 65 => "C+",
        >= 60 => "C",
        >= 55 => "C-",
        >= 45 => "D",
        _ => "F",
    };

    public static string HistoryPath(string dataDir) => Path.Combine(dataDir, "scans.json");

    /// <summary>Newest first; a missing or unreadable file is an empty history.</summary>
    public static IReadOnlyList<ScanReport> LoadHistory(string path)
    {
        try { return ConfigLoader.Load<List<ScanReport>>(path); }
        catch { return []; }
    }

    public static void AppendHistory(string path, ScanReport report) =>
        ConfigLoader.Save(path, LoadHistory(path).Prepend(report).Take(HistoryMax).ToList());

    // The same tables as the live quality panel.
    private static double PingScore(double ms) => ms switch { < 30 => 100, < 50 => 90, < 80 => 75, < 120 => 55, _ => 35 };
    private static double LossScore(double loss) => loss switch { <= 0.5 => 100, <= 1 => 85, <= 3 => 60, _ => 30 };
    private static double JitterScore(double ms) => ms switch { <= 5 => 100, <= 15 => 80, <= 30 => 55, _ => 30 };

    /// <summary>Host and port of the BelneNia server the app talks to, or nulls when none is configured.</summary>
    private static (string? Host, int Port) ServerEndpoint()
    {
        try
        {
            var uri = new Uri(ClientConfig.ResolveServerUrl());
            return (uri.Host, uri.Port);
        }
        catch (Exception e) when (e is InvalidOperationException or UriFormatException or IOException) { return (null, 0); }
    }

    /// <summary>The up interface that holds the default gateway, else the first up non-loopback one.</summary>
    private static NetworkInterface? DefaultInterface()
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToList();
        return up.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses.Any(g => IsUsableIpv4(g.Address))) ?? up.FirstOrDefault();
    }

    private static bool IsUsableIpv4(IPAddress a) =>
        a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any);

    /// <summary>Largest common packet size that crosses unfragmented (ping with DF), or null if none.</summary>
    private static async Task<int?> PathMtuAsync(string host)
    {
        foreach (var mtu in new[] { 1500, 1492, 1480, 1460, 1400, 1300 })
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(host, 1000, new byte[mtu - 28], new PingOptions(64, dontFragment: true));
                if (reply.Status == IPStatus.Success) return mtu;
            }
            catch (PingException) { return null; }
        }
        return null;
    }
}
