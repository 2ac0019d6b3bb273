/*
 * Runs a named-pipe server that lets any number of app processes talk to the engine at once,
 * exchanging newline-delimited JSON with each. An accept loop creates a fresh pipe instance for
 * every caller, adds the client to a shared, lock-guarded list, and starts a serve loop for it.
 * That loop sends a "hello" and then dispatches commands to the connection controller, the room
 * controller, recording, elevated actions or the FPS monitor until the client goes away. Status
 * changes and FPS readings are sent to a snapshot of the list. A one-second timer tears down the
 * connection and any room once no client has been connected for longer than OrphanTimeout.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace BelneNia.Core.Engine;

/// <summary>
/// Named pipe server at //./pipe/BelneNia.Engine.v1 — JSON lines both ways.
///   UI -> engine: connect / disconnect / cancel / status
///   engine -> UI: hello / status
/// Several clients may be connected at the same time, so several apps can be open.
/// </summary>
public sealed class EnginePipeServer : IAsyncDisposable
{
    private readonly ConnectionController _controller;
    private readonly Rooms.RoomController? _rooms;
    private readonly Func<NamedPipeServerStream> _createPipe;
    private readonly Action<string> _log;
    private readonly string _version;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Shared by the accept loop, the serve loops, the broadcasts and the timer, so every read or
    /// write of it takes a lock on the list itself.
    /// </summary>
    private readonly List<Client> _clients = new();
    private Task? _acceptLoop;
    /// <summary>
    /// Stays null until a client has connected and then left, so an engine started with no app ever
    /// connecting is never treated as orphaned.
    /// </summary>
    private DateTime? _orphanSince;
    private Timer? _orphanTimer;

    /// <summary>
    /// How long to tolerate zero app connections before killing the VPN.
    /// Generous on purpose: the UI spawns the engine hidden in the
    /// background and starts a connection *before* the tray's pipe client
    /// is up, and it restarts the whole process on a routing change.
    /// </summary>
    public TimeSpan OrphanTimeout { get; init; } = TimeSpan.FromSeconds(20);

    public EnginePipeServer(
        ConnectionController controller,
        Func<NamedPipeServerStream>? createPipe = null,
        Action<string>? log = null,
        string version = "1.0.0",
        string pipeName = EnginePipe.Name,
        Rooms.RoomController? rooms = null)
    {
        _controller = controller;
        _rooms = rooms;
        if (rooms != null) rooms.StatusChanged += BroadcastRoom;
        // MaxAllowedServerInstances lets the accept loop open a new instance while earlier ones
        // are still serving clients.
        _createPipe = createPipe ?? (() => new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous));
        // A no-op logger, so the rest of the class can call _log without null checks.
        _log = log ?? (_ => { });
        _version = version;
        // Subscribed here rather than in Start, so status changes before Start are sent to an
        // empty client list.
        _controller.StatusChanged += Broadcast;
    }

    public int ClientCount { get { lock (_clients) return _clients.Count; } }

    public void Start()
    {
        // The task is kept so DisposeAsync can wait for the loop to finish after cancelling it.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        // The first orphan check runs one second after Start, then once a second.
        _orphanTimer = new Timer(_ => CheckOrphan(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // Each FPS reading is sent to every connected client without awaiting, so a slow client
        // does not delay the others.
        PresentMonHost.Instance.FpsChanged += fps =>
        {
            List<Client> snapshot;
            lock (_clients) snapshot = _clients.ToList();
            foreach (var c in snapshot)
                _ = c.SendAsync(new PipeEvent("fps", Fps: fps));
        };
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Each pass waits on a new instance; a connected one is handed to a Client and the
                // next pass opens another for the next caller.
                pipe = _createPipe();
                await pipe.WaitForConnectionAsync(ct);
            }
            // The instance that never got a client is disposed, so its handle and slot are freed.
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                _log("Pipe: " + ex.Message);
                // A 500 ms pause after a failure keeps the loop from spinning, and cancellation
                // during the pause ends the loop.
                try { await Task.Delay(500, ct); } catch { break; }
                continue;
            }

            var client = new Client(pipe!);
            lock (_clients) _clients.Add(client);
            // Any new client stops the orphan clock.
            _orphanSince = null;
            _ = Task.Run(() => ServeAsync(client, ct));
            // Ownership of the pipe has passed to the Client, which disposes it when its serve
            // loop ends.
            pipe = null;
        }
    }

    private async Task ServeAsync(Client client, CancellationToken ct)
    {
        try
        {
            // The hello gives the client the current status, version and room state without it
            // having to ask.
            await client.SendAsync(new PipeEvent("hello", _controller.Status,
                ServiceVersion: _version, Room: _rooms?.Status));
            // leaveOpen keeps the pipe alive when the reader is disposed, because Client.Dispose
            // owns closing it.
            using var reader = new StreamReader(client.Pipe, Encoding.UTF8,
                detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            while (!ct.IsCancellationRequested)
            {
                string? line = await ReadLineAsync(reader, ct);
                // Null means the client closed the pipe with no partial line pending.
                if (line == null) break;
                PipeRequest? req;
                try { req = JsonSerializer.Deserialize<PipeRequest>(line, EnginePipe.Json); }
                catch (JsonException) { continue; }   // one bad line must not drop the client
                if (req == null) continue;

                // Commands with no matching case, or whose guard fails, such as a connect without
                // an access token, are ignored.
                switch (req.Cmd)
                {
                    case "connect" when req.Connect is { AccessToken.Length: > 0 } c:
                        // Connect runs off the read loop so a slow connect does not block later
                        // commands like "cancel".
                        _ = Task.Run(() => _controller.ConnectAsync(c));
                        break;
                    case "cancel":
                        _controller.Cancel();
                        break;
                    case "apps":
                        // Unlike connect, this is awaited inline, and the reply carries an empty
                        // string when the controller returns null.
                        var sel = await _controller.SetAppsAsync(
                            req.AppIds ?? Array.Empty<int>(), req.AppRegions);
                        await client.SendAsync(new PipeEvent("apps", Result: sel ?? ""));
                        break;
                    case "disconnect":
                        _ = Task.Run(() => _controller.DisconnectAsync("Desconectado."));
                        break;
                    case "status":
                        await client.SendAsync(new PipeEvent("status", _controller.Status));
                        if (_rooms != null)
                            await client.SendAsync(new PipeEvent("room", Room: _rooms.Status));
                        break;
                    // The room result is sent only to the client that asked, together with the
                    // room status at that moment.
                    case "room-connect" when req.Room is { AccessToken.Length: > 0 } rc && _rooms != null:
                        _ = Task.Run(async () =>
                        {
                            string? result = await _rooms.ConnectAsync(rc);
                            await client.SendAsync(new PipeEvent("room-result", Result: result ?? "",
                                Room: _rooms.Status));
                        });
                        break;
                    case "room-disconnect" when _rooms != null:
                        _ = Task.Run(() => _rooms.DisconnectAsync(null));
                        break;
                    // A successful start sends no reply; only a failure is reported back.
                    case "record-start" when req.Exe is { Length: > 0 } exe:
                        try { _controller.StartRecording(exe); }
                        catch (Exception ex)
                        {
                            // Report the failure back to the app.
                            await client.SendAsync(new PipeEvent("recording", Error: ex.Message));
                        }
                        break;
                    case "record-stop":
                        await client.SendAsync(new PipeEvent("recording",
                            Endpoints: _controller.StopRecording()));
                        break;
                    case "elevated" when req.Action is { Length: > 0 } action:
                        try
                        {
                            string output = await ElevatedActions.RunAsync(action, req.Script, req.Json);
                            await client.SendAsync(new PipeEvent("elevated", null, null, null, null, output));
                        }
                        catch (Exception ex)
                        {
                            await client.SendAsync(new PipeEvent("elevated", Error: ex.Message));
                        }
                        break;
                    case "fps-start":
                        PresentMonHost.Instance.Start();
                        break;
                    case "fps-stop":
                        PresentMonHost.Instance.Stop();
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Client went away.
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
            // For example, with two clients open, the first to leave leaves a count of one; the
            // second brings it to zero and starts the orphan clock.
            if (ClientCount == 0) _orphanSince = DateTime.UtcNow;
        }
    }

    // Reads one UTF-8 line, capped at 64 KB so a misbehaving client can't grow
    // memory unboundedly.
    private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken ct)
    {
        var sb = new StringBuilder();
        // One character at a time, so reading stops exactly at the newline and the length cap can
        // be checked before each append.
        var buf = new char[1];
        while (true)
        {
            int n = await reader.ReadAsync(buf.AsMemory(), ct);
            // At end of stream a partial last line is still returned; only an empty buffer yields
            // null.
            if (n == 0) return sb.Length > 0 ? sb.ToString() : null;
            // The '\n' is dropped, but a '\r' before it stays in the returned line.
            if (buf[0] == '\n') return sb.ToString();
            // The check comes before the append, so a line of exactly MaxLine characters is
            // accepted and one more throws, which ends the client's serve loop.
            if (sb.Length >= EnginePipe.MaxLine) throw new IOException("Mensagem grande demais.");
            sb.Append(buf[0]);
        }
    }

    private void Broadcast(EngineStatus status)
    {
        List<Client> snapshot;
        // Sending to a copy keeps the lock from being held while sends start.
        lock (_clients) snapshot = _clients.ToList();
        foreach (var c in snapshot) _ = c.SendAsync(new PipeEvent("status", status));
    }

    private void BroadcastRoom(Rooms.RoomStatus status)
    {
        List<Client> snapshot;
        lock (_clients) snapshot = _clients.ToList();
        foreach (var c in snapshot) _ = c.SendAsync(new PipeEvent("room", Room: status));
    }

    // Apps keep the link open, so an open connection with no pipe clients
    // means every app got closed — and nobody left to send "disconnect".
    // The timeout covers the grace period at startup where the UI is still
    // racing to reconnect after a routing restart.
    // Likewise, a room must be left when its app goes away.
    private void CheckOrphan()
    {
        // For example, with the default 20 s, if the last client left at 10:00:00 the check at
        // 10:00:21 sees 21 s, which is more than 20 s, and leaves a room that is not idle.
        if (_orphanSince is { } since && ClientCount == 0
            && DateTime.UtcNow - since > OrphanTimeout
            && _rooms is { Status.State: not Rooms.RoomState.Idle })
        {
            _log("Nenhum app aberto: saindo da sala.");
            _rooms.DisconnectAsync("O app foi fechado.");
        }

        if (_orphanSince is { } since2 && ClientCount == 0
            && DateTime.UtcNow - since2 > OrphanTimeout
            && _controller.Status.State is not EngineState.Idle)
        {
            // Clearing the clock means this disconnect fires once, until another client connects
            // and leaves again.
            _orphanSince = null;
            _log("Nenhum app aberto: encerrando a conexão.");
            _controller.DisconnectAsync("O app foi fechado.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new broadcasts from reaching clients that are about to be
        // disposed.
        _controller.StatusChanged -= Broadcast;
        if (_rooms != null) _rooms.StatusChanged -= BroadcastRoom;
        _cts.Cancel();
        _orphanTimer?.Dispose();
        lock (_clients)
        {
            // Disposing the pipes makes pending reads in the serve loops fail, which ends them.
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
        if (_acceptLoop != null)
        {
            // Errors from the cancelled accept loop are swallowed so disposal always finishes.
            try { await _acceptLoop; } catch { /* cancelled */ }
        }
        _cts.Dispose();
    }

    private sealed class Client : IDisposable
    {
        /// <summary>
        /// Allows one write at a time per client, so replies and broadcasts sent concurrently never
        /// interleave their bytes on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _write = new(1, 1);

        public Client(NamedPipeServerStream pipe) => Pipe = pipe;

        public NamedPipeServerStream Pipe { get; }

        public async Task SendAsync(PipeEvent e)
        {
            // Serializing before taking the semaphore keeps the locked section down to the write
            // and flush; the trailing newline frames the message.
            var bytes = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(e, EnginePipe.Json) + "\n");
            await _write.WaitAsync();
            try
            {
                await Pipe.WriteAsync(bytes);
                await Pipe.FlushAsync();
            }
            catch
            {
                // Client gone; the receive loop will notice and clean up.
            }
            finally { _write.Release(); }
        }

        public void Dispose()
        {
            // Errors from an already broken pipe are ignored during disposal.
            try { Pipe.Dispose(); } catch { }
        }
    }
}
