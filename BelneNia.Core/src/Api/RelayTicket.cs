using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BelneNia.Core.Api;

/// <summary>
/// O que o ticket do relay autoriza: a sessão de servidor, o usuário e, numa sala, o IP, o prefixo,
/// as flags (<see cref="RoomTicketFlags"/>) e o limite de banda.
/// </summary>
public readonly record struct RelayTicketInfo(
    Guid SessionId, Guid UserId, DateTimeOffset ExpiresAt,
    Guid RoomId = default, uint RoomIp = 0, byte RoomPrefix = 0, byte Flags = 0, int RoomRateKBps = 0)
{
    public bool IsRoom => RoomId != Guid.Empty;
    public bool IsGateway => (Flags & RoomTicketFlags.Gateway) != 0;
}

/// <summary>
/// Ticket do relay, assinado como o <see cref="ForwardTicket"/>: payload em claro autenticado
/// por HMAC-SHA256 sobre "rly1"||payload.
/// </summary>
public static class RelayTicket
{
    // Payload: SessionId(16) | UserId(16) | RoomId(16) | ExpiresAt Unix s (8,BE) | RoomIp (4,BE) |
    // RoomPrefix(1) | Flags(1) | RoomRateKBps (4,BE).
    private const int Size = 16 + 16 + 16 + 8 + 4 + 1 + 1 + 4;

    public static string Create(string secret, RelayTicketInfo info)
    {
        var payload = new byte[Size];
        info.SessionId.TryWriteBytes(payload.AsSpan(0, 16));
        info.UserId.TryWriteBytes(payload.AsSpan(16, 16));
        info.RoomId.TryWriteBytes(payload.AsSpan(32, 16));
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(48), info.ExpiresAt.ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(56), info.RoomIp);
        payload[60] = info.RoomPrefix;
        payload[61] = info.Flags;
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(62), info.RoomRateKBps);
        return $"{ForwardTicket.B64(payload)}.{ForwardTicket.B64(Mac(secret, payload))}";
    }

    /// <summary>
    /// True only with a valid signature and an unexpired ticket; <paramref name="info"/> is filled
    /// whenever the payload parses, so the relay can still kick the live session of an expired or
    /// revoked ticket.
    /// </summary>
    public static bool TryValidate(string secret, string ticket, DateTimeOffset now, out RelayTicketInfo info)
    {
        info = default;
        if (!TrySplit(ticket, out var payload, out var tag)) return false;
        info = Read(payload);
        return CryptographicOperations.FixedTimeEquals(Mac(secret, payload), tag) && info.ExpiresAt > now;
    }

    /// <summary>Lê o ticket sem conferir a assinatura.</summary>
    public static RelayTicketInfo? ReadUnverified(string ticket) =>
        TrySplit(ticket, out var payload, out _) ? Read(payload) : null;

    private static bool TrySplit(string ticket, out byte[] payload, out byte[] tag)
    {
        payload = tag = Array.Empty<byte>();
        var dot = ticket.IndexOf('.');
        if (dot <= 0) return false;
        try { payload = ForwardTicket.FromB64(ticket[..dot]); tag = ForwardTicket.FromB64(ticket[(dot + 1)..]); }
        catch (FormatException) { return false; }
        return payload.Length == Size;
    }

    private static RelayTicketInfo Read(byte[] p) => new(
        new Guid(p.AsSpan(0, 16)),
        new Guid(p.AsSpan(16, 16)),
        DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(48))),
        new Guid(p.AsSpan(32, 16)),
        BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(56)),
        p[60],
        p[61],
        BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(62)));

    private static byte[] Mac(string secret, byte[] payload)
    {
        var m = new byte[4 + payload.Length];
        "rly1"u8.CopyTo(m);
        payload.CopyTo(m, 4);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), m);
    }
}
