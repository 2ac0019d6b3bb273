using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Latency;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Tunnel;

/// <summary>
/// O transporte de dados do BelneNia. Fala o protocolo de <c>RelayProtocol</c> por um ou mais
/// caminhos UDP até o relay — direto ou através de entradas intermediárias.
/// <para>
/// O hello carrega o token e o salt do cliente; a resposta do relay traz o salt dele,
/// e daí sai a chave de descida. Os pacotes de jogo viajam criptografados nos dois sentidos.</para>
/// </summary>
public sealed class RelayTunnel : IDisposable
{
    private readonly RelayServer _relay;
    private readonly IReadOnlyList<RelayPathDto> _entryPaths;
    private readonly bool _useDirect;

    private readonly byte[] _sessionKey;
    private readonly PacketSealer _up;
    private PacketOpener? _down;
    private byte[]? _relaySalt;
    private readonly List<TunnelPath> _paths = new();

    private readonly byte[] _sendBuffer = new byte[RelayProtocol.MaxDatagram];
    private readonly object _sendLock = new();
    private readonly object _ackLock = new();

    private readonly CancellationTokenSource _cts = new();
    private readonly byte[] _clientSalt = TunnelCrypto.RandomSalt();

    // Só a ordem do hello, não a hora de verdade — o relay só olha se cresce a cada envio.
    // Parte da hora de agora e só incrementa a cada hello.
    private long _helloTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private Timer? _keepAlive;
    private int _keepAliveTicks;
    private TaskCompletionSource<HelloAckInfo>? _helloWaiter;
    private long _lastRehelloTicks;

    public RelayTunnel(RelayServer relay, IReadOnlyList<RelayPathDto>? entryPaths = null, bool useDirect = true)
    {
        _relay = relay;
        _entryPaths = entryPaths ?? relay.Paths;
        // && binds tighter than ||, so a relay with no entry paths always gets the direct path,
        // even with useDirect false. Passing entryPaths explicitly ignores relay.UseDirect.
        _useDirect = (entryPaths == null ? relay.UseDirect : true) && useDirect || _entryPaths.Count == 0;

        try { _sessionKey = Convert.FromBase64String(relay.SessionKey); }
        catch (FormatException) { _sessionKey = Array.Empty<byte>(); }
        // Anything but exactly 32 decoded bytes is refused, including a missing or malformed
        // base64 key.
        if (_sessionKey.Length != 32)
        {
            throw new InvalidOperationException("O servidor não enviou a chave da sessão. Atualize o servidor BelneNia.");
        }

        _up = new PacketSealer(TunnelCrypto.UpKey(_sessionKey, _clientSalt), CipherDirection.Up);
    }

    public IPEndPoint? RemoteEndPoint { get; private set; }

    /// <summary>
    /// RemoteEndPoint is null before ConnectAsync and is filtered out here.
    /// </summary>
    public IReadOnlyList<IPEndPoint> RelayEndPoints =>
        _paths.Select(p => p.Remote).Append(RemoteEndPoint!).Where(e => e is not null).Distinct().ToList()!;
    public HelloAckInfo Session { get; private set; } = default!;
    public double? LastRttMs => Best?.LastRttMs;
    public bool Alive => _paths.Any(p => p.Alive);

    /// <summary>
    /// Sinal do melhor caminho.
    /// </summary>
    public QualitySnapshot Quality =>
        Best?.Meter.Snapshot(Stopwatch.GetTimestamp()) ?? new QualitySnapshot(null, null, null, null, 0, 0, 0, Array.Empty<double?>());

    /// <summary>Caminhos na ordem em que foram abertos, com latência e
    /// perda de cada um (usado pelo Teste de velocidade pra mostrar o detalhe por caminho).</summary>
    public IReadOnlyList<PathStat> Paths =>
        _paths.Select(p =>
        {
            var s = p.Meter.Snapshot(Stopwatch.GetTimestamp());
            return new PathStat(p.Name, p.ViaRelay, s.AvgMs, s.LossPercent, p.Alive);
        }).ToList();

    /// <summary>O caminho com a latência atual mais baixa entre os que estão prontos.</summary>
    private TunnelPath? Best =>
        _paths.Where(p => p.Ready).OrderBy(p => p.Meter.Snapshot(Stopwatch.GetTimestamp()).AvgMs ?? double.MaxValue).FirstOrDefault();

    public event PacketHandler? PacketReceived;
    public event Action? Rejected;

