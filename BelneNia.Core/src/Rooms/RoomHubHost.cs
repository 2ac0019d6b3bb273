using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;
using BelneNia.Core.Relaying;
using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Hub da sala: um RelayHost com porta fixa e alcançável pela internet, escutando a reserva inteira da sala e
/// retransmitindo entre os amigos sem criar túnel nenhum — o caminho mais curto que existe.
/// O endereço que os amigos usam é descoberto automaticamente: o IP da máquina, a porta aberta no roteador
/// (UPnP), o endereço público visto por servidores STUN, ou, no pior caso, o da ponte do BelneNia.
/// A ponte só abre quando alguém precisa dela (a sala avisa); sem nenhum amigo conectado até o hub é enxuto.
/// </summary>
public sealed class RoomHubHost : IAsyncDisposable
{
    /// <summary>
    /// Fixed so it can be forwarded on the router and allow-listed. If it is taken, StartAsync
    /// falls back to an ephemeral port.
    /// </summary>
    public const int PreferredPort = 47820;
    /// <summary>
    /// OnRaw absorbs these when they arrive. Only the outgoing copies matter, because they open the
    /// friend's NAT mapping.
    /// </summary>
    public static readonly byte[] PunchPayload = "NLAG-PUNCH"u8.ToArray();   // sonda de NAT

    private readonly BelneNiaApiClient _api;
    private readonly int _roomId;
    private readonly Guid _sessionId;
    private readonly Guid _roomKey;          // identificador da sala na ponte (vem do hostTicket)
    private readonly string _secret;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();

    private RelayHost? _hub;
    private Upnp.Mapping? _upnp;
    private IPEndPoint? _public;             // endereço público do hub (STUN), se descoberto
    private RelayTunnel? _uplink;            // ponte até o relay, aberta sob demanda
    private Task? _loop;
    /// <summary>
    /// Set to 1 while OpenUplinkAsync runs. It is swapped atomically, so overlapping polls start at
    /// most one open.
    /// </summary>
    private int _uplinkOpening;
    private readonly object _stunLock = new();
    private readonly Dictionary<string, TaskCompletionSource<IPEndPoint?>> _stunWaits = new();   // transação -> resposta
    /// <summary>
    /// Time of the last poll that asked for the uplink. The uplink closes only once this is more
    /// than 2 minutes old.
    /// </summary>
    private DateTime _uplinkWantedAt = DateTime.MinValue;

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(1500);
    public bool DiscoverNat { get; init; } = true;                           // desligue lá fora / em rede fechada

    public RoomHubHost(BelneNiaApiClient api, int roomId, Guid sessionId, string hubSecret, string hostTicket,
                       Action<string>? log = null)
    {
        _api = api;
        _roomId = roomId;
        _sessionId = sessionId;
        _secret = hubSecret;
        // The ticket's signature is not checked here. The key is used to match this room's packets
        // on the uplink path.
        _roomKey = RelayTicket.ReadUnverified(hostTicket)?.RoomId ?? Guid.Empty;
        _log = log ?? (_ => { });
    }

    /// <summary>Porta em que está escutando (0 antes do start).</summary>
    public int Port => _hub?.BoundPort ?? 0;

    /// <summary>
    /// Anuncia também o 127.0.0.1 — deixa o próprio dono hospedar e jogar com os amigos.
    /// </summary>
    public bool AnnounceLoopback { get; init; }

    public bool UplinkActive => _uplink != null;
    public string? PublicEndpoint => _public?.ToString();
    public bool PortMapped => _upnp != null;
    /// <summary>Quantos amigos estão conectados direto no hub (sem ponte).</summary>
    public int DirectMembers => _hub?.RoomSessions().Count(s => !IPAddress.IsLoopback(s.SomePath.Address)) ?? 0;

    /// <summary>Disparado quando a sala acabou — a UI mostra e fecha o overlay.</summary>
    public event Action<string>? Ended;

    /// <summary>Avisa o dono a porta escolhida — a thread de UI atualiza a tela (endpoints, abertura de portas).</summary>
    public Action<int>? PortReady { get; init; }

