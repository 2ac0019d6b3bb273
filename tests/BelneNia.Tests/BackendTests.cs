/*
 * Runs the real BelneNiaApiClient against an in-process backend host and checks login, the connect
 * gate, the relay ticket, catalog pings and room rules. xUnit builds a new class instance for each
 * test, so InitializeAsync gives each test its own host on a free port and its own BackendStore,
 * taken from the host's services. Tests that need a paid account change that store directly before
 * signing in. SignedIn is the usual entry point: it logs in and keeps the returned token on the
 * client.
 */
using System.Net;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Latency;
using BelneNia.Core.Tunnel;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BelneNia.Tests;

/// <summary>The real BelneNiaApiClient against the stubs/backend stand-in, hosted in-process per test.</summary>
public sealed class BackendTests : IAsyncLifetime
{
    private const string Email = "teste@belnenia.local";
    private const string Password = "belnenia123";
    private WebApplication _app = null!;
    private BackendStore _store = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so hosts never clash; the bound address is read
        // back from Urls once the host has started.
        _app = BackendHost.Build("http://127.0.0.1:0", 0);
        await _app.StartAsync();
        _url = _app.Urls.First();
        _store = _app.Services.GetRequiredService<BackendStore>();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private async Task<BelneNiaApiClient> SignedIn()
    {
        var api = new BelneNiaApiClient(_url);
        // The token is set on the same client, so every later call it makes is authenticated as
        // this account.
        api.AccessToken = (await api.LoginAsync(Email, Password)).AccessToken;
        return api;
    }

    [Fact]
    public async Task Login_refuses_a_wrong_password_and_accepts_the_right_one()
    {
        using var api = new BelneNiaApiClient(_url);
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(Email, "errada"));
        // A wrong password must fail as unauthorized and carry the backend's own message, not a
        // generic HTTP error text.
        Assert.True(ex.Unauthorized);
        Assert.Equal("E-mail ou senha incorretos.", ex.Message);

