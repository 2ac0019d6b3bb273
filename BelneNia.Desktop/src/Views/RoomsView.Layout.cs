/*
 * Builds the rooms page entirely in code and gives typed access to the controls that later code
 * reads and changes. BuildLayout adds the list and card styles to this control. It then assembles
 * the header with the join and create flyouts, the privacy notes, the upsell box, the room list
 * column and a hidden detail panel. It finally attaches one name scope that holds every named
 * element. The properties at the top resolve through that scope on each read, so they work only
 * after BuildLayout has attached it. The helpers at the bottom resolve resources once and attach
 * click handlers inline, so each section is one nested initializer.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelneNia.Desktop.Views
{
    public partial class RoomsView : UserControl
    {
        // The controls BuildLayout names, looked up in the view's name scope (what an .axaml
        // would generate as fields).
        private Button JoinButton => Part<Button>(nameof(JoinButton));
        /// <summary>
        /// Each property runs a fresh name-scope lookup on every read and keeps no cached
        /// reference. A handler that touches the same control many times can hold it in a local
        /// instead, which gives the same instance as long as BuildLayout does not run again.
        /// Reading any of these before BuildLayout has attached its scope fails, because
        /// GetNameScope then returns null and the null-forgiving operator hides it.
        /// </summary>
        private TextBox JoinCode => Part<TextBox>(nameof(JoinCode));
        /// <summary>
        /// The join password box masks input with a bullet. It is the only secret field in the join
        /// flyout, so an empty value here is how a room without a password is entered.
        /// </summary>
        private TextBox JoinPassword => Part<TextBox>(nameof(JoinPassword));
        /// <summary>
        /// Created hidden with the Danger brush set as a local value. Showing a message therefore
        /// takes both a Text and IsVisible set to true. Setting only the text leaves it invisible.
        /// </summary>
        private TextBlock JoinError => Part<TextBlock>(nameof(JoinError));
        /// <summary>
        /// Stretches across the 300 px flyout panel with centered content. Its Click is wired to
        /// OnJoinSubmit inside BuildLayout, so nothing else needs to subscribe.
        /// </summary>
        private Button JoinSubmit => Part<Button>(nameof(JoinSubmit));
        /// <summary>
        /// Its content is an icon and a label rather than a string. Its Flyout holds the create
        /// form, whose named fields are in the same scope, so they resolve here even while the
        /// flyout has never been opened.
        /// </summary>
        private Button CreateButton => Part<Button>(nameof(CreateButton));
        /// <summary>
        /// ModeHost starts checked and shares GroupName "mode" with the other mode button, so at
        /// creation exactly one of the two is checked. Reading one IsChecked value tells the mode
        /// as long as code does not clear both.
        /// </summary>
        private RadioButton ModeHost => Part<RadioButton>(nameof(ModeHost));
        /// <summary>
        /// A named TextBlock inside the radio button's content, so its wording can change without
        /// rebuilding the button. FontSize 11 is set locally, so it takes precedence over any size
        /// from the hint class.
        /// </summary>
        private TextBlock ModeHostHint => Part<TextBlock>(nameof(ModeHostHint));
        /// <summary>
        /// The second mode choice starts unchecked. Choosing it through the shared group unchecks
        /// ModeHost, and the reverse also holds.
        /// </summary>
        private RadioButton ModeBelneNia => Part<RadioButton>(nameof(ModeBelneNia));
        /// <summary>
        /// The hint under the second mode choice is registered like ModeHostHint, so code can
        /// change either description on its own.
        /// </summary>
        private TextBlock ModeBelneNiaHint => Part<TextBlock>(nameof(ModeBelneNiaHint));
        /// <summary>
        /// Typing stops at 40 characters, but the box can still be empty or all spaces, so any
        /// length or blank check has to happen when the value is read.
        /// </summary>
        private TextBox CreateName => Part<TextBox>(nameof(CreateName));
        /// <summary>
        /// The label asks for 4 or more characters, but BuildLayout sets only the 64-character
        /// typing cap. A minimum is not enforced by the box itself.
        /// </summary>
        private TextBox CreatePassword => Part<TextBox>(nameof(CreatePassword));
        /// <summary>
        /// Unlike the other create fields, it has no MaxLength, so its text has no length limit
        /// from the control. The watermark shows the expected shape: single ports, comma-separated,
        /// with dash ranges.
        /// </summary>
        private TextBox CreatePorts => Part<TextBox>(nameof(CreatePorts));
        /// <summary>
        /// Created with no children. Buttons placed here must be added after BuildLayout, and they
        /// cannot be given scope names then, since the scope is already completed.
        /// </summary>
        private WrapPanel CreatePresets => Part<WrapPanel>(nameof(CreatePresets));
        /// <summary>
        /// Hidden at creation, with the Danger foreground and wrapping inside the 340 px create
        /// panel. Like JoinError, it needs IsVisible set before any text shows.
        /// </summary>
        private TextBlock CreateError => Part<TextBlock>(nameof(CreateError));
        /// <summary>
        /// Stretches across the create panel. Its Click goes to OnCreateSubmit, subscribed through
        /// WithClick during construction.
        /// </summary>
        private Button CreateSubmit => Part<Button>(nameof(CreateSubmit));
        /// <summary>
        /// A Run inside the first privacy note rather than a control. Changing its Text rewrites
        /// the bold part of that note in place, and its SemiBold weight is set locally.
        /// </summary>
        private Run PrivacyTitle => Part<Run>(nameof(PrivacyTitle));
        /// <summary>
        /// The Run that follows PrivacyTitle in the same TextBlock. Its Muted foreground was set
        /// from the resource at build time, so a new Text keeps that color.
        /// </summary>
        private Run PrivacyText => Part<Run>(nameof(PrivacyText));
        /// <summary>
        /// Hidden at creation. It sits between the privacy notes and the main grid in the page
        /// StackPanel, so showing it pushes the rooms grid down by its height plus its 18 px bottom
        /// margin.
        /// </summary>
        private Border UpsellBox => Part<Border>(nameof(UpsellBox));
        /// <summary>
        /// SelectionChanged is already subscribed to RoomList_SelectionChanged inside BuildLayout.
        /// Setting SelectedItem or the items from code can therefore raise that handler too.
        /// </summary>
        private ListBox RoomList => Part<ListBox>(nameof(RoomList));
        /// <summary>
        /// Starts with no text. It is docked right in the heading row, so longer text takes width
        /// from the MINHAS SALAS heading beside it.
        /// </summary>
        private TextBlock LimitText => Part<TextBlock>(nameof(LimitText));
        /// <summary>
        /// Hidden at creation and placed directly below the list in the same column. It is not tied
        /// to the item count, so showing it while rooms exist would draw both.
        /// </summary>
        private Border ListEmpty => Part<Border>(nameof(ListEmpty));
        /// <summary>
        /// Starts as the off-state wording and is paired with LanSub. Neither text follows
        /// LanSwitch automatically.
        /// </summary>
        private TextBlock LanLabel => Part<TextBlock>(nameof(LanLabel));
        /// <summary>
        /// Its Muted foreground is a fixed local value, so replacing Text keeps the muted color.
        /// </summary>
        private TextBlock LanSub => Part<TextBlock>(nameof(LanSub));
        /// <summary>
        /// OnContent and OffContent are empty strings, so the switch shows no words of its own and
        /// LanLabel and LanSub carry the state. Lan_Click runs after IsChecked has flipped.
        /// </summary>
        private ToggleSwitch LanSwitch => Part<ToggleSwitch>(nameof(LanSwitch));
        /// <summary>
        /// Starts empty, with the h2 class and a local FontSize of 20 that takes precedence over
        /// the class size.
        /// </summary>
        private TextBlock RoomName => Part<TextBlock>(nameof(RoomName));
        /// <summary>
        /// Visible at creation, and its text is fixed. It uses the pill class background, because
        /// no local background is set on it, unlike ModePill.
        /// </summary>
        private Border OwnerPill => Part<Border>(nameof(OwnerPill));
        /// <summary>
        /// Its InfoSoft background is a local value, so it takes precedence over the pill class
        /// background.
        /// </summary>
        private Border ModePill => Part<Border>(nameof(ModePill));
        /// <summary>
        /// Starts as the host-mode text with the Info foreground. Code switching modes changes only
        /// this Text, so the pill colors stay the same for both modes.
        /// </summary>
        private TextBlock ModePillText => Part<TextBlock>(nameof(ModePillText));
        /// <summary>
        /// Starts empty in a monospace font with 1 unit of letter spacing. It sits on a Surface3
        /// chip next to the copy button that runs CopyCode_Click.
        /// </summary>
        private TextBlock RoomCode => Part<TextBlock>(nameof(RoomCode));
        /// <summary>
        /// Empty at creation, with the Faint foreground and a 6 px left gap after the copy button
        /// in the code row.
        /// </summary>
        private TextBlock RoomMeta => Part<TextBlock>(nameof(RoomMeta));
        /// <summary>
        /// Hidden at creation, with an empty title and text. If it is shown before both are filled,
        /// it renders as a bordered box with nothing inside.
        /// </summary>
        private Border HostInfo => Part<Border>(nameof(HostInfo));
        /// <summary>
        /// SemiBold at 12 px. Its only content is what code assigns.
        /// </summary>
        private TextBlock HostInfoTitle => Part<TextBlock>(nameof(HostInfoTitle));
        /// <summary>
        /// Wraps inside the HostInfo border and uses the hint class with a local 12 px size.
        /// </summary>
        private TextBlock HostInfoText => Part<TextBlock>(nameof(HostInfoText));
        /// <summary>
        /// Starts with an em dash placeholder. The copy button beside it runs CopyMyIp_Click.
        /// </summary>
        private TextBlock MyIp => Part<TextBlock>(nameof(MyIp));
        /// <summary>
        /// Named even though it starts with a fixed header, so the card's title can be reworded
        /// while keeping the th class look.
        /// </summary>
        private TextBlock RelayTitle => Part<TextBlock>(nameof(RelayTitle));
        /// <summary>
        /// Trims to one line with an ellipsis. That works here because its card has a bounded
        /// star-column width, about 218.5 px at the page's widest.
        /// </summary>
        private TextBlock RelayText => Part<TextBlock>(nameof(RelayText));
        /// <summary>
        /// Hidden at creation and trimmed like RelayText. When it is shown, it adds a second line
        /// under the server text, 2 px below.
        /// </summary>
        private TextBlock RelaySub => Part<TextBlock>(nameof(RelaySub));
        /// <summary>
        /// Starts with the em dash placeholder. Any count written here replaces it as plain text.
        /// </summary>
        private TextBlock OnlineText => Part<TextBlock>(nameof(OnlineText));
        /// <summary>
        /// Starts with the em dash placeholder. The explanation tooltip sits on its card Border, so
        /// hovering anywhere on the card shows it.
        /// </summary>
        private TextBlock BlockedText => Part<TextBlock>(nameof(BlockedText));
        /// <summary>
        /// No item container here adds side margins, so each row from BuildMemberRow supplies its
        /// own to line up under the header grid.
        /// </summary>
        private ItemsControl MemberList => Part<ItemsControl>(nameof(MemberList));
        /// <summary>
        /// Wraps within the members card, with 22 px side margins matching the header grid and
        /// divider.
        /// </summary>
        private TextBlock HowTo => Part<TextBlock>(nameof(HowTo));
        /// <summary>
        /// Visible at creation but inside the hidden DetailPanel. Hiding it removes the whole
        /// security and ports card, with its switches, ports and password rows.
        /// </summary>
        private Border OwnerSettings => Part<Border>(nameof(OwnerSettings));
        /// <summary>
        /// Click reaches Lock_Click after IsChecked has flipped. Setting IsChecked from code to
        /// mirror stored state raises no Click, so it does not loop back into the handler.
        /// </summary>
        private ToggleSwitch LockSwitch => Part<ToggleSwitch>(nameof(LockSwitch));
        /// <summary>
        /// Same shape as LockSwitch, with Approval_Click as its handler and no visible on or off
        /// text.
        /// </summary>
        private ToggleSwitch ApprovalSwitch => Part<ToggleSwitch>(nameof(ApprovalSwitch));
        /// <summary>
        /// Open_Click runs after IsChecked has flipped. OpenWarning is not bound to this switch, so
        /// any link between the two is made in code.
        /// </summary>
        private ToggleSwitch OpenSwitch => Part<ToggleSwitch>(nameof(OpenSwitch));
        /// <summary>
        /// Hidden at creation, with the WarnSoft background and a Warn-colored wrapping message. It
        /// sits between the switch row and the divider, so showing it pushes the ports and password
        /// rows down.
        /// </summary>
        private Border OpenWarning => Part<Border>(nameof(OpenWarning));
        /// <summary>
        /// Fills the width left of its Salvar button. That button runs OnPortsSave, so the typed
        /// text is read only when it is clicked.
        /// </summary>
        private TextBox PortsBox => Part<TextBox>(nameof(PortsBox));
        /// <summary>
        /// Empty at creation and wrapping under PortsBox. As with CreatePresets, anything added
        /// later cannot get a scope name.
        /// </summary>
        private WrapPanel Presets => Part<WrapPanel>(nameof(Presets));
        /// <summary>
        /// Named so its fixed text can be replaced, for example to say whether a password is set.
        /// It keeps the label class spacing.
        /// </summary>
        private TextBlock PasswordLabel => Part<TextBlock>(nameof(PasswordLabel));
        /// <summary>
        /// Docked at the far right of the password row. It runs RemovePassword_Click, independent
        /// of what PasswordBox contains.
        /// </summary>
        private Button RemovePasswordButton => Part<Button>(nameof(RemovePasswordButton));
        /// <summary>
        /// Masked, capped at 64 characters of typing, and filling the space left after both
        /// buttons. The Salvar button beside it runs SavePassword_Click.
        /// </summary>
        private TextBox PasswordBox => Part<TextBox>(nameof(PasswordBox));
        /// <summary>
        /// Left-aligned so it keeps its content width at the bottom of the detail panel instead of
        /// spanning it.
        /// </summary>
        private Button LeaveButton => Part<Button>(nameof(LeaveButton));
        /// <summary>
        /// Hidden at creation in column 2 of the main grid. Because it holds all six detail
        /// sections, hiding it hides them all, whatever their own IsVisible values.
        /// </summary>
        private StackPanel DetailPanel => Part<StackPanel>(nameof(DetailPanel));

        /// <summary>
        /// GetNameScope returns the scope attached by BuildLayout. Find returns null for a name
        /// that was never registered, and the trailing null-forgiving operator defers that failure
        /// to the first member access on the result.
        /// </summary>
        private T Part<T>(string name) where T : class => NameScope.GetNameScope(this)!.Find<T>(name)!;

        /// <summary>
        /// Builds the whole view in code. Named elements go into a scope local to this method.
        /// Styles are added to this control, so they apply to it and its descendants, and among
        /// equally matching rules the later one wins.
        /// </summary>
        private void BuildLayout()
        {
            // Until the end of BuildLayout this scope is reachable only through the local, so no
            // Part-based property can be read while the tree is being built.
            var nameScope = new NameScope();

            // Sets Name and registers the element under the same string, then returns the element
            // so the call can sit inside an object initializer. Register throws if another element
            // already holds the name, so each name must be unique across the whole view, flyout
            // contents included. The StyledElement constraint lets Runs such as PrivacyTitle be
            // named too.
            T Named<T>(T element, string name) where T : StyledElement
            {
                // Setting Name as well as registering it makes the element's own Name report the
                // same key that the properties look up.
                element.Name = name;
                // The scope keeps a reference to every registered element, whether or not it is in
                // the visual tree. This is why flyout contents resolve before their flyout opens.
                nameScope.Register(name, element);
                // Returning the element lets calls nest, as in Named(WithResource(...)), where the
                // resource is applied first and the named result is then registered.
                return element;
            }

            // List item containers get no padding and an 8 px gap below each card. Their
            // background is fully transparent (alpha byte 0x00 in the ARGB literal), so the card
            // Border from the item template is the only visible surface.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rooms").Child().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                }
            });
            // In the default theme, hover and selection are painted on the item template's
            // PART_ContentPresenter. This rule and the next reset that part to transparent, so
            // item state shows only through the card border rules further down.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rooms").Child().OfType<ListBoxItem>().Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                }
            });
            // Like the pointer-over rule before it, this matches only a ContentPresenter named
            // PART_ContentPresenter inside the item's template, so the reset applies to that one
            // template part.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rooms").Child().OfType<ListBoxItem>().Class(":selected")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                }
            });
            // The base card look. Its border brush is read once, so the hover and selection rules
            // after it must set BorderBrush themselves to change it.
            Styles.Add(new Style(x => x.OfType<Border>().Class("room-card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("Surface")),
                    new Setter(Border.BorderBrushProperty, FindStaticResource("Line")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 12)),
                }
            });
            // This overrides the border brush set by the room-card rule at 61 only because it is
            // added later. Reordering these three card rules changes which border shows.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rooms").Child().OfType<ListBoxItem>().Class(":pointerover")
                .Descendant().OfType<Border>().Class("room-card"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, FindStaticResource("Line3")),
                }
            });
            // This rule must stay after the pointer-over rule at 72. Avalonia lets the later of
            // two equally matching styles win, so a card that is both hovered and selected keeps
            // the accent border. The background's alpha byte 0x0F is 15 of 255, about a 6 % tint
            // over the card surface.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rooms").Child().OfType<ListBoxItem>().Class(":selected")
                .Descendant().OfType<Border>().Class("room-card"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, FindStaticResource("AccentLine")),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x0F3DDC97u)),
                }
            });
            // Applies to every TextBlock with the th class under this control: the MINHAS SALAS
            // heading, the four stats titles including RelayTitle, and the member column headers.
            // Changing it restyles all of them together.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("th"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("Faint")),
                    new Setter(TextBlock.LetterSpacingProperty, 0.6),
                }
            });
            // The field StackPanels in both flyouts and the password and ports areas have no
            // Spacing. The 4 px bottom margin is therefore the only gap between a label and its
            // input.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("Muted")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("mini"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 11d),
                    new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 0, 0)),
                }
            });
            // MinHeight is reset to 0 because a larger minimum would override the fixed Height,
            // since layout clamps Height up to MinHeight. That would make the icon button taller
            // than its 26 px width.
            Styles.Add(new Style(x => x.OfType<Button>().Class("copy"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 26d),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // MaxLength only limits typing, so OnJoinSubmit can still receive empty text. The join
            // password uses the same 64-character cap as CreatePassword and PasswordBox, so a
            // password set through either of those can be typed here in full. JoinError starts
            // hidden.
            var joinButton = Named(new Button
            {
                Classes = { "ghost" },
                Content = "Entrar com código",
                Flyout = new Flyout
                {
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Content = new StackPanel
                    {
                        Width = 300,
                        Spacing = 10,
                        Margin = new Thickness(4),
                        Children =
                        {
                            new TextBlock { Text = "Entrar numa sala", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Peça o código para o dono da sala. Funciona em qualquer plano.",
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Código da sala" },
                                    Named(WithResource(new TextBox { Watermark = "ABCD-2345", MaxLength = 12 },
                                        TemplatedControl.FontFamilyProperty, "MonoFont"), "JoinCode"),
                                }
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Senha (se tiver)" },
                                    Named(new TextBox { PasswordChar = '•', MaxLength = 64 }, "JoinPassword"),
                                }
                            },
                            Named(WithResource(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false },
                                TextBlock.ForegroundProperty, "Danger"), "JoinError"),
                            Named(WithClick(new Button
                            {
                                Classes = { "primary" },
                                Content = "Entrar",
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                            }, OnJoinSubmit), "JoinSubmit"),
                        }
                    }
                }
            }, "JoinButton");

            // Host mode is checked by default, and the shared GroupName makes the two choices
            // mutually exclusive. The 6-person limit in ModeHostHint is repeated in the upsell
            // title, so the two texts change together. CreatePresets is created empty, and
            // CreateError starts hidden.
            var createButton = Named(new Button
            {
                Classes = { "primary" },
                Flyout = new Flyout
                {
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Content = new StackPanel
                    {
                        Width = 340,
                        Spacing = 10,
                        Margin = new Thickness(4),
                        Children =
                        {
                            new TextBlock { Text = "Nova sala", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                            new StackPanel
                            {
                                Spacing = 6,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Tipo" },
                                    Named(new RadioButton
                                    {
                                        GroupName = "mode",
                                        IsChecked = true,
                                        Content = new StackPanel
                                        {
                                            Margin = new Thickness(2, 0, 0, 0),
                                            Children =
                                            {
                                                new TextBlock { Text = "Pelo seu PC (host)", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                                                Named(new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 11,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Grátis, até 6 pessoas. Os amigos ligam direto no seu PC, que precisa estar com a sala aberta.",
                                                }, "ModeHostHint"),
                                            }
                                        }
                                    }, "ModeHost"),
                                    Named(new RadioButton
                                    {
                                        GroupName = "mode",
                                        Content = new StackPanel
                                        {
                                            Margin = new Thickness(2, 0, 0, 0),
                                            Children =
                                            {
                                                new TextBlock { Text = "Rede BelneNia", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                                                Named(new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 11,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Tudo pelo servidor BelneNia: ninguém vê o IP de ninguém e a sala funciona sem você. Multi App e Squad.",
                                                }, "ModeBelneNiaHint"),
                                            }
                                        }
                                    }, "ModeBelneNia"),
                                }
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Nome" },
                                    Named(new TextBox { Watermark = "Ex.: Squad da sexta", MaxLength = 40 }, "CreateName"),
                                }
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Senha (opcional, 4 ou mais caracteres)" },
                                    Named(new TextBox { PasswordChar = '•', MaxLength = 64 }, "CreatePassword"),
                                }
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Portas do jogo (o resto fica fechado)" },
                                    Named(WithResource(new TextBox { Watermark = "Ex.: 25565 ou 27015, 7777-7780" },
                                        TemplatedControl.FontFamilyProperty, "MonoFont"), "CreatePorts"),
                                    Named(new WrapPanel { Margin = new Thickness(0, 6, 0, 0) }, "CreatePresets"),
                                }
                            },
                            Named(WithResource(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false },
                                TextBlock.ForegroundProperty, "Danger"), "CreateError"),
                            Named(WithClick(new Button
                            {
                                Classes = { "primary" },
                                Content = "Criar sala",
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                            }, OnCreateSubmit), "CreateSubmit"),
                        }
                    }
                },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        WithResource(new Path
                        {
                            Stroke = new ImmutableSolidColorBrush(0xFF06110Cu),
                            StrokeThickness = 2.2,
                            Width = 11,
                            Height = 11,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Center,
                        }, Path.DataProperty, "IconPlus"),
                        new TextBlock { Text = "Criar sala", VerticalAlignment = VerticalAlignment.Center },
                    }
                }
            }, "CreateButton");

            // A two-part header: the action buttons docked right and the title block filling the
            // rest. Its 20 px bottom margin separates it from the privacy bar.
            var header = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 20),
                Children =
                {
                    new StackPanel
                    {
                        // Docked right and listed first, so the title block, as the DockPanel's
                        // last child, fills the remaining width. Both buttons open their flyouts
                        // with BottomEdgeAlignedRight, which aligns the flyout's right edge with
                        // the button so it extends leftward into the page.
                        [DockPanel.DockProperty] = Dock.Right,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { joinButton, createButton }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new StackPanel
                            {
                                // Title row: the h1 text and a small pill. The pill is centered
                                // vertically, so it sits in the middle of the taller heading line.
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock { Text = "Salas", Classes = { "h1" } },
                                    WithResource(new Border
                                    {
                                        Classes = { "pill" },
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = WithResource(new TextBlock { Text = "LAN VIRTUAL" }, TextBlock.ForegroundProperty, "Info"),
                                    }, Border.BackgroundProperty, "InfoSoft"),
                                }
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                FontSize = 13,
                                Margin = new Thickness(0, 5, 0, 0),
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Jogue em LAN com os amigos: pela rede do BelneNia ou com o seu PC como host, junto com a otimização de rota.",
                            },
                        }
                    },
                }
            };

            // In the two nested WithResource calls, the inner one sets the background and the
            // outer one the border brush. The WrapPanel moves the three notes onto new lines on
            // narrow windows. Every note but the last keeps a 26 px right margin as the gap
            // between them.
            var privacyBar = WithResource(WithResource(new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 11),
                Margin = new Thickness(0, 0, 0, 18),
                Child = new WrapPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // The first of three notes. Only this one has named Runs, so its
                            // wording can change at run time while the other two keep fixed text.
                            // With Stretch Uniform, each icon's geometry is scaled to fit its box:
                            // 14, 13 and 10 px here.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 2, 26, 2),
                            Children =
                            {
                                WithResource(WithResource(new Path
                                {
                                    StrokeThickness = 1.8,
                                    Width = 14,
                                    Height = 14,
                                    Stretch = Stretch.Uniform,
                                    VerticalAlignment = VerticalAlignment.Center,
                                }, Path.DataProperty, "IconShield"), Shape.StrokeProperty, "Accent"),
                                new TextBlock
                                {
                                    FontSize = 12,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Inlines = new InlineCollection
                                    {
                                        Named(new Run { Text = "IP real escondido:", FontWeight = FontWeight.SemiBold }, "PrivacyTitle"),
                                        Named(WithResource(new Run { Text = " nas salas BelneNia tudo passa pelo servidor" },
                                            TextElement.ForegroundProperty, "Muted"), "PrivacyText"),
                                    }
                                },
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 2, 26, 2),
                            Children =
                            {
                                WithResource(WithResource(new Path
                                {
                                    StrokeThickness = 1.8,
                                    Width = 13,
                                    Height = 13,
                                    Stretch = Stretch.Uniform,
                                    VerticalAlignment = VerticalAlignment.Center,
                                }, Path.DataProperty, "IconLock"), Shape.StrokeProperty, "Accent"),
                                new TextBlock
                                {
                                    FontSize = 12,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Inlines = new InlineCollection
                                    {
                                        new Run { Text = "Firewall da sala:", FontWeight = FontWeight.SemiBold },
                                        WithResource(new Run { Text = " só as portas do jogo entram" },
                                            TextElement.ForegroundProperty, "Muted"),
                                    }
                                },
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 2, 0, 2),
                            Children =
                            {
                                WithResource(WithResource(new Path
                                {
                                    StrokeThickness = 2,
                                    Width = 10,
                                    Height = 10,
                                    Stretch = Stretch.Uniform,
                                    VerticalAlignment = VerticalAlignment.Center,
                                }, Path.DataProperty, "IconClose"), Shape.StrokeProperty, "Accent"),
                                new TextBlock
                                {
                                    FontSize = 12,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Inlines = new InlineCollection
                                    {
                                        new Run { Text = "Sempre fechados:", FontWeight = FontWeight.SemiBold },
                                        WithResource(new Run { Text = " pastas compartilhadas e área remota" },
                                            TextElement.ForegroundProperty, "Muted"),
                                    }
                                },
                            }
                        },
                    }
                }
            }, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "Line");

            // Starts hidden. The border brush's alpha byte 0x55 is 85 of 255, about one third
            // opacity.
            var upsellBox = Named(WithResource(new Border
            {
                IsVisible = false,
                BorderBrush = new ImmutableSolidColorBrush(0x555AA9FFu),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12),
                Margin = new Thickness(0, 0, 0, 18),
                Child = new DockPanel
                {
                    Children =
                    {
                        WithClick(new Button
                        {
                            [DockPanel.DockProperty] = Dock.Right,
                            Classes = { "primary" },
                            Content = "Ver planos",
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(12, 0, 0, 0),
                        }, Upsell_Click),
                        new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The title has no wrapping, so it stays on one line, while
                                    // the hint below wraps. The Ver planos button is docked right
                                    // first, and the text stack fills the remaining width.
                                    Text = "Crie uma sala pelo seu PC de graça (até 6 pessoas)",
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 13,
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 2, 0, 0),
                                    Text = "Salas na rede BelneNia (IP escondido, funcionam sem você ligado, até 16 pessoas) vêm no Multi App e no Squad.",
                                },
                            }
                        },
                    }
                }
            }, Border.BackgroundProperty, "InfoSoft"), "UpsellBox");

            // The "rooms" class is what all the item and card rules at the top match on. Without
            // it the list falls back to the theme's hover and selection colors. The template
            // ignores both arguments and builds a fresh tree per container, so room data reaches
            // it only through DataContext. It applies to RoomListItem items only.
            var roomList = Named(new ListBox
            {
                Classes = { "rooms", "plain" },
                SelectionMode = SelectionMode.Single,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                ItemTemplate = new FuncDataTemplate<RoomListItem>((_, _) => BuildRoomListItem()),
            }, "RoomList");
            // SelectionMode is Single, so each SelectionChanged carries at most one newly selected
            // room. Subscribing here, after Named, means the handler is attached before any items
            // are added.
            roomList.SelectionChanged += RoomList_SelectionChanged;

            // A vertical StackPanel measures the ListBox with unbounded height. The list therefore
            // grows to fit every room and never scrolls by itself; scrolling comes from the page
            // ScrollViewer. The empty-state card below it starts hidden.
            var roomsColumn = new StackPanel
            {
                [Grid.ColumnProperty] = 0,
                Children =
                {
                    new DockPanel
                    {
                        // The right-docked LimitText must come before the heading. DockPanel fills
                        // the remaining space with its last child, which here is the heading.
                        Margin = new Thickness(2, 0, 2, 10),
                        Children =
                        {
                            Named(WithResource(new TextBlock
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                FontSize = 11,
                                VerticalAlignment = VerticalAlignment.Center,
                            }, TextBlock.ForegroundProperty, "Faint"), "LimitText"),
                            new TextBlock { Classes = { "th" }, Text = "MINHAS SALAS", VerticalAlignment = VerticalAlignment.Center },
                        }
                    },
                    roomList,
                    Named(new Border
                    {
                        Classes = { "card" },
                        Padding = new Thickness(18, 20),
                        IsVisible = false,
                        Child = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                WithResource(WithResource(new Path
                                {
                                    StrokeThickness = 1.6,
                                    Width = 26,
                                    Height = 26,
                                    Stretch = Stretch.Uniform,
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                }, Path.DataProperty, "IconUsers"), Shape.StrokeProperty, "Faint"),
                                new TextBlock
                                {
                                    Text = "Nenhuma sala ainda",
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 13,
                                    Margin = new Thickness(0, 4, 0, 0),
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Crie uma sala e mande o código para os amigos, ou entre com o código que eles mandarem.",
                                },
                            }
                        }
                    }, "ListEmpty"),
                }
            };

            // The LAN switch box is docked right ahead of the name block, which fills the rest.
            // RoomName, RoomCode and RoomMeta start empty, while LanLabel and LanSub start with
            // the off-state texts.
            var roomHeader = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(22, 18),
                Child = new DockPanel
                {
                    Children =
                    {
                        WithResource(WithResource(new Border
                        {
                            [DockPanel.DockProperty] = Dock.Right,
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(14, 10),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 14,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // The two state texts stack vertically and are centered
                                        // against the switch at their right, with 14 px between
                                        // them.
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            Named(new TextBlock { Text = "LAN desligada", FontWeight = FontWeight.SemiBold, FontSize = 13 }, "LanLabel"),
                                            Named(WithResource(new TextBlock { Text = "Ligue para entrar na rede da sala", FontSize = 11 },
                                                TextBlock.ForegroundProperty, "Muted"), "LanSub"),
                                        }
                                    },
                                    Named(WithClick(new ToggleSwitch
                                    {
                                        MinWidth = 0,
                                        OnContent = "",
                                        OffContent = "",
                                        VerticalAlignment = VerticalAlignment.Center,
                                    }, Lan_Click), "LanSwitch"),
                                }
                            }
                        }, Border.BackgroundProperty, "Surface2"), Border.BorderBrushProperty, "Line"),
                        new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new StackPanel
                                {
                                    // The name, OwnerPill and ModePill share one horizontal row
                                    // with 10 px spacing. Hiding a pill closes its gap because it
                                    // is collapsed from layout.
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 10,
                                    Children =
                                    {
                                        Named(new TextBlock
                                        {
                                            Classes = { "h2" },
                                            FontSize = 20,
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                        }, "RoomName"),
                                        Named(new Border
                                        {
                                            Classes = { "pill" },
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Child = WithResource(new TextBlock { Text = "VOCÊ É O DONO" }, TextBlock.ForegroundProperty, "Accent"),
                                        }, "OwnerPill"),
                                        Named(WithResource(new Border
                                        {
                                            Classes = { "pill" },
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Child = Named(WithResource(new TextBlock { Text = "PELO HOST" },
                                                TextBlock.ForegroundProperty, "Info"), "ModePillText"),
                                        }, Border.BackgroundProperty, "InfoSoft"), "ModePill"),
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    Margin = new Thickness(0, 8, 0, 0),
                                    Children =
                                    {
                                        WithResource(new TextBlock
                                        {
                                            Text = "Código",
                                            FontSize = 12,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }, TextBlock.ForegroundProperty, "Muted"),
                                        WithResource(new Border
                                        {
                                            CornerRadius = new CornerRadius(6),
                                            Padding = new Thickness(9, 3),
                                            Child = Named(WithResource(new TextBlock
                                            {
                                                FontSize = 13,
                                                FontWeight = FontWeight.SemiBold,
                                                LetterSpacing = 1,
                                            }, TextBlock.FontFamilyProperty, "MonoFont"), "RoomCode"),
                                        }, Border.BackgroundProperty, "Surface3"),
                                        WithClick(new Button
                                        {
                                            Classes = { "copy" },
                                            [ToolTip.TipProperty] = "Copiar o código para mandar aos amigos",
                                            Content = WithResource(WithResource(new Path
                                            {
                                                StrokeThickness = 1.7,
                                                Width = 13,
                                                Height = 13,
                                                Stretch = Stretch.Uniform,
                                            }, Path.DataProperty, "IconCopy"), Shape.StrokeProperty, "Muted"),
                                        }, CopyCode_Click),
                                        Named(WithResource(new TextBlock
                                        {
                                            FontSize = 12,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(6, 0, 0, 0),
                                        }, TextBlock.ForegroundProperty, "Faint"), "RoomMeta"),
                                    }
                                },
                            }
                        },
                    }
                }
            };

            // Starts hidden, with an empty title and text.
            var hostInfo = Named(WithResource(WithResource(new Border
            {
                IsVisible = false,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 11),
                Child = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        Named(new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 }, "HostInfoTitle"),
                        Named(new TextBlock { Classes = { "hint" }, FontSize = 12, TextWrapping = TextWrapping.Wrap }, "HostInfoText"),
                    }
                }
            }, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "Line"), "HostInfo");

            // Four equal star columns separated by 14 px gutters, with the cards at indices 0, 2,
            // 4 and 6. At 916 px wide the gutters take 42 px, so each card gets (916 - 42) / 4 =
            // 218.5 px.
            var statsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,14,*,14,*,14,*"),
                Children =
                {
                    new Border
                    {
                        // The first stats card in column 0. Its value and copy button share a
                        // horizontal row with 6 px spacing, below the th title.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "card" },
                        Padding = new Thickness(16, 12),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Classes = { "th" }, Text = "SEU IP NA SALA" },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Margin = new Thickness(0, 6, 0, 0),
                                    Children =
                                    {
                                        Named(WithResource(new TextBlock
                                        {
                                            Text = "—",
                                            FontSize = 15,
                                            FontWeight = FontWeight.SemiBold,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }, TextBlock.FontFamilyProperty, "MonoFont"), "MyIp"),
                                        WithClick(new Button
                                        {
                                            Classes = { "copy" },
                                            [ToolTip.TipProperty] = "Copiar seu IP (os amigos usam para entrar no seu servidor)",
                                            Content = WithResource(WithResource(new Path
                                            {
                                                StrokeThickness = 1.7,
                                                Width = 12,
                                                Height = 12,
                                                Stretch = Stretch.Uniform,
                                            }, Path.DataProperty, "IconCopy"), Shape.StrokeProperty, "Muted"),
                                        }, CopyMyIp_Click),
                                    }
                                },
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "card" },
                        Padding = new Thickness(16, 12),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                Named(new TextBlock { Classes = { "th" }, Text = "SERVIDOR DA SALA" }, "RelayTitle"),
                                Named(new TextBlock
                                {
                                    Text = "—",
                                    FontSize = 15,
                                    FontWeight = FontWeight.SemiBold,
                                    Margin = new Thickness(0, 6, 0, 0),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                }, "RelayText"),
                                Named(WithResource(new TextBlock
                                {
                                    FontSize = 11,
                                    Margin = new Thickness(0, 2, 0, 0),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    IsVisible = false,
                                }, TextBlock.ForegroundProperty, "Muted"), "RelaySub"),
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 4,
                        Classes = { "card" },
                        Padding = new Thickness(16, 12),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Classes = { "th" }, Text = "MEMBROS ONLINE" },
                                Named(new TextBlock
                                {
                                    Text = "—",
                                    FontSize = 15,
                                    FontWeight = FontWeight.SemiBold,
                                    Margin = new Thickness(0, 6, 0, 0),
                                }, "OnlineText"),
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 6,
                        Classes = { "card" },
                        Padding = new Thickness(16, 12),
                        [ToolTip.TipProperty] = "Pacotes de outros membros barrados pelo firewall da sala (portas fechadas, scans).",
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Classes = { "th" }, Text = "BLOQUEADOS" },
                                Named(new TextBlock
                                {
                                    Text = "—",
                                    FontSize = 15,
                                    FontWeight = FontWeight.SemiBold,
                                    Margin = new Thickness(0, 6, 0, 0),
                                }, "BlockedText"),
                            }
                        }
                    },
                }
            };

            // Padding is zero so that the header grid, divider, rows and HowTo each set their own
            // 22 px side margins. Keeping those margins equal keeps the columns aligned.
            var membersCard = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(0),
                Child = new StackPanel
                {
                    Children =
                    {
                        new Grid
                        {
                            // The star columns share whatever width is left after the Auto column,
                            // and the blank header holds that column at 190 px. Over 600 px of
                            // star space the weights total 6.2, so MEMBRO gets 600 × 2.4 / 6.2 ≈
                            // 232 px and IP NA SALA about 135 px. Rows from BuildMemberRow line up
                            // with these headers only if they use the same column widths and the
                            // same 22 px side margins, because the ItemsControl adds no side
                            // margin.
                            ColumnDefinitions = new ColumnDefinitions("2.4*,1.4*,1.3*,1.1*,Auto"),
                            Margin = new Thickness(22, 16, 22, 12),
                            Children =
                            {
                                new TextBlock { [Grid.ColumnProperty] = 0, Classes = { "th" }, Text = "MEMBRO" },
                                new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "th" }, Text = "IP NA SALA" },
                                new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "th" }, Text = "STATUS" },
                                new TextBlock { [Grid.ColumnProperty] = 3, Classes = { "th" }, Text = "PING ATÉ VOCÊ" },
                                new TextBlock { [Grid.ColumnProperty] = 4, Classes = { "th" }, Text = "", Width = 190 },
                            }
                        },
                        new Border { Classes = { "divider" }, Margin = new Thickness(22, 0) },
                        Named(new ItemsControl
                        {
                            Margin = new Thickness(0, 4, 0, 8),
                            ItemTemplate = new FuncDataTemplate<MemberRow>((_, _) => BuildMemberRow()),
                        }, "MemberList"),
                        Named(new TextBlock
                        {
                            Classes = { "hint" },
                            Margin = new Thickness(22, 4, 22, 18),
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Para jogar: ligue a LAN, abra o jogo e use o modo LAN ou entre pelo IP de quem criou o servidor (coluna IP NA SALA).",
                        }, "HowTo"),
                    }
                }
            };

            // The three switches sit in "*,24,*,24,*", so each gets a third of the width left
            // after the two 24 px gutters. In each DockPanel the switch is docked right before its
            // text, which then fills the rest. In the password row both buttons dock right in
            // order, so Tirar senha ends up at the far right, Salvar sits to its left, and
            // PasswordBox fills the remainder. OpenWarning starts hidden.
            var ownerSettings = Named(new Border
            {
                Classes = { "card" },
                Padding = new Thickness(22, 18),
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Segurança e portas", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,24,*,24,*"),
                            Children =
                            {
                                new DockPanel
                                {
                                    // Column 0 of the three-column switch grid. The DockPanel
                                    // docks the switch right first, so its label stack fills the
                                    // rest and wraps its hint within about a third of the card
                                    // width.
                                    [Grid.ColumnProperty] = 0,
                                    Children =
                                    {
                                        Named(WithClick(new ToggleSwitch
                                        {
                                            [DockPanel.DockProperty] = Dock.Right,
                                            MinWidth = 0,
                                            OnContent = "",
                                            OffContent = "",
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }, Lock_Click), "LockSwitch"),
                                        new StackPanel
                                        {
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock { Text = "Trancar sala", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 11,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Ninguém novo entra, nem com o código",
                                                },
                                            }
                                        },
                                    }
                                },
                                new DockPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        Named(WithClick(new ToggleSwitch
                                        {
                                            [DockPanel.DockProperty] = Dock.Right,
                                            MinWidth = 0,
                                            OnContent = "",
                                            OffContent = "",
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }, Approval_Click), "ApprovalSwitch"),
                                        new StackPanel
                                        {
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock { Text = "Aprovar quem entra", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 11,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Cada pedido espera você aceitar",
                                                },
                                            }
                                        },
                                    }
                                },
                                new DockPanel
                                {
                                    [Grid.ColumnProperty] = 4,
                                    Children =
                                    {
                                        Named(WithClick(new ToggleSwitch
                                        {
                                            [DockPanel.DockProperty] = Dock.Right,
                                            MinWidth = 0,
                                            OnContent = "",
                                            OffContent = "",
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }, Open_Click), "OpenSwitch"),
                                        new StackPanel
                                        {
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock { Text = "Modo aberto", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 11,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Libera todas as portas entre os membros",
                                                },
                                            }
                                        },
                                    }
                                },
                            }
                        },
                        Named(WithResource(new Border
                        {
                            IsVisible = false,
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12, 8),
                            Child = WithResource(new TextBlock
                            {
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Modo aberto: os membros alcançam qualquer porta dos PCs da sala (menos pastas compartilhadas e área remota). Use só com quem você confia.",
                            }, TextBlock.ForegroundProperty, "Warn"),
                        }, Border.BackgroundProperty, "WarnSoft"), "OpenWarning"),
                        new Border { Classes = { "divider" } },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,24,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // Salvar is docked right ahead of PortsBox so the box takes
                                    // the remaining width. Presets is created empty.
                                    [Grid.ColumnProperty] = 0,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Portas liberadas entre os membros" },
                                        new DockPanel
                                        {
                                            Children =
                                            {
                                                WithClick(new Button
                                                {
                                                    [DockPanel.DockProperty] = Dock.Right,
                                                    Classes = { "ghost" },
                                                    Content = "Salvar",
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                }, OnPortsSave),
                                                Named(WithResource(new TextBox { Watermark = "Ex.: 25565, 27015, 7777-7780" },
                                                    TemplatedControl.FontFamilyProperty, "MonoFont"), "PortsBox"),
                                            }
                                        },
                                        Named(new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }, "Presets"),
                                    }
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        Named(new TextBlock { Classes = { "label" }, Text = "Senha da sala" }, "PasswordLabel"),
                                        new DockPanel
                                        {
                                            Children =
                                            {
                                                Named(WithClick(new Button
                                                {
                                                    [DockPanel.DockProperty] = Dock.Right,
                                                    Classes = { "ghost" },
                                                    Content = "Tirar senha",
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                }, RemovePassword_Click), "RemovePasswordButton"),
                                                WithClick(new Button
                                                {
                                                    [DockPanel.DockProperty] = Dock.Right,
                                                    Classes = { "ghost" },
                                                    Content = "Salvar",
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                }, SavePassword_Click),
                                                Named(new TextBox { PasswordChar = '•', MaxLength = 64, Watermark = "Nova senha" }, "PasswordBox"),
                                            }
                                        },
                                        WithClick(new Button
                                        {
                                            Classes = { "danger" },
                                            Content = "Excluir sala",
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            Margin = new Thickness(0, 18, 0, 0),
                                        }, Delete_Click),
                                    }
                                },
                            }
                        },
                    }
                }
            }, "OwnerSettings");

            // Created as a local and placed last in the detail panel. Leave_Click is its only
            // handler.
            var leaveButton = Named(WithClick(new Button
            {
                Classes = { "ghost" },
                Content = "Sair da sala",
                HorizontalAlignment = HorizontalAlignment.Left,
            }, Leave_Click), "LeaveButton");

            // Starts hidden in column 2. Its six sections share the 14 px spacing and appear in
            // the order listed.
            var detailPanel = Named(new StackPanel
            {
                [Grid.ColumnProperty] = 2,
                IsVisible = false,
                Spacing = 14,
                Children = { roomHeader, hostInfo, statsGrid, membersCard, ownerSettings, leaveButton }
            }, "DetailPanel");

            // Horizontal scrolling is disabled so the viewport width is passed down. With it
            // enabled, the width would be unbounded, and wrapping text and star columns would not
            // fit the window. The content itself is capped at 1240 px. In the "300,24,*" grid the
            // rooms column is fixed at 300 px and the detail panel takes the rest: at the cap,
            // 1240 - 324 = 916 px.
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Margin = new Thickness(40, 26, 40, 36),
                    MaxWidth = 1240,
                    Children =
                    {
                        header,
                        privacyBar,
                        upsellBox,
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("300,24,*"),
                            Children = { roomsColumn, detailPanel }
                        },
                    }
                }
            };

            // The scope is attached only here, after every Named call in this method has run.
            // Named registers into the local scope while the object initializers above are still
            // being evaluated, so every registration happens before this line.
            NameScope.SetNameScope(this, nameScope);
            // Complete closes the scope, and registering a name afterwards throws. Any element
            // that needs a name must therefore be created through Named earlier in this method.
            nameScope.Complete();
        }

        /// <summary>
        /// The RoomList item template: the room card in RoomsView.axaml, bound to a
        /// <see cref="RoomListItem"/>.
        /// </summary>
        private static Control BuildRoomListItem() =>
            (Control)AvaloniaXamlLoader.Load(new Uri("avares://BelneNia/Views/RoomsView.axaml"));

        /// <summary>
        /// Resolves a resource once, at build time. It looks through this control and whatever it
        /// is parented to, then falls back to the application, since the view may not be in a tree
        /// yet while BuildLayout runs. The result is stored as a fixed value, not a dynamic
        /// reference, so later resource or theme changes do not reach these elements. A missing key
        /// throws KeyNotFoundException, which aborts BuildLayout before the name scope is attached.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            // The control's own lookup is tried first, so a key defined both on this control's
            // path and on the application resolves to the nearer definition.
            if (this.TryFindResource(key, out var value))
                return value;
            // The property pattern doubles as the null check. With no current Application, the
            // fallback is skipped and the method throws.
            if (Application.Current is { } app && app.TryFindResource(key, out value))
                return value;
            // Nothing in BuildLayout catches this. Styles already added to the control before the
            // failing lookup stay in place, and Content is not assigned.
            throw new KeyNotFoundException($"Static resource '{key}' not found.");
        }

        /// <summary>
        /// Sets the property as a local value and returns the same target so calls can nest. With
        /// two nested calls, the inner one sets its property first. It throws on a missing key,
        /// like FindStaticResource.
        /// </summary>
        private T WithResource<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            // The value is stored with local priority, which takes precedence over style setters.
            // For example, ModePill's InfoSoft background wins over any background the pill class
            // sets.
            target.SetValue(property, FindStaticResource(key));
            // Returning the same target is what lets WithResource wrap another WithResource or sit
            // inside Named.
            return target;
        }

        /// <summary>
        /// Subscribes the handler and returns the same button so the subscription fits inside an
        /// initializer. The handler stays attached for the button's lifetime. This also serves the
        /// ToggleSwitch controls, since they derive from Button. For a toggle, Click is raised
        /// after IsChecked has already flipped, and setting IsChecked from code raises no Click.
        /// </summary>
        private static T WithClick<T>(T button, EventHandler<RoutedEventArgs> handler) where T : Button
        {
            // Each call adds another subscription. Wrapping the same button twice would run the
            // handler twice per click.
            button.Click += handler;
            // Returns the original button, so the surrounding initializer or Named call receives
            // it unchanged.
            return button;
        }
    }
}