    public async Task StartAsync(CancellationToken ct)
    {
        // Porta fixa e conhecida: pode ser aberta no roteador e vai para uma allow-list de firewall. Se ocupada,
        // escolhe uma efêmera.
        try { _hub = new RelayHost(PreferredPort, _secret, new NullPacketDevice(), null, m => _log("[hub] " + m)); }
        catch (SocketException) { _hub = new RelayHost(0, _secret, new NullPacketDevice(), null, m => _log("[hub] " + m)); }
        // o que chega antes de um login fica aqui — sondas de NAT e respostas de STUN
        _hub.RawFilter = OnRaw;
        // Game packets with no local destination go to OnExternal, which sends them up the uplink
        // when it is open.
        _hub.RoomExternal = OnExternal;
        _hub.Start();
        // The hub is already listening, so a failing UI callback is logged instead of aborting
        // start.
        try { PortReady?.Invoke(Port); } catch (Exception e) { _log("Firewall: " + e.Message); }
        _log($"Hub da sala escutando na porta UDP {Port}.");

        if (DiscoverNat)
        {
            // UPnP e STUN em paralelo, com teto curto: não pode segurar o início da sala.
            var upnp = Upnp.MapAsync(Port, "BelneNia sala", TimeSpan.FromSeconds(4), _log);
            var stun = DiscoverPublicAsync(TimeSpan.FromSeconds(2));
            // WaitAsync throws on the 5 s cap or on cancellation. ContinueWith swallows that, so
            // start always goes on with whatever finished.
            await Task.WhenAll(upnp, stun).WaitAsync(TimeSpan.FromSeconds(5), ct).ContinueWith(_ => { });
            // Only completed results are taken. A late UPnP or STUN task keeps running and is
            // ignored.
            if (upnp.IsCompletedSuccessfully) _upnp = upnp.Result;
            if (stun.IsCompletedSuccessfully) _public = stun.Result;
            _log("Hub: " + (_upnp != null ? $"porta {Port} aberta no roteador (UPnP)" : "roteador sem UPnP")
                         + (_public != null ? $", endereço público {_public}" : ", sem resposta do STUN") + ".");
        }
        await PollOnceAsync(ct);   // primeiro contato logo de cara: os amigos já recebem os endpoints
        // The loop runs on _cts, not ct, so it lives until DisposeAsync rather than until the
        // start token.
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>
    /// Os endereços deste hub, do mais direto para o menos direto (no máximo 8).
    /// </summary>
    public List<string> Endpoints()
    {
        var port = Port;
        var list = new List<string>();
        // The list order is the preference order: local addresses, then the router mapping, then
        // the STUN address.
        foreach (var ip in LocalNet.Addresses())
            list.Add($"{ip}:{port}");                                         // LAN / VPN — menor latência possível
        if (_upnp?.ExternalIp is { } ext)
            list.Add($"{ext}:{port}");
        if (_public != null)
            list.Add(_public.ToString());
        if (AnnounceLoopback)
            list.Insert(0, $"127.0.0.1:{port}");
        // Distinct drops repeats, such as a STUN address identical to the UPnP one when the router
        // keeps the port.
        return list.Distinct().Take(8).ToList();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Start has just run discovery, so refreshes begin 2 and 50 minutes from now, not on the
        // first tick.
        var lastStun = DateTime.UtcNow;
        var lastUpnp = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
            // Every error is logged and the loop goes on. Only cancellation of ct ends it.
            try
            {
                if (DiscoverNat && DateTime.UtcNow - lastStun > TimeSpan.FromMinutes(2))
                {
                    lastStun = DateTime.UtcNow;
                    var pub = await DiscoverPublicAsync(TimeSpan.FromSeconds(2));
                    _public = pub ?? _public;   // sem resposta: mantém o último endereço conhecido
                }
                // Only an existing mapping is renewed. A router that gave no mapping at start is
                // not asked again.
                if (DiscoverNat && _upnp != null && DateTime.UtcNow - lastUpnp > TimeSpan.FromMinutes(50))
                {
                    lastUpnp = DateTime.UtcNow;
                    var m = await Upnp.MapAsync(Port, "BelneNia sala", TimeSpan.FromSeconds(4), _log);
                    // A failed renewal keeps the previous mapping.
                    _upnp = m ?? _upnp;
                }
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) { _log("Hub: " + e.Message); }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        HubPollResponse resp;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each poll gets its own 8 s cap on top of the caller's token.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            resp = await _api.HubPollAsync(_roomId, new HubPollRequest(
                _sessionId, Endpoints(), DirectMembers, UplinkActive), cts.Token);
        }
        catch (ApiException e) when (e.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // The server refuses or no longer knows the room, so it is treated as ended.
            Ended?.Invoke(e.Message);
            return;
        }
        catch (ApiException) { return; }
        catch (HttpRequestException) { return; }

        // If the room is inactive, Ended fires and nothing else from this response is applied.
        if (!resp.Active) { Ended?.Invoke(resp.Message ?? "A sala foi fechada."); return; }

        // Sondagens: cada endereço do amigo recebe a sonda para abrir o NAT na direção certa.
        // Repete três vezes.
        foreach (var p in resp.Punches ?? Array.Empty<HubPunch>())
            foreach (var s in p.Endpoints)
                if (IPEndPoint.TryParse(s, out var to) && to.AddressFamily == AddressFamily.InterNetwork)
                    for (var i = 0; i < 3; i++)
                        _hub?.SendRaw(PunchPayload, to);

        // A allow-list do firewall é a lista de participações: quem saiu some da malha também ali.
        // Uma resposta sem a lista não derruba ninguém.
        var allowed = resp.Allowed?.ToHashSet();
        allowed?.Add(_sessionId);   // a própria sessão do dono (hospedar e jogar na mesma máquina)
        // Every session missing from the allow-list is dropped. The owner's id was added above, so
        // a player on the same machine stays.
        if (allowed != null && _hub?.KickExcept(allowed) is { } kicked and > 0)
            _log($"Hub: {kicked} conexão(ões) derrubada(s) pelo painel.");

        // A ponte: aberta só enquanto alguém precisa dela, fechada 2 minutos depois do último caso (evita
        // abrir/fechar a cada enquete quando só uma sessão ficou sem o caminho direto).
        if (resp.NeedsUplink) _uplinkWantedAt = DateTime.UtcNow;
        // Fire-and-forget. If the open fails, _uplink stays null and the next poll that still
        // needs the bridge tries again.
        if (resp.NeedsUplink && _uplink == null) _ = OpenUplinkAsync();
        else if (!resp.NeedsUplink && _uplink != null && DateTime.UtcNow - _uplinkWantedAt > TimeSpan.FromMinutes(2))
            CloseUplink("ninguém mais na reserva");
    }

    private async Task OpenUplinkAsync()
    {
        if (Interlocked.Exchange(ref _uplinkOpening, 1) == 1) return;
        RelayTunnel? tunnel = null;
        try
        {
            var access = await _api.RoomUplinkAsync(_roomId, new RoomSessionRequest(_sessionId), _cts.Token);
            tunnel = new RelayTunnel(new Config.RelayServer
            {
                Id = $"room-{_roomId}-ponte", Name = access.RelayName,
                Host = access.RelayHost, Port = access.RelayPort, Token = access.Ticket,
                SessionKey = access.SessionKey, UseDirect = true,
            }, null, true);
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                // Connecting is capped at 10 s and is also cancelled when the host is disposed.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                await tunnel.ConnectAsync(cts.Token);
            }
            // Handlers and _uplink are set only after the connect succeeds, so OnExternal never
            // writes to an unconnected tunnel.
            tunnel.PacketReceived += OnFromUplink;
            // Se o relay encerrar a ponte, abrimos uma nova na próxima enquete enquanto
            // alguém ainda precisar dela (a sala continua sem conexão direta).
            tunnel.Rejected += () => CloseUplink("o relay encerrou a ponte");
            _uplink = tunnel;
            _log($"Hub: ponte até {access.RelayName} aberta (amigos sem conexão direta passam por ela).");
        }
        catch (Exception e) when (!_cts.IsCancellationRequested) { _log("Hub: não foi possível abrir a ponte (" + e.Message + ")."); }
        catch { /* fechou o overlay */ }
        finally
        {
            // A tunnel that did not become the uplink is disposed, so its socket is not left open.
            if (!ReferenceEquals(tunnel, _uplink)) tunnel?.Dispose();
            Interlocked.Exchange(ref _uplinkOpening, 0);
        }
    }

    private void CloseUplink(string why)
    {
        // Taken atomically because Rejected, the poll and DisposeAsync can race. Only one of them
        // disposes the tunnel.
        var t = Interlocked.Exchange(ref _uplink, null);
        if (t == null) return;
        // Unhooked before Dispose so no packet is injected from a tunnel being torn down.
        t.PacketReceived -= OnFromUplink;
        t.Dispose();
        _log("Hub: ponte fechada (" + why + ").");
    }

    // pacote que veio pela ponte (de quem não tem o caminho direto): passa para a reserva local
    private void OnFromUplink(ReadOnlySpan<byte> ip)
        => _hub?.InjectRoomPacket(_roomKey, ip);

    // pacote de jogo que ninguém aqui conhece: se for desta sala e a ponte está aberta, sobe por ela
    private void OnExternal(Guid roomId, ReadOnlySpan<byte> ip)
    {
        // Packets of other rooms never go up this room's uplink.
        if (roomId != _roomKey) return;
        // Send errors are swallowed so a failing uplink throws nothing back into the hub.
        try { _uplink?.SendPacket(ip); } catch { }
    }

    // ---------------------------------------------------------------------- STUN (descoberta do endereço público)

    /// <summary>
    /// Pergunta o endereço público por STUN, usando a própria porta do hub (o que aparece é a porta pública que o
    /// port forwarding alcança). Responde null no prazo se a rede bloqueia saída UDP para servidores STUN.
    /// </summary>
    private async Task<IPEndPoint?> DiscoverPublicAsync(TimeSpan timeout)
    {
        // Queries leave through the hub's own socket, so the mapped port is the hub's. Replies
        // come back through OnRaw.
        var waits = new List<Task<IPEndPoint?>>();
        foreach (var (host, port) in Stun.Servers)
        {
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, default);
                if (addrs.Length == 0) continue;
                var req = Stun.BuildRequest(out var transactionId);
                // Asynchronous continuations keep the awaiting code from running inline inside
                // OnRaw.
                var tcs = new TaskCompletionSource<IPEndPoint?>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Hex string key, because byte arrays compare by reference.
                lock (_stunLock) _stunWaits[Convert.ToHexString(transactionId)] = tcs;
                _hub?.SendRaw(req, new IPEndPoint(addrs[0], port));
                waits.Add(tcs.Task);
            }
            catch { /* servidor STUN inalcançável: o próximo, ou fica sem endereço público */ }
        }
        if (waits.Count == 0) return null;

        // The deadline starts after the DNS lookups and sends, so the whole call can take longer
        // than timeout.
        var deadline = Task.Delay(timeout);
        while (waits.Count > 0)
        {
            var done = await Task.WhenAny(waits.Cast<Task>().Append(deadline));
            if (done == deadline) break;
            var t = (Task<IPEndPoint?>)done;
            waits.Remove(t);
            if (t.Result != null) return t.Result;
        }
        // With the waits cleared, late replies pass through OnRaw without effect.
        lock (_stunLock) _stunWaits.Clear();
        return null;
    }

    private bool OnRaw(ReadOnlySpan<byte> d, IPEndPoint from)
    {
        // Returning true means the packet is consumed; false hands it back to the hub.
        if (d.SequenceEqual(PunchPayload)) return true;   // sonda de NAT: absorve
        if (!Stun.IsStun(d)) return false;
        if (Stun.TryParseResponse(d, out var txid, out var mapped))
        {
            TaskCompletionSource<IPEndPoint?>? wait;
            lock (_stunLock) _stunWaits.Remove(Convert.ToHexString(txid), out wait);
            wait?.TrySetResult(mapped);
        }
        // Any STUN packet is consumed, even an unparsed one or one with an unknown transaction.
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first and await the loop, so no poll can reopen the uplink after it is closed.
        _cts.Cancel();
        if (_loop != null) { try { await _loop; } catch { } }
        CloseUplink("sala fechada");
        if (_hub != null) await _hub.DisposeAsync();
        if (_upnp != null) await Upnp.UnmapAsync(_upnp);   // devolve a porta ao roteador
        _cts.Dispose();
    }
}
