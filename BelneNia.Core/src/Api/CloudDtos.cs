using System;
using System.Collections.Generic;

namespace BelneNia.Core.Api;

// ── Rooms ────────────────────────────────────────────────────────────────
public sealed record UpdateRoomRequest(string? Name = null, string? Password = null, bool ClearPassword = false, bool? Locked = null, bool? RequireApproval = null, bool? OpenMode = null, string? AllowedPorts = null, int? GameId = null, bool ClearGame = false);

// ── Connect (device → relay assignment; authenticated with its device key) ─
public sealed record RoomConnectRequest(int? RegionId = null);

/// <summary>Everything a device needs to join a room as a member, in one response.</summary>
public sealed record RoomConnectResponse(
    Guid SessionId, string Ticket, string SessionKey,
    string RelayHost, int RelayPort, string RelayName,
    string RoomName, string Ip, int Prefix,
    string? AllowedPorts, bool OpenMode,
    IReadOnlyList<string> Peers,
    // How the host reached these clients: "relay" (normal) or "hub" (on-demand
    // P2P). Under "hub", member traffic goes through the relay's UDP hub
    // (path=hub) and punches to its external Endpoints; and, when
    // hub_force_p2p is on, HubSecret signs member→member handoffs, which ride
    // the same path in place of the removed P2P fallback.
    string Link = "relay", string? HubSecret = null,
    // Optional: the room's open host endpoints, attempted RIGHT AFTER the
    // connect call returns so the peer's hard link warms while this side is
    // still negotiating (simultaneous punch). Older consumers ignore it.
    IReadOnlyList<string>? HostEndpoints = null);
/// <summary>
/// A poll that omits Members reads as zero. Endpoints is declared non-null, but the nullable
/// annotation is not enforced at runtime, so a payload without it can still arrive as null.
/// </summary>
public sealed record HubPollRequest(
    Guid SessionId, IReadOnlyList<string> Endpoints, int Members = 0,
    // Dial this client's advertised UDP endpoints (unknown inverse NAT:
    // Docker/CGNAT pair). Relayed on to the client. Optional so older
    // clients keep deserializing as false.
    bool Uplink = false);
/// <summary>
/// Pairs a session with the external endpoints to punch toward. Record equality compares Endpoints
/// by reference, so two punches listing the same addresses in different list instances are not
/// equal.
/// </summary>
public sealed record HubPunch(Guid SessionId, IReadOnlyList<string> Endpoints);
