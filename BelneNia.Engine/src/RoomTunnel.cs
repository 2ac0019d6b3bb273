/*
 * Keeps the state of a room's virtual LAN: Wintun adapter and session handles, the relay tunnel, a
 * firewall and a meter per peer. The constructor derives the subnet and broadcast address from the
 * options and seeds the peer table. Update and SetPeers swap that table under _peersLock; Probe
 * and GetStats copy it under the same lock and work on the copy. Dispose runs once and tears
 * things down in order: timer, read thread, tunnel, session, adapter, event handle.
 */
using System.Diagnostics;
using BelneNia.Core.Config;
using BelneNia.Core.Net;
using BelneNia.Core.Rooms;
using BelneNia.Core.Tunnel;
using BelneNia.Engine.Native;

namespace BelneNia.Engine;

/// <summary>
/// A LAN virtual da sala: um adaptador Wintun com o endereço da sala, cujos pacotes vão
/// e voltam pelo túnel do relé, com uma sonda periódica que mede cada peer.
/// </summary>
public sealed partial class RoomTunnel : IRoomTunnel
{
    private const string AdapterName = "BelneNia LAN";
    private static Guid AdapterGuid = new("9d2b7c41-58e3-4f0a-b6d4-2a7e1c3f8b55");

    private readonly RoomTunnelOptions _options;
    private readonly RelayServer _relay;
    private readonly Action<string> _log;
    private readonly RoomFirewall _firewall;
    private readonly Ipv4Cidr _subnet;
    private readonly uint _ip, _broadcast;

    private RelayTunnel? _tunnel;
    private nint _adapter, _session, _quitEvent;
    private Thread? _readThread;
    private System.Threading.Timer? _probeTimer;
    private uint _seq;
    private int _disposed;

    private long _bytesUp, _bytesDown;
    private readonly object _peersLock = new();
    private Dictionary<uint, PeerMeter> _peers = new();

    public RoomTunnel(RoomTunnelOptions options, RelayServer relay, Action<string>? log = null)
    {
        _options = options;
        _relay = relay;
        _log = log ?? (_ => { });
        _ip = options.Ip;
        _subnet = new Ipv4Cidr(options.Ip & new Ipv4Cidr(0, options.Prefix).Mask, options.Prefix);
        _broadcast = RoomNet.Broadcast(_subnet);
        _firewall = new RoomFirewall(options.Allowed, options.OpenMode);
        // _peers is still empty here, so every initial peer gets a fresh meter.
        SetPeers(options.Peers);
    }

    public event Action? Rejected;

    /// <summary>Marca a rede do adaptador como Pública, tentando depois de 3 s e de novo depois de 10 s.</summary>
    private async Task MarkPublicAsync(uint ifIndex)
    {
        // The delays are not cumulative: 3 s before the first attempt, then 10 s after it fails.
        foreach (var delay in new[] { 3, 10 })
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay));
            }
            catch
            {
                break;
            }

            // Checked after each wait so no PowerShell is started once Dispose has run.
            if (Volatile.Read(ref _disposed) != 0) return;

            try
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -NonInteractive -Command \"Set-NetConnectionProfile -InterfaceIndex {ifIndex} -NetworkCategory Public\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                using var p = Process.Start(psi);
                if (p is null) continue;
                // A 15 s timeout throws, is swallowed below, and falls through to the next
                // attempt; only exit code 0 ends the retries.
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                if (p.ExitCode == 0) break;
            }
            catch { }
        }
    }

    public void Update(IReadOnlyList<uint> peers, PortSet allowed, bool openMode)
    {
        SetPeers(peers);
        _firewall.Update(allowed, openMode);
    }

    public RoomTunnelStats GetStats()
    {
        List<RoomPeerStat> peers;
        // ToList runs inside the lock, so SetPeers cannot swap the dictionary mid-enumeration.
        lock (_peersLock)
            peers = _peers.Select(p =>
            {
                var (rtt, loss, jitter, stale) = p.Value.Snapshot();
                return new RoomPeerStat(RoomNet.ToText(p.Key), rtt, loss, jitter, stale);
            }).ToList();
        return new RoomTunnelStats(
            Interlocked.Read(ref _bytesUp), Interlocked.Read(ref _bytesDown), _firewall.Blocked,
            peers,
            _tunnel?.LastRttMs);
    }

    /// <summary>Novo conjunto de peers, sem perder a medição dos que ficaram.</summary>
    private void SetPeers(IReadOnlyList<uint> peers)
    {
        lock (_peersLock)
        {
            var next = new Dictionary<uint, PeerMeter>();
            // Duplicates and the room's own IP are dropped. E.g. old {A,B}, new {B,C,C}: B keeps
            // its meter, C gets a new one, A's is discarded.
            foreach (var ip in peers.Distinct().Where(i => i != _ip))
                next[ip] = _peers.TryGetValue(ip, out var keep) ? keep : new PeerMeter();
            // The dictionary is replaced, not mutated, so copies held by Probe stay valid.
            _peers = next;
        }
    }

    private void Probe()
    {
        if (Volatile.Read(ref _disposed) != 0 || _tunnel is null) return;
        List<(uint Ip, PeerMeter Meter)> peers;
        // Copy under the lock, then send outside it.
        lock (_peersLock) peers = _peers.Select(p => (p.Key, p.Value)).ToList();
        foreach (var (ip, meter) in peers)
        {
            // Sequence numbers are shared across all peers; the meter records the number and
            // timestamp before sending so a reply can be matched.
            var s = Interlocked.Increment(ref _seq);
            var t = Stopwatch.GetTimestamp();
            meter.Sent(s, t);
            try
            {
                _tunnel.SendPacket(RoomProbe.Build(_ip, ip, reply: false, s, t));
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Makes Dispose idempotent and signals Probe and MarkPublicAsync to stop.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _probeTimer?.Dispose();
        if (_quitEvent != 0) Kernel32.SetEvent(_quitEvent);
        _readThread?.Join(1000);
        // Unsubscribed before disposal so no packet reaches a half-torn-down tunnel.
        if (_tunnel is not null) _tunnel.PacketReceived -= OnPacketFromRelay;
        _tunnel?.Dispose();
        var s = _session;
        // Zeroed before EndSession so the handle is no longer seen as live.
        _session = 0;
        if (s != 0) Wintun.EndSession(s);
        if (_adapter != 0) Wintun.CloseAdapter(_adapter);
        _adapter = 0;
        if (_quitEvent != 0) Kernel32.CloseHandle(_quitEvent);
        _quitEvent = 0;
    }
}