        var auth = await api.LoginAsync(Email, Password);
        Assert.Equal(Email, auth.Account.Email);
        Assert.NotEmpty(auth.AccessToken);
    }

    [Fact]
    public async Task An_unpaid_account_is_refused_connect_with_the_catalog_reason()
    {
        using var api = await SignedIn();
        // The catalog's account block carries both the connect permission and the text shown when
        // it is refused.
        var account = (await api.GetCatalogAsync()).Account;
        Assert.False(account.CanConnect);
        Assert.NotEmpty(account.Reason);

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ConnectAsync(new ConnectRequest(10, 1)));
        Assert.Equal(HttpStatusCode.Forbidden, ex.Status);
        // Connect must refuse with 403 and repeat exactly the catalog's reason.
        Assert.Equal(account.Reason, ex.Message);
    }

    [Fact]
    public async Task With_a_plan_connect_gives_a_ticket_the_tunnel_takes_to_the_relay_and_disconnect_ends_it()
    {
        // A plan ending 30 days ahead is set before signing in, so the catalog and connect both
        // see a live plan.
        _store.SetPlan(Email, "Squad", DateTimeOffset.UtcNow.AddDays(30));
        using var api = await SignedIn();
        var conn = await api.ConnectAsync(new ConnectRequest(10, 1));
        Assert.True(conn.IsReady);

        // The tunnel is built only from the connect reply (relay host, port, ticket and session
        // key) and dials the relay directly.
        using var tunnel = new RelayTunnel(new RelayServer
        {
            Name = conn.RelayName!, Host = conn.RelayHost!, Port = conn.RelayPort!.Value,
            Token = conn.Ticket!, SessionKey = conn.SessionKey!, UseDirect = true,
        });
        var ack = await tunnel.ConnectAsync(CancellationToken.None);
        Assert.NotEqual(0u, ack.SessionId);
        // The relay inside the same store reports exactly one session, and it is the one connect
        // returned, so the ticket reached that relay.
        Assert.Equal(conn.SessionId, Assert.Single(_store.Relay.GetSessionReports()).SessionId);

        await api.DisconnectAsync(conn.SessionId!.Value);
        // After disconnect the relay's report list is empty, so the session ends on the relay too,
        // not only in the API.
        Assert.Empty(_store.Relay.GetSessionReports());
    }

    [Fact]
    public async Task Each_region_brings_its_measured_ping_to_every_game_server_which_answers_here()
    {
        using var api = await SignedIn();
        var catalog = await api.GetCatalogAsync();
        // A game may have null Servers; the ?? [] keeps SelectMany from throwing on it.
        var servers = catalog.Games.SelectMany(g => g.Servers ?? []).ToList();

        Assert.NotEmpty(servers);
        foreach (var srv in servers)
            Assert.Equal(0, (await TargetProber.ProbeAsync(srv.ProbeHost, srv.ProbePort, udp: false, count: 1)).LossPercent);
        // Every region must list an RTT for every server, in the catalog's server order, since
        // Assert.Equal compares the two sequences element by element.
        Assert.All(catalog.Regions, r => Assert.Equal(servers.Select(s => s.Id), r.GameRtts!.Select(x => x.GameServerId)));
        Assert.All(catalog.Regions.SelectMany(r => r.GameRtts!), x => Assert.True(x.RttMs > 0));
    }

    [Fact]
    public async Task A_room_password_of_1_to_3_characters_is_refused_on_create_and_on_update()
    {
        using var api = await SignedIn();
        var created = await Assert.ThrowsAsync<ApiException>(() => api.CreateRoomAsync(new CreateRoomRequest("Sala", "ab", Mode: RoomMode.Host)));
        // A tuple compares status and message in one assertion: a 2-character password gives 400
        // with this text.
        Assert.Equal((HttpStatusCode.BadRequest, "A senha da sala precisa ter 4 ou mais caracteres."), (created.Status, created.Message));

        var room = await api.CreateRoomAsync(new CreateRoomRequest("Sala", "abcd", Mode: RoomMode.Host));
        // Four characters is accepted on create; an update to three must be refused the same way.
        var updated = await Assert.ThrowsAsync<ApiException>(() => api.UpdateRoomAsync(room.Id, new UpdateRoomRequest(Password: "abc")));
        Assert.Equal(HttpStatusCode.BadRequest, updated.Status);
    }

    [Fact]
    public async Task An_unknown_token_is_a_401_ApiException()
    {
        // A token the backend never issued, so every authenticated call must fail as 401.
        using var api = new BelneNiaApiClient(_url) { AccessToken = "desconhecido" };
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetCatalogAsync());
        Assert.True(ex.Unauthorized);
    }

    [Fact]
    public async Task A_server_that_cannot_be_reached_is_an_ApiException()
    {
        // Nothing is expected to listen on port 1, so the connection itself fails; the client
        // reports that as an ApiException with 503 instead of letting the socket error escape.
        using var api = new BelneNiaApiClient("http://127.0.0.1:1");
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetCatalogAsync());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ex.Status);
    }

    [Fact]
    public async Task A_room_is_created_joined_by_a_second_user_and_listed_for_both()
    {
        using var owner = await SignedIn();
        using var friend = new BelneNiaApiClient(_url);
        // A second account registered on the same host, holding its own token.
        friend.AccessToken = (await friend.RegisterAsync("amigo@belnenia.local", "senha123", "Amigo")).AccessToken;

        // Free accounts host rooms on their own PC.
        var room = await owner.CreateRoomAsync(new CreateRoomRequest("Sala", Mode: RoomMode.Host));
        var joined = await friend.JoinRoomAsync(new JoinRoomRequest(room.Code));
        Assert.Equal(RoomMemberState.Active, joined.MyState);
        // Each member gets its own address in the room.
        Assert.NotEqual(room.MyIp, joined.MyIp);

        Assert.Equal(room.Id, Assert.Single((await owner.GetRoomsAsync()).Rooms).Id);
        var listed = Assert.Single((await friend.GetRoomsAsync()).Rooms);
        Assert.Equal(room.Id, listed.Id);
        // Members counts the owner and the joiner: 2.
        Assert.Equal(2, listed.Members);
    }
}
