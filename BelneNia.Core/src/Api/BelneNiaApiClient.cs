using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BelneNia.Core.Config;

namespace BelneNia.Core.Api;

/// <summary>
/// Cliente da API do BelneNia: um método por chamada, JSON com as convenções da web (camelCase).
/// Cada pedido leva o token, o id do aparelho e a versão desta instância, então várias tarefas
/// podem usar a mesma instância ao mesmo tempo. Resposta fora de 2xx, falha de rede ou prazo
/// esgotado viram <see cref="ApiException"/>; o cancelamento do próprio chamador passa como está.
/// </summary>
public sealed class BelneNiaApiClient : IDisposable
{
    /// <summary>Prazo de cada pedido; muitos chamadores não passam token de cancelamento.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    // Um só HttpClient para todas as instâncias (muitas vivem só uma sessão); o prazo é por pedido.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Cancelado no Dispose: derruba os pedidos desta instância ainda em voo.</summary>
    private readonly CancellationTokenSource _life = new();

    public BelneNiaApiClient() : this(ClientConfig.ResolveServerUrl()) { }

    public BelneNiaApiClient(string serverUrl) => BaseUrl = serverUrl.Trim().TrimEnd('/');

    /// <summary>Origem do servidor (também a do site), sem barra no fim.</summary>
    public string BaseUrl { get; }

    public string? AccessToken { get; set; }
    public string? DeviceId { get; set; }
    public string? AppVersion { get; set; }

    // ── Conta ───────────────────────────────────────────────────────────
    public Task<AuthResponse> LoginAsync(string email, string password, string? totpCode = null, CancellationToken ct = default) =>
        PostAsync<AuthResponse>("/api/auth/login", new LoginRequest(email, password, totpCode), ct);

    public Task<AuthResponse> RegisterAsync(string email, string password, string displayName, CancellationToken ct = default) =>
        PostAsync<AuthResponse>("/api/auth/register", new RegisterRequest(email, password, displayName), ct);

    public Task<OAuthStartResponse> OAuthStartAsync(string provider, string redirectUri, CancellationToken ct = default) =>
        GetAsync<OAuthStartResponse>($"/api/auth/oauth/{Uri.EscapeDataString(provider)}/start?redirectUri={Uri.EscapeDataString(redirectUri)}", ct);

    public Task<AuthResponse> OAuthCompleteAsync(string provider, string code, string state, string? redirectUri = null, CancellationToken ct = default) =>
        PostAsync<AuthResponse>("/api/auth/oauth/complete", new OAuthCompleteRequest(provider, code, state, redirectUri), ct);

    public Task<MessageResponse> ResendVerificationAsync(CancellationToken ct = default) =>
        PostAsync<MessageResponse>("/api/auth/resend-verification", null, ct);

    /// <summary>Link do site já com a conta aberta, para a página <paramref name="next"/>.</summary>
    public Task<WebLinkResponse> GetWebLinkAsync(string next, CancellationToken ct = default) =>
        PostAsync<WebLinkResponse>("/api/auth/web-link", new WebLinkRequest(next), ct);

    // ── Catálogo, conteúdo, configuração ────────────────────────────────
    public Task<CatalogResponse> GetCatalogAsync(CancellationToken ct = default) =>
        GetAsync<CatalogResponse>("/api/catalog", ct);

    public Task<AppInboxResponse> GetInboxAsync(CancellationToken ct = default) =>
        GetAsync<AppInboxResponse>("/api/inbox", ct);

    public Task MarkMessageReadAsync(long messageId, CancellationToken ct = default) =>
        PostAsync($"/api/inbox/messages/{messageId}/read", null, ct);

