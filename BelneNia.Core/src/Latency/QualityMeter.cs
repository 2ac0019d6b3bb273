using System.Diagnostics;
using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Latency;

/// <summary>
/// Mede o caminho até o relay pelo fluxo de PING/PONG, como o <c>PeerMeter</c> das salas, mas
/// identificando cada ping pelo próprio timestamp. Um ping sem PONG em dois segundos é perda.
/// </summary>
public sealed class QualityMeter
{
    /// <summary>How many pings feed the shown figures.</summary>
    private const int Window = 30;
    private static readonly long LossAfter = Stopwatch.Frequency * 2;

    private readonly object _lock = new();
    private readonly HashSet<long> _pending = [];
    private readonly Queue<double?> _samples = new();
    private double? _last;
    private double _jitter;

    public void OnPing(long stopwatchTs)
    {
        lock (_lock)
        {
            Expire(stopwatchTs);
            _pending.Add(stopwatchTs);
        }
    }

    /// <summary>RTT em ms, ou null para um PONG desconhecido ou repetido.</summary>
    public double? OnPong(long echoedTs, long nowTs)
    {
        lock (_lock)
        {
            if (!_pending.Remove(echoedTs)) return null;
            var ms = (nowTs - echoedTs) * 1000.0 / Stopwatch.Frequency;
            if (_last is { } prev) _jitter += (Math.Abs(ms - prev) - _jitter) / 16; // RFC 3550's estimator.
            _last = ms;
            Add(ms);
            return ms;
        }
    }

    public QualitySnapshot Snapshot(long nowTs)
    {
        lock (_lock)
        {
            Expire(nowTs);
            var answered = _samples.Where(s => s is not null).Select(s => s!.Value).ToList();
            var loss = _samples.Count == 0 ? 0.0 : 100.0 * (_samples.Count - answered.Count) / _samples.Count;
            return new QualitySnapshot(
                answered.Count > 0 ? Math.Round(answered.Average(), 1) : null,
                answered.Count > 0 ? Math.Round(answered.Min(), 1) : null,
                answered.Count > 0 ? Math.Round(answered.Max(), 1) : null,
                _last is { } last ? Math.Round(last, 1) : null,
                Math.Round(_jitter, 1), Math.Round(loss, 1), answered.Count, _samples.ToArray());
        }
    }

    private void Expire(long nowTs)
    {
        foreach (var lost in _pending.Where(ts => nowTs - ts > LossAfter).ToList())
        {
            _pending.Remove(lost);
            Add(null);
        }
    }

    private void Add(double? v)
    {
        _samples.Enqueue(v);
        while (_samples.Count > Window) _samples.Dequeue();
    }
}
