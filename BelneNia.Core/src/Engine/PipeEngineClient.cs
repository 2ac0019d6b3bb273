/*
 * Connects the UI to the background service over a named pipe, writing one JSON request per line
 * and reading one JSON event per line. TryConnectAsync opens the pipe, starts the read loop and
 * waits for the "hello" event. From then on Dispatch updates Status and RoomStatus, raises the
 * events and completes the oldest pending waiter for each event's type. Requests that expect an
 * answer register a waiter before sending, and the write lock keeps each line whole. When the loop
 * ends every waiter fails and the status turns to an error.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BelneNia.Core.Api;
using BelneNia.Core.Rooms;

namespace BelneNia.Core.Engine;

/// <summary>
/// A UI como casca do serviço: fala com o <see cref="EnginePipeServer"/> pelo named pipe,
/// uma linha JSON por mensagem. As respostas não têm id, então cada tipo de resposta tem sua fila
/// de espera, na ordem dos pedidos.
/// </summary>
public sealed class PipeEngineClient : IEngineClient
{
    /// <summary>
    /// Used for apps and record-stop; room connects get RoomTimeout and elevated actions three
    /// minutes.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RoomTimeout = TimeSpan.FromSeconds(60);

    private readonly NamedPipeClientStream _pipe;
    /// <summary>
    /// Held for a whole write and flush, so lines from concurrent senders never interleave on the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Keyed by event type, and each queue holds waiters in request order. Entries already
    /// cancelled or failed are dequeued and dropped when a reply of their type arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<TaskCompletionSource<PipeEvent>>> _waiters = new();
    private readonly TaskCompletionSource _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced on each StartRecordingAsync and completed by the first status that names a
    /// recording exe.
    /// </summary>
    private TaskCompletionSource? _recordingStarted;
    private Task? _readLoop;

    private PipeEngineClient(NamedPipeClientStream pipe) => _pipe = pipe;

    /// <summary>Null when no service answers in time (or the pipe may not be opened).</summary>
    public static async Task<PipeEngineClient?> TryConnectAsync(TimeSpan timeout, string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The same timeout bounds the connect and, separately, the hello wait, so the worst
            // case is about twice that timeout.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds);
            var client = new PipeEngineClient(pipe);
            client._readLoop = Task.Run(client.ReadLoopAsync);
            // WaitAsync throws TimeoutException when no hello arrives. The catch below then
            // disposes the pipe, which also ends the read loop, and returns null.
            await client._hello.Task.WaitAsync(timeout);
            return client;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException or System.Net.Sockets.SocketException)
        {
            await pipe.DisposeAsync();
            return null;
        }
    }

    public string Mode => "service";
    /// <summary>Completes once the service has closed the pipe.</summary>
    public Task Closed => _readLoop ?? Task.CompletedTask;
    public string? ServiceVersion { get; private set; }
    public EngineStatus Status { get; private set; } = EngineStatus.Idle;
    public RoomStatus RoomStatus { get; private set; } = RoomStatus.Idle;
    public event Action<EngineStatus>? StatusChanged;
    public event Action<double?>? FpsChanged;
    public event Action<RoomStatus>? RoomChanged;

    public Task ConnectAsync(ConnectCommand command) => SendAsync(new PipeRequest("connect", Connect: command));
    public Task CancelAsync() => SendAsync(new PipeRequest("cancel"));
    public Task DisconnectAsync() => SendAsync(new PipeRequest("disconnect"));
    public Task StartFpsAsync() => SendAsync(new PipeRequest("fps-start"));
    public Task StopFpsAsync() => SendAsync(new PipeRequest("fps-stop"));
    public Task DisconnectRoomAsync() => SendAsync(new PipeRequest("room-disconnect"));

    public Task<string> SetAppsAsync(IReadOnlyList<int> appIds) => SetAppsCoreAsync(appIds, null);
    public Task<string> SetAppsAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int> appRegions) => SetAppsCoreAsync(appIds, appRegions);

    // "" from the service is success, which the callers take as null.
    private async Task<string> SetAppsCoreAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int>? appRegions)
    {
        var reply = await RequestAsync(new PipeRequest("apps", AppIds: appIds, AppRegions: appRegions), "apps", ReplyTimeout);
        return string.IsNullOrEmpty(reply.Result) ? null! : reply.Result;
    }

    /// <summary>A successful start shows as a status naming the exe; a failure comes back as a "recording" text.</summary>
    public async Task StartRecordingAsync(string exeName)
    {
        // Set before sending, so a status that arrives right away still completes it.
        var started = _recordingStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The "recording" waiter catches a refusal; it shares its queue with the waiter of
        // StopRecordingAsync.
        var failed = Wait("recording");
        await SendAsync(new PipeRequest("record-start", Exe: exeName));
        var done = await Task.WhenAny(started.Task, failed.Task, Task.Delay(TimeSpan.FromSeconds(3)));
        if (done == failed.Task) throw new InvalidOperationException((await failed.Task).Error ?? "Gravação recusada.");
        // Cancelling leaves it in the queue, where Dispatch skips it, so a later "recording" reply
        // goes to the next waiter.
        failed.TrySetCanceled();
        // Neither the confirming status nor a refusal came within three seconds.
        if (done != started.Task) throw new TimeoutException("O serviço não confirmou a gravação.");
    }

    /// <summary>
    /// A reply without endpoints gives an empty list.
    /// </summary>
    public async Task<List<ObservedEndpoint>> StopRecordingAsync() =>
        (await RequestAsync(new PipeRequest("record-stop"), "recording", ReplyTimeout)).Endpoints ?? new();

    public async Task<string?> RunElevatedAsync(string action, string? script = null, string? json = null)
    {
        var reply = await RequestAsync(new PipeRequest("elevated", Action: action, Script: script, Json: json), "elevated", TimeSpan.FromMinutes(3));
        // A reply with Error set becomes an InvalidOperationException; otherwise Result is
        // returned, possibly null.
        return reply.Error is { } error ? throw new InvalidOperationException(error) : reply.Result;
    }

    public async Task<string> ConnectRoomAsync(RoomConnectCommand command)
    {
        var reply = await RequestAsync(new PipeRequest("room-connect", Room: command), "room-result", RoomTimeout);
        return string.IsNullOrEmpty(reply.Result) ? null! : reply.Result;
    }

    private async Task<PipeEvent> RequestAsync(PipeRequest request, string replyType, TimeSpan timeout)
    {
        // Registered before the send, so a reply that arrives before the await still finds its
        // waiter.
        var reply = Wait(replyType);
        await SendAsync(request);
        try { return await reply.Task.WaitAsync(timeout); }
        catch (TimeoutException)
        {
            // Marked done, so the late reply of this type goes to the next waiter instead.
            reply.TrySetCanceled();
            throw new TimeoutException("O serviço do BelneNia não respondeu.");
        }
    }

    private TaskCompletionSource<PipeEvent> Wait(string type)
    {
        var tcs = new TaskCompletionSource<PipeEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiters.GetOrAdd(type, _ => new()).Enqueue(tcs);
        // Once the read loop has ended no event can arrive, so the waiter fails at once instead of
        // waiting out its timeout.
        if (_readLoop is { IsCompleted: true }) tcs.TrySetException(new IOException("O serviço do BelneNia fechou a conexão."));
        return tcs;
    }

    private async Task SendAsync(PipeRequest request)
    {
        // Serialized before taking the lock, so only the write and flush are serialized.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, EnginePipe.Json) + "\n");
        await _write.WaitAsync();
        try
        {
            await _pipe.WriteAsync(bytes);
            await _pipe.FlushAsync();
        }
        // A pipe the service closed answers as the read loop does, not with the socket's own error.
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            throw new IOException("O serviço do BelneNia fechou a conexão.", e);
        }
        finally { _write.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            using var reader = new StreamReader(_pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            // A null line means the service closed its end; the loop then ends normally and falls
            // through to the cleanup below.
            while (await reader.ReadLineAsync() is { } line)
            {
                PipeEvent? e;
                // A line that isn't valid JSON is skipped, so one bad message does not end the
                // connection.
                try { e = JsonSerializer.Deserialize<PipeEvent>(line, EnginePipe.Json); }
                catch (JsonException) { continue; }
                if (e is not null) Dispatch(e);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        // The service went away: every waiter fails and the UI sees the engine idle.
        foreach (var queue in _waiters.Values)
            while (queue.TryDequeue(out var waiter))
                waiter.TrySetException(new IOException("O serviço do BelneNia fechou a conexão."));
        // Covers a pipe that closes before hello, so TryConnectAsync stops waiting.
        _hello.TrySetException(new IOException("O serviço do BelneNia fechou a conexão."));
        // Reached when the pipe closes or is disposed, so subscribers also get this final status
        // after DisposeAsync.
        Status = new EngineStatus(EngineState.Idle, "O serviço do BelneNia foi encerrado.", IsError: true, ErrorCode: EngineError.Failed);
        StatusChanged?.Invoke(Status);
    }

    private void Dispatch(PipeEvent e)
    {
        if (e.Status is { } status)
        {
            Status = status;
            // A status that names an exe confirms a pending recording start; TrySetResult makes
            // repeated statuses do nothing further.
            if (status.RecordingExe is not null) _recordingStarted?.TrySetResult();
            // Hello carries the initial state: it updates the properties but raises no events.
            if (e.Type != "hello") StatusChanged?.Invoke(status);
        }
        if (e.Room is { } room)
        {
            RoomStatus = room;
            if (e.Type != "hello") RoomChanged?.Invoke(room);
        }
        switch (e.Type)
        {
            case "hello":
                ServiceVersion = e.ServiceVersion;
                _hello.TrySetResult();
                break;
            case "fps":
                FpsChanged?.Invoke(e.Fps);
                break;
            default:
                // Waiters that timed out or were cancelled refuse TrySetResult and are dropped,
                // and the first live one takes the event. An event type with no waiter is
                // discarded.
                if (_waiters.TryGetValue(e.Type, out var queue))
                    while (queue.TryDequeue(out var waiter))
                        if (waiter.TrySetResult(e)) break;
                break;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync();
        // Disposing the pipe makes the read loop end, so awaiting it waits for its cleanup and
        // final StatusChanged.
        if (_readLoop is not null) await _readLoop;
    }
}
