/*
 * Code-behind for a dashboard control that shows a rotating slide carousel, a quick-connect card,
 * a region list, an account and plan summary, a recent games strip and a network health ring. The
 * host pushes data in through the Set methods and ImageLoaded. The view turns user actions into
 * the SlideAction, QuickConnect, OpenGame and Navigate events instead of acting on them itself.
 * Carousel state is kept in _slides and _index and shared by SetSlides, Show, ApplySlide, the
 * dots, the arrows and a seven-second timer. SetConnection stores _quickGame and _connected, and
 * Quick_Click uses them to choose what to raise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Raised with the slide currently shown when its action button is clicked.
    /// </summary>
    public event Action<DashSlide>? SlideAction;
    /// <summary>
    /// Carries the remembered quick game, which can be null when a connection is active without a
    /// known game.
    /// </summary>
    public event Action<GameItem?>? QuickConnect;
    public event Action<GameItem>? OpenGame;
    public event Action<string>? Navigate;

    /// <summary>
    /// Started by SetSlides only when there is more than one slide and the view is loaded.
    /// </summary>
    private readonly DispatcherTimer _autoplay = new() { Interval = TimeSpan.FromSeconds(7) };
    private List<DashSlide> _slides = [];
    /// <summary>
    /// Show keeps this wrapped into the slide range whenever slides exist.
    /// </summary>
    private int _index;
    private GameItem? _quickGame;
    /// <summary>
    /// True for every state other than Idle, including Connecting and Starting, so Quick_Click
    /// treats those as active too.
    /// </summary>
    private bool _connected;

    public DashboardView()
    {
        InitializeComponent();
        _autoplay.Tick += Autoplay_Tick;
        Carousel.PointerEntered += Carousel_PointerEntered;
        Carousel.PointerExited += Carousel_PointerExited;
        AttachedToVisualTree += View_AttachedToVisualTree;
        DetachedFromVisualTree += View_DetachedFromVisualTree;
        // Formatted once at construction with the pt-BR culture, so the text does not change while
        // the view stays open.
        DateText.Text = DateTime.Now.ToString("dddd, d 'de' MMMM", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    }

    public IReadOnlyList<DashSlide> Slides => _slides;

    public void SetSlides(IReadOnlyList<DashSlide> slides)
    {
        // Remembers the title on screen so a refresh keeps showing the same slide. The clamp
        // guards against an _index left over from a longer list.
        var currentTitle = _slides.Count > 0 ? _slides[Math.Clamp(_index, 0, _slides.Count - 1)].Title : null;
        _slides = slides.ToList();
        Dots.Children.Clear();
        for (var i = 0; i < _slides.Count; i++)
        {
            // A for loop shares one variable across iterations, so each dot handler needs its own
            // copy. Without it, every dot would jump to the final value of i.
            var idx = i;
            var dot = new Border();
            dot.Classes.Add("slide-dot");
            dot.PointerPressed += (_, e) => { Show(idx); e.Handled = true; };
            Dots.Children.Add(dot);
        }

        PrevButton.IsVisible = NextButton.IsVisible = Dots.IsVisible = _slides.Count > 1;
        // Matches by title equality, so with duplicate titles the first one wins. A title that has
        // vanished falls back to slide 0.
        var keep = currentTitle is null ? -1 : _slides.FindIndex(s => s.Title == currentTitle);
        // No fade on refresh, so replacing the list never blanks the carousel.
        Show(keep >= 0 ? keep : 0, animate: false);
        if (_slides.Count > 1 && IsLoaded) _autoplay.Start();
        else _autoplay.Stop();
    }

    /// <summary>
    /// Applies a late-arriving image only when the slide is the one on screen, compared by
    /// reference. Other slides pick up their image when Show applies them later.
    /// </summary>
    public void ImageLoaded(DashSlide slide)
    {
        if (_slides.Count > 0 && ReferenceEquals(_slides[_index], slide))
            ApplySlide(slide);
    }

    /// <summary>
    /// Fades the content out, waits 180 ms, then fills it in. Because the method is async void,
    /// overlapping calls can interleave during that wait.
    /// </summary>
    private async void Show(int index, bool animate = true)
    {
        if (_slides.Count == 0) { Carousel.IsVisible = false; return; }
        Carousel.IsVisible = true;
        // Wraps in both directions. With 5 slides, -1 gives (-1 % 5 + 5) % 5 = 4 and 5 gives 0.
        index = ((index % _slides.Count) + _slides.Count) % _slides.Count;
        // Compared before _index is overwritten, so re-showing the current slide skips the fade.
        var changed = index != _index;
        _index = index;

        for (var i = 0; i < Dots.Children.Count; i++)
            Dots.Children[i].Classes.Set("on", i == index);

        if (animate && changed)
        {
            SlideContent.Opacity = 0;
            await System.Threading.Tasks.Task.Delay(180);
            // A newer Show moved to another slide during the delay, so that call owns the content
            // and this one stops.
            if (_index != index) return;
        }
        ApplySlide(_slides[index]);
        SlideContent.Opacity = 1;
    }

    private void ApplySlide(DashSlide s)
    {
        // Slide kind picks the label text and the palette tone. Unknown kinds get the brand label
        // in Accent.
        var (pill, tone) = s.Kind switch
        {
            "promo" => ("PROMOÇÃO", "Accent"),
            "game" => ("JOGO EM DESTAQUE", "Info"),
            "news" => ("NOVIDADE", "Accent"),
            "warn" => ("AVISO", "Warn"),
            "multiapp" => ("MULTI APP", "Info"),
            "rooms" => ("SALAS", "Accent"),
            _ => ("BELNENIA", "Accent"),
        };
        var toneBrush = Palette.Brush(tone);
        SlideKindText.Text = pill;
        SlideKindText.Foreground = toneBrush;
        SlideKindIcon.Fill = toneBrush;
        SlideKindPill.Background = Palette.Brush(tone switch { "Info" => "InfoSoft", "Warn" => "WarnSoft", _ => "AccentSoft" });
        SlideKindPill.BorderBrush = toneBrush;

        SlideTitle.Text = s.Title;
        SlideBody.Text = s.Body;
        SlideBody.IsVisible = s.Body.Length > 0;
        SlideButtonText.Text = s.ButtonText;
        // The button only appears when the slide has a game, URL or page to act on.
        SlideButton.IsVisible = s.Game is not null || s.Url is not null || s.Page is not null;
        // Less than a day left shows the "today" text even if the end falls after midnight. A past
        // or missing end date clears the text.
        SlideEnds.Text = s.EndsAt is { } ends && ends > DateTimeOffset.UtcNow
            ? ((ends - DateTimeOffset.UtcNow).TotalDays < 1 ? "Termina hoje" : $"Até {ends.ToLocalTime():dd/MM}")
            : "";
        SlideImage.Source = s.Image;
        // A missing image is hidden rather than removed, so the gradient fallback behind it shows
        // through.
        SlideImage.Opacity = s.Image is not null ? 1 : 0;

        // Capa de fallback na cor do jogo ou do tipo de slide, atrás da foto.
        var color = s.Game?.AccentColor
                    ?? (s.Kind == "multiapp" ? Color.Parse("#5865F2") : Color.Parse("#3DDC97"));
        // Glow anchored near the top-right corner. Its alpha steps from 0x70 to 0x10 at 70% of the
        // radius and reaches zero at the edge.
        SlideFallback.Background = new RadialGradientBrush
        {
            Center = new RelativePoint(0.85, 0.20, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.85, 0.20, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(1.30, RelativeUnit.Relative),
            GradientStops =
            [
                new GradientStop(Color.FromArgb(0x70, color.R, color.G, color.B), 0),
                new GradientStop(Color.FromArgb(0x10, color.R, color.G, color.B), 0.7),
                new GradientStop(Color.FromArgb(0x00, color.R, color.G, color.B), 1),
            ],
        };
    }

    private void Prev_Click(object? sender, RoutedEventArgs e) => Show(_index - 1);
    private void Next_Click(object? sender, RoutedEventArgs e) => Show(_index + 1);
    private void SlideButton_Click(object? sender, RoutedEventArgs e)
    {
        // Guards the empty list, where _index would not point at any slide.
        if (_slides.Count > 0) SlideAction?.Invoke(_slides[_index]);
    }

    public void SetConnection(EngineStatus status, GameItem? game, string? regionName, int appCount)
    {
        _quickGame = game;
        _connected = status.State != EngineState.Idle;
        QuickInitials.Text = game?.Initials ?? "?";
        QuickCover.Background = game?.AccentGradient ?? Palette.Brush("Surface3");
        QuickImage.Source = game?.Cover;
        QuickImage.IsVisible = game?.Cover is not null;
        QuickOpen.IsVisible = game is not null;

        switch (status.State)
        {
            // While connecting, the button offers cancel. Quick_Click still raises QuickConnect
            // because _connected is already true.
            case EngineState.Connecting or EngineState.Starting:
                ConnDot.Fill = Palette.Brush("Warn");
                ConnTitle.Text = status.State == EngineState.Starting ? "Ligando o servidor…" : "Conectando…";
                ConnSub.Text = status.Message ?? "";
                QuickButton.Content = "Cancelar";
                QuickButton.Classes.Set("primary", false);
                QuickButton.IsEnabled = true;
                break;
            case EngineState.Connected:
                ConnDot.Fill = Palette.Brush(status.IsError ? "Warn" : "Accent");
                ConnTitle.Text = game is null ? "Conectado" : $"Conectado · {game.Name}";
                // Latency is appended only when stats carry a relay RTT, rounded to whole
                // milliseconds.
                var rtt = status.Stats?.RelayRttMs is { } r ? $" · {r:0} ms" : "";
                var extra = appCount > 1 ? $" · {appCount} apps" : "";
                // Prefers the region name, then the relay name, then the brand name.
                ConnSub.Text = $"Via {regionName ?? status.RelayName ?? "BelneNia"}{rtt}{extra}";
                QuickButton.Content = "Desconectar";
                QuickButton.Classes.Set("primary", false);
                QuickButton.IsEnabled = true;
                break;
            // Covers Idle and any other state. An error message takes priority over the hint built
            // from the game.
            default:
                ConnDot.Fill = Palette.Brush(status.IsError ? "Danger" : "Faint");
                ConnTitle.Text = status.IsError ? "Não conectou" : "Desconectado";
                ConnSub.Text = (status.IsError ? status.Message : null) ?? (
                    game is not null
                    ? (game.IsRunning ? $"{game.Name} está aberto. Conecte para jogar com a rota do BelneNia." : $"Último jogo: {game.Name}.")
                    : "Escolha um jogo na biblioteca para começar.");
                QuickButton.Content = game is null ? "Escolher jogo" : "Conectar";
                QuickButton.Classes.Set("primary", true);
                QuickButton.IsEnabled = true;
                break;
        }
    }

    private void Quick_Click(object? sender, RoutedEventArgs e)
    {
        // With no game and no active connection, the only useful step is to pick a game. Otherwise
        // the host decides whether to connect, cancel or disconnect.
        if (_quickGame is null && !_connected) { Navigate?.Invoke("games"); return; }
        QuickConnect?.Invoke(_quickGame);
    }

    private void QuickOpen_Click(object? sender, RoutedEventArgs e)
    {
        if (_quickGame is { } g) OpenGame?.Invoke(g);
    }

    public void SetRegions(IEnumerable<RegionItem> regions)
    {
        // Regions without a ping sort last via double.MaxValue, and only the four fastest are
        // listed.
        var top = regions.OrderBy(r => r.PingMs ?? double.MaxValue).Take(4).ToList();
        RegionsList.ItemsSource = top;
        RegionsEmpty.IsVisible = top.Count == 0;
        RegionsEmpty.Text = "Nenhum servidor disponível agora.";
    }

    public void SetAccount(AccountDto a)
    {
        // Falls back to the email when the display name is blank. Only the text before the first
        // space is used in the greeting.
        var name = string.IsNullOrWhiteSpace(a.DisplayName) ? a.Email : a.DisplayName;
        var hour = DateTime.Now.Hour;
        // Local hour bands: 0 to 4, 5 to 11, 12 to 17, and 18 to 23.
        var greet = hour < 5 ? "Boa madrugada" : hour < 12 ? "Bom dia" : hour < 18 ? "Boa tarde" : "Boa noite";
        HelloText.Text = $"{greet}, {name.Split(' ')[0]}!";

        PlanName.Text = a.PlanName ?? "Sem plano";
        if (a.PlanExpiresAt is { } exp)
        {
            var days = exp - DateTimeOffset.UtcNow;
            // Rounds up, so 1.2 days left gives 2 and 0.5 days gives 1 ("tomorrow"). An expired
            // plan gives 0 or less.
            var d = (int)Math.Ceiling(days.TotalDays);
            PlanDays.Text = d <= 0 ? "Vencido" : d == 1 ? "Vence amanhã" : $"{d} dias restantes";
            // Fills against a 30-day span. 15 days gives 0.5, and anything beyond 30 days shows a
            // full bar.
            PlanBar.Value = Math.Clamp(days.TotalDays / 30d, 0, 1);
            // The bar turns to warning colour at three days or fewer.
            PlanBar.Foreground = Palette.Brush(d <= 3 ? "Warn" : "Accent");
            PlanBar.IsVisible = true;
        }
        else
        {
            // Without an expiry date, the text depends on CanConnect and shows the account's
            // reason when it cannot connect.
            PlanDays.Text = a.CanConnect ? "Sem data de vencimento" : a.Reason ?? "";
            PlanBar.IsVisible = false;
        }

        var multi = a.MaxApps > 1;
        MultiBadgeText.Text = multi ? $"MULTI APP · {a.MaxApps} APPS" : "1 APP POR VEZ";
        MultiBadge.Background = Palette.Brush(multi ? "AccentSoft" : "InfoSoft");
        MultiBadgeText.Foreground = Palette.Brush(multi ? "Accent" : "Info");
        MultiNewPill.IsVisible = !multi;
        MultiButton.Content = multi ? "Configurar conexões" : "Conhecer o Multi App";
        MultiText.Text = multi
            ? $"Seu plano conecta até {a.MaxApps} apps ao mesmo tempo. Escolha quais na tela Conexões."
            : "Call sem voz robótica enquanto você joga: jogo, Discord e navegador passam pela rota do BelneNia ao mesmo tempo.";
    }

    public void SetRecent(IReadOnlyList<GameItem> games, bool fromHistory)
    {
        RecentTitle.Text = fromHistory ? "Continue jogando" : "Populares agora";
        RecentList.ItemsSource = games;
    }

    private void Recent_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a templated item opens the game. The item's DataContext supplies
        // the GameItem.
        if (sender is Control c && c.DataContext is GameItem g &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            e.Handled = true;
            OpenGame?.Invoke(g);
        }
    }

    private void RecentScroll_Wheel(object? sender, PointerWheelEventArgs e)
    {
        // Converts vertical wheel movement into horizontal scrolling at 80 units per wheel step.
        // Scrolling up moves left, and the offset never goes below 0.
        RecentScroll.Offset = new global::Avalonia.Vector(System.Math.Max(0, RecentScroll.Offset.X - e.Delta.Y * 80), 0);
        e.Handled = true;
    }

    public void SetHealth(string? grade, double score, string? detail, DateTimeOffset? at)
    {
        // With no grade, the ring and texts reset to the untested state. The stroke colour is left
        // as it was.
        if (grade is null)
        {
            HealthGrade.Text = "—"; HealthRing.SweepAngle = 0;
            HealthTitle.Text = "Ainda sem teste";
            HealthDetail.Text = "Descubra onde está o gargalo: Wi-Fi, roteador ou provedor.";
            return;
        }
        HealthGrade.Text = grade;
        // Maps a 0–100 score to degrees, with a 4° floor so the ring never disappears. A score of
        // 50 gives 180 and 0 gives 4.
        HealthRing.SweepAngle = Math.Clamp(score / 100 * 360, 4, 360);
        HealthRing.Stroke = Palette.Brush(score >= 75 ? "Accent" : score >= 55 ? "Warn" : "Danger");
        HealthTitle.Text = score >= 90 ? "Rede excelente" : score >= 75 ? "Rede boa" : score >= 55 ? "Rede regular" : "Rede com problemas";
        // A null detail concatenates as empty, leaving only the timestamp suffix.
        HealthDetail.Text = detail + (at is { } t ? $" · {t.ToLocalTime():dd/MM HH:mm}" : "");
    }
}
