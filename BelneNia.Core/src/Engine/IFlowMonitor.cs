/*
 * Disposable monitor with a Flow event of FlowEvent, plus Start.
 */
namespace BelneNia.Core.Engine;

/// <summary>Monitor de fluxos.</summary>
public interface IFlowMonitor : IDisposable
{
    event Action<FlowEvent> Flow;
    void Start();
}
