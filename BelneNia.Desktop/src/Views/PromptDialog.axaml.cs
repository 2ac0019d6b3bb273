/*
 * Shows a modal text prompt. AskAsync builds the dialog and shows it over the owner window, and
 * the returned task completes with whatever value Close receives. OK or Enter closes with the text
 * box content, while Cancel or Escape closes with null. When the window opens, the initial text is
 * focused and selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;
using System.Threading.Tasks;

namespace BelneNia.Desktop.Views;

/// Minimal themed input dialog.
/// Returns the text on OK/Enter or null on Cancel/Esc.
public partial class PromptDialog : Window
{
    public PromptDialog() { InitializeComponent(); }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the named controls exist before they
    /// are filled.
    /// </summary>
    public PromptDialog(string prompt, string title, string initial) : this()
    {
        TitleText.Text = title;
        PromptText.Text = prompt;
        ValueBox.Text = initial;
        Opened += (_, _) =>
        {
            // Focus waits for Opened because the box can't take focus before the window is shown.
            ValueBox.Focus();
            // Selecting everything lets typing replace the initial value.
            ValueBox.SelectAll();
        };
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(ValueBox.Text);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void ValueBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Close(ValueBox.Text); return; }
        if (e.Key == Key.Escape) { Close(null); }
    }

    public static Task<string?> AskAsync(Window owner, string prompt, string title, string initial = "")
    {
        var dlg = new PromptDialog(prompt, title, initial);
        return dlg.ShowDialog<string?>(owner);
    }

    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drag from any empty surface; skip interactive controls so typing
        // and button clicks don't initiate a window drag.
        if (e.Source is Visual v && (v is Button || v is TextBox
            || v.GetVisualAncestors().Any(a => a is Button || a is TextBox || a is ListBoxItem)))
            return;
        // Only the left button starts a drag; other buttons do nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
