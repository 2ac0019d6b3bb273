using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BelneNia.Core.Api;
using BelneNia.Core.Latency;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;
using BelneNia.Core.Rooms;

namespace BelneNia.Core.Relaying;

/// <summary>Relay UDP: sessões cifradas de clientes ligadas a um adaptador de pacotes, salas e encaminhamentos.</summary>
public sealed class RelayHost : IAsyncDisposable
{
    public const int MaxPathsPerSession = 4;
    public const int MaxForwards = 5_000;

    private static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PathIdle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ForwardIdle = TimeSpan.FromSeconds(60);

    private readonly string _secret;
    private readonly IPacketDevice _device;
    private readonly Ipv4Cidr _clientNetwork;
    private readonly uint _gatewayIp;
    private readonly ushort _mtu;
    private readonly Action<string> _log;
    private readonly UdpClient _main;
    private readonly CancellationTokenSource _cts = new();
    private readonly long _roomBytesPerSecond;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _revoked = new();
    private readonly ConcurrentDictionary<uint, Session> _sessionsById = new();
    private readonly ConcurrentDictionary<uint, Session> _sessionsByIp = new();
    private readonly ConcurrentDictionary<IPEndPoint, Forward> _forwards = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<uint, Session>> _rooms = new();
    private readonly ConcurrentDictionary<IPEndPoint, DateTime> _rehelloSent = new();
    private readonly object _allocLock = new();
    /// <summary>
    /// 65507 is the largest UDP payload over IPv4: 65535 minus 20 bytes of IP header and 8 of UDP
    /// header. _downBuffer is written only under _downLock, and _upPlain only from the receive
    /// loop.
    /// </summary>
    private readonly byte[] _downBuffer = new byte[RelayProtocol.MaxDatagram];
    private readonly byte[] _upPlain = new byte[RelayProtocol.MaxDatagram];
    private readonly object _downLock = new();
    private Task? _receiveLoop;
    private Task? _cleanupLoop;
    private uint _nextHost = 2;
    private long _packetsUp;
    private long _packetsDown;

    public RelayHost(int port, string secret, IPacketDevice device, RelayNetworkOptions? network = null, Action<string>? log = null)
    {
        network ??= new RelayNetworkOptions();
        _secret = secret;
        _device = device;
        _clientNetwork = Ipv4Cidr.Parse(network.ClientNetwork);
        _gatewayIp = _clientNetwork.Network + 1;
        _mtu = network.Mtu;
        // A configured 10000 becomes 65536.
        _roomBytesPerSecond = Math.Max(64 * 1024, network.RoomBytesPerSecond);
        _log = log ?? (_ => { });
        _main = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        IgnoreConnReset(_main.Client);
        _device.PacketReceived += OnDevicePacket;
    }

    /// <summary>Porta UDP em que a RelayHost está escutando.</summary>
    public int BoundPort => ((IPEndPoint)_main.Client.LocalEndPoint!).Port;

    /// <summary>Pacotes de sala que esta RelayHost não entrega localmente.</summary>
    public RoomPacketHandler? RoomExternal { get; set; }

    /// <summary>Intercepta pacotes recebidos antes de qualquer despacho.</summary>
    public RawPacketFilter? RawFilter { get; set; }

    /// <summary>Envia datagrama cru a um cliente conhecido.</summary>
    public void SendRaw(ReadOnlySpan<byte> data, IPEndPoint to) => SendToClient(data, to);

    /// <summary>Entrega um pacote de sala vindo de fora desta RelayHost.</summary>
    public void InjectRoomPacket(Guid roomId, ReadOnlySpan<byte> ip)
    {
        if (!Ipv4.IsValid(ip) || !_rooms.TryGetValue(roomId, out var room))
        {
            return;
        }

        // Bytes past the IPv4 total length are cut off before delivery.
        ip = ip[..Ipv4.TotalLength(ip)];
        var src = Ipv4.Source(ip);
        if (room.ContainsKey(src))
        {
            return; // o IP de origem é local: o pacote deu a volta
        }
        var dst = Ipv4.Destination(ip);
        // The first member's subnet stands in for the room when checking the source and working
        // out the broadcast address.
        var representative = room.Values.FirstOrDefault();
        if (representative is null)
        {
            return;
        }

        if (!representative.RoomSubnet.Contains(src))
        {
            return; // spoofing de rede de sala
        }

        if (dst == uint.MaxValue || dst == RoomNet.Broadcast(representative.RoomSubnet))
        {
            foreach (var member in room.Values)
            {
                SendDown(member, ip);
            }
        }
        else if (room.TryGetValue(dst, out var target))
        {
            SendDown(target, ip);
        }
    }

