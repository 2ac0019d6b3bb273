using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;
using BelneNia.Core.Tunnel;
using BelneNia.Engine.Native;

namespace BelneNia.Engine;

/// <summary>Liga o adaptador Wintun ao túnel: pacotes do jogo entram pelo adaptador, viram UDP e vão ao relay; os que voltam descem no adaptador.</summary>
public sealed class TunnelEngine : ITunnelEngine
{
    private const string AdapterName = "BelneNia";
    /// <summary>
    /// Not readonly, because CreateAdapter takes the GUID by ref. The fixed value gives the adapter
    /// the same identity on every start.
    /// </summary>
    private static Guid AdapterGuid = new("6c3f8a2e-4d1b-4b7e-9a51-0f2c6d8e9b14");

    /// <summary>Um jogo conectado: suas rotas, seu aprendizado de servidores e seus contadores.</summary>
    private sealed class AppSlot
    {
        public AppSlot(GameProfile profile) => Profile = profile;

        public GameProfile Profile { get; }
        public readonly List<Ipv4Cidr> Routes = new();
        public FlowLearner? Learner;
        public long BytesUp, BytesDown, PacketsUp, PacketsDown;
        public volatile bool Running;
        public uint LastIp;
        public int LastPort;
        public byte LastProto;
        public volatile Link? Link;
    }

    /// <summary>Um túnel extra até outro servidor. Os jogos associados a ele saem por aqui.</summary>
    private sealed class Link
    {
        public Link(string id, RelayServer server, int regionId, RelayTunnel tunnel, HelloAckInfo info)
        {
            Id = id;
            Server = server;
            RegionId = regionId;
            Tunnel = tunnel;
            Info = info;
        }

        public string Id { get; }
        public RelayServer Server { get; }
        public int RegionId { get; }
        public RelayTunnel Tunnel { get; }
        public HelloAckInfo Info { get; }
        public PacketHandler? Handler;
        /// <summary>Rotas dos jogos que saíram do túnel por conter este servidor; voltam quando ele fecha.</summary>
        public readonly List<(AppSlot Slot, Ipv4Cidr Net)> RemovedRoutes = new();
    }

    private readonly GameProfile _game;
    private readonly RelayServer _relay;
    private readonly Action<string> _log;
    private readonly Func<IFlowMonitor>? _monitorFactory;

    private IFlowMonitor? _monitor;
    private IntPtr _adapter;
    private ulong _luid;
    private IntPtr _session;
    private IntPtr _quitEvent;
    private RelayTunnel? _tunnel;
    private Thread? _readThread;
    private Timer? _processTimer;
    private HelloAckInfo _info;
    private List<uint> _relayIps = new();
    private readonly Dictionary<string, Link> _links = new();
    private volatile bool _gameRunning;
    private int _disposed;
    private long _packetsUp, _packetsDown, _bytesUp, _bytesDown;

    /// <summary>Cópia usada para reescrever a origem dos pacotes que saem por um túnel extra; só a thread de leitura a usa.</summary>
    private readonly byte[] _rewriteBuffer = new byte[65536];

    private readonly object _appsLock = new();

    /// <summary>Cada jogo é um slot à parte: suas rotas, seu aprendizado. _apps[0] é o principal.</summary>
    private List<AppSlot> _apps = new();

    /// <summary>Quantos jogos usam cada rota do kernel: ela só é criada na primeira referência e removida na última.</summary>
    private readonly Dictionary<Ipv4Cidr, int> _routeRefs = new();

    /// <summary>Tabela de destinos lida pelos pacotes sem lock: cada mudança constrói outra e a atribui de uma vez.</summary>
    private volatile Ipv4RouteTable<AppSlot> _routeSnapshot = new();

    public bool IsRunning { get; private set; }

    /// <summary>O relay recusou esta sessão.</summary>
    public event Action? Rejected;

    public TunnelEngine(GameProfile game, RelayServer relay, Action<string>? log = null, Func<IFlowMonitor>? monitorFactory = null)
    {
        _game = game;
        _relay = relay;
        _log = log ?? (_ => { });
        _monitorFactory = monitorFactory;
    }

