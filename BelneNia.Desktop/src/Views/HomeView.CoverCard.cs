/*
 * Builds the control tree for a single cover card in code and returns it unattached. Every shown
 * value comes from bindings resolved against the card's DataContext, which is expected to expose
 * Name, Cover, HasCover, Initials, Subtitle, AccentGradient and the badge properties. The cover is
 * a rounded, clipped border around a Panel with three layers: a text placeholder, the artwork and
 * a status pill. A trimmed title and a muted subtitle sit below the cover.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    /// <summary>
    /// Builds one cover card. It shows the artwork, or an initials and title
    /// fallback when there is none. It also shows an optional status pill,
    /// the title with a tooltip and a muted subtitle.
    /// </summary>
    private Control BuildCoverCard()
    {
        var card = new StackPanel { Width = 150 };

        var cover = new Border
        {
            Width = 150,
            Height = 225,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        cover.Classes.Add("cover");
        // The placeholder text sits on this bound gradient when there is no artwork. ClipToBounds
        // trims every layer to the rounded corners.
        cover.Bind(Border.BackgroundProperty, new Binding("AccentGradient"));

        // A Panel overlays its children, and later children draw on top, so the order placeholder,
        // artwork, badge decides the stacking.
        var layers = new Panel();
        cover.Child = layers;

        // Fallback shown while there is no artwork.
        var placeholder = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        // The "!" negates HasCover, so the placeholder and the artwork below switch visibility in
        // opposite directions.
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasCover"));

        var initials = new TextBlock
        {
            FontSize = 36,
            Foreground = new ImmutableSolidColorBrush(0xF2FFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        initials.Classes.Add("display");
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        placeholder.Children.Add(initials);

        var placeholderTitle = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xCCFFFFFF),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxHeight = 34,
            Margin = new Thickness(0, 6, 0, 0),
        };
        placeholderTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
        placeholder.Children.Add(placeholderTitle);

        layers.Children.Add(placeholder);

        // UniformToFill scales the image to cover the whole 150 by 225 area and crops any
        // overflow, which the clipped border hides.
        var artwork = new Image { Stretch = Stretch.UniformToFill };
        artwork.Bind(Image.SourceProperty, new Binding("Cover"));
        artwork.Bind(Visual.IsVisibleProperty, new Binding("HasCover"));
        layers.Children.Add(artwork);

        var badge = new Border
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Top,
        };
        badge.Classes.Add("pill");
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrush"));
        badge.Bind(Border.BorderBrushProperty, new Binding("BadgeBorderBrush"));
        // The pill shows only while IsRunning is true. Its text and colours come from separate
        // bound properties.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badge.Child = badgeText;

        layers.Children.Add(badge);
        card.Children.Add(cover);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Margin = new Thickness(2, 10, 2, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The title is cut with an ellipsis at card width, so the tooltip carries the full name.
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        card.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(2, 2, 2, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // The brush is looked up once and assigned as a value. If the resource is missing or is
        // not a brush, the subtitle keeps its default foreground. Later changes to the resource
        // are not picked up.
        if (this.TryFindResource("Muted", out var muted) && muted is IBrush mutedBrush)
            subtitle.Foreground = mutedBrush;
        card.Children.Add(subtitle);

        return card;
    }
}
