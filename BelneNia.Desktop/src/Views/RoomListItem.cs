/*
 * Presents one room summary as a list row, computing the detail line, badge and brushes from a DTO
 * that never changes. Pending membership outranks ownership for the badge and its colors. Host
 * rooms show host availability instead of an online count.
 */
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>Linha de sala na lista (desktop). Aguardando aprovação = pill amarela "PENDENTE";
/// dono = pill "DONO".</summary>
public sealed class RoomListItem : Observable
{
    public RoomListItem(RoomSummaryDto dto) => Dto = dto;

    public RoomSummaryDto Dto { get; }
    public int Id => Dto.Id;
    public string Name => Dto.Name;

    public bool IsHostRoom => Dto.Mode == "host";

    /// <summary>
    /// E.g. a non-host room with code ABC, 3 of 8 members and 2 online gives "ABC · 3/8 · 2
    /// online".
    /// </summary>
    public string Detail => Dto.MyState == "pending"
        ? $"{Dto.Code} · esperando o dono aprovar"
        : IsHostRoom
            ? $"{Dto.Code} · pelo host · {Dto.Members}/{Dto.MaxMembers} · {(Dto.HostOnline ? "aberta" : "host offline")}"
            : $"{Dto.Code} · {Dto.Members}/{Dto.MaxMembers} · {Dto.Online} online";

    public string Badge => Dto.MyState == "pending" ? "PENDENTE"
        : Dto.IsOwner ? "DONO"
        : "";

    public bool HasBadge => Badge.Length > 0;

    public IBrush BadgeBackground =>
        Palette.Brush(Dto.MyState == "pending" ? "WarnSoft" : "AccentSoft");

    public IBrush BadgeForeground =>
        Palette.Brush(Dto.MyState == "pending" ? "Warn" : "Accent");

    /// <summary>
    /// Host rooms light up when the host is online; other rooms when at least one member is online.
    /// </summary>
    public IBrush IconBrush => Palette.Brush((IsHostRoom ? Dto.HostOnline : Dto.Online > 0) ? "Accent" : "Muted");
}