    /// <summary>True quando o driver Wintun está junto ao programa.</summary>
    public static bool WintunAvailable() => File.Exists(Path.Combine(AppContext.BaseDirectory, "wintun.dll"));

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (IsRunning) return;
        if (!WintunAvailable())
            throw new FileNotFoundException("wintun.dll não encontrado ao lado do executável. Recompile o projeto.");

        // 1) Conecta ao relay e recebe IP virtual + MTU.
        _tunnel = new RelayTunnel(_relay, null, true);
        _info = await _tunnel.ConnectAsync(ct);
        // This must be filled before ParseRoutes runs below, so that profile ranges containing a
        // relay address are already excluded.
        _relayIps = _tunnel.RelayEndPoints.Select(e => RelayProtocol.ToUInt32(e.Address)).ToList();
        _log($"Conectado ao relay {_relay.Name} ({_tunnel.RemoteEndPoint}), IP virtual {_info.ClientAddress}");

        // 2) Cria o adaptador virtual e dá nosso IP a ele.
        var app = new AppSlot(_game);
        app.Routes.AddRange(ParseRoutes(_game));
        // Sem rota fixa, o jogo depende de aprender os servidores pela captura por processo; sem ela, falha antes de subir o adaptador.
        if (app.Routes.Count == 0 && (_monitorFactory == null || _game.Processes.Count == 0))
            throw new InvalidOperationException($"{_game.Name} não tem faixas de IP configuradas.");

        // This needs administrator rights. When the handle is zero, Marshal.GetLastWin32Error
        // carries the reason.
        _adapter = Wintun.CreateAdapter(AdapterName, AdapterName, ref AdapterGuid);
        if (_adapter == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Falha ao criar o adaptador Wintun (execute como administrador).");
        Wintun.GetAdapterLuid(_adapter, out _luid);

        var ifIndex = IpHelper.LuidToIndex(_luid);
        IpHelper.AddAddress(_luid, _info.ClientIp, _info.PrefixLength);
        // A failed MTU change is only logged. The connection still starts.
        var mtuErr = IpHelper.TrySetMtu(ifIndex, _info.Mtu);
        if (mtuErr != null) _log($"Aviso: não foi possível ajustar o MTU ({mtuErr}).");

        // 3) Inicia a sessão de I/O (4 MB de anel, suficiente para rajadas).
        _session = Wintun.StartSession(_adapter, Wintun.RingCapacity);
        if (_session == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Falha ao iniciar a sessão Wintun.");

        // Kernel routes are added only after the session exists, so traffic the routes pull in can
        // already be read.
        lock (_appsLock)
        {
            foreach (var net in app.Routes) AddKernelRoute(net);
            app.Learner = NewLearner(app);
            _apps = new List<AppSlot> { app };
            RebuildSnapshot();
        }
        _log($"{app.Routes.Count} rota(s) de {_game.Name} pelo BelneNia.");

        // The monitor starts after _apps is published, so the first flows it reports find a slot
        // to learn into.
        if (_monitorFactory != null && _game.Processes.Count > 0) EnsureMonitor();

        // Subscribe only once the session is up, because the handler writes into it.
        _tunnel.PacketReceived += OnPacketFromRelay;
        _tunnel.Rejected += () => Rejected?.Invoke();

        // 4) Threads de I/O.
        _quitEvent = Kernel32.CreateEvent(IntPtr.Zero, true, false, null);
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "BelneNia wintun rx", Priority = ThreadPriority.AboveNormal };
        _readThread.Start();

        // The first check runs immediately, then every 2 s.
        _processTimer = new Timer(_ => CheckGameProcess(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));

        // Set last. SetApps and AddLinkAsync refuse to act until the whole start has succeeded.
        IsRunning = true;
    }

