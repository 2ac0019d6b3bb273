/*
 * Builds in code, not markup, the visual tree for one row of the connections traffic table in this
 * Avalonia view. A seven-column Grid holds the application, location, endpoint, protocol, upload,
 * download and latency cells. Each cell's values come from bindings on the row's data context.
 * Theme brushes, icon geometries and the mono font are fetched with FindResource while the tree is
 * built. The indexer form `[!Prop] = new Binding(...)` creates a live binding, while `[Prop] =
 * value` only assigns a value once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelneNia.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    /// <summary>
    /// One row of the traffic table. Each call returns a new tree that no other row shares. Every
    /// binding path resolves against the row's TrafficRow.
    /// </summary>
    private Control BuildTrafficRow()
    {
        // Star widths share the space left after the margins by ratio. They sum to 9.2, so the
        // application column gets 2/9.2, about 22%, and protocol and latency each get 0.8/9.2,
        // about 9%. Children pick their column through Grid.ColumnProperty. The application panel
        // sets none, so it stays in column 0.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1.4*,1.8*,0.8*,1.2*,1.2*,0.8*"),
            Margin = new Thickness(24, 12, 24, 12)
        };

        // Application: icon badge with initials fallback, name and detail
        var appPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The bound gradient fills the 26-by-26 badge behind the initials. ClipToBounds keeps a
        // cover image stretched with UniformToFill from drawing past the badge's box.
        var iconBadge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            [!Border.BackgroundProperty] = new Binding("Game.AccentGradient")
        };
        // The initials and the image share this one cell. Their visibility is bound to
        // !Game.HasCover and Game.HasCover, so exactly one of them shows at a time.
        var iconHolder = new Panel();
        // The initials use a fixed brush built here rather than a theme resource, so their color
        // does not change with the theme.
        iconHolder.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Game.Initials"),
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xF2FFFFFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!Game.HasCover")
        });
        // UniformToFill scales the cover to fill the square and crops whatever overflows, so
        // covers with other aspect ratios are not letterboxed.
        iconHolder.Children.Add(new Image
        {
            [!Image.SourceProperty] = new Binding("Game.Cover"),
            Stretch = Stretch.UniformToFill,
            [!Visual.IsVisibleProperty] = new Binding("Game.HasCover")
        });
        iconBadge.Child = iconHolder;
        appPanel.Children.Add(iconBadge);

        var appText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Only the name trims with an ellipsis. The note below it has no trimming set.
        appText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // FindResource runs once, at build time, and its result is assigned, not bound. A brush
        // swapped in later is not picked up by rows that already exist.
        appText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Note"),
            FontSize = 10,
            [TextBlock.ForegroundProperty] = this.FindResource("Faint")
        });
        appPanel.Children.Add(appText);
        row.Children.Add(appPanel);

        // Location with flag or accent dot
        var locationPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The accent dot and the flag border below are bound to !HasFlag and HasFlag, following
        // the same one-or-the-other rule as the icon badge.
        locationPanel.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            [Shape.FillProperty] = this.FindResource("Accent"),
            [!Visual.IsVisibleProperty] = new Binding("!HasFlag")
        });
        // The 16-by-12 frame with small rounded corners clips the flag image. UniformToFill crops
        // any flag whose shape differs from that frame.
        locationPanel.Children.Add(new Border
        {
            Width = 16,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("HasFlag"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Flag"),
                Stretch = Stretch.UniformToFill
            }
        });
        locationPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Relay"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        row.Children.Add(locationPanel);

        // Remote endpoint
        var endpointPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The server icon is drawn with a stroke and no fill, so its color comes only from the
        // Faint stroke resource.
        endpointPanel.Children.Add(new Path
        {
            [Path.DataProperty] = this.FindResource("IconServer"),
            [Shape.StrokeProperty] = this.FindResource("Faint"),
            StrokeThickness = 1.6,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform
        });
        endpointPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Server"),
            [TextBlock.FontFamilyProperty] = this.FindResource("MonoFont"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        row.Children.Add(endpointPanel);

        // Protocol
        row.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 3,
            [!TextBlock.TextProperty] = new Binding("Protocol"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Upload
        var uploadPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 4,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        uploadPanel.Children.Add(new Path
        {
            [Path.DataProperty] = this.FindResource("IconArrowUp"),
            [Shape.StrokeProperty] = this.FindResource("Faint"),
            StrokeThickness = 1.8,
            Width = 10,
            Height = 10,
            Stretch = Stretch.Uniform
        });
        // The two TextBlocks stack vertically: the SentRate line above the smaller, faint Sent
        // line.
        var uploadText = new StackPanel();
        uploadText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SentRate"),
            FontSize = 12
        });
        uploadText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Sent"),
            FontSize = 10,
            [TextBlock.ForegroundProperty] = this.FindResource("Faint")
        });
        uploadPanel.Children.Add(uploadText);
        row.Children.Add(uploadPanel);

        // Download
        var downloadPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 5,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The download cell mirrors the upload cell: the same sizes, the same stroke thickness and
        // the same two-line text layout.
        downloadPanel.Children.Add(new Path
        {
            [Path.DataProperty] = this.FindResource("IconArrowDown"),
            [Shape.StrokeProperty] = this.FindResource("Faint"),
            StrokeThickness = 1.8,
            Width = 10,
            Height = 10,
            Stretch = Stretch.Uniform
        });
        var downloadText = new StackPanel();
        downloadText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ReceivedRate"),
            FontSize = 12
        });
        downloadText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Received"),
            FontSize = 10,
            [TextBlock.ForegroundProperty] = this.FindResource("Faint")
        });
        downloadPanel.Children.Add(downloadText);
        row.Children.Add(downloadPanel);

        // Latency
        row.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 6,
            [!TextBlock.TextProperty] = new Binding("Ping"),
            [!TextBlock.ForegroundProperty] = new Binding("PingBrush"),
            [TextBlock.FontFamilyProperty] = this.FindResource("MonoFont"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The latency cell above is the only one whose Foreground is bound rather than assigned
        // once, so its color follows each row's PingBrush. Any cell whose binding path cannot be
        // resolved on the data context keeps the property's default value.
        return row;
    }
}
