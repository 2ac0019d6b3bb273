using System;
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace BelneNia.Core.Protocol;

/// <summary>
/// Protocolo cliente↔relay da BelneNia — camada fina e autenticada que leva
/// pacotes IPv4 em datagramas UDP:
///
///   HELLO / HELLO_ACK / HELLO_NAK → autenticação e atribuição do IP virtual
///   DATA_UP / DATA_DOWN           → IPv4 selado, uma chave por sentido
///   PING / PONG, KICK, REHELLO    → controle da sessão
///
/// O primeiro byte de cada datagrama é o tipo.
/// </summary>
public static class RelayProtocol
{
    public const byte HelloAck = 2;   // payload: relaySalt[16] + selado(info[11])
    public const byte HelloNak = 3;
    /// <summary>
    /// HELLO layout is 1 + 16 + 8 + 16 = 41 header bytes, so the ticket starts at byte 41 and runs
    /// to the end of the datagram.
    /// </summary>
    public const byte Hello = 4;      // payload: salt[16]  + timestamp[8] + mac[16] + ticket[*]
    public const byte Kick = 5;       // payload: vazio     + tag
    public const byte Rehello = 6;    // payload: sessionId[4]
    public const byte DataUp = 18;    // payload: sessionId[4] + selado(ipv4[*])
    public const byte DataDown = 19;  // payload: selado(ipv4[*])
    public const byte Ping = 32;      // payload: timestamp_utc[8]
    public const byte Pong = 33;      // payload: timestamp_utc[8] ecoado
    // Handoff P2P: uma conta entra na casa de outra sem perder o mesmo IP virtual.
    public const byte ForwardHello = 64; // payload: tunnelTicket em claro
    public const byte ForwardAck = 65;
    public const byte ForwardNak = 66;

    // Cabeçalhos em claro de cada tipo, antes da parte selada.
    public const int HelloHeader   = 1 + TunnelCrypto.SaltSize + 8 + TunnelCrypto.HelloMacSize; // tipo + salt + timestamp + mac
    /// <summary>
    /// This is 1 + 16 = 17, which is also where the HELLO timestamp starts, right after the client
    /// salt.
    /// </summary>
    public const int HelloAckHeader = 1 + TunnelCrypto.SaltSize;          // tipo + salt do relay
    /// <summary>
    /// The sealed HELLO_ACK body is 4 + 4 + 1 + 2 = 11 bytes.
    /// </summary>
    public const int HelloAckPlain  = 4 + 4 + 1 + 2;        // sessionId + ip + /len + mtu
    public const int DataUpHeader  = 1 + 4;
    public const int DataDownHeader = 1;
    public const int KickHeader    = 1;

    /// <summary>Maior carga útil de um datagrama UDP sobre IPv4.</summary>
    public const int MaxDatagram = 65507;

    /// <summary>Overhead do selado, para dimensionar buffers: contador 8 + tag 16.</summary>
    public const int Overhead = TunnelCrypto.CounterSize + TunnelCrypto.TagSize;

    /// <summary>MTU padrão do túnel.</summary>
    public const ushort DefaultTunnelMtu = 1400;

    /// <summary>
    /// The forward ticket goes out in clear, with no MAC and no seal.
    /// </summary>
    public static byte[] BuildForwardHello(string forwardTicket)
    {
        var t = Encoding.UTF8.GetBytes(forwardTicket);
        var p = new byte[1 + t.Length];
        p[0] = ForwardHello;
        t.CopyTo(p, 1);
        return p;
    }

