using Avalonia.Controls;

namespace BelneNia.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        // Loads the paired markup; its bindings resolve against the row's DataContext.
        InitializeComponent();
    }
}
