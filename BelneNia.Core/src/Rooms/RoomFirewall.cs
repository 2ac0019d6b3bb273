using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using BelneNia.Core.Net;

namespace BelneNia.Core.Rooms;

/// <summary>
/// A set of port ranges parsed from text like "80,443,27000-27200". Empty matches nothing.
/// </summary>
public sealed class PortSet
{
    /// <summary>
    /// A 33rd range makes the whole text invalid.
    /// </summary>
    public const int MaxRanges = 32;
    public static readonly PortSet Empty = new(Array.Empty<(int Start, int End)>());

    private readonly (int Start, int End)[] _ranges;

    private PortSet((int Start, int End)[] ranges) => _ranges = ranges;

    public IReadOnlyList<(int Start, int End)> Ranges => _ranges;

    public bool Contains(int port)
    {
        foreach (var (start, end) in _ranges)
            if (port >= start && port <= end) return true;
        return false;
    }

    public static bool TryParse(string? text, out PortSet set, out string? error)
    {
        set = Empty;
        error = null;
        // Empty or blank text parses successfully to Empty.
        if (string.IsNullOrWhiteSpace(text)) return true;

        var parsed = new List<(int Start, int End)>();
        foreach (var raw in text.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.Trim();
            // A leading dash leaves an empty start, so negative numbers fail to parse.
            var dash = part.IndexOf('-');
            int start, end;
            if (dash < 0)
            {
                if (!int.TryParse(part, out start)) { error = part; return false; }
                end = start;
            }
            else if (!int.TryParse(part[..dash], out start) || !int.TryParse(part[(dash + 1)..], out end))
            {
                error = part;
                return false;
            }

            // Ports 1-65535 with start <= end; "200-100" and "0" are rejected.
            if (start < 1 || end > 65535 || start > end) { error = part; return false; }
            parsed.Add((start, end));
            // Checked after adding, so exactly 32 ranges pass.
            if (parsed.Count > MaxRanges) { error = "mais de " + MaxRanges + " faixas"; return false; }
        }

        // Sorted by start only; overlapping ranges are kept as given.
        set = new PortSet(parsed.OrderBy(r => r.Start).ToArray());
        return true;
    }

    public static PortSet Parse(string? text)
    {
        // Invalid text yields Empty, so no port is allowed by the room list.
        return TryParse(text, out var set, out _) ? set : Empty;
    }

    public override string ToString() =>
        string.Join(", ", _ranges.Select(r => r.Start == r.End ? r.Start.ToString() : $"{r.Start}-{r.End}"));
}

/// <summary>
/// Decides which packets read off the room tunnel may reach this machine: replies to flows the local
/// apps opened, ports the room allows, or anything while the room is in open mode. A fixed set of
/// Windows service ports is always closed.
/// </summary>
public sealed class RoomFirewall
{
    /// <summary>
    /// Local-only ports no room member may ever reach, even when the allowed range includes them:
    /// RPC (135, 593), NetBIOS and SMB (137-139, 445), Remote Desktop (3389), WS-Discovery over
    /// HTTP (5357, 5358) and WinRM (5985, 5986).
    /// </summary>
    public static readonly int[] AlwaysBlocked = { 135, 137, 138, 139, 445, 593, 3389, 5357, 5358, 5985, 5986 };

    private const int MaxFlows = 20000;
    /// <summary>
    /// 120 s expressed in Stopwatch ticks.
    /// </summary>
    private static readonly long FlowTtl = Stopwatch.Frequency * 120;

    private readonly ConcurrentDictionary<FlowKey, long> _flows = new();
    private volatile PortSet _allowed;
    private volatile bool _openMode;
    private long _blocked;

    public RoomFirewall(PortSet allowed, bool openMode)
    {
        _allowed = allowed;
        _openMode = openMode;
    }

    public long Blocked => Interlocked.Read(ref _blocked);
    public PortSet Allowed => _allowed;
    public bool OpenMode => _openMode;

    public void Update(PortSet allowed, bool openMode)
    {
        _allowed = allowed;
        _openMode = openMode;
    }

    /// <summary>Call for every packet the local apps send in.</summary>
    public void OnOutbound(ReadOnlySpan<byte> ip)
    {
        if (!TryPorts(ip, out var proto, out var local, out var remote)) return;
        if (proto == Ipv4.ProtoIcmp) return;   // ICMP
        // Expired flows are pruned first. If the table is still full, every flow is dropped, so
        // live replies then depend on the allowed ports or open mode.
        if (_flows.Count >= MaxFlows) Prune();
        // Keyed from the remote side: this packet's destination and ports become the source and
        // ports an inbound reply will carry.
        _flows[new FlowKey(proto, Ipv4.Destination(ip), remote, local)] = Stopwatch.GetTimestamp();
    }

    /// <summary>Returns whether a packet read off the tunnel may reach the local machine.</summary>
    public bool AllowInbound(ReadOnlySpan<byte> ip)
    {
        var proto = Ipv4.Protocol(ip);

        // Fragments past the first carry no ports, so they are let through.
        if ((BinaryPrimitives.ReadUInt16BigEndian(ip[6..]) & 0x1FFF) != 0)
            return true;

        ushort sport, dport;

        if (proto == Ipv4.ProtoIcmp)
        {
            // ICMP: echo, destination unreachable and time exceeded pass; every other type is dropped.
            var headerLength = Ipv4.HeaderLength(ip);
            // An ICMP packet too short to hold a type byte is denied.
            if (ip.Length <= headerLength) return Deny();
            var type = ip[headerLength];
            return type is 0 or 3 or 8 or 11 || Deny();
        }

        // Protocols other than TCP, UDP and ICMP are denied and counted.
        if (!TryPorts(ip, out proto, out sport, out dport)) return Deny();
        // Checked before the flow table and open mode, so these ports stay closed even for
        // replies.
        if (Array.IndexOf(AlwaysBlocked, dport) >= 0) return Deny();

        // A reply passes only if the flow was seen outbound within the last 120 s.
        if (_flows.TryGetValue(new FlowKey(proto, Ipv4.Source(ip), sport, dport), out var seen)
            && Stopwatch.GetTimestamp() - seen < FlowTtl) return true;

        if (_openMode || _allowed.Contains(dport)) return true;

        return Deny();
    }

    private bool Deny()
    {
        Interlocked.Increment(ref _blocked);
        return false;
    }

    private void Prune()
    {
        var now = Stopwatch.GetTimestamp();
        foreach (var (key, seen) in _flows)
            if (now - seen > FlowTtl) _flows.TryRemove(key, out _);
        if (_flows.Count >= MaxFlows) _flows.Clear();
    }

    private static bool TryPorts(ReadOnlySpan<byte> ip, out byte proto, out ushort sport, out ushort dport)
    {
        proto = Ipv4.Protocol(ip);
        sport = dport = 0;

        // ICMP carries no ports.
        if (proto == Ipv4.ProtoIcmp) return true;
        if (proto != Ipv4.ProtoTcp && proto != Ipv4.ProtoUdp) return false;   // TCP, UDP

        var headerLength = Ipv4.HeaderLength(ip);
        // Both ports need the first 4 bytes after the IP header.
        if (ip.Length < headerLength + 4) return false;
        sport = BinaryPrimitives.ReadUInt16BigEndian(ip[headerLength..]);
        dport = BinaryPrimitives.ReadUInt16BigEndian(ip[(headerLength + 2)..]);
        return true;
    }

    private readonly record struct FlowKey(byte Proto, uint Remote, ushort RemotePort, ushort LocalPort);
}
