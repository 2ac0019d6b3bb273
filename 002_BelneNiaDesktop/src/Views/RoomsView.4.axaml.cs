using Avalonia.Controls;

namespace BelneNia.Desktop.Views;

public partial class RoomsView : UserControl
{
    /// <summary>
    /// Loads the XAML markup; without it the card and its bindings never appear.
    /// </summary>
    public RoomsView() => InitializeComponent();
}
