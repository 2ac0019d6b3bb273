using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace BelneNia.Core.Api;

// DTOs consumidos pelo SERVER (não pelo usuário) — alvo das sondas do relé e dos túneis de
// saída.

/// <summary>Alvo de sonda/saída: um gateway ou um destino fixo.</summary>
public sealed record ProbeTargetDto(string Id, string Host, int? Port);

/// <summary>Resultado de uma sonda. RttMs null = sem resposta.</summary>
public sealed record ProbeResultDto(string Id, double? RttMs, double LossPercent);

/// <summary>
/// Resposta do heartbeat do relé: kick + o que sondar + o que subir.
/// </summary>
public sealed record RelayHeartbeatResponse(
    IReadOnlyList<Guid> Kick,
    IReadOnlyList<ProbeTargetDto>? Probes = null,
    RelayUpdateDto? Update = null);

/// <summary>
/// Ticket de saída do jump host.
/// </summary>
public readonly record struct ForwardTicketInfo(
    Guid SessionId, string ExitHost, int ExitPort, DateTimeOffset ExpiresAt);

/// <summary>
/// Ticket HMAC assinado: payload em claro autenticado por HMAC-SHA256 sobre "fwd1"||payload.
/// Não é AEAD: o payload vai visível e não há cifra.
/// </summary>
public static class ForwardTicket
{
    // Payload: SessionId(16) | ExpiresAt Unix s (8,BE) | ExitPort (2,BE) | ExitHostLen(1) | ExitHost.
    public static string Create(string entrySecret, ForwardTicketInfo info)
    {
        var host = Encoding.UTF8.GetBytes(info.ExitHost);
        // The length must fit its single byte.
        if (host.Length > 255) throw new ArgumentException("Host grande demais.");

        // A 3-byte host gives 27 + 3 = 30 bytes.
        var payload = new byte[16 + 8 + 2 + 1 + host.Length];
        info.SessionId.TryWriteBytes(payload.AsSpan(0, 16));
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(16), info.ExpiresAt.ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(24), (ushort)info.ExitPort);
        payload[26] = (byte)host.Length;
        host.CopyTo(payload, 27);

        return $"{B64(payload)}.{B64(Mac(entrySecret, payload))}";
    }

    public static bool TryValidate(string entrySecret, string ticket, DateTimeOffset now, out ForwardTicketInfo info)
    {
        info = default;
        var dot = ticket.IndexOf('.');
        // Base64url has no '.', so the first dot is the separator; a leading dot or no dot is
        // rejected.
        if (dot <= 0) return false;
        byte[] payload, tag;
        try { payload = FromB64(ticket[..dot]); tag = FromB64(ticket[(dot + 1)..]); }
        catch (FormatException) { return false; }
        // Rejects a host-length byte that disagrees with the actual length, so every later read
        // stays inside the payload.
        if (payload.Length < 27 || payload.Length != 27 + payload[26]) return false;
        // The tag is checked before any field is read, and FixedTimeEquals takes the same time
        // wherever the bytes differ. A tag of the wrong length also fails here.
        if (!CryptographicOperations.FixedTimeEquals(Mac(entrySecret, payload), tag)) return false;
        info = new ForwardTicketInfo(
            new Guid(payload.AsSpan(0, 16)),
            Encoding.UTF8.GetString(payload, 27, payload[26]),
            BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(24)),
            DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(16))));
        // info is filled even when this returns false for an expired ticket.
        return info.ExpiresAt > now;
    }

    private static byte[] Mac(string secret, byte[] payload)
    {
        var m = new byte[4 + payload.Length];
        "fwd1"u8.CopyTo(m);
        payload.CopyTo(m, 4);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), m);
    }

    // Wire compacto e sem padding.
    internal static string B64(byte[] d) =>
        Convert.ToBase64String(d).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    internal static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: 22 characters gives 22 % 4 = 2, so 2 '=' are added for
        // 24; a length already divisible by 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>Erro de API com status, pra distinguir 401 (unauthorized) dos demais.</summary>
public sealed class ApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public bool Unauthorized => Status == HttpStatusCode.Unauthorized;
}