    /// <summary>Derruba todas as sessões cuja sessão de servidor não esteja no conjunto permitido.</summary>
    public int KickExcept(IReadOnlySet<Guid> allowedServerSessions)
    {
        var n = 0;
        // ToList snapshots the sessions first because Kick removes them from _sessionsById while
        // this runs. Each kicked session is also revoked for 2 days.
        foreach (var session in _sessionsById.Values.Where(s => !allowedServerSessions.Contains(s.ServerSessionId)).ToList())
        {
            if (Kick(session.ServerSessionId))
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>Sessões ativas de sala: sessão de servidor, IP virtual e um caminho do cliente.</summary>
    public IReadOnlyList<(Guid SessionId, uint VirtualIp, IPEndPoint SomePath)> RoomSessions() =>
        _sessionsById.Values
            .Where(s => s.IsRoom)
            .Select(s => (s.ServerSessionId, s.VirtualIp, s.Client))
            .ToList();

    /// <summary>Número de sessões ativas na RelayHost.</summary>
    public int SessionCount => _sessionsById.Count;

    /// <summary>Encaminhamentos ativos.</summary>
    public int ForwardCount => _forwards.Count;

    /// <summary>Salas ativas.</summary>
    public int RoomCount => _rooms.Count(r => !r.Value.IsEmpty);

    /// <summary>Pacotes recebidos do cliente desde o início.</summary>
    public long PacketsUp => Interlocked.Read(ref _packetsUp);

    /// <summary>Pacotes enviados para o cliente desde o início.</summary>
    public long PacketsDown => Interlocked.Read(ref _packetsDown);

    /// <summary>Caminhos ativos de uma sessão (0 se não existir).</summary>
    public int PathCount(Guid serverSessionId) =>
        _sessionsById.Values.FirstOrDefault(s => s.ServerSessionId == serverSessionId)?.ActivePaths(DateTime.UtcNow).Count ?? 0;
    public void Start()
    {
        _device.Start();
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        _cleanupLoop = Task.Run(() => CleanupLoopAsync(_cts.Token));
        _log($"Relay escutando em UDP {BoundPort}, rede dos clientes {_clientNetwork}");
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[RelayProtocol.MaxDatagram];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await _main.Client.ReceiveFromAsync(buffer, SocketFlags.None, any, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }

            // Empty datagrams are skipped because every handler reads the first byte.
            if (result.ReceivedBytes < 1)
            {
                continue;
            }

            // The handler is awaited before the next receive, so the one shared buffer is never
            // overwritten while a packet is still being handled.
            await HandlePacketAsync(buffer, result.ReceivedBytes, (IPEndPoint)result.RemoteEndPoint);
        }
    }

    private async ValueTask HandlePacketAsync(byte[] buffer, int length, IPEndPoint from)
    {
        try
        {
            var filter = RawFilter;
            // The filter sees every datagram first, and returning true consumes it.
            if (filter is not null && filter(buffer.AsSpan(0, length), from))
            {
                return;
            }

            // The forward HELLO is matched before the forward lookup, so an endpoint that already
            // forwards can renew or replace its forward. Every other datagram from a forwarding
            // endpoint goes to the exit and never reaches the session protocol.
            if (buffer[0] == RelayProtocol.ForwardHello)
            {
                await HandleForwardHelloAsync(buffer.AsMemory(0, length), from);
            }
            else if (_forwards.TryGetValue(from, out var forward))
            {
                forward.SendToExit(buffer.AsSpan(0, length));
            }
            else
            {
                HandlePacket(buffer.AsSpan(0, length), from);
            }
        }
        catch (Exception ex)
        {
            _log($"Erro processando pacote de {from}: {ex.Message}");
        }
    }
    private void HandlePacket(ReadOnlySpan<byte> packet, IPEndPoint from)
    {
        switch (packet[0])
        {
            // Each type has a minimum length. Shorter packets, and unknown types, are dropped with
            // no reply.
            case RelayProtocol.Hello when packet.Length > RelayProtocol.HelloHeader:
                HandleHello(packet, from);
                break;

            case RelayProtocol.DataUp when packet.Length > 49:
                HandleDataUp(packet, from);
                break;

            case RelayProtocol.Ping when packet.Length >= 9:
                SendToClient(RelayProtocol.BuildPong(RelayProtocol.ReadTimestamp(packet)), from);
                break;
        }
    }

    /// <summary>
    /// Encaminhamento: valida a assinatura do ingresso de encaminhamento, resolve a saída e liga
    /// o cliente a ela. O mesmo ingresso de novo (repetição do HELLO) só renova o encaminhamento.
    /// </summary>
    private async Task HandleForwardHelloAsync(ReadOnlyMemory<byte> packet, IPEndPoint from)
    {
        // The forward ticket is the UTF-8 text after the type byte.
        var ticket = Encoding.UTF8.GetString(packet.Span[1..]);
        if (!ForwardTicket.TryValidate(_secret, ticket, DateTimeOffset.UtcNow, out var info) ||
            _revoked.ContainsKey(info.SessionId))
        {
            // Every refusal answers with the single byte 66, while acceptance and renewal answer
            // 65.
            SendToClient(new byte[] { RelayProtocol.ForwardNak }, from);
            return;
        }

        // For the same endpoint and the same server session, only the idle timer is renewed and
        // the socket is kept.
        if (_forwards.TryGetValue(from, out var existing) && existing.SessionId == info.SessionId)
        {
            existing.Touch();
            SendToClient(new byte[] { RelayProtocol.ForwardAck }, from);
            return;
        }

        // The cap applies only to new or replacing forwards. Renewals above pass even at the cap.
        if (_forwards.Count >= MaxForwards)
        {
            SendToClient(new byte[] { RelayProtocol.ForwardNak }, from);
            return;
        }

        IPEndPoint exit;
        try
        {
            exit = await RelayProber.ResolveAsync(info.ExitHost, info.ExitPort, _cts.Token);
        }
        catch
        {
            SendToClient(new byte[] { RelayProtocol.ForwardNak }, from);
            return;
        }

        var forward = new Forward(from, exit, info.SessionId, this);
        // TryUpdate replaces the entry only if it is still the forward seen above. If another
        // HELLO got there first, the new forward is disposed and no reply is sent.
        var added = existing is null ? _forwards.TryAdd(from, forward) : _forwards.TryUpdate(from, forward, existing);
        if (!added)
        {
            forward.Dispose();
            return;
        }
        // The old socket is closed only after the new forward is installed.
        existing?.Dispose();
        forward.Start(_cts.Token);
        SendToClient(new byte[] { RelayProtocol.ForwardAck }, from);
        _log($"Encaminhando {from} → {exit} (sessão {info.SessionId.ToString()[..8]})");
    }

    private void HandleHello(ReadOnlySpan<byte> packet, IPEndPoint from)
    {
        var hello = new RelayProtocol.HelloParts(packet);
        RelayTicketInfo info;
        var ticketValid = RelayTicket.TryValidate(_secret, hello.Ticket, DateTimeOffset.UtcNow, out info);
        // The session id is tested on its own rather than ticketValid. A ticket that fails
        // validation but names a session still reaches the kick below.
        if (info.SessionId == Guid.Empty)
        {
            SendToClient(new byte[] { RelayProtocol.HelloNak }, from);
            return;
        }

        // A chave da sessão vem do segredo e da sessão do ticket: o MAC do HELLO prova que o
        // cliente a conhece.
        var key = TunnelCrypto.SessionKey(_secret, info.SessionId);
        // The MAC is verified before the expiry and revocation check. Only a client holding the
        // session key can trigger the KICK and removal below.
        if (!TunnelCrypto.CheckHelloMac(key, hello.Salt, hello.Timestamp, hello.Mac))
        {
            SendToClient(new byte[] { RelayProtocol.HelloNak }, from);
            return;
        }

        // Sessão = cliente. Outro caminho de uma sessão existente a reaproveita (multipath).
        var existing = _sessionsById.Values.FirstOrDefault(s => s.ServerSessionId == info.SessionId);

        if (!ticketValid || _revoked.ContainsKey(info.SessionId))
        {
            // Ticket expirado ou sessão derrubada: uma sessão ainda no ar recebe KICK e é removida;
            // sem ela, o HELLO é recusado.
            if (existing is not null && existing.AcceptHello(hello.Timestamp))
            {
                SendKick(existing, from);
                RemoveSession(existing);
            }
            else
            {
                SendToClient(new byte[] { RelayProtocol.HelloNak }, from);
            }
            return;
        }

        // Salt igual ao da sessão: keepalive, renova a sessão sem alterar as cifras.
        // Salt diferente: o cliente gerou novo salt e as cifras da sessão são trocadas.

        var rebind = existing is not null && !hello.Salt.SequenceEqual(existing.ClientSalt);
        // A rebind skips the replay check here because Rekey clears the replay window anyway. Only
        // a keepalive with the same salt is checked.
        if (existing is not null && !rebind && !existing.AcceptHello(hello.Timestamp))
        {
            return; // repetição anti-replay — só no keepalive.
        }

        if (rebind)
        {
            // Rekey swaps and disposes the Down sealer, which SendDown, SendKick and the HELLO ack
            // use under _downLock. Holding the lock keeps a seal from running on a disposed
            // sealer.
            lock (_downLock)
            {
                existing!.Rekey(key, hello.Salt);
            }
            existing.AcceptHello(hello.Timestamp); // inicializa a janela do anti-replay no rebind.
        }
        Session? session;
        if (existing is not null)
        {
            session = existing;
        }
        else
        {
            session = info.IsRoom ? CreateRoomSession(from, info, key, hello.Salt) : CreateSession(from, info, key, hello.Salt);
            if (session is null)
            {
                SendToClient(new byte[] { RelayProtocol.HelloNak }, from);
                _log("Sem IPs livres na rede dos clientes.");
                return;
            }
            // The new session's replay window starts with this HELLO's timestamp.
            session.AcceptHello(hello.Timestamp);
        }

        session.TouchPath(from);
        session.Touch();
        lock (_downLock)
        {
            int len = RelayProtocol.WriteHelloAck(_downBuffer, session.RelaySalt,
                new HelloAckInfo(session.Id, session.VirtualIp,
                    session.IsRoom ? session.RoomSubnet.PrefixLength : _clientNetwork.PrefixLength, _mtu),
            session.Down);
            SendToClient(_downBuffer.AsSpan(0, len), from);
        }
    }

    /// <summary>
    /// Avisa o cliente que a sessão foi derrubada: KICK cifrado por todos os caminhos ativos da
    /// sessão e, se dado, também por <paramref name="onlyTo"/>.
    /// </summary>
    private void SendKick(Session s, IPEndPoint? onlyTo = null)
    {
        lock (_downLock)
        {
            // WriteKick seals with s.Down and writes _downBuffer, so it needs _downLock like every
            // other user of that buffer.
            int len = RelayProtocol.WriteKick(_downBuffer, s.Down);
            if (onlyTo is not null)
            {
                SendToClient(_downBuffer.AsSpan(0, len), onlyTo);
            }
            foreach (var ep in s.ActivePaths(DateTime.UtcNow))
            {
                // This skips onlyTo so it does not get the KICK twice.
                if (!ep.Equals(onlyTo))
                {
                    SendToClient(_downBuffer.AsSpan(0, len), ep);
                }
            }
        }
    }
    private Session? CreateSession(IPEndPoint from, RelayTicketInfo ticket, byte[] sessionKey, ReadOnlySpan<byte> clientSalt)
    {
        lock (_allocLock)
        {
            // Usable hosts, excluding network and broadcast. A /24 gives 256 − 2 = 254, so hosts
            // run 2..254, with 1 taken by the gateway.
            var size = (uint)(1L << (32 - _clientNetwork.PrefixLength)) - 2;
            Span<byte> idBytes = stackalloc byte[16];
            ticket.SessionId.TryWriteBytes(idBytes);
            // The first probe comes from the first 4 bytes of the session id, mapped into 2..size.
            // With size 254, 2 + (x % 253) falls in 2..254.
            var start = 2 + (BinaryPrimitives.ReadUInt32BigEndian(idBytes) % Math.Max(1, size - 1));

            // Primeiro o IP derivado do sessionId (o mesmo jogador tende a cair no mesmo IP entre
            // reconexões); depois, busca linear até uma volta completa.
            for (uint probe = 0; probe < size; probe++)
            {
                var host = probe == 0 ? start : _nextHost;
                if (probe > 0)
                {
                    // _nextHost cycles through 2..size and persists between calls, so a later
                    // search continues where the last one stopped.
                    _nextHost = _nextHost >= size ? 2 : _nextHost + 1;
                }

                var ip = _clientNetwork.Network + host;
                if (ip == _gatewayIp || _sessionsByIp.ContainsKey(ip))
                {
                    continue;
                }

                uint id;
                do
                {
                    // Ids fall in 1..int.MaxValue − 1 and are never 0; a collision draws again.
                    // This runs under _allocLock, so two HELLOs cannot pick the same id.
                    id = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
                } while (_sessionsById.ContainsKey(id));

                var session = new Session(id, ip, from, ticket, sessionKey, clientSalt);
                _sessionsById[id] = session;
                _sessionsByIp[ip] = session;
                _log($"Sessão {id:X8} aberta para {from} → {RelayProtocol.ToIPAddress(ip)}");
                return session;
            }

            // Every host was probed and found taken, so the caller refuses the HELLO.
            return null;
        }
    }

    /// <summary>
    /// Sessão de sala: o IP vem do ticket e o tráfego fica restrito à sala. Uma sessão que já
    /// ocupava esse IP na sala é derrubada.
    /// </summary>
    private Session? CreateRoomSession(IPEndPoint from, RelayTicketInfo ticket, byte[] sessionKey, ReadOnlySpan<byte> clientSalt)
    {
        var ip = ticket.RoomIp;
        var subnet = new Ipv4Cidr(0, ticket.RoomPrefix); // máscara para o prefixo da sala
        var roomSubnet = new Ipv4Cidr(ip & subnet.Mask, ticket.RoomPrefix);
        // The room IP must lie in the room space and stay out of the client network that
        // _sessionsByIp and the device serve. It also must not be the room's network or broadcast
        // address.
        if (!RoomNet.Space.Contains(ticket.RoomIp) || _clientNetwork.Contains(ticket.RoomIp) ||
            ticket.RoomIp == roomSubnet.Network || ticket.RoomIp == RoomNet.Broadcast(roomSubnet))
        {
            return null;
        }

        Session? previous = null;
        Session session;

        lock (_allocLock)
        {
            var room = _rooms.GetOrAdd(ticket.RoomId, _ => new ConcurrentDictionary<uint, Session>());
            room.TryGetValue(ticket.RoomIp, out previous);

            uint id;
            do
            {
                id = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
            } while (_sessionsById.ContainsKey(id));

            // Limite por sala: o do ticket (mínimo de 64 KiB/s), ou o padrão da RelayHost
            var limit = ticket.RoomRateKBps > 0 ? Math.Max(65536L, ticket.RoomRateKBps * 1024L) : _roomBytesPerSecond;
            session = new Session(id, ticket.RoomIp, from, ticket, sessionKey, clientSalt, roomSubnet, limit);
            _sessionsById[id] = session;
            room[ticket.RoomIp] = session;
        }

        // The new session has already replaced the previous one in the room map. RemoveSession
        // only deletes a room entry whose value is still that session, so removing the previous
        // occupant leaves the newcomer in place.
        if (previous is not null)
        {
            SendKick(previous);
            RemoveSession(previous);
        }

        _log($"Sessão {session.Id:X8} entrou na sala {ticket.RoomId.ToString()[..8]} como {RelayProtocol.ToIPAddress(ticket.RoomIp)}");
        return session;
    }

    private void HandleRoomData(Session from, ReadOnlySpan<byte> ip)
    {
        if (!_rooms.TryGetValue(from.RoomId, out var room))
        {
            return;
        }

        var dst = Ipv4.Destination(ip);
        if (dst == uint.MaxValue || dst == RoomNet.Broadcast(from.RoomSubnet))
        {
            // Cobrança só no emissor do pacote: ele paga pelo fan-out inteiro
            var others = room.Values.Where(m => m != from).ToList();
            var external = RoomExternal;
            var externalFan = external is not null ? 1 : 0;
            var fanOut = others.Count + externalFan;
            if (fanOut == 0 || !from.Spend((long)ip.Length * fanOut))
            {
                return;
            }
            foreach (var member in others)
            {
                SendDown(member, ip);
            }
            external?.Invoke(from.RoomId, ip);
            return;
        }

        // Unicast outside the room subnet, or to the sender itself, is dropped.
        if (!from.RoomSubnet.Contains(dst) || dst == from.VirtualIp)
        {
            return;
        }

        if (!room.TryGetValue(dst, out var target))
        {
            // Destino que não é membro local: vai para o gateway da sala, se houver, senão para fora
            target = room.Values.FirstOrDefault(m => m.IsGateway && m != from);
            if (target is null)
            {
                var external = RoomExternal;
                // External delivery is charged once, for the packet's own length.
                if (external is not null && from.Spend(ip.Length))
                {
                    external(from.RoomId, ip);
                }
                return;
            }
        }

        if (!from.Spend(ip.Length))
        {
            return;
        }
        SendDown(target, ip);
    }
    /// <summary>
    /// O gateway de uma sala pode mandar pacotes com origem em IPs da sala que nenhum membro
    /// ocupa (fora a rede e o broadcast); qualquer outro IP de origem segue proibido.
    /// </summary>
    private bool GatewayMaySend(Session s, uint src)
    {
        if (s.IsGateway && s.RoomSubnet.Contains(src) && src != s.RoomSubnet.Network &&
            src != RoomNet.Broadcast(s.RoomSubnet) && _rooms.TryGetValue(s.RoomId, out var room))
        {
            return !room.ContainsKey(src);
        }
        return false;
    }

    private void HandleDataUp(ReadOnlySpan<byte> packet, IPEndPoint from)
    {
        var id = RelayProtocol.ReadDataUpSession(packet);
        if (!_sessionsById.TryGetValue(id, out var session))
        {
            // Sessão desconhecida: pede novo HELLO ao cliente, no máximo uma vez por segundo por caminho.
            if (_rehelloSent.TryGetValue(from, out var last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(1))
            {
                return;
            }
            if (_rehelloSent.Count > 10_000)
            {
                // Clearing the whole map bounds its memory. Right after a clear, every endpoint
                // may get a REHELLO again.
                _rehelloSent.Clear();
            }
            // The timestamp is recorded before sending, so one endpoint gets at most one REHELLO
            // per second.
            _rehelloSent[from] = DateTime.UtcNow;
            SendToClient(RelayProtocol.BuildRehello(id), from);
            return;
        }

        // Offset 5 skips the type byte and the 4-byte session id read above.
        var plainLength = session.Up.Open(packet, RelayProtocol.DataUpHeader, _upPlain);
        if (plainLength <= 0)
        {
            // -1 ainda renova um caminho já conhecido
            if (plainLength is -1)
            {
                session.TouchPathIfKnown(from);
            }
            return;
        }

        var ipPacket = _upPlain.AsSpan(0, plainLength);
        if (!Ipv4.IsValid(ipPacket))
        {
            return;
        }
        ipPacket = ipPacket[..Ipv4.TotalLength(ipPacket)];

        // Anti-falsificação: o pacote tem que sair do IP virtual desta sessão — ou, para o gateway
        // de uma sala, de um IP livre da sala.
        if (Ipv4.Source(ipPacket) != session.VirtualIp && !GatewayMaySend(session, Ipv4.Source(ipPacket)))
        {
            return;
        }

        session.TouchPath(from);
        session.Touch();

        // Room traffic never reaches the packet device and is not counted in the host-wide
        // PacketsUp.
        if (session.IsRoom)
        {
            Interlocked.Increment(ref session.PacketsUp);
            Interlocked.Add(ref session.BytesUp, ipPacket.Length);
            HandleRoomData(session, ipPacket);
            return;
        }

        // O cliente não fala com a rede dos clientes: barrar aqui evita o tráfego entre túneis.
        if (_clientNetwork.Contains(Ipv4.Destination(ipPacket)))
        {
            return;
        }

        Interlocked.Increment(ref _packetsUp);
        Interlocked.Increment(ref session.PacketsUp);
        Interlocked.Add(ref session.BytesUp, ipPacket.Length);
        _device.Write(ipPacket);
    }

    private void OnDevicePacket(ReadOnlySpan<byte> ip)
    {
        // Only sessions in _sessionsByIp receive device traffic. Room sessions are never added
        // there, so they only get room packets.
        if (!Ipv4.IsValid(ip) || !_sessionsByIp.TryGetValue(Ipv4.Destination(ip), out var session))
        {
            return;
        }
        SendDown(session, ip[..Ipv4.TotalLength(ip)]);
    }

    /// <summary>
    /// Cifra o pacote sob _downLock e o envia ao cliente por todos os caminhos ativos da sessão.
    /// </summary>
    private void SendDown(Session session, ReadOnlySpan<byte> ip)
    {
        // 65482 leaves 25 bytes below 65507, the largest IPv4 UDP payload, for the framing that
        // WriteDataDown adds.
        if (ip.Length > 65482) // o pacote cifrado tem que caber em um datagrama UDP
        {
            return;
        }

        Interlocked.Increment(ref _packetsDown);
        Interlocked.Increment(ref session.PacketsDown);
        Interlocked.Add(ref session.BytesDown, ip.Length);

        lock (_downLock)
        {
            if (!_sessionsById.ContainsKey(session.Id))
            {
                return;
            }

            var length = RelayProtocol.WriteDataDown(_downBuffer, ip, session.Down);
            foreach (var ep in session.ActivePaths(DateTime.UtcNow))
            {
                SendToClient(_downBuffer.AsSpan(0, length), ep);
            }
        }
    }

    /// <summary>
    /// Derruba uma sessão: a sessão de servidor fica revogada por 2 dias (tickets dela passam a
    /// ser recusados), os encaminhamentos dela são fechados e o cliente recebe KICK.
    /// </summary>
    public bool Kick(Guid serverSessionId)
    {
        // The revocation blocks both relay and forward HELLOs for this server session until it
        // lapses and the cleanup loop removes it.
        _revoked[serverSessionId] = DateTimeOffset.UtcNow.AddDays(2);

        foreach (var (client, forward) in _forwards)
        {
            if (forward.SessionId == serverSessionId && _forwards.TryRemove(client, out _))
            {
                forward.Dispose();
            }
        }

        var session = _sessionsById.Values.FirstOrDefault(s => s.ServerSessionId == serverSessionId);
        if (session is null)
        {
            return false;
        }
        SendKick(session);
        RemoveSession(session);
        _log($"Sessão {session.Id:X8} derrubada pelo painel");
        return true;
    }

    /// <summary>Fotografia das sessões para o coletor do painel: contadores e caminhos do multipath.</summary>
    public IReadOnlyList<RelaySessionReport> GetSessionReports() =>
        _sessionsById.Values.Select(s => new RelaySessionReport(
            s.ServerSessionId, s.UserId, RelayProtocol.ToIPAddress(s.VirtualIp).ToString(), s.Client.ToString(),
            s.ConnectedAt, new DateTimeOffset(s.LastSeen, TimeSpan.Zero),
            Interlocked.Read(ref s.PacketsUp), Interlocked.Read(ref s.PacketsDown),
            Interlocked.Read(ref s.BytesUp), Interlocked.Read(ref s.BytesDown)))
        .ToList();

    private void RemoveSession(Session s)
    {
        lock (_allocLock)
        {
            // Só mexe na entrada desta sessão, e se ela ainda for a ocupante.
            _sessionsById.TryRemove(s.Id, out _);
            if (s.IsRoom)
            {
                if (_rooms.TryGetValue(s.RoomId, out var room))
                {
                    // Removing by key and value deletes the entry only while this session still
                    // holds the IP. A newer occupant of the same IP is left alone.
                    room.TryRemove(new KeyValuePair<uint, Session>(s.VirtualIp, s));
                    if (room.IsEmpty)
                    {
                        // An emptied room is dropped from _rooms, and RoomCount also skips empty
                        // ones.
                        _rooms.TryRemove(s.RoomId, out _);
                    }
                }
            }
            else
            {
                // Same rule as for rooms: only this session's own entry is removed.
                _sessionsByIp.TryRemove(new KeyValuePair<uint, Session>(s.VirtualIp, s));
            }
        }
        lock (_downLock)
        {
            // Disposal waits for any seal in progress in SendDown, SendKick or the HELLO ack,
            // since all of them hold _downLock.
            s.Dispose();
        }
    }

    private void SendToClient(ReadOnlySpan<byte> data, IPEndPoint to)
    {
        try
        {
            _main.Client.SendTo(data, SocketFlags.None, to);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task CleanupLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), ct);
            }
            catch (OperationCanceledException) { break; }

            var now = DateTime.UtcNow;

            foreach (var (id, session) in _sessionsById)
            {
                if (now - session.LastSeen > SessionIdle)
                {
                    RemoveSession(session);
                    _log($"Sessão {id:X8} expirada");
                }
            }

            foreach (var (client, forward) in _forwards)
            {
                // Only client traffic and repeated HELLOs refresh a forward. Datagrams coming back
                // from the exit do not.
                if (now - forward.LastSeen > ForwardIdle && _forwards.TryRemove(client, out _))
                {
                    forward.Dispose();
                }
            }

            // Revogações vencidas saem.
            foreach (var (id, at) in _revoked)
            {
                if (at < DateTimeOffset.UtcNow)
                {
                    _revoked.TryRemove(id, out _);
                }
            }

            // Anti-spam de REHELLO por caminho: limpa itens >1 min.
            foreach (var (ep, ex) in _rehelloSent)
            {
                if (now - ex > TimeSpan.FromMinutes(1))
                {
                    _rehelloSent.TryRemove(ep, out _);
                }
            }
        }
    }
    /// <summary>
    /// No Windows, um ICMP de porta inalcançável faz o socket UDP falhar com ConnectionReset no
    /// recebimento seguinte; SIO_UDP_CONNRESET desligado evita isso. Só se aplica no Windows.
    /// </summary>
    private static void IgnoreConnReset(Socket socket)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        const int SIO_UDP_CONNRESET = -1744830452;
        socket.IOControl(SIO_UDP_CONNRESET, new byte[] { 0 }, null);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first and then disposing the socket ends the pending receive. Unsubscribing
        // before disposing the device stops late device packets.
        _cts.Cancel();
        _main.Dispose();
        _device.PacketReceived -= OnDevicePacket;
        _device.Dispose();

        foreach (var forward in _forwards.Values)
        {
            forward.Dispose();
        }
        _forwards.Clear();

        try
        {
            if (_receiveLoop is not null) await _receiveLoop;
            if (_cleanupLoop is not null) await _cleanupLoop;
        }
        catch
        {
        }

        _cts.Dispose();
    }
    /// <summary>
    /// Encaminhamento: cada cliente ganha um socket UDP próprio para o destino de saída; o que o
    /// cliente manda vai para a saída e o que volta da saída segue para o cliente.
    /// </summary>
    private sealed class Forward : IDisposable
    {
        private readonly RelayHost _owner;
        private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public Forward(IPEndPoint client, IPEndPoint exit, Guid sessionId, RelayHost owner)
        {
            Client = client;
            Exit = exit;
            SessionId = sessionId;
            _owner = owner;
            // Each forward gets its own ephemeral port, so whatever arrives on it belongs to this
            // one client.
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            RelayHost.IgnoreConnReset(_socket); // sem isso um ConnectionReset atrapalha o recebimento
        }

        public IPEndPoint Client { get; }
        public IPEndPoint Exit { get; }
        public Guid SessionId { get; }
        public DateTime LastSeen { get; private set; } = DateTime.UtcNow;

        public void Touch() => LastSeen = DateTime.UtcNow;

        public void SendToExit(ReadOnlySpan<byte> data)
        {
            Touch();
            try
            {
                _socket.SendTo(data, SocketFlags.None, Exit);
            }
            catch
            {
            }
        }

        public void Start(CancellationToken ct)
        {
            // The token is host-wide, so one forward's loop ends when Dispose closes its socket
            // and the receive throws.
            _ = Task.Run(async () =>
            {
                var buffer = new byte[RelayProtocol.MaxDatagram];
                EndPoint any = new IPEndPoint(IPAddress.Any, 0);
                while (!ct.IsCancellationRequested)
                {
                    SocketReceiveFromResult r;
                    try
                    {
                        r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct);
                    }
                    catch (SocketException)
                    {
                        continue; // erro de socket (ICMP, por exemplo): segue recebendo
                    }
                    catch
                    {
                        break;
                    }
                    // Datagrams from any endpoint other than the exit are dropped.
                    if (((IPEndPoint)r.RemoteEndPoint).Equals(Exit))
                    {
                        _owner.SendToClient(buffer.AsSpan(0, r.ReceivedBytes), Client);
                    }
                }
            }, ct);
        }

        public void Dispose()
        {
            try
            {
                _socket.Dispose();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Estado de uma sessão: cifras dos dois sentidos, caminhos do multipath, anti-replay do
    /// HELLO, contadores e, nas salas, o limite de vazão.
    /// </summary>
    private sealed class Session : IDisposable
    {
        private readonly object _pathLock = new();
        private readonly Dictionary<IPEndPoint, DateTime> _paths = new();
        private readonly HashSet<long> _recentHellos = new();
        private long _lastHelloTs = long.MinValue;

        private byte[] _key;

        public Session(uint id, uint virtualIp, IPEndPoint client, RelayTicketInfo ticket, byte[] sessionKey, ReadOnlySpan<byte> clientSalt, Ipv4Cidr roomSubnet = default, long roomBytesPerSecond = 0)
        {
            Id = id;
            VirtualIp = virtualIp;
            Client = client;
            RoomId = ticket.RoomId;
            IsGateway = ticket.IsGateway;
            RoomSubnet = roomSubnet;
            _rate = roomBytesPerSecond;
            // At 64 KiB/s the bucket starts with 65536 bytes.
            _tokens = roomBytesPerSecond; // uma rajada inicial
            _refilledAt = System.Diagnostics.Stopwatch.GetTimestamp();
            ServerSessionId = ticket.SessionId;
            UserId = ticket.UserId;
            _key = sessionKey;
            ClientSalt = clientSalt.ToArray();
            RelaySalt = TunnelCrypto.RandomSalt();
            Up = new PacketOpener(TunnelCrypto.UpKey(sessionKey, ClientSalt), CipherDirection.Up);
            Down = new PacketSealer(TunnelCrypto.DownKey(sessionKey, ClientSalt, RelaySalt), CipherDirection.Down);
        }
        public Guid ServerSessionId { get; }
        public Guid RoomId { get; }
        public bool IsRoom => RoomId != Guid.Empty;
        public bool IsGateway { get; }
        public Ipv4Cidr RoomSubnet { get; }

        /// <summary>
        /// Balde de vazão desta sessão (só salas têm limite): a rajada máxima equivale a um
        /// segundo de vazão.
        /// </summary>
        public bool Spend(long bytes)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Refill follows elapsed time, capped at one second of rate: at 65536 B/s, 0.5 s idle
            // adds 32768 tokens. Spend takes no lock; it is only reached from the single receive
            // loop through HandleRoomData.
            var seconds = (now - _refilledAt) / (double)System.Diagnostics.Stopwatch.Frequency;
            _refilledAt = now;
            _tokens = Math.Min(_rate, _tokens + seconds * _rate);
            if (_tokens < bytes)
            {
                return false;
            }
            _tokens -= bytes;
            return true;
        }
        private readonly long _rate;
        private double _tokens;
        private long _refilledAt;
        public long PacketsUp;
        public long PacketsDown;
        public long BytesUp;
        public long BytesDown;
        public Guid UserId { get; }
        public uint Id { get; }
        public uint VirtualIp { get; }
        public IPEndPoint Client { get; private set; }
        public byte[] ClientSalt { get; private set; }
        public byte[] RelaySalt { get; private set; }
        public DateTimeOffset ConnectedAt { get; } = DateTimeOffset.UtcNow;
        public DateTime LastSeen { get; private set; } = DateTime.UtcNow;

        public PacketOpener Up { get; private set; }
        public PacketSealer Down { get; private set; }

        public void Touch() => LastSeen = DateTime.UtcNow;

        private const long HelloWindowMs = 30_000;

        /// <summary>
        /// Anti-replay: um HELLO novo (timestamp não visto) é aceito e o timestamp lembrado;
        /// repetição e timestamp mais de 30 s atrás do mais recente são jogados fora.
        /// </summary>
        public bool AcceptHello(long ts)
        {
            lock (_pathLock)
            {
                if (_recentHellos.Contains(ts))
                {
                    return false;
                }
                // HELLO mais velho que a janela do anti-replay: descarta.
                if (_lastHelloTs != long.MinValue && ts < _lastHelloTs - HelloWindowMs)
                {
                    return false;
                }
                _recentHellos.Add(ts);
                // At most 64 timestamps are kept, and the smallest is dropped first.
                if (_recentHellos.Count > 64)
                {
                    _recentHellos.Remove(_recentHellos.Min());
                }
                if (ts > _lastHelloTs)
                {
                    _lastHelloTs = ts;
                }
                return true;
            }
        }

        /// <summary>
        /// Registra o caminho (IP:porta UDP) pelo qual um pacote veio (cliente pode ter vários caminhos ativos). Mantém os MaxPathsPerSession mais recentes.
        /// </summary>
        public void TouchPath(IPEndPoint ep)
        {
            lock (_pathLock)
            {
                var now = DateTime.UtcNow;
                // A fifth path evicts the least recently seen one.
                if (!_paths.ContainsKey(ep) && _paths.Count >= MaxPathsPerSession)
                {
                    _paths.Remove(_paths.MinBy(p => p.Value).Key);
                }
                _paths[ep] = now;
                // Client always follows the latest path and is the fallback in ActivePaths.
                Client = ep;
            }
        }

        /// <summary>Renova um caminho já conhecido sem promover um caminho desconhecido.</summary>
        public void TouchPathIfKnown(IPEndPoint ep)
        {
            lock (_pathLock)
            {
                if (_paths.ContainsKey(ep))
                {
                    _paths[ep] = DateTime.UtcNow;
                }
            }
        }

        public List<IPEndPoint> ActivePaths(DateTime now)
        {
            lock (_pathLock)
            {
                var active = _paths.Where(p => now - p.Value < PathIdle).Select(p => p.Key).ToList();
                // With no path seen in the last 30 s, the last known Client is used, so sends
                // always have a destination.
                if (active.Count == 0)
                {
                    active.Add(Client);
                }
                return active;
            }
        }

        /// <summary>
        /// Troca de chave numa sessão ativa (salt do cliente novo): cifras novas nos dois sentidos,
        /// caminhos e anti-replay zerados.
        /// </summary>
        public void Rekey(byte[] sessionKey, ReadOnlySpan<byte> clientSalt)
        {
            // New ciphers are built before the old ones are disposed.
            _key = sessionKey;
            var oldUp = Up;
            var oldDown = Down;
            ClientSalt = clientSalt.ToArray();
            RelaySalt = TunnelCrypto.RandomSalt();
            Up = new PacketOpener(TunnelCrypto.UpKey(_key, ClientSalt), CipherDirection.Up);
            Down = new PacketSealer(TunnelCrypto.DownKey(_key, ClientSalt, RelaySalt), CipherDirection.Down);
            oldUp.Dispose();
            oldDown.Dispose();
            // After this clear, the caller must call AcceptHello and TouchPath again, and
            // HandleHello does both right after the rekey.
            lock (_pathLock)
            {
                _paths.Clear();
                _recentHellos.Clear();
                _lastHelloTs = long.MinValue;
            }
        }

        public void Dispose()
        {
            Up.Dispose();
            Down.Dispose();
        }
    }
}
