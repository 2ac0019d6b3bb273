using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Engine;

/// <summary>
/// Live engine numbers — packet/byte counters, route counts and the relay probe's
/// last RTT/alive flag.
/// </summary>
public sealed record EngineStats(
    bool Connected,
    bool GameRunning,
    int Routes,
    string VirtualIp,
    long PacketsUp,
    long PacketsDown,
    long BytesUp,
    long BytesDown,
    double? RelayRttMs,
    bool RelayAlive,
    /// <summary>Link quality snapshot.</summary>
    QualitySnapshot? Quality = null,
    /// <summary>Routes learned this session.</summary>
    int LearnedRoutes = 0,
    /// <summary>Per-path telemetry.</summary>
    IReadOnlyList<PathStat>? Paths = null,
    /// <summary>Multipath mode.</summary>
    string? PathMode = null,
    /// <summary>Per-app traffic counters; null when unavailable.</summary>
    IReadOnlyList<AppTraffic>? Apps = null);

/// <summary>One game's traffic counters.</summary>
public sealed record AppTraffic(
    int GameId,
    string Name,
    long BytesUp,
    long BytesDown,
    long PacketsUp,
    long PacketsDown,
    int Routes,
    bool Running,
    string? LastServer = null,
    string? LastProtocol = null,
    string? Relay = null,
    /// <summary>Per-app relay RTT (null when unknown).</summary>
    double? RelayRttMs = null,
    /// <summary>Region id; null when unknown.</summary>
    int? RegionId = null);
