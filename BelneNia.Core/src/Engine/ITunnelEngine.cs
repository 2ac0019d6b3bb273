using System.Text.Json;
using System.Text.Json.Serialization;
using BelneNia.Core.Api;

namespace BelneNia.Core.Engine;

/// <summary>Motor de repasse do túnel.</summary>
public interface ITunnelEngine : IDisposable
{
    /// <summary>
    /// Only StartAsync, GetStats and Rejected must be implemented. The other members have default
    /// bodies that report no support with an empty result, false or a message, so an engine that
    /// lacks them still compiles.
    /// </summary>
    Task StartAsync(CancellationToken ct);
    EngineStats GetStats();
    event Action? Rejected;
    /// <summary>Endpoints observados desde a última leitura. O padrão devolve lista vazia.</summary>
    List<ObservedEndpoint> DrainObserved() => new();
    /// <summary>Troca os apps repassados com o túnel já no ar. false = motor sem suporte.</summary>
    bool SetApps(IReadOnlyList<Config.GameProfile> apps) => false;
    /// <summary>Endpoints observados agrupados por appId. O padrão devolve dicionário vazio.</summary>
    Dictionary<int, List<ObservedEndpoint>> DrainObservedByApp() => new();
    /// <summary>Relay extra para um app. O padrão responde que o motor não suporta servidor por app.</summary>
    Task<string> AddLinkAsync(string linkId, Config.RelayServer relay, int regionId, CancellationToken ct) =>
        Task.FromResult<string>("Este motor do BelneNia não suporta servidor por app. Atualize o BelneNia.");
    /// <summary>Encerra o relay extra de um link.</summary>
    void RemoveLink(string linkId) { }
}

/// <summary>
/// Only the first three values are required and every later one has a default. A new option should
/// go at the end with a default so that existing positional callers still compile.
/// </summary>
public sealed record ConnectCommand(
    string AccessToken,
    int GameId,
    int RegionId,
    string? DeviceId = null,
    string? AppVersion = null,
    int? GameServerId = null,
    bool Multipath = false,
    /// <summary>Pings medidos por região.</summary>
    IReadOnlyList<RegionPing>? Pings = null,
    /// <summary>Ranges de IP extras a repassar.</summary>
    IReadOnlyList<string>? ExtraIpRanges = null,
    /// <summary>IPs locais aos quais o túnel se vincula.</summary>
    IReadOnlyList<string>? BindLocalIps = null,
    /// <summary>Modo multi-rede; null = padrão.</summary>
    string? MultiNetMode = null,
    /// <summary>Apps a repassar nesta sessão.</summary>
    IReadOnlyList<int>? AppIds = null,
    /// <summary>Servidor por app: appId → regionId. Ausente = todos no mesmo servidor.</summary>
    IReadOnlyDictionary<int, int>? AppRegions = null);
