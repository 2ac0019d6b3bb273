// Stand-in do backend BelneNia (não é o serviço real): contas, catálogo, sessões e salas em memória,
// semeados de seed.json, com o RelayHost do próprio core como relay. Nenhuma rota, semente ou data
// torna uma conta paga; só SetPlan, chamado dentro do processo (por um teste), define um plano.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BelneNia.Core.Api;
using BelneNia.Core.Latency;
using BelneNia.Core.Protocol;
using BelneNia.Core.Relaying;
using BelneNia.Core.Rooms;

namespace BelneNia.Backend;

/// <summary>Vira a resposta <c>{"error": Message}</c> com este status.</summary>
public sealed class StandInError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class BackendStore : IAsyncDisposable
{
    private const string Loopback = "127.0.0.1";
    private static readonly TimeSpan HostFresh = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private readonly SeedData _seed;
    /// <summary>O segredo do RelayHost: assina os tickets e deriva as chaves das sessões.</summary>
    private readonly string _secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly List<GameDto> _games;
    private readonly Dictionary<int, RegionState> _regions;
    private readonly Dictionary<Guid, User> _users = new();
    private readonly Dictionary<string, (Guid UserId, DateTimeOffset ExpiresAt)> _tokens = new();
    private readonly Dictionary<Guid, Session> _sessions = new();
    private readonly Dictionary<int, Room> _rooms = new();
    private readonly Dictionary<string, (string Provider, string RedirectUri)> _oauthStates = new();
    private readonly Dictionary<string, (string Provider, string State)> _oauthCodes = new();
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>Os servidores de jogo desta máquina: cada um só aceita a conexão da medição.</summary>
    private readonly List<TcpListener> _gameServers = new();
    private readonly Task _gameRttsMeasured;
    private int _nextRoomId = 1;

