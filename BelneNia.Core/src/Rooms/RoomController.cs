/*
 * Puts this PC into a server-managed room and keeps it there. ConnectAsync asks the API for a
 * session and picks a link: a hub hosted on this PC, a direct dial to the host, or the fallback
 * relay. It then starts the tunnel through the factory, stores the session fields and starts a
 * one-second timer. Each tick republishes the status, and once per HeartbeatInterval it sends a
 * heartbeat that either refreshes the tunnel's peers and ports or ends the session. Connect and
 * disconnect are serialized by _gate, and StopCoreAsync tears down the tunnel, hub and API client
 * in that order.
 */
using System.Diagnostics;
using BelneNia.Core.Api;
using BelneNia.Core.Config;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Connects and disconnects this PC to a room, owns the heartbeat and keeps the in-room view fresh.
/// </summary>
public sealed class RoomController : IDisposable
{
    /// <summary>
    /// Called once per connect, so each session owns its own API client, which is disposed on
    /// failure or on stop.
    /// </summary>
    private readonly Func<BelneNiaApiClient> _apiFactory;
    private readonly RoomTunnelFactory _factory;
    private readonly Action<string> _log;
    /// <summary>
    /// Only one connect or disconnect runs at a time; StopCoreAsync is only called while this is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _status only; StatusChanged is raised outside the lock.
    /// </summary>
    private readonly object _statusLock = new();

    private IRoomTunnel? _tunnel;
    private BelneNiaApiClient? _api;
    private Guid _sessionId;
    private int _roomId;
    private DateTimeOffset _connectedAt;
    private Timer? _statsTimer;
    /// <summary>
    /// Stopwatch timestamp that Tick compares against HeartbeatInterval.
    /// </summary>
    private long _lastHeartbeat;
    private RoomHubHost? _hub;
    private RoomStatus _status = RoomStatus.Idle;
    private string _roomName = "";
    private string _relayName = "";
    private string _ip = "";
    /// <summary>
    /// Holds the server's link value or "fallback"; it picks the connected text and whether relay
    /// RTT is reported.
    /// </summary>
    private string _link = "relay";
    /// <summary>
    /// 0/1 flag set with Interlocked; a tick arriving while the previous tick's work still runs is
    /// skipped.
    /// </summary>
    private int _ticking;

    public RoomController(Func<BelneNiaApiClient> apiFactory, RoomTunnelFactory factory, Action<string>? log = null)
    {
        _apiFactory = apiFactory;
        _factory = factory;
        _log = log ?? (_ => { });
    }

    public event Action<RoomStatus>? StatusChanged;

    /// <summary>
    /// Only checked on the one-second tick, so with 10 seconds a heartbeat goes out roughly every
    /// tenth tick.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds tunnel.StartAsync; when it elapses the user sees the "server did not respond"
    /// message.
    /// </summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan DirectTimeout { get; init; } = TimeSpan.FromSeconds(7);
    public bool DiscoverNat { get; init; } = true;

    /// <summary>Handed to the hub this PC hosts; receives the local port the hub listens on.</summary>
    public Action<int>? HubPortReady { get; set; }

    public bool HubAnnounceLoopback { get; init; }

    /// <summary>Skips the direct dial so the client always goes through the reserve link.</summary>
    public bool SkipDirect { get; init; }

    public RoomStatus Status
    {
        get { lock (_statusLock) return _status; }
    }

    /// <summary>
    /// Stores the new status, then raises StatusChanged; handler exceptions are logged so they
    /// cannot break a connect or a teardown.
    /// </summary>
    private void Set(RoomStatus s)
    {
        lock (_statusLock) _status = s;
        try { StatusChanged?.Invoke(s); } catch (Exception ex) { _log("Erro avisando estado da sala: " + ex.Message); }
    }

