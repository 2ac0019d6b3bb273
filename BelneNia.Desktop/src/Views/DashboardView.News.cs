/*
 * Fills the dashboard's news tile from inbox rows and an optional daily tip, and sends button
 * clicks to the host as named destinations through Navigate. It also drives the carousel's
 * autoplay timer, which advances one slide per tick. The timer stops while the pointer is over the
 * carousel and while the view is off the visual tree. It restarts only when there is more than one
 * slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>One inbox message as the news tile and the inbox list show it; new ones stand out.</summary>
public sealed record InboxRow(string Title, string Body, string Meta, bool IsNew)
{
    /// <summary>
    /// Rows that are not new get a transparent background and 0.7 opacity.
    /// </summary>
    public IBrush Background => IsNew ? Palette.Brush("AccentSoft") : Brushes.Transparent;
    public double RowOpacity => IsNew ? 1 : 0.7;
    public IBrush Accent => Palette.Brush(IsNew ? "Accent" : "Line3");
    public string Action => "Ver";
}

public partial class DashboardView : UserControl
{
    public void SetNews(IReadOnlyList<InboxRow> rows, string? tip)
    {
        // Only the first four rows are listed, so seven rows show four.
        NewsList.ItemsSource = rows.Take(4).ToList();
        // The empty placeholder appears only when there are no rows and no tip.
        NewsEmpty.IsVisible = rows.Count == 0 && tip == null;
        TipBox.IsVisible = tip != null;
        TipText.Text = tip == null ? "" : "Dica do dia: " + tip;
    }

    // The inbox holds the whole message; the host opens it.
    private void NewsAction_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("inbox");

    /// <summary>
    /// Each button passes one fixed destination key to the host.
    /// </summary>
    private void Route_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("route");
    private void Plans_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("plans");
    private void Library_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("games");
    private void Analyzer_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("analyzer");
    private void Multi_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("apps");
    private void Rooms_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("rooms");

    /// <summary>
    /// Asks Show for the index after the current one.
    /// </summary>
    private void Autoplay_Tick(object? sender, EventArgs e) => Show(_index + 1, true);

    private void Carousel_PointerEntered(object? sender, PointerEventArgs e) => _autoplay.Stop();

    private void Carousel_PointerExited(object? sender, PointerEventArgs e)
    {
        // A single slide never autoplays.
        if (_slides.Count > 1)
            _autoplay.Start();
    }

    private void View_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_slides.Count > 1)
            _autoplay.Start();
    }

    /// <summary>
    /// Stopping here keeps the timer from ticking while the view is detached.
    /// </summary>
    private void View_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e) => _autoplay.Stop();
}