    public BackendStore(string seedFile, int relayPort, Action<string>? log = null)
    {
        _seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(seedFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException(seedFile);
        _games = _seed.Games.Select(g => g with
        {
            CoverUrl = $"/covers/{g.Slug}?v=1", HeroUrl = $"/covers/{g.Slug}/hero?v=1",
            Servers = g.Servers?.Select(GameServer).ToList(),
        }).ToList();
        _regions = _seed.Regions.ToDictionary(r => r.Id, r => new RegionState(r));
        foreach (var u in _seed.Users) AddUser(u.Email, u.Password, u.DisplayName, emailVerified: true).TotpSecret = u.TotpSecret;
        Relay = new RelayHost(relayPort, _secret, new NullPacketDevice(), new RelayNetworkOptions(), log);
        Relay.Start();
        _gameRttsMeasured = MeasureGameRttsAsync();
    }

    /// <summary>Abre o endereço de medição do servidor de jogo (porta 0 = qualquer livre) e o devolve com a porta aberta.</summary>
    private GameServerDto GameServer(GameServerDto srv)
    {
        var listener = new TcpListener(IPAddress.Parse(srv.ProbeHost), srv.ProbePort ?? 0);
        listener.Start();
        _gameServers.Add(listener);
        _ = Task.Run(async () =>
        {
            try { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
        return srv with { ProbePort = ((IPEndPoint)listener.LocalEndpoint).Port };
    }

    /// <summary>O ping de cada relay até cada servidor de jogo, medido pelo relay (aqui, este processo).</summary>
    private Task MeasureGameRttsAsync() =>
        Task.WhenAll(_regions.Values.Select(async region => region.GameRtts = (await Task.WhenAll(
                _games.SelectMany(g => g.Servers ?? []).Select(async srv =>
                    (srv.Id, (await TargetProber.ProbeAsync(srv.ProbeHost, srv.ProbePort, udp: false)).AvgMs))))
            .Where(x => x.AvgMs is not null).Select(x => new RegionGameRtt(x.Id, x.AvgMs!.Value)).ToList()));

    public RelayHost Relay { get; }

    /// <summary>O que chegou de relatórios, pedidos de jogo e falhas (o painel do serviço real).</summary>
    public List<object> Received { get; } = new();

    /// <summary>Só para testes dentro do processo: dá um plano à conta.</summary>
    public void SetPlan(string email, string planName, DateTimeOffset expiresAt, int maxApps = 1)
    {
        lock (_gate)
        {
            var u = _users.Values.Single(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            (u.PlanName, u.PlanExpiresAt, u.MaxApps) = (planName, expiresAt, maxApps);
        }
    }

    // ── Conta ───────────────────────────────────────────────────────────
    public AuthResponse Login(LoginRequest r)
    {
        lock (_gate)
        {
            var u = FindUser(r.Email);
            if (u is null || !CryptographicOperations.FixedTimeEquals(Hash(r.Password, u.Salt), u.Hash))
                throw new StandInError(401, "E-mail ou senha incorretos.");
            if (u.TotpSecret is { } secret)
            {
                // Second factor: without a code the answer only asks for it.
                if (string.IsNullOrWhiteSpace(r.TotpCode)) return new AuthResponse("", DateTimeOffset.UtcNow, Account(u), Requires2Fa: true);
                if (!TotpMatches(secret, r.TotpCode.Trim(), DateTimeOffset.UtcNow)) throw new StandInError(401, "Código 2FA inválido.");
            }
            return Issue(u);
        }
    }

    public AuthResponse Register(RegisterRequest r)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(r.Email) || !r.Email.Contains('@') || string.IsNullOrEmpty(r.Password))
                throw new StandInError(400, "Informe um e-mail e uma senha.");
            if (FindUser(r.Email) is not null) throw new StandInError(409, "Este e-mail já tem uma conta.");
            var name = string.IsNullOrWhiteSpace(r.DisplayName) ? r.Email.Split('@')[0] : r.DisplayName.Trim();
            return Issue(AddUser(r.Email.Trim(), r.Password, name, emailVerified: false));
        }
    }

    public OAuthStartResponse OAuthStart(string origin, string provider, string redirectUri)
    {
        if (provider is not ("google" or "discord")) throw new StandInError(404, "Provedor desconhecido.");
        var state = RandomToken();
        lock (_gate) _oauthStates[state] = (provider, redirectUri);
        return new OAuthStartResponse(
            $"{origin}/oauth/fake/{provider}?redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}", state);
    }

    /// <summary>A página do provedor falso: "autoriza" e devolve o endereço de volta com o código.</summary>
    public string OAuthAuthorize(string provider, string state)
    {
        lock (_gate)
        {
            if (!_oauthStates.Remove(state, out var s) || s.Provider != provider)
                throw new StandInError(400, "Pedido de login inválido.");
            var code = RandomToken();
            _oauthCodes[code] = (provider, state);
            return $"{s.RedirectUri}?code={code}&state={state}";
        }
    }

    public AuthResponse OAuthComplete(OAuthCompleteRequest r)
    {
        lock (_gate)
        {
            if (!_oauthCodes.Remove(r.Code, out var c) || c.Provider != r.Provider || c.State != r.State)
                throw new StandInError(401, "Login expirado. Tente de novo.");
            var email = $"{r.Provider}-user@local";
            var u = FindUser(email) ?? AddUser(email, RandomToken(), $"Jogador {r.Provider}", emailVerified: true);
            return Issue(u);
        }
    }

    public MessageResponse ResendVerification(string? token)
    {
        lock (_gate)
            return new MessageResponse(Auth(token).EmailVerified
                ? "Seu e-mail já está confirmado."
                : "Enviamos um novo e-mail de confirmação.");
    }

    public WebLinkResponse WebLink(string? token, string origin, WebLinkRequest r)
    {
        lock (_gate) Auth(token);
        if (!r.Next.StartsWith('/')) throw new StandInError(400, "Página inválida.");
        return new WebLinkResponse(origin + r.Next);
    }

    // ── Catálogo, conteúdo, configuração ────────────────────────────────
    public CatalogResponse Catalog(string? token)
    {
        _gameRttsMeasured.Wait();
        lock (_gate)
            return new CatalogResponse(Account(Auth(token)), _games, _regions.Values.Select(ToDto).ToList());
    }

    public AppInboxResponse Inbox(string? token)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var now = DateTimeOffset.UtcNow;
            return new AppInboxResponse(
                _seed.Banners.Where(b => b.EndsAt is null || b.EndsAt > now).ToList(),
                _seed.Messages.Select(m => m with
                {
                    CreatedAt = m.CreatedAt == default ? _startedAt : m.CreatedAt,
                    Read = u.Read.Contains(m.Id),
                }).ToList(),
                _seed.DailyGg);
        }
    }

    public void MarkRead(string? token, long messageId)
    {
        lock (_gate) Auth(token).Read.Add(messageId);
    }

    public bool HasCover(string slug) => _games.Any(g => g.Slug == slug);
    public bool HasBanner(int id) => _seed.Banners.Any(b => b.Id == id);

