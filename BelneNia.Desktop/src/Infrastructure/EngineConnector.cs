using System;
using System.Threading.Tasks;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;

namespace BelneNia.Desktop.Infrastructure;

public static class EngineConnector
{
    /// Com o serviço instalado, conecta nele: o GUI fica como casca.
    /// Sem o serviço, o engine roda no próprio processo, que precisa estar elevado.
    public static async Task<IEngineClient?> CreateAsync(string serverUrl, Action<string>? log)
    {
        // Waits up to 1.5 s for the service pipe. The pipe name must match the one the service
        // listens on.
        var svc = await PipeEngineClient.TryConnectAsync(TimeSpan.FromSeconds(1.5), EnginePipe.Name);
        if (svc != null)
            return svc;
        // Null tells the caller that neither the service nor an in-process engine can run.
        if (!Elevation.IsAdmin())
            return null; // sem serviço e sem admin não há como ativar a rede

        // Each factory builds a fresh API client or engine per use. Every tunnel gets its own flow
        // monitor bound to the tunnel's log.
        var core = new ConnectionController(
            () => new BelneNiaApiClient(serverUrl),
            (game, relay, l) => new Engine.TunnelEngine(game, relay, l, () => new Engine.EtwFlowMonitor(l)),
            log,
            () => new Engine.EtwFlowMonitor(log),
            pid => Engine.EtwFlowMonitor.ProcessName(pid));
        // Rooms share the server URL and log with the connection controller.
        var rooms = new BelneNia.Core.Rooms.RoomController(
            () => new BelneNiaApiClient(serverUrl),
            (options, relay, l) => new Engine.RoomTunnel(options, relay, l),
            log)
        {
            // As the service does: a hosted room's port is opened in the firewall.
            HubPortReady = port => Engine.HubFirewall.Allow(port, log ?? (_ => { })),
        };
        return new LocalEngineClient(core, rooms);
    }
}
