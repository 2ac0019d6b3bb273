using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using BelneNia.Core.Config;
using BelneNia.Core.Text;
using BelneNia.Desktop.Infrastructure;
using System.Linq;

namespace BelneNia.Desktop.Views;

/// <summary>
/// "Novidades do BelneNia" — destaca o que chegou de novo numa versão: título, resumo, cards de
/// destaque e as correções, com as cores vindas da paleta dos temas.
/// </summary>
public partial class WhatsNewDialog : Window
{
    /// <summary>Página da barra lateral a abrir pelo botão do rodapé (ex.: <c>"rooms"</c>), ou <c>null</c>.</summary>
    public string? OpenPage { get; private set; }

    private string? _page;

    public WhatsNewDialog()
    {
        InitializeComponent();
        // As notas ficam no site do BelneNia, o mesmo endereço da API.
        try { NotesText.Text = $"Todas as notas em {new Uri(ClientConfig.ResolveServerUrl()).Authority}/novidades"; }
        catch { NotesText.IsVisible = false; }
    }

    public WhatsNewDialog(ReleaseNotes.Release release) : this()
    {
        VersionText.Text = "VERSÃO " + release.Version;
        TitleText.Text = release.Title;
        SummaryText.Text = release.Summary;

        foreach (var h in release.Highlights)
            Items.Children.Add(Card(h));

        // Fixes are joined by a single space, so each entry needs its own end punctuation. An
        // empty list hides the line.
        FixesText.Text = release.Fixes.Count == 0 ? "" : "Também nesta versão: " + string.Join(" ", release.Fixes);
        FixesText.IsVisible = release.Fixes.Count > 0;

        // O rodapé só mostra o botão principal se algum destaque aponta para uma página.
        _page = release.Highlights.FirstOrDefault(h => h.Page is not null)?.Page;
        MainButton.IsVisible = _page is not null;
        MainButton.Content = _page switch
        {
            "rooms" => "Abrir Salas",
            "apps" => "Abrir Conexões",
            "home" => "Ver o Início",
            _ => "Ver agora",
        };
    }

    /// <summary>Um destaque do que mudou: ícone, título e a conversa curta.</summary>
    private static Control Card(ReleaseNotes.Highlight h)
    {
        // Unknown icon names fall back to IconBolt. If the resource is missing or is not a
        // Geometry, the tile is left empty.
        var icon = Application.Current?.TryFindResource(h.Icon switch
        {
            "users" => "IconUsers",
            "pulse" => "IconPulse",
            "shield" => "IconShield",
            "lock" => "IconLock",
            "apps" => "IconApps",
            "home" => "IconHome",
            "globe" => "IconServer",
            _ => "IconBolt",
        }, out var res) == true
            ? res as Geometry : null;

        var text = new StackPanel { Spacing = 2 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock { Text = h.Title, FontWeight = FontWeight.SemiBold, FontSize = 13 });
        if (h.Plan is { } plan)
        {
            head.Children.Add(new Border
            {
                Classes = { "pill" },
                Background = Palette.Brush("InfoSoft"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = plan.ToUpperInvariant(), Foreground = Palette.Brush("Info") },
            });
        }
        text.Children.Add(head);
        text.Children.Add(new TextBlock
        {
            Text = h.Text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Palette.Brush("Muted"),
            LineHeight = 18,
        });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(new Border
        {
            Width = 36, Height = 36,
            CornerRadius = new CornerRadius(10),
            Background = Palette.Brush("AccentSoft"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = icon is null ? null : new Avalonia.Controls.Shapes.Path
            {
                Data = icon,
                Stroke = Palette.Brush("Accent"),
                StrokeThickness = 1.8,
                Stretch = Stretch.Uniform,
                Margin = new Avalonia.Thickness(9),
            },
        });
        // The text sits in the star column so it wraps, while the icon keeps the Auto column.
        Grid.SetColumn(text, 1);
        text.Margin = new Avalonia.Thickness(14, 0, 0, 0);
        grid.Children.Add(text);

        return new Border
        {
            Background = Palette.Brush("Surface2"),
            BorderBrush = Palette.Brush("Line"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Avalonia.Thickness(14, 12),
            Child = grid,
        };
    }

    private void Main_Click(object? sender, RoutedEventArgs e)
    {
        OpenPage = _page;
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clica em qualquer lugar fora dos botões pra mover.
        if (e.Source is Visual v && (v is Button || v.GetVisualAncestors().Any(a => a is Button)))
            return;
        // Only the left button drags.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>
    /// Mostra este popup como modal quando a janela dona está visível; senão, abre sozinho no centro
    /// da tela e espera ser fechado. Devolve a página escolhida pelo botão do rodapé, ou <c>null</c>.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> ShowAsync(Window? owner, ReleaseNotes.Release release)
    {
        var dialog = new WhatsNewDialog(release);
        if (owner is { IsVisible: true })
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            // This overrides the XAML's CenterOwner, since there is no visible owner to centre on.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var closed = new System.Threading.Tasks.TaskCompletionSource();
            // Without an owner, Show returns at once, so this waits for Closed to keep the same
            // contract as ShowDialog. TrySetResult does not throw if Closed is raised more than
            // once.
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        // This stays null unless the footer's main button closed the window; the close button and
        // other ways of closing return null.
        return dialog.OpenPage;
    }
}
