/*
 * Wraps a catalog GameDto as a bindable card. Observable supplies change notification. GameItem
 * builds the brushes and initials once in its constructor and derives the category and featured
 * state from the DTO, then raises notifications when the presence flags, cover or hero change
 * later. IsRunning and IsConnected feed several computed display properties, so their setters
 * raise each dependent name explicitly. ToProfile copies the DTO's identity, processes and IP
 * ranges into a GameProfile.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.Text;

namespace BelneNia.Desktop.Infrastructure;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equals compares the old and new values, so assigning an equal value raises nothing, and the
    /// name defaults to the calling property's name.
    /// </summary>
    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Used for computed properties that have no backing field of their own.
    /// </summary>
    protected void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>A card of the catalog, optionally tagged with a preset local server.</summary>
public sealed class GameItem : Observable
{
    public GameItem(GameDto dto)
    {
        Dto = dto;
        Accent = HexBrush.From(dto.AccentColor);
        AccentSoft = HexBrush.From(dto.AccentColor, 51);
        // The cast requires HexBrush.From to return an ISolidColorBrush, and any other brush type
        // throws here.
        var c = ((ISolidColorBrush)Accent).Color;
        AccentColor = c;
        // Each channel is scaled to 22%, so (200, 100, 50) becomes (44, 22, 11).
        var dark = Color.FromRgb((byte)(c.R * 0.22), (byte)(c.G * 0.22), (byte)(c.B * 0.22));
        // The gradient runs from the top-left corner to 70% across the bottom edge, fading from
        // the accent to its dark shade.
        AccentGradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.7, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(c, 0), new GradientStop(dark, 1) },
        }.ToImmutable();
        Initials = GameText.Initials(dto.Name);
    }

    public GameDto Dto { get; }
    public string Name => Dto.Name;
    public string Initials { get; }
    public IBrush Accent { get; }
    public IBrush AccentSoft { get; }
    public Color AccentColor { get; }
    public IBrush AccentGradient { get; }

    public string? CustomServerId { get; init; }

    /// <summary>
    /// Custom-server cards are always grouped as "Personalizado", and a blank catalog category
    /// falls back to "Outros".
    /// </summary>
    public string Category => CustomServerId is not null ? "Personalizado"
        : !string.IsNullOrWhiteSpace(Dto.Category) ? Dto.Category : "Outros";

    /// <summary>
    /// Only non-custom cards whose Sort is between 1 and 49 are featured.
    /// </summary>
    public bool Featured => CustomServerId is null && Dto.Sort is > 0 and < 50;

    /// <summary>The card's downloaded cover.</summary>
    public Avalonia.Media.Imaging.Bitmap? Cover
    {
        get => _cover;
        // HasCover is raised on every assignment, even when Set found no change.
        set { Set(ref _cover, value); Raise(nameof(HasCover)); }
    }
    private bool _isRunning;
    private bool _isConnected;
    private Avalonia.Media.Imaging.Bitmap? _cover;

    public bool HasCover => _cover is not null;

    /// <summary>The card's hero banner, full-bleed behind the detail view.
    /// Null while pending or if the download fails — the gradient backdrop
    /// is the permanent fallback.</summary>
    public Avalonia.Media.Imaging.Bitmap? Hero
    {
        get => _hero;
        set => Set(ref _hero, value);
    }
    private Avalonia.Media.Imaging.Bitmap? _hero;

    /// <summary>Category shown below the name; personalized servers say so.</summary>
    public string Subtitle => CustomServerId is not null ? "Personalizado"
        : IsConnected ? "Conectado" : IsRunning ? "Jogo aberto" : Category;

    /// <summary>Presence badge: connected, else open.</summary>
    public string Badge => IsConnected ? "CONECTADO" : "ABERTO";

    public IBrush? BadgeBrush => IsConnected ? Palette.Brush("Accent") : Palette.Brush("InfoSoft");
    public IBrush? BadgeForeground => IsConnected ? Palette.Brush("OnAccent") : Palette.Brush("Info");
    public IBrush? BadgeBorderBrush => IsConnected ? Palette.Brush("Accent") : Palette.Brush("Info");

    /// <summary>Substring search over the game's name, category and aliases.</summary>
    public bool Matches(string query)
    {
        // A blank query matches every card.
        if (string.IsNullOrWhiteSpace(query)) return true;
        // The query is trimmed before matching, so " abc " still finds "abc".
        var q = query.Trim();
        if (Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        if (Dto.Category?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) return true;
        // When the DTO has no aliases, the alias check fails.
        return Dto.SearchAliases is { } aliases
            && aliases.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Matching game process running (open, not necessarily in a
    /// match), or the game is connected.</summary>
    public bool IsRunning { get => _isRunning || _isConnected; set
        {
            // The comparison uses the field, not the getter, because the getter also reports true
            // while the game is connected.
            if (_isRunning == value) return;
            _isRunning = value;
            Raise(nameof(IsRunning));
            Raise(nameof(Subtitle));
            Raise(nameof(BadgeBrush));
            Raise(nameof(BadgeForeground));
            Raise(nameof(BadgeBorderBrush));
        }
    }

    /// <summary>Per-game service started — traffic is actually being governed.</summary>
    public bool IsConnected { get => _isConnected; set
        {
            if (_isConnected == value) return;
            _isConnected = value;
            Raise(nameof(IsConnected));
            // IsRunning is raised here too because its getter includes the connected state.
            Raise(nameof(IsRunning));
            Raise(nameof(Badge));
            Raise(nameof(Subtitle));
            Raise(nameof(BadgeBrush));
            Raise(nameof(BadgeForeground));
            Raise(nameof(BadgeBorderBrush));
        }
    }

    /// <summary>
    /// The spreads build new collections, so the profile's lists are separate from the DTO's.
    /// </summary>
    public GameProfile ToProfile() => new()
    {
        Id = Dto.Slug,
        Name = Dto.Name,
        Processes = [.. Dto.Processes],
        IpRanges = [.. Dto.IpRanges],
    };
}
