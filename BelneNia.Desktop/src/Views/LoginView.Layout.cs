/*
 * Builds the login screen in code: a two-column grid with a four-slide showcase on the left and
 * the sign-in form on the right. Populate creates every control, style and handler, taking colors
 * and icons from the view's or the application's resources. It also registers the controls the
 * view needs in a NameScope. InitializeComponent runs Populate and then looks those names up to
 * fill the fields. The handlers attached here are methods of the view, and the fields give them
 * the slides, dots, inputs and error area.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelneNia.Desktop.Views
{
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Filled only by InitializeComponent, after Populate; null! keeps them non-nullable until
        /// then. Each field's lookup name must match the name given to Named in Populate, or the
        /// lookup finds nothing.
        /// </summary>
        private Grid Slide0 = null!, Slide1 = null!, Slide2 = null!, Slide3 = null!;
        private Button Dot0 = null!, Dot1 = null!, Dot2 = null!, Dot3 = null!;
        private TextBox EmailBox = null!, PasswordBox = null!, TotpBox = null!, NameBox = null!;
        private StackPanel TotpPanel = null!, NamePanel = null!;
        private TextBlock TitleText = null!, SubtitleText = null!, SwitchHint = null!, ErrorText = null!;
        private Button SubmitButton = null!, SwitchButton = null!, ForgotButton = null!;
        private Border ErrorBox = null!;

        /// <summary>Builds the layout and binds the named controls to their fields.</summary>
        private void InitializeComponent()
        {
            Populate(this);
            T Get<T>(string name) where T : Control => this.FindControl<T>(name)!;
            Slide0 = Get<Grid>("Slide0"); Slide1 = Get<Grid>("Slide1"); Slide2 = Get<Grid>("Slide2"); Slide3 = Get<Grid>("Slide3");
            Dot0 = Get<Button>("Dot0"); Dot1 = Get<Button>("Dot1"); Dot2 = Get<Button>("Dot2"); Dot3 = Get<Button>("Dot3");
            EmailBox = Get<TextBox>("EmailBox"); PasswordBox = Get<TextBox>("PasswordBox");
            TotpBox = Get<TextBox>("TotpBox"); NameBox = Get<TextBox>("NameBox");
            TotpPanel = Get<StackPanel>("TotpPanel"); NamePanel = Get<StackPanel>("NamePanel");
            TitleText = Get<TextBlock>("TitleText"); SubtitleText = Get<TextBlock>("SubtitleText");
            SwitchHint = Get<TextBlock>("SwitchHint"); ErrorText = Get<TextBlock>("ErrorText");
            SubmitButton = Get<Button>("SubmitButton"); SwitchButton = Get<Button>("SwitchButton");
            ForgotButton = Get<Button>("ForgotButton"); ErrorBox = Get<Border>("ErrorBox");
        }

        /// <summary>
        /// Looks the key up first in the view's own resources for its current theme variant, then
        /// in the application's resources for the application's theme variant. A key found in
        /// neither throws KeyNotFoundException, so one missing resource stops the whole layout from
        /// being built.
        /// </summary>
        private static object? FindStaticResource(LoginView root, string key)
        {
            if (root.TryFindResource(key, root.ActualThemeVariant, out var value))
                return value;

            // Application.Current is null outside a running application; that lookup is then
            // skipped and the key counts as missing.
            var app = Application.Current;
            if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out value))
                return value;

            throw new KeyNotFoundException($"Static resource '{key}' not found.");
        }

        /// <summary>
        /// Builds the visual tree top-down: styles first, then the showcase parts, then the form,
        /// and last the root's content and name scope. Values from Res are read once here, so they
        /// are fixed values, not bindings that follow later resource changes.
        /// </summary>
        private static void Populate(LoginView root)
        {
            // Holds the names registered through Named. It becomes the root's scope only at the
            // end, once everything is built.
            var nameScope = new NameScope();

            // Returns object?, which is why most brushes and geometries are set through the
            // property indexer instead of typed properties such as Background.
            object? Res(string key) => FindStaticResource(root, key);

            // Sets Name and registers the element in one step, and returns it so it can be used
            // inline in initializers. Each name must be used only once in this scope.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // BeginInit and EndInit bracket the build, so the root finishes initialization once,
            // after its styles and content are set.
            root.BeginInit();

            // Base look of the slide indicators: 8×8 with a radius of 4, so they read as round.
            // The transitions animate width and background over 250 ms whenever the "active" class
            // is added or removed.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("dot"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 8d),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(TemplatedControl.BackgroundProperty, Res("Line2")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Layoutable.WidthProperty, Duration = TimeSpan.FromMilliseconds(250) },
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(250) }
                    })
                }
            });

            // Applies on top of the base dot style when "active" is also present. It widens the
            // dot from 8 to 24 and switches it to the accent brush, and both changes go through
            // the 250 ms transitions above.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("dot").Class("active"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 24d),
                    new Setter(TemplatedControl.BackgroundProperty, Res("Accent"))
                }
            });

            // 30×30 buttons for the previous and next arrows. Zero padding gives the glyph the
            // full 30 px.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("dotNav"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Res("Surface2")),
                    new Setter(TemplatedControl.BorderBrushProperty, Res("Line2")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.WidthProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // Class(":pointerover") selects the pseudo-class, so this applies while the pointer is
            // over the button and reverts when it leaves.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("dotNav").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Res("Surface")),
                    new Setter(TemplatedControl.BorderBrushProperty, Res("Accent"))
                }
            });

            // Showcase (left column)

            var brand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        // A 38 px accent tile holding the logo; its 10 and 8 px margins leave the
                        // path an area 18 px wide and 22 px tall.
                        Width = 38,
                        Height = 38,
                        CornerRadius = new CornerRadius(10),
                        [Border.BackgroundProperty] = Res("Accent"),
                        Child = new Path
                        {
                            [Path.DataProperty] = Res("IconLogo"),
                            [Shape.FillProperty] = Res("OnAccent"),
                            Stretch = Stretch.Uniform,
                            Margin = new Thickness(10, 8, 10, 8)
                        }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 2,
                        Children =
                        {
                            new StackPanel
                            {
                                // Name and tag side by side, both vertically centered so the
                                // smaller tag sits level with the middle of the 22 px name.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The explicit 22 px is a local value, so it takes
                                        // precedence over any font size the "display" style sets.
                                        Text = "BelneNia",
                                        Classes = { "display" },
                                        FontSize = 22,
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new Border
                                    {
                                        [Border.BackgroundProperty] = Res("AccentSoft"),
                                        CornerRadius = new CornerRadius(6),
                                        Padding = new Thickness(6, 2, 6, 2),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new TextBlock
                                        {
                                            Text = "PRO GAMING",
                                            FontSize = 10,
                                            FontWeight = FontWeight.SemiBold,
                                            [TextBlock.ForegroundProperty] = Res("Accent")
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // Small colored label at the top of a slide. It sets no row, so it lands in row 0 of
            // the slide grid. Background and foreground are taken as objects, so both resources
            // and fixed brushes fit.
            Border Badge(object? background, string text, object? foreground) => new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                [Border.BackgroundProperty] = background,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 0, 12),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    [TextBlock.ForegroundProperty] = foreground
                }
            };

            // Two-line heading in row 1 of the slide. Only the second line gets its own color; the
            // first keeps the inherited foreground.
            StackPanel Headline(string first, string second, object? secondForeground) => new StackPanel
            {
                [Grid.RowProperty] = 1,
                Spacing = 0,
                Children =
                {
                    new TextBlock { Text = first, Classes = { "display" }, FontSize = 44, LineHeight = 50 },
                    new TextBlock
                    {
                        Text = second,
                        Classes = { "display" },
                        FontSize = 44,
                        LineHeight = 50,
                        [TextBlock.ForegroundProperty] = secondForeground
                    }
                }
            };

            // Description in row 2, at most 440 px wide, with 14 px above and 26 px below before
            // the card.
            TextBlock Description(string text) => new TextBlock
            {
                [Grid.RowProperty] = 2,
                Text = text,
                Classes = { "hint" },
                FontSize = 13.5,
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 26)
            };

            // Puts a slide's content in row 3, inside a "card" styled border that is left-aligned
            // and at most 460 px wide.
            Border Card(Control content) => new Border
            {
                [Grid.RowProperty] = 3,
                Classes = { "card" },
                Padding = new Thickness(18, 16, 18, 16),
                MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = content
            };

            // Builds one slide as a grid of four auto rows, matching the rows set by Badge,
            // Headline, Description and Card. IsVisible and Opacity start together from one flag,
            // and the 300 ms opacity transition fades the slide whenever its opacity changes. The
            // name given here is what InitializeComponent looks up for the Slide fields.
            Grid Slide(string name, bool visible, Border badge, StackPanel headline, TextBlock description, Border card) =>
                Named(new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                    IsVisible = visible,
                    Opacity = visible ? 1 : 0,
                    Transitions = new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
                    },
                    Children = { badge, headline, description, card }
                }, name);

            // A 38 px circle: a corner radius of 19, half the size, makes the border round.
            // Brushes are passed as resource keys and resolved here.
            Border RouteNode(int column, string background, string borderBrush, Path icon) => new Border
            {
                [Grid.ColumnProperty] = column,
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(19),
                [Border.BackgroundProperty] = Res(background),
                [Border.BorderBrushProperty] = Res(borderBrush),
                BorderThickness = new Thickness(1),
                Child = icon
            };

            // Horizontal connector between two nodes: 2 px high, centered, with a 6 px gap at each
            // end.
            Border RouteLine(int column, string background) => new Border
            {
                [Grid.ColumnProperty] = column,
                Height = 2,
                // The card is left-aligned, so the * columns get no spare width: the line needs its own.
                MinWidth = 48,
                [Border.BackgroundProperty] = Res(background),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };

            // Caption in row 1, centered under the node in the same column.
            TextBlock RouteCaption(int column, string text) => new TextBlock
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = column,
                Text = text,
                Classes = { "caption" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };

            // RouteCaption takes no color, so the middle caption gets its accent foreground after
            // it is built.
            var relayCaption = RouteCaption(2, "BelneNia Multi-Rota");
            relayCaption[TextBlock.ForegroundProperty] = Res("Accent");

            // Three nodes in the Auto columns 0, 2 and 4, with lines in the star columns 1 and 3
            // between them. Row 0 holds the icons and row 1 the captions. The first line uses
            // "AccentLine" and the second "Accent".
            var routeDiagram = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    RouteNode(0, "Surface2", "Line2", new Path
                    {
                        [Path.DataProperty] = Res("IconMonitor"),
                        [Shape.StrokeProperty] = Res("Muted"),
                        StrokeThickness = 1.6,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(10)
                    }),
                    RouteLine(1, "AccentLine"),
                    RouteNode(2, "AccentSoft", "Accent", new Path
                    {
                        [Path.DataProperty] = Res("IconLogo"),
                        [Shape.FillProperty] = Res("Accent"),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(12, 10, 12, 10)
                    }),
                    RouteLine(3, "Accent"),
                    RouteNode(4, "Surface2", "Line2", new Path
                    {
                        [Path.DataProperty] = Res("IconServer"),
                        [Shape.StrokeProperty] = Res("Muted"),
                        StrokeThickness = 1.6,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(10)
                    }),
                    RouteCaption(0, "Você (0% Loss)"),
                    relayCaption,
                    RouteCaption(4, "Servidor Jogo")
                }
            };

            // Three columns: a fixed 42 px tile on the left, text filling the middle, and a tag
            // kept at its own width on the right.
            var voiceCard = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        // The tile and its text use fixed brushes instead of theme resources, so
                        // they look the same in every theme variant.
                        [Grid.ColumnProperty] = 0,
                        Width = 42,
                        Height = 42,
                        CornerRadius = new CornerRadius(10),
                        Background = new ImmutableSolidColorBrush(0xFF5865F2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "DC",
                            FontWeight = FontWeight.Bold,
                            FontSize = 18,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(14, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock
                            {
                                // Showcase texts are literals, not looked up through Loc, so they
                                // stay in Portuguese whatever Language is set to.
                                Text = "Discord Voice Engine Otimizado",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 14
                            },
                            new TextBlock
                            {
                                Text = "Prioridade alta de UDP de voz • Menor latência",
                                Classes = { "hint" },
                                FontSize = 12
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        [Border.BackgroundProperty] = Res("AccentSoft"),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 4, 8, 4),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "8ms RTT",
                            FontSize = 11,
                            FontWeight = FontWeight.Bold,
                            [TextBlock.ForegroundProperty] = Res("Accent")
                        }
                    }
                }
            };

            // One stat: a value in the accent brush above a caption, both centered in their
            // column.
            StackPanel Stat(int column, string value, string caption) => new StackPanel
            {
                [Grid.ColumnProperty] = column,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = value,
                        Classes = { "display" },
                        FontSize = 20,
                        [TextBlock.ForegroundProperty] = Res("Accent"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = caption,
                        Classes = { "caption" },
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            };

            // Three equal star columns, so each stat gets a third of the card's width.
            var performanceCard = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                Children =
                {
                    Stat(0, "+15%", "FPS Estável"),
                    Stat(1, "0.5ms", "Timer do Windows"),
                    Stat(2, "Zero Lag", "QoS Shaper")
                }
            };

            // One item: an 18×18 outlined icon above a short label. The stroke thickness is a
            // parameter because the check icon is drawn at 2 and the shield at 1.6.
            StackPanel Compliance(int column, string icon, double strokeThickness, string text) => new StackPanel
            {
                [Grid.ColumnProperty] = column,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 4,
                Children =
                {
                    new Path
                    {
                        // Stroke, not fill, so these icons are drawn as outlines in a fixed brush
                        // that does not change with the theme.
                        [Path.DataProperty] = Res(icon),
                        Stroke = new ImmutableSolidColorBrush(0xFF3DD6D0),
                        StrokeThickness = strokeThickness,
                        Width = 18,
                        Height = 18,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = text,
                        FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            };

            // Three equal columns; the first two reuse the same shield icon with different labels.
            var safetyCard = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                Children =
                {
                    Compliance(0, "IconShield", 1.6, "Vanguard Safe"),
                    Compliance(1, "IconShield", 1.6, "EAC & BattlEye"),
                    Compliance(2, "IconCheck", 2, "100% Kernel Wintun")
                }
            };

            var slides = new Panel
            {
                [Grid.RowProperty] = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Slide("Slide0", true,
                        Badge(Res("AccentSoft"), "⚡ TECNOLOGIA MULTI-ROTA", Res("Accent")),
                        Headline("Menos ping.", "Mais vitória.", Res("Accent")),
                        Description("O BelneNia envia seus pacotes simultaneamente por múltiplos relays redundantes. Se uma rota oscilar, a outra entrega na hora sem travar."),
                        Card(routeDiagram)),
                    Slide("Slide1", false,
                        Badge(new ImmutableSolidColorBrush(0xFF2A2F5A), "🎙\uFE0F DISCORD & VOZ CRISTALINA", new ImmutableSolidColorBrush(0xFF7289DA)),
                        Headline("Call limpa.", "Sem voz robô.", new ImmutableSolidColorBrush(0xFF5865F2)),
                        Description("Otimização dedicada para servidores de voz do Discord e chats in-game. Nunca mais sofra com voz picotada ou atraso na comunicação do time."),
                        Card(voiceCard)),
                    Slide("Slide2", false,
                        Badge(Res("AccentSoft"), "🚀 DESEMPENHO DO SISTEMA", Res("Accent")),
                        Headline("Mais FPS.", "Menor input lag.", Res("Accent")),
                        Description("Timer de sistema em 0.5ms, prioridade em tempo real da CPU e Traffic Shaper para downloads secundários não roubarem a banda do seu jogo."),
                        Card(performanceCard)),
                    Slide("Slide3", false,
                        Badge(new ImmutableSolidColorBrush(0xFF1D3E2F), "🛡\uFE0F 100% SEGURO & APROVADO", new ImmutableSolidColorBrush(0xFF3DD6D0)),
                        Headline("Zero banimento.", "Segurança total.", new ImmutableSolidColorBrush(0xFF3DD6D0)),
                        Description("Tecnologia pura de roteamento de rede Wintun. Zero injeção de DLLs ou arquivos na memória do jogo, garantindo total conformidade anti-cheat."),
                        Card(safetyCard))
                }
            };

            // Dot0 starts with "active" to match Slide0 being the visible slide, and the other
            // dots start plain. Each dot has its own click handler, and its name lets
            // InitializeComponent bind it to a Dot field.
            var dot0 = Named(new Button { Classes = { "dot", "active" } }, "Dot0");
            dot0.Click += root.Dot0_Click;
            var dot1 = Named(new Button { Classes = { "dot" } }, "Dot1");
            dot1.Click += root.Dot1_Click;
            var dot2 = Named(new Button { Classes = { "dot" } }, "Dot2");
            dot2.Click += root.Dot2_Click;
            var dot3 = Named(new Button { Classes = { "dot" } }, "Dot3");
            dot3.Click += root.Dot3_Click;

            // The arrow buttons are not named because no field refers to them; only their click
            // handlers reach the view.
            var previousButton = new Button { Classes = { "dotNav" }, Content = "‹", FontSize = 16 };
            previousButton.Click += root.PrevSlide_Click;
            var nextButton = new Button { Classes = { "dotNav" }, Content = "›", FontSize = 16 };
            nextButton.Click += root.NextSlide_Click;

            // A check icon followed by muted text, used for the two feature lines under the dots.
            StackPanel Feature(string text) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Path
                    {
                        [Path.DataProperty] = Res("IconCheck"),
                        [Shape.StrokeProperty] = Res("Accent"),
                        StrokeThickness = 2,
                        Width = 13,
                        Height = 13,
                        Stretch = Stretch.Uniform
                    },
                    new TextBlock
                    {
                        Text = text,
                        FontSize = 12.5,
                        [TextBlock.ForegroundProperty] = Res("Muted")
                    }
                }
            };

            var footer = new StackPanel
            {
                [Grid.RowProperty] = 2,
                Spacing = 16,
                Children =
                {
                    new Grid
                    {
                        // Dots go in the first Auto column and arrows in the last. The star column
                        // between them takes the spare width, which pushes the two groups to
                        // opposite edges.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 0,
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = { dot0, dot1, dot2, dot3 }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children = { previousButton, nextButton }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            Feature("Rotas otimizadas com mais de 100 servidores no mundo"),
                            Feature("Suporte a Discord, navegadores e mais de 140 jogos")
                        }
                    }
                }
            };

            // Left column of the root grid. Its 1 px border on the right edge only separates it
            // from the form.
            var showcase = new Border
            {
                [Grid.ColumnProperty] = 0,
                Classes = { "drag" },
                [Border.BackgroundProperty] = Res("Bg2"),
                [Border.BorderBrushProperty] = Res("Line"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new Panel
                {
                    Children =
                    {
                        new Border
                        {
                            // A glow layer under the content. As the panel's first child it is
                            // drawn behind the grid, and IsHitTestVisible false means it never
                            // takes pointer input.
                            [Border.BackgroundProperty] = Res("ContentGlow"),
                            IsHitTestVisible = false
                        },
                        new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                            Margin = new Thickness(52, 40, 52, 36),
                            Children = { brand, slides, footer }
                        }
                    }
                }
            };

            // Sign-in form (right column)

            var forgotButton = Named(new Button
            {
                [DockPanel.DockProperty] = Dock.Right,
                Classes = { "link" },
                Content = "Esqueci minha senha"
            }, "ForgotButton");
            // The button docks right in the password row. It is added to the DockPanel before the
            // caption, so the caption, as the last child, fills the remaining width on the left.
            forgotButton.Click += root.Forgot_Click;

            var passwordBox = Named(new TextBox { PasswordChar = '•', Watermark = "Sua senha" }, "PasswordBox");
            // The password and 2FA boxes share one KeyDown handler, so both react to keys the same
            // way.
            passwordBox.KeyDown += root.PasswordBox_KeyDown;

            // Hidden with TotpPanel until shown. MaxLength caps the input at 8 characters.
            var totpBox = Named(new TextBox { Watermark = "6 dígitos do autenticador", MaxLength = 8 }, "TotpBox");
            totpBox.KeyDown += root.PasswordBox_KeyDown;

            // Stretches to the form's width with a 44 px minimum height; the 20 px above separates
            // it from the last field or the error box.
            var submitButton = Named(new Button
            {
                Classes = { "primary" },
                Content = "Entrar",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 44,
                FontSize = 14,
                Margin = new Thickness(0, 20, 0, 0)
            }, "SubmitButton");
            // Clicks go to Submit_Click; key presses in the password and 2FA boxes go through
            // PasswordBox_KeyDown instead.
            submitButton.Click += root.Submit_Click;

            // Not named, since no field refers to it; with no column set it sits in column 0 of
            // the two-button grid.
            var googleButton = new Button
            {
                Content = "Google",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 40
            };
            googleButton.Click += root.Google_Click;

            // Column 2 of the "*,10,*" grid, so the two buttons share the width equally with a 10
            // px gap between them.
            var discordButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Content = "Discord",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 40
            };
            discordButton.Click += root.Discord_Click;

            // Named so the view reaches it through the SwitchButton field, next to SwitchHint.
            var switchButton = Named(new Button
            {
                Classes = { "link" },
                Content = "Criar conta grátis",
                FontSize = 13
            }, "SwitchButton");
            switchButton.Click += root.Switch_Click;

            // The form runs top to bottom: title, subtitle, the hidden name field, email, the
            // password row, the password box, the hidden 2FA field, the hidden error box, submit,
            // the divider row, the two sign-in buttons and the switch line. Spacing is 0, so every
            // gap comes from the margins on single items.
            var form = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    Named(new TextBlock { Text = "Entrar", Classes = { "h1" } }, "TitleText"),
                    Named(new TextBlock
                    {
                        Text = "Use sua conta BelneNia para continuar.",
                        Classes = { "hint" },
                        FontSize = 13,
                        Margin = new Thickness(0, 6, 0, 24)
                    }, "SubtitleText"),
                    Named(new StackPanel
                    {
                        IsVisible = false,
                        Margin = new Thickness(0, 0, 0, 14),
                        Children =
                        {
                            new TextBlock { Text = "Nome", Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 6) },
                            Named(new TextBox { Watermark = "Como podemos te chamar" }, "NameBox")
                        }
                    }, "NamePanel"),
                    new TextBlock { Text = "E-mail", Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 6) },
                    Named(new TextBox
                    {
                        Watermark = "voce@email.com",
                        Margin = new Thickness(0, 0, 0, 14)
                    }, "EmailBox"),
                    new DockPanel
                    {
                        Margin = new Thickness(0, 0, 0, 6),
                        Children =
                        {
                            forgotButton,
                            new TextBlock
                            {
                                Text = "Senha",
                                Classes = { "caption" },
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    passwordBox,
                    Named(new StackPanel
                    {
                        IsVisible = false,
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            new TextBlock { Text = "Código 2FA", Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 6) },
                            totpBox
                        }
                    }, "TotpPanel"),
                    Named(new Border
                    {
                        IsVisible = false,
                        [Border.BackgroundProperty] = Res("DangerSoft"),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 10, 12, 10),
                        Margin = new Thickness(0, 16, 0, 0),
                        Child = Named(new TextBlock
                        {
                            [TextBlock.ForegroundProperty] = Res("DangerText"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 12
                        }, "ErrorText")
                    }, "ErrorBox"),
                    submitButton,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                        Margin = new Thickness(0, 22, 0, 22),
                        Children =
                        {
                            new Border { Classes = { "divider" }, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Text = "ou",
                                Classes = { "caption" },
                                Margin = new Thickness(12, 0, 12, 0)
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "divider" },
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                        Children = { googleButton, discordButton }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 6,
                        Margin = new Thickness(0, 22, 0, 0),
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Text = "Não tem conta?",
                                Classes = { "hint" },
                                FontSize = 13,
                                VerticalAlignment = VerticalAlignment.Center
                            }, "SwitchHint"),
                            switchButton
                        }
                    }
                }
            };

            // Right column: the form card centered on the "Bg" background.
            var formPanel = new Panel
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "drag" },
                [Panel.BackgroundProperty] = Res("Bg"),
                Children =
                {
                    new Border
                    {
                        // A fixed 400 px card; after 32 px of padding on each side the form gets
                        // 336 px.
                        Classes = { "card" },
                        Width = 400,
                        Padding = new Thickness(32, 28, 32, 28),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = form
                    }
                }
            };

            // Columns 1.08* and *: of a view 1040 px wide, the showcase gets 1040 × 1.08 / 2.08 =
            // 540 px and the form 500 px.
            root.Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.08*,*"),
                Children = { showcase, formPanel }
            };

            // Closes the init batch opened above, after styles and content are both in place.
            root.EndInit();

            // The scope is attached after the tree exists, so FindControl in InitializeComponent
            // resolves names through it. Complete follows only once every Named call has
            // registered its name.
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }
    }
}
