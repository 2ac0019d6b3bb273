/*
 * Immutable record for one region; GameRtts defaults to null when the argument is omitted.
 */
using System.Collections.Generic;

namespace BelneNia.Core.Api;

public sealed record RegionDto(
    int Id,
    string Name,
    string Code,
    string Status,
    bool OnDemand,
    string? ProbeHost,
    int? ProbePort,
    IReadOnlyList<RegionGameRtt>? GameRtts = null);
