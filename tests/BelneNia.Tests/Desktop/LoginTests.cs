/*
 * Drives the desktop app's login screen headlessly against the in-process backend that
 * StandInTests provides. HeadlessApp is the entry the assembly attribute points Avalonia at, so
 * every test below runs on one shared app and dispatcher. Each test opens a fresh MainWindow
 * through StartAsync, fills named controls and raises click events directly. It then waits on the
 * window's content, or on the login view's error box, to see where the flow ended. The
 * saved-session test starts several windows in a row and moves XDG_DATA_HOME to act as a second
 * account, restoring it before it ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelneNia.Backend;
using BelneNia.Core.Api;
using BelneNia.Desktop;
using BelneNia.Desktop.Views;
using Microsoft.AspNetCore.Builder;
using static BelneNia.Tests.Desktop.Desk;

[assembly: AvaloniaTestApplication(typeof(BelneNia.Tests.Desktop.HeadlessApp))]
// One app and dispatcher for every test: timers and replies left over from a test's windows then
// land on a live dispatcher instead of racing its reset before the next test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace BelneNia.Tests.Desktop;

/// <summary>The desktop app on Avalonia's headless platform, configured as Program does.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Program.Configure receives the headless builder, so the tests run with the app's own setup;
    /// turning headless drawing off makes Skia do the actual rendering.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        BelneNia.Desktop.Program.Configure(AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }));
}

/// <summary>MainWindow's login screen against the in-process backend stand-in.</summary>
[Collection("Desktop")]
public sealed class LoginTests : StandInTests
{
    private const string Email = "teste@belnenia.local";
    private const string Password = "belnenia123";
    private static async Task<MainWindow> StartAsync()
    {
        // startInTray false shows the window at once, and StartAsync is awaited before returning,
        // so callers can check Content straight away with Assert.IsType.
        var win = new MainWindow(startInTray: false);
        win.Show();
        await win.StartAsync();
        return win;
    }

    /// <summary>
    /// The null-forgiving result means a name missing from the view surfaces as a
    /// NullReferenceException where the control is used, not here.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    private static void Submit(LoginView login, string email, string password)
    {
        Named<TextBox>(login, "EmailBox").Text = email;
        Named<TextBox>(login, "PasswordBox").Text = password;
        // Raising ClickEvent runs the button's click handlers without any pointer input.
        Named<Button>(login, "SubmitButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static async Task<string> ErrorShown(LoginView login)
    {
        // Waiting also for the submit button to be enabled again means the text is read after the
        // attempt has settled, not while a previous message is still shown.
        await Until(() => Named<Border>(login, "ErrorBox").IsVisible && Named<Button>(login, "SubmitButton").IsEnabled);
        return Named<TextBlock>(login, "ErrorText").Text!;
    }

    [AvaloniaFact]
    public async Task An_empty_field_is_refused_with_its_message()
    {
        var win = await StartAsync();
        var login = Assert.IsType<LoginView>(win.Content);
        Submit(login, Email, "");
        Assert.Equal("Preencha e-mail e senha.", await ErrorShown(login));
    }

    [AvaloniaFact]
    public async Task A_wrong_password_is_shown_and_the_login_stays()
    {
        var win = await StartAsync();
        var login = Assert.IsType<LoginView>(win.Content);
        Submit(login, Email, "errada");
        Assert.Equal("E-mail ou senha incorretos.", await ErrorShown(login));
        // Same instance, not just the same type: a failed login must not swap in a new LoginView.
        Assert.Same(login, win.Content);
    }

    [AvaloniaFact]
    public async Task Login_shows_home_and_logout_goes_back_to_login()
    {
        var win = await StartAsync();
        Submit(Assert.IsType<LoginView>(win.Content), Email, Password);
        await Until(() => win.Content is HomeView);

        Named<Button>((HomeView)win.Content!, "LogoutButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => win.Content is LoginView);
    }

    [AvaloniaFact]
    public async Task The_saved_session_opens_home_at_the_next_start_and_a_foreign_or_corrupt_one_asks_again()
    {
        var win = await StartAsync();
        Submit(Assert.IsType<LoginView>(win.Content), Email, Password);
        await Until(() => win.Content is HomeView);
        // A second MainWindow, standing for the next start of the app, opens straight on HomeView
        // from the session the first login saved.
        Assert.IsType<HomeView>((await StartAsync()).Content);

        // Another account (its own profile, so its own key) cannot read the file back.
        var session = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneNia", "session.dat");
        // The session path above was built under the current profile, so it keeps pointing at the
        // original file after the variable changes.
        var profile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var other = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(other, "BelneNia"));
        File.Copy(session, Path.Combine(other, "BelneNia", "session.dat"));
        // LocalApplicationData follows XDG_DATA_HOME here, so the next window looks under the
        // temporary folder and finds only the copy; the finally block restores the variable even
        // if the assert fails.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", other);
        try { Assert.IsType<LoginView>((await StartAsync()).Content); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile); }

        // After the restore this overwrites the real session file, and a window that cannot read
        // it must fall back to the login view.
        File.WriteAllText(session, "corrompido");
        Assert.IsType<LoginView>((await StartAsync()).Content);
    }

    [AvaloniaFact]
    public async Task Register_creates_the_account_with_its_name_and_shows_home()
    {
        var win = await StartAsync();
        var login = Assert.IsType<LoginView>(win.Content);
        // The switch button puts the view into sign-up mode, where the name box is used; Submit
        // then fills the same e-mail and password boxes.
        Named<Button>(login, "SwitchButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Named<TextBox>(login, "NameBox").Text = "Nova Conta";
        Submit(login, "nova@belnenia.local", "senha-nova");
        await Until(() => win.Content is HomeView);

        using var api = new BelneNiaApiClient(_url);
        // A separate API client logs in with the new credentials to prove the account exists and
        // kept the name typed in the form.
        Assert.Equal("Nova Conta", (await api.LoginAsync("nova@belnenia.local", "senha-nova")).Account.DisplayName);
    }

    [AvaloniaFact]
    public async Task Two_factor_asks_for_the_code_then_signs_in()
    {
        var win = await StartAsync();
        var login = Assert.IsType<LoginView>(win.Content);
        Submit(login, "2fa@belnenia.local", Password);
        // The first attempt, sent without a code, is answered with a prompt in the error box and
        // the code panel becoming visible.
        Assert.Equal("Digite o código 2FA do autenticador.", await ErrorShown(login));
        Assert.True(Named<StackPanel>(login, "TotpPanel").IsVisible);

        // The code is computed for the current time from the secret the backend holds for this
        // account, and the second Submit repeats the credentials with it.
        Named<TextBox>(login, "TotpBox").Text = BackendStore.TotpCode("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow);
        Submit(login, "2fa@belnenia.local", Password);
        await Until(() => win.Content is HomeView);
    }
}
