/*
 * Shows the user's rooms in a list and the selected room's details, keeping both current by
 * polling an API through the host and by following the engine's room status. A one-second timer
 * drives the polling: each tick refreshes the engine state, every eighth tick reloads the selected
 * room and every thirtieth reloads the whole list. LoadListAsync fetches the list, applies the
 * account limits, rebuilds the list items and picks a room. It then calls LoadRoomAsync, which
 * passes the fetched room to ShowRoom. All of these share _selectedId and _room, and engine events
 * are posted onto the UI thread before they touch controls.
 */
#nullable disable

namespace BelneNia.Desktop.Views;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Rooms;

public partial class RoomsView : UserControl
{
    private readonly IRoomsHost _host;
    private readonly DispatcherTimer _timer;

    private IEngineClient? _engine;
    private RoomListResponse? _list;
    private RoomDto? _room;
    private int? _selectedId;
    private int _ticks;
    private bool _loading, _busy, _updatingSelection;

    private readonly ObservableCollection<RoomListItem> _rooms = [];
    private readonly ObservableCollection<MemberRow> _members = [];

    public RoomsView() : this(null) { }

    public RoomsView(IRoomsHost? host)
    {
        this.BuildLayout();
        _host = host!;
        RoomList.ItemsSource = _rooms;
        MemberList.ItemsSource = _members;
        BuildPresets(this.Presets, this.PortsBox);
        BuildPresets(this.CreatePresets, this.CreatePorts);

        // At one second per tick, the modulo checks in OnTick mean roughly 8 seconds between room
        // reloads and 30 seconds between list reloads.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => this.OnTick();

        // Polling runs only while the view is attached to the visual tree.
        this.AttachedToVisualTree += (_, _) => _timer.Start();
        this.DetachedFromVisualTree += (_, _) => _timer.Stop();

        if (host is not null) this.SetEngine(host.Engine);
    }

    /// <summary>
    /// Unhooking the previous engine before hooking the new one means a swap never leaves two
    /// RoomChanged handlers attached; the refresh is posted because the caller may not be on the UI
    /// thread.
    /// </summary>
    public void SetEngine(IEngineClient? engine)
    {
        if (_engine is not null) _engine.RoomChanged -= this.OnRoomChanged;
        _engine = engine;
        if (_engine is not null) _engine.RoomChanged += this.OnRoomChanged;
        Dispatcher.UIThread.Post(this.ApplyLan);
    }

    /// <summary>
    /// With no engine attached, the status reads as Idle, so the code below never has to check the
    /// engine for null.
    /// </summary>
    private RoomStatus Lan => _engine?.RoomStatus ?? RoomStatus.Idle;

    /// <summary>
    /// The event can arrive off the UI thread, so all control work is posted; the footer error is
    /// shown only when the room dropped back to Idle with an error message.
    /// </summary>
    private void OnRoomChanged(RoomStatus s)
    {
        Dispatcher.UIThread.Post(() =>
        {
            this.ApplyLan();
            if (s is { State: RoomState.Idle, IsError: true } && s.Message is { } m) _host!.Footer(m, error: true);
        });
    }

    public void Refresh() => _ = this.LoadListAsync();

    private void OnTick()
    {
        // Without a host, as with the parameterless constructor, the view never polls.
        if (!this.IsEffectivelyVisible || _host is null) return;
        _ticks++;
        this.ApplyLan();
        // At tick 120 both conditions hold, so the room and the list reload together.
        if (_ticks % 8 == 0 && _selectedId is { } id) _ = this.LoadRoomAsync(id, quiet: true);
        if (_ticks % 30 == 0) _ = this.LoadListAsync(quiet: true);
    }

    // ── Lista e detalhe ────────────────────────────────────────────────────

