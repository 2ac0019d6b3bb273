using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelneNia.Desktop.Services;
using BelneNia.A2S;
using BelneNia.Desktop.Models;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    public TrafficSample[] RawTraffic { get; private set; } = System.Array.Empty<TrafficSample>();
    public double[] RawLatency        { get; private set; } = System.Array.Empty<double>();

    // ---- Collections (bind to these) ----
    public ObservableCollection<Connection> Connections { get; } = new();
    public ObservableCollection<GameRoom> GameRooms { get; } = new();

    // ---- Row template: status dot, title/subtitle, right-aligned value/detail ----
    public static FuncDataTemplate<object> ItemRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildItemRow());

    public HomeView()
    {
        InitializeComponent();
        // XAML bindings to Connections and GameRooms resolve against this view.
        DataContext = this;
    }

    private static Control BuildItemRow()
    {
        // The middle star column takes whatever width is left after the dot and the value column.
        // This bounds the subtitle so its ellipsis trimming can take effect, while the value and
        // detail keep their natural width on the right.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 10),
        };

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Paths resolve against each item's DataContext. Item types need StatusBrush, Title,
        // Subtitle, Value and Detail, or those parts stay empty.
        dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        row.Children.Add(dot);

        var textColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(textColumn, 1);

        var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textColumn.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // Binding to the resource observable keeps the colour in step if the "Muted" resource
        // changes, such as on a theme switch. It resolves once the row is in the tree.
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Muted"));
        textColumn.Children.Add(subtitle);

        row.Children.Add(textColumn);

        var valueColumn = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(valueColumn, 2);

        var value = new TextBlock { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right };
        value.Classes.Add("display");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        valueColumn.Children.Add(value);

        var detail = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
        detail.Classes.Add("mono");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Muted"));
        valueColumn.Children.Add(detail);

        row.Children.Add(valueColumn);

        return row;
    }
}