    /// <summary>Lê pacotes do adaptador virtual e os envia ao relay.</summary>
    private unsafe void ReadLoop()
    {
        // The order matters. WaitForMultipleObjects returns 0 only for the Wintun event. The quit
        // event at index 1, a timeout or a failure all end the loop.
        var handles = new[] { Wintun.GetReadWaitEvent(_session), _quitEvent };

        while (Volatile.Read(ref _disposed) == 0)
        {
            var packet = Wintun.ReceivePacket(_session, out var size);
            if (packet == IntPtr.Zero)
            {
                var err = Marshal.GetLastWin32Error();
                if (err == Wintun.ERROR_NO_MORE_ITEMS)
                {
                    // false = basta um dos dois eventos sinalizado: o do Wintun (pacote na fila) ou o nosso de encerramento.
                    if (Kernel32.WaitForMultipleObjects(2, handles, false, Kernel32.INFINITE) != Kernel32.WAIT_OBJECT_0) break;
                    continue;
                }
                if (err == Wintun.ERROR_HANDLE_EOF) break; // sessão encerrada
                _log($"Erro lendo do adaptador: {err}");
                break;
            }

            try
            {
                // The span points into the adapter ring and is only valid until
                // ReleaseReceivePacket in the finally. Nothing from it may be kept.
                var ipPayload = new ReadOnlySpan<byte>((void*)packet, (int)size);
                // A continue inside the try still runs the finally, so every received packet is
                // released exactly once.
                if (!Ipv4.IsValid(ipPayload)) continue;
                var destination = Ipv4.Destination(ipPayload);
                var slot = AppFor(destination);
                if (slot == null) continue; // fora das rotas: não é da conexão

                // Sai pelo túnel extra escolhido para este jogo, com a origem trocada pelo IP virtual desse túnel. Reescreve numa cópia: o pacote está no anel do adaptador.
                var link = slot.Link;
                if (link != null)
                {
                    // This clamps to what was really read. For example, a header claiming 1500
                    // bytes in a 1400-byte buffer copies 1400. The 65536-byte buffer holds the
                    // largest possible IPv4 packet of 65535 bytes.
                    var length = Math.Min(Ipv4.TotalLength(ipPayload), ipPayload.Length);
                    var frame = _rewriteBuffer.AsSpan(0, length);
                    ipPayload[..length].CopyTo(frame);
                    Ipv4.RewriteAddress(frame, true, link.Info.ClientIp);
                    // When a send fails, the packet is dropped uncounted, and the finally still
                    // releases it.
                    try { link.Tunnel.SendPacket(frame); }
                    catch (Exception) { continue; }
                }
                else
                {
                    // Sem túnel extra: sai pelo da conexão principal.
                    try { _tunnel!.SendPacket(ipPayload); }
                    catch (Exception) { continue; }
                }
                Interlocked.Increment(ref _packetsUp);
                Interlocked.Add(ref _bytesUp, ipPayload.Length);
                Interlocked.Increment(ref slot.PacketsUp);
                Interlocked.Add(ref slot.BytesUp, ipPayload.Length);
                // These are plain writes with no lock. AppStats only shows them as the last
                // destination seen.
                slot.LastIp = Ipv4.Destination(ipPayload);
                slot.LastProto = Ipv4.Protocol(ipPayload);
                slot.LastPort = DestinationPort(ipPayload);
            }
            finally
            {
                Wintun.ReleaseReceivePacket(_session, packet);
            }
        }
    }

    /// <summary>Converte as faixas do perfil em sub-redes (ignora as que contêm o IP de um relay, para o tráfego até ele continuar direto).</summary>
    private IEnumerable<Ipv4Cidr> ParseRoutes(GameProfile p)
    {
        foreach (var range in p.IpRanges)
        {
            Ipv4Cidr net;
            try { net = Ipv4Cidr.Parse(range); }
            catch (FormatException) { _log($"Faixa inválida em {p.Name}: {range}"); continue; }

            if (AllRelayIps().Any(net.Contains))
            {
                _log($"Ignorando {net}: contém o IP de um servidor BelneNia.");
                continue;
            }
            yield return net;
        }
    }

    /// <summary>O aprendiz de um jogo, ou null quando ele não aprende: sem captura, ou sem processo configurado.</summary>
    private FlowLearner? NewLearner(AppSlot app)
    {
        if (_monitorFactory == null || app.Profile.Processes.Count == 0) return null;
        return new FlowLearner(app.Profile.Processes, EtwFlowMonitor.ProcessName, app.Routes, AllRelayIps()) { AllowWeb = app.Profile.RouteWeb };
    }