    public async Task<HelloAckInfo> ConnectAsync(CancellationToken ct)
    {
        RemoteEndPoint = _relay.FixedEndPoint
            ?? await RelayProber.ResolveAsync(_relay.Host, _relay.Port, ct);

        // A prebound socket skips local binds entirely and yields one direct path on that socket.
        // Otherwise, when direct paths are allowed, at most 4 local IPs each get their own direct path.
        var binds = _relay.PreboundSocket != null ? new List<string>()
            : _relay.BindLocalIps.Where(ip => !string.IsNullOrWhiteSpace(ip)).Take(4).ToList();
        if (binds.Count == 0)
        {
            if (_useDirect) _paths.Add(new TunnelPath(_relay.Name, RemoteEndPoint!, null, null, _relay.PreboundSocket) { Ready = true });
        }
        else if (_useDirect)
        {
            for (int i = 0; i < binds.Count; i++)
            {
                string name = binds.Count == 1 ? _relay.Name : $"{_relay.Name}#{i + 1}";
                _paths.Add(new TunnelPath(name, RemoteEndPoint!, null, binds[i]) { Ready = true });
            }
        }

        foreach (var entry in _entryPaths)
        {
            try
            {
                var entryAddress = await RelayProber.ResolveAsync(entry.Host, entry.Port, ct);
                // Entry paths share only the first local bind, or none when there are no binds.
                string? bind = binds.FirstOrDefault();
                _paths.Add(new TunnelPath($"via {entry.Name}", entryAddress, entry.ForwardTicket, bind));
            }
            catch
            {
                // Entrada pode ficar off; ela não pode impedir o caminho direto ou outras entradas.
            }
        }

        foreach (var path in _paths)
        {
            string? bindIp = path.LocalBind;
            if (bindIp != null && IPAddress.TryParse(bindIp, out var ip))
            {
                // A failed bind is ignored, and Connect then lets the OS pick the local address.
                try { path.Socket.Bind(new IPEndPoint(ip, 0)); } catch { /* ignora */ }
            }
            // Connecting the UDP socket lets Send/Receive omit the endpoint, and Receive only
            // delivers datagrams from that remote.
            path.Socket.Connect(path.Remote);
            DisableConnReset(path.Socket);
            path.Thread = new Thread(() => ReceiveLoop(path)) { IsBackground = true, Name = "BelneNia relay rx " + path.Name };
            path.Thread.Start();
        }

        // Caminhos via entrada só valem depois que a entrada confirma o encaminhamento;
        // os que não confirmam em até 3 tentativas são descartados.
        var entries = _paths.Where(p => p.ViaRelay).ToList();
        if (entries.Count > 0)
        {
            // The wait is bounded at 3 × 600 ms = 1.8 s. It stops early once every entry is Ready
            // or Refused.
            for (int attempt = 0; attempt < 3 && entries.Any(p => !p.Ready && !p.Refused); attempt++)
            {
                foreach (var entry in entries.Where(p => !p.Ready && !p.Refused))
                    entry.Send(RelayProtocol.BuildForwardHello(entry.ForwardTicket!));
                await Task.Delay(600, ct);
            }
            // Refused entries are never Ready, so they are removed here too.
            foreach (var entry in entries.Where(p => !p.Ready).ToList())
            {
                entry.Dispose();
                _paths.Remove(entry);
            }
        }
        if (_paths.Count == 0)
            throw new TimeoutException("Não foi possível abrir o caminho até " + _relay.Name + ".");

        for (int attempt = 1; ; attempt++)
        {
            // Each attempt gets a fresh waiter. RunContinuationsAsynchronously keeps TrySetResult
            // on a receive thread from running the rest of ConnectAsync inline.
            _helloWaiter = new TaskCompletionSource<HelloAckInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            SendHello();
            if (await Task.WhenAny(_helloWaiter.Task, Task.Delay(1500, ct)) == _helloWaiter.Task)
            {
                Session = await _helloWaiter.Task;
                break;
            }
            // A cancelled delay ends at once: the caller's cancel ends the wait, not a timeout.
            ct.ThrowIfCancellationRequested();
            // At most 3 tries × 1.5 s before giving up.
            if (attempt >= 3)
                throw new TimeoutException("Relay " + _relay.Name + " não respondeu.");
        }

        // Seeds the pong time so Alive is true for the first 10 s, before any real pong.
        foreach (var path in _paths) path.MarkPong(Stopwatch.GetTimestamp());
        // Fires immediately, then every second. With the % 20 below, forward-hello and hello are
        // resent every 20 s.
        _keepAlive = new Timer(_ => KeepAlive(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        return Session;
    }

    private void SendHello()
    {
        // O hello vai em todo caminho pronto.
        foreach (var path in _paths.Where(p => p.Ready))
            path.Send(RelayProtocol.BuildHello(_relay.Token, _sessionKey, _clientSalt, Interlocked.Increment(ref _helloTs)));
    }

    private void KeepAlive()
    {
        try
        {
            foreach (var path in _paths.Where(p => p.Ready))
            {
                long stamp = Stopwatch.GetTimestamp();
                path.Meter.OnPing(stamp);
                path.Send(RelayProtocol.BuildPing(stamp));
            }
            // A cada 20 s repete o pedido de encaminhamento nas entradas e o hello.
            if (++_keepAliveTicks % 20 == 0)
            {
                foreach (var entry in _paths.Where(p => p.ViaRelay))
                    entry.Send(RelayProtocol.BuildForwardHello(entry.ForwardTicket!));
                SendHello();
            }
        }
        catch { /* ignora */ }
    }

    public void SendPacket(ReadOnlySpan<byte> ipPacket)
    {
        // Oversized packets are dropped silently. The largest accepted ipPacket is 65478 bytes (29
        // + 65478 = 65507).
        if (29 + ipPacket.Length > RelayProtocol.MaxDatagram) return;
        // The shared _sendBuffer and the _up sealer are used by every caller, so sealing and
        // sending are serialized.
        lock (_sendLock)
        {
            int length = RelayProtocol.WriteDataUp(_sendBuffer, Session.SessionId, ipPacket, _up);
            // Failover: só o melhor caminho recebe o jogo.
            if (string.Equals(_relay.MultiNetMode, MultiNetMode.Failover, StringComparison.OrdinalIgnoreCase)
                && _relay.BindLocalIps.Count > 1)
            {
                Best?.Send(_sendBuffer.AsSpan(0, length));
                return;
            }

            foreach (var path in _paths)
                if (path.Ready) path.Send(_sendBuffer.AsSpan(0, length));
        }
    }

    private void ReceiveLoop(TunnelPath path)
    {
        var buffer = new byte[RelayProtocol.MaxDatagram];
        var plaintext = new byte[RelayProtocol.MaxDatagram];
        while (!_cts.IsCancellationRequested)
        {
            int length;
            try { length = path.Socket.Receive(buffer); }
            catch (SocketException) { if (_cts.IsCancellationRequested) break; else continue; }
            catch (ObjectDisposedException) { break; }
            if (length < 1) continue;
            var packet = buffer.AsSpan(0, length);
            switch (packet[0])
            {
                // Data is ignored until a hello ack has set the down key. Packets that fail to
                // open (written <= 0) are dropped.
                case RelayProtocol.DataDown when _down != null: // dados de volta
                    int written = _down.Open(packet, RelayProtocol.DataDownHeader, plaintext);
                    if (written > 0) PacketReceived?.Invoke(plaintext.AsSpan(0, written));
                    break;
                // 1 type byte plus an 8-byte timestamp.
                case RelayProtocol.Pong when length >= 1 + 8: // pong
                    long now = Stopwatch.GetTimestamp();
                    double? round = path.Meter.OnPong(RelayProtocol.ReadTimestamp(packet), now);
                    if (round is double ms) path.LastRttMs = ms;
                    path.MarkPong(now);
                    break;
                case RelayProtocol.ForwardAck when path.ViaRelay: // entrada pronta
                    path.Ready = true;
                    break;
                case RelayProtocol.ForwardNak when path.ViaRelay: // entrada recusou
                    path.Refused = true;
                    break;
                // One receive thread runs per path, so acks can arrive concurrently. The lock
                // keeps _down and _relaySalt consistent.
                case RelayProtocol.HelloAck when length >= 52: // resposta do hello
                    bool accepted;
                    HelloAckInfo info;
                    lock (_ackLock)
                    {
                        accepted = TryAcceptAck(packet, out info);
                    }
                    if (!accepted) break;
                    // During ConnectAsync the ack completes the waiter. Afterwards, acks to
                    // re-hellos refresh Session.
                    if (_helloWaiter is { Task: { IsCompleted: false } })
                        _helloWaiter.TrySetResult(info);
                    else
                        Session = info;
                    break;

                case RelayProtocol.Rehello when length >= 5: // relay pede novo hello
                    // Only honored after connect finished and only for the current SessionId.
                    if (_helloWaiter is not { Task: { IsCompleted: true } }
                        || BinaryPrimitives.ReadUInt32BigEndian(packet[1..]) != Session.SessionId)
                        break;
                    long previous = Interlocked.Read(ref _lastRehelloTicks);
                    // No máximo 1 hello por segundo, mesmo sob pacotes hostis na porta aberta. Só o
                    // hello enviado marca a hora, então pedidos seguidos ainda recebem um por segundo.
                    if (Stopwatch.GetElapsedTime(previous) > TimeSpan.FromSeconds(1)
                        && Interlocked.CompareExchange(ref _lastRehelloTicks, Stopwatch.GetTimestamp(), previous) == previous) SendHello();
                    break;
                // A kick counts only if it validates under the current down key.
                case RelayProtocol.Kick when _down != null && RelayProtocol.IsValidKick(packet, _down): // expulso
                    if (_helloWaiter is { Task: { IsCompleted: false } })
                        _helloWaiter.TrySetException(new UnauthorizedAccessException("Acesso recusado pelo relay."));
                    else Rejected?.Invoke();
                    break;

                case RelayProtocol.HelloNak: // hello recusado
                    if (_helloWaiter is { Task: { IsCompleted: false } })
                        _helloWaiter.TrySetException(new UnauthorizedAccessException("Acesso recusado pelo relay."));
                    break;
            }
        }
    }

    /// <summary>
    /// O ack também carrega salt. Se é o mesmo salt já aceito, reaproveita a chave de descida atual;
    /// um salt novo só troca a chave se o ack abrir com ela.
    /// </summary>
    private bool TryAcceptAck(ReadOnlySpan<byte> packet, out HelloAckInfo info)
    {
        // Copied because the span points into the receive buffer, which the next Receive
        // overwrites, and the salt is kept in _relaySalt.
        byte[] salt = RelayProtocol.HelloAckSalt(packet).ToArray();
        if (_down != null && _relaySalt != null && salt.AsSpan().SequenceEqual(_relaySalt))
            return RelayProtocol.TryReadHelloAck(packet, _down, out info);

        var candidate = new PacketOpener(TunnelCrypto.DownKey(_sessionKey, _clientSalt, salt), CipherDirection.Down);
        if (!RelayProtocol.TryReadHelloAck(packet, candidate, out info))
        {
            // A failed candidate leaves the existing _down and _relaySalt untouched.
            candidate.Dispose();
            return false;
        }

        _relaySalt = salt;
        _down = candidate;
        return true;
    }

    // Desliga o SIO_UDP_CONNRESET: no Windows um ICMP Port Unreachable faz o próximo Receive
    // do socket UDP falhar com WSAECONNRESET (10054).
    private static void DisableConnReset(Socket socket)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); }
        catch { /* socket UDP é a única hipótese prática aqui */ }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _keepAlive?.Dispose();
        foreach (var path in _paths) path.Dispose();
        // Sockets are disposed first so a blocked Receive throws and the loop exits. Each thread
        // then gets up to 500 ms to finish.
        foreach (var path in _paths) path.Thread?.Join(500);
        _cts.Dispose();
        _up.Dispose();
        _down?.Dispose();
    }

    /// <summary>
    /// Caminho até o servidor. <c>ForwardTicket != null</c> quer dizer que os pacotes atravessam
    /// uma entrada intermediária. Só manda o jogo depois de <see cref="Ready"/>.
    /// </summary>
    private sealed class TunnelPath : IDisposable
    {
        private long _lastPongTicks;
        private readonly object _lock = new();

        public TunnelPath(string name, IPEndPoint remote, string? forwardTicket, string? localBind = null,
            Socket? socket = null)
        {
            Name = name;
            Remote = remote;
            ForwardTicket = forwardTicket;
            LocalBind = localBind;
            Socket = socket ?? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        public string Name { get; }
        public IPEndPoint Remote { get; }
        public string? ForwardTicket { get; }
        public string? LocalBind { get; }
        public bool ViaRelay => ForwardTicket != null;
        public Socket Socket { get; }
        public Thread? Thread { get; set; }
        public volatile bool Ready;
        public volatile bool Refused;
        public double? LastRttMs { get; set; }
        public QualityMeter Meter { get; } = new();

        /// <summary>Pronto e com pong recebido nos últimos 10 s.</summary>
        public bool Alive =>
            Ready && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastPongTicks)) < TimeSpan.FromSeconds(10);

        public void MarkPong(long now) => Interlocked.Exchange(ref _lastPongTicks, now);

        public void Send(ReadOnlySpan<byte> data)
        {
            // Send runs from the timer, SendPacket and receive threads, so access to the socket is
            // serialized per path.
            lock (_lock)
            {
                try { Socket.Send(data); }
                catch (SocketException) { /* ignora */ }
                catch (ObjectDisposedException) { }
            }
        }

        public void Dispose()
        {
            try { Socket.Dispose(); } catch { /* ignora */ }
        }
    }
}
