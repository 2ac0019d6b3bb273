/*
 * Converts a saved scan report into a history row: local time, the medium plus the internet
 * result, a short score, the grade and a status dot brush.
 */
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using BelneNia.Core;
using BelneNia.Core.Api;
using BelneNia.Core.Config;
using BelneNia.Core.I18n;
using BelneNia.Core.Net;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl
{
    private static HistoryRow HistoryRowFrom(ScanReport r)
    {
        // Takes the first metric whose name starts with Internet, in any case; without one, Detail
        // shows a dash and Score falls back to the report score rounded to a whole number.
        var internet = r.Metrics.FirstOrDefault(m =>
            m.Name.StartsWith("Internet", StringComparison.OrdinalIgnoreCase));
        // Score keeps only the text before the first ·, so '42 · ok' gives '42'; Dot is Accent
        // from 85, Warn from 70, else Danger.
        return new HistoryRow
        {
            When = r.At.ToLocalTime().ToString("dd/MM HH:mm"),
            Detail = r.Medium + " · " + (internet?.Value ?? "—"),
            Score = internet?.Value?.Split('·')[0].Trim() ?? $"{r.Score:0}",
            Grade = r.Grade,
            Dot = Res(r.Score >= 85 ? "Accent" : r.Score >= 70 ? "Warn" : "Danger"),
        };
    }
}

/// <summary>Uma linha do histórico de análises da rede (cartão da aba Jogos).</summary>
public sealed class HistoryRow
{
    public string When { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Score { get; init; } = "";
    public string Grade { get; init; } = "";
    public IBrush Dot { get; init; } = Brushes.Transparent;
}
