/*
 * Shows the app's inbox in a window with two tabs. Changelog, news and tip messages go in one tab;
 * promo banners followed by promo messages go in the other. The constructor builds both card lists
 * once from the inbox it is given, and the tab buttons only switch which scroll viewer is visible.
 * MaybeShowAsync decides whether to open the window at all by comparing the newest message id with
 * AppPrefs.LastSeenAnnouncementId and checking for unread messages. Close_Click may save that id,
 * then marks unread messages as read on the server after the window has closed. The action button
 * opens the first banner link, either in the browser or as an account page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using BelneNia.Core.Api;
using BelneNia.Desktop.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BelneNia.Desktop.Views;

public partial class NewsPromoDialog : Window
{
    /// <summary>
    /// May be null when the parameterless constructor is used; Close_Click then skips the server
    /// calls.
    /// </summary>
    private readonly BelneNiaApiClient? _api;
    private readonly AppInboxResponse _inbox;
    private readonly AppPrefs _prefs;
    private readonly string? _promoUrl;

    /// <summary>
    /// Builds the dialog with an empty inbox, no API client and default prefs, so both tabs show
    /// their empty hints and the action button is not made visible.
    /// </summary>
    public NewsPromoDialog() : this(null, new AppInboxResponse(Array.Empty<AppBannerDto>(), Array.Empty<AppMessageDto>(), null), new AppPrefs())
    {
    }

    public NewsPromoDialog(BelneNiaApiClient? api, AppInboxResponse inbox, AppPrefs prefs)
    {
        // Must run first, because the named controls used below (PromoActionBtn, ChangelogList,
        // PromoList) come from the loaded markup.
        InitializeComponent();
        _api = api;
        _inbox = inbox;
        _prefs = prefs;

        // Determina URL principal caso haja algum banner
        _promoUrl = inbox.Banners.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Url))?.Url;
        // Only the first banner with a non-blank URL counts, so _promoUrl is either null or
        // non-blank. The button is only ever shown here, never hidden.
        if (!string.IsNullOrWhiteSpace(_promoUrl))
        {
            PromoActionBtn.IsVisible = true;
        }

        // Both lists are filled once from the inbox snapshot and are not refreshed while the
        // window is open.
        PopulateChangelogs();
        PopulatePromos();
    }

    private void PopulateChangelogs()
    {
        ChangelogList.Children.Clear();
        // Kinds are compared exactly and are case-sensitive. "promo" belongs to the other tab, and
        // any other kind appears in neither tab.
        var changelogMessages = _inbox.Messages.Where(m => m.Kind == "changelog" || m.Kind == "news" || m.Kind == "tip").ToList();

        if (changelogMessages.Count == 0)
        {
            var emptyHint = new TextBlock { Text = "Você já está na versão mais recente com todas as novidades ativas!" };
            emptyHint.Classes.Add("hint");
            emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
            emptyHint.Margin = new Thickness(0, 30, 0, 0);
            ChangelogList.Children.Add(emptyHint);
            return;
        }

        foreach (var m in changelogMessages)
        {
            ChangelogList.Children.Add(CreateMessageCard(m.Title, m.Body, m.Kind, m.CreatedAt));
        }
    }

    private void PopulatePromos()
    {
        PromoList.Children.Clear();

        // Banners são inseridos no topo
        foreach (var banner in _inbox.Banners)
        {
            // Banners keep their inbox order and always come before promo messages.
            PromoList.Children.Add(CreateBannerCard(banner));
        }

        // Mensagens que são marcadas explicitamente como promo
        var promoMessages = _inbox.Messages.Where(m => m.Kind == "promo").ToList();
        foreach (var m in promoMessages)
        {
            PromoList.Children.Add(CreateMessageCard(m.Title, m.Body, m.Kind, m.CreatedAt));
        }

        // This check runs after both loops, so the hint appears only when there are no banners and
        // no promo messages.
        if (PromoList.Children.Count == 0)
        {
            var emptyHint = new TextBlock { Text = "Nenhuma promoção ativa no momento. Fique ligado para novidades exclusivas!" };
            emptyHint.Classes.Add("hint");
            emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
            emptyHint.Margin = new Thickness(0, 30, 0, 0);
            PromoList.Children.Add(emptyHint);
        }
    }

    /// <summary>
    /// Builds the card used by both tabs, with the badge colour and text chosen by kind. For
    /// example, "tip" gets accent #9FB43B, the fallback background #1B2236 and the label "DICA
    /// PRO". "news" and any unknown kind get the default blue and "NOVIDADE".
    /// </summary>
    private Border CreateMessageCard(string title, string body, string kind, DateTimeOffset date)
    {
        var border = new Border { Padding = new Thickness(16, 14), Margin = new Thickness(0, 0, 0, 6) };
        border.Classes.Add("card");
        var stack = new StackPanel { Spacing = 6 };

        // Top Bar with Title and Badge/Date
        var dock = new DockPanel();
        var accent = kind switch
        {
            "changelog" => "#3DD6D0",
            "promo" => "#F5A623",
            "tip" => "#9FB43B",
            _ => "#5865F2"
        };
        var badge = new Border
        {
            Background = Brush.Parse(kind == "promo" ? "#2B2414" : (kind == "changelog" ? "#142828" : "#1B2236")),
            BorderBrush = Brush.Parse(accent),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = kind switch
                {
                    "changelog" => "ATUALIZAÇÃO",
                    "promo" => "OFERTA",
                    "tip" => "DICA PRO",
                    _ => "NOVIDADE"
                },
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brush.Parse(accent)
            }
        };
        // The badge (left) and the date (right) are added before the title. The title is the last
        // child, so the DockPanel gives it the space left between them.
        DockPanel.SetDock(badge, Dock.Left);
        dock.Children.Add(badge);

        // The server timestamp is shown in the user's local time as day/month/year.
        var dateText = new TextBlock
        {
            Text = date.ToLocalTime().ToString("dd/MM/yyyy"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        dateText.Classes.Add("caption");
        DockPanel.SetDock(dateText, Dock.Right);
        dock.Children.Add(dateText);

        // Long titles are cut with an ellipsis instead of wrapping, so the header stays one line
        // high.
        var titleText = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13.5, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        dock.Children.Add(titleText);

        stack.Children.Add(dock);

        // Body
        var bodyText = new TextBlock
        {
            Text = body,
            FontSize = 12.5,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        bodyText.Classes.Add("hint");
        stack.Children.Add(bodyText);

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Banner cards have fixed orange styling and no date, unlike message cards, which take their
    /// colour from the kind.
    /// </summary>
    private Border CreateBannerCard(AppBannerDto b)
    {
        var border = new Border { Padding = new Thickness(16, 14), BorderBrush = Brush.Parse("#F5A623"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6) };
        border.Classes.Add("card");
        var stack = new StackPanel { Spacing = 6 };

        var dock = new DockPanel();
        var badge = new Border
        {
            Background = Brush.Parse("#2B2414"),
            BorderBrush = Brush.Parse("#F5A623"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "PROMOÇÃO ESPECIAL",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brush.Parse("#F5A623")
            }
        };
        DockPanel.SetDock(badge, Dock.Left);
        dock.Children.Add(badge);

        var titleText = new TextBlock { Text = b.Title, FontWeight = FontWeight.Bold, FontSize = 14, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        dock.Children.Add(titleText);
        stack.Children.Add(dock);

        var bodyText = new TextBlock
        {
            Text = b.Body,
            FontSize = 12.5,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        bodyText.Classes.Add("hint");
        stack.Children.Add(bodyText);

        border.Child = stack;
        return border;
    }

    private void TabChangelog_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing removes every class on both buttons, including any set in markup, before the
        // active or inactive style is applied.
        TabChangelogBtn.Classes.Clear();
        TabChangelogBtn.Classes.Add("primary");
        TabPromoBtn.Classes.Clear();
        TabPromoBtn.Classes.Add("subtle");
        ChangelogScrollViewer.IsVisible = true;
        PromoScrollViewer.IsVisible = false;
    }

    private void TabPromo_Click(object? sender, RoutedEventArgs e)
    {
        TabPromoBtn.Classes.Clear();
        TabPromoBtn.Classes.Add("primary");
        TabChangelogBtn.Classes.Clear();
        TabChangelogBtn.Classes.Add("subtle");
        ChangelogScrollViewer.IsVisible = false;
        PromoScrollViewer.IsVisible = true;
    }

    /// <summary>
    /// Opens _promoUrl. A URL that is absolute but not http or https is silently ignored. A null
    /// URL falls back to the plans page.
    /// </summary>
    private async void PromoAction_Click(object? sender, RoutedEventArgs e)
    {
        // Like the home banners: a "/path" is an account page, an absolute http(s) link opens as is.
        if (!string.IsNullOrWhiteSpace(_promoUrl) && !_promoUrl.StartsWith('/'))
        {
            if (Uri.TryCreate(_promoUrl, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
                Browser.Open(uri.ToString());
        }
        else
        {
            await Browser.OpenAccountAsync(_api!, _promoUrl ?? "/conta/planos");
        }
    }

    private async void Close_Click(object? sender, RoutedEventArgs e)
    {
        // Salva preferência
        if (DontShowAgainCheck.IsChecked == true)
        {
            // Saves the highest message id, or 1 when there are no messages. Because the value is
            // never 0, MaybeShowAsync stops treating banners alone as new.
            var maxId = _inbox.Messages.Count > 0 ? _inbox.Messages.Max(m => m.Id) : 1L;
            _prefs.LastSeenAnnouncementId = maxId;
            _prefs.Save();
        }

        // Marca todas como lidas no servidor, sem esperar: offline a janela fecha na hora.
        var api = _api;
        // The unread list is taken before closing, so the loop works on a fixed set of ids.
        var unread = _inbox.Messages.Where(m => !m.Read).ToList();
        // Closing before any await hides the window at once. The server calls then run in the
        // background of this async void handler.
        Close();
        foreach (var m in unread)
        {
            try
            {
                // Each failure is swallowed, so one failed call doesn't stop the remaining
                // messages from being marked.
                if (api is not null) await api.MarkMessageReadAsync(m.Id);
            }
            catch { }
        }
    }

    public static async Task MaybeShowAsync(Window owner, BelneNiaApiClient? api, AppInboxResponse inbox, AppPrefs prefs)
    {
        // Banners count as new only until "não mostrar novamente" is checked once (Close_Click
        // stores at least 1). Example: message ids 3 and 7 with LastSeenAnnouncementId 7 shows
        // the dialog only if some message is unread.
        var hasNew = (inbox.Messages.Count > 0 ? inbox.Messages.Max(m => m.Id) : 0L) > prefs.LastSeenAnnouncementId
            || (inbox.Banners.Count > 0 && prefs.LastSeenAnnouncementId == 0);
        // Unread messages show the dialog even after "não mostrar novamente" was saved, because
        // hasUnread is checked on its own.
        var hasUnread = inbox.Messages.Any(m => !m.Read);
        if (!hasNew && !hasUnread) return;

        var dlg = new NewsPromoDialog(api, inbox, prefs);
        // With a visible owner the dialog is modal and the await lasts until it closes. Otherwise
        // it is centred on screen, shown without an owner, and the method returns right away.
        if (owner != null && owner.IsVisible)
        {
            await dlg.ShowDialog(owner);
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Show();
        }
    }

    /// <summary>
    /// Lets the user drag the borderless window by pressing any empty spot.
    /// </summary>
    private void Root_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Presses on a button, a text box or a list item, or on anything inside one, are left to
        // that control.
        if (e.Source is Visual visual && (visual is Button || visual is TextBox || visual.GetVisualAncestors().Any(a => a is Button || a is TextBox || a is ListBoxItem)))
        {
            return;
        }

        // Only a left-button press starts a window move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
