using System.ComponentModel;
using System.Runtime.InteropServices;
using BelneNia.Core.Net;
using BelneNia.Core.Rooms;
using BelneNia.Core.Tunnel;
using BelneNia.Engine.Native;

namespace BelneNia.Engine;

/// <summary>A metade de E/S do túnel da sala: adaptador, leitura e pacotes vindos do relé.</summary>
public sealed partial class RoomTunnel
{
    public async Task StartAsync(CancellationToken ct)
    {
        if (!TunnelEngine.WintunAvailable())
            throw new FileNotFoundException("wintun.dll não encontrado ao lado do executável. Recompile o projeto.");

        // 1) Entra na sala pelo relé: o IP vem do ticket.
        _tunnel = new RelayTunnel(_relay, null, true);
        var info = await _tunnel.ConnectAsync(ct);
        _log($"Sala {_options.RoomName}: conectado a {_relay.Name} ({_tunnel.RemoteEndPoint}), IP {RoomNet.ToText(_ip)}/{_options.Prefix}");

        // 2) Adaptador da LAN com o endereço da sala.
        _adapter = Wintun.CreateAdapter(AdapterName, "BelneNia", ref AdapterGuid);
        if (_adapter == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Falha ao criar o adaptador Wintun (execute como administrador).");
        Wintun.GetAdapterLuid(_adapter, out var luid);
        var ifIndex = IpHelper.LuidToIndex(luid);
        IpHelper.AddAddress(luid, _ip, _options.Prefix);
        var mtuErr = IpHelper.TrySetMtu(ifIndex, info.Mtu);
        if (mtuErr != null) _log($"Aviso: não foi possível ajustar o MTU ({mtuErr}).");
        _ = MarkPublicAsync(ifIndex);

        // 3) Sessão de E/S, depois os pacotes do relé e a thread de leitura.
        _session = Wintun.StartSession(_adapter, Wintun.RingCapacity);
        if (_session == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Falha ao iniciar a sessão Wintun.");
        _tunnel.PacketReceived += OnPacketFromRelay;
        _tunnel.Rejected += () => Rejected?.Invoke();

        _quitEvent = Kernel32.CreateEvent(0, true, false, null);
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "BelneNia LAN rx", Priority = ThreadPriority.AboveNormal };
        _readThread.Start();

        // Uma sonda por segundo a cada peer: a janela do PeerMeter cobre os últimos 30 s.
        _probeTimer = new System.Threading.Timer(_ => Probe(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    /// <summary>Lê os pacotes que os jogos mandam à LAN da sala e os envia ao relé.</summary>
    private unsafe void ReadLoop()
    {
        var handles = new[] { Wintun.GetReadWaitEvent(_session), _quitEvent };

        while (Volatile.Read(ref _disposed) == 0)
        {
            var packet = Wintun.ReceivePacket(_session, out var size);
            if (packet == 0)
            {
                var err = Marshal.GetLastWin32Error();
                if (err == Wintun.ERROR_NO_MORE_ITEMS)
                {
                    if (Kernel32.WaitForMultipleObjects(2, handles, false, Kernel32.INFINITE) != Kernel32.WAIT_OBJECT_0) break;
                    continue;
                }
                if (err != Wintun.ERROR_HANDLE_EOF) _log($"Erro lendo do adaptador da sala: {err}");
                break;
            }

            try
            {
                var ip = new ReadOnlySpan<byte>((void*)packet, (int)size);
                if (!Ipv4.IsValid(ip)) continue;
                ip = ip[..Ipv4.TotalLength(ip)];
                // Só o que é da sala (peers e broadcast) sai pelo relé.
                var destination = Ipv4.Destination(ip);
                if (destination != uint.MaxValue && !_subnet.Contains(destination)) continue;
                // The firewall learns the flow first, so the peer's reply is let in.
                _firewall.OnOutbound(ip);
                try { _tunnel!.SendPacket(ip); }
                catch (Exception) { continue; }
                Interlocked.Add(ref _bytesUp, ip.Length);
            }
            finally
            {
                Wintun.ReleaseReceivePacket(_session, packet);
            }
        }
    }

    /// <summary>Pacote da sala vindo do relé: sondas são respondidas/medidas aqui, o resto passa pelo firewall e desce no adaptador.</summary>
    private unsafe void OnPacketFromRelay(ReadOnlySpan<byte> ipPacket)
    {
        if (Volatile.Read(ref _disposed) != 0 || _session == 0) return;
        if (!Ipv4.IsValid(ipPacket)) return;
        ipPacket = ipPacket[..Ipv4.TotalLength(ipPacket)];
        var destination = Ipv4.Destination(ipPacket);
        if (destination != _ip && destination != _broadcast && destination != uint.MaxValue) return;

        if (RoomProbe.TryRead(ipPacket, out var reply, out var seq, out var timestamp))
        {
            var peer = Ipv4.Source(ipPacket);
            if (!reply)
            {
                // The peer's own seq and clock go back untouched; it computes the RTT.
                try { _tunnel?.SendPacket(RoomProbe.Build(_ip, peer, reply: true, seq, timestamp)); }
                catch { }
                return;
            }
            PeerMeter? meter;
            lock (_peersLock) _peers.TryGetValue(peer, out meter);
            meter?.Received(seq, timestamp);
            return;
        }

        if (!_firewall.AllowInbound(ipPacket)) return;
        var p = Wintun.AllocateSendPacket(_session, (uint)ipPacket.Length);
        if (p == 0) return; // fila cheia: descarta
        ipPacket.CopyTo(new Span<byte>((void*)p, ipPacket.Length));
        Wintun.SendPacket(_session, p);
        Interlocked.Add(ref _bytesDown, ipPacket.Length);
    }
}
