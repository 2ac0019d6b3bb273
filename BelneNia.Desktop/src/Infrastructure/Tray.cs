using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using BelneNia.Core.Engine;

namespace BelneNia.Desktop.Infrastructure;

/// Ícone na bandeja: o BelneNia segue vivo com a janela fechada.
/// Botão direito: Abrir / Desconectar / Minha conta / Sair.
public sealed class Tray : IDisposable
{
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _disconnect;
    private readonly Action _open;

    /// <summary>
    /// Disconnect starts disabled. Update enables it for every state except Idle.
    /// </summary>
    public Tray(Action open, Action disconnect, Action account, Action exit)
    {
        _open = open;
        var menu = new NativeMenu();
        menu.Add(Item("Abrir BelneNia", open));
        _disconnect = Item("Desconectar", disconnect);
        _disconnect.IsEnabled = false;
        menu.Add(_disconnect);
        menu.Add(Item("Minha conta", account));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Sair", exit));

        _icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BelneNia/Assets/belnenia.ico"))),
            ToolTipText = "BelneNia",
            Menu = menu,
            IsVisible = true,
        };
        // A left click opens the window, same as the first menu item.
        _icon.Clicked += (_, _) => open();
        // Icons are attached to the running application. Without one the icon is not registered.
        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, new TrayIcons { _icon });
    }

    private static NativeMenuItem Item(string header, Action action)
    {
        var it = new NativeMenuItem(header);
        it.Click += (_, _) => action();
        return it;
    }

    public void Update(EngineStatus s)
    {
        // Example: relay "R1" at 23.6 ms reads "BelneNia · conectado (R1, 24 ms)". Without stats it
        // reads "BelneNia · conectado (R1)".
        var text = s.State switch
        {
            EngineState.Connected => "BelneNia · conectado" +
                (s.RelayName is null ? "" : " (" + s.RelayName) +
                (s.Stats?.RelayRttMs is { } ms ? (s.RelayName is null ? $" ({ms:0} ms)" : $", {ms:0} ms)") : s.RelayName is null ? "" : ")"),
            EngineState.Starting => "BelneNia · ligando o servidor…",
            EngineState.Connecting => "BelneNia · conectando…",
            _ => "BelneNia · desconectado",
        };
        // Limita o texto do tooltip a 63 caracteres.
        _icon.ToolTipText = text.Length > 63 ? text[..63] : text;
        // Disconnect stays available while connecting or starting, not only when connected.
        _disconnect.IsEnabled = s.State != EngineState.Idle;
    }

    /// <summary>
    /// Clicking the notice runs the same open action as the tray icon.
    /// </summary>
    public void Notify(string title, string text) => Toast.Show(title, text, _open);

    public void Dispose()
    {
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}

/// Aviso discreto no canto da tela. Clicar abre o app; some sozinho.
public sealed partial class Toast : Window
{
    private Toast(string title, string text, Action onClick)
    {
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border
        {
            Classes = { "card" },
            Width = 320,
            Padding = new Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = title, Classes = { "h2" }, FontSize = 14 },
                    new TextBlock { Text = text, Classes = { "hint" } },
                },
            },
        };
        // Bottom-right corner of the primary screen's work area, once the size is known.
        Opened += (_, _) =>
        {
            if (Screens.Primary is not { } screen) return;
            var size = PixelSize.FromSize(Bounds.Size, screen.Scaling);
            Position = new PixelPoint(screen.WorkingArea.Right - size.Width - 16, screen.WorkingArea.Bottom - size.Height - 16);
        };
        PointerPressed += (_, _) => { onClick(); Close(); };
        Avalonia.Threading.DispatcherTimer.RunOnce(Close, TimeSpan.FromSeconds(6));
    }

    public static void Show(string title, string text, Action onClick)
    {
        var w = new Toast(title, text, onClick);
        w.Show();
    }
}

/// Click-through + not stealing focus for the overlay window; no-op on non-Windows.
public static class Win32
{
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolwindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoactivate = 0x08000000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public static void SetOverlayStyle(Window window, bool clickThrough)
    {
        // Other platforms return without changing the window.
        if (!OperatingSystem.IsWindows()) return;
        var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero) return;
        // The existing extended style is kept, and toolwindow, layered and noactivate are always added.
        var ex = GetWindowLong(handle, GwlExstyle)
               | WsExToolwindow | WsExLayered | WsExNoactivate; // noactivate: never steals focus
        // Only the transparent bit toggles, so click-through can be switched on or off without
        // touching other bits.
        ex = clickThrough ? ex | WsExTransparent : ex & ~WsExTransparent;
        SetWindowLong(handle, GwlExstyle, ex);
    }
}
