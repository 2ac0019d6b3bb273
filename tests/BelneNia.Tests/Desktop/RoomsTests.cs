/*
 * Exercises the Rooms page through real clicks on a logged-in MainWindow, while separate API
 * clients play the other accounts and check what the backend stored. OpenRoomsAsync is the common
 * entry: it signs the seeded user in, starts recording every footer text into _footer, and returns
 * the RoomsView hosted by HomeView. Rooms, memberships and settings a test needs up front are
 * created through the API before the page opens, so they are already there when it loads. Member
 * actions go through MemberButton, ModerateAsync and ConfirmAsync, which find buttons by Tag and
 * bound row, then click OK on the window's owned dialog.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Desktop;
using BelneNia.Desktop.Views;
using Microsoft.AspNetCore.Builder;
using static BelneNia.Tests.Desktop.Desk;

namespace BelneNia.Tests.Desktop;

/// <summary>The Rooms page, reached from HomeView after login, against the in-process backend stand-in.
/// The second member, where a job needs one, talks to the stand-in through the API client.</summary>
[Collection("Desktop")]
public sealed class RoomsViewTests : StandInTests
{
    private const string Email = "teste@belnenia.local";
    private const string Password = "belnenia123";
    /// <summary>
    /// Every footer text seen since the rooms page opened, in order; later messages overwrite the
    /// footer before a test could read it, so the history is kept here.
    /// </summary>
    private readonly List<string> _footer = [];

    private static T Named<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    /// <summary>Logs the seeded user in through MainWindow and opens "Salas" from the side bar;
    /// every footer text from then on is kept (other parts of HomeView write there too).</summary>
    private async Task<(MainWindow, RoomsView)> OpenRoomsAsync()
    {
        var win = new MainWindow(startInTray: false);
        win.Show();
        await win.StartAsync();
        var login = Assert.IsType<LoginView>(win.Content);
        Named<TextBox>(login, "EmailBox").Text = Email;
        Named<TextBox>(login, "PasswordBox").Text = Password;
        Click(Named<Button>(login, "SubmitButton"));
        await Until(() => win.Content is HomeView);
        var home = (HomeView)win.Content!;
        // Subscribed only after login, so messages from the login itself never reach _footer.
        Named<TextBlock>(home, "FooterText").PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty && e.NewValue is string text) _footer.Add(text);
        };
        Click(Named<Button>(home, "NavRooms"));
        // No wait after the click: the hosted content must already be the RoomsView once NavRooms
        // has been clicked.
        return (win, Assert.IsType<RoomsView>(Named<ContentControl>(home, "RoomsHost").Content));
    }

    /// <summary>
    /// Matches any recorded text, so a message already replaced still counts; only the prefix is
    /// compared because some messages carry more after the tested part.
    /// </summary>
    private Task FooterShows(string start) => Until(() => _footer.Any(f => f.StartsWith(start)));

    private async Task<BelneNiaApiClient> FriendAsync(string name = "Amigo")
    {
        var api = new BelneNiaApiClient(_url);
        // The e-mail is built from the lowercased name, so each distinct name is a separate
        // account; the token is stored on the client so its later calls run as that user. The
        // caller disposes the client.
        api.AccessToken = (await api.RegisterAsync(name.ToLowerInvariant() + "@belnenia.local", "senha-amigo", name)).AccessToken;
        return api;
    }

    private async Task<BelneNiaApiClient> MeAsync()
    {
        var api = new BelneNiaApiClient(_url);
        // Signs the API in as the same seeded user the UI logs in with, so rooms it creates belong
        // to the account the page shows.
        api.AccessToken = (await api.LoginAsync(Email, Password)).AccessToken;
        return api;
    }

    private static IEnumerable<RoomListItem> Listed(RoomsView rooms) =>
        Named<ListBox>(rooms, "RoomList").Items.Cast<RoomListItem>();

    /// <summary>
    /// Searches the realized visual tree of the member list, so it returns null until the rows are
    /// laid out; callers wait for a non-null, visible button. A button is matched by its Tag, the
    /// action, and by the Name of the row it is bound to.
    /// </summary>
    private static Button? MemberButton(RoomsView rooms, string member, string action) =>
        Named<ItemsControl>(rooms, "MemberList").GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Tag as string == action && (b.DataContext as MemberRow)?.Name == member);

    private static async Task ConfirmAsync(Window owner)
    {
        // Waits for a NoticeDialog owned by the window, then clicks OK on the last of them.
        await Until(() => owner.OwnedWindows.OfType<NoticeDialog>().Any());
        Click(owner.OwnedWindows.OfType<NoticeDialog>().Last().OkButton);
    }

    /// <summary>Picks an action from a member's "⋯" menu and confirms it.</summary>
    private static async Task ModerateAsync(Window owner, RoomsView rooms, string member, string action)
    {
        // Single: each member row must hold exactly one button carrying a MenuFlyout, and the test
        // fails on none or more.
        var menu = Named<ItemsControl>(rooms, "MemberList").GetVisualDescendants().OfType<Button>()
            .Single(b => b.Flyout is MenuFlyout && (b.DataContext as MemberRow)?.Name == member);
        // The flyout is opened first, as a user would, and the chosen item is then picked by its
        // Tag among the MenuItems.
        menu.Flyout!.ShowAt(menu);
        ((MenuFlyout)menu.Flyout).Items.OfType<MenuItem>().Single(i => i.Tag as string == action)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await ConfirmAsync(owner);
    }

    [AvaloniaFact]
    public async Task The_list_shows_my_rooms_as_cards_with_the_plan_limits()
    {
        using var friend = await FriendAsync();
        var theirs = await friend.CreateRoomAsync(new CreateRoomRequest("Sala do Amigo", Mode: RoomMode.Host));
        using (var me = await MeAsync())
        {
            await me.CreateRoomAsync(new CreateRoomRequest("Minha Sala", Mode: RoomMode.Host));
            await me.JoinRoomAsync(new JoinRoomRequest(theirs.Code));
        }

        var (_, rooms) = await OpenRoomsAsync();
        // Two cards: the friend's room this user joined and the one it created.
        await Until(() => Listed(rooms).Count() == 2);
        // With one room created the limit reads one used of one, and the upsell box shows
        // alongside it.
        Assert.Equal("host 1/1", Named<TextBlock>(rooms, "LimitText").Text);
        Assert.True(Named<Border>(rooms, "UpsellBox").IsVisible);
        // Only the owned room carries a badge; the joined room, listed first, has an empty one.
        Assert.Equal(new[] { "", "DONO" }, Listed(rooms).Select(r => r.Badge));
        // Waiting on the rendered TextBlocks proves both names reach the cards on screen, not only
        // the bound items.
        await Until(() => Named<ListBox>(rooms, "RoomList").GetVisualDescendants().OfType<TextBlock>()
            .Count(t => t.Text is "Sala do Amigo" or "Minha Sala") == 2);
    }

    [AvaloniaFact]
    public async Task Create_makes_a_free_host_room_and_keeps_relay_mode_for_plans()
    {
        var (_, rooms) = await OpenRoomsAsync();
        // The limit text is awaited first so the page has loaded the account before the mode
        // option is checked.
        await Until(() => Named<TextBlock>(rooms, "LimitText").Text == "host 0/1");
        Assert.False(Named<RadioButton>(rooms, "ModeBelneNia").IsEnabled);

        Named<TextBox>(rooms, "CreateName").Text = "Squad";
        Named<TextBox>(rooms, "CreatePorts").Text = "25565, 2456-2458";
        Click(Named<Button>(rooms, "CreateSubmit"));
        await Until(() => Listed(rooms).Any(r => r.Name == "Squad"));

        await FooterShows("Squad criada.");
        Assert.Equal("PELO HOST", Named<TextBlock>(rooms, "ModePillText").Text);
        // Ports come back sorted and joined with a comma and space: "25565, 2456-2458" reads back
        // as "2456-2458, 25565", the range ordered by its start.
        Assert.Equal("2456-2458, 25565", Named<TextBox>(rooms, "PortsBox").Text);
        // The create button turns off once the one allowed host room exists.
        Assert.False(Named<Button>(rooms, "CreateButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task Join_by_code_needs_the_password_and_waits_for_the_owners_approval()
    {
        using var friend = await FriendAsync();
        var room = await friend.CreateRoomAsync(new CreateRoomRequest("Com Senha", "segredo", Mode: RoomMode.Host));
        // Approval is switched on through the API, so even the right password leaves this user
        // pending.
        await friend.UpdateRoomAsync(room.Id, new UpdateRoomRequest(RequireApproval: true));
        var (_, rooms) = await OpenRoomsAsync();

        Named<TextBox>(rooms, "JoinCode").Text = room.Code;
        Named<TextBox>(rooms, "JoinPassword").Text = "errada";
        Click(Named<Button>(rooms, "JoinSubmit"));
        await Until(() => Named<TextBlock>(rooms, "JoinError").IsVisible);
        Assert.Equal("Senha da sala incorreta.", Named<TextBlock>(rooms, "JoinError").Text);

        Named<TextBox>(rooms, "JoinPassword").Text = "segredo";
        Click(Named<Button>(rooms, "JoinSubmit"));
        // The joined room appears with a pending badge rather than as a full membership.
        await Until(() => Listed(rooms).Any(r => r.Badge == "PENDENTE"));
        await FooterShows("Pedido enviado para Com Senha");
        Assert.Equal("Esperando o dono aprovar", Named<TextBlock>(rooms, "LanSub").Text);
    }

    [AvaloniaFact]
    public async Task The_owner_approves_bans_and_unbans_a_member()
    {
        using var me = await MeAsync();
        var room = await me.CreateRoomAsync(new CreateRoomRequest("Moderada", Mode: RoomMode.Host));
        // Approval goes on before the friend joins, so the friend arrives as a request the owner
        // must act on.
        await me.UpdateRoomAsync(room.Id, new UpdateRoomRequest(RequireApproval: true));
        using var friend = await FriendAsync();
        await friend.JoinRoomAsync(new JoinRoomRequest(room.Code));
        var (win, rooms) = await OpenRoomsAsync();

        await Until(() => MemberButton(rooms, "Amigo", "approve") is { IsVisible: true });
        Click(MemberButton(rooms, "Amigo", "approve")!);
        // Once approved, the room counts two members, none of them online.
        await Until(() => Named<TextBlock>(rooms, "OnlineText").Text == "0 de 2");

        await ModerateAsync(win, rooms, "Amigo", "ban");
        await Until(() => MemberButton(rooms, "Amigo", "unban") is { IsVisible: true });
        // After the ban the friend no longer lists the room, while the owner still sees a row with
        // an unban button.
        Assert.Empty((await friend.GetRoomsAsync()).Rooms);

        Click(MemberButton(rooms, "Amigo", "unban")!);
        // Unbanning removes the row rather than restoring membership: only the owner is left, one
        // item.
        await Until(() => Named<ItemsControl>(rooms, "MemberList").Items.Count == 1);
    }

    [AvaloniaFact]
    public async Task The_owner_rejects_a_request_kicks_a_member_and_passes_the_room()
    {
        using var me = await MeAsync();
        var room = await me.CreateRoomAsync(new CreateRoomRequest("Moderada", Mode: RoomMode.Host));
        using var friend = await FriendAsync();
        using var heir = await FriendAsync("Beto");
        using var asker = await FriendAsync("Caio");
        await friend.JoinRoomAsync(new JoinRoomRequest(room.Code));
        await heir.JoinRoomAsync(new JoinRoomRequest(room.Code));
        // Approval goes on only after two have joined, so just the third account, the asker, is
        // left pending.
        await me.UpdateRoomAsync(room.Id, new UpdateRoomRequest(RequireApproval: true));
        await asker.JoinRoomAsync(new JoinRoomRequest(room.Code));
        var (win, rooms) = await OpenRoomsAsync();
        var members = Named<ItemsControl>(rooms, "MemberList");

        await Until(() => MemberButton(rooms, "Caio", "reject") is { IsVisible: true });
        Click(MemberButton(rooms, "Caio", "reject")!);
        // Four rows before, owner, two members and the pending asker; rejecting leaves three, and
        // the asker no longer sees the room.
        await Until(() => members.Items.Count == 3);
        Assert.Empty((await asker.GetRoomsAsync()).Rooms);

        await ModerateAsync(win, rooms, "Amigo", "kick");
        // Kicking the first member drops the count from three to two.
        await Until(() => members.Items.Count == 2);
        Assert.Empty((await friend.GetRoomsAsync()).Rooms);

        await ModerateAsync(win, rooms, "Beto", "owner");
        // After handing the room over, the owner settings hide and the leave button shows for the
        // former owner, while the heir reads IsOwner true from the API.
        await Until(() => !Named<Border>(rooms, "OwnerSettings").IsVisible && Named<Button>(rooms, "LeaveButton").IsVisible);
        Assert.True((await heir.GetRoomAsync(room.Id)).IsOwner);
    }

    [AvaloniaFact]
    public async Task Owner_settings_lock_ask_approval_open_the_network_with_a_warning_and_set_and_remove_the_password()
    {
        using var me = await MeAsync();
        var room = await me.CreateRoomAsync(new CreateRoomRequest("Ajustes", Mode: RoomMode.Host));
        var (win, rooms) = await OpenRoomsAsync();
        await Until(() => Named<TextBlock>(rooms, "RoomName").Text == "Ajustes");

        Click(Named<ToggleSwitch>(rooms, "LockSwitch"));
        Click(Named<ToggleSwitch>(rooms, "ApprovalSwitch"));
        Click(Named<ToggleSwitch>(rooms, "OpenSwitch"));
        // One dialog is answered after the three switches, and the network warning then appears;
        // all three settings are then read back from the server.
        await ConfirmAsync(win);
        await Until(() => Named<Border>(rooms, "OpenWarning").IsVisible);
        var saved = await me.GetRoomAsync(room.Id);
        Assert.True(saved.Locked && saved.RequireApproval && saved.OpenMode);

        var box = Named<TextBox>(rooms, "PasswordBox");
        box.Text = "segredo";
        // The save button is found among the password box's DockPanel siblings by its caption.
        Click(((DockPanel)box.Parent!).Children.OfType<Button>().Single(b => b.Content as string == "Salvar"));
        // Saving clears the box and changes the label to say a password is set.
        await Until(() => Named<TextBlock>(rooms, "PasswordLabel").Text == "Senha da sala (tem senha)" && box.Text == "");
        Assert.True((await me.GetRoomAsync(room.Id)).HasPassword);

        Click(Named<Button>(rooms, "RemovePasswordButton"));
        await Until(() => Named<TextBlock>(rooms, "PasswordLabel").Text == "Senha da sala (sem senha)");
        // With no password left the remove button hides.
        Assert.False(Named<Button>(rooms, "RemovePasswordButton").IsVisible);
        Assert.False((await me.GetRoomAsync(room.Id)).HasPassword);
    }

    [AvaloniaFact]
    public async Task The_code_and_my_ip_are_copied()
    {
        using var me = await MeAsync();
        var room = await me.CreateRoomAsync(new CreateRoomRequest("Copiar", Mode: RoomMode.Host));
        var (win, rooms) = await OpenRoomsAsync();
        var ip = Named<TextBlock>(rooms, "MyIp");
        await Until(() => ip.Text == room.MyIp);

        // The code's copy button sits two panels above the code text, the IP's next to its text;
        // each copy writes the footer and puts the value on the window's clipboard.
        Click(((Panel)Named<TextBlock>(rooms, "RoomCode").Parent!.Parent!).Children.OfType<Button>().Single());
        await FooterShows("Código da sala copiado: " + room.Code);
        Assert.Equal(room.Code, await win.Clipboard!.GetTextAsync());
        Click(((Panel)ip.Parent!).Children.OfType<Button>().Single());
        await FooterShows("Seu IP na sala copiado: " + room.MyIp);
        Assert.Equal(room.MyIp, await win.Clipboard!.GetTextAsync());
    }

    [AvaloniaFact]
    public async Task The_room_lan_opens_on_my_pc_through_the_service_and_closes()
    {
        // This test starts through Desk with the engine running, since the LAN is opened through
        // the service, and reaches the page from that home view.
        await using var d = await Desk.StartAsync(engine: true);
        Click(d.Home.FindControl<Button>("NavRooms")!);
        var rooms = (RoomsView)d.Home.FindControl<ContentControl>("RoomsHost")!.Content!;
        await Until(() => Named<TextBlock>(rooms, "LimitText").Text == "host 0/1");
        Named<TextBox>(rooms, "CreateName").Text = "LAN";
        Click(Named<Button>(rooms, "CreateSubmit"));
        var lan = Named<ToggleSwitch>(rooms, "LanSwitch");
        // Waits until the new room is shown in the detail and its LAN switch can be used.
        await Until(() => Named<TextBlock>(rooms, "RoomName").Text == "LAN" && lan.IsEnabled);

        Click(lan);
        await Until(() => Named<TextBlock>(rooms, "LanLabel").Text == "Sala aberta no seu PC", 40);
        Assert.True(lan.IsChecked);
        Assert.Equal("Esperando os amigos entrarem", Named<TextBlock>(rooms, "LanSub").Text);
        Assert.Equal("Seu PC (host)", Named<TextBlock>(rooms, "RelayText").Text);
        // With only the creator in the room and the LAN open, one of one member counts as online.
        Assert.Equal("1 de 1", Named<TextBlock>(rooms, "OnlineText").Text);

        Click(lan);
        // Clicking again closes it; both the label and the unchecked switch are awaited.
        await Until(() => Named<TextBlock>(rooms, "LanLabel").Text == "Sala fechada" && lan.IsChecked == false);
        Assert.Equal("Ligue para os amigos conseguirem entrar", Named<TextBlock>(rooms, "LanSub").Text);
    }

    [AvaloniaFact]
    public async Task Ports_are_saved_in_canonical_form_and_a_typo_is_refused()
    {
        using var me = await MeAsync();
        var room = await me.CreateRoomAsync(new CreateRoomRequest("Portas", AllowedPorts: "25565", Mode: RoomMode.Host));
        var (_, rooms) = await OpenRoomsAsync();
        var box = Named<TextBox>(rooms, "PortsBox");
        await Until(() => box.Text == "25565");
        // The save button is the only button in the ports box's DockPanel.
        var save = ((DockPanel)box.Parent!).Children.OfType<Button>().Single();

        box.Text = "2556a";
        Click(save);
        await FooterShows("Porta inválida: 2556a.");
        // The refused value leaves the stored ports unchanged on the server.
        Assert.Equal("25565", (await me.GetRoomAsync(room.Id)).AllowedPorts);

        box.Text = "27000-27100";
        Click(Named<WrapPanel>(rooms, "Presets").Children.OfType<Button>().Single(c => c.Content as string == "CS 1.6 / Source"));
        Assert.Equal("27000-27100", box.Text);
        box.Text = "27015,7777";
        Click(save);
        // Saving canonicalizes: "27015,7777" comes back sorted as "7777, 27015", and the server
        // stores that same string.
        await Until(() => box.Text == "7777, 27015");
        Assert.Equal("7777, 27015", (await me.GetRoomAsync(room.Id)).AllowedPorts);
    }

    [AvaloniaFact]
    public async Task A_member_leaves_a_room_and_the_owner_deletes_one()
    {
        using var friend = await FriendAsync();
        var theirs = await friend.CreateRoomAsync(new CreateRoomRequest("Do Amigo", Mode: RoomMode.Host));
        using (var me = await MeAsync())
        {
            await me.JoinRoomAsync(new JoinRoomRequest(theirs.Code));
            await me.CreateRoomAsync(new CreateRoomRequest("Minha", Mode: RoomMode.Host));
        }
        var (win, rooms) = await OpenRoomsAsync();
        // The page opens on the friend's room, so Leave applies to it.
        await Until(() => Named<TextBlock>(rooms, "RoomName").Text == "Do Amigo");

        Click(Named<Button>(rooms, "LeaveButton"));
        await ConfirmAsync(win);
        await Until(() => Listed(rooms).Count() == 1 && Named<TextBlock>(rooms, "RoomName").Text == "Minha");
        // Only the own room remains and is selected, and the friend's room is down to one member,
        // its owner.
        Assert.Equal(1, (await friend.GetRoomAsync(theirs.Id)).Members.Count);

        // The delete button has no name, so it is found by caption inside the detail panel.
        Click(Named<StackPanel>(rooms, "DetailPanel").GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content as string == "Excluir sala"));
        await ConfirmAsync(win);
        // With the last room gone the list is empty and the detail panel hides.
        await Until(() => !Listed(rooms).Any() && !Named<StackPanel>(rooms, "DetailPanel").IsVisible);
        await FooterShows("Sala excluída.");
    }
}
