using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class OverlayWindow : Window
{
    private bool _clickThrough;

    public OverlayWindow()
    {
        InitializeComponent();

        // In game the overlay lets clicks through to the game; while BelneNia's own window is the
        // active one it takes clicks, so it can be dragged into place.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } main })
        {
            _clickThrough = !main.IsActive;
            void Active(object? s, EventArgs e) => SetClickThrough(false);
            void Inactive(object? s, EventArgs e) => SetClickThrough(true);
            main.Activated += Active;
            main.Deactivated += Inactive;
            Closed += (_, _) => { main.Activated -= Active; main.Deactivated -= Inactive; };
        }

        Opened += (_, _) =>
        {
            var screen = Screens.Primary;
            if (screen is not null)
            {
                // Working area ignores the taskbar; keep the card clear of it.
                var wa = screen.WorkingArea;
                // WorkingArea is in physical pixels but Width is in DIPs, so scale both; at 1.5
                // scaling, (210 + 24) × 1.5 = 351 px in from the right edge.
                Position = new PixelPoint(
                    wa.Right - (int)((Width + 24) * screen.Scaling),
                    wa.Y + (int)(24 * screen.Scaling));
            }

            // Applies the stored click-through mode once the window is open.
            Win32.SetOverlayStyle(this, _clickThrough);
        };
    }

    public void SetStats(double? pingMs, double? fps)
    {
        PingText.Text = pingMs is { } p ? $"{p:0} ms" : "— ms";
        FpsText.Text = fps is { } f ? $"{f:0} FPS" : "— FPS";
    }

    public void SetClickThrough(bool enabled)
    {
        _clickThrough = enabled;
        Win32.SetOverlayStyle(this, enabled);
    }

    private void Card_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses start a drag, and never in click-through mode.
        if (_clickThrough || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        BeginMoveDrag(e);
    }
}
