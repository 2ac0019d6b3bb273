/*
 * Builds the whole Connections screen in code: PopulateLayout adds the view's local styles, builds
 * the header with the power card and plan pill, the upsell box, the app-card wrap panel with its
 * add-app flyout, and the traffic table. It then sets everything as the view's content inside a
 * vertical scroller. Controls that other code needs are created through Register, which names
 * them, adds them to one NameScope and stores them in the view's fields. That scope is attached to
 * the view and completed last. Colours and icons come from FindStaticResource, which looks in the
 * view first and then in the application.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BelneNia.Desktop.Infrastructure;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelneNia.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    // The named controls PopulateLayout registers, set as it builds them.
    ToggleSwitch PowerSwitch = null!;
    /// <summary>
    /// These fields are null only until PopulateLayout has run; the null-forgiving initialisers
    /// just silence nullable warnings, so touching them earlier throws at the first member access.
    /// </summary>
    TextBlock PowerLabel = null!, PowerSub = null!, PlanPillText = null!, TableEmpty = null!;
    Border PlanPill = null!, UpsellBox = null!;
    TextBox AddSearch = null!;
    ListBox AddList = null!;
    Button AddButton = null!;
    WrapPanel AppsPanel = null!;
    ItemsControl TrafficList = null!;

    /// <summary>
    /// Static and given the view as a parameter, so every style, handler and field assignment goes
    /// through root; AddRowTemplate must already be in root.Resources before this runs.
    /// </summary>
    private static void PopulateLayout(ConnectionsView root)
    {
        // A single scope collects every Register call below; it is attached to root and completed
        // only after the whole tree is built.
        var names = new NameScope();

        // Sizes each app card at 262 by 104 with a 14 right and bottom margin, so in the wrap
        // panel each card takes a 276-wide slot; at the 1240 max width that gives four cards per
        // row (4 × 276 = 1104, five would need 1380).
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("app-card"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 262d),
                new Setter(Layoutable.HeightProperty, 104d),
                new Setter(Border.BackgroundProperty, FindStaticResource<object>(root, "Surface")),
                new Setter(Border.BorderBrushProperty, FindStaticResource<object>(root, "Line")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 14, 14)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        // Only BorderBrush is animated, so the hover and "on" border changes fade
                        // over 150 ms while the "on" background switches at once.
                        Property = Border.BorderBrushProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    }
                })
            }
        });

        // Added after the base card style so that its BorderBrush wins while the pointer is over a
        // card.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("app-card").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, FindStaticResource<object>(root, "Line3"))
            }
        });

        // Added after the hover style, so a card with the "on" class keeps the accent border even
        // under the pointer; style order, not selector detail, decides which setter applies.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("app-card").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, FindStaticResource<object>(root, "AccentLine")),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x0F3DDC97u))
            }
        });

        // Matches the app card's size and margin so the add button sits in the same grid of slots
        // as the cards in the wrap panel.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("add-card"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 262d),
                new Setter(Layoutable.HeightProperty, 104d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 14, 14)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderBrushProperty, FindStaticResource<object>(root, "Line2")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Zero padding, zero min height and no border shrink these buttons to their text.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("mode"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource<object>(root, "Muted"))
            }
        });

        // Reaches into the button template's PART_ContentPresenter, because the hover background
        // and foreground are set there by the theme rather than on the Button itself.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("mode").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(ContentPresenter.ForegroundProperty, FindStaticResource<object>(root, "Text"))
            }
        });

        // A 22 by 22 button with corner radius 11 is a circle; its 0.55 opacity is raised to 1 by
        // the hover style below.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("remove"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 22d),
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Visual.OpacityProperty, 0.55)
            }
        });

        // Must come after the base remove style so its opacity overrides 0.55 on hover.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("remove").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });

        // Column header text style, applied through HeaderCell.
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("th"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource<object>(root, "Faint")),
                new Setter(TextBlock.LetterSpacingProperty, 0.6)
            }
        });

        // The card template builds a new app card for each item.
        root.Resources["AppCardTemplate"] = new FuncDataTemplate<ConnAppItem>((_, _) => root.BuildAppCard());

        // Power card
        var powerSwitch = root.PowerSwitch = Register(names, "PowerSwitch", new ToggleSwitch
        {
            MinWidth = 0d,
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center
        });
        // Click is raised by user interaction, so setting IsChecked from code does not run
        // Power_Click.
        powerSwitch.Click += root.Power_Click;

        // Docked right and placed first in the header DockPanel, so the title stack added after it
        // fills the remaining width.
        var powerCard = new Border
        {
            [DockPanel.DockProperty] = Dock.Right,
            Classes = { "card" },
            Padding = new Thickness(16, 10, 16, 10),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14d,
                Children =
                {
                    new StackPanel
                    {
                        // The two status lines start with their idle texts; they are reachable by
                        // name and field so other code can rewrite them.
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            (root.PowerLabel = Register(names, "PowerLabel", new TextBlock
                            {
                                Text = "BelneNia desligado",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 13d
                            })),
                            (root.PowerSub = Register(names, "PowerSub", new TextBlock
                            {
                                Text = "Liga os apps marcados",
                                FontSize = 11d,
                                Foreground = FindStaticResource<IBrush>(root, "Muted")
                            }))
                        }
                    },
                    powerSwitch
                }
            }
        };

        // Title and plan pill
        var planPill = root.PlanPill = Register(names, "PlanPill", new Border
        {
            Classes = { "pill" },
            VerticalAlignment = VerticalAlignment.Center,
            Background = FindStaticResource<IBrush>(root, "InfoSoft"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = root.PlanPillText = Register(names, "PlanPillText", new TextBlock
            {
                Text = "1 APP POR VEZ",
                Foreground = FindStaticResource<IBrush>(root, "Info")
            })
        });
        // A Border has no Click event, so the pill reacts to PointerPressed and shows a hand
        // cursor to signal it can be clicked.
        planPill.PointerPressed += root.PlanPill_Pressed;

        // The header DockPanel fills from its last child: powerCard takes the right edge and the
        // title stack takes the rest.
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 22),
            Children =
            {
                powerCard,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new StackPanel
                        {
                            // Title and plan pill share one horizontal row; the wrapping subtitle
                            // below them may take several lines.
                            Orientation = Orientation.Horizontal,
                            Spacing = 10d,
                            Children =
                            {
                                new TextBlock { Text = "Conexões", Classes = { "h1" } },
                                planPill
                            }
                        },
                        Register(names, "SubText", new TextBlock
                        {
                            Classes = { "hint" },
                            FontSize = 13d,
                            Margin = new Thickness(0, 5, 0, 0),
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Escolha o que passa pelo BelneNia: o jogo, o Discord, o navegador… cada um com a rota otimizada."
                        })
                    }
                }
            }
        };

        // Upsell box
        var upsellButton = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Classes = { "primary" },
            Content = "Ver plano Multi App",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The upsell button is docked right inside the box, so the two text lines to its left wrap
        // in the remaining width.
        upsellButton.Click += root.Upsell_Click;

        // The box is registered so other code can show or hide it as a whole.
        var upsellBox = root.UpsellBox = Register(names, "UpsellBox", new Border
        {
            Background = FindStaticResource<IBrush>(root, "InfoSoft"),
            BorderBrush = new ImmutableSolidColorBrush(0x555AA9FFu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 18),
            Child = new DockPanel
            {
                Children =
                {
                    upsellButton,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Fixed upsell copy; only the box as a whole is reachable by name.
                                Text = "Seu plano conecta um app por vez",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 13d
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 2, 0, 0),
                                Text = "Com o Multi App, o jogo, o Discord e o navegador passam pelo BelneNia juntos. Aqui você escolhe qual app vai agora."
                            }
                        }
                    }
                }
            }
        });

        // Add app flyout
        var addSearch = root.AddSearch = Register(names, "AddSearch", new TextBox
        {
            [DockPanel.DockProperty] = Dock.Top,
            Watermark = "Buscar app ou jogo…",
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Each edit to the search text raises AddSearch_Changed.
        addSearch.TextChanged += root.AddSearch_Changed;

        // The row template comes from the view's markup. Single selection means each selection
        // change carries at most one added item.
        var addList = root.AddList = Register(names, "AddList", new ListBox
        {
            Classes = { "plain" },
            SelectionMode = SelectionMode.Single,
            ItemTemplate = (IDataTemplate)root.Resources["AddRowTemplate"]!
        });
        // With single selection, AddList_SelectionChanged sees at most one added item per change.
        addList.SelectionChanged += root.AddList_SelectionChanged;

        // The local Margin repeats the add-card style value and, being a local value, takes
        // precedence over it; the flyout opens below the button aligned to its left edge.
        var addButton = root.AddButton = Register(names, "AddButton", new Button
        {
            Classes = { "add-card" },
            Margin = new Thickness(0, 0, 14, 14),
            [ToolTip.TipProperty] = "Adicionar app ou jogo",
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = new DockPanel
                {
                    Width = 340d,
                    Height = 420d,
                    Children = { addSearch, addList }
                }
            },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12d,
                Children =
                {
                    new Border
                    {
                        // A 38 by 38 border with radius 19 forms a circle behind the plus icon,
                        // which is stretched uniformly into 14 by 14.
                        Width = 38d,
                        Height = 38d,
                        CornerRadius = new CornerRadius(19),
                        Background = FindStaticResource<IBrush>(root, "Surface3"),
                        Child = new Path
                        {
                            Data = FindStaticResource<Geometry>(root, "IconPlus"),
                            Stroke = FindStaticResource<IBrush>(root, "Text"),
                            StrokeThickness = 2d,
                            Width = 14d,
                            Height = 14d,
                            Stretch = Stretch.Uniform
                        }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Fixed label texts inside the add card; they are not registered,
                                // so they cannot be looked up by name.
                                Text = "Adicionar app ou jogo",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 13d
                            },
                            new TextBlock
                            {
                                Text = "Discord, navegador, outro jogo…",
                                FontSize = 11d,
                                Foreground = FindStaticResource<IBrush>(root, "Muted")
                            }
                        }
                    }
                }
            }
        });

        // The wrap panel starts with the add button as its only child.
        var appsPanel = root.AppsPanel = Register(names, "AppsPanel", new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { addButton }
        });

        // Traffic table
        var tableCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Margin = new Thickness(0, 8, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    Register(names, "TableHead", new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("2*,1.4*,1.8*,0.8*,1.2*,1.2*,0.8*"),
                        Margin = new Thickness(24, 16, 24, 12),
                        Children =
                        {
                            HeaderCell("APLICATIVO", 0),
                            HeaderCell("SERVIDOR BELNENIA", 1),
                            HeaderCell("SERVIDOR DO APP", 2),
                            HeaderCell("PROTOCOLO", 3),
                            HeaderCell("ENVIADO", 4),
                            HeaderCell("RECEBIDO", 5),
                            HeaderCell("PING", 6)
                        }
                    }),
                    new Border
                    {
                        Classes = { "divider" },
                        Margin = new Thickness(24, 0, 24, 0)
                    },
                    (root.TableEmpty = Register(names, "TableEmpty", new TextBlock
                    {
                        Classes = { "hint" },
                        Margin = new Thickness(24, 22, 24, 22),
                        Text = "Ligue o BelneNia para ver o tráfego de cada app aqui."
                    })),
                    (root.TrafficList = Register(names, "TrafficList", new ItemsControl
                    {
                        Margin = new Thickness(0, 0, 0, 8),
                        ItemTemplate = new FuncDataTemplate<TrafficRow>((_, _) => root.BuildTrafficRow())
                    }))
                }
            }
        };

        // Footnote shown under the table at a small size, wrapping within the page width.
        var footnote = new TextBlock
        {
            Classes = { "hint" },
            FontSize = 11d,
            Margin = new Thickness(2, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Navegadores e Discord aprendem os servidores pelo próprio programa: os primeiros segundos depois de ligar ainda podem sair pela rota normal."
        };

        // With horizontal scrolling disabled, the content is measured at the viewport width, which
        // lets the wrap panel wrap and the text blocks break lines instead of growing sideways.
        root.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(40, 26, 40, 36),
                MaxWidth = 1240d,
                Children = { header, upsellBox, appsPanel, tableCard, footnote }
            }
        };

        // Attaching the scope to root makes names registered above resolvable from the view.
        NameScope.SetNameScope(root, names);
        // Completing the scope closes it to further registrations, so every Register call must run
        // before this line.
        names.Complete();
    }

    /// <summary>
    /// The column index must fall within the seven columns of the TableHead grid, 0 to 6; the "th"
    /// class supplies the header text style.
    /// </summary>
    private static TextBlock HeaderCell(string text, int column)
    {
        // The attached column is set in the initializer, so the cell lands in its grid column as
        // soon as it is added to the children.
        return new TextBlock
        {
            [Grid.ColumnProperty] = column,
            Classes = { "th" },
            Text = text
        };
    }

    /// <summary>
    /// Returns the element it was given, which lets the calls above name, register and assign a
    /// control inside a single initializer expression.
    /// </summary>
    private static T Register<T>(INameScope names, string name, T element) where T : StyledElement
    {
        // Setting Name as well as registering it keeps the control's own name the same as its key
        // in the scope.
        element.Name = name;
        // Each name is used once in PopulateLayout, since a scope maps every name to a single
        // element.
        names.Register(name, element);
        // The same instance is returned, so the field and the tree hold one control.
        return element;
    }

    /// <summary>
    /// Returns null when the key is found nowhere or when the value found is not a T, because of
    /// the as cast.
    /// </summary>
    private static T? FindStaticResource<T>(ConnectionsView root, string key) where T : class
    {
        // The view's own lookup is tried first, so its own resources take precedence over
        // application-wide ones.
        if (root.TryFindResource(key, out var value))
            return value as T;
        // Falls back to the application's resources, which covers lookups made before the view
        // sits in a tree and when no application instance exists.
        if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            return value as T;
        // Reached when neither the view nor the application has the key; callers pass this null
        // straight into setters and properties.
        return null;
    }
}
