using System.Collections.Generic;

namespace BelneNia.Core.Api;

/// <summary>服务端返回给客户端的房间视图（包含成员和当前用户的 IP）。
/// MyState 当前用户的成员状态（approved/pending/...）；MyIp 当前用户的虚拟 IP（pending 时为空）。</summary>
public sealed record RoomDto(
    int Id,
    string Code,
    string Name,
    bool IsOwner,
    string OwnerName,
    bool HasPassword,
    bool Locked,
    bool RequireApproval,
    bool OpenMode,
    string AllowedPorts,
    int? GameId,
    string? GameName,
    string Subnet,
    string MyIp,
    string MyState,
    int MaxMembers,   // 服务器返回的成员上限；房间列表用它显示“人数/上限”
    IReadOnlyList<RoomMemberDto> Members,
    // 房主设置的房间公告 + 撮合模式（"belnenia" 自定义端口 / "official" 官方联机）。
    string? Notice = null,
    string Mode = "belnenia",
    // 房主是否在线。前端用此标志驱动「房主在准备开房… / 等房主启动游戏…」。
    // 服务器未返回时缺省 false。
    bool HostOnline = false);

/// <summary>
/// Only Name is required; the rest default to null. Mode defaults to "belnenia", the same default
/// RoomDto uses.
/// </summary>
public sealed record CreateRoomRequest(
    string Name,
    string? Password = null,
    string? AllowedPorts = null,
    int? GameId = null,
    // 撮合模式（"belnenia" 自定义端口 / "official" 游戏官方联机）。
    string Mode = "belnenia");

/// <summary>
/// Rooms are joined by Code, not Id. Password may be left null.
/// </summary>
public sealed record JoinRoomRequest(
    string Code,
    string? Password = null);
