namespace BelneNia.Core.Tunnel;

/// <summary>
/// Um snapshot do caminho até uma rota da 1ª camada: nome, se passa por relay, latência e perda.
/// Usado pelo Teste de velocidade pra mostrar o detalhe por caminho.
/// </summary>
public sealed record PathStat(string Name, bool ViaRelay, double? RttMs, double LossPercent, bool Alive);
