/*
 * Handles the login form's submit: it checks the input, calls register or login on the API
 * depending on the mode, shows the 2FA field when the server asks for a code, and raises LoggedIn
 * on success. The button is disabled while the request runs, and finally restores it on every
 * path.
 */
using Avalonia.Controls;
using Avalonia.Input;
using BelneNia.Core.Api;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class LoginView : UserControl
{
    private async void Submit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The email is trimmed, but the password is passed as typed, so any surrounding spaces
        // stay part of it.
        var email = (EmailBox.Text ?? "").Trim();
        var pwd = PasswordBox.Text ?? "";
        if (email.Length == 0 || pwd.Length == 0)
        {
            ShowError("Preencha e-mail e senha.");
            return;
        }

        SubmitButton.IsEnabled = false;
        SubmitButton.Content = _registerMode ? "Criando..." : "Entrando...";
        ErrorBox.IsVisible = false;
        try
        {
            AppLog.Info(_registerMode ? $"Register {email}" : $"Login {email}");
            AuthResponse resp;
            if (_registerMode)
            {
                resp = await _api.RegisterAsync(email, pwd, (NameBox.Text ?? "").Trim());
            }
            else
            {
                // A blank TOTP field sends null, so the first login attempt goes without a code.
                var totp = string.IsNullOrWhiteSpace(TotpBox.Text) ? null : TotpBox.Text.Trim();
                resp = await _api.LoginAsync(email, pwd, totp);
            }
            // Returning here skips LoggedIn, so the user submits again with the code filled in.
            if (resp.Requires2Fa)
            {
                TotpPanel.IsVisible = true;
                ShowError("Digite o código 2FA do autenticador.");
                TotpBox.Focus(NavigationMethod.Unspecified);
                return;
            }
            AppLog.Info("Login OK");
            LoggedIn?.Invoke(resp);
        }
        catch (ApiException ex)
        {
            AppLog.Warn($"Login falhou: {ex.Status} {ex.Message}");
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Login", ex);
            ShowError(ex.Message);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
            SubmitButton.Content = _registerMode ? "Criar conta" : "Entrar";
        }
    }
}