    /// <summary>
    /// The MAC covers only salt and timestamp, not the ticket. clientSalt is expected to be
    /// SaltSize bytes, because the timestamp is written at byte 17 right after it.
    /// </summary>
    public static byte[] BuildHello(string ticket, byte[] sessionKey,
        ReadOnlySpan<byte> clientSalt, long timestamp)
    {
        var t = Encoding.UTF8.GetBytes(ticket);
        var p = new byte[HelloHeader + t.Length];
        p[0] = Hello;
        clientSalt.CopyTo(p.AsSpan(1));
        BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(HelloAckHeader), timestamp);
        // Byte 25 = 1 + 16 + 8 is where the MAC starts, right after the timestamp.
        TunnelCrypto.HelloMac(sessionKey, clientSalt, timestamp, p.AsSpan(25, TunnelCrypto.HelloMacSize));
        t.CopyTo(p, HelloHeader);
        return p;
    }

    /// <summary>HELLO_ACK: o relay revela o salt que faltava, em claro, e sela a informação da sessão.</summary>
    public static int WriteHelloAck(Span<byte> dest, ReadOnlySpan<byte> relaySalt,
        HelloAckInfo info, PacketSealer down)
    {
        // dest must hold SealedLength(17, 11) = 17 + 8 + 11 + 16 = 52 bytes.
        dest[0] = HelloAck;
        // The salt has to be written before Seal: header bytes are authenticated as AAD, and the
        // client needs this salt in clear to derive K_down before it can open anything.
        relaySalt.CopyTo(dest[1..]);
        Span<byte> plain = stackalloc byte[HelloAckPlain];
        BinaryPrimitives.WriteUInt32BigEndian(plain, info.SessionId);
        BinaryPrimitives.WriteUInt32BigEndian(plain[4..], info.ClientIp);
        plain[8] = info.PrefixLength;
        BinaryPrimitives.WriteUInt16BigEndian(plain[9..], info.Mtu);
        return down.Seal(dest, HelloAckHeader, plain);
    }

    /// <summary>Salt do relay num HELLO_ACK — o único campo que precisa chegar antes da chave.</summary>
    public static ReadOnlySpan<byte> HelloAckSalt(ReadOnlySpan<byte> packet)
        => packet.Slice(1, TunnelCrypto.SaltSize);

    public static bool TryReadHelloAck(ReadOnlySpan<byte> packet, PacketOpener down,
        out HelloAckInfo info)
    {
        info = default;
        Span<byte> plain = stackalloc byte[HelloAckPlain];
        // Open returns -1 on failure, so requiring exactly 11 bytes also rejects a valid seal of
        // any other size.
        if (down.Open(packet, HelloAckHeader, plain) != HelloAckPlain)
            return false;
        info = new HelloAckInfo(
            BinaryPrimitives.ReadUInt32BigEndian(plain),
            BinaryPrimitives.ReadUInt32BigEndian(plain[4..]),
            plain[8],
            BinaryPrimitives.ReadUInt16BigEndian(plain[9..]));
        return true;
    }

    /// <summary>Corpo é só a tag: selado sem payload.</summary>
    public static int WriteKick(Span<byte> dest, PacketSealer down)
    {
        dest[0] = Kick;
        // A KICK is 1 + 8 + 0 + 16 = 25 bytes, and a valid tag is its only content.
        return down.Seal(dest, KickHeader, []);
    }

    /// <summary>
    /// Corpo é só a tag: válido quando abre com zero bytes de claro.
    /// </summary>
    public static bool IsValidKick(ReadOnlySpan<byte> packet, PacketOpener down)
        => down.Open(packet, KickHeader, []) == 0;

    /// <summary>REHELLO: revalida um UDP novo de um cliente já autenticado para o mesmo sessionId.</summary>
    public static byte[] BuildRehello(uint sessionId)
    {
        // REHELLO is 5 bytes in clear, with no seal and no tag.
        var p = new byte[5];
        p[0] = Rehello;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(1), sessionId);
        return p;
    }

    /// <summary>
    /// PING and PONG are 9 unsealed bytes.
    /// </summary>
    public static byte[] BuildPing(long timestamp) => BuildTimestamp(Ping, timestamp);
    public static byte[] BuildPong(long timestamp) => BuildTimestamp(Pong, timestamp);

    /// <summary>
    /// The packet must be at least 9 bytes, or BinaryPrimitives throws ArgumentOutOfRangeException.
    /// </summary>
    public static long ReadTimestamp(ReadOnlySpan<byte> packet)
        => BinaryPrimitives.ReadInt64BigEndian(packet[1..]);

    private static byte[] BuildTimestamp(byte type, long ts)
    {
        var p = new byte[9];
        p[0] = type;
        BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(1), ts);
        return p;
    }

    /// <summary>
    /// Escreve um DATA_UP: o sessionId + um IPv4 selado com a chave de subida.
    /// </summary>
    public static int WriteDataUp(Span<byte> dest, uint sessionId, ReadOnlySpan<byte> ipPacket,
        PacketSealer up)
    {
        dest[0] = DataUp;
        // The sessionId stays in clear so the relay can pick the session's key before opening. As
        // part of the header it is still covered by the tag.
        BinaryPrimitives.WriteUInt32BigEndian(dest[1..], sessionId);
        return up.Seal(dest, DataUpHeader, ipPacket);
    }

    /// <summary>
    /// This value is unauthenticated until Open succeeds on the same packet.
    /// </summary>
    public static uint ReadDataUpSession(ReadOnlySpan<byte> packet)
        => BinaryPrimitives.ReadUInt32BigEndian(packet[1..]);

    /// <summary>Escreve um DATA_DOWN: um IPv4 selado com a chave de descida.</summary>
    public static int WriteDataDown(Span<byte> dest, ReadOnlySpan<byte> ipPacket,
        PacketSealer down)
    {
        dest[0] = DataDown;
        return down.Seal(dest, DataDownHeader, ipPacket);
    }

    public static uint ToUInt32(this IPAddress ip)
    {
        Span<byte> bytes = stackalloc byte[4];
        // An IPv6 address needs 16 bytes, so TryWriteBytes fails on the 4-byte buffer and this
        // throws.
        if (!ip.TryWriteBytes(bytes, out var n) || n != 4)
            throw new ArgumentException("Apenas IPv4 é suportado.", nameof(ip));
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    public static IPAddress ToIPAddress(this uint ip)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, ip);
        return new IPAddress(bytes);
    }

    /// <summary>Dissecação do HELLO já enquadrado, na ordem em que os bytes chegam.</summary>
    public readonly ref struct HelloParts
    {
        /// <summary>
        /// The packet must be at least 41 bytes, or the slices throw. Exactly 41 gives an empty
        /// ticket, and invalid UTF-8 decodes to replacement characters.
        /// </summary>
        public HelloParts(ReadOnlySpan<byte> p)
        {
            Salt = p.Slice(1, TunnelCrypto.SaltSize);
            Timestamp = BinaryPrimitives.ReadInt64BigEndian(p.Slice(HelloAckHeader));
            Mac = p.Slice(25, TunnelCrypto.HelloMacSize);
            Ticket = Encoding.UTF8.GetString(p.Slice(HelloHeader));
        }

        public ReadOnlySpan<byte> Salt { get; }
        public long Timestamp { get; }
        public ReadOnlySpan<byte> Mac { get; }
        public string Ticket { get; }
    }
}

/// <summary>Informação selada num HELLO_ACK.</summary>
public readonly record struct HelloAckInfo(uint SessionId, uint ClientIp, byte PrefixLength, ushort Mtu)
{
    /// <summary>IP virtual atribuído ao cliente.</summary>
    public IPAddress ClientAddress => RelayProtocol.ToIPAddress(ClientIp);
}
