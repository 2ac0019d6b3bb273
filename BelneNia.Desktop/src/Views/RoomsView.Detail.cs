/*
 * Renders and drives the detail pane of the selected room in the rooms view. ApplyLan combines the
 * engine's room status (Lan) with the room data (_room) to paint the Conectado switch, labels,
 * host info, connection details and member presence. Click handlers call either the engine or the
 * API through the IRoomsHost, then repaint with ShowRoom or ApplyLan and report the outcome in the
 * host footer. The state they share is _room, _selectedId, _members and _busy. Lan_Click sets
 * _busy and repaints before awaiting the engine, so the switch stays disabled until the finally
 * block clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BelneNia.Core;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Rooms;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>Quem hospeda a tela de salas (normalmente a HomeView).</summary>
public interface IRoomsHost
{
    BelneNiaApiClient Api { get; }
    IEngineClient? Engine { get; }
    Window? OwnerWindow { get; }
    int? RegionId { get; }
    /// <summary>
    /// Handlers here pass error=true for failures and ok=true for confirmations.
    /// </summary>
    void Footer(string message, bool error = false, bool ok = false);
}

/// <summary>Aba "Rede Virtual": a LAN BYD no primeiro plano — sala, senha, porta,
/// cabine, membros e IP na sala, com interruptor Conectado e igual ao das outras abas.</summary>
public partial class RoomsView : UserControl
{
    /// <summary>Pinta a seção: o interruptor, o aviso e a sala aberta no seu PC.</summary>
    private void ApplyLan()
    {
        var lan = Lan;
        var room = _room;
        // With no room selected, nothing is painted and the controls keep whatever they last
        // showed.
        if (room == null) return;
        // inRoom covers every engine state other than Idle for this room, connecting included. on is
        // true only once the engine reports Connected, so labels can tell "entering" apart from
        // "on".
        var inRoom = lan.RoomId == room.Id && lan.State != RoomState.Idle;
        var on = inRoom && lan.State == RoomState.Connected;
        // otherRoom means the engine is busy with a different room, which the subtitle names so
        // the user knows which LAN they are in.
        var otherRoom = lan.State != RoomState.Idle && lan.RoomId != room.Id;
        var hosting = room.Mode == "host";
        // A guest can't start a host-mode room while its owner is offline. The !inRoom term still
        // lets a guest who is already in that LAN switch it off.
        var hostOffline = hosting && !room.IsOwner && !room.HostOnline && !inRoom;

        LanSwitch.IsChecked = inRoom;
        // The switch is enabled only when no engine call is running, my membership is active with
        // an assigned IP, the host is not offline, and my own member row is not over the limit.
        // The pattern `is not { OverLimit: true }` also passes when no member is marked IsMe.
        LanSwitch.IsEnabled = !_busy && room.MyState == "active"
            && room.MyIp != null
            && !hostOffline
            && room.Members.FirstOrDefault(m => m.IsMe) is not { OverLimit: true };
        // The owner of a host-mode room gets open/closed wording, and everyone else gets on/off.
        // For example, inRoom true with on false gives "Entrando…" or "Abrindo…".
        LanLabel.Text = !hosting || !room.IsOwner
            ? (on ? "LAN ligada" : !inRoom ? "LAN desligada" : "Entrando…")
            : (on ? "Sala aberta no seu PC" : !inRoom ? "Sala fechada" : "Abrindo…");
        // The subtitle is chosen in priority order: pending approval first. When not on, it tries
        // the engine message while entering, then the other room's name, then the host being
        // offline, then the owner prompt, then the guest prompt. When on, LinkText describes the
        // link.
        LanSub.Text = room.MyState == "pending"
            ? "Esperando o dono aprovar"
            : !on
                ? (inRoom && lan.Message is { Length: > 0 } m ? m
                    : otherRoom ? "Você está na LAN de " + lan.RoomName
                    : hostOffline ? room.OwnerName + " ainda não abriu a sala"
                    : hosting && room.IsOwner ? "Ligue para os amigos conseguirem entrar"
                    : "Ligue para entrar na rede da sala")
                : LinkText(lan);
        LanLabel.Foreground = Palette.Brush(on ? "Accent" : "Text");

        HostInfo.IsVisible = hosting;
        if (hosting)
        {
            // The host box is filled only for host-mode rooms. Otherwise it is hidden and keeps
            // its old text.
            var (title, text) = HostInfoTexts(room, lan, on);
            HostInfoTitle.Text = title;
            HostInfoText.Text = text;
        }

        MyIp.Text = room.MyIp ?? "—";
        RelayTitle.Text = hosting ? "CONEXÃO" : "SERVIDOR DA SALA";
        // The connection text is keyed by lan.Link. Any other link value falls back to the relay
        // name, or a dash when there is none.
        RelayText.Text = on
            ? lan.Link switch
            {
                "hub" => "Seu PC (host)",
                "direct" => "Direto no host",
                "fallback" => "Reserva BelneNia",
                _ => lan.RelayName ?? "—"
            }
            : "—";
        RelaySub.IsVisible = on && hosting;
        // This text is computed even when hidden. It is visible only when on and hosting, so in
        // practice only the "hub" and "direct" branches are seen by the host side.
        RelaySub.Text = lan.Link switch
        {
            "hub" => $"{lan.HubDirect} direto" + (lan.HubUplink ? " · ponte com o BelneNia ligada" : ""),
            "fallback" => $"via {lan.RelayName} · banda limitada",
            "direct" => lan.RelayRttMs is { } r ? $"{r:0} ms até o host" : "conectado",
            _ => ""
        };
        // "N0" prints the blocked count as a whole number with the current culture's group
        // separators.
        BlockedText.Text = on ? lan.Blocked.ToString("N0") : "—";

        // Presença: os conectados de verdade — o que o app vê no "peers" do motor.
        var peers = on
            ? (lan.Peers ?? Array.Empty<RoomPeerStat>()).ToDictionary(p => p.Ip)
            : new Dictionary<string, RoomPeerStat>();
        foreach (var row in _members)
            row.SetStat(row.Dto.Ip != null && peers.TryGetValue(row.Dto.Ip, out var peer) ? peer : null, on);
        var activeCount = room.Members.Count(m => m.State == "active");
        var onlineCount = room.Members.Count(m => m.IsMe ? on : m.Ip != null && peers.ContainsKey(m.Ip));
        OnlineText.Text = $"{onlineCount} de {activeCount}";
        HowTo.IsVisible = room.MyState == "active";
    }

    /// <summary>A linha sob o interruptor: como a ligação com a sala está feita.</summary>
    private static string LinkText(RoomStatus lan)
    {
        // RTT is shown only when known, and the "0" format rounds to whole milliseconds, so 23.6
        // becomes " · 24 ms".
        var latency = lan.RelayRttMs is { } ms ? $" · {ms:0} ms" : "";
        // For "hub" the wording follows HubDirect: 0 waits for friends, 1 uses the singular, and
        // any other count the plural.
        return lan.Link switch
        {
            "hub" when lan.HubDirect == 0 => "Esperando os amigos entrarem",
            "hub" when lan.HubDirect == 1 => "1 amigo ligado direto em você",
            "hub" => $"{lan.HubDirect} amigos ligados direto em você",
            "direct" => $"Direto no PC do host" + latency,
            "fallback" => $"Pela reserva do BelneNia ({lan.RelayName})",
            _ => lan.RelayName + " · " + (lan.RelayRttMs is { } l ? $"{l:0} ms até o servidor" : "conectado")
        };
    }

    /// <summary>
    /// Picks the host-box title and text: owners see closed or open wording by on, and open adds a
    /// sentence chosen by HubUplink. Guests see wording chosen only by room.HostOnline.
    /// </summary>
    private static (string Title, string Text) HostInfoTexts(RoomDto room, RoomStatus lan, bool on)
    {
        if (room.IsOwner)
        {
            return !on
                ? ("Seu PC é o host desta sala",
                   "Ligue a sala para os amigos entrarem (até " + room.MaxMembers + " pessoas). " +
                   "O BelneNia abre a porta no roteador sozinho quando dá; se não der, quem não ligar direto entra pela reserva do BelneNia.")
                : ("Sua sala está aberta",
                   "Deixe o BelneNia ligado enquanto os amigos jogam: se você desligar a sala ou o PC, " +
                   "ela fecha para todos. " +
                   (lan.HubUplink
                       ? "Algum amigo não conseguiu ligar direto (internet com CGNAT) e entrou pela reserva do BelneNia."
                       : "Quem não conseguir ligar direto entra pela reserva do BelneNia, sem fazer nada."));
        }
        return !room.HostOnline
            ? ("O host está offline",
               "Esta sala roda no PC de " + room.OwnerName + ". Quando ele abrir a sala, o interruptor libera.")
            : ("O host está com a sala aberta",
               "Você liga direto no PC do host. Se a sua internet não deixar (CGNAT), " +
               "entra pela reserva do BelneNia, com banda limitada.");
    }

    private void RoomList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler ignores changes made while _updatingSelection is set, non-room items and a
        // reselect of the same room, so a repaint never triggers a reload.
        if (_updatingSelection || RoomList.SelectedItem is not RoomListItem picked || picked.Id == _selectedId)
            return;
        _selectedId = picked.Id;
        // Old member rows are cleared before the fire-and-forget load, so ApplyLan does not paint
        // rows from the previous room.
        _members.Clear();
        _ = LoadRoomAsync(picked.Id);
    }

    private async void Upsell_Click(object? sender, RoutedEventArgs e)
    {
        await Browser.OpenAccountAsync(_host.Api, "/conta/planos");
    }

    /// <summary>O interruptor Conectado (mesmo do card "Rede Virtual"): entra/sai da rede da sala.</summary>
    private async void Lan_Click(object? sender, RoutedEventArgs e)
    {
        if (_room is not { } room) return;
        // The toggle has already flipped itself on click, so IsChecked holds the wanted state. It
        // is put back at once, and the switch only changes when ApplyLan repaints from the
        // engine's reported state.
        var want = LanSwitch.IsChecked ?? false;
        LanSwitch.IsChecked = !want;
        if (_engine == null)
        {
            _host.Footer("O serviço do BelneNia não está rodando. Reabra o app ou reinstale o BelneNia.", true);
            return;
        }
        // _busy disables the switch in ApplyLan for the whole engine call, which blocks double
        // clicks.
        _busy = true;
        ApplyLan();
        try
        {
            // Turning off only disconnects. The finally block still clears _busy and repaints.
            if (!want)
            {
                await _engine.DisconnectRoomAsync();
                return;
            }
            var token = _host.Api.AccessToken;
            // Connecting needs the account's access token. Without one, the user is asked to sign
            // in again and the finally block restores the switch.
            if (token == null) { _host.Footer("Entre na sua conta de novo.", true); return; }
            LanLabel.Text = "Entrando…";
            // The connect command carries the token, room id, the host's optional region, this
            // device's identity and the app version.
            var error = await _engine.ConnectRoomAsync(new RoomConnectCommand(
                token, room.Id, _host.RegionId, DeviceIdentity.Get(), AppInfo.Version));
            // The engine returns an error message on failure and null on success. Success shows
            // the room code to a hosting owner, and the room IP to everyone else.
            if (error != null) _host.Footer(error, true);
            else _host.Footer(
                room.Mode == "host" && room.IsOwner
                    ? "Sala " + room.Name + " aberta no seu PC. Mande o código " + room.Code + " para os amigos."
                    : "Você está na LAN de " + room.Name + ". Seu IP na sala: " + room.MyIp, false, true);
        }
        catch (Exception ex) { _host.Footer(ex.Message, true); }
        finally
        {
            // This runs after every path, including early returns and exceptions, so the switch is
            // never left disabled.
            _busy = false;
            ApplyLan();
        }
    }

    /// <summary>Copia com confirmação curta, no rodapé (como os outros cards).</summary>
    private async Task CopyAsync(string text, string what)
    {
        // Without a top level or clipboard, nothing is copied and no message is shown.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
            _host.Footer(what + " copiado: " + text, false, true);
        }
    }

    private async void CopyCode_Click(object? sender, RoutedEventArgs e)
    {
        if (_room is { } room) await CopyAsync(room.Code, "Código da sala");
    }

    private async void CopyMyIp_Click(object? sender, RoutedEventArgs e)
    {
        if (_room?.MyIp is { } ip) await CopyAsync(ip, "Seu IP na sala");
    }

    // --------------------------------------------------------- Membros ---

    private async void MemberAction_Click(object? sender, RoutedEventArgs e)
    {
        // Member buttons carry their action in Tag and their row in DataContext. "copy" is handled
        // locally, and every other action goes to the API.
        if (sender is not Control c || c.Tag is not string action || c.DataContext is not MemberRow row)
            return;
        if (action == "copy")
        {
            if (row.Dto.Ip is { } ip) await CopyAsync(ip, "IP de " + row.Name);
            return;
        }
        await MemberActionAsync(row, action);
    }

    private async Task MemberActionAsync(MemberRow row, string action)
    {
        if (_room is not { } room) return;
        try
        {
            // The API answers with the updated room, which is shown directly without another load.
            var updated = await _host.Api.RoomMemberActionAsync(room.Id, row.UserId, action);
            ShowRoom(updated);
        }
        catch (ApiException ex) { _host.Footer(ex.Message, true); }
    }

    // -------------------------------------------------------- Controles ---

    private async Task UpdateAsync(UpdateRoomRequest req)
    {
        if (_room is not { } room) return;
        try
        {
            // Every settings switch and password button funnels through here, and the server's
            // returned room repaints all toggles.
            var updated = await _host.Api.UpdateRoomAsync(room.Id, req);
            ShowRoom(updated);
        }
        catch (ApiException ex)
        {
            // The footer shows the API message. Other exception types are not caught here.
            _host.Footer(ex.Message, true);
            // Senha errada ao trocar a aprovação — recoloca os toggles no estado de verdade.
            ShowRoom(room);
        }
    }

    /// <summary>
    /// Each switch sends only its own field, and `== true` maps an indeterminate null to false.
    /// </summary>
    private async void Lock_Click(object? sender, RoutedEventArgs e)
        => await UpdateAsync(new UpdateRoomRequest(Locked: LockSwitch.IsChecked == true));

    private async void Approval_Click(object? sender, RoutedEventArgs e)
        => await UpdateAsync(new UpdateRoomRequest(RequireApproval: ApprovalSwitch.IsChecked == true));

    /// <summary>Modo aberto: liga nas pessoas da sala a rede inteira do host (as pastas e o
    /// controle remoto continuam bloqueados). Liga com aviso e senha, nunca sozinho.</summary>
    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        var want = OpenSwitch.IsChecked == true;
        // Confirmation is asked only when turning open mode on. Turning it off is sent straight
        // away.
        if (want && !await NoticeDialog.ConfirmAsync(_host.OwnerWindow, "Modo aberto",
                "Com o modo aberto, os membros alcançam qualquer porta dos PCs da sala " +
                "(pastas compartilhadas e área remota continuam bloqueadas). Use só com amigos de " +
                "confiança. Para a maioria dos jogos, liberar as portas do jogo basta.",
                "Ligar modo aberto", "Cancelar"))
        {
            // Declining resets the switch, because the click has already checked it.
            OpenSwitch.IsChecked = false;
            return;
        }
        await UpdateAsync(new UpdateRoomRequest(OpenMode: want));
    }

    private async void SavePassword_Click(object? sender, RoutedEventArgs e)
    {
        // An empty box is rejected, but text made only of spaces is sent as typed.
        if (string.IsNullOrEmpty(PasswordBox.Text))
        {
            _host.Footer("Digite a nova senha.", true);
            return;
        }
        await UpdateAsync(new UpdateRoomRequest(Password: PasswordBox.Text));
        // The box is cleared once UpdateAsync returns, whether the save succeeded or failed.
        PasswordBox.Text = "";
    }

    private async void RemovePassword_Click(object? sender, RoutedEventArgs e)
        => await UpdateAsync(new UpdateRoomRequest(ClearPassword: true));

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (_room is not { } room) return;
        if (!await NoticeDialog.ConfirmAsync(_host.OwnerWindow,
                "Excluir sala",
                "A sala " + room.Name + " some para todos e quem estiver na LAN cai agora. Não dá para desfazer.",
                "Excluir", "Cancelar"))
            return;
        try
        {
            // The engine leaves this room's LAN first, if it is in it, and then the server deletes
            // the room. Clearing the selection before reloading the list lets the list pick
            // afresh.
            if (Lan.RoomId == room.Id && _engine != null) await _engine.DisconnectRoomAsync();
            var done = await _host.Api.DeleteRoomAsync(room.Id);
            _host.Footer(done.Message, false, true);
            _selectedId = null;
            _room = null;
            await LoadListAsync();
        }
        catch (ApiException ex) { _host.Footer(ex.Message, true); }
    }

    private async void Leave_Click(object? sender, RoutedEventArgs e)
    {
        if (_room is not { } room) return;
        if (!await NoticeDialog.ConfirmAsync(_host.OwnerWindow,
                "Sair da sala",
                "Você sai de " + room.Name + ". Para voltar, precisa do código (e da aprovação, se a sala pedir).",
                "Sair", "Cancelar"))
            return;
        try
        {
            // Same order as delete: disconnect from this room's LAN if connected, then leave on
            // the server, then reset the selection and reload the list.
            if (Lan.RoomId == room.Id && _engine != null) await _engine.DisconnectRoomAsync();
            var done = await _host.Api.LeaveRoomAsync(room.Id);
            _host.Footer(done.Message, false, true);
            _selectedId = null;
            _room = null;
            await LoadListAsync();
        }
        catch (ApiException ex) { _host.Footer(ex.Message, true); }
    }

    /// <summary>Os botões do "+" do campo de portas: um por jogo, que soma as portas dele
    /// ao campo; se a primeira porta do jogo já está lá, não repete.</summary>
    private static void BuildPresets(WrapPanel panel, TextBox box)
    {
        // Each entry in PortPresets becomes one chip, and every click handler closes over its own
        // name and ports.
        foreach (var (name, ports) in PortPresets)
        {
            var chip = new Button
            {
                Content = name,
                Classes = { "chip" },
                Margin = new(0, 0, 6, 6),
                MinHeight = 26,
                FontSize = 11,
                Padding = new(10, 0)
            };
            // The tooltip shows the exact port text the chip will append.
            ToolTip.SetTip(chip, "Adicionar " + ports);
            chip.Click += (_, _) =>
            {
                // Valid text is normalised first, so the check and the append work on the
                // canonical form. Invalid text stays as typed (Salvar shows what is wrong).
                var current = PortSet.TryParse(box.Text, out var set, out _) ? set.ToString() : box.Text!.Trim();
                // The preset's first port (the text before any '-') is looked up in the typed
                // ranges. "27015-27030" checks 27015, also inside a typed "27000-27100".
                if (set.Contains(int.Parse(ports.Split('-')[0]))) return;
                // The preset is appended with a ", " separator, or becomes the whole text when the
                // box is blank. Example: "7777" plus "27015-27030" gives "7777, 27015-27030".
                box.Text = string.IsNullOrWhiteSpace(current) ? ports : current + ", " + ports;
            };
            panel.Children.Add(chip);
        }
    }
}
