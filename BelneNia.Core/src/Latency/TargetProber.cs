using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Latency;

/// <summary>AvgMs is null when no attempt answered; LossPercent runs 0..100.</summary>
public sealed record TargetProbeResult(double? AvgMs, double LossPercent);

/// <summary>
/// Latência até um endereço: ping comum (sem porta), conexão TCP (com porta) ou, com
/// <c>udp</c>, o PING/PONG do protocolo dos relays BelneNia.
/// </summary>
public static class TargetProber
{
    public static async Task<TargetProbeResult> ProbeAsync(string host, int? port, bool udp, int count = 4,
        int timeoutMs = 2000, CancellationToken ct = default)
    {
        var samples = new List<double>();
        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Any failure (name not found, refused, timed out) is a lost attempt.
            double? ms;
            try
            {
                ms = port is not { } p ? await IcmpAsync(host, timeoutMs)
                    : udp ? await RelayPingAsync(host, p, timeoutMs, ct)
                    : await TcpAsync(host, p, timeoutMs, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { ms = null; }
            if (ms is { } v) samples.Add(v);
            if (i < count - 1) await Task.Delay(100, ct);
        }
        return new TargetProbeResult(samples.Count > 0 ? Math.Round(samples.Average(), 1) : null,
            count == 0 ? 0 : Math.Round(100.0 * (count - samples.Count) / count, 1));
    }

    private static async Task<double?> IcmpAsync(string host, int timeoutMs)
    {
        using var ping = new Ping();
        var reply = await ping.SendPingAsync(host, timeoutMs);
        return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
    }

    private static async Task<double?> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        var target = await RelayProber.ResolveAsync(host, port, ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        var sw = Stopwatch.StartNew();
        await socket.ConnectAsync(target, cts.Token);
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Um PING (tipo 32) com o timestamp do Stopwatch; o relay devolve o mesmo timestamp num PONG.</summary>
    private static async Task<double?> RelayPingAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        var target = await RelayProber.ResolveAsync(host, port, ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(target);
        var sent = Stopwatch.GetTimestamp();
        await socket.SendAsync(RelayProtocol.BuildPing(sent), SocketFlags.None, cts.Token);
        var buffer = new byte[64];
        while (true)
        {
            // A stray or late datagram is skipped; only our own PONG counts.
            var n = await socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token);
            if (n >= 9 && buffer[0] == RelayProtocol.Pong && RelayProtocol.ReadTimestamp(buffer) == sent)
                return Stopwatch.GetElapsedTime(sent).TotalMilliseconds;
        }
    }
}
