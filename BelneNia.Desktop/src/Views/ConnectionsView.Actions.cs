using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>
/// The Connections page: one power switch, the apps as cards and the traffic table. Each app can
/// leave from a different part of the world.
///
/// The list of apps is kept in the app's preferences and is saved as soon as something in it changes.
/// </summary>
public partial class ConnectionsView : UserControl
{
    /// <summary>One choice on a card's server menu: a part of the world and what happens when it is picked.</summary>
    private MenuItem ServerMenuItem(ConnAppItem item, RegionItem? region, string title, string sub)
    {
        bool chosen = item.Region == region;

        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var flag = region?.Flag;
        if (flag != null)
            text.Children.Add(new Border
            {
                Width = 18,
                Height = 13,
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                Child = new Image { Source = flag, Stretch = Stretch.UniformToFill },
                VerticalAlignment = VerticalAlignment.Center,
            });
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = chosen ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        });
        text.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 11,
            Foreground = Palette.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var entry = new MenuItem { Header = text };
        if (chosen)
            entry.Icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M1,5 L4,8 L10,1"),
                Stroke = Palette.Brush("Accent"),
                StrokeThickness = 2,
                Width = 11,
                Height = 9,
                Stretch = Stretch.Uniform,
            };
        entry.Click += async (_, _) => await PickServerAsync(item, region);
        return entry;
    }

    /// <summary>
    /// Picks the part of the world a card's app leaves from. Outside a connection, or for an app that is
    /// off, this only saves the choice. Over a live connection the list of apps is sent again with the
    /// new server.
    /// </summary>
    private async Task PickServerAsync(ConnAppItem item, RegionItem? region)
    {
        // Picking the current region again does nothing, and so does any pick while another apps
        // update is still awaiting its reply.
        if (item.Region == region || _busy) return;

        // The choice is saved before the plan check so that, while offline or with the app off, it
        // is kept even on a single-app plan.
        var previous = item.Region;
        item.Region = region;
        SavePrefs();

        // A null region means the app leaves through the connection's own server.
        string where = region?.Name ?? "o servidor da conexão";
        if (!Connected || !item.Enabled)
        {
            _host.Footer($"{item.Name} vai sair por {where}.", false, true);
            return;
        }

        // Per-app servers on a live connection are limited to the main app when the plan allows
        // one app; the saved choice is rolled back to the previous region.
        if (!item.IsMain && MaxApps <= 1)
        {
            item.Region = previous;
            SavePrefs();
            await _host.ShowUpsellAsync("Escolher o servidor de cada app vem no plano Multi App.");
            return;
        }

        // Blocks further picks and removals while the list is resent; the finally clears it even
        // if the call throws.
        _busy = true;
        try
        {
            _host.Footer($"Trocando o servidor de {item.Name}…", false, false);
            var error = await _host.SetAppsAsync(EnabledIds(), AppRegions());
            // A rejected server is rolled back, as the one-app branch above does.
            if (error != null) { item.Region = previous; SavePrefs(); _host.Footer(error, true, false); return; }
            _host.Footer($"{item.Name} agora sai por {where}.", false, true);
        }
        finally { _busy = false; }
    }

    private async void Remove_Click(object? sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        if (item == null || _busy) return;

        if (Connected && item.Enabled)
        {
            if (item.IsMain)
            {
                _host.Footer($"{item.Name} é o app principal desta conexão. Desligue o BelneNia para tirar.", true, false);
                return;
            }

            // Resends every enabled app except this one, with the main app first. The card is
            // removed only after this succeeds, so a failed call leaves it in place. Busy blocks
            // other picks and removals meanwhile, as a server pick does.
            _busy = true;
            string? error;
            try { error = await _host.SetAppsAsync(_items.Where(i => i.Enabled && i != item).OrderByDescending(i => i.IsMain).Select(i => i.GameId).ToList(), AppRegions()); }
            finally { _busy = false; }
            if (error != null) { _host.Footer(error, true, false); return; }
        }

        _items.Remove(item);
        item.Detach();
        RebuildCards();
        SavePrefs();
        Refresh();
    }

    private async void Power_Click(object? sender, RoutedEventArgs e)
    {
        if (_host.Status.State != EngineState.Idle)
        {
            // Keeps the switch shown as on until the state changes.
            PowerSwitch.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            await _host.DisconnectAsync();
            return;
        }

        // Keeps the switch shown as off until the connection actually comes up; every early return
        // below leaves it off.
        PowerSwitch.SetCurrentValue(ToggleButton.IsCheckedProperty, false);

        var wanted = _items.Where(i => i.Enabled).ToList();
        if (wanted.Count == 0)
        {
            _host.Footer("Ligue pelo menos um app na lista.", true, false);
            return;
        }

        if (!_host.Account.CanConnect)
        {
            _host.Footer(_host.Account.Reason ?? "Sua conta não pode conectar agora.", true, false);
            return;
        }

        // The main app is the first enabled app that is not a web app, or the first enabled app if
        // all are web apps.
        var main = wanted.FirstOrDefault(i => !i.IsWebApp) ?? wanted[0];
        var extras = wanted.Where(i => i != main).Select(i => i.GameId).ToList();

        // With MaxApps 3 and 5 apps on, extras is 4, so 5 > 3 and the message asks to turn off 2.
        if (extras.Count + 1 > MaxApps)
        {
            if (MaxApps <= 1)
            {
                await _host.ShowUpsellAsync();
                return;
            }
            _host.Footer($"Seu plano conecta até {MaxApps} apps ao mesmo tempo. Desligue {extras.Count + 1 - MaxApps} para ligar.", true, false);
            return;
        }

        await _host.ConnectAppsAsync(main.Game, extras, AppRegions(), main.Region?.Dto.Id);
    }

    private async void Upsell_Click(object? sender, RoutedEventArgs e)
    {
        await _host.ShowUpsellAsync();
    }

    private async void PlanPill_Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (MaxApps <= 1) await _host.ShowUpsellAsync();
    }

    private void AddSearch_Changed(object? sender, TextChangedEventArgs e) => FillAddList();

    private void FillAddList()
    {
        // Text changes can arrive before the host is set.
        if (_host == null) return;

        var q = AddSearch.Text ?? "";
        var have = _items.Select(i => i.GameId).ToHashSet();
        // Web apps come first, then running, then featured, then by name, capped at 80 entries.
        AddList.ItemsSource = _host.Games
            .Where(g => g.CustomServerId == null && !have.Contains(g.Dto.Id) && g.Matches(q))
            .OrderByDescending(g => ConnectionController.IsWebApp(g.Dto))
            .ThenByDescending(g => g.IsRunning)
            .ThenByDescending(g => g.Featured)
            .ThenBy(g => g.Name)
            .Take(80)
            .ToList();
    }

    private void AddList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (AddList.SelectedItem is not GameItem g) return;
        // Clearing the selection lets the same entry be picked again; the change event this raises
        // stops at the type check above.
        AddList.SelectedItem = null;
        AddButton.Flyout?.Hide();
        if (_items.Any(i => i.GameId == g.Dto.Id)) return;
        // A new app starts switched off.
        var item = new ConnAppItem(g, false, ConnectionController.IsWebApp(g.Dto))
        {
            Connected = Connected
        };
        _items.Add(item);
        RebuildCards();
        SavePrefs();
        Refresh();
        _host.Footer($"{g.Name} adicionado. Ligue o botão do cartão para ele passar pelo BelneNia.", false, true);
    }

    private void AddFlyout_Opened(object? sender, EventArgs e)
    {
        AddSearch.Text = "";
        FillAddList();
        AddSearch.Focus();
    }

    private ConnAppPref Pref(ConnAppItem i) => new()
    {
        GameId = i.GameId,
        Enabled = i.Enabled,
        Auto = i.Auto,
        RegionId = i.Region != null ? i.Region.Dto.Id : null,
    };
}
