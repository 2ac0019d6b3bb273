/*
 * Adds a chip button to the category bar for each category; clicking one stores its key as the
 * current category, rebuilds the bar so the highlight moves, and reapplies the filter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    /// <summary>
    /// Lookups ignore case, so "Ping" matches "ping".
    /// </summary>
    static readonly HashSet<string> ToolPages = new(StringComparer.OrdinalIgnoreCase)
    {
        "tools", "analyzer", "ping", "mtr", "speed", "dns", "shaper", "multinet", "boost", "hw",
    };

    private void AddCategory(string key, string text)
    {
        var button = new Button { Content = text, Tag = key };
        button.Classes.Add("chip");
        // Exact, case-sensitive string match.
        if (key == _category)
        {
            button.Classes.Add("on");
        }
        // The "on" class is only set when a chip is created, so the bar is rebuilt to move the
        // highlight.
        button.Click += (_, _) => { _category = key; BuildCategoryBar(); ApplyFilter(); };
        CategoryBar.Children.Add(button);
    }
}
