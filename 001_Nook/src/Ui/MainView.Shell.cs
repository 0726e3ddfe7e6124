using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

// The frame around the conversation: the rail that switches pages, the sidebar of channels and
// direct messages, and the page host that covers both when another page is open.
public partial class MainView
{
    readonly StackPanel railTop = new() { Spacing = 4, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
    readonly StackPanel railBottom = new() { Spacing = 10, Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };

    /// Shows a page: "chats" is the sidebar and conversation; calendar, tasks, mail, files and
    /// needs (Needs you) cover them. A page is built when it is switched to.
    void Go(string to)
    {
        page = to == "chats" ? null : to;
        if (page != pageShown)
        {
            pageShown = page;
            pageView = page switch
            {
                "calendar" => new CalendarView(store),
                "tasks" => new TasksView(store, GoToMessage),
                "mail" => new MailView(store),
                "files" => new FilesPage(store, GoToMessage),
                "needs" => new NeedsYouView(store, GoToMessage),
                _ => null,
            };
            pageHost.Child = pageView;
        }
        pageHost.IsVisible = pageView != null;
        BuildRail();
    }

    /// The rail: one button per page with its badge, the next meeting when one is coming up,
    /// and the account button that opens the account popover.
    void BuildRail()
    {
        // The open account popover keeps its button; closing it builds the rail again.
        if (userMenu?.IsOpen == true) return;
        if (rail.Child == null)
        {
            var dock = new DockPanel();
            DockPanel.SetDock(railBottom, Dock.Bottom);
            dock.Children.Add(railBottom);
            dock.Children.Add(railTop);
            rail.Child = dock;
            userMenu = AccountFlyout();
            debugMe = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Flyout = userMenu };
            // The popover takes the width of what it holds (the status panel opens beside the
            // menu), not the theme's 456 px cap.
            debugMe.Resources["FlyoutThemeMaxWidth"] = double.PositiveInfinity;
            ToolTip.SetTip(debugMe, store.Me?.Name);
        }
        var current = page ?? "chats";
        railTop.Children.Clear();
        railTop.Children.Add(RailButton("chats", "messages-square", L.T("channel.tab.messages"), store.UnreadEverywhere, current));
        railTop.Children.Add(RailButton("calendar", "calendar", L.T("calendar.form.calendar"), 0, current));
        railTop.Children.Add(RailButton("tasks", "list-todo", L.T("tasks.title"), 0, current));
        railTop.Children.Add(RailButton("mail", "mail", L.T("rail.mail"), mailUnread, current));
        railTop.Children.Add(RailButton("files", "files", L.T("files.title"), 0, current));
        railTop.Children.Add(RailButton("needs", "flag", L.T("lists.needs.title"), 0, current));

        railBottom.Children.Clear();
        if (meeting is { } next)
        {
            var chip = new Button
            {
                Width = 60, Padding = new Thickness(4, 6), CornerRadius = new CornerRadius(10), Background = Pal.AccentSoft,
                BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new StackPanel { Spacing = 2, Children =
                {
                    Icons.Get("calendar-clock", 16, Pal.AccentText, 2),
                    new TextBlock { Text = next.Countdown, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, HorizontalAlignment = HorizontalAlignment.Center },
                } },
            };
            ToolTip.SetTip(chip, $"{next.Title} · {next.When}");
            // A meeting with a link is joined; one without opens the calendar.
            chip.Click += (_, _) =>
            {
                if (next.JoinUrl is { } url) ZoomUi.Join(this, store, url, next.JoinService, next.Title);
                else Go("calendar");
            };
            railBottom.Children.Add(chip);
        }
        var face = new Panel { Children = { Avatar.Make(store, store.Me, 36, store.Me != null && store.Online.Contains(store.Me.Id)) } };
        // A red dot on the face while an update waits to be installed from the popover.
        if (Updater.Shared.Available != null)
            face.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Pal.Red,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            });
        debugMe!.Content = face;
        railBottom.Children.Add(debugMe);
        workspaceButtonPaint?.Invoke();
    }

    Control RailButton(string key, string icon, string label, int badge, string current)
    {
        var on = key == current;
        var ink = on ? Pal.SideActiveText : Pal.SideMuted;
        var face = new Panel
        {
            Children =
            {
                new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, Children =
                {
                    new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = Icons.Get(icon, 20, ink, 2) },
                    new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = ink,
                        HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 58 },
                } },
            },
        };
        if (badge > 0)
            face.Children.Add(new Border
            {
                Background = Pal.Red, CornerRadius = new CornerRadius(8), MinWidth = 16, Height = 16, Padding = new Thickness(4, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, -2, 0),
                Child = new TextBlock { Text = badge > 99 ? "99+" : badge.ToString(), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
        var b = new Button
        {
            Width = 60, Padding = new Thickness(2, 7), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(0),
            Background = on ? Pal.SideActive : Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = face,
        };
        b.Click += (_, _) => Go(key);
        return b;
    }

    /// The sidebar: a filter with the new-message button on top, then the channels and the direct
    /// messages, each a section that folds. The head is built once so typing in the filter
    /// keeps its focus; the list is rebuilt on every change.
    void BuildSidebar()
    {
        // The workspace's sidebar style: "dark" draws the sidebar in the dark colours in either
        // theme.
        Pal.DarkSidebar = store.Workspace?.SidebarTheme == "dark";
        sidebar.Background = Pal.Side;
        if (sidebar.Child == null)
        {
            filter = "";
            var box = new TextBox { PlaceholderText = L.T("forward.searchPlaceholder"), FontSize = 13, MinHeight = 32, Padding = new Thickness(10, 6) };
            box.TextChanged += (_, _) => { filter = (box.Text ?? "").Trim(); BuildSidebar(); };
            var write = HeaderButton("square-pen", L.T("sidebar.newMessage"), () => OnNewMessage(null, new RoutedEventArgs()));
            write.Margin = new Thickness(6, 0, 0, 0);
            var head = new DockPanel();
            DockPanel.SetDock(write, Dock.Right);
            head.Children.Add(write);
            head.Children.Add(box);
            sidebarHead.Child = head;
            var dock = new DockPanel();
            DockPanel.SetDock(sidebarHead, Dock.Top);
            dock.Children.Add(sidebarHead);
            dock.Children.Add(sidebarScroll);
            sidebar.Child = new ThemeVariantScope { Child = dock };
        }
        ((ThemeVariantScope)sidebar.Child).RequestedThemeVariant = Pal.DarkSidebar ? ThemeVariant.Dark : ThemeVariant.Default;
        var keep = sidebarScroll.Offset;
        var list = new StackPanel { Margin = new Thickness(8, 4, 8, 16) };
        var plus = HeaderButton("plus", L.T("modals.browse.title"), () => { });
        var add = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        AddMenuItem(add, L.T("modals.browse.title"), () => OnBrowseChannels(null, new RoutedEventArgs()), "search");
        AddMenuItem(add, L.T("modals.createChannel.title"), () => OnCreateChannel(null, new RoutedEventArgs()), "plus");
        plus.Flyout = add;
        debugPlus = plus;
        AddSection(list, "channels", L.T("sidebar.channels"), store.Sorted(c => IsMemberChannel(c) && IsJoined(c)).ToList(), plus);
        AddSection(list, "dms", L.T("sidebar.directMessages"), store.Sorted(IsDirect).ToList(),
            HeaderButton("plus", L.T("sidebar.newMessage"), () => OnNewMessage(null, new RoutedEventArgs())));
        if (store.CanInvite) list.Children.Add(MenuRow(L.T("sidebar.invitePeople"), () => OnInvitePeople(null, new RoutedEventArgs()), "user-plus"));
        if (Onboarding.Checklist(store, ChecklistAct) is { } setup) list.Children.Add(setup);
        sidebarScroll.Content = list;
        Pal.DarkSidebar = false;
        Dispatcher.UIThread.Post(() => RestoreSidebarScroll(keep), DispatcherPriority.Loaded);
    }

    /// An unfinished item of the setup card leads to where it is done.
    void ChecklistAct(string id)
    {
        if (id == "profile") Dialogs.Safe(store, () => SettingsWindow.Show(this, store, "profile"));
        else if (id == "invite") OnInvitePeople(null, new RoutedEventArgs());
        else Go("chats");
    }

    /// A section's title; clicking it folds or unfolds the section.
    Control Section(string key, string title)
    {
        var closed = closedSections.Contains(key);
        var b = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 10, 6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children =
            {
                Icons.Get(closed ? "chevron-right" : "chevron-down", 12, Pal.SideMuted, 2),
                new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.SideMuted, VerticalAlignment = VerticalAlignment.Center },
            } },
        };
        b.Click += (_, _) =>
        {
            if (!closedSections.Remove(key)) closedSections.Add(key);
            BuildSidebar();
        };
        return b;
    }

    /// One chat in the sidebar: its icon or the partner's face, the title (bold while unread) and
    /// a badge with the mentions of a channel or the unread count of a direct message.
    Control Row(Channel c)
    {
        var selected = c.Id == store.Selected && page == null;
        var unread = (c.Unread ?? 0) > 0;
        var count = c.IsDM ? c.Unread ?? 0 : c.Mentions ?? 0;
        var others = c.MemberIds.Where(id => id != store.Me?.Id).ToList();
        Control icon = c.IsDM && others.Count == 1 && store.Users.GetValueOrDefault(others[0]) is { } u
            ? Avatar.Make(store, u, 20, store.Online.Contains(u.Id))
            : !c.IsDM && !string.IsNullOrEmpty(c.Icon) ? new TextBlock { Text = c.Icon, FontSize = 14, Width = 20, TextAlignment = TextAlignment.Center }
            : Icons.Get(c.IsDM ? "users" : c.Kind == "private" ? "lock" : "hash", 15, Pal.SideMuted, 2);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var line = new DockPanel();
        if (count > 0)
        {
            var badge = new Border
            {
                Background = Pal.Red, CornerRadius = new CornerRadius(8), MinWidth = 18, Height = 18, Padding = new Thickness(5, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = count.ToString(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            DockPanel.SetDock(badge, Dock.Right);
            line.Children.Add(badge);
        }
        if (CallUi.SidebarMark(store, c) is { } call) { DockPanel.SetDock(call, Dock.Right); line.Children.Add(call); }
        DockPanel.SetDock(icon, Dock.Left);
        line.Children.Add(icon);
        line.Children.Add(new TextBlock
        {
            Text = store.Title(c), FontSize = 14, Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            FontWeight = unread ? FontWeight.Bold : FontWeight.Normal, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = selected ? Pal.SideActiveText : unread ? Pal.Gray900 : Pal.SideText,
        });
        var b = new Button
        {
            Content = line, Padding = new Thickness(8, 5), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0),
            Background = selected ? Pal.SideActive : Brushes.Transparent, Opacity = c.Archived == true ? 0.6 : 1,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var id = c.Id;
        b.Click += (_, _) =>
        {
            Go("chats");
            Dialogs.Safe(store, () => store.Select(id));
        };
        return b;
    }

    /// The shown conversation counts as read while the window has focus.
    void SaveRead()
    {
        if (store.WindowActive && page == null && store.Selected is int id) store.MarkRead(id);
    }

    /// Saves the inline edit. A blank edit is ignored and the editor stays open.
    async Task Commit(Message m)
    {
        var text = (editDraft ?? "").Trim();
        if (text.Length == 0) return;
        // Cleared before awaiting, so a second Enter during the save finds no editor left.
        editingId = null;
        await Try(() => store.Edit(m, text));
        RedrawEditing(m);
    }

    /// The rail's polls: mail unread every minute, the next meeting every five minutes with
    /// its countdown redrawn each minute, and the other workspaces' counts every two minutes.
    void StartPolls()
    {
        void Every(double seconds, EventHandler tick)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            t.Tick += tick;
            t.Start();
            DetachedFromVisualTree += (_, _) => t.Stop();
        }
        Every(60, OnMailTick);
        Every(300, OnMeetingTick);
        Every(60, OnRailTick);
        Every(120, OnSummariesTick);
        PollMail();
        PollMeeting();
        AttachedToVisualTree += HookWindowActivation;
    }
}
