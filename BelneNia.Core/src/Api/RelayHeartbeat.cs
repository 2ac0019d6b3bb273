using System;
using System.Collections.Generic;

namespace BelneNia.Core.Api;

/// <summary>Periodický heartbeat z relé.</summary>
/// <param name="Version">Verze běžícího relé.</param>
/// <param name="StartedAt">Kdy bylo relé spuštěno.</param>
/// <param name="Sessions">Aktuální aktivní sessions.</param>
/// <param name="Probes">Volitelný batch výsledků probu (viz <see cref="ProbeResultDto"/>).
/// Null = neposílá.</param>
public sealed record RelayHeartbeat(
    string Version,
    DateTimeOffset StartedAt,
    IReadOnlyList<RelaySessionReport> Sessions,
    IReadOnlyList<ProbeResultDto>? Probes = null,
    string? UpdateStatus = null,
    bool CanSelfUpdate = false);
