namespace BelneNia.Core.Api;

// ---------- 房间 / 大厅 ----------

/// <summary>房间数量与人数上限。</summary>
public sealed record class RoomLimitsDto(int MaxRooms, int MaxMembers, int OwnedRooms, int MaxHostRooms = 0, int HostMembers = 0, int OwnedHostRooms = 0);

/// <summary>房间列表里的一条摘要。</summary>
public sealed record class RoomSummaryDto(
    int Id, string Code, string Name,
    bool IsOwner, string OwnerName,
    int Members, int Online,
    int MaxMembers, string MyState,
    string? GameName = null,
    string Mode = "belnenia",
    bool HostOnline = false);

/// <summary>房间列表的响应包络。</summary>
public sealed record class RoomListResponse(IReadOnlyList<RoomSummaryDto> Rooms, RoomLimitsDto Limits);

/// <summary>房间里的一名成员。</summary>
public sealed record class RoomMemberDto(
    Guid UserId, string Name, string Ip, string State,
    bool IsOwner, bool IsMe, bool Online, bool OverLimit = false);
