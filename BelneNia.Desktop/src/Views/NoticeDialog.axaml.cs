using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;

namespace BelneNia.Desktop.Views;

// Aviso/confirmação modal no visual do app: moldura própria (o Window é sem borda),
// arrastável pela área do fundo.
public partial class NoticeDialog : Window
{
    private bool _confirmed;

    public NoticeDialog() => InitializeComponent();

    public NoticeDialog(string title, string body, string ok) : this()
    {
        TitleText.Text = title;
        BodyText.Text = body;
        OkButton.Content = ok;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        _confirmed = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    // true se o usuário confirmou (OK), false se cancelou/fechou.
    // Exibe: modal da janela quando ela já está visível (bloqueia as ações por trás);
    // como diálogo próprio quando o aviso ocorre antes da janela aparecer.
    public static async Task<bool> ConfirmAsync(Window? owner, string title, string body,
        string ok, string cancel = "Agora não")
    {
        var d = new NoticeDialog(title, body, ok);
        d.CancelButton.Content = cancel;
        d.CancelButton.IsVisible = true;
        if (owner != null && owner.IsVisible)
        {
            await d.ShowDialog(owner);
        }
        else
        {
            // The markup's CenterOwner has no owner to centre on here.
            d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var closed = new TaskCompletionSource();
            // Show returns at once, so wait for Closed; otherwise _confirmed would be read before
            // the user chooses.
            d.Closed += (_, _) => closed.TrySetResult();
            d.Show();                 // diálogo independente
            await closed.Task;
        }
        // Stays false unless OK was clicked, so Cancel or any other close yields false.
        return d._confirmed;
    }

    public static async Task ShowAsync(Window? owner, string title, string body, string ok = "OK")
    {
        var d = new NoticeDialog(title, body, ok);
        if (owner != null && owner.IsVisible)
        {
            await d.ShowDialog(owner);
        }
        else
        {
            d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Without a visible owner this returns once the window opens, not when it closes.
            d.Show();                 // diálogo independente
        }
    }

    // Arrastar a partir do fundo do aviso (não de botões/campos, que têm os próprios gestos).
    // ExtendClientAreaToDecorationsHint faz os eventos de ponteiro chegarem aqui mesmo na área da
    // barra de título, que no Avalonia fica por cima do conteúdo.
    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on or inside buttons, text boxes and list items keep their own handling instead
        // of dragging.
        if (e.Source is Visual v && (v is Button or TextBox || v.GetVisualAncestors().Any(a => a is Button or TextBox or ListBoxItem)))
            return;
        // Only the left button starts a drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
