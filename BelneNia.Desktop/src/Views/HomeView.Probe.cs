/*
 * Measures latency to each relay region and shows the results in this view's region rows, log,
 * footer, selected relay and dashboard. ProbeAsync has a full mode, which drives the probe button
 * and ends with a summary footer, and a quiet mode, which marks only unprobed regions as
 * measuring, logs only failed regions and may switch to a clearly faster relay. A busy flag keeps
 * probes from overlapping, and the finally block clears the measuring state and refreshes the
 * dashboard on every path after the guard. The file also handles resending the verification
 * message and builds the item template and wrapping panel for the info list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelneNia.Core.Api;
using BelneNia.Core.Engine;
using BelneNia.Core.Latency;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

public partial class HomeView : UserControl, IConnectionsHost, IRoomsHost
{
    private async Task ProbeAsync(bool quiet = false)
    {
        // Runs only when no probe is in flight, there is at least one region and the engine is
        // Idle; any other call returns without touching the UI.
        if (_probing || _regions.Count == 0 || _status.State != EngineState.Idle) return;
        // Set before the first await so that a second call made while this one waits hits the
        // guard and returns; the finally block clears it.
        _probing = true;
        if (!quiet)
        {
            ProbeButton.IsEnabled = false;
            SetFooter("Medindo o ping dos servidores...", false, false);
            AppLog.Info($"Probe início ({_regions.Count} regiões)");
        }

        try
        {
            if (!quiet)
            {
                foreach (var r in _regions) r.Measuring = true;
                UpdateLegs();
            }
            else
            {
                // Regions that already have a measurement keep showing their last value during a
                // quiet probe.
                foreach (var r in _regions.Where(r => !r.Probed)) r.Measuring = true;
            }

            // Results are matched to regions by index, so the loop below stops at whichever of the
            // two sequences is shorter.
            var results = await RegionProber.ProbeAllAsync(_regions.Select(r => r.Dto), default);
            // A quiet probe discards its results if the engine left Idle during the await;
            // a full probe still applies them.
            if (_status.State != EngineState.Idle && quiet) return;

            for (int i = 0; i < _regions.Count && i < results.Length; i++)
            {
                _regions[i].PingMs = results[i].Ms;
                _regions[i].Estimated = results[i].Estimated;
                _regions[i].Probed = true;
                _regions[i].Measuring = false;
                var dto = _regions[i].Dto;
                // Quiet probes log only regions with no response, while full probes log every
                // region, for example "23.4 ms (est.)" or "SEM RESPOSTA".
                if (quiet && results[i].Ms.HasValue) continue;
                var text = results[i].Ms is double ms
                    ? $"{ms:0.#} ms{(results[i].Estimated ? " (est.)" : "")}"
                    : "SEM RESPOSTA";
                AppLog.Info("Probe " + dto.Name + ": " + text);
            }

            if (quiet)
            {
                UpdateGameCompare();
                if (!_userPickedRelay && SelectedServer is null)
                {
                    var fastest = _regions.Where(r => r.PingMs.HasValue).OrderBy(r => r.PingMs).FirstOrDefault();
                    if (fastest != null)
                    {
                        var current = SelectedRelay;
                        // The relay changes only when the current one has no ping or the fastest
                        // beats it by more than 5 ms. With a current relay at 40 ms, a fastest at
                        // 34 ms switches, but one at 36 ms does not. With no current relay,
                        // nothing changes.
                        if (current != null && fastest != current
                            && (!current.PingMs.HasValue || fastest.PingMs < current.PingMs - 5))
                        {
                            RelaysList.SelectedItem = fastest;
                        }
                    }
                }
                return;
            }

            UpdateGameCompare();
            RefreshQualityPanel(null);
            var best = _regions.Where(r => r.PingMs.HasValue).OrderBy(r => r.PingMs).FirstOrDefault();
            // With a game server selected, the footer reports the route with the lowest GameMs;
            // First cannot throw because Any already confirmed such a region exists.
            if (SelectedServer != null && _regions.Any(r => r.GameMs.HasValue))
            {
                var bestRoute = _regions.Where(r => r.GameMs.HasValue).OrderBy(r => r.GameMs).First();
                SetFooter($"Melhor rota até {SelectedServer.Name}: {bestRoute.Name} (~{bestRoute.GameMs:0} ms).", false, false);
            }
            else if (best != null && !_userPickedRelay)
            {
                // The fastest region is auto-selected only while the user has not picked a relay
                // manually.
                RelaysList.SelectedItem = best;
                SetFooter(best.OnDemandBadge
                    ? $"Melhor servidor: {best.Name} ({best.PingText}). Ele liga quando você conectar."
                    : $"Melhor servidor: {best.Name} ({best.PingText}).", false, false);
            }
            else if (best == null)
            {
                // This branch is reached only when no region returned a ping.
                AppLog.Warn("Probe: nenhuma região respondeu (firewall UDP / host errado / relay sem heartbeat).");
                SetFooter("Nenhum servidor BelneNia respondeu. Verifique sua conexão.", true, false);
            }
            else
            {
                // This branch is reached when regions answered but the user's own relay choice is
                // kept and no game route is known.
                SetFooter("Ping atualizado.", false, false);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Probe falhou", ex);
            SetFooter("Falha ao medir ping: " + ex.Message, true, false);
        }
        finally
        {
            foreach (var r in _regions) r.Measuring = false;
            // The button comes back only if the engine is still Idle, because a connection may
            // have started during the probe.
            if (!quiet) ProbeButton.IsEnabled = _status.State == EngineState.Idle;
            _probing = false;
            UpdateLegs();
            // The dashboard receives the regions after Measuring has been cleared, so it never
            // shows a stale measuring state.
            _dash.SetRegions(_regions);
        }
    }

    /// <summary>
    /// The button stays disabled while the request is pending, which prevents duplicate sends. An
    /// ApiException message is shown as an error footer, and the finally block re-enables the
    /// button.
    /// </summary>
    private async void OnResendClick(object? sender, RoutedEventArgs e)
    {
        ResendButton.IsEnabled = false;
        try
        {
            var response = await _api.ResendVerificationAsync(default);
            SetFooter(response.Message, false, true);
        }
        catch (ApiException ex)
        {
            SetFooter(ex.Message, true, false);
        }
        finally
        {
            ResendButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each info item is a bordered row: an accent dot shown only when IsNew is true, followed by
    /// Title, Body and Meta texts bound by name to the item's DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> InfoItemTemplate = new((_, _) =>
    {
        var border = new Border
        {
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(6, 10, 6, 10),
        };
        // Resource observables let the brushes follow theme or resource changes instead of being
        // fixed at build time.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));

        // The first 14-pixel column holds only the dot, which keeps the texts aligned whether or
        // not the dot is visible.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };

        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Accent"));
        dot.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("IsNew"));
        grid.Children.Add(dot);

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var body = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
        body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("Muted"));
        texts.Children.Add(body);

        var meta = new TextBlock { FontSize = 10 };
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("Faint"));
        texts.Children.Add(meta);

        grid.Children.Add(texts);
        border.Child = grid;
        return border;
    });

    private static readonly FuncTemplate<Panel?> InfoItemsPanel = new(() =>
    {
        var panel = new WrapPanel();
        // Setting the value at Template priority lets styles or local values on the panel override
        // the orientation.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });
}
