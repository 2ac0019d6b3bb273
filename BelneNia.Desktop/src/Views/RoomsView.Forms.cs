/*
 * Runs the room forms: creating a room, joining one by code, confirming member actions from a
 * menu, and saving the port list. Create checks the name and ports locally before calling the API,
 * while join sends the code as typed and lets the server refuse it. On success, both hide their
 * flyout, clear the inputs, select and show the returned room, post a footer message and reload
 * the list. On an ApiException, the message appears under the form. Each submit button stays
 * disabled until its request ends.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelneNia.Core.Api;
using BelneNia.Core.Rooms;

namespace BelneNia.Desktop.Views;

/// <summary>
/// Sala de Jogo: criar e entrar via código curto, lista "Suas salas", e o detalhe de uma
/// sala com a lista de membros, papéis e a ação de expulsar (dono/admin).
/// </summary>
public partial class RoomsView : UserControl
{
    private async void OnCreateSubmit(object? sender, RoutedEventArgs e)
    {
        CreateError.IsVisible = false;
        var name = CreateName.Text?.Trim() ?? "";
        var valid = PortSet.TryParse(CreatePorts.Text, out var ports, out var error);
        if (name.Length == 0 || !valid)
        {
            // An empty name takes priority, so its message shows even when the ports are also
            // invalid.
            CreateError.Text = name.Length == 0 ? "Dê um nome à sala." : PortError(error);
            CreateError.IsVisible = true;
            return;
        }
        // While the request is pending, a second click cannot send a duplicate; the finally block
        // re-enables the button whether the request succeeds or fails.
        CreateSubmit.IsEnabled = false;
        try
        {
            // An empty password is sent as null, ports go in canonical form, and the mode is
            // "host" unless the BelneNia option is checked.
            var room = await _host.Api.CreateRoomAsync(new CreateRoomRequest(
                name,
                string.IsNullOrEmpty(CreatePassword.Text) ? null : CreatePassword.Text,
                ports.ToString(),
                null,
                ModeBelneNia.IsChecked == true ? "belnenia" : "host"));
            CreateButton.Flyout?.Hide();
            CreateName.Text = CreatePassword.Text = CreatePorts.Text = "";
            // The new room is selected and shown before the list reload runs.
            _selectedId = room.Id;
            ShowRoom(room);
            _host.Footer(room.Name + " criada. Marque \"Abrir sala\" e mande o código " + room.Code + " aos amigos.", false, true);
            await LoadListAsync(true);
        }
        catch (ApiException ex)
        {
            CreateError.Text = ex.Message;
            CreateError.IsVisible = true;
        }
        finally
        {
            CreateSubmit.IsEnabled = true;
        }
    }

    /// <summary>
    /// The code is not checked locally; a null code is sent as an empty string.
    /// </summary>
    private async void OnJoinSubmit(object? sender, RoutedEventArgs e)
    {
        JoinError.IsVisible = false;
        JoinSubmit.IsEnabled = false;
        try
        {
            var room = await _host.Api.JoinRoomAsync(new JoinRoomRequest(
                JoinCode.Text ?? "",
                string.IsNullOrEmpty(JoinPassword.Text) ? null : JoinPassword.Text));
            JoinButton.Flyout?.Hide();
            JoinCode.Text = JoinPassword.Text = "";
            _selectedId = room.Id;
            ShowRoom(room);
            // The footer text depends on MyState: "pending" means the owner must still approve the
            // join.
            _host.Footer(room.MyState == "pending"
                ? "Pedido enviado para " + room.Name + ". Assim que o dono aprovar, você aparece na lista."
                : "Entrou em " + room.Name + ". Ligue o interruptor para entrar na LAN.", false, true);
            await LoadListAsync(true);
        }
        catch (ApiException ex)
        {
            JoinError.Text = ex.Message;
            JoinError.IsVisible = true;
            // Sala cheia, senha errada ou banido (403), sessão vencida (401): a lista fica certa
            // (sem chute).
            if (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await LoadListAsync(true);
        }
        finally
        {
            JoinSubmit.IsEnabled = true;
        }
    }

    private async void OnMemberMenuClick(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the item has a string Tag and a MemberRow as its DataContext.
        if (sender is not MenuItem item || item.Tag is not string action || item.DataContext is not MemberRow member)
            return;

        var (title, message, confirm) = action switch
        {
            "kick" => ("Remover da sala",
                $"{member.Name} sai da sala e cai da LAN agora. Pode voltar com o código.",
                "Remover"),
            "ban" => ("Banir da sala",
                $"{member.Name} sai da sala e não consegue mais entrar, nem com o código.",
                "Banir"),
            "owner" => ("Passar a sala",
                _room?.Mode == "host"
                    ? $"{member.Name} vira o dono e a sala passa a rodar no PC dele. Quem estiver na LAN cai agora."
                    : $"{member.Name} vira o dono e você fica como membro. O limite de pessoas passa a ser o do plano dele.",
                "Passar a sala"),
            _ => ("", "", ""),
        };
        // An unknown Tag maps to an empty title, so no dialog opens and nothing is sent.
        if (title.Length == 0)
            return;

        // Choosing Cancel returns before MemberActionAsync is called.
        if (!await NoticeDialog.ConfirmAsync(_host.OwnerWindow, title, message, confirm, "Cancelar"))
            return;

        await MemberActionAsync(member, action);
    }

    private async void OnPortsSave(object? sender, RoutedEventArgs e)
    {
        // Invalid text is refused with the reason; valid text is sent in its canonical form
        // ("27015,7777" becomes "7777, 27015").
        if (!PortSet.TryParse(PortsBox.Text, out var set, out var error))
        {
            _host.Footer(PortError(error), true, false);
            return;
        }

        // Only the port argument carries a value; the other arguments are null or false.
        await UpdateAsync(new UpdateRoomRequest(null, null, false, null, null, null, set.ToString(), null, false));
    }

    /// <summary>
    /// If error is null, the interpolation leaves that part of the message empty.
    /// </summary>
    private static string PortError(string? error) =>
        $"Porta inválida: {error}. Use números separados por vírgula, ex.: 27015, 7777-7780.";
}
