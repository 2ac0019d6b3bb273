/*
 * Immutable records carry room data: a status snapshot for the window, a connect command, host
 * virtual-network tunnel options, tunnel counters and per-peer measurements. Optional fields are
 * nullable or default to zero.
 */
using System;
using System.Collections.Generic;

namespace BelneNia.Core.Rooms;

/// <summary>Снимок статуса для окна.</summary>
public sealed record RoomStatus(
    RoomState State,
    string? Message = null,
    bool IsError = false,
    int? RoomId = null,
    string? RoomName = null,
    string? VirtualIp = null,
    string? RelayName = null,
    DateTimeOffset? ConnectedAt = null,
    IReadOnlyList<RoomPeerStat>? Peers = null,
    long BytesUp = 0,
    long BytesDown = 0,
    long Blocked = 0,
    double? RelayRttMs = null,
    string? Link = null,
    int HubDirect = 0,
    bool HubUplink = false)
{
    /// <summary>
    /// A shared idle status with all optional fields at their defaults. Records are immutable, so a
    /// changed status must be a new instance, for example made with a with-expression.
    /// </summary>
    public static readonly RoomStatus Idle = new(RoomState.Idle);
}

public sealed record RoomConnectCommand(
    string AccessToken,
    int RoomId,
    int? RegionId = null,
    string? DeviceId = null,
    string? AppVersion = null);

/// <summary>Параметры виртуальной сети хоста.</summary>
public sealed record RoomTunnelOptions(
    string RoomName,
    uint Ip,
    byte Prefix,
    PortSet? Allowed,
    bool OpenMode,
    IReadOnlyList<uint>? Peers);

/// <summary>
/// Field names and types match RoomStatus's BytesUp, BytesDown, Blocked, Peers and RelayRttMs.
/// </summary>
public sealed record RoomTunnelStats(
    long BytesUp,
    long BytesDown,
    long Blocked,
    IReadOnlyList<RoomPeerStat>? Peers,
    double? RelayRttMs);

/// <summary>Medição de um membro da sala, vista por este cliente.</summary>
public sealed record RoomPeerStat(string Ip, double? RttMs, double LossPercent, double? JitterMs, bool Reachable);
