/*
 * Adapts an in-process ConnectionController, and optionally a RoomController, to IEngineClient by
 * forwarding each call straight to them. It re-raises their status events, plus FPS readings from
 * the process-wide PresentMonHost, as its own events. Connecting starts on the thread pool and
 * returns at once, while CancelAsync reaches that same controller instance. DisposeAsync disposes
 * rooms and the controller, removes the FPS handler, then stops the host.
 */
using BelneNia.Core.Rooms;

namespace BelneNia.Core.Engine;

/// <summary>
/// Modo standalone: wraps <see cref="ConnectionController"/> directly, no
/// HTTP detour. Cancel still works because it's the same in-process instance.
/// </summary>
public sealed class LocalEngineClient : IEngineClient, IAsyncDisposable
{
    private readonly ConnectionController _controller;
    private readonly RoomController? _rooms;
    private readonly Action<double?> _onFps;

    public LocalEngineClient(ConnectionController controller, RoomController? rooms = null)
    {
        _controller = controller;
        _rooms = rooms;
        // The lambda reads StatusChanged each time it is raised, so handlers subscribed after
        // construction still get updates.
        _controller.StatusChanged += s => StatusChanged?.Invoke(s);
        if (rooms is not null)
            rooms.StatusChanged += s => RoomChanged?.Invoke(s);
        // FPS chega do PresentMonHost (in-process). The handler is kept so DisposeAsync can take
        // it off the process-wide host.
        _onFps = fps => FpsChanged?.Invoke(fps);
        PresentMonHost.Instance.FpsChanged += _onFps;
    }

    public string Mode => "local";
    public EngineStatus Status => _controller.Status;
    public event Action<EngineStatus>? StatusChanged;
    public event Action<double?>? FpsChanged;

    public Task ConnectAsync(ConnectCommand command)
    {
        // The returned task is discarded, so exceptions from the connect attempt are not observed
        // here. Callers learn its progress only through StatusChanged.
        _ = Task.Run(() => _controller.ConnectAsync(command));
        return Task.CompletedTask;
    }

    public Task CancelAsync()
    {
        _controller.Cancel();
        return Task.CompletedTask;
    }

    public Task DisconnectAsync() => _controller.DisconnectAsync("Desconectado.");
    public Task<string> SetAppsAsync(IReadOnlyList<int> appIds) => _controller.SetAppsAsync(appIds);
    public Task<string> SetAppsAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int> appRegions)
        => _controller.SetAppsAsync(appIds, appRegions);
    public Task StartRecordingAsync(string exeName) { _controller.StartRecording(exeName); return Task.CompletedTask; }
    public Task<List<Api.ObservedEndpoint>?> StopRecordingAsync() => Task.FromResult(_controller.StopRecording());
    public Task<string?> RunElevatedAsync(string action, string? script = null, string? json = null)
        => ElevatedActions.RunAsync(action, script, json);

    // --- Free Fire RoomManager -----------------------------------------

    public RoomStatus RoomStatus => _rooms?.Status ?? RoomStatus.Idle;
    public event Action<RoomStatus>? RoomChanged;

    /// <summary>
    /// With no RoomController, connecting yields a fixed message instead of throwing.
    /// </summary>
    public Task<string> ConnectRoomAsync(RoomConnectCommand command)
        => _rooms?.ConnectAsync(command) ?? Task.FromResult("Salas indisponíveis neste modo.");
    /// <summary>
    /// With no RoomController, this completes immediately.
    /// </summary>
    public Task DisconnectRoomAsync() => _rooms?.DisconnectAsync(null) ?? Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        _rooms?.Dispose();
        _controller.Dispose();
        // Removal needs the same delegate instance stored in _onFps; a fresh lambda would not
        // match, and the subscription would stay on the shared host.
        PresentMonHost.Instance.FpsChanged -= _onFps;
        PresentMonHost.Instance.Stop();
        return ValueTask.CompletedTask;
    }
}
