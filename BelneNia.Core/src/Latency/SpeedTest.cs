using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Latency;

/// <summary>Rates in Mbps, rounded to one decimal; LatencyMs is null when not measured.</summary>
public sealed record SpeedTestResult(double DownloadMbps, double UploadMbps, double? LatencyMs);

/// <summary>Teste de banda até um relay BelneNia, ou por HTTP quando não há relay.</summary>
public static class SpeedTest
{
    /// <summary>Tamanho de cada PING da rajada de subida (cabe num MTU comum).</summary>
    private const int FloodDatagram = 1200;
    /// <summary>Cabeçalhos IPv4 + UDP de cada datagrama, contados no que passou pelo fio.</summary>
    private const int UdpIpOverhead = 28;
    private const int PongSize = 9;

    /// <summary>
    /// Usa só o que o relay já responde: cada PING, de qualquer tamanho, volta como um PONG de 9
    /// bytes. A latência vem de pings soltos; depois uma rajada de PINGs de 1200 bytes por
    /// <paramref name="seconds"/>: a subida é o que o relay confirmou com PONG, e a descida é o
    /// fluxo de PONGs que chegou (o relay não manda nada maior, então ela não mede a capacidade
    /// do link de descida).
    /// </summary>
    public static async Task<SpeedTestResult> RunAgainstRelayAsync(string host, int port, int seconds = 8,
        CancellationToken ct = default)
    {
        var latency = await TargetProber.ProbeAsync(host, port, udp: true, count: 5, timeoutMs: 1000, ct: ct);
        if (latency.AvgMs is not { } rtt) throw new TimeoutException("O relay não respondeu ao ping.");

        var target = await RelayProber.ResolveAsync(host, port, ct);
        using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(target);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long pongs = 0;
        var receiver = Task.Run(async () =>
        {
            var buffer = new byte[64];
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var n = await socket.ReceiveAsync(buffer, SocketFlags.None, stop.Token);
                    if (n >= PongSize && buffer[0] == RelayProtocol.Pong) Interlocked.Increment(ref pongs);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { }
            }
        }, CancellationToken.None);

        var sw = Stopwatch.StartNew();
        // Off the caller's thread: the sends mostly complete at once, so the loop never yields.
        await Task.Run(async () =>
        {
            var ping = new byte[FloodDatagram];
            ping[0] = RelayProtocol.Ping;
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                ct.ThrowIfCancellationRequested();
                BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), Stopwatch.GetTimestamp());
                // A full send buffer or an ICMP error only costs this datagram.
                try { await socket.SendAsync(ping, SocketFlags.None, ct); }
                catch (SocketException) { }
            }
        }, ct);
        // PONGs still on the way back are counted for one round trip more.
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(200, 2 * rtt)), ct);
        var elapsed = sw.Elapsed.TotalSeconds;
        stop.Cancel();
        await receiver;

        var answered = Interlocked.Read(ref pongs);
        return new SpeedTestResult(Mbps(answered * (PongSize + UdpIpOverhead), elapsed),
            Mbps(answered * (FloodDatagram + UdpIpOverhead), elapsed), rtt);
    }

    /// <summary>Baixa o endereço inteiro e mede a descida; sem subida nem latência.</summary>
    public static async Task<SpeedTestResult> RunHttpFallbackAsync(string url, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var sw = Stopwatch.StartNew();
        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using var body = await res.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = await body.ReadAsync(buffer, ct)) > 0) total += n;
        return new SpeedTestResult(Mbps(total, sw.Elapsed.TotalSeconds), 0, null);
    }

    private static double Mbps(long bytes, double seconds) =>
        seconds <= 0 ? 0 : Math.Round(bytes * 8 / seconds / 1_000_000, 1);
}
