using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;
using BelneNia.Core.Relaying;
using BelneNia.Core.Tunnel;

namespace BelneNia.Tests;

/// <summary>The core's RelayTunnel against the core's RelayHost on loopback.</summary>
public sealed class RelayPathTests : IAsyncLifetime
{
    private const string Secret = "relay-test-secret";
    private readonly CapturingDevice _device = new();
    private RelayHost _host = null!;

    public Task InitializeAsync()
    {
        _host = new RelayHost(0, Secret, _device);
        _host.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private RelayServer Relay(Guid session, string? ticket = null, DateTimeOffset? expires = null) => new()
    {
        Name = "teste", Host = "127.0.0.1", Port = _host.BoundPort, UseDirect = true,
        Token = ticket ?? RelayTicket.Create(Secret, new RelayTicketInfo(session, Guid.NewGuid(), expires ?? DateTimeOffset.UtcNow.AddMinutes(5))),
        SessionKey = Convert.ToBase64String(TunnelCrypto.SessionKey(Secret, session)),
    };

    [Fact]
    public async Task Hello_is_acked_packets_reach_the_device_and_pings_fill_the_quality()
    {
        // Both ends key the session with HMAC-SHA256(secret, "belnenia-session-v1" ++ session id).
        var session = Guid.NewGuid();
        Assert.Equal(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), "belnenia-session-v1"u8.ToArray().Concat(session.ToByteArray()).ToArray()),
            TunnelCrypto.SessionKey(Secret, session));
        using var tunnel = new RelayTunnel(Relay(session));
        var ack = await tunnel.ConnectAsync(CancellationToken.None);
        Assert.NotEqual(0u, ack.SessionId);

        var game = Ipv4Cidr.Parse("198.51.100.7/32").Network;
        var packet = Ipv4.BuildUdp(ack.ClientIp, 5000, game, 7777, "ola"u8.ToArray());
        tunnel.SendPacket(packet);
        var got = await _device.Next(TimeSpan.FromSeconds(3));
        Assert.Equal(packet, got);

        var sw = Stopwatch.StartNew();
        while (tunnel.Quality.Samples == 0 && sw.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(100);
        Assert.True(tunnel.Quality.Samples > 0);
        Assert.NotNull(tunnel.Quality.AvgMs);
    }

    [Fact]
    public async Task Expired_and_badly_signed_tickets_are_refused()
    {
        var session = Guid.NewGuid();
        using var expired = new RelayTunnel(Relay(session, expires: DateTimeOffset.UtcNow.AddMinutes(-1)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => expired.ConnectAsync(CancellationToken.None));

        var forged = RelayTicket.Create("another-secret", new RelayTicketInfo(session, Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(5)));
        using var badlySigned = new RelayTunnel(Relay(session, forged));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => badlySigned.ConnectAsync(CancellationToken.None));
    }

    [Fact]
    public void Ticket_info_is_read_back_even_when_expired_and_validation_fails_on_any_change()
    {
        var room = Guid.NewGuid();
        var info = new RelayTicketInfo(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow.AddSeconds(-5).AddTicks(-DateTimeOffset.UtcNow.Ticks % TimeSpan.TicksPerSecond),
            room, 0x0A500002, 24, RoomTicketFlags.Gateway, 512);
        var ticket = RelayTicket.Create(Secret, info);

        Assert.False(RelayTicket.TryValidate(Secret, ticket, DateTimeOffset.UtcNow, out var read));
        Assert.Equal(info.SessionId, read.SessionId);
        Assert.True(read.IsRoom && read.IsGateway);
        Assert.Equal(room, RelayTicket.ReadUnverified(ticket)?.RoomId);
        Assert.True(RelayTicket.TryValidate(Secret, ticket, DateTimeOffset.UtcNow.AddMinutes(-1), out _));

        var tampered = (ticket[0] == 'A' ? 'B' : 'A') + ticket[1..];
        Assert.False(RelayTicket.TryValidate(Secret, tampered, DateTimeOffset.UtcNow.AddMinutes(-1), out _));
        Assert.Null(RelayTicket.ReadUnverified("no-dot"));
    }
}

/// <summary>A packet device that keeps what the relay writes to it.</summary>
internal sealed class CapturingDevice : IPacketDevice
{
    private readonly BlockingCollection<byte[]> _written = new();
    public event DevicePacketHandler? PacketReceived;
    public void Start() { }
    public void Write(ReadOnlySpan<byte> ipPacket) => _written.Add(ipPacket.ToArray());
    public void Deliver(ReadOnlySpan<byte> ipPacket) => PacketReceived?.Invoke(ipPacket);
    public Task<byte[]> Next(TimeSpan timeout) =>
        Task.Run(() => _written.TryTake(out var p, timeout) ? p : throw new TimeoutException("Nada chegou ao dispositivo."));
    public void Dispose() { }
}
