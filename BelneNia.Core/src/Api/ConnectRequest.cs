/*
 * Immutable records that carry request data for connecting to a game region, tying app IDs to a
 * session, and describing relay paths.
 */
using System;
using System.Collections.Generic;

namespace BelneNia.Core.Api;
/// <summary>
/// Only GameId and RegionId are required; every other member defaults to null or false when
/// omitted.
/// </summary>
public sealed record ConnectRequest(int GameId, int RegionId, int? GameServerId = null,
    bool Multipath = false,
    IReadOnlyList<RegionPing>? Pings = null, IReadOnlyList<string>? ExtraIpRanges = null,
    IReadOnlyList<int>? AppIds = null);
public sealed record SessionAppsRequest(Guid SessionId, IReadOnlyList<int> AppIds);
public sealed record SessionLinkRequest(Guid SessionId, int RegionId, IReadOnlyList<int> AppIds);
public sealed record RegionPing(int RegionId, double Ms);
/// <summary>
/// ForwardTicket is nullable, so a path may have no ticket.
/// </summary>
public sealed record RelayPathDto(string Name, string Host, int Port, string? ForwardTicket);
