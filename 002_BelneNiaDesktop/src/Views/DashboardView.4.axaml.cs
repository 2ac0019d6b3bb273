using Avalonia.Controls;

namespace BelneNia.Desktop.Views;

public partial class DashboardView : UserControl
{
}