    private List<uint> AllRelayIps()
    {
        // Lock order rule: _links is taken inside _appsLock (through ParseRoutes, NewLearner and
        // LinkOf), never the other way round. Keep it that way to avoid a deadlock.
        lock (_links) return _relayIps.Concat(_links.Values.SelectMany(l => l.Tunnel.RelayEndPoints.Select(e => RelayProtocol.ToUInt32(e.Address)))).Distinct().ToList();
    }

    /// <summary>Captura por processo: descobre servidores de jogo que as rotas fixas não cobrem. Se não abrir, avisa e os jogos ficam só nas rotas fixas.</summary>
    private void EnsureMonitor()
    {
        if (_monitor != null || _monitorFactory == null) return;
        try
        {
            _monitor = _monitorFactory();
            _monitor.Flow += OnFlow;
            _monitor.Start();
        }
        catch (Exception ex)
        {
            _log($"Captura por processo indisponível ({ex.Message}). Usando só as rotas dos jogos.");
            _monitor?.Dispose();
            _monitor = null;
        }
    }

    /// <summary>Rota contada por referência: só a primeira cria a rota no Windows.</summary>
    private void AddKernelRoute(Ipv4Cidr net)
    {
        var refs = _routeRefs.GetValueOrDefault(net);
        // The route goes through the adapter's LUID with metric 1.
        if (refs == 0) IpHelper.AddRoute(_luid, net, 1);
        _routeRefs[net] = refs + 1;
    }

    private void RemoveKernelRoute(Ipv4Cidr net)
    {
        if (!_routeRefs.TryGetValue(net, out var refs)) return;
        if (refs > 1) { _routeRefs[net] = refs - 1; return; }

        _routeRefs.Remove(net);
        var err = IpHelper.DeleteRoute(_luid, net);
        if (err != null) _log($"Não foi possível remover a rota {net}: {err}");
    }

    /// <summary>Reconstrói e publica a foto das rotas. Chamada com o _appsLock tomado, depois de cada mudança.</summary>
    private void RebuildSnapshot()
    {
        var snap = new Ipv4RouteTable<AppSlot>();
        foreach (var slot in _apps)
            foreach (var net in slot.Routes) snap.Add(net, slot);
        // One volatile store. ReadLoop and the packet callbacks see either the old table or the
        // new one, never a half-built one.
        _routeSnapshot = snap;
    }

    /// <summary>Atualiza os jogos desta conexão: tira os que saíram, acrescenta os novos e ajusta por qual túnel cada um sai. False quando não está rodando.</summary>
    public bool SetApps(IReadOnlyList<GameProfile> apps)
    {
        if (!IsRunning || Volatile.Read(ref _disposed) != 0) return false;
        lock (_appsLock)
        {
            // The main game is never treated as secondary. Duplicate GameIds keep only the first
            // profile.
            var secondary = apps.Where(a => a.GameId != _game.GameId)
                .GroupBy(a => a.GameId).Select(g => g.First()).ToList();

            // Principal: sempre à frente. Sem túnel extra, sai pelo servidor da conexão.
            var next = new List<AppSlot> { _apps[0] };
            var mainProfile = apps.FirstOrDefault(a => a.GameId == _game.GameId);
            // When the main game is absent from apps, its current link stays as it is.
            if (mainProfile != null)
            {
                var slot = _apps[0];
                var link = LinkOf(mainProfile.LinkId);
                if (!ReferenceEquals(link, slot.Link))
                    _log($"{slot.Profile.Name} agora sai por {link?.Server.Name ?? _relay.Name}.");
                slot.Profile.LinkId = mainProfile.LinkId;
                slot.Link = link;
            }

            // Os extras que continuam ficam; os que saíram perdem as rotas.
            foreach (var old in _apps.Skip(1))
            {
                var p = secondary.FirstOrDefault(w => w.GameId == old.Profile.GameId);
                if (p == null)
                {
                    foreach (var net in old.Routes) RemoveKernelRoute(net);
                    _log($"{old.Profile.Name} saiu da conexão.");
                    continue;
                }
                var link = LinkOf(p.LinkId);
                if (!ReferenceEquals(link, old.Link))
                    _log($"{old.Profile.Name} agora sai por {link?.Server.Name ?? _relay.Name}.");
                old.Profile.LinkId = p.LinkId;
                old.Link = link;
                next.Add(old);
            }

            // Entraram depois de o serviço já ter subido: o adaptador já existe.
            foreach (var p in secondary.Where(w => next.All(a => a.Profile.GameId != w.GameId)))
            {
                var slot = new AppSlot(p);
                slot.Routes.AddRange(ParseRoutes(p));
                foreach (var net in slot.Routes)
                {
                    // Uma rota que falha não impede as outras.
                    try { AddKernelRoute(net); }
                    catch (Exception ex) { _log($"Não foi possível rotear {net} de {p.Name}: {ex.Message}"); }
                }
                slot.Learner = NewLearner(slot);
                slot.Link = LinkOf(p.LinkId);
                next.Add(slot);
                _log($"{p.Name} entrou na conexão ({slot.Routes.Count} rota(s)" +
                    $"{(slot.Learner != null ? " + aprende pelo processo" : "")}{(slot.Link != null ? $", sai por {slot.Link.Server.Name}" : "")}).");
            }

            // The list is replaced, never changed in place. OnFlow, CheckGameProcess and AppStats
            // can iterate a reference taken under the lock without holding it.
            _apps = next;
            RebuildSnapshot();
        }
        // This runs outside the lock. CheckGameProcess enumerates processes, and calling it now
        // shows the new games' state without waiting for the 2 s timer.
        if (apps.Any(a => a.Processes.Count > 0)) EnsureMonitor();
        CheckGameProcess();
        return true;
    }

