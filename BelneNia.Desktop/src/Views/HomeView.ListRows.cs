/*
 * Builds list-row and group-header controls in code, without XAML templates. Their bindings name
 * properties only, so they resolve against whatever DataContext each control is given. Resource
 * keeps theme lookups optional: when a key is missing, the control keeps its default font or
 * brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    // List row: flag, name and detail on the left, a monospace value docked right.
    private static Control BuildListRow()
    {
        var root = new DockPanel();

        var value = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The value is added before the left panel. DockPanel fills its last child by default, so
        // the left panel takes the remaining width and the value stays pinned right.
        DockPanel.SetDock(value, Dock.Right);
        value.Bind(TextBlock.TextProperty, new Binding("PingText"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("QualityBrush"));
        // The mono font is applied only if MonoFont resolves to a FontFamily; otherwise the
        // default font stays.
        if (Resource("MonoFont") is FontFamily mono) value.FontFamily = mono;
        root.Children.Add(value);

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        root.Children.Add(left);

        // A fixed 20×15 frame with ClipToBounds crops the UniformToFill image to the rounded
        // corners.
        var flag = new Border
        {
            Width = 20,
            Height = 15,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFFu),
            BorderThickness = new Thickness(0.5),
        };
        // When HasFlag is false the frame collapses, so the name moves to the start of the row.
        flag.Bind(Visual.IsVisibleProperty, new Binding("HasFlag"));
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Flag"));
        flag.Child = image;
        left.Children.Add(flag);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        left.Children.Add(name);

        var detail = new TextBlock { FontSize = 11 };
        detail.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        if (Resource("Faint") is IBrush faint) detail.Foreground = faint;
        left.Children.Add(detail);

        return root;
    }

    // Group header: a single bold caption.
    private static Control BuildGroupHeader()
    {
        var header = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        header.Bind(TextBlock.TextProperty, new Binding("Title"));
        return header;
    }

    /// <summary>
    /// Returns null when there is no running Application or the key is not found. Callers
    /// pattern-match on the result, so null skips the assignment.
    /// </summary>
    private static object? Resource(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value : null;
}
