namespace BelneNia.Core.Engine;

/// <summary>Códigos de erro do evento error.</summary>
public static class EngineError
{
    public const string Unauthorized = "unauthorized";
    public const string Forbidden = "forbidden";
    /// <summary>
    /// The value is "update", not the member name, so match on the string.
    /// </summary>
    public const string UpdateRequired = "update";
    public const string Rejected = "rejected";
    public const string Failed = "failed";
    public const string Canceled = "canceled";
}

public enum EngineState
{
    /// <summary>
    /// Idle is value 0, so a default EngineState reads as Idle.
    /// </summary>
    Idle,
    Starting,
    Connecting,
    Connected,
}

/// <summary>Construtor do engine de túnel de um jogo.</summary>
public delegate ITunnelEngine TunnelFactory(Config.GameProfile game, Config.RelayServer relay, Action<string> log);
