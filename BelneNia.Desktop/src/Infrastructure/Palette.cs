using Avalonia;
using Avalonia.Media;

namespace BelneNia.Desktop.Infrastructure;

/// Resolve uma chave do Application.Resources em runtime. Brushes criados em código
/// (Brushes.LimeGreen etc.) ignoram o tema.
public static class Palette
{
    public static IBrush Brush(string key)
    {
        // The lookup uses the current theme variant, so one key yields that variant's brush.
        if (Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out var v)
            && v is IBrush b)
            return b;
        return Brushes.Magenta;       // chave errada: gritante, não invisível
    }
}
