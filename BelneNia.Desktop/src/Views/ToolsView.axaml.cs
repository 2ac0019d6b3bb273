/*
 * Builds a tools page in Avalonia and rebuilds its content panel from code each time a tab is
 * opened. A row of tab buttons, created once from a fixed table, calls OpenTab. OpenTab updates
 * the header and which tab buttons show, then clears Panel and runs one Show method. Each Show
 * method assembles cards from small factory helpers and wires up buttons. Their handlers call
 * network probes, the speed test, the scanner or prefs, and write results into text blocks
 * captured by the handlers' closures. Elevated actions go through RunElevated to the engine
 * client, where a null answer means success and any text is a message to show, and state that
 * outlives a page is kept in AppPrefs or in files under the data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Latency;
using BelneNia.Core.Net;
using BelneNia.Core.Windows;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>
/// Ferramentas que rodam no próprio PC: diagnóstico, teste de banda, otimização de DNS e
/// impulso da conexão (QoS/TCP). Nada disso depende de mudar a rota pelos relays — são as
/// coisas que costumam ser a causa de um PC lento ou de uma internet fraca.
/// </summary>
public partial class ToolsView : UserControl
{
    /// <summary>
    /// The order here is the order of the tab buttons. A tag only opens a page if it matches a case
    /// in OpenTab, and its button only shows if the tag is also in NetworkTabs or PcTabs.
    /// </summary>
    private static readonly (string Tag, string Label)[] AllTabs =
    {
        ("analyzer", "Network Analyzer"),
        ("ping", "Ping / TCPing"),
        ("mtr", "MTR"),
        ("speed", "Speed test"),
        ("dns", "DNS Optimizer"),
        ("shaper", "Traffic Shaper"),
        ("multinet", "Multi-Internet"),
        ("boost", "PC Boost"),
        ("hw", "Hardware")
    };

    /// <summary>
    /// The group a tag belongs to sets the page title, the subtitle and which buttons are visible.
    /// UpdateHeader treats a tag found in neither list as a network tag.
    /// </summary>
    private static readonly string[] NetworkTabs = { "analyzer", "ping", "mtr", "speed", "dns", "shaper", "multinet" };
    private static readonly string[] PcTabs = { "boost", "hw" };

    private readonly BelneNiaApiClient _api;
    private readonly IEngineClient? _engine;
    private readonly AppPrefs _prefs;
    /// <summary>
    /// The region list and the game executables are read through delegates on every use, so each
    /// click sees the caller's lists as they are at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<RegionDto>> _regions;
    private readonly Func<IReadOnlyList<string>> _gameExes;
    /// <summary>
    /// Keyed by tag, so that UpdateHeader can toggle each button's visibility and its "on" class.
    /// </summary>
    private readonly Dictionary<string, Button> _tabButtons = new();

    /// <summary>Aviso ao menu da janela: a página mudou (o menu realça o item atual).</summary>
    public event Action<string>? TabChanged;

    /// <summary>
    /// Passes no API or engine client, fresh prefs and empty providers. With these, elevated
    /// actions return the unavailable message and the region-based tools find no servers.
    /// </summary>
    public ToolsView() : this(null, null, new AppPrefs(), () => Array.Empty<RegionDto>(), () => Array.Empty<string>())
    {
    }

    public ToolsView(
        BelneNiaApiClient? api,
        IEngineClient? engine,
        AppPrefs prefs,
        Func<IReadOnlyList<RegionDto>> regions,
        Func<IReadOnlyList<string>> gameExes)
    {
        // Only ShowHardware uses the API client, and it calls it inside a try whose catch hides
        // the tip on any failure.
        _api = api!;
        _engine = engine;
        _prefs = prefs;
        _regions = regions;
        _gameExes = gameExes;
        // InitializeComponent must run first so that Tabs, Panel, Scroller, PageTitle and
        // PageSubtitle exist before buttons are added and the first page opens.
        InitializeComponent();

        foreach (var (tag, label) in AllTabs)
        {
            var button = new Button { Content = label, Tag = tag };
            button.Classes.Add("tab");
            // Each lambda captures its own loop tag, so every button opens its own page.
            button.Click += (_, _) => OpenTab(tag);
            _tabButtons[tag] = button;
            Tabs.Children.Add(button);
        }

        // Opens a page during construction, so the view is never shown with an empty panel.
        OpenTab("analyzer");
    }

    /// <summary>Abre uma página pelo tag (usado também pelo menu da janela).</summary>
    public void OpenTab(string tag)
    {
        // The header and button state are set before the page is built, so they match the
        // requested tag even if the Show method throws.
        UpdateHeader(tag);
        Scroller.ScrollToHome();
        try
        {
            // A tag with no matching case builds nothing. The previous page stays in Panel, but
            // the header still changes and TabChanged still fires.
            switch (tag)
            {
                case "analyzer": ShowAnalyzer(); break;
                case "ping": ShowPing(); break;
                case "mtr": ShowMtr(); break;
                case "speed": ShowSpeed(); break;
                case "dns": ShowDns(); break;
                case "shaper": ShowShaper(); break;
                case "multinet": ShowMultiNet(); break;
                case "boost": ShowBoost(); break;
                case "hw": ShowHardware(); break;
            }
        }
        catch (Exception ex)
        {
            // Uma aba que falha não pode derrubar o app — mostra o motivo no lugar.
            Panel.Children.Clear();
            Panel.Children.Add(H("Ferramentas"));
            Panel.Children.Add(M("Não foi possível abrir esta ferramenta: " + ex.Message));
        }
        // Raised after both success and failure, so the window menu follows every request.
        TabChanged?.Invoke(tag);
    }

    /// <summary>Título, subtítulo e abas visíveis mudam conforme a página é de rede ou de PC.</summary>
    private void UpdateHeader(string tag)
    {
        // Example: "hw" gives the PC title and subtitle, shows only the boost and hw buttons, and
        // marks hw as "on".
        var pc = PcTabs.Contains(tag);
        PageTitle.Text = pc ? "Desempenho do PC" : "Ferramentas de rede";
        PageSubtitle.Text = pc
            ? "Libere memória e ajuste o Windows para jogar. Tudo pode ser desfeito."
            : "Teste e ajuste sua conexão antes de jogar.";
        var visible = pc ? PcTabs : NetworkTabs;
        foreach (var (key, button) in _tabButtons)
        {
            button.IsVisible = visible.Contains(key);
            button.Classes.Set("on", key == tag);
        }
    }

    // ---------- helpers de UI ----------

    private static IBrush Res(string key) => Palette.Brush(key);

    /// <summary>
    /// Heading and hint text factories. M's larger bottom margin separates a page's introduction
    /// from its first card.
    /// </summary>
    private static TextBlock H(string t) => new() { Text = t, Margin = new Thickness(0, 0, 0, 4), Classes = { "h2" }, FontSize = 20 };
    private static TextBlock M(string t) => new() { Text = t, Margin = new Thickness(0, 0, 0, 18), FontSize = 13, Classes = { "hint" } };
    private static TextBlock Label(string t, double top = 0) => new() { Text = t.ToUpperInvariant(), Margin = new Thickness(0, top, 0, 6), Classes = { "caption" } };

    /// <summary>
    /// Adds the card to Panel at call time and returns the inner stack. The order of Card calls is
    /// therefore the order of cards on the page, and anything added to the stack later still lands
    /// inside its card.
    /// </summary>
    private StackPanel Card(string? title = null, double bottom = 16)
    {
        var stack = new StackPanel();
        if (title != null)
            stack.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 12), Classes = { "h2" } });
        var card = new Border { Margin = new Thickness(0, 0, 0, bottom), Child = stack };
        card.Classes.Add("card");
        Panel.Children.Add(card);
        return stack;
    }

    private static TextBox Box(string placeholder = "", double width = 340) => new()
    {
        Watermark = placeholder,
        Margin = new Thickness(0, 0, 0, 14),
        Width = width, HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// The button is disabled while the awaited handler runs, so a second click cannot start the
    /// same work twice. Exceptions are logged under the button text and do not propagate, and the
    /// finally block re-enables the button in every case.
    /// </summary>
    private static Button Btn(string text, Func<Task> click, bool primary = false)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8) };
        if (primary) b.Classes.Add("primary");
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try { await click(); }
            catch (Exception ex) { AppLog.Error($"Ferramenta '{text}'", ex); }
            finally { b.IsEnabled = true; }
        };
        return b;
    }

    /// <summary>
    /// Wraps a synchronous action in a completed task so it gets the same disabling and logging.
    /// </summary>
    private static Button Btn(string text, Action click, bool primary = false) =>
        Btn(text, () => { click(); return Task.CompletedTask; }, primary);

    private static WrapPanel Row(params Control[] items)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    /// <summary>
    /// The text starts as a placeholder in the faint brush. SetOut then switches it to the normal
    /// text brush, so the colour tells a placeholder from a real result.
    /// </summary>
    private TextBlock Output(StackPanel parent, string empty = "O resultado aparece aqui.")
    {
        var text = new TextBlock { Text = empty, TextWrapping = TextWrapping.Wrap, Foreground = Res("Faint") };
        text.Classes.Add("mono");
        var box = new Border { Margin = new Thickness(0, 8, 0, 0), Child = text };
        box.Classes.Add("well");
        parent.Children.Add(box);
        return text;
    }

    private void SetOut(TextBlock t, string value) { t.Text = value; t.Foreground = Res("Text"); }

    /// <summary>
    /// The status line is appended at call time, so it lands below whatever was added to the parent
    /// before it.
    /// </summary>
    private static TextBlock Status(StackPanel parent)
    {
        var t = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        t.Classes.Add("hint");
        parent.Children.Add(t);
        return t;
    }

    /// <summary>Linha "nome — valor" dos painéis de resultado (análise, DNS, hardware).</summary>
    private Control KeyValue(string name, string value, IBrush? valueBrush = null)
    {
        // The name column takes the remaining width and wraps, while the value column sizes to its
        // content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new TextBlock { Text = name, Foreground = Res("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        var v = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 0, 0, 0) };
        if (valueBrush != null) v.Foreground = valueBrush;
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        return new Border { Padding = new Thickness(0, 9), BorderBrush = Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
    }

    // ---------- Analyzer ----------

    private void ShowAnalyzer()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.analyzer")));
        Panel.Children.Add(M("Testa gateway, Wi-Fi × cabo, perda, jitter, DNS, MTU e bufferbloat, e dá uma nota de A+ a F."));

        // The grade box sits in the auto-sized left column and the status and buttons sit in the
        // star column beside it. The metric list goes below the whole row.
        var panel = Card();
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var grade = new TextBlock { Text = "—", FontSize = 44, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Res("Faint") };
        grade.Classes.Add("display");
        var gradeBox = new Border
        {
            Width = 104, Height = 104, CornerRadius = new CornerRadius(12),
            Background = Res("Bg2"), BorderBrush = Res("Line2"), BorderThickness = new Thickness(1),
            Child = grade
        };
        row.Children.Add(gradeBox);

        var side = new StackPanel { Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(side, 1);
        row.Children.Add(side);

        var status = new TextBlock { Text = "Nenhum teste nesta sessão." , Margin = new Thickness(0, 0, 0, 12), FontSize = 13, Classes = { "hint" } };
        side.Children.Add(status);

        panel.Children.Add(row);

        var list = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(list);

        side.Children.Add(Row(
            Btn(BelneNia.Core.I18n.Loc.T("tools.scan"), async () =>
            {
                status.Text = "Escaneando… leva uns 20 segundos.";
                try
                {
                    var report = await NetworkScanner.RunAsync();
                    // The report is saved to history before it is displayed. If AppendHistory
                    // throws, nothing is displayed and the catch shows the error in the status
                    // line.
                    NetworkScanner.AppendHistory(NetworkScanner.HistoryPath(AppInfo.DataDir), report);
                    grade.Text = report.Grade;
                    // Score cut-offs: for example, 85 gives Accent, 70 gives Warn and 59 gives
                    // Danger.
                    grade.Foreground = Res(report.Score >= 80 ? "Accent" : report.Score >= 60 ? "Warn" : "Danger");
                    // The list is cleared first, so a repeated scan replaces the metric rows
                    // instead of adding to them.
                    list.Children.Clear();
                    foreach (var m in report.Metrics)
                        list.Children.Add(KeyValue(m.Name, m.Value));
                    status.Text = $"Nota {report.Grade} ({report.Score}) · {report.Medium} · {report.At.LocalDateTime:g}";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            }, primary: true),
            Btn("Exportar imagem", () =>
            {
                try
                {
                    // Renders the whole view, not only the card, at 96 DPI with a minimum of 400
                    // by 300 pixels. For example, bounds of 350 by 900 give a 400 by 900 image.
                    var size = new Avalonia.PixelSize((int)Math.Max(400, Bounds.Width), (int)Math.Max(300, Bounds.Height));
                    using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(size, new Avalonia.Vector(96, 96));
                    bmp.Render(this);
                    // The file name carries the local time down to the second.
                    var path = System.IO.Path.Combine(AppInfo.DataDir, $"scan-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                    bmp.Save(path);
                    status.Text = "Imagem salva em " + path;
                }
                catch (Exception ex) { status.Text = ex.Message; }
            })));

        // History is read only once, when the page opens. A new scan updates the grade and the
        // metrics but not this card until the page is rebuilt.
        var history = NetworkScanner.LoadHistory(NetworkScanner.HistoryPath(AppInfo.DataDir));
        if (history.Count > 0)
        {
            var histCard = Card("Histórico");
            // Only the first eight entries, in the order LoadHistory returns them, coloured on the
            // live grade's cut-offs.
            foreach (var h in history.Take(8))
                histCard.Children.Add(KeyValue($"{h.At.LocalDateTime:g} · {h.Medium}", $"{h.Grade} ({h.Score})",
                    Res(h.Score >= 80 ? "Accent" : h.Score >= 60 ? "Warn" : "Danger")));
        }
    }

    // ---------- Ping ----------

    private void ShowPing()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H("Ping / TCPing"));
        Panel.Children.Add(M("Mede a latência até um endereço. Com porta, usa TCP (bom para servidores que bloqueiam ping)."));

        var card = Card();
        card.Children.Add(Label("Endereço"));
        var host = Box("ex.: 1.1.1.1 ou servidor.jogo.com");
        host.Text = "1.1.1.1";
        card.Children.Add(host);

        card.Children.Add(Label("Porta TCP (vazio = ping comum)"));
        var port = Box("ex.: 443", 160);
        card.Children.Add(port);

        // The output is created after the row so the result box sits below the buttons. Handlers
        // only run on a click, and by then the variable is set, which is why they use the
        // null-forgiving operator.
        TextBlock? output = null;
        card.Children.Add(Row(
            Btn("Medir", async () =>
            {
                SetOut(output!, "Medindo…");
                // Example: an empty port or "abc" gives null and a plain ping, while "443" gives a
                // TCP probe on that port.
                var p = int.TryParse(port.Text, out var n) ? n : (int?)null;
                // Null text becomes empty and surrounding spaces are trimmed before the eight
                // probes.
                var r = await TargetProber.ProbeAsync((host.Text ?? "").Trim(), p, false, count: 8);
                SetOut(output!, r.AvgMs is double ms ? $"média {ms:0.#} ms · perda {r.LossPercent:0.#}%" : "Sem resposta.");
            }, primary: true),
            Btn("Ping dos servidores BelneNia", async () =>
            {
                SetOut(output!, "Medindo…");
                var lines = new List<string>();
                // Regions are probed one after another, so total time grows with the number of
                // regions. Each line pads the name to 24 characters, left-aligned, and marks
                // estimated results.
                foreach (var region in _regions())
                {
                    var result = await RegionProber.ProbeAsync(region);
                    lines.Add($"{region.Name,-24} {(result.Ms is double m ? $"{m:0} ms" : "—")}{(result.Estimated ? " (estimado)" : "")}");
                }
                SetOut(output!, lines.Count == 0 ? "Nenhum servidor disponível." : string.Join("\n", lines));
            })));
        output = Output(card);
    }

    // ---------- MTR ----------

    private void ShowMtr()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.mtr")));
        Panel.Children.Add(M("Mostra cada salto até o destino, com ping e perda. Ajuda a achar onde a rota piora."));

        var card = Card();
        card.Children.Add(Label("Endereço"));
        var host = Box("ex.: 1.1.1.1");
        host.Text = "1.1.1.1";
        card.Children.Add(host);
        // Same deferred-output pattern as the ping page: the handler runs only after the output is
        // created below.
        TextBlock? output = null;

        card.Children.Add(Row(Btn("Rastrear rota", async () =>
        {
            SetOut(output!, "Rastreando… pode levar alguns segundos.");
            try
            {
                var hops = await MtrProber.TraceAsync((host.Text ?? "").Trim());
                // Column layout: hop number right-aligned in 4 characters, then the address or "*"
                // padded to 16, then the ping right-aligned in 8 with one decimal or a dash, then
                // the loss in 4 with no decimals.
                var lines = hops.Select(h => $"{h.Ttl,4}  {h.Address ?? "*",-16}  {(h.AvgMs is double a ? $"{a:0.0} ms" : "—"),8}  {h.LossPercent,4:0}%");
                SetOut(output!, "Salto Endereço          Ping      Perda\n" + string.Join("\n", lines));
            }
            catch (Exception ex) { SetOut(output!, ex.Message); }
        }, primary: true)));
        output = Output(card);
    }

    // ---------- Speed ----------

    private void ShowSpeed()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.speed")));
        Panel.Children.Add(M("Mede download e upload até o servidor BelneNia mais próximo."));

        var card = Card();
        TextBlock? output = null;
        card.Children.Add(Row(Btn("Iniciar teste", async () =>
        {
            SetOut(output!, "Testando… uns 15 segundos.");
            // A region qualifies only if it has both a probe host and a probe port. The first
            // qualifying region in the provider's order is used.
            var region = _regions().FirstOrDefault(r => r.ProbeHost is not null && r.ProbePort is not null);
            // Also catches the case where no region qualified, because the null-conditional access
            // gives null when FirstOrDefault returns nothing.
            if (region?.ProbeHost is null || region.ProbePort is null)
            {
                // Sem servidor disponível, cai num teste HTTP simples.
                try
                {
                    var fallback = await SpeedTest.RunHttpFallbackAsync("https://speed.cloudflare.com/__down?bytes=5000000");
                    SetOut(output!, $"Teste alternativo (HTTP): ↓ {fallback.DownloadMbps} Mbps");
                }
                catch (Exception ex) { SetOut(output!, "Teste alternativo (HTTP) falhou: " + ex.Message); }
                // Without a qualifying region, the relay test is never tried.
                return;
            }

            try
            {
                var r = await SpeedTest.RunAgainstRelayAsync(region.ProbeHost!, region.ProbePort.Value);
                SetOut(output!, $"{region.Name}\n↓ Download  {r.DownloadMbps} Mbps\n↑ Upload    {r.UploadMbps} Mbps" +
                                (r.LatencyMs is double ms ? $"\n  Ping      {ms:0} ms" : ""));
            }
            catch (Exception ex)
            {
                // The relay error is shown right away. It is then replaced by a message that keeps
                // that error and adds either the fallback result or the fallback's own failure.
                SetOut(output!, $"O servidor BelneNia não respondeu ({ex.Message}).");
                try
                {
                    var fallback = await SpeedTest.RunHttpFallbackAsync("https://speed.cloudflare.com/__down?bytes=5000000");
                    SetOut(output!, $"O servidor BelneNia não respondeu ({ex.Message}).\nTeste alternativo (HTTP): ↓ {fallback.DownloadMbps} Mbps");
                }
                catch (Exception fx) { SetOut(output!, $"O servidor BelneNia não respondeu ({ex.Message}).\nTeste alternativo (HTTP) falhou: {fx.Message}"); }
            }
        }, primary: true)));
        output = Output(card);
    }

    // ---------- DNS ----------

    private void ShowDns()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.dns")));
        Panel.Children.Add(M("Compara os DNS públicos mais usados e aplica o mais rápido no seu Windows. Dá para desfazer."));

        var card = Card();
        var list = new StackPanel();
        // Both variables are captured by all four handlers. best therefore carries over between
        // clicks, but it is reset whenever the page is rebuilt.
        DnsProbeResult? best = null;
        TextBlock? status = null;

        card.Children.Add(Row(
            Btn("Testar DNS", async () =>
            {
                list.Children.Clear();
                status!.Text = "Testando…";
                var results = await DnsOptimizer.ProbeAsync();
                // The best result is the first one, in the order ProbeAsync returns, that has an
                // average. Probes with no answer are skipped.
                best = results.FirstOrDefault(r => r.AvgMs is not null);
                foreach (var r in results)
                {
                    var line = r.Dns.Name + " (" + r.Dns.Primary + ")";
                    var val = r.AvgMs is double ms ? $"{ms:0.#} ms · perda {r.LossPercent:0}%" : "falhou";
                    // Only the row for the best result gets the accent brush.
                    list.Children.Add(KeyValue(line, val, r == best ? Res("Accent") : null));
                }
                status.Text = best == null ? "Nenhum DNS respondeu." : "Mais rápido: " + best.Dns.Name;
            }, primary: true),
            Btn("Aplicar o mais rápido", async () =>
            {
                // Applying needs a completed test in this page instance; after reopening the page,
                // the test must be run again.
                if (best == null) { status!.Text = "Faça o teste primeiro."; return; }
                var script = DnsOptimizer.BuildApplyScript(best.Dns.Primary, best.Dns.Secondary);
                // RunElevated returns null on success, so ?? turns null into the success text, and
                // any returned message is shown as it is.
                status!.Text = await RunElevated("dns-apply", script) ?? "DNS " + best.Dns.Name + " aplicado.";
            }),
            Btn("Limpar cache DNS", async () =>
            {
                status!.Text = await RunElevated("dns-flush") ?? "Cache limpo.";
            }),
            Btn("Desfazer", async () =>
            {
                status!.Text = await RunElevated("dns-undo") ?? "DNS original restaurado.";
            })));
        // Created after the row, like the outputs on the other pages; every handler uses it only
        // after a click.
        status = Status(card);
        card.Children.Add(list);
    }

    // ---------- Traffic Shaper ----------

    private void ShowShaper()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.shaper")));
        Panel.Children.Add(M("Limita a banda dos outros programas enquanto você joga (QoS do Windows, sem driver). O BelneNia e o jogo ficam de fora."));

        var card = Card();
        card.Children.Add(Label("Limite por programa (Kbps)"));
        var kbps = Box("ex.: 1000", 160);
        // Pre-filled with the saved limit.
        kbps.Text = _prefs.QosThrottleKbps.ToString();
        card.Children.Add(kbps);

        TextBlock? status = null;
        card.Children.Add(Row(Btn("Aplicar aos programas em segundo plano", async () =>
        {
            // Rejects empty, non-numeric and anything outside the range the synced config keeps
            // (AppConfigRules). Example: "50" → message, "1000" → applied.
            if (!int.TryParse(kbps.Text, out var rate) || rate < AppConfigRules.MinKbps || rate > AppConfigRules.MaxKbps)
            {
                status!.Text = $"Use um número de {AppConfigRules.MinKbps} a {AppConfigRules.MaxKbps} Kbps.";
                return;
            }
            // The limit is saved before the script runs, so it is kept even if the elevated action
            // fails.
            _prefs.QosThrottleKbps = rate;
            _prefs.SaveSynced();

            // Jogos e o próprio BelneNia ficam de fora; todo o resto entra com o mesmo limite.
            var exempt = new List<string> { AppInfo.ExePath };
            exempt.AddRange(_gameExes());
            // MainModule can throw for processes that cannot be inspected; those yield null and
            // are filtered out. Each Process is disposed in the finally block after its path is
            // read. The query is lazy and only runs at ToList below, where paths are compared
            // case-insensitively and the first 40 distinct ones are kept.
            var apps = System.Diagnostics.Process.GetProcesses()
                .Select(p => { try { return p.MainModule?.FileName; } catch { return null; } finally { p.Dispose(); } })
                .Where(p => p != null)!
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(40);
            var rules = apps.Select(p => new QosRule(p!, rate)).ToList();
            // The rules still include running games and BelneNia itself. The exempt list goes to the
            // script separately.
            var script = QosShaper.BuildApplyScript(rules, exempt);
            // The count shown is the number of rules built, including any exempt paths among them.
            status!.Text = await RunElevated("qos-apply", script) ?? $"Limite aplicado a {rules.Count} programas.";
        }, primary: true), Btn("Remover limites", async () =>
        {
            status!.Text = await RunElevated("qos-clear") ?? "Limites removidos.";
        })));
        status = Status(card);
    }

    // ---------- Multi-Internet ----------

    private void ShowMultiNet()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("tools.multinet")));
        Panel.Children.Add(M("Use até 4 conexões (cabo, Wi-Fi, celular). Reserva troca quando uma cai; Espelho manda pelas duas ao mesmo tempo."));

        var card = Card("Conexões deste PC");
        // Connections are listed only on Windows, at most four. On other systems the empty list
        // leads to the "none found" line.
        var ups = OperatingSystem.IsWindows() ? MultiInternet.ListUplinks(4) : new List<UplinkInfo>();
        var checks = new List<(CheckBox Box, UplinkInfo U)>();
        if (ups.Count == 0)
            card.Children.Add(new TextBlock { Text = "Nenhuma conexão encontrada.", Classes = { "hint" } });
        foreach (var u in ups)
        {
            // A box starts checked if its IPv4 address is among the saved addresses.
            var cb = new CheckBox
            {
                Content = $"{u.Name} · {u.Ipv4} · {(u.IsWifi ? "Wi-Fi" : "Cabo")} · ~{u.SpeedMbps} Mbps",
                IsChecked = _prefs.MultiNetIps.Contains(u.Ipv4),
                Margin = new Thickness(0, 2, 0, 6)
            };
            checks.Add((cb, u));
            card.Children.Add(cb);
        }

        card.Children.Add(Label("Modo", 10));
        var mode = new ComboBox { Margin = new Thickness(0, 0, 0, 14), Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        mode.Items.Add(new ComboBoxItem { Content = "Reserva (failover)", Tag = "failover" });
        mode.Items.Add(new ComboBoxItem { Content = "Espelho (mirror)", Tag = "mirror" });
        // Any saved mode other than "mirror" selects failover.
        mode.SelectedIndex = _prefs.MultiNetMode == "mirror" ? 1 : 0;
        card.Children.Add(mode);

        TextBlock? status = null;
        card.Children.Add(Row(Btn("Salvar", () =>
        {
            // Keeps at most four checked connections, in the order they are listed.
            _prefs.MultiNetIps = checks.Where(c => c.Box.IsChecked == true).Select(c => c.U.Ipv4).Take(4).ToList();
            // If nothing is selected, or the Tag is not a string, the mode falls back to failover.
            _prefs.MultiNetMode = (mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "failover";
            _prefs.SaveSynced();
            // The message reflects the values just saved, not what the current connection is
            // using.
            status!.Text = $"{_prefs.MultiNetIps.Count} conexão(ões) · modo {(_prefs.MultiNetMode == "mirror" ? "espelho" : "reserva")}. Vale a partir da próxima conexão.";
        }, primary: true)));
        status = Status(card);
    }

    // ---------- PC Boost ----------

    private void ShowBoost()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H(BelneNia.Core.I18n.Loc.T("boost.title")));
        Panel.Children.Add(M(PcBoost.UnrealTip));

        var card = Card();
        TextBlock? status = null;
        card.Children.Add(Row(
            Btn(BelneNia.Core.I18n.Loc.T("boost.apply"), async () =>
            {
                // The snapshot is taken and written before anything changes. SaveSnapshot keeps one
                // already on disk, so Desfazer has the state from before the first apply.
                var snap = PcBoost.Capture();
                PcBoost.SaveSnapshot(PcBoost.SnapshotPath(AppInfo.DataDir), snap);
                // Game processes are adjusted by a direct call before the elevated script runs, so
                // they change even if elevation then fails.
                PcBoost.BoostGameProcesses(_gameExes());
                status!.Text = await RunElevated("boost-apply", PcBoost.ApplyScript(true, true, true)) ?? "Boost aplicado. Use Desfazer para voltar ao que era.";
            }, primary: true),
            Btn(BelneNia.Core.I18n.Loc.T("boost.ram"), async () =>
            {
                // The engine answers "trimmed=N" on success.
                var ram = await RunElevated("boost-ram");
                // Examples: null or "trimmed=12" shows the success text; any other string, such as
                // an error, is shown as it is.
                status!.Text = ram is null || ram.StartsWith("trimmed=") ? "Memória RAM liberada." : ram;
            }),
            Btn(BelneNia.Core.I18n.Loc.T("boost.undo"), async () =>
            {
                // Undo reads the snapshot from disk rather than from memory, so it also works
                // after the app restarts.
                var snap = PcBoost.LoadSnapshot(PcBoost.SnapshotPath(AppInfo.DataDir));
                if (snap == null) { status!.Text = "Nada para desfazer."; return; }
                var error = await RunElevated("boost-undo", PcBoost.UndoScript(snap));
                // Once undone, the next apply captures afresh.
                if (error is null) File.Delete(PcBoost.SnapshotPath(AppInfo.DataDir));
                // If the undo fails, the snapshot file is kept so the undo can be tried again.
                status!.Text = error ?? "Ajustes desfeitos.";
            })));
        status = Status(card);
    }

    // ---------- Hardware ----------

    private void ShowHardware()
    {
        Panel.Children.Clear();
        Panel.Children.Add(H("Hardware"));
        Panel.Children.Add(M("Uso do processador e memória disponível agora."));

        var card = Card();
        var rows = new StackPanel();
        card.Children.Add(rows);

        var tip = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var tipBox = new Border { Background = Res("AccentSoft"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), Margin = new Thickness(0, 14, 0, 8), IsVisible = false, Child = tip };
        card.Children.Add(tipBox);

        // A local function, so the first load and the button both fill the same rows, tip and tip
        // box.
        async Task Refresh()
        {
            var s = HardwareMonitor.Read();
            rows.Children.Clear();
            // A missing reading shows a dash. For example, a CPU reading of 3.456 shows "3.5%".
            rows.Children.Add(KeyValue("CPU (BelneNia)", $"{s.CpuPercent?.ToString("0.0") ?? "—"}%"));
            rows.Children.Add(KeyValue("RAM disponível", $"{s.AvailableRamMb?.ToString("0") ?? "—"} MB"));
            rows.Children.Add(KeyValue("Núcleos", $"{s.ProcessorCount}"));

            try
            {
                var inbox = await _api.GetInboxAsync();
                // Only the daily text from the inbox is used; with none, the tip becomes empty.
                tip.Text = inbox.DailyGg is { } gg ? BelneNia.Core.I18n.Loc.T("daily.gg") + ": " + gg : "";
            }
            catch
            {
                tip.Text = "";
            }
            // The tip box is shown only when there is text to show.
            tipBox.IsVisible = !string.IsNullOrEmpty(tip.Text);
        }

        // The first refresh is started without awaiting, so the page appears at once. The button
        // path goes through Btn, which awaits Refresh and logs its errors.
        _ = Refresh();
        card.Children.Add(Row(Btn("Atualizar", Refresh)));
    }

    // ---------- helpers de ação elevada ----------

    private async Task<string?> RunElevated(string action, string? script = null)
    {
        // Every caller treats null as success, so the no-engine case must return text in order to
        // show as a failure.
        if (_engine == null) return "Serviço do BelneNia indisponível (precisa do serviço ou admin).";
        try
        {
            // The engine's answer is passed through unchanged. Exceptions become their message, so
            // callers never see a throw and simply show the text in their status line.
            return await _engine.RunElevatedAsync(action, script, null);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
