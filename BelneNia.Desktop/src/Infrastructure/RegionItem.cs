using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BelneNia.Core.Api;
using BelneNia.Core.Config;

namespace BelneNia.Desktop.Infrastructure;

/// Uma região no mapa/lista. Fica vivo: o Update atualiza sem recriar, para o mapa
/// poder animar o destaque e o ping sem pular.
public sealed class RegionItem : Observable
{
    /// <summary>
    /// Status starts from the catalog; later Update calls may keep a locally set value instead.
    /// </summary>
    public RegionItem(RegionDto dto)
    {
        Dto = dto;
        _status = dto.Status;
    }

    public RegionDto Dto { get; private set; }
    public string Name => Dto.Name;
    public Bitmap? Flag => Flags.ForRegion(Dto.Code);
    public bool HasFlag => Flag != null;

    /// <summary>Atualiza com o catálogo mais novo. Devolve true se algo visível mudou.
    /// Com <paramref name="keepLocalStatus"/> (enquanto medimos o ping) o status é
    /// mantido.</summary>
    public bool Update(RegionDto dto, bool keepLocalStatus)
    {
        // The previous DTO is kept so each check below compares old against new values.
        var old = Dto;
        Dto = dto;

        if (!keepLocalStatus)
            Status = dto.Status;

        // A região acabou de ficar offline: soltamos o ping velho e a marcamos como
        // já sondada, para o cartão não seguir mostrando um valor antigo.
        if (!keepLocalStatus && dto.Status == "offline" && old.Status != "offline")
        {
            PingMs = null;
            Estimated = false;
            Probed = true;
        }

        // Name and Subtitle are raised on every update because the DTO was swapped. Flag is raised
        // only when the code changed, since the flag is looked up by code.
        Raise(nameof(Name));
        Raise(nameof(Subtitle));
        if (old.Code != dto.Code)
        {
            Raise(nameof(Flag));
            Raise(nameof(HasFlag));
        }
        // True asks the caller to ping again, because the probe endpoint moved or the region just
        // came online. While no ping is known, any status change also counts.
        bool changed = old.ProbeHost != dto.ProbeHost || old.ProbePort != dto.ProbePort
            || (old.Status != "online" && dto.Status == "online");
        return changed || (PingMs is null && old.Status != dto.Status);
    }

    public string Status
    {
        get => _status;
        // Subtitle, the on-demand badge and PingText (through the badge) read Status, so they are
        // raised with it.
        set { Set(ref _status, value); Raise(nameof(Subtitle)); Raise(nameof(OnDemandBadge)); Raise(nameof(PingText)); }
    }

    /// <summary>Cidade + status, e o ping até o jogo quando há: é a info que importa.</summary>
    public string Subtitle
    {
        get
        {
            var head = Status switch
            {
                "starting" => $"{Dto.Code} · ligando…",
                "sleeping" => $"{Dto.Code} · liga ao conectar",
                _ => Dto.Code,
            };
            // Example: code "XX", status "starting" and GameMs 42.4 give "XX · ligando… · jogo ~42
            // ms".
            return GameMs is { } ms ? $"{head} · jogo ~{ms:0} ms" : head;
        }
    }

    /// <summary>Ping até o servidor do jogo, passando por esta região.</summary>
    public double? GameMs
    {
        get => _gameMs;
        set { Set(ref _gameMs, value); Raise(nameof(Subtitle)); }
    }

    /// <summary>Ping até o jogo escolhido (gameServerId = match_servers.id).</summary>
    public double? RelayToGame(int gameServerId) =>
        Dto.GameRtts?.FirstOrDefault(x => x.GameServerId == gameServerId)?.RttMs;

    public bool OnDemandBadge => Status is "sleeping" or "starting";

    private double? _pingMs;
    private bool _estimated, _measuring, _probed;
    private string _status;
    private double? _gameMs;

    /// <summary>Ping medido pelo cliente.</summary>
    public double? PingMs
    {
        get => _pingMs;
        set
        {
            // PingText, the colour and all three bars derive from PingMs, so each one is raised
            // here.
            Set(ref _pingMs, value);
            Raise(nameof(PingText));
            Raise(nameof(QualityBrush));
            Raise(nameof(Bars));
            Raise(nameof(Bar1));
            Raise(nameof(Bar2));
            Raise(nameof(Bar3));
        }
    }

    public bool Estimated { get => _estimated; set { Set(ref _estimated, value); Raise(nameof(PingText)); } }
    public bool Measuring { get => _measuring; set { Set(ref _measuring, value); Raise(nameof(PingText)); } }

    /// <summary>Já tentamos pingar esta região nesta sessão. Distingue "ainda não medimos"
    /// de "medimos e ela NÃO responde".</summary>
    public bool Probed { get => _probed; set { Set(ref _probed, value); Raise(nameof(PingText)); } }

    public string PingText
    {
        get
        {
            // Order matters: measuring hides any old value, and a known ping wins over the probe
            // state.
            if (Measuring)
                return "···";
            if (PingMs is { } ms)
                return (Estimated ? "~" : "") + ms.ToString("0") + " ms";
            // Região sob demanda (sleeping/starting) que não respondeu não está fora
            // do ar: ela liga ao conectar.
            if (Probed)
                return OnDemandBadge ? "—" : "offline";
            return "—";
        }
    }

    /// <summary>
    /// Under 40 ms gives 3 bars, under 90 ms gives 2, anything higher gives 1, and no ping gives 0.
    /// For example, 25 → 3, 60 → 2, 120 → 1.
    /// </summary>
    public int Bars => PingMs switch { double ms => ms < 40 ? 3 : ms < 90 ? 2 : 1, null => 0 };

    /// <summary>Opacidade de cada barra: acesa ou apagada conforme a qualidade do ping.</summary>
    public double Bar1 => Bars >= 1 ? 1.0 : 0.18;
    public double Bar2 => Bars >= 2 ? 1.0 : 0.18;
    public double Bar3 => Bars >= 3 ? 1.0 : 0.18;

    /// <summary>
    /// Uses the same 40/90 ms cut points as Bars, so colour and bar count always agree.
    /// </summary>
    public IBrush QualityBrush => PingMs switch
    {
        double ms when ms < 40 => HexBrush.From("#3DDC97"),
        double ms when ms < 90 => HexBrush.From("#F5A623"),
        double _ => HexBrush.From("#FF5C6C"),
        null => HexBrush.From("#5A6173"),
    };

    /// <summary>
    /// Relay address and ticket come from the connect response. A missing name, port or session key
    /// falls back to the region name, 7777 or an empty string.
    /// </summary>
    public RelayServer ToServer(ConnectResponse conn) => new()
    {
        Id = Dto.Id.ToString(),
        Name = conn.RelayName ?? Dto.Name,
        Region = Dto.Code,
        Host = conn.RelayHost,
        Port = conn.RelayPort ?? 7777,
        Token = conn.Ticket,
        SessionKey = conn.SessionKey ?? "",
    };
}

public static class HexBrush
{
    /// <summary>
    /// Any hex that Color.Parse rejects yields the fixed fallback brush instead of throwing. A
    /// given alpha replaces the parsed one.
    /// </summary>
    public static IBrush From(string hex, byte? alpha = null)
    {
        try
        {
            var c = Color.Parse(hex);
            if (alpha is { } a)
                c = Color.FromArgb(a, c.R, c.G, c.B);
            return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c);
        }
        catch { return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#3DDC97")); }
    }
}
