/*
 * Holds the state of the dashboard view, a partial class that also acts as host for the
 * connections and rooms views. The fields cover the API client, saved preferences, catalog games
 * and regions, four dispatcher timers, the engine client and its last status, and lazily filled
 * child views. The designer constructor passes null services and an empty catalog through to the
 * main constructor. The closing properties read the current selections from this state and from
 * the relay and server lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// Dashboard: catalog, state machine, real ping/jitter/loss, history, and wiring for programs.
public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    private readonly BelneNiaApiClient _api;
    private readonly AppPrefs _prefs;
    internal readonly ObservableCollection<GameItem> _games = new(); // catalog joined with the backend
    internal readonly ObservableCollection<RegionItem> _regions = new();
    // sessão (mm:ss), processos dos jogos, catálogo e ping em segundo plano
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) },
        _processTimer = new() { Interval = TimeSpan.FromSeconds(3) },
        _catalogTimer = new() { Interval = TimeSpan.FromMinutes(3) },
        _pingTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private bool _refreshingCatalog;
    private readonly CoverCache _covers;
    private readonly ConfigSync _sync;

    private AccountDto _account;
    private IEngineClient? _engine;
    private EngineStatus _status = EngineStatus.Idle;
    private bool _probing, _userPickedRelay, _loadingPrefs;
    private readonly Dictionary<int, double?> _directGame = new();
    private bool _measuringGame;

    private OverlayWindow? _overlay;
    private double? _fps;
    private ToolsView? _tools;
    private string _page = "dash";
    private readonly DashboardView _dash = new();
    private ConnectionsView? _connections;
    private RoomsView? _roomsView;
    private AppInboxResponse? _inbox;
    private bool _slidesFromBanners;
    private GameDto? _customGameTemplate;

    public event Action? LoggedOut;
    public event Action? SessionExpired;
    public event Action? UpdateRequired;

    /// Category nav. The starred values select the featured and the open games.
    private string _category = "";
    /// <summary>
    /// Backing value for SelectedGame; null until a game is chosen.
    /// </summary>
    private GameItem? _current;
    /// <summary>
    /// Starts as an empty collection rather than null, so readers can enumerate it before any
    /// measurement exists.
    /// </summary>
    private IReadOnlyList<double?> _history = [];
    private const string CatFeatured = "*populares";
    private const string CatOpen = "*abertos";

    /// Designer only: a constructor with default values so Avalonia can instantiate.
    public HomeView() : this(null!,
        new CatalogResponse(new AccountDto(Guid.Empty, "", "", null, null, false, null, true, 1),
            Array.Empty<GameDto>(), Array.Empty<RegionDto>()),
        null!, new AppPrefs()) { }

    /// <summary>
    /// True for every engine state except Idle.
    /// </summary>
    private bool GameLocked => _status.State != EngineState.Idle;
    /// <summary>
    /// Unlike the relay and server selections below, this comes from _current rather than a list
    /// control's selection.
    /// </summary>
    private GameItem? SelectedGame => _current;
    /// <summary>
    /// The 'as' cast gives null, not an exception, when nothing is selected or the item is not a
    /// RegionItem.
    /// </summary>
    private RegionItem? SelectedRelay => RelaysList.SelectedItem as RegionItem;
    /// <summary>
    /// The 'as' cast gives null when there is no selection or the item is not a GameServerDto.
    /// </summary>
    private GameServerDto? SelectedServer => ServersList.SelectedItem as GameServerDto;
}
