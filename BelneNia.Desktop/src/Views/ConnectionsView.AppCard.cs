/*
 * Builds, entirely in code, the visual tree for one row of the connections list and returns its
 * root Border. None of the bindings names a source, so each resolves against the DataContext the
 * card inherits: Name, StatusText, StatusBrush, ModeText, ServerText, ServerFlag, HasServerFlag,
 * Enabled and the Game.* paths. The row therefore keeps no state of its own and refreshes only
 * through that item's change notifications. User actions leave the row through the Mode_Click,
 * Server_Click, Remove_Click and Toggle_Click handlers. Brushes and geometries come from Resource,
 * which looks them up once while the card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelneNia.Core;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace BelneNia.Desktop.Views;

/// <summary>Linhas da aba Conexões: toggle + estado + remover; servidor de saída de cada app.</summary>
public partial class ConnectionsView : UserControl
{
    /// <summary>
    /// Linha de uma conexão: ícone do app, nome, estado, modo, servidor de saída, remover e toggle.
    /// </summary>
    private Control BuildAppCard()
    {
        // The "app-card" class is the only hook styles have for this Border, since it has no name
        // or inline look.
        var card = new Border();
        card.Classes.Add("app-card");
        // Adds or removes the "on" class as Enabled changes, so styles can mark active rows.
        card.BindClass("on", new Binding("Enabled"), null!);

        // Auto for the icon, star for the text column and Auto for the actions column. The text
        // column takes whatever width is left, so that is where the ellipsis trimming happens.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 0, 10, 0)
        };
        card.Child = grid;

        // ícone do app (ou a inicial quando não há ícone)
        var iconBox = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The gradient shows behind the initials whenever the item has no cover image.
        iconBox.Bind(Border.BackgroundProperty, new Binding("Game.AccentGradient"));
        grid.Children.Add(iconBox);

        // A Panel stacks the initials and the image in the same cell. One binds IsVisible to
        // Game.HasCover and the other to its negation, so exactly one of them shows.
        var iconPanel = new Panel();
        iconBox.Child = iconPanel;

        var initial = new TextBlock
        {
            FontSize = 16,
            Foreground = new ImmutableSolidColorBrush(0xF2FFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initial.Classes.Add("display");
        initial.Bind(TextBlock.TextProperty, new Binding("Game.Initials"));
        // The leading "!" negates the bound value. For example, HasCover false makes the initials
        // visible and hides the image.
        initial.Bind(Visual.IsVisibleProperty, new Binding("!Game.HasCover"));
        iconPanel.Children.Add(initial);

        // UniformToFill crops the cover to fill the 46x46 box, and the box's ClipToBounds with a
        // radius of 10 rounds its corners.
        var icon = new Image { Stretch = Stretch.UniformToFill };
        icon.Bind(Image.SourceProperty, new Binding("Game.Cover"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("Game.HasCover"));
        iconPanel.Children.Add(icon);

        // nome, estado e servidor
        var info = new StackPanel
        {
            Margin = new Thickness(14, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip repeats the full name, because CharacterEllipsis can cut it short in the
        // star column.
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        info.Children.Add(name);

        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 3, 0, 0)
        };
        info.Children.Add(statusRow);

        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Only the fill is bound, so the dot's colour changes with StatusBrush while its size
        // stays at 6x6.
        dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        statusRow.Children.Add(dot);

        var mode = new Button();
        mode.Classes.Add("mode");
        mode.Bind(ContentControl.ContentProperty, new Binding("ModeText"));
        mode.Click += Mode_Click;
        // The tooltip is a fixed string rather than a binding, so it reads the same for every row
        // and every mode.
        ToolTip.SetTip(mode, "Automático: entra sozinho na conexão quando o programa abre. Manual: só quando você ligar.");
        statusRow.Children.Add(mode);

        var status = new TextBlock
        {
            FontSize = 11,
            Foreground = Resource<IBrush>("Faint"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusRow.Children.Add(status);

        // The button reuses the "mode" class so it looks like the mode pill, and adds "server" so
        // styles can tell the two apart.
        var server = new Button
        {
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        server.Classes.Add("mode");
        server.Classes.Add("server");
        server.Click += Server_Click;
        ToolTip.SetTip(server, "Servidor BelneNia por onde este app sai. Menor ping: o mesmo da conexão.");
        info.Children.Add(server);

        var serverContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        server.Content = serverContent;

        var flagBox = new Border
        {
            Width = 16,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The flag and the server icon below follow the same either/or pattern as the cover and
        // the initials, keyed on HasServerFlag.
        flagBox.Bind(Visual.IsVisibleProperty, new Binding("HasServerFlag"));
        serverContent.Children.Add(flagBox);

        var flag = new Image { Stretch = Stretch.UniformToFill };
        flag.Bind(Image.SourceProperty, new Binding("ServerFlag"));
        flagBox.Child = flag;

        var serverIcon = new ShapePath
        {
            Data = Resource<Geometry>("IconServer"),
            Stroke = Resource<IBrush>("Muted"),
            StrokeThickness = 1.6,
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        serverIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasServerFlag"));
        serverContent.Children.Add(serverIcon);

        var serverName = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 112
        };
        serverName.Bind(TextBlock.TextProperty, new Binding("ServerText"));
        serverContent.Children.Add(serverName);

        // The path runs from 0,0 down to 4,4 and back up to 8,0, a downward V. Stretch then fits
        // it into an 8x5 box.
        var chevron = new ShapePath
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0"),
            Stroke = Resource<IBrush>("Faint"),
            StrokeThickness = 1.4,
            Width = 8,
            Height = 5,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        serverContent.Children.Add(chevron);

        // coluna da direita: remover em cima, toggle embaixo
        var actions = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var remove = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, -2, 0)
        };
        remove.Classes.Add("remove");
        remove.Click += Remove_Click;
        ToolTip.SetTip(remove, "Tirar da lista");
        remove.Content = new ShapePath
        {
            Data = Resource<Geometry>("IconClose"),
            Stroke = Resource<IBrush>("Text"),
            StrokeThickness = 2,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform
        };
        actions.Children.Add(remove);

        // MinWidth 0 and empty On/Off content leave only the switch track, with no labels
        // reserving width. The -6 top margin pulls it up toward the remove button.
        var toggle = new ToggleSwitch
        {
            MinWidth = 0,
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -6, 0, 0)
        };
        Grid.SetRow(toggle, 1);
        // OneWay so the switch never writes Enabled back. Its checked state follows the item,
        // which Toggle_Click changes.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.OneWay });
        toggle.Click += Toggle_Click;
        actions.Children.Add(toggle);

        // The Border is the root, so the "on" class set on it covers the whole row.
        return card;
    }

    /// <summary>
    /// Returns null when the key isn't found or its value isn't a T, and the property is then set
    /// to null. Values are assigned once here rather than bound, so later changes to a resource
    /// don't reach cards already built.
    /// </summary>
    private T? Resource<T>(string key) where T : class => this.FindResource(key) as T;
}