    /// <returns>An error message, or null on success.</returns>
    public async Task<string?> ConnectAsync(RoomConnectCommand cmd)
    {
        // Waits without a timeout, so a disconnect requested mid-connect runs after the connect
        // finishes.
        await _gate.WaitAsync();
        try
        {
            // Asking again for the current room succeeds without doing anything; a different room
            // first stops the current session and notifies the server.
            if (_tunnel is not null && _roomId == cmd.RoomId) return null;
            if (_tunnel is not null) await StopCoreAsync(null, notifyServer: true);

            var api = _apiFactory();
            api.AccessToken = cmd.AccessToken;
            api.DeviceId = cmd.DeviceId;
            api.AppVersion = cmd.AppVersion;

            Set(new RoomStatus(RoomState.Connecting, "Entrando na sala...", false, cmd.RoomId));

            RoomConnectResponse conn;
            // If the server refuses, the new client is disposed, the status goes Idle with the
            // error flag set, and the message is returned.
            try { conn = await api.ConnectRoomAsync(cmd.RoomId, new RoomConnectRequest(cmd.RegionId)); }
            catch (ApiException ex) { api.Dispose(); Set(new RoomStatus(RoomState.Idle, ex.Message, true, cmd.RoomId)); return ex.Message; }

            // Built from the server's answer; the hub and direct branches overwrite its endpoint,
            // and fallback replaces it entirely.
            var relay = new RelayServer
            {
                Id = $"room-{cmd.RoomId}",
                Name = conn.RelayName,
                Host = conn.RelayHost,
                Port = conn.RelayPort,
                Token = conn.Ticket,
                SessionKey = conn.SessionKey,
                UseDirect = true,
                PathMode = "direto",
            };

            // Which way did the session end up going.
            RoomHubHost? hub = null;
            // Starts as the server's choice and becomes "fallback" only when the direct dial
            // yields nothing.
            var link = conn.Link;

            try
            {
                if (conn.Link == "hub")
                {
                    Set(new RoomStatus(RoomState.Connecting, "Abrindo a sala no seu PC...", false, cmd.RoomId));
                    hub = new RoomHubHost(api, cmd.RoomId, conn.SessionId, conn.HubSecret!, conn.Ticket, _log)
                    {
                        DiscoverNat = DiscoverNat,
                        PortReady = HubPortReady,
                        AnnounceLoopback = HubAnnounceLoopback,
                    };
                    // The hub gets a fixed 15 seconds, independent of StartTimeout.
                    using var hcts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await hub.StartAsync(hcts.Token);

                    // From here the tunnel behaves exactly like a relay session, just against our own port.
                    relay.Host = "127.0.0.1";
                    relay.Port = hub.Port;
                    relay.Name = "Seu PC (host)";
                }
                else if (conn.Link == "direct")
                {
                    Set(new RoomStatus(RoomState.Connecting, "Ligando direto no PC do host...", false, cmd.RoomId));
                    // With SkipDirect the result is null, which leads straight to the fallback;
                    // missing host endpoints count as an empty list.
                    var got = SkipDirect ? null : await HostDialer.DialAsync(api, cmd.RoomId, conn.SessionId, conn.Ticket, conn.SessionKey,
                        conn.HostEndpoints ?? Array.Empty<string>(), DirectTimeout, _log, discover: DiscoverNat);

                    if (got is not null)
                    {
                        relay.Host = got.Host.Address.ToString();
                        relay.Port = got.Host.Port;
                        relay.FixedEndPoint = got.Host;
                        relay.PreboundSocket = got.Socket;   // keep the punched port so the tunnel inherits it
                        relay.Name = "PC do host";
                    }
                    else
                    {
                        Set(new RoomStatus(RoomState.Connecting, "Sem conexão direta. Entrando pela reserva do BelneNia...", false, cmd.RoomId));
                        // Asks the server for relay details for the same session id.
                        var fb = await api.RoomFallbackAsync(cmd.RoomId, new RoomSessionRequest(conn.SessionId));
                        relay = new RelayServer
                        {
                            Id = $"room-{cmd.RoomId}",
                            Name = fb.RelayName,
                            Host = fb.RelayHost,
                            Port = fb.RelayPort,
                            Token = fb.Ticket,
                            SessionKey = fb.SessionKey,
                            UseDirect = true,
                            PathMode = "direto",
                        };
                        link = "fallback";
                    }
                }
            }
            catch (Exception ex)
            {
                // Undoes everything acquired so far and tells the server the session is over,
                // ignoring errors. ApiException messages are shown as they are; other errors get a
                // prefix.
                if (hub is not null) await hub.DisposeAsync();
                relay.PreboundSocket?.Dispose();
                try { await api.DisconnectRoomAsync(cmd.RoomId, conn.SessionId); } catch { }
                api.Dispose();
                var msg = ex is ApiException ? ex.Message : "Não foi possível abrir a sala: " + ex.Message;
                Set(new RoomStatus(RoomState.Idle, msg, true, cmd.RoomId));
                return msg;
            }

            // Own address, prefix, allowed ports, open mode and the initial peers, excluding this
            // PC's own address.
            var options = new RoomTunnelOptions(
                conn.RoomName,
                RoomNet.Parse(conn.Ip),
                (byte)conn.Prefix,
                PortSet.Parse(conn.AllowedPorts),
                conn.OpenMode,
                ParsePeers(conn.Peers, conn.Ip));

            IRoomTunnel? tunnel = null;
            try
            {
                // If the factory throws, tunnel stays null and only the other resources are
                // released.
                tunnel = _factory(options, relay, _log);
                using var cts = new CancellationTokenSource(StartTimeout);
                await tunnel.StartAsync(cts.Token);
            }
            catch (Exception ex)
            {
                tunnel?.Dispose();
                // A punched socket the tunnel never took is closed here too.
                relay.PreboundSocket?.Dispose();
                if (hub is not null) await hub.DisposeAsync();
                try { await api.DisconnectRoomAsync(cmd.RoomId, conn.SessionId); } catch { }
                api.Dispose();
                // A cancellation here means StartTimeout elapsed before the tunnel came up.
                var err = ex is OperationCanceledException
                    ? "O servidor da sala não respondeu. Tente de novo."
                    : "Não foi possível abrir a LAN da sala: " + ex.Message;
                Set(new RoomStatus(RoomState.Idle, err, true, cmd.RoomId));
                return err;
            }

            // The fields are assigned only after the tunnel has started, so Tick and
            // HeartbeatAsync never see a half-built session.
            _tunnel = tunnel;
            _hub = hub;
            _link = link;
            // When the hub ends, the whole session is disconnected.
            if (hub is not null) hub.Ended += OnHubEnded;
            _api = api;
            _sessionId = conn.SessionId;
            _roomId = cmd.RoomId;
            _roomName = conn.RoomName;
            _relayName = relay.Name;
            _ip = conn.Ip;
            _connectedAt = DateTimeOffset.UtcNow;
            tunnel.Rejected += OnRejected;

            // Counting from now puts the first heartbeat one full interval after connecting.
            _lastHeartbeat = Stopwatch.GetTimestamp();
            _statsTimer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            _log($"Na sala {conn.RoomName} como {conn.Ip} (via {relay.Name}, {link}).");
            PublishConnected(ConnectedText());
            return null;
        }
        finally { _gate.Release(); }
    }

