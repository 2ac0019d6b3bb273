/*
 * Traceroute-style prober that resolves a host to one IPv4 address and pings it with rising TTL
 * values, several probes per TTL. ProbeTtlAsync classifies a single ping, and TraceAsync turns
 * each TTL's results into an MtrHop with the last responder address, mean round-trip time and loss
 * percentage, stopping once the target answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelneNia.Core.Net;

public static class MtrProber
{
    public static async Task<IReadOnlyList<MtrHop>> TraceAsync(string host, int maxHops = 20,
        int probes = 3, int timeoutMs = 1200, CancellationToken ct = default)
    {
        IPAddress target;
        // Literal addresses skip DNS; otherwise the first IPv4 result is taken, and hosts with
        // only IPv6 addresses throw.
        if (!IPAddress.TryParse(host, out target!))
        {
            var addrs = await Dns.GetHostAddressesAsync(host, ct);
            target = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new InvalidOperationException("Host sem IPv4.");
        }
        var hops = new List<MtrHop>();
        for (var ttl = 1; ttl <= maxHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();
            var samples = new List<double>();
            string? addr = null;
            var lost = 0;
            for (var i = 0; i < probes; i++)
            {
                var (rtt, hopAddr, reached) = await ProbeTtlAsync(target, ttl, timeoutMs);
                // A later probe's address replaces an earlier one, so the hop reports the last
                // responder seen.
                if (hopAddr != null) addr = hopAddr;
                // A probe counts as lost only when it yields no time; with 3 probes and 1 lost,
                // loss is 100.0*1/3, about 33.3%.
                if (rtt is { } r) samples.Add(r); else lost++;
                // The trace returns at once only when the final probe of this TTL reached the
                // target.
                if (reached && i == probes - 1)
                {
                    hops.Add(new MtrHop(ttl, addr, samples.Count == 0 ? null : Math.Round(samples.Average(), 1),
                        100.0 * lost / probes, probes));
                    return hops;
                }
            }
            hops.Add(new MtrHop(ttl, addr, samples.Count == 0 ? null : Math.Round(samples.Average(), 1),
                100.0 * lost / probes, probes));
            // Stops when the hop's responder is the target itself, even if no probe reported
            // Success.
            if (addr != null && IPAddress.TryParse(addr, out var parsed) && Equals(parsed, target)) break;
        }
        return hops;
    }

    private static async Task<(double? Rtt, string? Address, bool Reached)> ProbeTtlAsync(
        IPAddress target, int ttl, int timeoutMs)
    {
        try
        {
            using var ping = new Ping();
            var opts = new PingOptions(ttl, dontFragment: true);
            // RTT is wall time around the awaited send, not the reply's own round-trip field.
            var sw = Stopwatch.StartNew();
            var reply = await ping.SendPingAsync(target, timeoutMs, new byte[32], opts);
            sw.Stop();
            var addr = reply.Address?.ToString();
            switch (reply.Status)
            {
                case IPStatus.Success:
                    return (sw.Elapsed.TotalMilliseconds, addr ?? target.ToString(), true);
                // Intermediate routers answer with TTL expiry, and their elapsed time still counts
                // as a sample.
                case IPStatus.TtlExpired or IPStatus.TimeExceeded:
                    return (sw.Elapsed.TotalMilliseconds, addr, false);
                default:
                    return (null, addr, false);
            }
        }
        catch
        {
            // Any exception becomes a lost probe with no address.
            return (null, null, false);
        }
    }
}
