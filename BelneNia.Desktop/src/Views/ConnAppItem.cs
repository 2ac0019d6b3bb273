using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>Item da seção "Apps e jogos" da aba Conexão.</summary>
public sealed class ConnAppItem : Observable
{
    private bool _enabled, _auto, _isMain, _connected;
    private RegionItem? _region, _liveRegion;
    private string? _liveRelay;
    private readonly System.ComponentModel.PropertyChangedEventHandler _onGame;

    public ConnAppItem(GameItem game, bool enabled, bool auto)
    {
        Game = game;
        _enabled = enabled;
        _auto = auto;
        _onGame = (_, e) =>
        {
            if (e.PropertyName is nameof(GameItem.IsRunning)) { Raise(nameof(StatusText)); Raise(nameof(StatusBrush)); }
        };
        game.PropertyChanged += _onGame;
    }

    /// <summary>Solta o jogo quando o card sai da lista, para o card não ficar preso a ele.</summary>
    public void Detach() => Game.PropertyChanged -= _onGame;

    public GameItem Game { get; }
    public int GameId => Game.Dto.Id;
    public string Name => Game.Name;
    public bool IsWebApp => ConnectionController.IsWebApp(Game.Dto);

    /// Se o app é gerenciado pela conexão.
    public bool Enabled
    {
        get => _enabled;
        set { Set(ref _enabled, value); Raise(nameof(StatusText)); Raise(nameof(StatusBrush)); }
    }

    /// Modo do app: "Automático" ou "Manual".
    public bool Auto { get => _auto; set { Set(ref _auto, value); Raise(nameof(ModeText)); } }
    public string ModeText => Auto ? "Automático" : "Manual";

    /// Indicador "principal".
    public bool IsMain { get => _isMain; set { Set(ref _isMain, value); Raise(nameof(StatusText)); } }

    /// Dono do túnel de saída da conexão multi-app.
    public bool Connected
    {
        get => _connected;
        set
        {
            Set(ref _connected, value);
            Raise(nameof(StatusText));
            Raise(nameof(StatusBrush));
            // Clearing the live origin makes ServerText and ServerFlag fall back to the configured
            // region.
            if (!value) SetLive(null, null);   // parou de ser dono: volta pro "Menor ping"
        }
    }

    /// Região escolhida manualmente pra este app (null = "Menor ping" / auto).
    public RegionItem? Region { get => _region; set { _region = value; RaiseServer(); } }

    /// Origem efetiva real do túnel — `null` = reflete a região escolhida. `region` pode ser null
    /// mesmo com `relay` preenchido (IP sem região casada).
    public void SetLive(string? relay, RegionItem? region)
    {
        // Regions are compared by reference, so an equal but distinct RegionItem still raises.
        if (_liveRelay == relay && ReferenceEquals(_liveRegion, region)) return;
        _liveRelay = relay;
        _liveRegion = region;
        RaiseServer();
    }

    /// Origem real em uso quando dono + conectado e há relay vivo; caso contrário cai na
    /// região configurada (ou "Menor ping").
    public string ServerText
    {
        get
        {
            // The live origin shows only while owner, enabled and with a relay. A relay without a
            // region shows the raw relay string.
            if (Connected && Enabled && _liveRelay is not null)
                return _liveRegion?.Name ?? _liveRelay;
            return _region?.Name ?? "Menor ping";
        }
    }

    /// Bandeira da região de `ServerText` (efetiva quando dono+conectado+com relay vivo; caso
    /// contrário a configurada). `HasServerFlag` controla a visibilidade no XAML.
    public Avalonia.Media.Imaging.Bitmap? ServerFlag
    {
        get
        {
            // Uses the same condition as ServerText, so the flag matches the shown name. A live
            // relay with no matched region gives no flag, even if a region is configured.
            var region = Connected && Enabled && _liveRelay is not null ? _liveRegion : _region;
            return region?.Flag;
        }
    }

    /// true quando há bitmap pra mostrar.
    public bool HasServerFlag => ServerFlag is not null;

    /// <summary>
    /// HasServerFlag derives from ServerFlag, so both must be raised together.
    /// </summary>
    private void RaiseServer() { Raise(nameof(ServerText)); Raise(nameof(ServerFlag)); Raise(nameof(HasServerFlag)); }

    public string StatusText
    {
        get
        {
            // Main takes priority over running. Otherwise the status is empty.
            if (Connected && Enabled && IsMain) return "· principal";
            if (Game.IsRunning) return "· aberto";
            return "";
        }
    }
    public Avalonia.Media.IBrush StatusBrush => Palette.Brush(Connected && Enabled ? "Accent" : Game.IsRunning ? "Info" : "Line3");
}
