/*
 * Turns one room member's DTO, plus optional ping stats, into the texts, brushes and action flags
 * of a member row. Update swaps the DTO and owner-view flag, and SetStat swaps the stat and LAN
 * flag. Both then call RaiseAll, so the bound properties recompute.
 */
using System;
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Core.Rooms;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>Linha de um membro na sala (desktop):
/// avatar+nome | LAN/Fora da LAN/Limite/Pendente | ping | Copiar IP | ⋯</summary>
public sealed class MemberRow : Observable
{
    // 7 cores de avatar escolhidas por hash do id
    static readonly string[] AvatarColors =
        ["#3DDC97", "#5AA9FF", "#F5A623", "#B57BFF", "#FF7A90", "#2CC7C9", "#E0C341"];

    RoomMemberDto _dto;
    bool _ownerView;
    /// <summary>
    /// Null until SetStat supplies one; ping, loss and reachability fall back to "—", empty or
    /// false.
    /// </summary>
    RoomPeerStat? _stat;
    /// <summary>
    /// Your own LAN switch; decides your own online state and the "medindo…" ping text.
    /// </summary>
    bool _lanOn;

    public MemberRow(RoomMemberDto dto, bool ownerView)
    {
        _dto = dto;
        _ownerView = ownerView;
    }

    public Guid UserId => _dto.UserId;
    public RoomMemberDto Dto => _dto;
    public string Name => _dto.Name;
    /// <summary>
    /// An empty name gives "?"; otherwise the upper-cased first char, e.g. "ana" → "A".
    /// </summary>
    public string Initial => _dto.Name.Length > 0 ? _dto.Name[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// The user id's hash modulo 7 indexes the palette, so the same Guid value lands on the same
    /// color.
    /// </summary>
    public IBrush AvatarBrush =>
        HexBrush.From(AvatarColors[Math.Abs(_dto.UserId.GetHashCode()) % AvatarColors.Length]);

    public bool IsOwner => _dto.IsOwner;
    public bool ShowOwnerTag => _dto.IsOwner && !_dto.IsMe;
    public bool IsMe => _dto.IsMe;
    public string IpText => _dto.Ip ?? "—";

    bool Pending => _dto.State == "pending";
    bool Banned => _dto.State == "banned";

    // você conta como "na LAN" quando a sua LAN está ligada; os outros, se online ou alcançáveis.
    bool Online => _dto.IsMe ? _lanOn : (_dto.Online || Reachable);

    bool Reachable => _stat?.Reachable == true;

    /// <summary>
    /// The first matching case wins, e.g. a pending member who is also over the limit shows
    /// "Esperando aprovação".
    /// </summary>
    public string StatusText =>
        Pending ? "Esperando aprovação"
        : Banned ? "Banido"
        : _dto.OverLimit ? "Acima do limite"
        : !Online ? "Fora da LAN"
        : _dto.IsMe ? "Você está na LAN"
        : "Na LAN";

    /// <summary>
    /// Pending and over-limit share the warning color; then banned is danger, online is accent,
    /// else faint.
    /// </summary>
    public IBrush StatusBrush =>
        Palette.Brush(Pending || _dto.OverLimit ? "Warn" : Banned ? "Danger" : Online ? "Accent" : "Faint");

    public IBrush StatusTextBrush => Palette.Brush(Online && !Pending && !Banned ? "Text" : "Muted");

    /// <summary>
    /// The rtt prints without decimals, e.g. 42.7 → "43 ms".
    /// </summary>
    public string PingText =>
        _dto.IsMe || Pending || Banned ? "—"
        : _stat?.RttMs is { } rtt ? $"{rtt:0} ms"
        : _lanOn && Online ? "medindo…"
        : "—";

    // <60 verde · <120 amarelo · resto vermelho
    public IBrush PingBrush => _stat?.RttMs is { } rtt
        ? (rtt < 60 ? Palette.Brush("Accent") : rtt < 120 ? Palette.Brush("Warn") : Palette.Brush("Danger"))
        : Palette.Brush("Muted");

    public bool HasLoss => _stat is { LossPercent: > 0 } && !_dto.IsMe;
    /// <summary>
    /// E.g. loss 2.5 and jitter 3.2 → "2.5% perda · ±3 ms"; the jitter part is dropped when null.
    /// </summary>
    public string LossText => _stat is null ? ""
        : $"{_stat.LossPercent:0.#}% perda" + (_stat.JitterMs is { } j ? $" · ±{j:0} ms" : "");

    public bool CanCopy => _dto.Ip != null && !_dto.IsMe && !Pending && !Banned;
    public bool CanApprove => _ownerView && Pending;
    public bool CanUnban => _ownerView && Banned;

    // ações do menu "⋯" só pro dono, nunca em quem é dono nem em você
    public bool CanManage => _ownerView && !_dto.IsOwner && !_dto.IsMe && !Pending && !Banned;

    public void Update(RoomMemberDto dto, bool ownerView)
    {
        _dto = dto;
        _ownerView = ownerView;
        RaiseAll();
    }

    public void SetStat(RoomPeerStat? stat, bool lanOn)
    {
        // Returns early when Equals sees the same stat and the LAN flag is unchanged, skipping a
        // full round of notifications.
        if (Equals(stat, _stat) && lanOn == _lanOn) return;
        _stat = stat;
        _lanOn = lanOn;
        RaiseAll();
    }

    void RaiseAll()
    {
        // Only the names listed here are re-raised; a bound property left out keeps its old value
        // in the view.
        foreach (var p in new[]
        {
            nameof(Name), nameof(Initial), nameof(IsOwner), nameof(ShowOwnerTag), nameof(IsMe),
            nameof(IpText), nameof(StatusText), nameof(StatusBrush), nameof(StatusTextBrush),
            nameof(PingText), nameof(PingBrush), nameof(HasLoss), nameof(LossText),
            nameof(CanCopy), nameof(CanApprove), nameof(CanUnban), nameof(CanManage)
        })
        {
            Raise(p);
        }
    }
}