    private void OnFlow(FlowEvent e)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        List<AppSlot> snapshot;
        // The same reference-copy rule applies here: the list itself is never modified after
        // publishing.
        lock (_appsLock) snapshot = _apps;
        foreach (var slot in snapshot)
        {
            // The first slot whose learner claims the flow gets it. Once a route is added or
            // fails, the method returns, so one flow routes at most one game.
            // The learner reads slot.Routes, which is changed under _appsLock.
            Ipv4Cidr? learned;
            lock (_appsLock) learned = slot.Learner?.OnFlow(e);
            if (learned is not { } network)
            {
                if (slot.Learner?.TakeLimitNotice() == true) _log($"{slot.Profile.Name} já tem {FlowLearner.MaxLearned} redes aprendidas nesta conexão; as novas ficam fora do túnel até reconectar.");
                continue;
            }
            try
            {
                // A rota vale só nesta conexão e some ao reconectar.
                lock (_appsLock)
                {
                    if (!_apps.Contains(slot)) return; // já foi: não recrie a rota que tiraram
                    AddKernelRoute(network);
                    slot.Routes.Add(network);
                    RebuildSnapshot();
                }
                _log($"Novo servidor de {slot.Profile.Name}: {network} agora passa pelo BelneNia.");
                return;
            }
            catch (Exception ex) { _log($"Não foi possível rotear {network}: {ex.Message}"); return; }
        }
    }

    /// <summary>Túnel pelo id, se ele já subiu. null sem id ou quando não há túnel aberto com ele.</summary>
    private Link? LinkOf(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (_links) return _links.GetValueOrDefault(id);
    }

    /// <summary>Abre um túnel extra até outro servidor; os jogos com esse id passam a sair por ele. Retorna null, ou a mensagem de erro.</summary>
    public async Task<string?> AddLinkAsync(string linkId, RelayServer relay, int regionId, CancellationToken ct)
    {
        if (!IsRunning || Volatile.Read(ref _disposed) != 0) return "Conecte primeiro.";
        // A repeated id counts as success. The existing tunnel is kept and not reconnected.
        lock (_links) if (_links.ContainsKey(linkId)) return null; // já aberto

        var tunnel = new RelayTunnel(relay, null, true);
        HelloAckInfo info;
        try { info = await tunnel.ConnectAsync(ct); }
        catch (Exception ex)
        {
            tunnel.Dispose();
            return ex is OperationCanceledException ? $"{relay.Name} não respondeu." : $"Não foi possível conectar a {relay.Name}: {ex.Message}";
        }

        var ips = tunnel.RelayEndPoints.Select(e => RelayProtocol.ToUInt32(e.Address)).ToList();
        var link = new Link(linkId, relay, regionId, tunnel, info);
        // Conflicting routes are removed before the link is published, so packets to the new
        // server never enter the tunnel.
        lock (_appsLock)
        {
            // Rotas que contêm o IP do servidor novo saem do túnel, para ele continuar sendo alcançado direto.
            foreach (var slot in _apps)
                foreach (var net in slot.Routes.Where(r => ips.Any(r.Contains)).ToList())
                {
                    slot.Routes.Remove(net);
                    RemoveKernelRoute(net);
                    link.RemovedRoutes.Add((slot, net));
                    _log($"{net} de {slot.Profile.Name} saiu do túnel: contém o servidor {relay.Name}.");
                }
            // O que os jogos aprenderem depois também ignora esse servidor.
            foreach (var slot in _apps) foreach (var ip in ips) slot.Learner?.AddRelayIp(ip);
            RebuildSnapshot();
        }

        // The handler is stored so RemoveLink and Dispose can unsubscribe exactly this delegate.
        link.Handler = p => OnPacketFromLink(link, p);
        tunnel.PacketReceived += link.Handler;
        // RemoveLink returns at once if the id is already gone, so this is harmless after a manual
        // removal.
        tunnel.Rejected += () => { _log($"{relay.Name} encerrou o túnel extra."); RemoveLink(linkId); };
        lock (_links) _links[linkId] = link;
        // Games whose LinkId was set by SetApps before this tunnel opened got a null link from
        // LinkOf. They are attached here.
        lock (_appsLock)
            foreach (var slot in _apps.Where(a => a.Profile.LinkId == linkId)) slot.Link = link;
        _log($"Túnel extra até {relay.Name} ({tunnel.RemoteEndPoint}), IP virtual {info.ClientAddress}.");
        return null;
    }

    /// <summary>Fecha um túnel extra: os jogos que o usavam voltam a sair pelo do principal no próximo pacote.</summary>
    public void RemoveLink(string linkId)
    {
        Link? link;
        // _links is released before _appsLock is taken. The two are not nested in this direction.
        lock (_links) if (!_links.Remove(linkId, out link)) return;
        lock (_appsLock)
        {
            foreach (var slot in _apps.Where(a => ReferenceEquals(a.Link, link)))
            { slot.Link = null; slot.Profile.LinkId = null; }
            // Routes taken out for this server come back, unless another open server still needs
            // them left out.
            foreach (var (slot, net) in link.RemovedRoutes)
            {
                if (!_apps.Contains(slot) || slot.Routes.Contains(net) || AllRelayIps().Any(net.Contains)) continue;
                try { AddKernelRoute(net); slot.Routes.Add(net); }
                catch (Exception ex) { _log($"Não foi possível rotear {net} de {slot.Profile.Name}: {ex.Message}"); }
            }
            RebuildSnapshot();
        }
        if (link.Handler != null) link.Tunnel.PacketReceived -= link.Handler;
        link.Tunnel.Dispose();
        _log($"Túnel extra até {link.Server.Name} fechado.");
    }

    /// <summary>Pacote que voltou por um túnel extra: só segue o que é para o IP virtual desse túnel, com o destino trocado pelo da conexão principal.</summary>
    private unsafe void OnPacketFromLink(Link link, ReadOnlySpan<byte> ip)
    {
        if (Volatile.Read(ref _disposed) != 0 || _session == IntPtr.Zero) return;
        if (!Ipv4.IsValid(ip) || Ipv4.Destination(ip) != link.Info.ClientIp) return;
        // Trailing bytes beyond the IPv4 total length are not handed to the adapter.
        ip = ip[..Ipv4.TotalLength(ip)]; // corta o que sobra além do tamanho total do IPv4
        var p = Wintun.AllocateSendPacket(_session, (uint)ip.Length);
        if (p == IntPtr.Zero) return;
        var buffer = new Span<byte>((void*)p, ip.Length);
        ip.CopyTo(buffer);
        Ipv4.RewriteAddress(buffer, false, _info.ClientIp); // o jogo só conhece o IP da conexão principal
        Wintun.SendPacket(_session, p);
        Interlocked.Increment(ref _packetsDown);
        Interlocked.Add(ref _bytesDown, ip.Length);
        // Downstream traffic is charged to the game whose routes cover the sender.
        var slot = AppFor(Ipv4.Source(ip));
        if (slot != null)
        {
            Interlocked.Increment(ref slot.PacketsDown);
            Interlocked.Add(ref slot.BytesDown, ip.Length);
        }
    }

    /// <summary>Servidores que o jogo principal usou nesta conexão desde a última chamada.</summary>
    public List<ObservedEndpoint> DrainObserved()
    {
        // Before StartAsync, or for a game that does not learn, this returns an empty list, never
        // null.
        lock (_appsLock) return _apps.Count > 0 ? _apps[0].Learner?.Drain() ?? new List<ObservedEndpoint>() : new List<ObservedEndpoint>();
    }

    /// <summary>O mesmo, dos jogos que não são o principal, por GameId. Os que não aprendem ficam de fora.</summary>
    public Dictionary<int, List<ObservedEndpoint>> DrainObservedByApp()
    {
        lock (_appsLock)
            return _apps.Skip(1).Where(a => a.Learner != null).ToDictionary(a => a.Profile.GameId, a => a.Learner!.Drain());
    }

    /// <summary>O jogo dono deste IP, ou null quando nenhuma rota o cobre.</summary>
    private AppSlot? AppFor(uint ip) => _routeSnapshot.TryMatch(ip, out var slot) ? slot : null;

    /// <summary>Pacote vindo do relay que deve ir pelo adaptador.</summary>
    private unsafe void OnPacketFromRelay(ReadOnlySpan<byte> ipPacket)
    {
        if (Volatile.Read(ref _disposed) != 0 || _session == IntPtr.Zero) return;

        // Só segue pelo adaptador o que é para o nosso IP virtual; o resto é descartado.
        if (!Ipv4.IsValid(ipPacket) || Ipv4.Destination(ipPacket) != _info.ClientIp) return;
        ipPacket = ipPacket[..Ipv4.TotalLength(ipPacket)];
        var p = Wintun.AllocateSendPacket(_session, (uint)ipPacket.Length);
        if (p == IntPtr.Zero) return; // fila cheia: descarta (UDP tolera)
        // The copy is required because the incoming span belongs to the tunnel and the destination
        // belongs to the Wintun ring.
        ipPacket.CopyTo(new Span<byte>((void*)p, ipPacket.Length));
        Wintun.SendPacket(_session, p);

        Interlocked.Increment(ref _packetsDown);
        Interlocked.Add(ref _bytesDown, ipPacket.Length);
        // The sender address finds the game whose routes cover that server.
        var slot = AppFor(Ipv4.Source(ipPacket));
        if (slot != null)
        {
            Interlocked.Increment(ref slot.PacketsDown);
            Interlocked.Add(ref slot.BytesDown, ipPacket.Length);
        }
    }

    private static int DestinationPort(ReadOnlySpan<byte> p)
    {
        var proto = Ipv4.Protocol(p);
        if (proto != Ipv4.ProtoTcp && proto != Ipv4.ProtoUdp) return 0; // TCP/UDP: portas estão logo após o header IP
        var ihl = Ipv4.HeaderLength(p);
        // For example, with a 20-byte header, bytes 22 and 23 hold the destination port. The
        // values 0x01 and 0xBB give 443. A packet too short to hold them yields 0.
        return p.Length < ihl + 4 ? 0 : (p[ihl + 2] << 8 | p[ihl + 3]); // destino na segunda metade dos campos de porta
    }

    private void CheckGameProcess()
    {
        List<AppSlot> apps;
        lock (_appsLock) apps = _apps; // a lista é trocada por inteiro em SetApps: basta pegar a referência
        foreach (var slot in apps)
        {
            var running = false;
            foreach (var proc in slot.Profile.Processes)
            {
                // GetProcessesByName expects the name without ".exe", so "game.exe" becomes
                // "game". The returned Process objects are disposed to release their handles.
                var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proc));
                running |= procs.Length > 0;
                foreach (var p in procs) p.Dispose();
                if (running) break;
            }
            slot.Running = running;
        }
        // O estado geral é o do jogo principal; os outros aparecem em AppStats.
        _gameRunning = apps.Count > 0 && apps[0].Running;
    }

    private IReadOnlyList<AppTraffic> AppStats()
    {
        List<AppSlot> apps;
        lock (_appsLock) apps = _apps;
        return apps.Select(a =>
        {
            // LastIp 0 means nothing has been sent yet, so both address and protocol show as null.
            var last = a.LastIp == 0 ? null
                : $"{RelayProtocol.ToIPAddress(a.LastIp)}{(a.LastPort > 0 ? $":{a.LastPort}" : "")}";
            var proto = a.LastIp == 0 ? null : a.LastProto switch { Ipv4.ProtoTcp => "TCP", Ipv4.ProtoUdp => "UDP", Ipv4.ProtoIcmp => "ICMP", _ => "IP" };
            return new AppTraffic(a.Profile.GameId, a.Profile.Name,
                Interlocked.Read(ref a.BytesUp), Interlocked.Read(ref a.BytesDown),
                Interlocked.Read(ref a.PacketsUp), Interlocked.Read(ref a.PacketsDown),
                a.Routes.Count, a.Running, last, proto, a.Link?.Server.Name ?? _relay.Name,
                a.Link is { } link ? link.Tunnel.LastRttMs : _tunnel?.LastRttMs, a.Link?.RegionId);
        }).ToList();
    }

    public EngineStats GetStats() => new(IsRunning, _gameRunning, _routeSnapshot.Count, IsRunning ? _info.ClientAddress.ToString() : null,
        Interlocked.Read(ref _packetsUp), Interlocked.Read(ref _packetsDown),
        Interlocked.Read(ref _bytesUp), Interlocked.Read(ref _bytesDown),
        _tunnel?.LastRttMs, _tunnel?.Alive ?? false, _tunnel?.Quality, LearnedTotal(), _tunnel?.Paths, _relay.PathMode,
        AppStats());

    /// <summary>Redes aprendidas por todos os jogos desta conexão.</summary>
    private int LearnedTotal()
    {
        lock (_appsLock) return _apps.Sum(a => a.Learner?.LearnedRoutes ?? 0);
    }

    public void Stop() => Dispose();

    public void Dispose()
    {
        // Only the first caller proceeds. Later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // Cleared first, so SetApps and AddLinkAsync refuse to act while teardown runs.
        IsRunning = false;

        _processTimer?.Dispose();
        if (_monitor != null)
        {
            _monitor.Flow -= OnFlow;
            _monitor.Dispose();
        }

        // Signal before joining, or ReadLoop would stay in its infinite wait. The join gives up
        // after 1 s.
        if (_quitEvent != IntPtr.Zero) Kernel32.SetEvent(_quitEvent);
        _readThread?.Join(1000);

        // Unsubscribe before dispose, so no packet arrives while the session is being ended.
        if (_tunnel != null) _tunnel.PacketReceived -= OnPacketFromRelay;
        _tunnel?.Dispose();

        // Fecha também os túneis extras.
        List<Link> extras;
        lock (_links) { extras = _links.Values.ToList(); _links.Clear(); }
        foreach (var l in extras)
        {
            if (l.Handler != null) l.Tunnel.PacketReceived -= l.Handler;
            l.Tunnel.Dispose();
        }

        // _session is zeroed before EndSession, so the packet callbacks' zero check stops them
        // from allocating in an ended session.
        var session = _session;
        _session = IntPtr.Zero;
        if (session != IntPtr.Zero) Wintun.EndSession(session);
        // The adapter is closed only after its session has ended.
        if (_adapter != IntPtr.Zero) Wintun.CloseAdapter(_adapter);
        _adapter = IntPtr.Zero;
        if (_quitEvent != IntPtr.Zero) Kernel32.CloseHandle(_quitEvent);
        _quitEvent = IntPtr.Zero;

        _log("Desconectado.");
    }
}