    private static List<uint> ParsePeers(IEnumerable<string> peers, string me) =>
        peers.Where(p => p != me).Select(p => { try { return RoomNet.Parse(p); } catch { return 0u; } })
            .Where(p => p != 0).Distinct().ToList();

    private void PublishConnected(string message)
    {
        // Reads the field once, so a concurrent stop cannot null it mid-call; with no session
        // nothing is published.
        var tunnel = _tunnel;
        if (tunnel is null) return;
        var stats = tunnel.GetStats();
        var hub = _hub;
        // Relay RTT is left out for hub links, and the hub figures are 0/false when no hub runs.
        Set(new RoomStatus(RoomState.Connected, message, false, _roomId, _roomName, _ip, _relayName, _connectedAt,
            stats.Peers, stats.BytesUp, stats.BytesDown, stats.Blocked,
            _link == "hub" ? null : stats.RelayRttMs,
            _link, hub?.DirectMembers ?? 0, hub?.UplinkActive ?? false));
    }

    private string ConnectedText() => _link switch
    {
        "hub" => "Sala aberta no seu PC. Os amigos ligam direto em você.",
        "direct" => "Conectado direto no PC do host.",
        "fallback" => "Conectado pela reserva do BelneNia (sem conexão direta com o host).",
        _ => "Conectado à sala.",
    };

