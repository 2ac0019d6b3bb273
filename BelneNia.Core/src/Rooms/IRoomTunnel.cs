namespace BelneNia.Core.Rooms;

/// <summary>O túnel de sala.</summary>
public interface IRoomTunnel : IDisposable
{
    Task StartAsync(CancellationToken ct);

    /// <summary>Aplica a topologia nova da sala.</summary>
    void Update(IReadOnlyList<uint> peers, PortSet allowed, bool openMode);

    /// <summary>Estatísticas do túnel.</summary>
    RoomTunnelStats GetStats();

    /// <summary>Disparado quando o túnel é rejeitado.</summary>
    event Action? Rejected;
}

/// <summary>Estado do túnel de sala.</summary>
public enum RoomState
{
    /// <summary>
    /// Idle is value 0, so a default RoomState reads as Idle.
    /// </summary>
    Idle,

    Connecting,

    Connected,
}

/// <summary>Construtor do túnel de sala.</summary>
public delegate IRoomTunnel RoomTunnelFactory(RoomTunnelOptions options, Config.RelayServer relay, Action<string> log);
