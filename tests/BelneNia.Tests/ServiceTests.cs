using System.Diagnostics;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;
using BelneNia.Core.Rooms;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

// The engine pipe (one Unix socket per machine) and the server-URL setting are process-wide, so the
// collections run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneNia.Tests;

/// <summary>
/// The service's own worker, serving the engine pipe, driven through the desktop's PipeEngineClient
/// against the backend stand-in hosted in-process.
/// </summary>
[Collection("service pipe")]
public sealed class ServiceTests : IAsyncLifetime
{
    private const string Email = "teste@belnenia.local";
    private WebApplication _backend = null!;
    private BackendStore _store = null!;
    private EngineWorker _worker = null!;
    private PipeEngineClient _engine = null!;
    private string _token = "";

    public async Task InitializeAsync()
    {
        _backend = BackendHost.Build("http://127.0.0.1:0", 0);
        await _backend.StartAsync();
        _store = _backend.Services.GetRequiredService<BackendStore>();
        var url = _backend.Urls.First();
        Environment.SetEnvironmentVariable(ClientConfig.EnvVar, url);
        using var api = new BelneNiaApiClient(url);
        _token = (await api.LoginAsync(Email, "belnenia123")).AccessToken;

        _worker = new EngineWorker(NullLogger<EngineWorker>.Instance);
        await _worker.StartAsync(CancellationToken.None);
        _engine = await Until(() => PipeEngineClient.TryConnectAsync(TimeSpan.FromSeconds(1), EnginePipe.Name));
    }

    public async Task DisposeAsync()
    {
        await _engine.DisposeAsync();
        await _worker.StopAsync(CancellationToken.None);
        _worker.Dispose();
        await _backend.StopAsync();
        await _backend.DisposeAsync();
    }

    private static async Task<T> Until<T>(Func<Task<T?>> probe) where T : class
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (await probe() is { } got) return got;
            if (sw.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException();
            await Task.Delay(100);
        }
    }

    private Task<EngineStatus> StatusWhen(Func<EngineStatus, bool> done) =>
        Until(() => Task.FromResult(done(_engine.Status) ? _engine.Status : null));

    [Fact]
    public async Task Hello_brings_the_status_and_an_unpaid_account_is_refused_with_its_reason()
    {
        Assert.Equal(EngineState.Idle, _engine.Status.State);
        Assert.NotNull(_engine.ServiceVersion);

        await _engine.ConnectAsync(new ConnectCommand(_token, 10, 1));
        var refused = await StatusWhen(s => s.IsError);
        Assert.Equal("forbidden", refused.ErrorCode);
        Assert.Equal(EngineState.Idle, refused.State);
    }

    [Fact]
    public async Task A_paid_account_connects_adds_a_second_app_and_disconnects()
    {
        _store.SetPlan(Email, "Squad", DateTimeOffset.UtcNow.AddDays(30), maxApps: 3);
        await _engine.ConnectAsync(new ConnectCommand(_token, 10, 1));
        var connected = await StatusWhen(s => s.State == EngineState.Connected && s.Stats is not null);
        Assert.True(connected.Stats!.Routes > 0);

        Assert.Null(await _engine.SetAppsAsync(new[] { 11 }));
        Assert.Contains(11, (await StatusWhen(s => s.AppIds?.Contains(11) == true)).AppIds!);

        await _engine.DisconnectAsync();
        await StatusWhen(s => s.State == EngineState.Idle);
    }

    [Fact]
    public async Task A_cancel_while_links_open_frees_the_next_connect_and_the_main_game_takes_its_own_regions_link()
    {
        _store.SetPlan(Email, "Squad", DateTimeOffset.UtcNow.AddDays(30), maxApps: 3);
        var tunnel = new LinkTunnel { Hold = true };
        using var controller = new ConnectionController(() => new BelneNiaApiClient(_backend.Urls.First()), (_, _, _) => tunnel)
            { StartingPoll = TimeSpan.FromMilliseconds(200) };
        // Connected in Miami (it wakes first), with Arena itself asking for São Paulo.
        var cmd = new ConnectCommand(_token, 10, 2, AppIds: [11], AppRegions: new Dictionary<int, int> { [10] = 1 });

        var first = controller.ConnectAsync(cmd);
        await tunnel.Linking.Task.WaitAsync(TimeSpan.FromSeconds(20));
        controller.Cancel();
        await first;
        Assert.Equal("canceled", controller.Status.ErrorCode);

        tunnel = new LinkTunnel();
        await controller.ConnectAsync(cmd);
        Assert.Equal(EngineState.Connected, controller.Status.State);
        Assert.Equal("r1", tunnel.Apps!.Single(p => p.GameId == 10).LinkId);
    }

    /// <summary>A tunnel that takes every link, or holds a link open until it is cancelled.</summary>
    private sealed class LinkTunnel : ITunnelEngine
    {
        public bool Hold;
        public readonly TaskCompletionSource Linking = new();
        public IReadOnlyList<GameProfile>? Apps;
        public event Action? Rejected { add { } remove { } }
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public EngineStats GetStats() => new(true, false, 0, "100.64.0.2", 0, 0, 0, 0, null, true);
        public bool SetApps(IReadOnlyList<GameProfile> apps) { Apps = apps; return true; }
        public async Task<string> AddLinkAsync(string linkId, RelayServer relay, int regionId, CancellationToken ct)
        {
            Linking.TrySetResult();
            if (Hold) await Task.Delay(Timeout.Infinite, ct);
            return null!;
        }
        public void Dispose() { }
    }

    [Fact]
    public async Task A_room_on_the_users_pc_connects_and_disconnects()
    {
        using var api = new BelneNiaApiClient(_backend.Urls.First()) { AccessToken = _token };
        var room = await api.CreateRoomAsync(new CreateRoomRequest("Sala", Mode: RoomMode.Host));

        Assert.Null(await _engine.ConnectRoomAsync(new RoomConnectCommand(_token, room.Id)));
        Assert.Equal(RoomState.Connected, _engine.RoomStatus.State);

        await _engine.DisconnectRoomAsync();
        await Until(() => Task.FromResult(_engine.RoomStatus.State == RoomState.Idle ? _engine.RoomStatus : null));
    }

    [Fact]
    public void Every_local_user_may_read_and_write_the_pipe()
    {
        var mode = File.GetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + EnginePipe.Name));
        Assert.Equal(UnixFileMode.OtherRead | UnixFileMode.OtherWrite, mode & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite));
    }

    [Fact]
    public async Task Recording_and_an_unknown_elevated_action_answer_with_their_errors()
    {
        // No flow monitor runs off Windows (ETW), so recording is refused with the monitor's reason.
        var recording = await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.StartRecordingAsync("ArenaTeste.exe"));
        Assert.NotEmpty(recording.Message);

        var elevated = await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.RunElevatedAsync("nada"));
        Assert.Equal("Ação desconhecida: nada", elevated.Message);
    }
}

[Collection("service pipe")]
public sealed class EngineConnectorTests
{
    [Fact]
    public async Task Without_a_service_an_elevated_desktop_runs_the_engine_in_process()
    {
        // The tests run as root, the elevated process off Windows, and no worker serves the pipe
        // here. (The temp folder is not changed to make sure: the runtime keeps the pipes' folder
        // from their first use, and the service's own socket would move with it.)
        await using var engine = await BelneNia.Desktop.Infrastructure.EngineConnector.CreateAsync("http://127.0.0.1:1", null);
        Assert.Equal("local", Assert.IsType<LocalEngineClient>(engine).Mode);
    }
}
