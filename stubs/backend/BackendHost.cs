// Stand-in do backend BelneNia (não é o serviço real): a API mínima que o BelneNiaApiClient chama,
// na origem de belnenia.settings.json (ou BELNENIA_SERVER_URL), e o relay UDP do core.
// Iniciar: dotnet run --project stubs/backend
using BelneNia.Core.Api;
using BelneNia.Core.Config;

namespace BelneNia.Backend;

/// <summary>
/// Builds an ASP.NET Core minimal-API host whose routes each call one method on a single
/// BackendStore, registered as a singleton so all requests share its state and seeded from
/// seed.json beside the binary unless another seed file is passed. Map runs after Build because it
/// takes the store from the built app's services. Middleware turns any StandInError into a JSON
/// ErrorResponse carrying the error's status code. The bearer token comes from the Authorization
/// header (prefix matched case-insensitively) and is null when absent, leaving each store method to
/// handle a missing token.
/// </summary>
public static class BackendHost
{
    /// <summary>A porta padrão do relay nos clientes.</summary>
    public const int DefaultRelayPort = 7777;

    // Capa/banner de marcação: PNG 1×1.
    private static readonly byte[] Placeholder = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    public static async Task Main() => await Build(ClientConfig.ResolveServerUrl(), DefaultRelayPort).RunAsync();