    /// <summary><paramref name="url"/> é um caminho do servidor (ex.: "/covers/slug?v=1").</summary>
    public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, url, null, static (c, t) => c.ReadAsByteArrayAsync(t), ct);

    public Task<AppConfigDto> GetConfigAsync(CancellationToken ct = default) =>
        GetAsync<AppConfigDto>("/api/me/config", ct);

    public Task<AppConfigDto> SaveConfigAsync(AppConfigDto config, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, "/api/me/config", config, ReadJson<AppConfigDto>, ct);

    public Task<MessageResponse> CreateGameRequestAsync(GameRequestCreate request, CancellationToken ct = default) =>
        PostAsync<MessageResponse>("/api/game-requests", request, ct);

    public Task<AppVersionDto> GetAppVersionAsync(CancellationToken ct = default) =>
        GetAsync<AppVersionDto>("/api/app/version", ct);

    public Task ReportCrashAsync(ClientCrashReportDto report, CancellationToken ct = default) =>
        PostAsync("/api/telemetry/crash", report, ct);

    // ── Conexão do jogo ─────────────────────────────────────────────────
    public Task<ConnectResponse> ConnectAsync(ConnectRequest request, CancellationToken ct = default) =>
        PostAsync<ConnectResponse>("/api/connect", request, ct);

    public Task<ConnectResponse> LinkSessionAsync(SessionLinkRequest request, CancellationToken ct = default) =>
        PostAsync<ConnectResponse>("/api/connect/link", request, ct);

    public Task SetSessionAppsAsync(SessionAppsRequest request, CancellationToken ct = default) =>
        PostAsync("/api/connect/apps", request, ct);

    public Task DisconnectAsync(Guid sessionId, CancellationToken ct = default) =>
        PostAsync("/api/disconnect", new DisconnectRequest(sessionId), ct);

    public Task ReportSessionAsync(SessionReportRequest request, CancellationToken ct = default) =>
        PostAsync("/api/report/session", request, ct);

    public Task ReportEndpointsAsync(EndpointReportRequest request, CancellationToken ct = default) =>
        PostAsync("/api/report/endpoints", request, ct);

    // ── Salas ───────────────────────────────────────────────────────────
    public Task<RoomListResponse> GetRoomsAsync(CancellationToken ct = default) =>
        GetAsync<RoomListResponse>("/api/rooms", ct);

    public Task<RoomDto> CreateRoomAsync(CreateRoomRequest request, CancellationToken ct = default) =>
        PostAsync<RoomDto>("/api/rooms", request, ct);

    public Task<RoomDto> JoinRoomAsync(JoinRoomRequest request, CancellationToken ct = default) =>
        PostAsync<RoomDto>("/api/rooms/join", request, ct);

    public Task<RoomDto> GetRoomAsync(int roomId, CancellationToken ct = default) =>
        GetAsync<RoomDto>($"/api/rooms/{roomId}", ct);

    public Task<RoomDto> UpdateRoomAsync(int roomId, UpdateRoomRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Patch, $"/api/rooms/{roomId}", request, ReadJson<RoomDto>, ct);

    public Task<MessageResponse> DeleteRoomAsync(int roomId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"/api/rooms/{roomId}", null, ReadJson<MessageResponse>, ct);

    public Task<MessageResponse> LeaveRoomAsync(int roomId, CancellationToken ct = default) =>
        PostAsync<MessageResponse>($"/api/rooms/{roomId}/leave", null, ct);

    /// <summary><paramref name="action"/>: approve, reject, kick, remove, ban, unban, owner…</summary>
    public Task<RoomDto> RoomMemberActionAsync(int roomId, Guid userId, string action, CancellationToken ct = default) =>
        PostAsync<RoomDto>($"/api/rooms/{roomId}/members/{userId}/{Uri.EscapeDataString(action)}", null, ct);

    public Task<RoomConnectResponse> ConnectRoomAsync(int roomId, RoomConnectRequest request, CancellationToken ct = default) =>
        PostAsync<RoomConnectResponse>($"/api/rooms/{roomId}/connect", request, ct);

    public Task DisconnectRoomAsync(int roomId, Guid sessionId, CancellationToken ct = default) =>
        PostAsync($"/api/rooms/{roomId}/disconnect", new RoomDisconnectRequest(sessionId), ct);

    public Task<RoomHeartbeatResponse> RoomHeartbeatAsync(int roomId, RoomHeartbeatRequest request, CancellationToken ct = default) =>
        PostAsync<RoomHeartbeatResponse>($"/api/rooms/{roomId}/heartbeat", request, ct);

    /// <summary>Reserva pelo relay do BelneNia quando a ligação direta com o host falha.</summary>
    public Task<RoomRelayAccess> RoomFallbackAsync(int roomId, RoomSessionRequest request, CancellationToken ct = default) =>
        PostAsync<RoomRelayAccess>($"/api/rooms/{roomId}/fallback", request, ct);

    /// <summary>Endereços externos deste membro, para o host furar o NAT na direção dele.</summary>
    public Task RoomPunchAsync(int roomId, RoomPunchRequest request, CancellationToken ct = default) =>
        PostAsync($"/api/rooms/{roomId}/punch", request, ct);

    public Task<HubPollResponse> HubPollAsync(int roomId, HubPollRequest request, CancellationToken ct = default) =>
        PostAsync<HubPollResponse>($"/api/rooms/{roomId}/hub/poll", request, ct);

    /// <summary>Ponte do hub do host ao relay, para os membros que estão na reserva.</summary>
    public Task<RoomRelayAccess> RoomUplinkAsync(int roomId, RoomSessionRequest request, CancellationToken ct = default) =>
        PostAsync<RoomRelayAccess>($"/api/rooms/{roomId}/hub/uplink", request, ct);

    public void Dispose() => _life.Cancel();

    // ── Transporte ──────────────────────────────────────────────────────
    private Task<T> GetAsync<T>(string path, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, path, null, ReadJson<T>, ct);

    private Task<T> PostAsync<T>(string path, object? body, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, path, body, ReadJson<T>, ct);

    private Task PostAsync(string path, object? body, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, path, body, static (_, _) => Task.FromResult(true), ct);

    private static async Task<T> ReadJson<T>(HttpContent content, CancellationToken ct) =>
        await content.ReadFromJsonAsync<T>(Json, ct) ?? throw new JsonException("Resposta vazia.");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        Func<HttpContent, CancellationToken, Task<T>> read, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_life.IsCancellationRequested, this);
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // Lidos uma vez por pedido: quem muda o token no meio não afeta um pedido já montado.
        if (AccessToken is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (DeviceId is { } device) req.Headers.TryAddWithoutValidation("X-Device-Id", device);
        if (AppVersion is { } version) req.Headers.TryAddWithoutValidation("X-App-Version", version);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        cts.CancelAfter(RequestTimeout);
        try
        {
            using var res = await Http.SendAsync(req, cts.Token);
            if (!res.IsSuccessStatusCode) throw new ApiException(res.StatusCode, await ErrorMessageAsync(res, cts.Token));
            return await read(res.Content, cts.Token);
        }
        // The caller's own cancellation matches none of these filters and passes through.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && _life.IsCancellationRequested)
        {
            throw new ObjectDisposedException(nameof(BelneNiaApiClient));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(HttpStatusCode.RequestTimeout, "O servidor do BelneNia não respondeu a tempo. Tente de novo.");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(HttpStatusCode.ServiceUnavailable, "Sem conexão com o servidor do BelneNia: " + ex.Message);
        }
        catch (JsonException)
        {
            throw new ApiException(HttpStatusCode.BadGateway, "Resposta inválida do servidor do BelneNia.");
        }
    }

    /// <summary>O texto de <c>{"error": "..."}</c>, que os chamadores mostram ao usuário.</summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            if ((await res.Content.ReadFromJsonAsync<ErrorResponse>(Json, ct))?.Error is { Length: > 0 } error)
                return error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        return $"O servidor do BelneNia respondeu {(int)res.StatusCode} ({res.ReasonPhrase}).";
    }
}
