using System.Text.Json;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Diagnostics;
using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Engine;

// Dono da conexão com o servidor: sessão + túnel + recorder + relatórios. Fala com a
// UI via eventos tipados, nunca depende de UI.
//   connect  → pede o servidor à API e sobe o túnel com o ticket recebido
//   stop     → derruba conexão e/ou gravação, manda o relatório final
//   status   → EngineStatus sempre que muda (e tráfego 1×/s durante conexões)
public sealed class ConnectionController : IDisposable
{
    private const string RelayDownMessage = "O servidor parou de responder. O jogo está usando a rota normal.";
    public TimeSpan ReportInterval { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan StartingPoll { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan StartingDeadline { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan TunnelTimeout { get; init; } = TimeSpan.FromSeconds(12);

    private readonly Func<BelneNiaApiClient> _apiFactory;
    private readonly TunnelFactory _tunnelFactory;
    private readonly Func<IFlowMonitor>? _monitorFactory;
    private readonly Func<int, string?> _processName;   // PID → nome do .exe (ou null)
    private readonly Action<string> _log;
    private Dictionary<int, GameDto> _catalogGames = new();
    private string _relayName = "";
    private List<int> _extraApps = new();
    private sealed record LinkSession(int RegionId, Guid SessionId, string RelayName);
    private readonly Dictionary<int, LinkSession> _links = new();
    private Dictionary<int, int> _appRegions = new();
    private FlowRecorder? _recorder;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _statusLock = new();
    private EngineStatus _status = EngineStatus.Idle;

    private CancellationTokenSource? _connectCts;
    private ITunnelEngine? _tunnel;
    private BelneNiaApiClient? _api;
    private Guid? _sessionId;
    private System.Threading.Timer? _reportTimer;
    private System.Threading.Timer? _statsTimer;
    private System.Threading.Timer? _recordTimer;
    private bool _autoLearn;
    private int _gameId;
    private GameProfile? _mainProfile;
    private string _connectedMessage = "Conectado.";
    private int _regionId;
    private ConnectCommand? _command;

    public ConnectionController(
        Func<BelneNiaApiClient> apiFactory,
        TunnelFactory tunnelFactory,
        Action<string>? log = null,
        Func<IFlowMonitor>? monitorFactory = null,
        Func<int, string?>? processName = null)
    {
        _apiFactory = apiFactory;
        _tunnelFactory = tunnelFactory;
        _log = log ?? (_ => { });
        _monitorFactory = monitorFactory;
        _processName = processName ?? (_ => null);
    }

    public EngineStatus Status { get { lock (_statusLock) return _status; } }
    public event Action<EngineStatus>? StatusChanged;

    // Diz se um app deve levar também o tráfego web pelo servidor:
    // Navegadores e aplicativos = sim; o resto = não.
    public static bool IsWebApp(GameDto g) => g.Category is "Navegadores" or "Aplicativos";

    private void Set(EngineStatus s)
    {
        lock (_statusLock) _status = s;
        // A throwing subscriber is only logged, so it cannot break the timer callbacks or the
        // connect flow.
        try { StatusChanged?.Invoke(s); }
        catch (Exception ex) { _log($"Erro avisando estado: {ex.Message}"); }
    }

    // ── conectar ──
    public async Task ConnectAsync(ConnectCommand cmd)
    {
        // The identity is set even when this call is then dropped by the gate.
        CrashReporter.SetIdentity(null, cmd.DeviceId);
        // WaitAsync(0) fails at once when a connect, SetAppsAsync or disconnect holds the gate. A
        // second connect is dropped silently, not queued.
        if (!await _gate.WaitAsync(0)) return;   // já tem conexão/comando em andamento
        try
        {
            if (_tunnel is not null) return;
            await ConnectCoreAsync(cmd);
        }
        finally { _gate.Release(); }
    }

    private async Task ConnectCoreAsync(ConnectCommand cmd)
    {
        // Created before any await, so Cancel reaches this attempt. The finally disposes it and
        // sets it back to null.
        _connectCts = new CancellationTokenSource();
        var ct = _connectCts.Token;
        var api = _apiFactory();
        // estado de uma sessão anterior tem que ser zerado antes do SetApps abaixo,
        // senão os apps se acumulam entre conexões
        _extraApps = new List<int>();
        _links.Clear();
        _appRegions = new Dictionary<int, int>();
        _command = cmd;
        _regionId = cmd.RegionId;
        api.AccessToken = cmd.AccessToken;
        api.DeviceId = cmd.DeviceId;
        api.AppVersion = cmd.AppVersion;
        ITunnelEngine? tunnel = null;
        Set(new EngineStatus(EngineState.Connecting, "Conectando...", GameId: cmd.GameId, RegionId: cmd.RegionId));
        try
        {
            // 1) pede servidores ao catálogo + ligação do jogo
            var caps = await api.GetCatalogAsync(ct);
            var game = caps.Games.FirstOrDefault(g => g.Id == cmd.GameId)
                       ?? throw new ApiException(System.Net.HttpStatusCode.NotFound, "Jogo não encontrado.");
            var region = caps.Regions.FirstOrDefault(r => r.Id == cmd.RegionId);
            // GroupBy plus First keeps the first entry for each id, so duplicate ids in the
            // catalog cannot make ToDictionary throw.
            _catalogGames = caps.Games.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
            // Duplicates, the main game and ids missing from the catalog are removed, so the
            // _catalogGames[id] lookup in AppProfile always finds the id.
            var extras = (cmd.AppIds ?? Array.Empty<int>()).Distinct().Where(id => id != game.Id && _catalogGames.ContainsKey(id)).ToList();
            // o servidor escolhido pode estar desligado: o /connect acorda ele e devolve
            // "iniciando" — espera (poll) até ficar pronto, com prazo máximo
            var connectDeadline = DateTime.UtcNow + StartingDeadline;
            ConnectResponse conn;
            // Each pass resends the whole ConnectRequest. The deadline is checked only after a
            // not-ready reply, so with the defaults (5 min, 4 s poll) the wait can run a few
            // seconds past five minutes.
            while (true)
            {
                conn = await api.ConnectAsync(new ConnectRequest(cmd.GameId, cmd.RegionId, cmd.GameServerId, cmd.Multipath, cmd.Pings, cmd.ExtraIpRanges, extras.Count > 0 ? extras : null), ct);
                if (conn.IsReady) break;
                if (DateTime.UtcNow > connectDeadline)
                    throw new TimeoutException("O servidor demorou demais para ligar. Tente de novo ou escolha outra região.");
                Set(new EngineStatus(EngineState.Starting,
                    (conn.Message ?? "Ligando o servidor...") + " Leva 1–2 minutos só na primeira conexão.",
                    GameId: cmd.GameId, RegionId: cmd.RegionId, EtaSeconds: conn.EtaSeconds));
                await Task.Delay(StartingPoll, ct);
            }
            // _sessionId is stored before the tunnel starts, so a failure further down still lets
            // EndServerSessionAsync end the server session in the catch.
            _sessionId = conn.SessionId;
            _api = api;
            var relayName = conn.RelayName ?? region?.Name ?? "relay";
            Set(new EngineStatus(EngineState.Connecting, $"Conectando a {relayName}...", GameId: cmd.GameId, RegionId: cmd.RegionId, RelayName: relayName));

            // redes do jogo = faixas do catálogo, ou as que o cliente mandou (ex. aprendidas
            // pelo auto-learn) quando houver
            var ipRanges = game.IpRanges.ToList();
            // Ranges sent by the client replace the catalog ranges rather than adding to them.
            // Duplicates are removed ignoring case.
            if (cmd.ExtraIpRanges is { Count: > 0 } extra)
                ipRanges = extra.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var profile = ToProfile(game);
            profile.IpRanges = ipRanges;

            // 2) configura o túnel com o ticket desta região
            var relay = new RelayServer
            {
                Id = cmd.RegionId.ToString(), Name = relayName, Region = region?.Code ?? "",
                Host = conn.RelayHost, Port = conn.RelayPort ?? 7777, Token = conn.Ticket,
                SessionKey = conn.SessionKey ?? "", Paths = conn.Paths?.ToList() ?? new(),
                UseDirect = conn.UseDirect, PathMode = conn.PathMode ?? "direto",
                BindLocalIps = cmd.BindLocalIps?.ToList() ?? new(),
                MultiNetMode = cmd.MultiNetMode };
            _autoLearn = game.AutoLearn;
            _gameId = game.Id;
            tunnel = _tunnelFactory(profile, relay, _log);
            // Rejected is attached before StartAsync. A rejection during start queues
            // DisconnectCoreAsync behind the gate this connect still holds.
            tunnel.Rejected += OnRejected;
            // inicia o túnel com prazo: sem resposta a tempo vira timeout
            using (var startCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                startCts.CancelAfter(TunnelTimeout);
                // Only the TunnelTimeout timer (12 s by default) becomes a TimeoutException. A
                // user cancel leaves ct cancelled and passes through as a cancellation.
                try { await tunnel.StartAsync(startCts.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException($"{relayName} não respondeu."); }
            }

            // _tunnel and _mainProfile must be set before OpenLinksAsync. It reads _tunnel, and
            // WantedRegions reads _mainProfile.GameId to allow a region for the main game.
            _tunnel = tunnel;
            _mainProfile = profile;
            _relayName = relayName;
            // app/região adicional: se o app estiver numa área com servidor próprio,
            // abre uma ligação lá; senão usa a deste túnel como rede extra
            string? linkWarning = null;
            if (extras.Count > 0)
            {
                linkWarning = await OpenLinksAsync(api, conn.SessionId!.Value, extras, cmd.AppRegions, ct);
                // o jogo principal também pode ter servidor próprio (área diferente da conexão)
                profile.LinkId = OpenLinkOf(profile.GameId);
                // _extraApps changes only when the tunnel accepts the list. Otherwise the status
                // lists just the game.
                if (tunnel.SetApps(new[] { profile }.Concat(extras.Select(AppProfile)).ToList())) _extraApps = extras;
                else _log("Este motor não suporta vários apps: conectando só o jogo.");
            }
            var connectedAt = DateTimeOffset.UtcNow;
            // rota do pacote: 2 saltos ⇒ cita o servidor de entrada
            _connectedMessage = (conn.PathMode is "2 saltos" or "multipath" && conn.Paths is { Count: > 0 }
                ? $"Conectado ({conn.PathMode} via {conn.Paths[0].Name}). {TrafficText()} passando por {relayName}{LinksText()}."
                : $"Conectado. {TrafficText()} passando por {relayName}{LinksText()}.")
                + (linkWarning is null ? "" : " " + linkWarning);
            Set(new EngineStatus(EngineState.Connected, _connectedMessage,
                GameId: cmd.GameId, RegionId: cmd.RegionId, RelayName: relayName,
                ConnectedAt: connectedAt, Stats: tunnel.GetStats(), AppIds: CurrentApps()));

            // 3) tráfego a cada 1s (bytes/velocidade/RTT); relatório a cada ReportInterval
            _statsTimer = new System.Threading.Timer(_ => PushStats(), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            // Fire-and-forget is used here, since ReportAsync catches its own errors.
            _reportTimer = new System.Threading.Timer(state => _ = ReportAsync(), null,
                ReportInterval, ReportInterval);
        }
        catch (Exception ex)
        {
            if (tunnel is not null) { tunnel.Rejected -= OnRejected; tunnel.Dispose(); }
            // A tunnel set above is gone with this failure; the next connect starts again.
            _tunnel = null;
            await EndServerSessionAsync(api);
            EngineStatus failed;
            // A cancel is told apart by ct. Any other OperationCanceledException falls through to
            // the generic "failed" status.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                failed = new EngineStatus(EngineState.Idle, "Conexão cancelada.", ErrorCode: EngineError.Canceled);   // cancelada pelo usuário
            else if (ex is ApiException apiEx)
                failed = apiEx.Unauthorized
                    ? new EngineStatus(EngineState.Idle, "Sessão expirada. Entre novamente.", IsError: true, ErrorCode: EngineError.Unauthorized)
                    : apiEx.Status == System.Net.HttpStatusCode.Forbidden
                        ? new EngineStatus(EngineState.Idle, apiEx.Message, IsError: true, ErrorCode: EngineError.Forbidden)
                        : apiEx.Status == System.Net.HttpStatusCode.UpgradeRequired
                            ? new EngineStatus(EngineState.Idle, apiEx.Message, IsError: true, ErrorCode: EngineError.UpdateRequired)
                            : new EngineStatus(EngineState.Idle, apiEx.Message, IsError: true, ErrorCode: EngineError.Failed);
            else
                failed = new EngineStatus(EngineState.Idle, $"Não foi possível conectar: {ex.Message}", IsError: true, ErrorCode: EngineError.Failed);
            Set(failed);
            // Cancellations are not logged.
            if (ex is not OperationCanceledException) _log($"Falha ao conectar: {ex.Message}");
        }
        finally { _connectCts?.Dispose(); _connectCts = null; }
    }

    private GameProfile AppProfile(int id)
    {
        var p = ToProfile(_catalogGames[id]);
        // LinkId is set only when the app's region has an open link. With null, the app goes
        // through the main tunnel.
        p.LinkId = OpenLinkOf(id);
        return p;
    }
    /// <summary>
    /// Region 3 gives "r3". AddLinkAsync and RemoveLink must receive the same id for the same
    /// region.
    /// </summary>
    private static string LinkId(int regionId) => $"r{regionId}";
    /// <summary>The link id of the game's region when that link is open; null sends it through the main tunnel.</summary>
    private string? OpenLinkOf(int gameId) => _appRegions.TryGetValue(gameId, out var rg) && _links.ContainsKey(rg) ? LinkId(rg) : null;
    private string ConnectedText()
    {
        if (_links.Count == 0 || _mainProfile is null)
            return $"Conectado. {TrafficText()} passando por {_relayName}.";
        // Apps are grouped by the relay they use. Game G and app A on X, with app B on linked
        // relay Y, give "Conectado. G e A por X; B por Y."
        var groups = CurrentApps().GroupBy(id =>
        {
            return _appRegions.TryGetValue(id, out var rg) && _links.TryGetValue(rg, out var link) ? link.RelayName : _relayName;
        }).Select(g => string.Join(" e ", g.Select(id => id == _mainProfile!.GameId ? _mainProfile.Name : (_catalogGames.GetValueOrDefault(id)?.Name ?? "app"))) + " por " + g.Key);
        return "Conectado. " + string.Join("; ", groups) + ".";
    }

    private string LinksText()
    {
        var parts = _links.Values.Select(l =>
        {
            var apps = _extraApps.Where(a => _appRegions.GetValueOrDefault(a) == l.RegionId)
                .Select(a => _catalogGames.GetValueOrDefault(a)?.Name).Where(n => n != null).ToList();
            return apps.Count == 0 ? null : string.Join(" e ", apps!) + " por " + l.RelayName;
        }).Where(x => x != null).ToList();
        return parts.Count == 0 ? "" : " (" + string.Join("; ", parts) + ")";
    }

    // Abre uma ligação com um servidor paralelo para cada região pedida (uma de cada vez).
    // Servidor que não fica pronto vira aviso; os apps dele ficam no servidor da conexão.
    private async Task<string?> OpenLinksAsync(BelneNiaApiClient api, Guid sessionId, IReadOnlyList<int> extras, IReadOnlyDictionary<int, int>? requested, CancellationToken ct)
    {
        var tunnel = _tunnel ?? throw new InvalidOperationException("Sem túnel.");
        _appRegions = WantedRegions(extras, requested);
        var warnings = new List<string>();
        foreach (var grp in _appRegions.GroupBy(kv => kv.Value))
        {
            var ids = grp.Select(kv => kv.Key).ToList();
            var appsText = string.Join(" e ", ids.Select(a => _catalogGames.GetValueOrDefault(a)?.Name ?? "app"));
            // A region that already has a link is skipped, so its apps keep using that link.
            if (_links.ContainsKey(grp.Key)) continue;   // já há um servidor desse

            try
            {
                using var lcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 15 s limit covers both the link request and AddLinkAsync.
                lcts.CancelAfter(TimeSpan.FromSeconds(15));   // teto: conexão já feita não espera além disso
                var lc = await api.LinkSessionAsync(new SessionLinkRequest(sessionId, grp.Key, ids), lcts.Token);
                if (!lc.IsReady)
                {
                    warnings.Add((lc.Message ?? "O servidor escolhido está ligando.") + " " + appsText + " ficou no servidor da conexão por enquanto.");
                    continue;
                }
                var lrelay = new RelayServer
                {
                    Id = grp.Key.ToString(), Name = lc.RelayName ?? "relay", Host = lc.RelayHost,
                    Port = lc.RelayPort ?? 7777, Token = lc.Ticket, SessionKey = lc.SessionKey ?? "",
                    BindLocalIps = _command?.BindLocalIps?.ToList() ?? new(), MultiNetMode = _command?.MultiNetMode,
                };
                var added = await tunnel.AddLinkAsync(LinkId(grp.Key), lrelay, grp.Key, lcts.Token);
                // A non-null value is a message saying the tunnel did not attach the link.
                if (added is not null)
                {
                    warnings.Add(added + " " + appsText + " ficou no servidor da conexão.");
                    try
                    {
                        using var dcts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        // The link session already created on the server is ended, so it is not
                        // left open. Failures are ignored.
                        await api.DisconnectAsync(lc.SessionId!.Value, dcts.Token);
                    }
                    catch { }
                    continue;
                }
                // A link is recorded only after both the API and the tunnel accepted it.
                _links[grp.Key] = new LinkSession(grp.Key, lc.SessionId!.Value, lrelay.Name);
                _log($"Servidor por app: {appsText} por {lrelay.Name}.");
            }
            catch (ApiException ex) { warnings.Add(ex.Message + $" ({appsText} ficou no servidor da conexão)."); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { warnings.Add($"O servidor de {appsText} não respondeu; ficou no da conexão."); }
        }
        // Apps whose region got no open link are dropped from the map, so AppProfile, LinksText
        // and CloseUnusedLinksAsync treat them as riding the main relay. ToList is needed because
        // the dictionary is changed inside the loop.
        foreach (var kvp in _appRegions.Where(kv => !_links.ContainsKey(kv.Value)).ToList()) _appRegions.Remove(kvp.Key);
        return warnings.Count == 0 ? null : string.Join(" ", warnings);
    }

    // área pedida por app (ou pelo jogo principal), só as diferentes da área da conexão
    private Dictionary<int, int> WantedRegions(IReadOnlyList<int> extras, IReadOnlyDictionary<int, int>? requested) =>
        (requested ?? new Dictionary<int, int>())
            .Where(kv => (extras.Contains(kv.Key) || kv.Key == _mainProfile?.GameId) && kv.Value != _regionId)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    // fecha as ligações que ficaram sem nenhum app
    private async Task CloseUnusedLinksAsync(BelneNiaApiClient api)
    {
        // ToList is needed because _links is changed inside the loop.
        foreach (var link in _links.Values.Where(l => !_appRegions.Values.Contains(l.RegionId)).ToList())
        {
            // The link is removed from the tunnel before its server session is ended.
            _tunnel?.RemoveLink(LinkId(link.RegionId));
            _links.Remove(link.RegionId);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                await api.DisconnectAsync(link.SessionId, cts.Token);
            }
            catch { }
            _log($"Servidor por app: {link.RelayName} não é mais usado.");
        }
    }

    // perfil do túnel a partir do jogo/app do catálogo
    public static GameProfile ToProfile(GameDto g) =>
        new()
        {
            Id = g.Slug, Name = g.Name, GameId = g.Id,
            Processes = g.Processes.ToList(), IpRanges = g.IpRanges.ToList(),
            RouteWeb = IsWebApp(g),   // navegadores/aplicativos: tráfego web também passa pelo túnel
        };

    private List<int> CurrentApps() =>
        _mainProfile is null ? new List<int>() : new[] { _mainProfile.GameId }.Concat(_extraApps).ToList();
    private string TrafficText()
    {
        var g = _mainProfile?.Name ?? "jogo";
        // With three extras this gives "G e mais 3 apps estão".
        return _extraApps.Count switch
        {
            0 => $"O tráfego de {g} está",
            1 => $"{g} e {(_catalogGames.GetValueOrDefault(_extraApps[0])?.Name ?? "mais 1 app")} estão",
            _ => $"{g} e mais {_extraApps.Count} apps estão",
        };
    }

    // ── apps adicionados durante uma conexão já em pé ──
    public Task<string?> SetAppsAsync(IReadOnlyList<int> appIds) => SetAppsAsync(appIds, null);
    public async Task<string?> SetAppsAsync(IReadOnlyList<int> appIds, IReadOnlyDictionary<int, int>? appRegions)
    {
        // Unlike ConnectAsync, this waits its turn behind a connect or disconnect.
        await _gate.WaitAsync();
        try
        {
            if (_tunnel is not { } tunnel || _api is not { } api || _sessionId is not { } sid || _mainProfile is not { } main)
                return "Conecte primeiro.";
            var extras = appIds.Distinct().Where(id => id != main.GameId && _catalogGames.ContainsKey(id)).ToList();
            var wantedRegions = WantedRegions(extras, appRegions);
            // nada mudou desde a última aplicação (mesma lista, mesma área de cada um):
            // devolver sucesso sem mexer no túnel nem na rede
            if (extras.SequenceEqual(_extraApps) && wantedRegions.Count == _appRegions.Count &&
                wantedRegions.All(kv => _appRegions.TryGetValue(kv.Key, out var rg) && rg == kv.Value))
                return null;
            // avisa o servidor (best effort); recusa explícita volta como mensagem
            try
            {
                using var rcts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await api.SetSessionAppsAsync(new SessionAppsRequest(sid, extras), rcts.Token);
            }
            catch (ApiException ex) when (ex.Status is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.NotFound)
            { return ex.Message; }
            catch (Exception ex) { _log($"Servidor não confirmou os apps ({ex.Message}); aplicando assim mesmo."); }
            // servidor por app, um por região
            using var lcts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            string? linkWarning = await OpenLinksAsync(api, sid, extras, wantedRegions, lcts.Token);
            // o jogo principal também pode ter servidor próprio (área diferente da conexão)
            main.LinkId = OpenLinkOf(main.GameId);
            var profiles = new[] { main }.Concat(extras.Select(AppProfile)).ToList();
            if (!tunnel.SetApps(profiles))
                return "Este motor do BelneNia não suporta vários apps. Atualize o BelneNia.";
            _extraApps = extras;
            // ligações que ficaram sem nenhum app: fecha
            await CloseUnusedLinksAsync(api);
            _connectedMessage = ConnectedText();
            var cur = Status;
            // The status is replaced only while Connected, so another state keeps its own message.
            if (cur.State == EngineState.Connected)
                Set(cur with { AppIds = CurrentApps(), Message = _connectedMessage, IsError = false, Stats = tunnel.GetStats() });
            _log("Apps na conexão: " + string.Join(", ", profiles.Select(p => p.Name)));
            return linkWarning;
        }
        finally { _gate.Release(); }
    }

    // a cada segundo: confere se o relay continua de pé e empurra
    // tráfego/velocidade/RTT. Relay caído vira erro visível na hora.
    private void PushStats()
    {
        // The tunnel is copied once because this runs on a timer thread without the gate, while a
        // disconnect may set _tunnel to null.
        var tunnel = _tunnel;
        var st = Status;
        if (tunnel is null || st.State != EngineState.Connected) return;
        var stats = tunnel.GetStats();
        // When RelayAlive returns to true, the next tick restores the connected message and clears
        // the error.
        Set(st with
        {
            Stats = stats,
            Message = stats.RelayAlive ? _connectedMessage : RelayDownMessage,
            IsError = !stats.RelayAlive,
        });
    }

    // ── relatório: qualidade da sessão e endpoints observados (auto-learn) ──
    private async Task ReportAsync()
    {
        var api = _api; var tunnel = _tunnel;
        if (api is null || tunnel is null || _sessionId is not { } sid) return;
        try
        {
            // One 5 s token covers all report calls in this pass.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var quality = tunnel.GetStats().Quality;   // qualidade acumulada
            if (quality is not null && quality.Samples > 0)
                await api.ReportSessionAsync(new SessionReportRequest(
                    sid, quality.AvgMs, quality.MinMs, quality.MaxMs, quality.JitterMs, quality.LossPercent, quality.Samples), cts.Token);
            // The queue is drained even when auto-learn is off, so observed endpoints do not pile
            // up.
            var observed = tunnel.DrainObserved();
            if (_autoLearn && observed.Count > 0)
                await api.ReportEndpointsAsync(new EndpointReportRequest(_gameId, observed), cts.Token);
            // apps extras: cada um no seu próprio registro (navegadores/aplicativos não)
            foreach (var (appId, endpoints) in tunnel.DrainObservedByApp())
            {
                // The main game is skipped because its endpoints are reported above from
                // DrainObserved.
                if (appId == _gameId || endpoints.Count == 0) continue;
                var app = _catalogGames.GetValueOrDefault(appId);
                if (app is { AutoLearn: true } && !IsWebApp(app))
                    await api.ReportEndpointsAsync(new EndpointReportRequest(appId, endpoints), cts.Token);
            }
        }
        catch (Exception ex) { _log($"Relatório da sessão falhou: {ex.Message}"); }
    }

    // ── gravação dos destinos de um app ──
    public void StartRecording(string exeName)
    {
        if (_monitorFactory is null) throw new InvalidOperationException("Gravação indisponível neste modo.");
        // Trimming comes first, then the directory is removed. "C:\Jogos\x.exe" becomes "x.exe".
        var exe = Path.GetFileName(exeName.Trim());   // aceita "arquivo.exe" ou o caminho inteiro
        // The length check rejects a bare ".exe", which has 4 characters, so at least one
        // character must come before the extension.
        if (exe.Length < 5 || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Escolha o executável do jogo (.exe).");
        // Any previous recording is stopped and its result discarded.
        StopRecording();
        _recorder = new FlowRecorder(_monitorFactory(), exe, _processName);
        Set(Status with { RecordingExe = exe, RecordingDestinations = 0 });
        _recordTimer = new System.Threading.Timer(_ =>
        {
            var r = _recorder;
            if (r is not null) Set(Status with { RecordingExe = r.ExeName, RecordingDestinations = r.Destinations });
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    // para a gravação e devolve os destinos observados do app
    public List<ObservedEndpoint> StopRecording()
    {
        _recordTimer?.Dispose(); _recordTimer = null;
        // Exchange ensures only one caller gets and disposes the recorder. The timer is stopped
        // first so it does not push after the reset.
        var rec = Interlocked.Exchange(ref _recorder, null);
        if (rec is null) return new List<ObservedEndpoint>();
        var result = rec.Result();
        rec.Dispose();
        Set(Status with { RecordingExe = null, RecordingDestinations = 0 });
        return result;
    }

    // ── desconectar / encerrar a gravação ──
    private void OnRejected() => _ = DisconnectCoreAsync("O servidor encerrou sua conexão.", EngineError.Rejected, true);

    // desistir de um "Conectando…" que ficou pendurado (ex.: servidor demorando a ligar)
    public void Cancel() => _connectCts?.Cancel();

    public Task DisconnectAsync(string message = "Desconectado.") => DisconnectCoreAsync(message, null, false);

    private async Task DisconnectCoreAsync(string message, string? code, bool isError)
    {
        // Cancel comes before waiting on the gate. A connect holding the gate may be polling a
        // starting server for up to StartingDeadline, and cancelling lets it give up and release
        // the gate.
        Cancel();   // destrava a linha de conexão que estiver esperando
        await _gate.WaitAsync();
        try
        {
            _statsTimer?.Dispose(); _statsTimer = null;
            _reportTimer?.Dispose(); _reportTimer = null;
            // relatório final enquanto o túnel ainda está aberto (ReportAsync confere nulo)
            if (_tunnel is not null) await ReportAsync();
            var tunnel = _tunnel; _tunnel = null;
            _mainProfile = null; _extraApps = new(); _links.Clear(); _appRegions = new();
            // When there is no tunnel and the status is already Idle, the message is left as it
            // was.
            if (tunnel is null && Status.State == EngineState.Idle) return;   // nada para desmontar
            if (tunnel is not null) { tunnel.Rejected -= OnRejected; tunnel.Dispose(); }
            if (_api is not null) await EndServerSessionAsync(_api);
            Set(new EngineStatus(EngineState.Idle, message, isError, code));
        }
        finally { _gate.Release(); }
    }

    // encerra a sessão do /connect no servidor (libera a conexão do jogador)
    private async Task EndServerSessionAsync(BelneNiaApiClient api)
    {
        // _sessionId is cleared before the request, so a second call never ends the same session
        // twice.
        if (_sessionId is { } sid)
        {
            _sessionId = null;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await api.DisconnectAsync(sid, cts.Token);
            }
            catch { }   // best effort
        }
        if (ReferenceEquals(api, _api)) _api = null;
        // The client is disposed even when it was not the current _api, as with one from a failed
        // connect.
        api.Dispose();   // inclusive a de uma conexão que falhou
    }

    public void Dispose()
    {
        StopRecording();
        // The wait is capped at 5 s and errors are ignored, so Dispose cannot hang. The gate is
        // disposed last.
        try { DisconnectAsync("Encerrado.").Wait(TimeSpan.FromSeconds(5)); }
        catch { }
        _gate.Dispose();
    }
}
