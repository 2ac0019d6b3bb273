namespace BelneNia.Core.Api;

/// <summary>
/// Configuração do cliente sincronizada com a conta; <see cref="AppConfigRules.Sanitize"/> a
/// limita. <paramref name="GameServers"/> = servidor escolhido por jogo (jogo → região).
/// </summary>
public sealed record AppConfigDto(
    bool Multipath,
    string MultiNetMode,
    int QosThrottleKbps,
    bool BoostOnConnect,
    IReadOnlyDictionary<int, int>? GameServers,
    DateTimeOffset? UpdatedAt = null);
