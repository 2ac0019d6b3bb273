using BelneNia.Core.Api;

namespace BelneNia.Core.Engine;

/// <summary>O que a UI fala com o motor.</summary>
public interface IEngineClient : IAsyncDisposable
{
    string Mode { get; }
    EngineStatus Status { get; }
    event Action<EngineStatus>? StatusChanged;

    /// <summary>FPS reportado; null = sem dado.</summary>
    event Action<double?>? FpsChanged;

    Task ConnectAsync(ConnectCommand command);
    /// <summary>Aborta uma conexão em andamento.</summary>
    Task CancelAsync();
    Task DisconnectAsync();

    /// <summary>Inicia a captura de endereços do executável informado.</summary>
    Task StartRecordingAsync(string exeName);
    /// <summary>Encerra a captura e retorna os endpoints observados.</summary>
    Task<List<ObservedEndpoint>> StopRecordingAsync();

    /// <summary>Executa uma ação com privilégio elevado.</summary>
    Task<string?> RunElevatedAsync(string action, string? script = null, string? json = null);

    /// <summary>Vários apps simultâneos. O padrão pede que o BelneNia seja atualizado.</summary>
    Task<string> SetAppsAsync(IReadOnlyList<int> appIds) => Task.FromResult<string>("Atualize o BelneNia para usar vários apps.");
    /// <summary>Vários apps com servidor por app: appRegions mapeia appId → regionId. Sem regiões, reduz ao overload sem servidor por app.</summary>
    Task<string> SetAppsAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int> appRegions)
        => appRegions is { Count: > 0 }
            ? Task.FromResult<string>("Atualize o BelneNia para escolher o servidor de cada app.")
            : SetAppsAsync(appIds);

    /// <summary>Salas. O padrão responde que o serviço instalado não tem salas.</summary>
    Rooms.RoomStatus RoomStatus => Rooms.RoomStatus.Idle;
    /// <summary>
    /// The default accessors drop every handler, so subscribers never fire unless an implementation
    /// overrides the event.
    /// </summary>
    event Action<Rooms.RoomStatus>? RoomChanged { add { } remove { } }
    /// <summary>
    /// By default this completes with a message instead of throwing, so a client without rooms
    /// reports it through the returned text.
    /// </summary>
    Task<string> ConnectRoomAsync(Rooms.RoomConnectCommand command)
        => Task.FromResult<string>("O serviço do BelneNia instalado não tem salas. Atualize o BelneNia.");
    /// <summary>
    /// By default this completes at once and does nothing, so callers need no room-support check
    /// first.
    /// </summary>
    Task DisconnectRoomAsync() => Task.CompletedTask;
}