    /// <summary>
    /// Fire-and-forget; DisconnectAsync waits for the gate itself.
    /// </summary>
    private void OnHubEnded(string message) => _ = DisconnectAsync(message);

    private void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        // Runs the work off the timer thread so awaiting the heartbeat does not block it; the flag
        // is cleared in finally even on error.
        _ = Task.Run(async () =>
        {
            try
            {
                if (_tunnel is null) return;
                PublishConnected(ConnectedText());
                if (Stopwatch.GetElapsedTime(_lastHeartbeat) >= HeartbeatInterval)
                {
                    // Updated before the await, so a failed heartbeat also waits a full interval
                    // before the next try.
                    _lastHeartbeat = Stopwatch.GetTimestamp();
                    await HeartbeatAsync();
                }
            }
            catch (Exception ex) { _log("Sala: " + ex.Message); }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        });
    }

    private async Task HeartbeatAsync()
    {
        // Snapshots the fields so a concurrent stop cannot null them mid-call.
        var api = _api;
        var tunnel = _tunnel;
        if (api is null || tunnel is null) return;

        var stats = tunnel.GetStats();
        RoomHeartbeatResponse res;
        try
        {
            res = await api.RoomHeartbeatAsync(_roomId, new RoomHeartbeatRequest(
                _sessionId,
                stats.Peers?.Select(p => new RoomPeerReport(p.Ip, p.RttMs, p.LossPercent)).ToList(),
                stats.BytesUp, stats.BytesDown, stats.Blocked));
        }
        catch (ApiException ex) when (ex.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            await DisconnectAsync(ex.Message);
            return;
        }
        catch (ApiException)
        {
            return;
        }

        // The server ended the session; its message is shown, or a default if it sent none.
        if (!res.Active)
        {
            await DisconnectAsync(res.Message ?? "Você saiu da sala.");
            return;
        }

        // Pushes the server's current peers, ports and open mode into the running tunnel.
        tunnel.Update(ParsePeers(res.Peers ?? Array.Empty<string>(), _ip), PortSet.Parse(res.AllowedPorts), res.OpenMode);
    }

    private void OnRejected() => _ = DisconnectAsync("O servidor encerrou sua conexão com a sala.");

    public async Task DisconnectAsync(string? message = null)
    {
        await _gate.WaitAsync();
        try { await StopCoreAsync(message, notifyServer: true); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync(string? message, bool notifyServer)
    {
        // Stopped first so no new tick publishes during teardown.
        _statsTimer?.Dispose();
        _statsTimer = null;

        // Exchange hands each resource to exactly one caller; a later stop finds nulls and only
        // touches the status.
        var tunnel = Interlocked.Exchange(ref _tunnel, null);
        var hub = Interlocked.Exchange(ref _hub, null);
        var api = Interlocked.Exchange(ref _api, null);

        if (tunnel is not null)
        {
            // Unhooked before disposal so events raised from here on no longer start another
            // disconnect.
            tunnel.Rejected -= OnRejected;
            tunnel.Dispose();
            _log("Saiu da LAN da sala.");
        }
        if (hub is not null)
        {
            hub.Ended -= OnHubEnded;
            try { await hub.DisposeAsync(); } catch (Exception ex) { _log("Hub: " + ex.Message); }
            _log("Sala fechada no seu PC.");
        }
        if (api is not null)
        {
            if (notifyServer)
            {
                // Best-effort notice; failures are swallowed so teardown always completes.
                try { await api.DisconnectRoomAsync(_roomId, _sessionId); } catch { }
            }
            api.Dispose();
        }

        // Idle is published only if a session was torn down or the status was not already Idle;
        // passing a message marks it as an error.
        if (tunnel is not null || Status.State != RoomState.Idle)
            Set(new RoomStatus(RoomState.Idle, message ?? "Fora da sala.", message is not null, _roomId));
    }

    public void Dispose()
    {
        // Blocks for up to 3 seconds; if the disconnect takes longer, it keeps running after
        // Dispose returns.
        try { DisconnectAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
    }
}
