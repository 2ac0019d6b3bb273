using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Descoberta do endereço público (mapped address) por STUN (RFC 5389), sem depender de servidor nenhum do BelneNia:
/// servidores públicos gratuitos revelam o IP e a porta com que o pacote saiu do roteador. Há casos em que
/// essa porta não é a mesma do socket local.
/// Um único pacote de consulta por servidor; quem não tem internet simplesmente não recebe a resposta.
/// </summary>
public static class Stun
{
    /// <summary>
    /// Every STUN message carries this at offset 4. It is also the XOR key for the mapped address.
    /// </summary>
    public const uint MagicCookie = 0x2112A442;

    // servidores STUN públicos
    public static readonly (string Host, int Port)[] Servers =
    {
        ("stun.cloudflare.com", 3478),
        ("stun.l.google.com", 19302),
        ("stun1.l.google.com", 19302),
    };

    /// <summary>Monta um Binding Request com ID aleatória de 96 bits.</summary>
    public static byte[] BuildRequest(out byte[] transactionId)
    {
        // These 96 random bits are the only thing that ties a reply to this request.
        transactionId = RandomNumberGenerator.GetBytes(12);
        var p = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(p, 0x0001);             // Binding Request
        // A body length of zero makes the request just the 20-byte header.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), 0x0000);   // sem atributos
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), MagicCookie);
        transactionId.CopyTo(p, 8);
        return p;
    }

    /// <summary>
    /// Two zero top bits plus the cookie at offset 4 tell STUN apart from punch and game packets on
    /// the same socket.
    /// </summary>
    public static bool IsStun(ReadOnlySpan<byte> d)
        => d.Length >= 20 && (d[0] & 0xC0) == 0 && BinaryPrimitives.ReadUInt32BigEndian(d[4..]) == MagicCookie;

    /// <summary>Lê XOR-MAPPED-ADDRESS (preferido) ou MAPPED-ADDRESS de uma Binding Success Response.</summary>
    public static bool TryParseResponse(ReadOnlySpan<byte> d, out byte[] transactionId, out IPEndPoint? mapped)
    {
        transactionId = Array.Empty<byte>();
        mapped = null;
        // Only a Binding success response (0x0101) is accepted; error responses are rejected.
        if (!IsStun(d) || BinaryPrimitives.ReadUInt16BigEndian(d) != 0x0101) return false;
        var len = BinaryPrimitives.ReadUInt16BigEndian(d[2..]);
        // A declared length larger than the bytes received means the packet was truncated.
        if (d.Length < 20 + len) return false;
        transactionId = d.Slice(8, 12).ToArray();

        var attrs = d.Slice(20, len);
        IPEndPoint? fallback = null;
        while (attrs.Length >= 4)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(attrs);
            var alen = BinaryPrimitives.ReadUInt16BigEndian(attrs[2..]);
            // A truncated attribute ends the scan, keeping any MAPPED-ADDRESS already read.
            if (attrs.Length < 4 + alen) break;
            var val = attrs.Slice(4, alen);
            // Byte 1 is the address family. IPv6 values are skipped.
            if (alen >= 8 && val[1] == 0x01)   // IPv4
            {
                var port = BinaryPrimitives.ReadUInt16BigEndian(val[2..]);
                var ip = BinaryPrimitives.ReadUInt32BigEndian(val[4..]);
                if (type == 0x0020)   // XOR-MAPPED-ADDRESS: XOR com o magic cookie
                {
                    // The port is XORed with the cookie's top 16 bits: 0xA8D3 ^ 0x2112 = 0x89C1
                    // (35265).
                    mapped = new IPEndPoint(new IPAddress(ToBytes(ip ^ MagicCookie)), port ^ (int)(MagicCookie >> 16));
                    return true;      // XOR-MAPPED tem preferência sobre MAPPED
                }
                if (type == 0x0001) fallback = new IPEndPoint(new IPAddress(ToBytes(ip)), port);
            }
            // Values are padded to 4 bytes. An alen of 5 gives 8, so the next attribute starts 12
            // bytes on.
            var padded = ((alen + 3) & ~3);
            // Math.Min stops a final attribute without padding from slicing past the end.
            attrs = attrs[Math.Min(attrs.Length, 4 + padded)..];
        }
        mapped = fallback;
        return fallback != null;
    }

    private static byte[] ToBytes(uint ip)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, ip);
        return b;
    }

    /// <summary>
    /// Consulta em todos os servidores e devolve o primeiro resultado válido (ou null em até
    /// <paramref name="timeout"/>). O chamador dá Bind no socket.
    /// </summary>
    public static async Task<IPEndPoint?> DiscoverAsync(Socket socket, TimeSpan timeout, CancellationToken ct = default)
    {
        // Replies whose transaction ID is not listed here are ignored.
        var pending = new Dictionary<string, bool>();   // hex do transaction ID
        foreach (var (host, port) in Servers)
        {
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
                if (addrs.Length == 0) continue;
                var req = BuildRequest(out var txid);
                pending[Convert.ToHexString(txid)] = true;
                await socket.SendToAsync(req, SocketFlags.None, new IPEndPoint(addrs[0], port), ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { /* servidor inalcançável: tenta os outros */ }
        }
        if (pending.Count == 0) return null;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The DNS lookups and sends use only ct. The timeout covers the receive wait alone.
        cts.CancelAfter(timeout);
        var buffer = new byte[1500];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                var res = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cts.Token);
                // Non-STUN or unparseable packets are skipped, and waiting continues.
                if (!TryParseResponse(buffer.AsSpan(0, res.ReceivedBytes), out var txid, out var mapped)) continue;
                if (!pending.ContainsKey(Convert.ToHexString(txid))) continue;
                return mapped;
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (SocketException) { return null; }
    }
}
