using BelneNia.Core.Api;

namespace BelneNia.Core.Latency;

/// <summary>Ms is null when nothing answered; Estimated marks a figure not measured on the relay itself.</summary>
public sealed record RegionProbeResult(double? Ms, bool Estimated);

/// <summary>Ping até o relay de cada região (PING/PONG em UDP no ProbeHost:ProbePort).</summary>
public static class RegionProber
{
    public static async Task<RegionProbeResult> ProbeAsync(RegionDto region, CancellationToken ct = default)
    {
        if (region.ProbeHost is not { } host || region.ProbePort is not { } port) return new RegionProbeResult(null, false);
        var relay = await TargetProber.ProbeAsync(host, port, udp: true, count: 4, timeoutMs: 1000, ct: ct);
        if (relay.AvgMs is { } ms) return new RegionProbeResult(ms, false);
        // O relay não respondeu (servidor sob demanda desligado, UDP bloqueado): o ping comum até a
        // mesma máquina dá uma estimativa.
        var icmp = await TargetProber.ProbeAsync(host, null, udp: false, count: 2, timeoutMs: 1000, ct: ct);
        return new RegionProbeResult(icmp.AvgMs, icmp.AvgMs is not null);
    }

    /// <summary>Todas ao mesmo tempo; o resultado i é da região i.</summary>
    public static Task<RegionProbeResult[]> ProbeAllAsync(IEnumerable<RegionDto> regions, CancellationToken ct) =>
        Task.WhenAll(regions.Select(r => ProbeAsync(r, ct)));
}
