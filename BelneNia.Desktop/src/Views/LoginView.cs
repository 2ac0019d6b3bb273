/*
 * Runs the desktop sign-in screen: a four-slide carousel that advances on a timer, a toggle
 * between signing in and creating an account, and a browser-based OAuth sign-in that uses a local
 * HTTP listener. The carousel arrays are filled in the constructor, and the timer runs only while
 * the view is attached to the visual tree. For OAuth, the view gets a start URL and state from the
 * API, listens on the loopback port, opens the browser and waits for the redirect. It then checks
 * the state, completes the exchange and raises LoggedIn. Failures go to the error box through
 * ShowError.
 */
using System.Net;
using System.Text;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Views;

public partial class LoginView : UserControl
{
    private readonly BelneNiaApiClient _api;
    private bool _registerMode;
    /// <summary>
    /// The listener prefix in OAuthAsync uses this same host and port, so the provider's redirect
    /// reaches that listener.
    /// </summary>
    private const string OAuthRedirect = "http://127.0.0.1:17890/oauth";

    private readonly DispatcherTimer _carouselTimer;
    private int _currentSlide;
    private Grid[] _slides = null!;
    private Button[] _dots = null!;
    public event Action<AuthResponse>? LoggedIn;

    public LoginView() : this(null, null) { }

    public LoginView(BelneNiaApiClient? api, string? message)
    {
        InitializeComponent();
        _api = api ?? new BelneNiaApiClient();
        if (message is not null)
        {
            ShowError(message);
        }

        // Slides and dots are paired by index. SetSlide loops over the slide count and indexes
        // dots with it, so both arrays must stay the same length.
        _slides = new Grid[] { Slide0, Slide1, Slide2, Slide3 };
        _dots = new Button[] { Dot0, Dot1, Dot2, Dot3 };

        _carouselTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
        _carouselTimer.Tick += (_, _) => NextSlide();

        AttachedToVisualTree += (_, _) =>
        {
            EmailBox.Focus();
            _carouselTimer.Start();
        };

        DetachedFromVisualTree += (_, _) => _carouselTimer.Stop();
    }

    private void SetSlide(int index)
    {
        if (_slides == null || _dots == null) return;

        // This wraps in both directions across the four slides: SetSlide(-1) gives (-1+4)%4 = 3,
        // and SetSlide(4) gives 0.
        _currentSlide = (index + _slides.Length) % _slides.Length;
        for (int i = 0; i < _slides.Length; i++)
        {
            var active = i == _currentSlide;
            _slides[i].IsVisible = active;
            _slides[i].Opacity = active ? 1.0 : 0.0;
            
            if (active)
            {
                // The check keeps the "active" class from being added twice when the current slide
                // is set again.
                if (!_dots[i].Classes.Contains("active")) _dots[i].Classes.Add("active");
            }
            else
            {
                _dots[i].Classes.Remove("active");
            }
        }
    }

    private void NextSlide() => SetSlide(_currentSlide + 1);
    private void PrevSlide() => SetSlide(_currentSlide - 1);

    private void PrevSlide_Click(object? sender, RoutedEventArgs e) { PrevSlide(); ResetTimer(); }
    private void NextSlide_Click(object? sender, RoutedEventArgs e) { NextSlide(); ResetTimer(); }
    private void Dot0_Click(object? sender, RoutedEventArgs e) { SetSlide(0); ResetTimer(); }
    private void Dot1_Click(object? sender, RoutedEventArgs e) { SetSlide(1); ResetTimer(); }
    private void Dot2_Click(object? sender, RoutedEventArgs e) { SetSlide(2); ResetTimer(); }
    private void Dot3_Click(object? sender, RoutedEventArgs e) { SetSlide(3); ResetTimer(); }

    /// <summary>
    /// Restarting gives a full 5.5 seconds after a manual change before the next automatic advance.
    /// </summary>
    private void ResetTimer()
    {
        _carouselTimer.Stop();
        _carouselTimer.Start();
    }

    private void Switch_Click(object? sender, RoutedEventArgs e)
    {
        _registerMode = !_registerMode;
        NamePanel.IsVisible = _registerMode;
        // The code panel is hidden whenever the mode changes, in either direction.
        TotpPanel.IsVisible = false;
        TitleText.Text = _registerMode ? "Criar conta" : "Entrar";
        SubtitleText.Text = _registerMode
            ? "Leva 10 segundos. Confirme o e-mail para liberar o teste grátis."
            : "Use sua conta BelneNia para continuar.";
        SubmitButton.Content = _registerMode ? "Criar conta" : "Entrar";
        SwitchHint.Text = _registerMode ? "Já tem conta?" : "Não tem conta?";
        SwitchButton.Content = _registerMode ? "Entrar" : "Criar conta grátis";
        ForgotButton.IsVisible = !_registerMode;
        ErrorBox.IsVisible = false;
    }

    private void Forgot_Click(object? sender, RoutedEventArgs e)
    {
        Infrastructure.Browser.Open(_api.BaseUrl.TrimEnd('/') + "/recuperar");
    }

    private void PasswordBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // KeyEventArgs derives from RoutedEventArgs, so Enter can reuse the click handler
        // directly.
        if (e.Key == Key.Enter) Submit_Click(sender, e);
    }

    // The button and Enter go to the fuller Submit (LoginView.Submit.cs).
    private void Submit_Click(object? sender, RoutedEventArgs e) => Submit(sender, e);

    /// <summary>
    /// These are async void handlers, so OAuthAsync catches every exception itself and shows it
    /// instead of letting it escape.
    /// </summary>
    private async void Google_Click(object? sender, RoutedEventArgs e) => await OAuthAsync("google");
    private async void Discord_Click(object? sender, RoutedEventArgs e) => await OAuthAsync("discord");

    private async Task OAuthAsync(string provider)
    {
        try
        {
            var start = await _api.OAuthStartAsync(provider, OAuthRedirect);
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:17890/");
            // The listener starts before the browser opens, so the redirect cannot arrive before
            // anything is listening.
            listener.Start();

            Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true });
            var ctxTask = listener.GetContextAsync();
            // After three minutes with no callback, WaitAsync throws a TimeoutException. The catch
            // below shows it, and the using statement disposes the listener.
            var ctx = await ctxTask.WaitAsync(TimeSpan.FromMinutes(3));
            var code = ctx.Request.QueryString["code"];
            var state = ctx.Request.QueryString["state"];
            var html = "<html><body style='font-family:sans-serif;background:#0B0D12;color:#E9ECF2;padding:40px'>Pode fechar esta janela e voltar ao BelneNia.</body></html>";
            var buffer = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(buffer);
            // The browser gets its closing page before validation, so it shows the same message
            // even when the callback is rejected.
            ctx.Response.Close();
            listener.Stop();

            // A callback is rejected when the code is missing or the state differs from the one
            // issued by OAuthStartAsync.
            if (string.IsNullOrEmpty(code) || state != start.State)
            {
                ShowError("OAuth cancelado ou inválido.");
                return;
            }

            var auth = await _api.OAuthCompleteAsync(provider, code, state, OAuthRedirect);
            // OAuth sign-in stops at accounts with two-factor authentication, which must use the
            // email and password form instead.
            if (auth.Requires2Fa)
            {
                ShowError("Esta conta tem 2FA. Entre com e-mail/senha e o código.");
                return;
            }
            LoggedIn?.Invoke(auth);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.IsVisible = true;
    }
}
