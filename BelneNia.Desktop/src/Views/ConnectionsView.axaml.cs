/*
 * Manages the list of app cards behind the connection switch, backed by AppPrefs.ConnectionApps
 * and driven by an IConnectionsHost that owns the engine. The constructor loads the items from
 * prefs, seeding them on first use, then builds the cards and draws the plan and power state. The
 * host then pushes engine state through OnStatus, process scans through OnProcessesChecked and
 * region reloads through OnRegionsChanged. Toggling a card while connected goes through
 * SetAppsAsync and is rolled back on error; while disconnected it only changes local state that is
 * saved for the next connection. MaxApps caps how many items may be enabled at once, and _items
 * order sets both card order and saved order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>quem hospeda a tela de conexões (normalmente a MainWindow).</summary>
public interface IConnectionsHost
{
    /// <summary>
    /// The view reads MaxApps and CanConnect from this.
    /// </summary>
    AccountDto Account { get; }
    EngineStatus Status { get; }
    IReadOnlyList<GameItem> Games { get; }
    IReadOnlyList<RegionItem> Regions { get; }
    string? RegionName { get; }
    /// <summary>
    /// Returns an error message, or null on success; a message containing "Multi App" opens the
    /// upsell dialog instead of the footer.
    /// </summary>
    Task<string?> SetAppsAsync(IReadOnlyList<int> gameIds, IReadOnlyDictionary<int, int>? regions);
    Task ConnectAppsAsync(GameItem main, IReadOnlyList<int> extraApps, IReadOnlyDictionary<int, int>? appRegions, int? mainRegionId);
    Task DisconnectAsync();
    Task ShowUpsellAsync(string? reason = null);
    /// <summary>
    /// In the calls below, err is true for refusals and failures, and ok is true for confirmations.
    /// </summary>
    void Footer(string msg, bool err, bool ok);
}

public partial class ConnectionsView : UserControl
{
    /// <summary>
    /// Null only in the design-preview constructor; members that use _host! assume a real host.
    /// </summary>
    readonly IConnectionsHost? _host;
    readonly AppPrefs _prefs;
    readonly List<ConnAppItem> _items = new();
    // por app: bytes totais + instante + velocidade suavizada (B/s)
    readonly Dictionary<int, (long up, long down, DateTime at, double sup, double sdn)> _rates = new();
    /// <summary>
    /// While a game id is in this set, auto mode will not enable it again; the id is removed only
    /// once the process is seen not running.
    /// </summary>
    readonly HashSet<int> _autoDone = new(); // deteções do processo já tratadas nesta sessão
    /// <summary>
    /// _busy blocks a second toggle while SetAppsAsync is awaited; _upsellShown limits the
    /// free-plan rotation message to once per view instance.
    /// </summary>
    bool _busy, _upsellShown;

    /// <summary>
    /// With a null host, the constructor stops before LoadItems and Refresh.
    /// </summary>
    public ConnectionsView() : this(null, new AppPrefs()) { }

    public ConnectionsView(IConnectionsHost? host, AppPrefs prefs)
    {
        InitializeComponent();
        PopulateLayout(this);
        _host = host;
        _prefs = prefs;
        AddButton.Flyout!.Opened += AddFlyout_Opened;
        if (host is null) return; // prévia de design
        LoadItems();
        Refresh();
    }

    /// <summary>
    /// The floor of 1 keeps one app usable on a zero limit and keeps Take(MaxApps - 1) in ExtrasFor
    /// from going negative.
    /// </summary>
    int MaxApps => Math.Max(1, _host!.Account.MaxApps);
    bool Connected => _host!.Status.State == EngineState.Connected;
    bool Busy => _host!.Status.Busy;

    // ===== lista =====
    void LoadItems()
    {
        _items.Clear();
        // Only non-imported games are used, deduplicated by Dto.Id, keeping the first entry for
        // each id.
        var games = _host!.Games.Where(g => g.CustomServerId is null)
            .GroupBy(g => g.Dto.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // primeira vez com este recurso: o jogo mais recente do usuário + Discord e Chrome desligados
        if (_prefs.ConnectionApps.Count == 0)
        {
            var seed = new List<ConnAppPref>();
            // FirstOrDefault yields 0 when no recent game is in the list, which the check below
            // treats as no main game.
            var mainId = _prefs.RecentGames.FirstOrDefault(games.ContainsKey);
            if (mainId > 0)
                seed.Add(new ConnAppPref { GameId = mainId, Enabled = true, Auto = true });
            foreach (var slug in new[] { "discord", "chrome" })
            {
                var g = games.Values.FirstOrDefault(x => x.Dto.Slug == slug);
                if (g is not null)
                    seed.Add(new ConnAppPref { GameId = g.Dto.Id, Enabled = false, Auto = slug == "discord" });
            }
            _prefs.ConnectionApps = seed;
            _prefs.Save();
        }
        // Prefs for unknown games and repeated game ids are skipped, so the next SavePrefs drops
        // them.
        foreach (var p in _prefs.ConnectionApps)
            if (games.TryGetValue(p.GameId, out var g) && _items.All(i => i.GameId != p.GameId))
                _items.Add(new ConnAppItem(g, p.Enabled, p.Auto) { Region = RegionById(p.RegionId) });

        // For example, three enabled prefs on a one-app plan keep the first enabled and switch off
        // the other two.
        if (MaxApps == 1)
            // garante no máximo um ligado
            foreach (var extra in _items.Where(i => i.Enabled).Skip(1))
                extra.Enabled = false;
        RebuildCards();
    }

    /// <summary>reconstrói os cards na ordem da lista (importar e adicionar inserem no início).</summary>
    void RebuildCards()
    {
        var template = (Avalonia.Controls.Templates.IDataTemplate)Resources["AppCardTemplate"]!;
        while (AppsPanel.Children.Count > 1) AppsPanel.Children.RemoveAt(0);
        for (var i = 0; i < _items.Count; i++)
            AppsPanel.Children.Insert(i, new ContentControl { Content = _items[i], ContentTemplate = template });
    }

    void SavePrefs()
    {
        // Prefs are rewritten from _items in list order, so card order and each card's state
        // persist.
        _prefs.ConnectionApps = _items.Select(Pref).ToList();
        _prefs.Save();
    }

    /// <summary>roda-server (página Servidores): garante o app na lista e, se enabled, liga.</summary>
    public void EnsureApp(GameItem game, bool enabled)
    {
        if (game.CustomServerId is not null) return; // importados vivem na página
        var item = _items.FirstOrDefault(i => i.GameId == game.Dto.Id);
        if (item is not null)
        {
            // The OR only turns an existing item on, never off, and this path neither rebuilds nor
            // saves.
            item.Enabled |= enabled;
            return;
        }
        // Index 0 puts the new card first in the panel.
        _items.Insert(0, new ConnAppItem(game, enabled, auto: false));
        RebuildCards();
        SavePrefs();
    }

    /// <summary>
    /// A null id gives a null region, which the cards treat as lowest ping.
    /// </summary>
    RegionItem? RegionById(int? id) => id is { } rid
        ? _host!.Regions.FirstOrDefault(x => x.Dto.Id == rid)
        : null;

    /// <summary>appId → região escolhida no card (sem região = Menor ping).</summary>
    public IReadOnlyDictionary<int, int> AppRegions() => _items
        .Where(i => i.Enabled && i.Region is not null)
        .ToDictionary(i => i.GameId, i => i.Region!.Dto.Id);

    /// <summary>recarrega as regiões e preserva a escolha salva dos cards.</summary>
    public void OnRegionsChanged()
    {
        if (_host is null) return;
        foreach (var i in _items)
        {
            var wanted = _prefs.ConnectionApps.FirstOrDefault(p => p.GameId == i.GameId)?.RegionId;
            // The region is reloaded when it differs from the saved one, or when the held instance
            // is no longer in the host's current Regions list.
            if (i.Region?.Dto.Id != wanted || (i.Region is not null && !_host.Regions.Contains(i.Region)))
                i.Region = RegionById(wanted);
        }
    }

    /// <summary>appIds extras ligados nos cards além do jogo principal.</summary>
    public IReadOnlyList<int> ExtrasFor(int mainGameId) => MaxApps <= 1 ? Array.Empty<int>()
        : _items.Where(i => i.Enabled && i.GameId != mainGameId).Select(i => i.GameId).Take(MaxApps - 1).ToList();

    // ===== status =====
    public void OnStatus(EngineStatus s)
    {
        var on = s.State == EngineState.Connected;
        // ids[0] is the app that started the connection and is marked as main below.
        if (on && s.AppIds is { Count: > 0 } ids)
        {
            // quem subiu a conexão é o elo principal
            if (_items.All(i => i.GameId != ids[0]))
            {
                var main = _host!.Games.FirstOrDefault(g => g.Dto.Id == ids[0] && g.CustomServerId is null);
                if (main is not null)
                {
                    _items.Insert(0, new ConnAppItem(main, true, auto: false));
                    RebuildCards();
                }
            }
            foreach (var i in _items)
            {
                // While connected, the engine's app list overrides each card's switch.
                i.Enabled = ids.Contains(i.GameId);
                i.IsMain = i.GameId == ids[0];
            }
        }
        else if (!on && _items.Any(i => i.Connected))
        {
            foreach (var i in _items)
            {
                i.Enabled = _prefs.ConnectionApps.FirstOrDefault(p => p.GameId == i.GameId)?.Enabled ?? i.Enabled;
                i.IsMain = false;
            }
            // Clearing the rates makes the next connection start new baselines in Rate.
            _rates.Clear();
        }
        foreach (var i in _items) i.Connected = on;
        Refresh();
        UpdateTable(s);
    }

    /// <summary>detecção de processo: um app desligado no modo automático que abriu é ligado (e entra na conexão, se ativa).</summary>
    public async void OnProcessesChecked()
    {
        // Forgetting closed apps lets their next launch count as a new opening.
        foreach (var i in _items.Where(i => !i.Game.IsRunning))
            _autoDone.Remove(i.GameId); // fechou → um próximo abrir conta de novo
        // Listed up front, because the loop changes Enabled and MaxApps checks.
        var opened = _items.Where(i => i.Auto && i.Game.IsRunning && !i.Enabled && !_autoDone.Contains(i.GameId)).ToList();
        foreach (var i in opened)
        {
            _autoDone.Add(i.GameId);
            // At the limit, a free plan that is idle and not busy switches every card off so the
            // new one replaces the old; otherwise the app is skipped but stays in _autoDone.
            if (_items.Count(x => x.Enabled) >= MaxApps)
            {
                if (MaxApps == 1 && !Connected && !Busy)
                    foreach (var other in _items)
                        other.Enabled = false; // rodízio do plano grátis: ligar o novo desliga o anterior
                else
                    continue;
            }
            i.Enabled = true;
            // Each opened app is pushed and awaited in turn; if the host returns an error, that
            // app's switch is reverted.
            if (Connected && await _host!.SetAppsAsync(EnabledIds(), AppRegions()) is { } err)
            {
                i.Enabled = false;
                _host.Footer(err, true, false);
            }
            else if (Connected)
                _host!.Footer(i.Name + " abriu e entrou na conexão.", false, true);
        }
        // Saves whenever any app was considered, even if all were skipped.
        if (opened.Count > 0)
            SavePrefs();
    }

    // ===== tabelas e velocidade =====

    List<int> EnabledIds() => _items.Where(i => i.Enabled).OrderByDescending(i => i.IsMain).Select(i => i.GameId).ToList();

    public void Refresh()
    {
        if (_host is null) return;
        var max = MaxApps;
        var enabled = _items.Count(i => i.Enabled);

        // faixa do plano
        PlanPillText.Text = max > 1 ? $"MULTI APP · {enabled} DE {max}" : "1 APP POR VEZ";
        PlanPill.Background = Palette.Brush(max > 1 ? "AccentSoft" : "InfoSoft");
        PlanPillText.Foreground = Palette.Brush(max > 1 ? "Accent" : "Info");
        UpsellBox.IsVisible = max <= 1;

        // card de ligação
        var st = _host.Status;
        // The switch reads as on for every non-idle state, so Starting and Connecting show it on
        // and a click can cancel.
        PowerSwitch.SetCurrentValue(ToggleButton.IsCheckedProperty, st.State != EngineState.Idle);
        // Clickable when not mid-toggle and either already active or able to connect with at least
        // one enabled app.
        PowerSwitch.IsEnabled = !_busy && (st.State != EngineState.Idle || (_host.Account.CanConnect && enabled > 0));
        (PowerLabel.Text, PowerSub.Text) = st.State switch
        {
            EngineState.Connected => ("BelneNia ligado", $"{enabled} app{(enabled == 1 ? "" : "s")} via {_host.RegionName ?? st.RelayName ?? "BelneNia"}"),
            EngineState.Starting => ("Ligando servidor…", "Pode levar 1–2 minutos"),
            EngineState.Connecting => ("Conectando…", "Clique para cancelar"),
            _ => ("BelneNia desligado", enabled > 0 ? $"Liga {enabled} app{(enabled == 1 ? "" : "s")} marcado{(enabled == 1 ? "" : "s")}" : "Ligue um app abaixo"),
        };
        PowerLabel.Foreground = Palette.Brush(st.State == EngineState.Connected ? "Accent" : "Text");
    }

    (double up, double down) Rate(AppTraffic a, DateTime now)
    {
        // First sample for this app, or a counter went backwards (counter restarted): store a new
        // baseline and report zero speed.
        if (!_rates.TryGetValue(a.GameId, out var prev) || a.BytesUp < prev.up || a.BytesDown < prev.down)
        {
            _rates[a.GameId] = (a.BytesUp, a.BytesDown, now, 0, 0);
            return (0, 0);
        }
        var dt = (now - prev.at).TotalSeconds;
        // Within half a second of the stored sample, the previous speeds are returned without
        // touching the sample, so the next reading measures a longer span.
        if (dt < 0.5) return (prev.sup, prev.sdn);
        // For example, bytes up going from 10,000 to 30,000 over 2 s gives 10,000 B/s.
        var up = (a.BytesUp - prev.up) / dt;
        var down = (a.BytesDown - prev.down) / dt;
        // Exponential smoothing: a previous 1,000 B/s and a new 2,000 B/s give 0.4×1000 + 0.6×2000
        // = 1,600 B/s.
        up = prev.sup * 0.4 + up * 0.6;
        down = prev.sdn * 0.4 + down * 0.6;
        _rates[a.GameId] = (a.BytesUp, a.BytesDown, now, up, down);
        return (up, down);
    }

    /// <summary>tabela de tráfego: uma linha por app enquanto ligado, com a origem real no card.</summary>
    void UpdateTable(EngineStatus s)
    {
        var rows = new List<TrafficRow>();
        var now = DateTime.UtcNow;
        if (_host is not null && s.State == EngineState.Connected && s.Stats?.Apps is { } apps)
            foreach (var a in apps)
            {
                var item = _items.FirstOrDefault(i => i.GameId == a.GameId);
                // Falls back to the host's games, which can include imported ones; traffic for an
                // unknown game is skipped.
                if ((item?.Game ?? _host.Games.FirstOrDefault(g => g.Dto.Id == a.GameId)) is not { } game) continue;
                var region = RegionById(a.RegionId);
                item?.SetLive(a.Relay ?? s.RelayName, region);
                var (up, down) = Rate(a, now);
                // The app's own round-trip time wins over the connection-wide one.
                var ping = a.RelayRttMs ?? s.Stats.RelayRttMs;
                rows.Add(new TrafficRow(game, game.Name, $"{a.Routes} rota{(a.Routes == 1 ? "" : "s")}",
                    region?.Name ?? a.Relay ?? s.RelayName ?? "—", a.LastServer ?? "—", a.LastProtocol ?? "—",
                    Format.Bytes(a.BytesUp), Format.Bytes((long)up) + "/s", Format.Bytes(a.BytesDown), Format.Bytes((long)down) + "/s",
                    ping is { } ms ? $"{ms:0} ms" : "—",
                    Palette.Brush(ping switch { null => "Faint", < 40 => "Accent", < 90 => "Warn", _ => "Danger" }),
                    region?.Flag));
            }
        // A new list is built on every status, so the table empties as soon as the state is not
        // Connected.
        TrafficList.ItemsSource = rows;
        TableEmpty.IsVisible = rows.Count == 0;
    }

    // ===== ações da UI =====

    static ConnAppItem? ItemOf(object? sender) => (sender as Control)?.DataContext as ConnAppItem;

    /// <summary>
    /// The card's switch raises this after its IsChecked has already changed, so every refusal path
    /// must call Back.
    /// </summary>
    async void Toggle_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch sw || ItemOf(sender) is not { } item) return;
        var on = sw.IsChecked == true;
        // An early return puts the switch back where the app's state is.
        void Back() { sw.SetCurrentValue(ToggleButton.IsCheckedProperty, item.Enabled); Refresh(); }
        // Both this view's own toggle in flight and the engine's busy flag block changes.
        if (_busy || Busy)
        {
            Back();
            return;
        }

        if (Connected)
        {
            // The main app cannot leave a live connection; only stopping the engine changes it.
            if (item.IsMain && !on)
            {
                Back();
                _host!.Footer(item.Name + " é o app principal desta conexão. Desligue o BelneNia para trocar.", true, false);
                return;
            }
            // The new app list is built main first, without this card, and the card is appended
            // only when being switched on.
            var ids = _items.Where(i => i != item && i.Enabled).OrderByDescending(i => i.IsMain).Select(i => i.GameId).ToList();
            if (on)
                ids.Add(item.GameId);
            // For example, with MaxApps 2 and two other apps enabled, switching a third on makes 3
            // > 2 and is refused.
            if (ids.Count > MaxApps)
            {
                Back();
                if (MaxApps <= 1)
                    await _host!.ShowUpsellAsync("Para ligar " + item.Name + " junto com o jogo, você precisa do plano Multi App.");
                else
                    _host!.Footer($"Seu plano conecta até {MaxApps} apps ao mesmo tempo. Desligue um para ligar outro.", true, false);
                return;
            }
            _busy = true;
            // The card changes before the await, and the error branch below restores it.
            item.Enabled = on;
            try
            {
                var error = await _host!.SetAppsAsync(ids, AppRegions());
                if (error is not null)
                {
                    item.Enabled = !on;
                    Refresh();
                    if (error.Contains("Multi App"))
                        await _host.ShowUpsellAsync(error);
                    else
                        _host.Footer(error, true, false);
                }
                else
                {
                    _host!.Footer(on ? item.Name + " entrou na conexão." : item.Name + " saiu da conexão.", false, true);
                }
            }
            finally
            {
                // Runs even if SetAppsAsync throws, so the view never stays locked.
                _busy = false;
            }
        }
        else
        {
            // desligado: staging local; o engine pega na próxima conexão
            if (on && _items.Count(i => i.Enabled) >= MaxApps)
            {
                if (MaxApps <= 1)
                {
                    // Everything else is switched off; the card itself is enabled after this
                    // block.
                    foreach (var other in _items) other.Enabled = false; // rodízio do plano grátis
                    if (!_upsellShown)
                    {
                        _upsellShown = true;
                        _host!.Footer("Seu plano conecta um app por vez: agora vai " + item.Name + ". Com o Multi App, todos juntos.", false, false);
                    }
                }
                else
                {
                    Back();
                    _host!.Footer($"Seu plano conecta até {MaxApps} apps ao mesmo tempo. Desligue um para ligar outro.", true, false);
                    return;
                }
            }
            item.Enabled = on;
        }
        // Without this, OnProcessesChecked could switch the app back on while it is still running.
        if (!on) _autoDone.Add(item.GameId); // desligou na mão → fica desligado até fechar e abrir de novo
        SavePrefs();
        Refresh();
    }

    void Mode_Click(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // The new mode is saved at once and only affects later process scans.
        item.Auto = !item.Auto;
        SavePrefs();
        _host!.Footer(item.Auto ? item.Name + ": entra sozinho na conexão quando abrir." : item.Name + ": só quando você ligar.", false, false);
    }

    void Server_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || ItemOf(sender) is not { } item) return;
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The null region entry means lowest ping.
        flyout.Items.Add(ServerMenuItem(item, null, "Menor ping", "o mesmo servidor da conexão"));
        flyout.Items.Add(new Separator());
        // Regions with unknown ping sort last.
        foreach (var r in _host!.Regions.OrderBy(r => r.PingMs ?? double.MaxValue))
            flyout.Items.Add(ServerMenuItem(item, r, r.Name, r.Dto.Code + " · " + r.PingText));
        if (_host.Regions.Count == 0)
            flyout.Items.Add(new MenuItem { Header = "Nenhum servidor disponível agora", IsEnabled = false });
        flyout.ShowAt(b);
    }
}
