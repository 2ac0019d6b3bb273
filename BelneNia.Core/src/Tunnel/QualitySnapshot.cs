namespace BelneNia.Core.Tunnel;

/// <summary>
/// Sinal do link: RTT médio/mínimo/máximo/último da janela, jitter, perda e o histórico
/// (null = amostra perdida), mais antigo primeiro.
/// </summary>
public sealed record QualitySnapshot(
    double? AvgMs,
    double? MinMs,
    double? MaxMs,
    double? LastMs,
    double JitterMs,
    double LossPercent,
    int Samples,
    IReadOnlyList<double?> History);
