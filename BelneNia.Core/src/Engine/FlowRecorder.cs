using BelneNia.Core.Api;

namespace BelneNia.Core.Engine;

/// <summary>
/// Grava os destinos de um executável (para "pedir um jogo"): fica com os fluxos cujo processo
/// tem o nome do exe e os agrega por destino. É dono do monitor.
/// </summary>
public sealed class FlowRecorder : IDisposable
{
    private readonly IFlowMonitor _monitor;
    private readonly Func<int, string?> _processName;
    private readonly Dictionary<(string Ip, int Port, string Protocol), int> _seen = new();

    public FlowRecorder(IFlowMonitor monitor, string exeName, Func<int, string?> processName)
    {
        _monitor = monitor;
        ExeName = exeName;
        _processName = processName;
        // Subscribe before Start, as IFlowMonitor asks.
        _monitor.Flow += OnFlow;
        _monitor.Start();
    }

    public string ExeName { get; }

    /// <summary>Destinos distintos até agora.</summary>
    public int Destinations { get { lock (_seen) return _seen.Count; } }

    public List<ObservedEndpoint> Result()
    {
        lock (_seen)
            return _seen.Select(e => new ObservedEndpoint(e.Key.Ip, e.Key.Port, e.Key.Protocol, e.Value))
                .OrderByDescending(e => e.Packets).ToList();
    }

    private void OnFlow(FlowEvent e)
    {
        if (!string.Equals(_processName(e.ProcessId), ExeName, StringComparison.OrdinalIgnoreCase)) return;
        var key = (e.Address.ToString(), e.Port, e.Protocol);
        lock (_seen) _seen[key] = _seen.GetValueOrDefault(key) + 1;
    }

    public void Dispose()
    {
        _monitor.Flow -= OnFlow;
        _monitor.Dispose();
    }
}
