/*
 * Runs TunnelEngine and RoomTunnel against a RelayHost on loopback, sending real UDP datagrams
 * through the system's routes and checking the routes with the ip tool. TestRelay gives each host
 * an EchoDevice that swaps a packet's endpoints and hands it back, so a datagram sent into a
 * routed range returns to its own socket after a full trip through engine and relay. Start creates
 * the engine for one GameProfile and waits for it to come up; tests dispose engine and relay so
 * their routes go away. Until polls because stats and routes change on other threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;
using BelneNia.Core.Relaying;
using BelneNia.Core.Rooms;
using BelneNia.Core.Tunnel;
using BelneNia.Engine;

namespace BelneNia.Tests;

/// <summary>
/// The engine on the native stand-in (stubs/native: a TUN device) against the core's RelayHost on
/// loopback. Needs root in a private network namespace (README's test command): it adds
/// interfaces, addresses and routes to TEST-NET ranges.
/// </summary>
public sealed class EngineTests
{
    private const string Secret = "engine-test-secret";
    /// <summary>
    /// The game profile names this test's own process, so its datagrams and raised flows count as
    /// the game's.
    /// </summary>
    private static readonly string Me = Process.GetCurrentProcess().ProcessName + ".exe";
    private readonly ConcurrentQueue<string> _log = new();

    [Fact]
    public async Task Game_tunnel_carries_udp_through_the_relay_and_back()
    {
        await using var relay = new TestRelay();
        var engine = await Start(Game(1, "198.51.100.0/24"), relay.Server(Guid.NewGuid()));
        try
        {
            Assert.Contains("198.51.100.0/24 dev BelneNia", Routes());
            // Each echo crosses tunnel, relay and EchoDevice and returns, so five round trips make
            // five packets up and five down.
            for (var i = 0; i < 5; i++) Assert.Equal("ping"u8.ToArray(), Echo("198.51.100.7", 9000, "ping"u8.ToArray()));

            await Until(() => engine.GetStats().PacketsDown == 5);
            var stats = engine.GetStats();
            Assert.Equal(5, stats.PacketsUp);
            // Each reply carries its request's payload with endpoints swapped, so byte totals
            // match both ways.
            Assert.Equal(stats.BytesUp, stats.BytesDown);
            Assert.Equal("198.51.100.7:9000", stats.Apps!.Single().LastServer);
            await Until(() => engine.GetStats().GameRunning);
        }
        finally { engine.Dispose(); }
        // Disposing the engine takes away its routes, so none is left on the tunnel device.
        Assert.DoesNotContain("dev BelneNia", Routes());
    }

    [Fact]
    public async Task SetApps_adds_and_removes_a_second_app()
    {
        await using var relay = new TestRelay();
        var game = Game(1, "198.51.100.0/24");
        using var engine = await Start(game, relay.Server(Guid.NewGuid()));

        // SetApps gets the full list: the second app's range is routed alongside the first one's.
        Assert.True(engine.SetApps([game, Game(2, "203.0.113.0/24")]));
        Assert.Contains("203.0.113.0/24 dev BelneNia", Routes());
        Assert.Equal("x"u8.ToArray(), Echo("203.0.113.9", 27015, "x"u8.ToArray()));
        await Until(() => engine.GetStats().Apps!.Single(a => a.GameId == 2).PacketsDown == 1);

        Assert.True(engine.SetApps([game]));
        // Passing the first app alone drops the second's range and keeps the first.
        Assert.DoesNotContain("203.0.113.0", Routes());
        Assert.Contains("198.51.100.0/24 dev BelneNia", Routes());
    }

    [Fact]
    public async Task Per_app_link_rewrites_the_source_and_gives_back_the_routes_it_took()
    {
        // The second relay sits on its own address, inside one of the game's ranges.
        Run("ip", "addr add 192.0.2.1/32 dev lo");
        try
        {
            await using var relay = new TestRelay();
            // A different client network lets the test tell which relay rewrote a packet's source.
            await using var second = new TestRelay("100.65.0.0/16");
            var game = Game(1, "198.51.100.0/24", "192.0.2.0/24");
            using var engine = await Start(game, relay.Server(Guid.NewGuid()));

            // The main game asks for the link before it is open.
            game.LinkId = "r9";
            Assert.True(engine.SetApps([game]));
            // The link relay's host is the address added to lo, inside the game's second range.
            Assert.Null(await engine.AddLinkAsync("r9", second.Server(Guid.NewGuid(), "192.0.2.1"), 9, CancellationToken.None));
            // While the link is up, the game range holding the link relay's address is not routed
            // to the tunnel.
            Assert.DoesNotContain("192.0.2.0/24", Routes());

            Assert.Equal("y"u8.ToArray(), Echo("198.51.100.7", 9000, "y"u8.ToArray()));
            // Because the game has LinkId r9, its datagram goes over the link: the second relay
            // sees a source from its own client network and the main relay sees none.
            Assert.True(Ipv4Cidr.Parse("100.65.0.0/16").Contains(second.Device.Sources.Single()));
            Assert.Empty(relay.Device.Sources);

            engine.RemoveLink("r9");
            // RemoveLink hands the taken range back to the tunnel device.
            Assert.Contains("192.0.2.0/24 dev BelneNia", Routes());
        }
        finally { Run("ip", "addr del 192.0.2.1/32 dev lo"); }
    }

    [Fact]
    public async Task Kick_from_the_relay_raises_Rejected()
    {
        await using var relay = new TestRelay();
        var session = Guid.NewGuid();
        using var engine = await Start(Game(1, "198.51.100.0/24"), relay.Server(session));
        var rejected = new TaskCompletionSource();
        engine.Rejected += () => rejected.TrySetResult();

        // Kicking the session named in the ticket must make the engine raise Rejected within five
        // seconds.
        Assert.True(relay.Host.Kick(session));
        await rejected.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_flow_of_the_game_to_a_new_server_is_learned()
    {
        await using var relay = new TestRelay();
        var monitor = new ScriptedMonitor();
        var game = Game(1, "198.51.100.0/24");
        using var engine = await Start(game, relay.Server(Guid.NewGuid()), () => monitor);

        // The flow carries this process's id, the one in the profile, to a server outside the
        // configured range.
        monitor.Raise(new FlowEvent(Environment.ProcessId, IPAddress.Parse("203.0.113.9"), 27015, "udp"));
        // The learned address is widened to its /24: a server ending in .9 yields a route for the
        // whole .0/24 network.
        Assert.Contains("203.0.113.0/24 dev BelneNia", Routes());
        Assert.Equal(1, engine.GetStats().LearnedRoutes);
        // DrainObserved hands back the endpoint with game id 1, the game it was matched to.
        Assert.Equal(new ObservedEndpoint("203.0.113.9", 27015, "udp", 1), engine.DrainObserved().Single());
    }

    [Fact]
    public async Task Without_ETW_the_capture_is_logged_unavailable_and_the_tunnel_works()
    {
        await using var relay = new TestRelay();
        using var engine = await Start(Game(1, "198.51.100.0/24"), relay.Server(Guid.NewGuid()), () => new EtwFlowMonitor(_log.Enqueue));

        // The capture failure is only logged; the echo after it shows the tunnel still carries
        // traffic.
        Assert.Contains(_log, l => l.StartsWith("Captura por processo indisponível"));
        Assert.Equal("z"u8.ToArray(), Echo("198.51.100.7", 9000, "z"u8.ToArray()));
    }

    [Fact]
    public async Task Room_lan_reaches_a_member_lets_allowed_ports_in_blocks_445_and_measures_the_peer()
    {
        await using var relay = new TestRelay();
        var room = Guid.NewGuid();
        uint me = RoomNet.Parse("100.96.0.2"), peer = RoomNet.Parse("100.96.0.3");

        // The other member: a bare tunnel in the same room that answers probes.
        using var member = new RelayTunnel(relay.Server(Guid.NewGuid(), room: room, roomIp: peer));
        var fromRoom = new ConcurrentQueue<byte[]>();
        member.PacketReceived += ip =>
        {
            if (RoomProbe.TryRead(ip, out var reply, out var seq, out var ts))
            {
                // Probe requests are answered with a reply to their sender, keeping sequence and
                // timestamp so the round trip can be measured; incoming replies are ignored.
                if (!reply) member.SendPacket(RoomProbe.Build(peer, Ipv4.Source(ip), true, seq, ts));
            }
            else fromRoom.Enqueue(ip.ToArray());
        };
        await member.ConnectAsync(CancellationToken.None);

        // My side of the room LAN: a /24 network, only port 7777 let in, and the member listed as
        // peer.
        var options = new RoomTunnelOptions("Sala", me, 24, PortSet.Parse("7777"), false, [peer]);
        using var lan = new RoomTunnel(options, relay.Server(Guid.NewGuid(), room: room, roomIp: me), _log.Enqueue);
        await lan.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);

        using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            s.SendTo("oi"u8.ToArray(), new IPEndPoint(IPAddress.Parse("100.96.0.3"), 5000));
        // The datagram must reach the member with this host's room address as source.
        await Until(() => fromRoom.Any(p => Ipv4.Source(p) == me && Ipv4.Destination(p) == peer));

        using var game = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };
        game.Bind(new IPEndPoint(IPAddress.Any, 7777));
        // Port 445 is sent before 7777, and the blocked counter is read right after the 7777
        // datagram arrives.
        member.SendPacket(Ipv4.BuildUdp(peer, 6000, me, 445, "smb"u8));
        member.SendPacket(Ipv4.BuildUdp(peer, 6000, me, 7777, "jogo"u8));
        var buffer = new byte[64];
        Assert.Equal("jogo"u8.ToArray(), buffer[..game.Receive(buffer)]);
        Assert.Equal(1, lan.GetStats().Blocked);

        // The member's probe answers let the tunnel mark the peer reachable with a round-trip
        // time.
        await Until(() => lan.GetStats().Peers!.Single() is { Reachable: true, RttMs: not null });
    }

    private async Task<TunnelEngine> Start(GameProfile game, RelayServer relay, Func<IFlowMonitor>? monitor = null)
    {
        var engine = new TunnelEngine(game, relay, _log.Enqueue, monitor);
        await engine.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        return engine;
    }

    private static GameProfile Game(int id, params string[] ranges) =>
        new() { GameId = id, Name = $"Jogo {id}", Processes = [Me], IpRanges = [.. ranges] };

    /// <summary>One UDP datagram to the address, and what comes back.</summary>
    private static byte[] Echo(string ip, int port, byte[] payload)
    {
        // ReceiveTimeout makes a lost reply fail after three seconds instead of blocking.
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };
        s.SendTo(payload, new IPEndPoint(IPAddress.Parse(ip), port));
        var buffer = new byte[2048];
        return buffer[..s.Receive(buffer)];
    }

    private static string Routes() => Run("ip", "-4 route show");

    private static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        // Output is read to its end before waiting, so a full pipe cannot stall the child.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static async Task Until(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(50);
        // Checked once more after the loop, so a timeout fails on the condition's final state.
        Assert.True(condition());
    }

    /// <summary>A RelayHost on loopback whose device answers each packet back to its sender.</summary>
    private sealed class TestRelay : IAsyncDisposable
    {
        public readonly EchoDevice Device = new();
        public readonly RelayHost Host;

        public TestRelay(string clientNetwork = "100.64.0.0/16")
        {
            // Port 0 lets the system pick a free port, read back as BoundPort.
            Host = new RelayHost(0, Secret, Device, new RelayNetworkOptions { ClientNetwork = clientNetwork });
            Host.Start();
        }

        /// <summary>
        /// The client's view of this relay: a ticket signed with the shared secret, valid five
        /// minutes, and a session key derived from that secret and session. A room prefix of 24 is
        /// set only when a room address is given.
        /// </summary>
        public RelayServer Server(Guid session, string host = "127.0.0.1", Guid room = default, uint roomIp = 0) => new()
        {
            Name = $"relay {host}", Host = host, Port = Host.BoundPort,
            Token = RelayTicket.Create(Secret, new RelayTicketInfo(session, Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(5),
                room, roomIp, roomIp == 0 ? (byte)0 : (byte)24)),
            SessionKey = Convert.ToBase64String(TunnelCrypto.SessionKey(Secret, session)),
        };

        public ValueTask DisposeAsync() => Host.DisposeAsync();
    }

    /// <summary>Swaps addresses and ports of each packet and hands it back; keeps the sources seen.</summary>
    private sealed class EchoDevice : IPacketDevice
    {
        public readonly ConcurrentQueue<uint> Sources = new();
        public event DevicePacketHandler? PacketReceived;
        public void Start() { }

        public void Write(ReadOnlySpan<byte> ipPacket)
        {
            // The source is recorded before the swap, so Sources holds what the relay sent.
            Sources.Enqueue(Ipv4.Source(ipPacket));
            var p = ipPacket.ToArray();
            var ihl = Ipv4.HeaderLength(p);
            // Bytes 12 to 15 are the source address and 16 to 19 the destination; the source is
            // copied over the destination first.
            p.AsSpan(12, 4).CopyTo(p.AsSpan(16, 4));
            // The old destination is read from the untouched input, since the copy's own
            // destination bytes were just overwritten.
            ipPacket.Slice(16, 4).CopyTo(p.AsSpan(12, 4));
            // The same swap for the two ports right after the IP header, again reading the old
            // value from the input.
            p.AsSpan(ihl, 2).CopyTo(p.AsSpan(ihl + 2, 2));
            ipPacket.Slice(ihl + 2, 2).CopyTo(p.AsSpan(ihl, 2));
            // Addresses and ports feed the checksums, so they are recomputed after the swap.
            Ipv4.FixChecksums(p);
            PacketReceived?.Invoke(p);
        }

        public void Dispose() { }
    }

    private sealed class ScriptedMonitor : IFlowMonitor
    {
        public event Action<FlowEvent>? Flow;
        public void Start() { }
        /// <summary>
        /// Raises the flow on the caller's thread, so the engine has handled it when Raise returns.
        /// </summary>
        public void Raise(FlowEvent e) => Flow?.Invoke(e);
        public void Dispose() { }
    }
}