    public AppConfigDto GetConfig(string? token)
    {
        lock (_gate) return Auth(token).Config ?? AppConfigRules.Sanitize(null);
    }

    public AppConfigDto SaveConfig(string? token, AppConfigDto config)
    {
        lock (_gate)
            return Auth(token).Config = AppConfigRules.Sanitize(config) with { UpdatedAt = DateTimeOffset.UtcNow };
    }

    public MessageResponse GameRequest(string? token, GameRequestCreate r)
    {
        lock (_gate)
        {
            Auth(token);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new StandInError(400, "Informe o nome do jogo.");
            Received.Add(r);
        }
        return new MessageResponse("Pedido enviado! Avisamos quando o jogo entrar no catálogo.");
    }

    public AppVersionDto AppVersion(string origin, string? current)
    {
        var latest = Version.Parse(_seed.LatestVersion);
        var have = Version.TryParse(current, out var v) ? v : latest;
        var installer = Installer(_seed.LatestVersion);
        return new AppVersionDto(_seed.LatestVersion, have < latest, have < Version.Parse(_seed.MinVersion),
            $"{origin}/downloads/BelneNia-Setup-{_seed.LatestVersion}.exe",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)), installer.Length, "");
    }

    /// <summary>O "instalador" servido: só um arquivo de marcação com a versão, não um programa.</summary>
    public static byte[] Installer(string version) =>
        System.Text.Encoding.UTF8.GetBytes($"BelneNia {version}: instalador de marcação do stand-in.\n");

    public void Report(string? token, object report)
    {
        lock (_gate)
        {
            // Falhas chegam também sem conta (antes do login).
            if (report is not ClientCrashReportDto) Auth(token);
            Received.Add(report);
        }
    }

    // ── Conexão do jogo ─────────────────────────────────────────────────
    public ConnectResponse Connect(string? token, string? deviceId, string? appVersion, ConnectRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            if (Version.TryParse(appVersion, out var v) && v < Version.Parse(_seed.MinVersion))
                throw new StandInError(426, "Atualize o BelneNia para continuar.");
            Billing(u, 1 + (r.AppIds?.Count ?? 0));
            if (_games.All(g => g.Id != r.GameId)) throw new StandInError(404, "Jogo não encontrado.");
            var region = Region(r.RegionId);
            if (Wake(region) is { } starting) return starting;
            var s = NewSession(u, deviceId, r.RegionId, null, r.AppIds);
            return Ready(s, region);
        }
    }

    public ConnectResponse Link(string? token, SessionLinkRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var main = SessionOf(u, r.SessionId);
            Billing(u, 1 + r.AppIds.Count);
            var region = Region(r.RegionId);
            if (Wake(region) is { } starting) return starting;
            return Ready(NewSession(u, main.DeviceId, r.RegionId, main.Id, r.AppIds), region);
        }
    }

    public void SetApps(string? token, SessionAppsRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var s = SessionOf(u, r.SessionId);
            Billing(u, 1 + r.AppIds.Count);
            s.AppIds = r.AppIds.ToList();
        }
    }

    public void Disconnect(string? token, DisconnectRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            // Idempotente: uma sessão já encerrada (ou de outra conta) não muda nada.
            if (_sessions.GetValueOrDefault(r.SessionId) is { } s && s.UserId == u.Id && _sessions.Remove(s.Id))
                Relay.Kick(s.Id);
        }
    }

    // ── Salas ───────────────────────────────────────────────────────────
    public RoomListResponse Rooms(string? token)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var mine = _rooms.Values.Where(r => !r.Deleted && r.Member(u.Id) is { State: not RoomMemberState.Banned });
            return new RoomListResponse(mine.Select(r => new RoomSummaryDto(
                r.Id, r.Code, r.Name, r.OwnerId == u.Id, _users[r.OwnerId].DisplayName,
                r.Members.Count(m => m.State == RoomMemberState.Active), r.Members.Count(m => m.SessionId is not null),
                r.MaxMembers, r.Member(u.Id)!.State, GameName(r.GameId), r.Mode, HostOnline(r))).ToList(),
                Limits(u));
        }
    }

    public RoomDto CreateRoom(string? token, CreateRoomRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new StandInError(400, "Dê um nome à sala.");
            RoomPassword(r.Password);
            var limits = Limits(u);
            var host = r.Mode == RoomMode.Host;
            if (!host && r.Mode != RoomMode.BelneNia) throw new StandInError(400, "Modo de sala desconhecido.");
            if (host ? limits.OwnedHostRooms >= limits.MaxHostRooms : limits.OwnedRooms >= limits.MaxRooms)
                throw new StandInError(403, host
                    ? $"Você já tem {limits.MaxHostRooms} sala(s) no seu PC."
                    : limits.MaxRooms == 0
                        ? "Salas no servidor do BelneNia fazem parte dos planos pagos. Hospede no seu PC (até 6 pessoas) de graça."
                        : $"Seu plano permite {limits.MaxRooms} sala(s).");
            var room = new Room
            {
                Id = _nextRoomId++, Key = Guid.NewGuid(), Code = RoomCode(), Name = r.Name.Trim(), Mode = r.Mode,
                OwnerId = u.Id, Password = string.IsNullOrEmpty(r.Password) ? null : r.Password,
                AllowedPorts = r.AllowedPorts ?? "", GameId = r.GameId,
                MaxMembers = host ? limits.HostMembers : limits.MaxMembers,
                HubSecret = RandomToken(),
            };
            room.Members.Add(new Member { UserId = u.Id, State = RoomMemberState.Active, Host = RoomNet.FirstHost });
            _rooms[room.Id] = room;
            return ToDto(room, u.Id);
        }
    }

    public RoomDto JoinRoom(string? token, JoinRoomRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = _rooms.Values.FirstOrDefault(x => !x.Deleted && x.Code.Equals(r.Code.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new StandInError(404, "Sala não encontrada.");
            if (room.Member(u.Id) is { } already)
                return already.State == RoomMemberState.Banned
                    ? throw new StandInError(403, "Você foi banido desta sala.")
                    : ToDto(room, u.Id);
            if (room.Locked) throw new StandInError(403, "A sala está trancada.");
            if (room.Password is not null && room.Password != r.Password) throw new StandInError(403, "Senha da sala incorreta.");
            if (room.Members.Count(m => m.State != RoomMemberState.Banned) >= room.MaxMembers) throw new StandInError(403, "A sala está cheia.");
            room.Members.Add(room.RequireApproval
                ? new Member { UserId = u.Id, State = RoomMemberState.Pending }
                : new Member { UserId = u.Id, State = RoomMemberState.Active, Host = NextHost(room) });
            return ToDto(room, u.Id);
        }
    }

    public RoomDto GetRoom(string? token, int id)
    {
        lock (_gate)
        {
            var u = Auth(token);
            return ToDto(RoomOf(u, id), u.Id);
        }
    }

    public RoomDto UpdateRoom(string? token, int id, UpdateRoomRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = OwnedRoom(u, id);
            RoomPassword(r.Password);
            if (!string.IsNullOrWhiteSpace(r.Name)) room.Name = r.Name.Trim();
            if (!string.IsNullOrEmpty(r.Password)) room.Password = r.Password;
            if (r.ClearPassword) room.Password = null;
            room.Locked = r.Locked ?? room.Locked;
            room.RequireApproval = r.RequireApproval ?? room.RequireApproval;
            room.OpenMode = r.OpenMode ?? room.OpenMode;
            room.AllowedPorts = r.AllowedPorts ?? room.AllowedPorts;
            room.GameId = r.ClearGame ? null : r.GameId ?? room.GameId;
            return ToDto(room, u.Id);
        }
    }

    public RoomDto MemberAction(string? token, int id, Guid userId, string action)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = OwnedRoom(u, id);
            var m = room.Member(userId) ?? throw new StandInError(404, "Membro não encontrado.");
            if (userId == room.OwnerId) throw new StandInError(400, "O dono da sala não pode ser alvo disso.");
            switch (action)
            {
                case "approve" when m.State == RoomMemberState.Pending:
                    if (room.Members.Count(x => x.State == RoomMemberState.Active) >= room.MaxMembers)
                        throw new StandInError(403, "A sala está cheia.");
                    (m.State, m.Host) = (RoomMemberState.Active, NextHost(room));
                    break;
                case "approve":
                    break;
                case "reject" or "kick" or "remove":
                    EndSession(room, m);
                    room.Members.Remove(m);
                    break;
                case "ban":
                    EndSession(room, m);
                    (m.State, m.Host) = (RoomMemberState.Banned, 0);
                    break;
                case "unban":
                    if (m.State == RoomMemberState.Banned) room.Members.Remove(m);
                    break;
                case "owner":
                    if (m.State != RoomMemberState.Active) throw new StandInError(400, "Só um membro ativo pode virar dono.");
                    room.OwnerId = userId;
                    break;
                default:
                    throw new StandInError(400, "Ação desconhecida.");
            }
            return ToDto(room, u.Id);
        }
    }

    public MessageResponse DeleteRoom(string? token, int id)
    {
        lock (_gate)
        {
            var room = OwnedRoom(Auth(token), id);
            foreach (var m in room.Members) EndSession(room, m);
            room.Deleted = true;
            return new MessageResponse("Sala excluída.");
        }
    }

    public MessageResponse LeaveRoom(string? token, int id)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = RoomOf(u, id);
            if (room.OwnerId == u.Id) throw new StandInError(400, "Passe a sala para outro membro ou exclua-a antes de sair.");
            var m = room.Member(u.Id)!;
            EndSession(room, m);
            room.Members.Remove(m);
            return new MessageResponse("Você saiu da sala.");
        }
    }

    // ── Túneis das salas ────────────────────────────────────────────────
    public RoomConnectResponse ConnectRoom(string? token, int id, RoomConnectRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = RoomOf(u, id);
            var m = room.Member(u.Id)!;
            if (m.State == RoomMemberState.Pending) throw new StandInError(403, "Esperando o dono aprovar.");
            var owner = room.OwnerId == u.Id;
            var host = room.Mode == RoomMode.Host;
            if (host && !owner && !HostOnline(room)) throw new StandInError(409, "O host ainda não abriu a sala.");
            EndSession(room, m);
            m.SessionId = Guid.NewGuid();
            m.Link = !host ? RoomLinkKind.Relay : owner ? RoomLinkKind.Hub : RoomLinkKind.Direct;
            // Hub e ligação direta são validados pelo hub no PC do host, que só conhece o HubSecret.
            var (ticket, key) = RoomTicket(host ? room.HubSecret : _secret, m, u, room, 0, 0);
            var region = r.RegionId is { } rid && _regions.TryGetValue(rid, out var rs) ? rs : _regions.Values.First();
            return new RoomConnectResponse(m.SessionId.Value, ticket, key, Loopback, Relay.BoundPort, region.Dto.Name,
                room.Name, Ip(room, m), RoomNet.Prefix, room.AllowedPorts, room.OpenMode, Peers(room),
                m.Link, owner && host ? room.HubSecret : null, m.Link == RoomLinkKind.Direct ? room.HostEndpoints : null);
        }
    }

    public RoomHeartbeatResponse RoomHeartbeat(string? token, int id, RoomHeartbeatRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = _rooms.GetValueOrDefault(id);
            var m = room?.Members.FirstOrDefault(x => x.UserId == u.Id && x.SessionId == r.SessionId);
            if (room is null || room.Deleted || m is null)
                return new RoomHeartbeatResponse(false, room?.Deleted == true ? "A sala foi excluída." : "Você saiu da sala.",
                    Array.Empty<string>(), null, false);
            return new RoomHeartbeatResponse(true, null, Peers(room), room.AllowedPorts, room.OpenMode);
        }
    }

    public void DisconnectRoom(string? token, int id, RoomDisconnectRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = _rooms.GetValueOrDefault(id);
            if (room?.Members.FirstOrDefault(x => x.UserId == u.Id && x.SessionId == r.SessionId) is { } m)
                EndSession(room, m);
        }
    }

    public HubPollResponse HubPoll(string? token, int id, HubPollRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = RoomOf(u, id);
            if (room.OwnerId != u.Id || room.Member(u.Id)!.SessionId != r.SessionId)
                return new HubPollResponse(false, "A sala foi fechada.", Array.Empty<HubPunch>(), Array.Empty<Guid>(), false);
            room.HostEndpoints = (r.Endpoints ?? Array.Empty<string>()).Take(8).ToList();
            room.HostSeen = DateTime.UtcNow;
            var punches = room.Punches.ToList();
            room.Punches.Clear();
            var guests = room.Members.Where(x => x.UserId != u.Id && x.SessionId is not null).ToList();
            return new HubPollResponse(true, null, punches, guests.Select(x => x.SessionId!.Value).ToList(),
                guests.Any(x => x.Link == RoomLinkKind.Fallback));
        }
    }

    public void RoomPunch(string? token, int id, RoomPunchRequest r)
    {
        lock (_gate)
        {
            var u = Auth(token);
            var room = RoomOf(u, id);
            if (room.Member(u.Id)!.SessionId != r.SessionId) throw new StandInError(404, "Sessão não encontrada.");
            room.Punches.Add(new HubPunch(r.SessionId, r.Endpoints ?? Array.Empty<string>()));
        }
    }

    /// <summary>Reserva do convidado no relay, com banda limitada.</summary>
    public RoomRelayAccess RoomFallback(string? token, int id, RoomSessionRequest r)
    {
        lock (_gate)
        {
            var (u, room, m) = RoomSession(token, id, r.SessionId);
            m.Link = RoomLinkKind.Fallback;
            const int rate = 256;
            var (ticket, key) = RoomTicket(_secret, m, u, room, 0, rate);
            return new RoomRelayAccess(ticket, key, Loopback, Relay.BoundPort, _regions.Values.First().Dto.Name, rate);
        }
    }

    /// <summary>Ponte do hub do host ao relay: recebe o tráfego da sala sem destino conhecido.</summary>
    public RoomRelayAccess RoomUplink(string? token, int id, RoomSessionRequest r)
    {
        lock (_gate)
        {
            var (u, room, m) = RoomSession(token, id, r.SessionId);
            if (room.OwnerId != u.Id) throw new StandInError(403, "Só o host abre a ponte.");
            var (ticket, key) = RoomTicket(_secret, m, u, room, RoomTicketFlags.Gateway, 0);
            return new RoomRelayAccess(ticket, key, Loopback, Relay.BoundPort, _regions.Values.First().Dto.Name, 0);
        }
    }

    public ValueTask DisposeAsync()
    {
        _gameServers.ForEach(l => l.Stop());
        return Relay.DisposeAsync();
    }

    // ── Regras ──────────────────────────────────────────────────────────
    private User Auth(string? token)
    {
        if (token is not null && _tokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow)
            return _users[t.UserId];
        throw new StandInError(401, "Sessão expirada. Entre novamente.");
    }

    private AccountDto Account(User u)
    {
        var paid = u.PlanName is not null && u.PlanExpiresAt > DateTimeOffset.UtcNow;
        var reason = !u.EmailVerified ? "Confirme seu e-mail para liberar o teste grátis."
            : u.PlanName is null ? "Sua conta não tem um plano ativo. Assine um plano no site para conectar."
            : !paid ? "Seu plano venceu. Renove no site para conectar."
            : "";
        return new AccountDto(u.Id, u.Email, u.DisplayName, u.PlanName ?? "Sem plano", u.PlanExpiresAt,
            paid && u.EmailVerified, reason, u.EmailVerified, paid ? u.MaxApps : 1);
    }

    /// <summary>O plano libera a conexão e o número de apps ao mesmo tempo.</summary>
    private AccountDto Billing(User u, int apps)
    {
        var account = Account(u);
        if (!account.CanConnect) throw new StandInError(403, account.Reason);
        if (apps > account.MaxApps) throw new StandInError(403, $"Seu plano permite {account.MaxApps} app(s) ao mesmo tempo.");
        return account;
    }

    private RoomLimitsDto Limits(User u)
    {
        var paid = Account(u).CanConnect;
        var owned = _rooms.Values.Where(r => !r.Deleted && r.OwnerId == u.Id).ToList();
        // Salas com o PC do próprio usuário como host são grátis, até 6 pessoas.
        return new RoomLimitsDto(paid ? 3 : 0, paid ? 8 : 0, owned.Count(r => r.Mode != RoomMode.Host),
            1, 6, owned.Count(r => r.Mode == RoomMode.Host));
    }

    /// <summary>A senha de uma sala, quando há, tem 4 ou mais caracteres.</summary>
    private static void RoomPassword(string? password)
    {
        if (password is { Length: > 0 and < 4 }) throw new StandInError(400, "A senha da sala precisa ter 4 ou mais caracteres.");
    }

    private RegionState Region(int id) =>
        _regions.GetValueOrDefault(id) ?? throw new StandInError(404, "Região não encontrada.");

    /// <summary>Região dormindo: o primeiro pedido a acorda, e todos respondem "starting" até ela ligar.</summary>
    private ConnectResponse? Wake(RegionState region)
    {
        var now = DateTime.UtcNow;
        if (region.Status == RegionStatus.Sleeping)
            (region.Status, region.WakeAt) = (RegionStatus.Starting, now.AddSeconds(_seed.WakeSeconds));
        if (region.Status == RegionStatus.Starting && now >= region.WakeAt) region.Status = RegionStatus.Online;
        if (region.Status == RegionStatus.Online) return null;
        if (region.Status == RegionStatus.Offline) throw new StandInError(503, "Esta região está fora do ar.");
        return new ConnectResponse(ConnectStatus.Starting,
            EtaSeconds: Math.Max(1, (int)Math.Ceiling((region.WakeAt - now).TotalSeconds)), Message: "Ligando o servidor...");
    }

    private Session NewSession(User u, string? deviceId, int regionId, Guid? mainId, IReadOnlyList<int>? appIds)
    {
        var s = new Session(Guid.NewGuid(), u.Id, deviceId, regionId, mainId) { AppIds = appIds?.ToList() ?? new() };
        _sessions[s.Id] = s;
        return s;
    }

    private ConnectResponse Ready(Session s, RegionState region)
    {
        // Os túneis repetem o HELLO com o mesmo ticket; ele dura mais que uma sessão e o fim dela é o Kick.
        var expires = DateTimeOffset.UtcNow.AddHours(24);
        return new ConnectResponse(ConnectStatus.Ready, s.Id,
            RelayTicket.Create(_secret, new RelayTicketInfo(s.Id, s.UserId, expires)), expires,
            Loopback, Relay.BoundPort, region.Dto.Name, SessionKey: Key(_secret, s.Id),
            Paths: Array.Empty<RelayPathDto>(), PathMode: PathMode.Direct, UseDirect: true);
    }

    private Session SessionOf(User u, Guid id) =>
        _sessions.GetValueOrDefault(id) is { } s && s.UserId == u.Id ? s : throw new StandInError(404, "Sessão não encontrada.");

    private Room RoomOf(User u, int id) =>
        _rooms.GetValueOrDefault(id) is { Deleted: false } r && r.Member(u.Id) is { State: not RoomMemberState.Banned }
            ? r : throw new StandInError(404, "Sala não encontrada.");

    private Room OwnedRoom(User u, int id)
    {
        var room = RoomOf(u, id);
        return room.OwnerId == u.Id ? room : throw new StandInError(403, "Só o dono da sala pode fazer isso.");
    }

    private (User, Room, Member) RoomSession(string? token, int id, Guid sessionId)
    {
        var u = Auth(token);
        var room = RoomOf(u, id);
        var m = room.Member(u.Id)!;
        return m.SessionId == sessionId ? (u, room, m) : throw new StandInError(404, "Sessão não encontrada.");
    }

    private (string Ticket, string Key) RoomTicket(string secret, Member m, User u, Room room, byte flags, int rateKBps)
    {
        var sid = m.SessionId!.Value;
        var ip = RoomNet.Address(room.Id, m.Host);
        return (RelayTicket.Create(secret, new RelayTicketInfo(sid, u.Id, DateTimeOffset.UtcNow.AddHours(24),
            room.Key, ip, RoomNet.Prefix, flags, rateKBps)), Key(secret, sid));
    }

    /// <summary>Fecha a sessão da sala deste membro, no relay inclusive.</summary>
    private void EndSession(Room room, Member m)
    {
        if (m.SessionId is not { } sid) return;
        Relay.Kick(sid);
        if (m.UserId == room.OwnerId) room.HostSeen = default;
        (m.SessionId, m.Link) = (null, null);
    }

    private RoomDto ToDto(Room r, Guid me)
    {
        var mine = r.Member(me)!;
        return new RoomDto(r.Id, r.Code, r.Name, r.OwnerId == me, _users[r.OwnerId].DisplayName,
            r.Password is not null, r.Locked, r.RequireApproval, r.OpenMode, r.AllowedPorts, r.GameId, GameName(r.GameId),
            RoomNet.Subnet(r.Id).ToString(), Ip(r, mine), mine.State, r.MaxMembers,
            r.Members.Select(m => new RoomMemberDto(m.UserId, _users[m.UserId].DisplayName, Ip(r, m), m.State,
                m.UserId == r.OwnerId, m.UserId == me, m.SessionId is not null)).ToList(),
            Mode: r.Mode, HostOnline: HostOnline(r));
    }

    private static bool HostOnline(Room r) =>
        r.Member(r.OwnerId)?.SessionId is not null && DateTime.UtcNow - r.HostSeen < HostFresh;

    private static string Ip(Room r, Member m) => m.Host == 0 ? "" : RoomNet.ToText(RoomNet.Address(r.Id, m.Host));

    private static List<string> Peers(Room r) =>
        r.Members.Where(m => m.SessionId is not null && m.Host != 0).Select(m => Ip(r, m)).ToList();

    private static int NextHost(Room r) =>
        Enumerable.Range(RoomNet.FirstHost, RoomNet.LastHost - RoomNet.FirstHost + 1).First(h => r.Members.All(m => m.Host != h));

    private string RoomCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = RandomNumberGenerator.GetString(alphabet, 6);
        while (_rooms.Values.Any(r => r.Code == code));
        return code;
    }

    private string? GameName(int? id) => _games.FirstOrDefault(g => g.Id == id)?.Name;

    private RegionDto ToDto(RegionState r) =>
        r.Dto with { Status = r.Status, ProbeHost = Loopback, ProbePort = Relay.BoundPort, GameRtts = r.GameRtts };

    private User? FindUser(string email) =>
        _users.Values.FirstOrDefault(u => u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    private User AddUser(string email, string password, string displayName, bool emailVerified)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var u = new User(Guid.NewGuid(), email, displayName, salt, Hash(password, salt)) { EmailVerified = emailVerified };
        _users[u.Id] = u;
        return u;
    }

    private AuthResponse Issue(User u)
    {
        var token = RandomToken();
        var expires = DateTimeOffset.UtcNow.AddDays(30);
        _tokens[token] = (u.Id, expires);
        return new AuthResponse(token, expires, Account(u));
    }

    /// <summary>RFC 6238: HMAC-SHA1 over the 30-second step, 6 digits; the step before and after also count.</summary>
    public static string TotpCode(string base32Secret, DateTimeOffset at)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in base32Secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            bits += 5;
            if (bits >= 8) { key.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        var counter = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, at.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(key.ToArray(), counter);
        var o = h[^1] & 0x0F;
        var code = ((h[o] & 0x7F) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000;
        return code.ToString("D6");
    }

    private static bool TotpMatches(string secret, string code, DateTimeOffset now) =>
        new[] { -30, 0, 30 }.Any(d => TotpCode(secret, now.AddSeconds(d)) == code);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    private static string Key(string secret, Guid sessionId) =>
        Convert.ToBase64String(TunnelCrypto.SessionKey(secret, sessionId));

    private static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ── Estado ──────────────────────────────────────────────────────────
    private sealed record SeedUser(string Email, string Password, string DisplayName, string? TotpSecret = null);

    private sealed record SeedData(
        string LatestVersion, string MinVersion, int WakeSeconds,
        List<SeedUser> Users, List<RegionDto> Regions, List<GameDto> Games,
        List<AppBannerDto> Banners, List<AppMessageDto> Messages, string DailyGg);

    private sealed class RegionState(RegionDto dto)
    {
        public RegionDto Dto { get; } = dto;
        public string Status { get; set; } = dto.Status;
        public DateTime WakeAt { get; set; }
        public List<RegionGameRtt>? GameRtts { get; set; }
    }

    private sealed record User(Guid Id, string Email, string DisplayName, byte[] Salt, byte[] Hash)
    {
        public bool EmailVerified { get; set; }
        public string? TotpSecret { get; set; }
        public string? PlanName { get; set; }
        public DateTimeOffset? PlanExpiresAt { get; set; }
        public int MaxApps { get; set; } = 1;
        public AppConfigDto? Config { get; set; }
        public HashSet<long> Read { get; } = new();
    }

    private sealed record Session(Guid Id, Guid UserId, string? DeviceId, int RegionId, Guid? MainId)
    {
        public List<int> AppIds { get; set; } = new();
    }

    private sealed class Member
    {
        public Guid UserId { get; init; }
        public string State { get; set; } = RoomMemberState.Active;
        /// <summary>Último byte do IP na /24 da sala; 0 = sem IP (pendente, banido).</summary>
        public int Host { get; set; }
        public Guid? SessionId { get; set; }
        public string? Link { get; set; }
    }

    private sealed class Room
    {
        public int Id { get; init; }
        /// <summary>A sala no relay (RoomId do ticket).</summary>
        public Guid Key { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; set; } = "";
        public string Mode { get; init; } = RoomMode.BelneNia;
        public Guid OwnerId { get; set; }
        public string? Password { get; set; }
        public bool Locked { get; set; }
        public bool RequireApproval { get; set; }
        public bool OpenMode { get; set; }
        public string AllowedPorts { get; set; } = "";
        public int? GameId { get; set; }
        public int MaxMembers { get; init; }
        public string HubSecret { get; init; } = "";
        public bool Deleted { get; set; }
        public List<Member> Members { get; } = new();
        public DateTime HostSeen { get; set; }
        public List<string> HostEndpoints { get; set; } = new();
        public List<HubPunch> Punches { get; } = new();
        public Member? Member(Guid userId) => Members.FirstOrDefault(m => m.UserId == userId);
    }
}