    private async Task LoadListAsync(bool quiet = false)
    {
        // Overlapping loads return at once; this also applies to the reload that LoadRoomAsync
        // starts on a 404.
        if (_loading) return;
        _loading = true;
        try
        {
            var list = await _host!.Api.GetRoomsAsync();
            _list = list;
            this.ApplyLimits(list.Limits);

            // The flag stays raised while the items are cleared, refilled and reselected; the
            // finally clears it if the request throws.
            _updatingSelection = true;
            _rooms.Clear();
            foreach (var r in list.Rooms) _rooms.Add(new RoomListItem(r));
            this.ListEmpty.IsVisible = _rooms.Count == 0;

            // Picks the previously selected room first, then the room the engine is currently in
            // (unless Idle), then the first room.
            var pick = _rooms.FirstOrDefault(r => r.Id == _selectedId)
                       ?? _rooms.FirstOrDefault(r => r.Id == Lan.RoomId && Lan.State != RoomState.Idle)
                       ?? _rooms.FirstOrDefault();
            this.RoomList.SelectedItem = pick;
            _updatingSelection = false;

            if (pick is null)
            {
                _selectedId = null;
                _room = null;
                this.DetailPanel.IsVisible = false;
                return;
            }
            // When the same room is still selected and already loaded, no detail request is made
            // here; the eight-tick reload keeps it current.
            if (pick.Id != _selectedId || _room is null) await this.LoadRoomAsync(pick.Id);
        }
        catch (ApiException ex) { if (!quiet) _host!.Footer(ex.Message, error: true); }
        finally { _updatingSelection = false; _loading = false; }
    }

    private void ApplyLimits(RoomLimitsDto limits)
    {
        // Example: with 1 of 1 host rooms and 0 of 3 relay rooms, canHost is false and canRelay is
        // true. A MaxRooms of 0 always makes canRelay false and shows the upsell.
        var canHost = limits.OwnedHostRooms < limits.MaxHostRooms;
        var canRelay = limits.MaxRooms > 0 && limits.OwnedRooms < limits.MaxRooms;

        this.UpsellBox.IsVisible = limits.MaxRooms == 0;
        this.CreateButton.IsEnabled = canHost || canRelay;
        ToolTip.SetTip(this.CreateButton, this.CreateButton.IsEnabled ? null
            : "Você já tem o máximo de salas. Exclua uma para criar outra.");

        this.ModeHost.IsEnabled = canHost;
        this.ModeBelneNia.IsEnabled = canRelay;
        this.ModeHostHint.Text = canHost
            ? $"Grátis, até {limits.HostMembers} pessoas. Os amigos ligam direto no seu PC, que precisa estar com a sala aberta."
            : "Você já tem uma sala pelo host.";
        this.ModeBelneNiaHint.Text = limits.MaxRooms == 0
            ? "Tudo pelo servidor BelneNia: ninguém vê o IP de ninguém e a sala funciona sem você. Vem no Multi App e no Squad."
            : canRelay
                ? $"Tudo pelo servidor BelneNia: ninguém vê o IP de ninguém e a sala funciona sem você. Até {limits.MaxMembers} pessoas."
                : $"Você já tem {limits.MaxRooms} sala(s) na rede BelneNia.";

        // A checked mode that is no longer allowed moves to the other mode, but only if that one
        // is allowed; if neither is allowed, the choice stays as it is.
        if (this.ModeHost.IsChecked == true && !canHost && canRelay)
            this.ModeBelneNia.IsChecked = true;
        if (this.ModeBelneNia.IsChecked == true && !canRelay && canHost)
            this.ModeHost.IsChecked = true;

        // With 1/1 host rooms and 0/3 relay rooms this gives "host 1/1 · BelneNia 0/3". It is
        // empty when both maxima are zero.
        var parts = new System.Collections.Generic.List<string>();
        if (limits.MaxHostRooms > 0)
            parts.Add($"host {limits.OwnedHostRooms}/{limits.MaxHostRooms}");
        if (limits.MaxRooms > 0)
            parts.Add($"BelneNia {limits.OwnedRooms}/{limits.MaxRooms}");
        this.LimitText.Text = string.Join(" · ", parts);
    }

