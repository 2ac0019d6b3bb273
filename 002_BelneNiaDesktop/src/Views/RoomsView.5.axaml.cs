using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelneNia.Core.Rooms;
using BelneNia.Desktop.Services;
using BelneNia.Desktop.ViewModels;

namespace BelneNia.Desktop.Views
{
    public partial class RoomsView : UserControl
    {
        private readonly Api _api = new(App.Config);
        private MainViewModel? _main;

        public RoomsView() => InitializeComponent();

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Subscribe only on the first attach. Without the null check, each detach and reattach
            // would add another RoomsChanged handler, and the list would be rebuilt once per
            // handler.
            if (_main == null && DataContext is MainViewModel mvm)
            {
                _main = mvm;
                // Post runs RefreshList on the UI thread, so RoomsChanged can be raised from any
                // thread. RefreshList touches controls, so it must run there.
                _main.RoomsChanged += () => Dispatcher.UIThread.Post(RefreshList);
                RefreshList();
            }
        }

        private void RefreshList()
        {
            if (_main == null) return;
            // Rows are cleared before the fetch, so a failed fetch leaves the list empty rather
            // than showing stale rows.
            RoomList.Children.Clear();
            List<RoomInfo> list;
            // Any exception from the fetch is swallowed and treated as having no rooms.
            try { list = _api.GetMyRooms().Rooms; } catch { list = new List<RoomInfo>(); }
            foreach (var r in list)
            {
                var row = BuildRoomRow();
                row.DataContext = r;
                RoomList.Children.Add(row);
            }
        }

        /// <summary>
        /// Each row is its own Grid whose bindings resolve against the DataContext set by the
        /// caller. The columns are name, code, presence, ping/track and actions.
        /// </summary>
        private Control BuildRoomRow()
        {
            // The four star columns share whatever width the Auto column leaves. For example, the
            // name column gets 2.4 of 6.2 parts, about 39%.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.4*,1.4*,1.3*,1.1*,Auto"),
                Margin = new Avalonia.Thickness(22, 9, 22, 9)
            };

