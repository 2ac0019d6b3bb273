using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

// One promo slide. Image is the loaded picture for ImageUrl.
public sealed class DashSlide
{
    /// <summary>
    /// When omitted in an initializer, these text fields take the defaults shown here instead of
    /// null.
    /// </summary>
    public string Kind { get; init; } = "info";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string ButtonText { get; init; } = "Saiba mais";
    public string? ImageUrl { get; init; }
    /// <summary>
    /// The only settable member, so the picture can be attached after the slide is built; it stays
    /// null until then.
    /// </summary>
    public Bitmap? Image { get; set; }
    public GameItem? Game { get; init; }
    public string? Url { get; init; }

    // Which page the button opens, and when the slide stops showing.
    public string? Page { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
}
