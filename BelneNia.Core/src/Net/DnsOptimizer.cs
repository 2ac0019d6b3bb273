using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BelneNia.Core.Net;

/// <summary>
/// AvgMs is null only when every probe to the server was lost. LossPercent runs 0..100, e.g. 1 lost
/// of 4 gives 25.
/// </summary>
public sealed record DnsProbeResult(DnsCandidate Dns, double? AvgMs, double LossPercent);

/// <summary>
/// Measures which upstream DNS server answers fastest and most reliably on this network, and
/// builds the PowerShell that sets it on all IPv4 interfaces or resets them again.
///
/// Each probe is a small A/IN query we build ourselves and send straight to the named server
/// over UDP, timing the wire round trip. No resolver cache, hosts file or search list is on
/// the path to skew the figure.
/// </summary>
public static class DnsOptimizer
{
    public static async Task<IReadOnlyList<DnsProbeResult>> ProbeAsync(
        IEnumerable<DnsCandidate>? candidates = null,
        string lookupHost = "www.cloudflare.com",
        int count = 4,
        CancellationToken ct = default)
    {
        // A null candidates list falls back to Defaults. The sequence is read once, so a lazy
        // source is not enumerated again.
        var list = (candidates ?? Defaults).ToList();
        var results = new List<DnsProbeResult>();
        foreach (var c in list)
        {
            // A probe that is cancelled mid-wait is swallowed as a lost sample, so cancellation
            // surfaces here or in the delay below.
            ct.ThrowIfCancellationRequested();
            var samples = new List<double>();
            var lost = 0;
            for (int i = 0; i < count; i++)
            {
                var ms = await ResolveViaAsync(c.Primary, lookupHost, 2000, ct);
                if (ms.HasValue) samples.Add(ms.GetValueOrDefault()); else lost++;
                // The 80 ms gap spaces the samples out, and it is skipped after the last one so no
                // trailing wait is added.
                if (i < count - 1) await Task.Delay(80, ct);
            }
            // With count 0 no sample is taken, so AvgMs is null and LossPercent is 0.0/0 = NaN.
            results.Add(new DnsProbeResult(
                c,
                samples.Count > 0 ? Math.Round(samples.Average(), 1) : null,
                100.0 * lost / count));
        }

        // Servers that never answered sort last through double.MaxValue. OrderBy is stable, so
        // equal averages keep the candidate order.
        return results.OrderBy(r => r.AvgMs ?? double.MaxValue).ToList();
    }

    public static IReadOnlyList<DnsCandidate> Defaults { get; } =
    [
        new DnsCandidate("Cloudflare", "1.1.1.1", "1.0.0.1"),
        new DnsCandidate("Google",     "8.8.8.8", "8.8.4.4"),
        new DnsCandidate("Quad9",      "9.9.9.9", "149.112.112.112"),
        new DnsCandidate("OpenDNS",    "208.67.222.222", "208.67.220.220"),
        new DnsCandidate("AdGuard",    "94.140.14.14", "94.140.15.15"),
    ];

    // ---------- One timed exchange ---------------------------------------------------

    /// <summary>
    /// Round-trip latency of a single query sent straight to one server; null if no
    /// matching answer arrives within timeout.
    ///
    /// The reply must echo the query ID: without that a stray datagram arriving on the
    /// ephemeral port would be timed as the server's answer.
    ///
    /// "Answered" means "the server spoke the DNS protocol to us", nothing stronger.
    /// SERVFAIL and REFUSED both count: this measures whether and how fast the server
    /// answers, not whether the name resolves.
    /// </summary>
    private static async Task<double?> ResolveViaAsync(string dnsServer, string host, int timeoutMs, CancellationToken ct)
    {
        try
        {
            // Random.Next's upper bound is exclusive, so the ID falls in 1..0xFFFE and is never 0.
            var id = (ushort)Random.Shared.Next(1, 0xFFFF);
            var query = BuildQuery(id, host);

            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = timeoutMs;
            var dest = new IPEndPoint(IPAddress.Parse(dnsServer), 53);
            // Timing starts before the send, so the figure includes the local send as well as the
            // wire round trip.
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(query, query.Length, dest);

            // The linked token is what bounds this asynchronous wait. A timeout or the caller's
            // cancellation throws, and the catch below turns either into null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            var got = await udp.ReceiveAsync(cts.Token);
            sw.Stop();

            // Only the first two bytes (the ID) are compared. Anything shorter than 4 bytes cannot
            // be a DNS header and is rejected.
            if (got.Buffer.Length < 4 || got.Buffer[0] != query[0] || got.Buffer[1] != query[1])
                return null;
            return sw.Elapsed.TotalMilliseconds;
        }
        catch { return null; }
    }

    /// <summary>RFC 1035 standard query: RD set, one question, QTYPE A / QCLASS IN.</summary>
    private static byte[] BuildQuery(ushort id, string host)
    {
        using var ms = new MemoryStream();
        void W(ushort v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }

        W(id);
        W(0x0100);     // flags: QR=0 opcode=QUERY, RD
        W(1);          // QDCOUNT
        W(0);          // ANCOUNT
        W(0);          // NSCOUNT
        W(0);          // ARCOUNT

        // RemoveEmptyEntries drops the empty label a trailing dot would give, so "host." and
        // "host" encode the same. The zero byte below is the root terminator.
        foreach (var label in host.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        ms.WriteByte(0);
        W(1);          // QTYPE A
        W(1);          // QCLASS IN

        return ms.ToArray();
    }

    // ---------- Apply / undo ----------------------------------------------------------

    /// <summary>
    /// PowerShell that points every IPv4 interface at the chosen servers, skipping
    /// loopback, tunnel and virtual-switch aliases.
    /// </summary>
    public static string BuildApplyScript(string primary, string? secondary = null)
    {
        // Quote doubles embedded single quotes so each address stays one PowerShell single-quoted
        // literal.
        var set = string.IsNullOrWhiteSpace(secondary) ? Quote(primary) : $"{Quote(primary)},{Quote(secondary)}";
        return
            "Get-DnsClientServerAddress -AddressFamily IPv4 |\n" +
            "  Where-Object { $_.InterfaceAlias -notmatch 'Loopback|Wintun|BelneNia|vEthernet' } |\n" +
            "  ForEach-Object { Set-DnsClientServerAddress -InterfaceIndex $_.InterfaceIndex -ServerAddresses (" + set + ") }";
    }

    private static string Quote(string? value) => "'" + value?.Replace("'", "''") + "'";

    public static string BuildFlushScript() =>
        "Clear-DnsClientCache; ipconfig /flushdns | Out-Null";

    public static string BuildUndoScript() =>
        "Get-DnsClientServerAddress -AddressFamily IPv4 |\n" +
        "  Where-Object { $_.InterfaceAlias -notmatch 'Loopback|Wintun|BelneNia|vEthernet' } |\n" +
        "  ForEach-Object { Set-DnsClientServerAddress -InterfaceIndex $_.InterfaceIndex -ResetServerAddresses }";
}
