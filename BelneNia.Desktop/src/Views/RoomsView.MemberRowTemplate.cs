/*
 * Builds the member list's row template in code as a five-column Grid whose cells bind by property
 * name to the row's data context. The cells show the avatar and name tags, room IP, presence,
 * ping/loss, and the action buttons. Each button's visibility follows one of the CanCopy,
 * CanApprove, CanUnban or CanManage flags. Clicks reach MemberAction_Click or OnMemberMenuClick,
 * which tell the actions apart by the control's Tag. Colours and the mono font come from
 * application resources through Res, which returns a fallback when a key is missing.
 */
using Avalonia.Controls;

namespace BelneNia.Desktop.Views
{
    public partial class RoomsView : UserControl
    {
        /// <summary>
        /// The MemberList item template, bound to a <see cref="MemberRow"/>. Each row is its own
        /// Grid; the columns are name, room IP, status, ping/loss and actions.
        /// </summary>
        private Control BuildMemberRow()
        {
            // The four star columns share whatever width the Auto column leaves. For example, the
            // name column gets 2.4 of 6.2 parts, about 39%.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.4*,1.4*,1.3*,1.1*,Auto"),
                Margin = new Avalonia.Thickness(22, 9, 22, 9)
            };

            // This cell is never given a Grid column, so the Grid places it in column 0, the
            // widest star column.
            var memberCell = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // A corner radius of half the 30-pixel size makes the avatar a circle.
            memberCell.Children.Add(new Border { Width = 30, Height = 30, CornerRadius = new Avalonia.CornerRadius(15),
                [!Border.BackgroundProperty] = new Avalonia.Data.Binding("AvatarBrush"),
                Child = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Initial"),
                    FontSize = 12, FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xF2FFFFFF),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            });
            // A name wider than 150 pixels is cut with an ellipsis. The owner and "me" pills sit
            // beside the name and can both show at once, since each has its own binding.
            var namePanel = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = {
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = {
                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"), MaxWidth = 150, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 },
                    new Border { Classes = { "pill" },
                        [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("ShowOwnerTag"),
                        Padding = new Avalonia.Thickness(6, 1, 6, 1),
                        Child = new TextBlock { Text = "DONO", Foreground = Res("Accent") } },
                    new Border { Classes = { "pill" },
                        [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("IsMe"),
                        Background = Res("Surface3"),
                        Padding = new Avalonia.Thickness(6, 1, 6, 1),
                        Child = new TextBlock { Text = "VOCÊ", Foreground = Res("Muted") } }
                } }
            } };
            memberCell.Children.Add(namePanel);
            // The avatar and name panel were added to memberCell first, so they are in place
            // before the cell joins the row.
            row.Children.Add(memberCell);

            // The generic Res is used here with FontFamily.Default, so a missing or non-font
            // MonoFont entry gives the default font instead of a transparent brush.
            var ip = new TextBlock { FontFamily = Res("MonoFont", Avalonia.Media.FontFamily.Default), FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            ip.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("IpText"));
            Grid.SetColumn(ip, 1);
            row.Children.Add(ip);