    /// <summary>
    /// On a 404 the room is gone. The selection is cleared only if it still points at this id, and
    /// the quiet list reload then picks another room or hides the detail panel.
    /// </summary>
    private async Task LoadRoomAsync(int id, bool quiet = false)
    {
        try
        {
            var room = await _host!.Api.GetRoomAsync(id);
            // A quiet reload that comes back after another room was picked is dropped.
            if (quiet && _selectedId != id) return;
            this.ShowRoom(room);
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            if (_selectedId == id) { _selectedId = null; _room = null; }
            await this.LoadListAsync(quiet: true);
        }
        catch (ApiException ex) { if (!quiet) _host!.Footer(ex.Message, error: true); }
    }

    private void ShowRoom(RoomDto room)
    {
        // True on the first room shown and whenever the id differs from the room on display; it
        // limits the port-box overwrite and the notice to real switches.
        var selectionChanged = _room?.Id != room.Id;

        _room = room;
        _selectedId = room.Id;
        this.DetailPanel.IsVisible = true;

        this.RoomName.Text = room.Name;
        this.OwnerPill.IsVisible = room.IsOwner;

        // Qual caminho a sala usa. Sala de host é uma sala de LAN de verdade:
        // os amigos ligam direto no host, e aí tem que dizer que o host vê o IP
        // de quem entra.
        var host = room.Mode == "host";
        this.ModePill.IsVisible = true;
        this.ModePillText.Text = host ? "PELO HOST" : "REDE BELNENIA";
        this.ModePill.Background = host
            ? Infrastructure.Palette.Brush("InfoSoft")
            : Infrastructure.Palette.Brush("AccentSoft");
        this.ModePillText.Foreground = host
            ? Infrastructure.Palette.Brush("Info")
            : Infrastructure.Palette.Brush("Accent");
        this.PrivacyTitle.Text = host ? "Sala pelo host:" : "IP real escondido:";
        this.PrivacyText.Text = host
            ? " os amigos ligam direto no PC do host (o host vê o IP de quem entra)"
            : " tudo passa pelo servidor BelneNia";
        this.RoomCode.Text = room.Code;

        var meta = new System.Collections.Generic.List<string>();
        if (room.GameName is { } g) meta.Add(g);
        meta.Add($"rede {room.Subnet}");
        if (!room.IsOwner) meta.Add($"dono: {room.OwnerName}");
        meta.Add($"até {room.MaxMembers} pessoas");
        this.RoomMeta.Text = string.Join(" · ", meta);

        // Membros: atualiza no lugar para não piscar a lista
        var keep = new System.Collections.Generic.HashSet<Guid>(room.Members.Select(m => m.UserId));
        foreach (var gone in _members.Where(m => !keep.Contains(m.UserId)).ToList()) _members.Remove(gone);
        for (var i = 0; i < room.Members.Count; i++)
        {
            var dto = room.Members[i];
            var existing = _members.FirstOrDefault(m => m.UserId == dto.UserId);
            if (existing is null)
                _members.Insert(Math.Min(i, _members.Count), new MemberRow(dto, room.IsOwner));
            else
            {
                existing.Update(dto, room.IsOwner);
                var current = _members.IndexOf(existing);
                // The index check prevents a Move to a position past the end of the collection.
                if (current != i && i < _members.Count) _members.Move(current, i);
            }
        }

        this.OwnerSettings.IsVisible = room.IsOwner;
        this.LeaveButton.IsVisible = !room.IsOwner;
        this.LockSwitch.IsChecked = room.Locked;
        this.ApprovalSwitch.IsChecked = room.RequireApproval;
        this.OpenSwitch.IsChecked = room.OpenMode;
        this.OpenWarning.IsVisible = room.OpenMode;

        // Não sobrescreve o que o dono está digitando
        if (selectionChanged || !this.PortsBox.IsFocused)
            this.PortsBox.Text = room.AllowedPorts;
        this.PasswordLabel.Text = room.HasPassword ? "Senha da sala (tem senha)" : "Senha da sala (sem senha)";
        this.RemovePasswordButton.IsVisible = room.HasPassword;

        // The notice reaches the footer once per opened room, not on every reload.
        if (selectionChanged && room.Notice is { } notice) _host!.Footer(notice, false, true);

        this.ApplyLan();
    }
}
