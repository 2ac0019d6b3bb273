using System.Buffers.Binary;
using System.Diagnostics;
using BelneNia.Core.Net;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Latency measurement carried through the room tunnel itself: a UDP probe to the peer's virtual
/// address *is* a room packet, so what it measures is the path a game's UDP traffic travels.
/// The two peers' clocks are unsynchronised, so the peer stamps our own timestamp back and the RTT
/// is computed entirely on our side.
///
/// The payload sits behind a short magic, so that other UDP crossing the same tunnel is not taken
/// for a probe.
/// </summary>
public static class RoomProbe
{
    public const int PayloadSize = 17;

    private static ReadOnlySpan<byte> Magic => "NLRP"u8;

    /// <summary>Builds the probe datagram addressed from us to the peer, carrying <paramref name="timestamp"/> (our clock) and <paramref name="seq"/>, both echoed back untouched.</summary>
    public static byte[] Build(uint src, uint dst, bool reply, uint seq, long timestamp)
    {
        // Layout: 4-byte magic, 1 kind byte, 4-byte seq, 8-byte timestamp, 17 bytes in all.
        Span<byte> payload = stackalloc byte[PayloadSize];
        Magic.CopyTo(payload);
        payload[4] = reply ? (byte)2 : (byte)1;
        BinaryPrimitives.WriteUInt32BigEndian(payload[5..], seq);
        BinaryPrimitives.WriteInt64BigEndian(payload[9..], timestamp);
        // Both ports are ProbePort; TryRead accepts only packets whose destination port is ProbePort.
        return Ipv4.BuildUdp(src, RoomNet.ProbePort, dst, RoomNet.ProbePort, payload);
    }

    /// <summary>Parses a probe packet if that is what this is; a stray in-room packet reads as not-a-probe.</summary>
    public static bool TryRead(ReadOnlySpan<byte> ip, out bool reply, out uint seq, out long timestamp)
    {
        reply = false; seq = 0; timestamp = 0;
        if (Ipv4.Protocol(ip) != Ipv4.ProtoUdp) return false;
        var ihl = Ipv4.HeaderLength(ip);
        // 8 is the UDP header; the port read at ihl + 2 is the destination port.
        if (ip.Length < ihl + 8 + PayloadSize || BinaryPrimitives.ReadUInt16BigEndian(ip[(ihl + 2)..]) != RoomNet.ProbePort) return false;
        var data = ip[(ihl + 8)..];
        if (!data[..4].SequenceEqual(Magic) || data[4] is not (1 or 2)) return false;
        reply = data[4] == 2;
        seq = BinaryPrimitives.ReadUInt32BigEndian(data[5..]);
        timestamp = BinaryPrimitives.ReadInt64BigEndian(data[9..]);
        return true;
    }
}

/// <summary>
/// Measures the peer over the tunnel: our probes out, their echoes back. Fire-and-forget — nothing
/// here waits on a reply — so a single loss is silence, not an error, and the loss figure has to be
/// read over a window of what was sent.
/// </summary>
public sealed class PeerMeter
{
    /// <summary>How many probes feed the shown figures.</summary>
    private const int Window = 30;

    private readonly object _lock = new();
    /// <summary>Probes awaiting their echo, by sequence number.</summary>
    private readonly Dictionary<uint, long> _pending = [];
    /// <summary>One entry per probe this member was sent — its RTT, or null for a loss — oldest first.</summary>
    private readonly Queue<double?> _samples = new();
    /// <summary>Last probe's RTT, for the jitter average below.</summary>
    private double? _last;
    private double _jitter;

    /// <summary>When this member last echoed anything, so the report can tell a quiet link from a dead one (ticks; 0 = never).</summary>
    public long LastReplyTicks { get; private set; }

    /// <summary>Records a probe going out to this member. A probe still pending after two seconds was lost.</summary>
    public void Sent(uint seq, long ts)
    {
        lock (_lock)
        {
            // Materialised with ToList because removing from the dictionary while enumerating it
            // would throw. Losses are only noticed when the next probe is sent.
            foreach (var lost in _pending.Where(p => Stopwatch.GetElapsedTime(p.Value) > TimeSpan.FromSeconds(2)).Select(p => p.Key).ToList())
            {
                _pending.Remove(lost);
                Add(null);
            }
            // ts must come from Stopwatch.GetTimestamp, since elapsed time is measured from it.
            _pending[seq] = ts;
        }
    }

    /// <summary>Records an echo (<paramref name="seq"/> + the timestamp we stamped). One we no longer recognise is ignored rather than counted a second time.</summary>
    public void Received(uint seq, long ts)
    {
        lock (_lock)
        {
            // An echo whose timestamp differs from the one stored for that seq is dropped, so a
            // duplicate or foreign echo never yields an RTT.
            if (!_pending.Remove(seq, out var sent) || sent != ts) return;
            var ms = Stopwatch.GetElapsedTime(sent).TotalMilliseconds;
            // Gain of 1/16: jitter 0, previous 20 ms, now 36 ms gives jitter 1 ms.
            if (_last is { } prev) _jitter += (Math.Abs(ms - prev) - _jitter) / 16; // RFC 3550's estimator.
            _last = ms;
            LastReplyTicks = Stopwatch.GetTimestamp();
            Add(ms);
        }
    }

    private void Add(double? v)
    {
        // Losses and answers share one queue, so loss is measured over the last 30 outcomes.
        _samples.Enqueue(v);
        while (_samples.Count > Window) _samples.Dequeue();
    }

    /// <summary>
    /// What this feeds into the report: mean RTT of the last five answered probes, loss as a percentage
    /// of what was sent in the window, and jitter — each missing where there is not yet enough to say
    /// anything. <paramref name="recent"/> is whether the peer echoed within the last five seconds.
    /// </summary>
    public (double? ms, double loss, double? jitter, bool recent) Snapshot()
    {
        lock (_lock)
        {
            var answered = _samples.Where(s => s is not null).Select(s => s!.Value).ToList();
            // For example, 30 samples with 3 nulls gives 10% loss.
            var loss = _samples.Count == 0 ? 0.0 : 100.0 * (_samples.Count - answered.Count) / _samples.Count;
            var recent = answered.TakeLast(5).ToList();
            // Jitter stays null until two answers exist, because one RTT gives no difference.
            return (recent.Count > 0 ? Math.Round(recent.Average(), 1) : null, Math.Round(loss, 1),
                    answered.Count > 1 ? Math.Round(_jitter, 1) : null,
                    LastReplyTicks != 0 && Stopwatch.GetElapsedTime(LastReplyTicks) < TimeSpan.FromSeconds(5));
        }
    }
}
