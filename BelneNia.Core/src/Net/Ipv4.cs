using System.Buffers.Binary;

namespace BelneNia.Core.Net;

/// <summary>
/// Minimal IPv4/UDP/TCP packet helpers: read/forge an IPv4 header and recompute the RFC 1071
/// one's-complement checksums after rewriting an address. Keeping the byte manipulation
/// dependency-free keeps it unit-testable without a TUN device.
/// </summary>
public static class Ipv4
{
    public const byte ProtoIcmp = 1;
    public const byte ProtoTcp = 6;
    public const byte ProtoUdp = 17;

    public static bool IsValid(ReadOnlySpan<byte> p)
    {
        // The buffer must hold at least a minimal 20-byte header with version nibble 4.
        if (p.Length < 20 || (p[0] >> 4) != 4) return false;          // version 4 only
        int ihl = (p[0] & 0xF) * 4;
        if (ihl < 20 || p.Length < ihl) return false;
        int total = BinaryPrimitives.ReadUInt16BigEndian(p.Slice(2));
        // The total length may be shorter than the buffer, so trailing bytes past it are allowed.
        // It may not claim more than was received.
        return total >= ihl && total <= p.Length;
    }

    public static int HeaderLength(ReadOnlySpan<byte> p) => (p[0] & 0xF) * 4;
    public static int TotalLength(ReadOnlySpan<byte> p) => BinaryPrimitives.ReadUInt16BigEndian(p.Slice(2));
    public static byte Protocol(ReadOnlySpan<byte> p) => p[9];
    public static uint Source(ReadOnlySpan<byte> p) => BinaryPrimitives.ReadUInt32BigEndian(p.Slice(12));
    public static uint Destination(ReadOnlySpan<byte> p) => BinaryPrimitives.ReadUInt32BigEndian(p.Slice(16));

    /// <summary>RFC 1071 one's-complement sum checksum over <paramref name="data"/>.</summary>
    public static ushort Checksum(ReadOnlySpan<byte> data, uint initial = 0)
    {
        uint sum = initial;
        int i = 0;
        // Words are summed big-endian. The sum is folded only once at the end, so an unfolded
        // initial sum may be passed in.
        for (; i + 1 < data.Length; i += 2) sum += (uint)((data[i] << 8) | data[i + 1]);
        if (i < data.Length) sum += (uint)(data[i] << 8);           // pad an odd trailing byte
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    public static void FixIpChecksum(Span<byte> p)
    {
        int ihl = HeaderLength(p);
        // The old checksum is zeroed first, otherwise it would be summed into the new one.
        p[10] = 0; p[11] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(p.Slice(10), Checksum(p.Slice(0, ihl)));
    }

    /// <summary>Recompute the IP header checksum plus the TCP/UDP one (which covers a pseudo-header of the IP addresses).</summary>
    public static void FixChecksums(Span<byte> p)
    {
        FixIpChecksum(p);
        int ihl = HeaderLength(p), total = TotalLength(p);
        // The segment stops at TotalLength, so padding after the datagram is not checksummed. The
        // header is assumed to have passed IsValid.
        var seg = p.Slice(ihl, total - ihl);
        byte proto = Protocol(p);
        int csumOffset = proto switch { ProtoTcp => 16, ProtoUdp => 6, _ => -1 };
        // A segment too short to hold its checksum field is left untouched.
        if (csumOffset < 0 || seg.Length < csumOffset + 2) return;     // ICMP etc.: no pseudo-header sum
        seg[csumOffset] = 0; seg[csumOffset + 1] = 0;

        // Pseudo-header: source, destination, zero+protocol, segment length.
        uint sum = 0;
        // Each 32-bit address enters the pseudo-header as two 16-bit words. The protocol enters as
        // a zero-padded word.
        sum += Source(p) >> 16; sum += Source(p) & 0xFFFF;
        sum += Destination(p) >> 16; sum += Destination(p) & 0xFFFF;
        sum += proto;
        sum += (uint)seg.Length;
        ushort csum = Checksum(seg, sum);
        // A computed 0 is sent as 0xFFFF, the same value in one's complement. A stored 0 would
        // mean the sender skipped the checksum.
        if (proto == ProtoUdp && csum == 0) csum = 0xFFFF;           // RFC 768: 0 means "no checksum"
        BinaryPrimitives.WriteUInt16BigEndian(seg.Slice(csumOffset), csum);
    }

    /// <summary>
    /// Rewrite a 4-byte IPv4 address field in place, updating this packet's own checksums
    /// incrementally (RFC 1624 delta) rather than re-summing the whole datagram per rewrite.
    /// </summary>
    public static void RewriteAddress(Span<byte> p, bool source, uint newAddress)
    {
        int off = source ? 12 : 16;
        uint old = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(off));
        if (old == newAddress) return;
        BinaryPrimitives.WriteUInt32BigEndian(p.Slice(off), newAddress);
        AdjustChecksum(p.Slice(10, 2), old, newAddress);            // IP header checksum

        // Everything past here patches a 16-bit field inside a TCP/UDP segment, whose checksum
        // also covers this address through the pseudo-header. Only the fragment at offset 0
        // carries the L4 header; for later fragments the IP-header update above is the whole story.
        if ((BinaryPrimitives.ReadUInt16BigEndian(p.Slice(6)) & 0x1FFF) != 0)
            return;

        int ihl = HeaderLength(p);
        // This tolerates a TotalLength that claims more than the buffer holds.
        int total = Math.Min(TotalLength(p), p.Length);
        int csumOffset = Protocol(p) switch { ProtoTcp => 16, ProtoUdp => 6, _ => -1 };
        if (csumOffset < 0 || total < ihl + csumOffset + 2) return;
        var csum = p.Slice(ihl + csumOffset, 2);
        // A UDP checksum of zero marks the checksum as absent, so patching it would invent a wrong
        // one.
        if (Protocol(p) == ProtoUdp && csum[0] == 0 && csum[1] == 0) return;   // "no checksum" stays no checksum
        AdjustChecksum(csum, old, newAddress);
        if (Protocol(p) == ProtoUdp && csum[0] == 0 && csum[1] == 0) { csum[0] = 0xFF; csum[1] = 0xFF; }
    }

