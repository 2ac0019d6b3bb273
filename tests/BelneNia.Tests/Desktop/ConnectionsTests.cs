/*
 * Drives the desktop's Apps page, where several apps share the tunnel, through a headless Avalonia
 * window logged in on an in-process backend. Each test seeds the saved app list as (game id,
 * enabled, automatic) tuples and opens the page with OpenAsync, then acts on the cards: Cards
 * reads the ConnAppItem models back from the AppsPanel's containers, and In finds a control inside
 * one card's container. Results are checked on the card models, on texts of the page and the home
 * footer, and on AppPrefs loaded again from disk. The Desktop collection runs these tests one at a
 * time with the dashboard tests, since every Desk sets a process-wide environment variable and
 * saves preferences.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BelneNia.Desktop.Infrastructure;
using BelneNia.Desktop.Views;

namespace BelneNia.Tests.Desktop;

/// <summary>The Apps page (several apps through the tunnel), one test per job.</summary>
[Collection("Desktop")]
public sealed class ConnectionsTests
{
    /// <summary>
    /// Replaces the whole saved list; the tuples' order becomes the cards' order, so Cards(d)[0] is
    /// the first tuple's game.
    /// </summary>
    private static void Apps(AppPrefs p, params (int id, bool on, bool auto)[] apps) =>
        p.ConnectionApps = apps.Select(a => new ConnAppPref { GameId = a.id, Enabled = a.on, Auto = a.auto }).ToList();

    /// <summary>
    /// maxApps and engine pass straight to Desk.StartAsync: 0 means the account has no plan, and
    /// engine starts the worker that serves the engine pipe.
    /// </summary>
    private static async Task<Desk> OpenAsync(int maxApps = 0, bool engine = false, params (int, bool, bool)[] apps)
    {
        var d = await Desk.StartAsync(maxApps, engine, p => Apps(p, apps));
        try
        {
            Desk.Click(d.Home.FindControl<Button>("NavApps")!);
            // The power switch and one per card, once laid out.
            await Desk.Until(() => d.Apps.GetVisualDescendants().OfType<ToggleSwitch>().Count() == apps.Length + 1);
            return d;
        }
        catch
        {
            // If the page never lays out, the desk is disposed before rethrowing, so its backend,
            // worker and window do not run on into the next test.
            await d.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Each card is a ContentControl whose Content is its ConnAppItem; OfType skips any other child
    /// of the panel.
    /// </summary>
    private static List<ConnAppItem> Cards(Desk d) => d.Apps.FindControl<WrapPanel>("AppsPanel")!.Children
        .OfType<ContentControl>().Select(c => c.Content).OfType<ConnAppItem>().ToList();

    /// <summary>
    /// Finds the container whose Content is this exact card, then its first visual descendant of
    /// type T that passes which (any, when which is null); First throws when nothing matches.
    /// </summary>
    private static T In<T>(Desk d, ConnAppItem card, Func<T, bool>? which = null) where T : Control =>
        d.Apps.FindControl<WrapPanel>("AppsPanel")!.Children.OfType<ContentControl>().First(c => c.Content == card)
            .GetVisualDescendants().OfType<T>().First(which ?? (_ => true));

    private static string? Text(Desk d, string name) => d.Apps.FindControl<TextBlock>(name)!.Text;
    private static string? Footer(Desk d) => d.Home.FindControl<TextBlock>("FooterText")!.Text;

    [AvaloniaFact]
    public async Task An_app_is_added_from_the_catalog_by_search()
    {
        await using var d = await OpenAsync();
        // Typing part of a name filters the catalog list; the test waits for a single match before
        // selecting, so the selection lands on that entry.
        d.Apps.FindControl<TextBox>("AddSearch")!.Text = "naveg";
        var list = d.Apps.FindControl<ListBox>("AddList")!;
        await Desk.Until(() => list.ItemCount == 1);
        list.SelectedItem = list.Items[0];
        // Selecting the entry adds it as a new card, switched off. AppPrefs.Load reads the file
        // again, so the assert sees what was saved: game 20.
        await Desk.Until(() => Cards(d).Any(c => c.Name == "Navegador Teste" && !c.Enabled));
        Assert.Contains(AppPrefs.Load().ConnectionApps, p => p.GameId == 20);
    }

    [AvaloniaFact]
    public async Task An_app_is_removed_from_the_list()
    {
        await using var d = await OpenAsync(0, false, (10, true, false), (11, false, false));
        // Card 1 is game 11; its remove button is told apart by the "remove" class.
        Desk.Click(In<Button>(d, Cards(d)[1], b => b.Classes.Contains("remove")));
        await Desk.Until(() => Cards(d).Count == 1);
        // Only game 10 is left in the saved list.
        Assert.Equal([10], AppPrefs.Load().ConnectionApps.Select(p => p.GameId));
    }

    [AvaloniaFact]
    public async Task A_one_app_plan_switches_apps_in_turn()
    {
        // With maxApps 0 the account has no plan, and the page lets one app be on at a time.
        await using var d = await OpenAsync(0, false, (10, true, false), (11, false, false));
        var (arena, reino) = (Cards(d)[0], Cards(d)[1]);
        Desk.Click(In<ToggleSwitch>(d, reino));
        // Switching the second app on turns the first one off in the same step instead of being
        // refused.
        await Desk.Until(() => reino.Enabled && !arena.Enabled);
        Assert.StartsWith("Seu plano conecta um app por vez: agora vai Reino Teste.", Footer(d));
    }

    [AvaloniaFact]
    public async Task The_plan_limit_keeps_an_app_off()
    {
        // A 2-app plan with two apps already on, so switching on the third is one too many.
        await using var d = await OpenAsync(2, false, (10, true, false), (11, true, false), (20, false, false));
        var extra = Cards(d)[2];
        var toggle = In<ToggleSwitch>(d, extra);
        Desk.Click(toggle);
        await Desk.Until(() => Footer(d) == "Seu plano conecta até 2 apps ao mesmo tempo. Desligue um para ligar outro.");
        Assert.False(extra.Enabled);
        // Click flipped the switch on before raising the event, so seeing it false shows the page
        // put it back when it refused.
        Assert.False(toggle.IsChecked);
    }

    [AvaloniaFact]
    public async Task An_automatic_app_switches_on_when_its_process_opens()
    {
        await using var d = await OpenAsync(0, false, (11, false, false));
        var reino = Cards(d)[0];
        // The mode button switches the card to automatic, and its text changes at once, without a
        // wait.
        Desk.Click(In<Button>(d, reino, b => b.Classes.Contains("mode")));
        Assert.Equal("Automático", reino.ModeText);

        // A process under the game's name, as ReinoTeste.exe would be on Windows.
        var exe = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ReinoTeste");
        // A link, not a copy: a file just written can't be run at once while another thread forks.
        File.CreateSymbolicLink(exe, "/bin/sleep");
        // sleep 30 keeps the process alive for the page's process watch to notice it; Kill in
        // finally ends it even when the wait fails.
        using var game = Process.Start(exe, "30");
        try { await Desk.Until(() => reino.Enabled); }
        finally { game.Kill(); }
        // Single: the list still holds one app, and its automatic switch-on was saved.
        Assert.True(AppPrefs.Load().ConnectionApps.Single().Enabled);
    }

    [AvaloniaFact]
    public async Task A_server_is_picked_per_app()
    {
        await using var d = await OpenAsync(0, false, (10, true, false));
        var arena = Cards(d)[0];
        Desk.Click(In<Button>(d, arena, b => b.Classes.Contains("server")));
        // The server menu opens as a popup, so items are searched under the whole window and
        // matched by a TextBlock inside the header panel.
        MenuItem? Item() => d.Win.GetVisualDescendants().OfType<MenuItem>()
            .FirstOrDefault(m => m.Header is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "São Paulo"));
        await Desk.Until(() => Item() is not null);
        // The click is raised on the menu item itself, the same way Desk.Click raises it on a
        // button.
        Item()!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await Desk.Until(() => arena.ServerText == "São Paulo");
        // The pick is saved per app as a region id, 1 for São Paulo here.
        Assert.Equal(1, AppPrefs.Load().ConnectionApps.Single().RegionId);
    }

    [AvaloniaFact]
    public async Task The_power_switch_connects_all_apps_and_disconnects()
    {
        // A 2-app plan with the engine worker, so the power switch really connects both enabled
        // apps.
        await using var d = await OpenAsync(2, true, (10, true, false), (11, true, false));
        d.PickRelay("São Paulo");
        Desk.Click(d.Apps.FindControl<ToggleSwitch>("PowerSwitch")!);
        // The wait is raised to 40 seconds while the tunnel comes up.
        await Desk.Until(() => Text(d, "PowerLabel") == "BelneNia ligado", 40);
        Assert.Equal("2 apps via São Paulo", Text(d, "PowerSub"));
        Assert.Equal("MULTI APP · 2 DE 2", Text(d, "PlanPillText"));
        // The main app can't leave the live connection: its switch goes back on.
        var main = In<ToggleSwitch>(d, Cards(d)[0]);
        // Click flips the main app's switch off first; IsChecked true afterwards shows the page
        // turned it back on.
        Desk.Click(main);
        Assert.Equal("Arena Teste é o app principal desta conexão. Desligue o BelneNia para trocar.", Footer(d));
        Assert.True(main.IsChecked);
        Desk.Click(d.Apps.FindControl<ToggleSwitch>("PowerSwitch")!);
        await Desk.Until(() => Text(d, "PowerLabel") == "BelneNia desligado");
    }

    [AvaloniaFact]
    public async Task The_plan_pill_and_the_upsell_offer_the_multi_app_plan()
    {
        await using var d = await OpenAsync(0, false, (10, true, false));
        Assert.Equal("1 APP POR VEZ", Text(d, "PlanPillText"));
        Assert.True(d.Apps.FindControl<Border>("UpsellBox")!.IsVisible);
        // The local functions query again on every poll, since the button and the dialog appear
        // only later.
        Button? Upsell() => d.Apps.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == "Ver plano Multi App");
        await Desk.Until(() => Upsell() is not null);
        Desk.Click(Upsell()!);
        // The offer opens as a NoticeDialog owned by the main window and is matched by its title.
        NoticeDialog? Offer() => d.Win.OwnedWindows.OfType<NoticeDialog>()
            .FirstOrDefault(w => w.FindControl<TextBlock>("TitleText")!.Text == "Plano Multi App");
        await Desk.Until(() => Offer() is not null);
        Desk.Click(Offer()!.FindControl<Button>("CancelButton")!);
        // Cancel closes the dialog, so it leaves OwnedWindows and Offer returns null.
        await Desk.Until(() => Offer() is null);
    }

    [AvaloniaFact]
    public async Task The_traffic_table_shows_each_app_while_connected()
    {
        await using var d = await OpenAsync(1, true, (10, true, false));
        d.PickRelay("São Paulo");
        var table = d.Apps.FindControl<ItemsControl>("TrafficList")!;
        // Before connecting, the table shows its empty-state text.
        Assert.True(Text(d, "TableEmpty") is not null && d.Apps.FindControl<TextBlock>("TableEmpty")!.IsVisible);
        Desk.Click(d.Apps.FindControl<ToggleSwitch>("PowerSwitch")!);
        // One enabled app gives one row once connected; each row is a TrafficRow naming the app
        // and its relay.
        await Desk.Until(() => table.ItemCount == 1, 40);
        var row = (TrafficRow)table.Items[0]!;
        Assert.Equal(("Arena Teste", "São Paulo"), (row.Name, row.Relay));
        Assert.False(d.Apps.FindControl<TextBlock>("TableEmpty")!.IsVisible);
    }
}
