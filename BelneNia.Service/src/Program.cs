/*
 * Runs the engine as a hosted background service, as a Windows service where possible, and exposes
 * a named pipe for the logged-in client. Crash reporting is set up first, then the host is built.
 * EngineWorker then wires a connection controller and a room controller into a pipe server and
 * keeps them alive until the host stops, when it disconnects both. Messages go through Log, which
 * feeds both the logger and the in-memory ring that crash reports read.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using BelneNia.Core.Config;
using BelneNia.Core.Engine;
using BelneNia.Core.Rooms;
using BelneNia.Engine;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;

var serviceVersion = typeof(EngineWorker).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
// Crash reporting is set up before the host is built, so failures while building or running it can
// be reported along with the recent lines kept in LogRing.
BelneNia.Core.Diagnostics.CrashReporter.Initialize(
    "service",
    serviceVersion,
    pendingDir: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelneNia", "crash-pending"),
    recentLog: BelneNia.Core.Diagnostics.LogRing.Tail);
// A thrown object that is not an Exception reaches ReportFatal as null.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
    BelneNia.Core.Diagnostics.CrashReporter.ReportFatal(e.ExceptionObject as Exception, "Service.UnhandledException");

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "BelneNia");
builder.Services.AddHostedService<EngineWorker>();

// The Windows event log exists only on Windows; elsewhere the console logger stays.
if (OperatingSystem.IsWindows())
    builder.Logging.AddEventLog(o => o.SourceName = "BelneNia");

var host = builder.Build();
host.Run();

internal sealed class EngineWorker : BackgroundService
{
    private readonly ILogger<EngineWorker> _log;

    public EngineWorker(ILogger<EngineWorker> log) => _log = log;

    /// <summary>
    /// This returns only after host shutdown cancels ct. Both controllers are disconnected while
    /// the pipe server is still alive. The using declarations then dispose the pipe server, the
    /// room controller and the connection controller, in that order.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var serverUrl = ClientConfig.ResolveServerUrl();
        var serviceVersion = typeof(EngineWorker).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        _log.LogInformation("BelneNia Service {Version} iniciado.", serviceVersion);

        // Each factory call builds a fresh API client, and every TunnelEngine gets its own factory
        // for flow monitors.
        using var controller = new ConnectionController(
            () => new BelneNia.Core.Api.BelneNiaApiClient(serverUrl),
            (game, relay, log) => new TunnelEngine(game, relay, log, () => new EtwFlowMonitor(Log)),
            Log,
            () => new EtwFlowMonitor(Log),
            EtwFlowMonitor.ProcessName);

        using var roomController = new RoomController(
            () => new BelneNia.Core.Api.BelneNiaApiClient(serverUrl),
            (options, relay, log) => new RoomTunnel(options, relay, log),
            Log);
        // When a room hub picks its port, a firewall allowance is added for that port.
        roomController.HubPortReady = port => HubFirewall.Allow(port, Log);

        await using var pipeServer = new EnginePipeServer(controller, CreatePipe, Log, serviceVersion, rooms: roomController);
        pipeServer.Start();

        // Cancellation throws here, and catching it lets the disconnects below run.
        try { await Task.Delay(Timeout.Infinite, ct); }
        catch (OperationCanceledException) { }

        await controller.DisconnectAsync("O serviço do BelneNia foi parado.");
        await roomController.DisconnectAsync("O serviço do BelneNia foi parado.");
    }

    /// <summary>Pipe que o client (sessão logada) conecta. Aceita quem está autenticado e o SYSTEM.</summary>
    private static NamedPipeServerStream CreatePipe()
    {
        // Pipe ACLs exist only on Windows; elsewhere the pipe is a Unix socket under the file
        // system's own permissions, which give every local user read and write as the rules below do.
        if (!OperatingSystem.IsWindows())
        {
            var pipe = new NamedPipeServerStream(EnginePipe.Name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The socket file exists only after the constructor binds it, so its mode has to be
            // set afterwards.
            File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + EnginePipe.Name),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
            return pipe;
        }

        // Authenticated users may read and write, while SYSTEM and Administrators get full
        // control.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            EnginePipe.Name,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 65536,
            outBufferSize: 65536,
            pipeSecurity: security);
    }

    /// <summary>
    /// Ring entries are stamped with local time to the millisecond.
    /// </summary>
    private void Log(string msg)
    {
        BelneNia.Core.Diagnostics.LogRing.Add($"{DateTime.Now:HH:mm:ss.fff} {msg}");
        _log.LogInformation("{Message}", msg);
    }
}