            var n = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // A corner radius of half the 30-pixel size makes the avatar a circle.
            n.Children.Add(new Border { Width = 30, Height = 30, CornerRadius = new Avalonia.CornerRadius(15),
                [!Border.BackgroundProperty] = new Avalonia.Data.Binding("Accent"),
                Child = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Initials"),
                    FontSize = 12, FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xF2FFFFFF),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            });
            var namePanel = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = {
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = {
                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"), MaxWidth = 150, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 },
                    new Border { Classes = { "pill" },
                        [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("IsOwner"),
                        Padding = new Avalonia.Thickness(6, 1, 6, 1),
                        Child = new TextBlock { Text = "DONO", Foreground = Res("Accent") } },
                    new Border { Classes = { "pill" },
                        [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("IsMine"),
                        Background = Res("Surface3"),
                        Padding = new Avalonia.Thickness(6, 1, 6, 1),
                        Child = new TextBlock { Text = "VOCÊ", Foreground = Res("Muted") } }
                } }
            } };
            n.Children.Add(namePanel);
            row.Children.Add(n);

            var code = new TextBlock { FontFamily = Res("MonoFont", Avalonia.Media.FontFamily.Default), FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            code.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Code"));
            Grid.SetColumn(code, 1);
            row.Children.Add(code);

            var pres = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            pres.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                [!Avalonia.Controls.Shapes.Ellipse.FillProperty] = new Avalonia.Data.Binding("PresenceColor") });
            var presTxt = new TextBlock { FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            presTxt.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("PresenceLabel"));
            presTxt.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("PresenceTextBrush"));
            pres.Children.Add(presTxt);
            Grid.SetColumn(pres, 2);
            row.Children.Add(pres);

            var track = new StackPanel { Children = {
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PingLabel"),
                    [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("PingColor"),
                    FontFamily = Res("MonoFont", Avalonia.Media.FontFamily.Default), FontSize = 12 },
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CurrentTrack"), FontSize = 10, Foreground = Res("Faint"),
                    [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("HasCurrentTrack") }
            }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(track, 3);
            row.Children.Add(track);

            // The fixed width keeps the Auto column equally wide in every row. Rows are separate
            // Grids, so without it the columns would not line up from row to row.
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Width = 190, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(actions, 4);
            // Each Tag string must match a case in HandleAction. A tag with no matching case makes
            // the click do nothing.
            var copy = new Button { Content = "Copiar IP", Tag = "copy" };
            copy.Classes.Add("ghost"); copy.Classes.Add("mini");
            copy[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanCopyIp");
            copy.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(copy);
            var approve = new Button { Content = "Aprovar", Tag = "approve" };
            approve.Classes.Add("primary"); approve.Classes.Add("mini");
            approve[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("OwnerAwaitingMe");
            approve.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(approve);
            var reject = new Button { Content = "Recusar", Tag = "reject" };
            reject.Classes.Add("ghost"); reject.Classes.Add("mini");
            reject[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("OwnerAwaitingMe");
            reject.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(reject);
            var unban = new Button { Content = "Desbanir", Tag = "unban" };
            unban.Classes.Add("ghost"); unban.Classes.Add("mini");
            unban[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("IsOwnerBanned");
            unban.AddHandler(Button.ClickEvent, MemberAction_Click);
            actions.Children.Add(unban);
            var moreButtonView = new Button { Content = "⋯" };
            moreButtonView.Classes.Add("ghost");
            moreButtonView.Classes.Add("mini");
            moreButtonView[!Button.IsVisibleProperty] = new Avalonia.Data.Binding("CanModerate");
            ToolTip.SetTip(moreButtonView, "Moderar");
            var flyout = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };
            var kick = new MenuItem { Header = "Remover da sala", Tag = "kick" };
            kick.AddHandler(MenuItem.ClickEvent, MemberMenu_Click);
            flyout.Items.Add(kick);
            var ban = new MenuItem { Header = "Banir (não entra mais)", Tag = "ban" };
            ban.AddHandler(MenuItem.ClickEvent, MemberMenu_Click);
            flyout.Items.Add(ban);
            var transfer = new MenuItem { Header = "Passar a sala para este membro", Tag = "owner" };
            transfer.AddHandler(MenuItem.ClickEvent, MemberMenu_Click);
            flyout.Items.Add(transfer);
            moreButtonView.Flyout = flyout;
            actions.Children.Add(moreButtonView);
            row.Children.Add(actions);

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
            var app = Avalonia.Application.Current;
            return app != null && app.TryFindResource(key, out var v) && v is T t ? t : fallback;
        }

        private void MemberAction_Click(object? sender, RoutedEventArgs e)
        {
            // The entry comes from the clicked control's inherited DataContext. The click is
            // ignored unless that is a RoomListEntry and the main model is set.
            if (sender is not Button b || b.DataContext is not RoomListEntry entry || _main == null) return;
            // A null Tag becomes an empty string, which matches no case.
            HandleAction(entry, b.Tag?.ToString() ?? "", (global::Avalonia.Visual)sender);
        }

        private void MemberMenu_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.DataContext is not RoomListEntry entry || _main == null) return;
            HandleAction(entry, item.Tag?.ToString() ?? "", (global::Avalonia.Visual)sender);
        }

        /// <summary>
        /// The async calls are not awaited, so the click handler returns at once.
        /// </summary>
        private void HandleAction(RoomListEntry entry, string tag, Avalonia.Visual owner)
        {
            if (_main == null) return;
            switch (tag)
            {
                case "copy":
                    // If no top level or clipboard is found, nothing is copied.
                    _ = App.TopLevelFrom(owner)?.Clipboard?.SetTextAsync(entry.Host);
                    _main.SetStatus(Msg("IpCopied"));
                    break;
                case "approve":
                    // Approve and reject share one call, and the flag picks the outcome.
                    _ = _main.HandleOwnerRequestAsync(entry.Id, true);
                    break;
                case "unban":
                    _ = _main.UnbanSelfFromRoomAsync(entry.Id);
                    break;
                case "reject":
                    _ = _main.HandleOwnerRequestAsync(entry.Id, false);
                    break;
                case "kick":
                    _ = _main.RunAdminMemberActionAsync(entry.Id, "kick");
                    break;
                case "ban":
                    _ = _main.RunAdminMemberActionAsync(entry.Id, "ban");
                    break;
                case "owner":
                    // The menu tag "owner" maps to the action name "transfer-owner".
                    _ = _main.RunAdminMemberActionAsync(entry.Id, "transfer-owner");
                    break;
            }
        }

        /// <summary>
        /// This looks up "Messages." plus the key and falls back to the bare key. For example,
        /// "IpCopied" resolves "Messages.IpCopied", or else shows "IpCopied".
        /// </summary>
        private static string Msg(string key) => Tr($"Messages.{key}", key);
        private static string Tr(string key, string fallback) => MessagesService.Text(key, fallback);
    }
}
