namespace BelneNia.Core.Api;

/// <summary>Modo de uma sala.</summary>
public static class RoomMode
{
    public const string BelneNia = "belnenia";

    public const string Host = "host";
}

/// <summary>Estado de um membro da sala.</summary>
public static class RoomMemberState
{
    public const string Active = "active";
    public const string Pending = "pending";
    public const string Banned = "banned";
}

/// <summary>Máscara de bits em RoomTicket.Flags (byte).</summary>
public static class RoomTicketFlags
{
    /// <summary>
    /// Bit 0 of RoomTicket.Flags, value 1. Test it with (Flags &amp; Gateway) != 0; each new flag
    /// needs its own bit, so one byte holds at most eight.
    /// </summary>
    public const byte Gateway = 1 << 0;
}

/// <summary>Pedido do cliente para sair de uma sala.</summary>
public sealed record RoomDisconnectRequest(Guid SessionId);

/// <summary>Modo de um link da sala.</summary>
public static class RoomLinkKind
{
    public const string Relay = "relay";
    public const string Hub = "hub";
    public const string Direct = "direct";
    public const string Fallback = "fallback";
}