    /// <summary>
    /// Monta o stand-in em <paramref name="url"/> (porta 0 = qualquer livre; depois do start,
    /// <c>app.Urls</c> diz qual) com o relay em <paramref name="relayPort"/>. O estado fica em
    /// <see cref="BackendStore"/> nos serviços do app.
    /// </summary>
    public static WebApplication Build(string url, int relayPort, string? seedFile = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(sp =>
        {
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Relay");
            return new BackendStore(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), relayPort,
                m => log.LogInformation("{Message}", m));
        });
        var app = builder.Build();
        Map(app, app.Services.GetRequiredService<BackendStore>());
        return app;
    }

    private static void Map(WebApplication app, BackendStore s)
    {
        app.Use(async (c, next) =>
        {
            try { await next(c); }
            catch (StandInError e)
            {
                c.Response.StatusCode = e.Status;
                await c.Response.WriteAsJsonAsync(new ErrorResponse(e.Message));
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest r) => s.Login(r));
        app.MapPost("/api/auth/register", (RegisterRequest r) => s.Register(r));
        app.MapGet("/api/auth/oauth/{provider}/start", (HttpContext c, string provider, string redirectUri) =>
            s.OAuthStart(Origin(c), provider, redirectUri));
        app.MapGet("/oauth/fake/{provider}", (string provider, string state) => Results.Redirect(s.OAuthAuthorize(provider, state)));
        app.MapPost("/api/auth/oauth/complete", (OAuthCompleteRequest r) => s.OAuthComplete(r));
        app.MapPost("/api/auth/resend-verification", (HttpContext c) => s.ResendVerification(Token(c)));
        app.MapPost("/api/auth/web-link", (HttpContext c, WebLinkRequest r) => s.WebLink(Token(c), Origin(c), r));

        app.MapGet("/api/catalog", (HttpContext c) => s.Catalog(Token(c)));
        app.MapGet("/api/me/config", (HttpContext c) => s.GetConfig(Token(c)));
        app.MapPut("/api/me/config", (HttpContext c, AppConfigDto r) => s.SaveConfig(Token(c), r));
        app.MapGet("/api/inbox", (HttpContext c) => s.Inbox(Token(c)));
        app.MapPost("/api/inbox/messages/{id:long}/read", (HttpContext c, long id) => { s.MarkRead(Token(c), id); return Results.NoContent(); });
        app.MapPost("/api/game-requests", (HttpContext c, GameRequestCreate r) => s.GameRequest(Token(c), r));
        app.MapGet("/api/app/version", (HttpContext c, string? current) =>
            s.AppVersion(Origin(c), current ?? c.Request.Headers["X-App-Version"].FirstOrDefault()));
        app.MapPost("/api/telemetry/crash", (HttpContext c, ClientCrashReportDto r) => { s.Report(Token(c), r); return Results.NoContent(); });
        app.MapGet("/covers/{slug}", (string slug) => Image(s.HasCover(slug)));
        app.MapGet("/covers/{slug}/hero", (string slug) => Image(s.HasCover(slug)));
        app.MapGet("/banners/{id:int}", (int id) => Image(s.HasBanner(id)));
        app.MapGet("/downloads/BelneNia-Setup-{version}.exe", (string version) =>
            Results.File(BackendStore.Installer(version), "application/octet-stream"));

        app.MapPost("/api/connect", (HttpContext c, ConnectRequest r) =>
            s.Connect(Token(c), c.Request.Headers["X-Device-Id"].FirstOrDefault(), c.Request.Headers["X-App-Version"].FirstOrDefault(), r));
        app.MapPost("/api/connect/link", (HttpContext c, SessionLinkRequest r) => s.Link(Token(c), r));
        app.MapPost("/api/connect/apps", (HttpContext c, SessionAppsRequest r) => { s.SetApps(Token(c), r); return Results.NoContent(); });
        app.MapPost("/api/disconnect", (HttpContext c, DisconnectRequest r) => { s.Disconnect(Token(c), r); return Results.NoContent(); });
        app.MapPost("/api/report/session", (HttpContext c, SessionReportRequest r) => { s.Report(Token(c), r); return Results.NoContent(); });
        app.MapPost("/api/report/endpoints", (HttpContext c, EndpointReportRequest r) => { s.Report(Token(c), r); return Results.NoContent(); });

        app.MapGet("/api/rooms", (HttpContext c) => s.Rooms(Token(c)));
        app.MapPost("/api/rooms", (HttpContext c, CreateRoomRequest r) => s.CreateRoom(Token(c), r));
        app.MapPost("/api/rooms/join", (HttpContext c, JoinRoomRequest r) => s.JoinRoom(Token(c), r));
        app.MapGet("/api/rooms/{id:int}", (HttpContext c, int id) => s.GetRoom(Token(c), id));
        app.MapMethods("/api/rooms/{id:int}", ["PATCH"], (HttpContext c, int id, UpdateRoomRequest r) => s.UpdateRoom(Token(c), id, r));
        app.MapDelete("/api/rooms/{id:int}", (HttpContext c, int id) => s.DeleteRoom(Token(c), id));
        app.MapPost("/api/rooms/{id:int}/leave", (HttpContext c, int id) => s.LeaveRoom(Token(c), id));
        app.MapPost("/api/rooms/{id:int}/members/{userId:guid}/{action}", (HttpContext c, int id, Guid userId, string action) =>
            s.MemberAction(Token(c), id, userId, action));
        app.MapPost("/api/rooms/{id:int}/connect", (HttpContext c, int id, RoomConnectRequest r) => s.ConnectRoom(Token(c), id, r));
        app.MapPost("/api/rooms/{id:int}/disconnect", (HttpContext c, int id, RoomDisconnectRequest r) => { s.DisconnectRoom(Token(c), id, r); return Results.NoContent(); });
        app.MapPost("/api/rooms/{id:int}/heartbeat", (HttpContext c, int id, RoomHeartbeatRequest r) => s.RoomHeartbeat(Token(c), id, r));
        app.MapPost("/api/rooms/{id:int}/fallback", (HttpContext c, int id, RoomSessionRequest r) => s.RoomFallback(Token(c), id, r));
        app.MapPost("/api/rooms/{id:int}/punch", (HttpContext c, int id, RoomPunchRequest r) => { s.RoomPunch(Token(c), id, r); return Results.NoContent(); });
        app.MapPost("/api/rooms/{id:int}/hub/poll", (HttpContext c, int id, HubPollRequest r) => s.HubPoll(Token(c), id, r));
        app.MapPost("/api/rooms/{id:int}/hub/uplink", (HttpContext c, int id, RoomSessionRequest r) => s.RoomUplink(Token(c), id, r));
    }

    private static string? Token(HttpContext c) =>
        c.Request.Headers.Authorization.FirstOrDefault() is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? h["Bearer ".Length..].Trim() : null;

    private static string Origin(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    private static IResult Image(bool exists) => exists ? Results.File(Placeholder, "image/png") : Results.NotFound();
}
