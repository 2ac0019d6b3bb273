/*
 * Immutable records that carry the requests and responses exchanged with a room hub: polls, punch
 * requests, session calls, relay access and heartbeats.
 */
using System;
using System.Collections.Generic;

namespace BelneNia.Core.Api;

public sealed record HubPollResponse(bool Active, string? Message, IReadOnlyList<HubPunch>? Punches, IReadOnlyList<Guid>? Allowed, bool NeedsUplink);

public sealed record RoomPunchRequest(Guid SessionId, IReadOnlyList<string>? Endpoints);

public sealed record RoomSessionRequest(Guid SessionId);

public sealed record RoomRelayAccess(string Ticket, string SessionKey, string RelayHost, int RelayPort, string? RelayName, int RateKBps);

/// <summary>
/// RttMs is nullable while LossPercent is not, so a peer can be reported without a round-trip time.
/// </summary>
public sealed record RoomPeerReport(string Ip, double? RttMs, double LossPercent);

/// <summary>
/// Peers defaults to null and the counters to zero, so a heartbeat may carry only the session id.
/// </summary>
public sealed record RoomHeartbeatRequest(
    Guid SessionId, IReadOnlyList<RoomPeerReport>? Peers = null, long BytesUp = 0, long BytesDown = 0, long Blocked = 0);

public sealed record RoomHeartbeatResponse(
    bool Active, string? Message, IReadOnlyList<string>? Peers, string? AllowedPorts, bool OpenMode);