            var pres = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // The 7-pixel dot takes its fill from StatusBrush.
            pres.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                [!Avalonia.Controls.Shapes.Ellipse.FillProperty] = new Avalonia.Data.Binding("StatusBrush") });
            var presTxt = new TextBlock { FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            presTxt.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("StatusText"));
            // The status text colour is bound separately from the dot's fill, so the two can
            // differ.
            presTxt.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("StatusTextBrush"));
            pres.Children.Add(presTxt);
            Grid.SetColumn(pres, 2);
            row.Children.Add(pres);

            // Ping sits above loss in one cell. When HasLoss is false the loss line is hidden, so
            // the cell shrinks to a single line.
            var track = new StackPanel { Children = {
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PingText"),
                    [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("PingBrush"),
                    FontFamily = Res("MonoFont", Avalonia.Media.FontFamily.Default), FontSize = 12 },
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("LossText"), FontSize = 10, Foreground = Res("Faint"),
                    [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("HasLoss") }
            }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // Column 3 is the narrowest star column, 1.1 of the 6.2 parts.
            Grid.SetColumn(track, 3);
            row.Children.Add(track);

            // The fixed width keeps the Auto column equally wide in every row. Rows are separate
            // Grids, so without it the columns would not line up from row to row.
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Width = 190, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(actions, 4);
            // Each Tag is the action MemberAction_Click and OnMemberMenuClick send for the row's
            // member ("copy" stays local).
            var copy = new Button { Content = "Copiar IP", Tag = "copy" };
            copy.Classes.Add("ghost"); copy.Classes.Add("mini");
            // Bound to CanCopy, so rows without a copyable IP show no copy button.
            copy[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanCopy");
            copy.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(copy);
            var approve = new Button { Content = "Aprovar", Tag = "approve" };
            approve.Classes.Add("primary"); approve.Classes.Add("mini");
            approve[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanApprove");
            approve.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(approve);
            var reject = new Button { Content = "Recusar", Tag = "reject" };
            reject.Classes.Add("ghost"); reject.Classes.Add("mini");
            // Reject uses the same CanApprove binding as approve, so the two buttons appear and
            // disappear together.
            reject[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanApprove");
            reject.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(reject);
            var unban = new Button { Content = "Desbanir", Tag = "unban" };
            unban.Classes.Add("ghost"); unban.Classes.Add("mini");
            unban[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanUnban");
            unban.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(unban);
            // This button has no Tag or Click handler of its own. It only opens the flyout, whose
            // items carry the actions.
            var moreButtonView = new Button { Content = "⋯" };
            moreButtonView.Classes.Add("ghost");
            moreButtonView.Classes.Add("mini");
            // Hidden when CanManage is false, which also hides the kick, ban and transfer items,
            // because they are reachable only through this button.
            moreButtonView[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanManage");
            ToolTip.SetTip(moreButtonView, "Moderar");
            // The menu opens below the button with its right edge lined up with the button's,
            // which suits a button at the row's right end.
            var flyout = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };
            var kick = new MenuItem { Header = "Remover da sala", Tag = "kick" };
            // Each menu item is routed by its Tag: kick, ban or owner.
            kick.AddHandler(MenuItem.ClickEvent, OnMemberMenuClick);
            flyout.Items.Add(kick);
            var ban = new MenuItem { Header = "Banir (não entra mais)", Tag = "ban" };
            ban.AddHandler(MenuItem.ClickEvent, OnMemberMenuClick);
            flyout.Items.Add(ban);
            var transfer = new MenuItem { Header = "Passar a sala para este membro", Tag = "owner" };
            transfer.AddHandler(MenuItem.ClickEvent, OnMemberMenuClick);
            flyout.Items.Add(transfer);
            // The flyout is built once per row, so each row's menu items belong to that row.
            moreButtonView.Flyout = flyout;
            actions.Children.Add(moreButtonView);
            // The column comes from Grid.SetColumn, not from the order in which children are
            // added, so actions lands in the Auto column even though it is added last.
            row.Children.Add(actions);

            // Each call builds a new set of controls and handler subscriptions for one row.
            return row;
        }

        /// <summary>
        /// A missing or mistyped brush key falls back to Transparent, so the element is drawn
        /// invisibly instead of failing.
        /// </summary>
        private Avalonia.Media.IBrush Res(string key) => Res<Avalonia.Media.IBrush>(key, Avalonia.Media.Brushes.Transparent);

        /// <summary>
        /// This searches the application's resources, not this control's. It returns the fallback
        /// when there is no application, the key is absent, or the value is not a T.
        /// </summary>
        private static T Res<T>(string key, T fallback)
        {
            // Application.Current is null when no Application has been set up, so it is checked
            // before any lookup.
            var app = Avalonia.Application.Current;
            // The type test also rejects values of the wrong kind. For example, if "Accent" held a
            // Color instead of a brush, Res("Accent") would return Transparent. A null resource
            // value also fails the test and yields the fallback.
            return app != null && app.TryFindResource(key, out var v) && v is T t ? t : fallback;
        }
    }
}