    /// <summary>
    /// Apply one replaced 32-bit word (an address) to a stored one's-complement field, in place
    /// (RFC 1624 eqn. 3: HC' = ~(~HC + ~m + m')).
    /// </summary>
    private static void AdjustChecksum(Span<byte> field, uint old, uint now)
    {
        // ~HC, truncated to 16 bits, is the running sum. Each address contributes its high and low
        // words, old ones complemented.
        uint sum = (ushort)~BinaryPrimitives.ReadUInt16BigEndian(field);
        // Because >> binds tighter than &, this reads as (~old >> 16) & 0xFFFF, the complemented
        // high word.
        sum += ~old >> 16 & 0xFFFF;
        sum += ~old & 0xFFFF;
        sum += now >> 16;
        sum += now & 0xFFFF;
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        BinaryPrimitives.WriteUInt16BigEndian(field, (ushort)~sum);
    }

    /// <summary>Build a complete UDP/IPv4 datagram with correct checksums.</summary>
    public static byte[] BuildUdp(uint src, ushort srcPort, uint dst, ushort dstPort,
                                  ReadOnlySpan<byte> payload, ushort id = 0)
    {
        int total = 20 + 8 + payload.Length;
        var p = new byte[total];
        // 0x45: version 4 and a 5-word (20-byte) header with no options.
        p[0] = (4 << 4) | 5;                                    // v4, IHL=5
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)total);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), id);
        p[8] = 64;                                              // TTL
        p[9] = ProtoUdp;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), src);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(16), dst);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(20), srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(22), dstPort);
        // The UDP length counts the 8-byte header plus payload, e.g. a 12-byte payload gives 20
        // here and total 40.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(24), (ushort)(8 + payload.Length));
        payload.CopyTo(p.AsSpan(28));
        // Checksums come last, because both cover fields written above, including the addresses
        // used in the UDP pseudo-header.
        FixChecksums(p);
        return p;
    }
}
