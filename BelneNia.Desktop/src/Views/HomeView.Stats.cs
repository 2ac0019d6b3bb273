/*
 * Turns engine state and live statistics into what the home screen shows: the connect button and
 * orb, the status pill, ping, jitter and loss with grade pills, traffic, path lines, a latency
 * chart and an overall quality ring. RefreshStats is the hub. It picks the selected game's traffic
 * entry, derives the RTT and region, and when a quality snapshot exists it stores the history for
 * DrawChart and passes the snapshot to RefreshQualityPanel. The fields _status, _regions and
 * _history are shared across these methods. Colours are theme resources looked up by key through
 * Res.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using BelneNia.Core.Engine;
using BelneNia.Core.Net;
using BelneNia.Core.Tunnel;
using BelneNia.Desktop.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneNia.Desktop.Views;

/// <summary>Tela principal (Top Bar — Status Pill · Conexão Central · Seletor de Jogo · Métricas Visuais).</summary>
public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    /// <summary>
    /// Each of the three state strings switches on only its own class. Any other string clears all
    /// three classes and uses the Text brush.
    /// </summary>
    private void SetConnectLook(string state, string label)
    {
        ConnectButton.Classes.Set("primary", state == "idle");
        ConnectButton.Classes.Set("busy", state == "busy");
        ConnectButton.Classes.Set("connected", state == "connected");

        ConnectionOrb.Classes.Set("busy", state == "busy");
        ConnectionOrb.Classes.Set("connected", state == "connected");

        var onLabel = Res(state == "idle" ? "OnAccent" : state == "connected" ? "Accent" : "Text");
        ConnectLabel.Text = label;
        ConnectLabel.Foreground = onLabel;
        ConnectIcon.Stroke = onLabel;
    }

    private void SetStatusPill(string dotBrush, string text)
    {
        StatusDot.Fill = Res(dotBrush);
        StatusPillText.Text = text;
    }

    /// <summary>
    /// For example, region "R1" with rtt 23.6 gives "Conectado · R1 · 24 ms". With both null it
    /// gives just "Conectado".
    /// </summary>
    private static string ConnectedPillText(RegionItem? region, double? rtt)
    {
        var parts = new List<string> { "Conectado" };
        if (region != null) parts.Add(region.Name);
        if (rtt != null) parts.Add($"{rtt.Value:0} ms");
        return string.Join(" · ", parts);
    }

    private void RefreshStats(EngineStats? s)
    {
        // A null stats object leaves every value from the previous refresh on screen.
        if (s == null) return;

        var apps = s.Apps;
        int? gameId = _status?.GameId;
        // A per-game entry is used only when apps exist and the status names a game, matched by
        // GameId.
        AppTraffic? current =
            apps is { Count: > 0 } && gameId != null
                ? apps.FirstOrDefault(a => a.GameId == gameId)
                : null;

        // The region falls back to the status region. The RTT comes from the game entry only when
        // that entry has a region; otherwise the engine-wide relay RTT is used.
        int? regionId = current?.RegionId ?? _status?.RegionId;
        var rtt = current?.RegionId != null ? current.RelayRttMs : s.RelayRttMs;

        PingValue.Text = rtt != null ? $"{rtt.Value:0} ms" : "—";

        // The pill is rewritten here only while connected.
        if (_status?.State == EngineState.Connected)
        {
            var region = regionId is { } rid
                ? _regions.FirstOrDefault(r => r.Dto.Id == rid)
                : null;
            StatusPillText.Text = ConnectedPillText(region, rtt);
            // The live RTT, rounded, replaces the region's listed ping, and the region is flagged
            // as probed rather than estimated. This happens only while the relay is alive.
            if (region != null && rtt != null && s.RelayAlive)
            {
                region.PingMs = Math.Round(rtt.Value);
                region.Estimated = false;
                region.Probed = true;
            }
        }

        // A dead relay turns the ping red but keeps the last value.
        PingValue.Foreground = Res(s.RelayAlive ? "Text" : "Danger");
        TrafficValue.Text =
            $"{Format.Bytes(s.BytesUp)} enviados · {Format.Bytes(s.BytesDown)} recebidos";

        var q = s.Quality;
        if (q != null)
        {
            JitterValue.Text = $"{q.JitterMs:0.#} ms";
            LossValue.Text = $"{q.LossPercent:0.#}%";
            // At exactly 2% loss the value is coloured Warn, while GradeLabelForLoss still returns
            // "Bom" for it.
            LossValue.Foreground = Res(q.LossPercent >= 2 ? "Warn" : "Text");

            // A null RTT yields a null label, which hides the ping pill.
            SetMetricGrade(PingGrade, PingGradeText, GradeLabelForPing(rtt));
            SetMetricGrade(LossGrade, LossGradeText, GradeLabelForLoss(q.LossPercent));
            SetMetricGrade(JitterGrade, JitterGradeText, GradeLabelForJitter(q.JitterMs));

            // DrawChart reads the field, so the history must be assigned first.
            _history = q.History;
            DrawChart();
            RefreshQualityPanel(q);
        }

        var pathsLines = new List<string>();
        var paths = s.Paths;
        // With several paths each is listed, e.g. "A 20 ms · B —". With one path and a mode other
        // than "direto", the line reads "mode: name". Otherwise no path line is added.
        if (paths != null && paths.Count > 1)
            pathsLines.Add(string.Join(" · ", paths.Select(p =>
                p.Name + " " + (p.RttMs is { } x ? $"{x:0} ms" : "—"))));
        else if (s.PathMode is { } pm and not "direto")
        {
            if (paths != null && paths.Count == 1)
                pathsLines.Add($"{pm}: {paths[0].Name}");
        }
        if (s.LearnedRoutes > 0)
            pathsLines.Add($"{s.LearnedRoutes} servidor(es) novo(s) do jogo detectado(s)");
        PathsText.Text = string.Join("\n", pathsLines);

        // UpdateConnectionInfo writes this field only while not connected, so the two don't
        // overwrite each other.
        InfoProtocol.Text = s.PathMode ?? "UDP";
    }

    /// <summary>
    /// Besides the chart, this resets the loss colour and path text and shows the empty
    /// placeholder.
    /// </summary>
    private void ClearChart()
    {
        _history = [];
        ChartLine.Points = [];
        ChartFill.Points = [];
        ChartLoss.Children.Clear();

        ChartEmpty.IsVisible = true;
        ChartMaxLabel.Text = "";
        ChartMidLabel.Text = "";
        ChartMinLabel.Text = "";
        LossValue.Foreground = Res("Text");
        PathsText.Text = "";
    }

    private void UpdateConnectionInfo()
    {
        InfoState.Text = _status.State switch
        {
            EngineState.Connected => "Conectado",
            EngineState.Connecting => "Conectando",
            EngineState.Starting => "Ligando servidor",
            _ => "Desconectado"
        };

        InfoGame.Text = SelectedGame?.Name ?? "—";

        var region = SelectedRelay;
        InfoServer.Text = region == null
            ? "—"
            : region.PingMs is { } ms
                ? $"{region.Name} · {ms:0} ms"
                : region.Name;

        // If no server is selected, "—" appears when the game lists servers. "Automática (melhor)"
        // appears when it lists none or no game is selected.
        InfoRoute.Text = SelectedServer?.Name
            ?? (SelectedGame?.Dto.Servers?.Count > 0 ? "—" : "Automática (melhor)");

        if (_status.State != EngineState.Connected)
            InfoProtocol.Text = MultipathCheck.IsChecked == true ? "UDP · multipath" : "UDP";

        var st = _status;
        InfoSession.Text = st is { State: EngineState.Connected, ConnectedAt: { } since }
            ? Format.Elapsed(DateTimeOffset.UtcNow - since)
            : "—";
    }

    private void RefreshTime()
    {
        // When not connected, both texts keep their last value.
        if (_status is { State: EngineState.Connected, ConnectedAt: { } since })
        {
            var text = Format.Elapsed(DateTimeOffset.UtcNow - since);
            TimeValue.Text = text;
            InfoSession.Text = text;
        }
    }

    private void RefreshHistory()
    {
        // The first five entries are shown in the order LoadHistory returns them.
        var scans = NetworkScanner.LoadHistory(NetworkScanner.HistoryPath(AppInfo.DataDir))
            .Take(5)
            .ToList();

        HistoryEmpty.IsVisible = scans.Count == 0;
        HistoryList.IsVisible = scans.Count > 0;
        HistoryList.ItemsSource = scans.Select(HistoryRowFrom).ToList();
    }

    internal void RefreshQualityPanel(QualitySnapshot? q)
    {
        if (q == null)
        {
            // With no quality data, the lowest measured region ping gives a rough score. For
            // example, 45 ms maps to 90.
            var best = _regions.Where(r => r.PingMs != null).OrderBy(r => r.PingMs).FirstOrDefault();
            if (best != null)
            {
                var ping = best.PingMs!.Value;
                var guessScore = ping switch
                {
                    < 30 => 97,
                    < 50 => 90,
                    < 80 => 80,
                    < 120 => 70,
                    _ => 55,
                };
                ApplyQualityGrade(NetworkScanner.ToGrade(guessScore), guessScore);
            }
            else
            {
                QualityGrade.Text = "—";
                QualityLabel.Text = "Sem dados";
                QualityDesc.Text = "Conecte ou rode o Network Analyzer para avaliar.";
                QualityRing.SweepAngle = 0;
            }
            return;
        }

        // Each metric maps to 30–100 and the three are averaged. For example, avg 42 ms (90), loss
        // 0.8 (85) and jitter 12 (80) give 85.
        int pingScore = q.AvgMs switch
        {
            null => 40,
            < 30 => 100,
            < 50 => 90,
            < 80 => 75,
            < 120 => 55,
            _ => 35,
        };
        int lossScore = q.LossPercent switch
        {
            <= 0.5 => 100,
            <= 1 => 85,
            <= 3 => 60,
            _ => 30,
        };
        int jitterScore = q.JitterMs switch
        {
            <= 5 => 100,
            <= 15 => 80,
            <= 30 => 55,
            _ => 30,
        };
        double score = (pingScore + lossScore + jitterScore) / 3.0;
        ApplyQualityGrade(NetworkScanner.ToGrade(score), score);
    }

    private void ApplyQualityGrade(string grade, double score)
    {
        QualityGrade.Text = grade;
        // Any grade outside the A–D families falls to "Crítica".
        QualityLabel.Text = grade switch
        {
            "A+" or "A-" or "A" => "Excelente",
            "B+" or "B-" or "B" => "Boa",
            "C+" or "C-" or "C" => "Regular",
            "D" => "Fraca",
            _ => "Crítica",
        };
        QualityDesc.Text = score >= 90 ? "Sua conexão está em ótimas condições para jogos."
            : score >= 75 ? "Boa para a maioria dos jogos competitivos."
            : score >= 60 ? "Jogável, mas pode haver oscilações."
            : "Alta latência ou perda — revise a rede.";
        // The sweep is proportional to the score, with a 4° minimum so the ring stays visible. A
        // score of 85 gives 306°.
        QualityRing.SweepAngle = Math.Clamp(score / 100.0 * 360, 4, 360);
        // The colour cut-offs (75, 55) differ from the description's (90, 75, 60).
        QualityRing.Stroke = Res(score >= 75 ? "Accent" : score >= 55 ? "Warn" : "Danger");
    }

    private void SetMetricGrade(Border pill, TextBlock label, string? text)
    {
        // A null or empty label hides the pill instead of showing an empty badge.
        if (string.IsNullOrEmpty(text))
        {
            pill.IsVisible = false;
            return;
        }

        // These four words get the warning palette; every other label gets the accent one.
        bool warn = text is "Alto" or "Crítico" or "Atenção" or "Regular";
        pill.Background = Res(warn ? "WarnSoft" : "AccentSoft");
        label.Foreground = Res(warn ? "Warn" : "Accent");
        label.Text = text.ToUpperInvariant();
        pill.IsVisible = true;
    }

    /// <summary>
    /// Arms are tried in order, so { } catches every non-null ping of 120 ms or more. Null returns
    /// null, which hides the pill.
    /// </summary>
    private static string? GradeLabelForPing(double? ms) => ms switch
    {
        < 40 => "Excelente",
        < 80 => "Bom",
        < 120 => "Regular",
        { } => "Alto",
        null => null,
    };

    /// <summary>
    /// Every input gets a label, so this never returns null.
    /// </summary>
    private static string? GradeLabelForLoss(double loss) => loss switch
    {
        <= 0.5 => "Excelente",
        <= 2 => "Bom",
        <= 5 => "Atenção",
        _ => "Crítico",
    };

    private static string? GradeLabelForJitter(double jitter) => jitter switch
    {
        <= 5 => "Excelente",
        <= 15 => "Bom",
        <= 30 => "Regular",
        _ => "Alto",
    };

    private void DrawChart()
    {
        double width = ChartArea.Bounds.Width;
        double height = ChartArea.Bounds.Height;

        ChartLoss.Children.Clear();

        // With fewer than two samples or no width yet, the line and labels are cleared but the
        // placeholder's visibility is left as it was.
        if (_history.Count < 2 || width <= 0)
        {
            ChartLine.Points = [];
            ChartFill.Points = [];
            ChartMaxLabel.Text = "";
            ChartMidLabel.Text = "";
            ChartMinLabel.Text = "";
            return;
        }

        ChartEmpty.IsVisible = false;

        // The scale is 1.25 × the highest answered sample, with a floor of 40. A 60 ms peak gives
        // 75. When every sample is lost the scale is 50.
        double max = Math.Max(40, _history.Where(x => x != null).Select(x => (double)x!).DefaultIfEmpty(40).Max() * 1.25);
        ChartMaxLabel.Text = $"{max:0} ms";
        ChartMidLabel.Text = $"{max / 2:0} ms";
        ChartMinLabel.Text = "0 ms";

        // 119 steps let 120 samples span the width, with the newest at the right edge. For
        // example, width 238 and 10 samples give step 2 and startX 220.
        double xStep = width / 119.0;
        double startX = width - xStep * (_history.Count - 1);
        var lossBrush = Res("Danger");
        var line = new List<Point>();

        for (int i = 0; i < _history.Count; i++)
        {
            double x = startX + i * xStep;
            if (_history[i] is { } ms)
            {
                // 0 ms maps to height−2 and the scale maximum to y=6, which keeps a margin at both
                // edges.
                line.Add(new Point(x, height - 2 - (ms / max) * (height - 8)));
            }
            else
            {
                // Cauda perdida: traço vermelho fino (nunca desenha a 0 ms)
                var lossMark = new Rectangle
                {
                    Width = 2,
                    Height = height,
                    Fill = lossBrush,
                    Opacity = 0.6,
                };
                // Offsetting by 1 centres the 2-wide mark on the sample's x.
                Canvas.SetLeft(lossMark, x - 1);
                ChartLoss.Children.Add(lossMark);
            }
        }

        ChartLine.Points = line;
        // With fewer than two answered samples there is no area, so the previous fill goes too.
        ChartFill.Points = [];
        if (line.Count >= 2)
        {
            // Two bottom-edge corners close the line into a polygon for the area fill.
            var fill = new List<Point>(line)
            {
                new(line[^1].X, height),
                new(line[0].X, height),
            };
            ChartFill.Points = fill;
        }
    }

    private void StartSpin()
    {
        // The bar is made visible as well as indeterminate; StopAnimations reverses both.
        ConnectProgress.Opacity = 1;
        ConnectProgress.IsIndeterminate = true;
    }

    private void StopAnimations()
    {
        ConnectProgress.IsIndeterminate = false;
        ConnectProgress.Opacity = 0;
        // Clearing the pulse class and restoring full opacity leaves the dot static at any point
        // in its animation.
        StatusDot.Classes.Set("pulse", false);
        StatusDot.Opacity = 1;
    }

    private void SetFooter(string message, bool error = false, bool ok = false)
    {
        FooterText.Text = message;
        // Error takes precedence over ok when both are set.
        FooterText.Foreground = Res(error ? "DangerText" : ok ? "Accent" : "Muted");
    }
}
