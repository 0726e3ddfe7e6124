/*
 * Builds parts of the main view: pane placement by width, the account popover, the sidebar chat
 * filters and sections, and the urgent Meet shortcut. The popover is rebuilt from store state each
 * time it opens, so names, workspaces, badges, theme label and update rows reflect that moment.
 * Closing it always rebuilds the rail. Menu actions mostly hide the popover first and then run
 * their work through Dialogs.Safe or InlineError.Run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    // Below 720px the thread, detail and search panes stack in the first column across the
    // whole grid; wider, each sits in its own column at a fixed width.
    void LayoutPanes(Grid split)
    {
        // For example, a 700px grid is narrow, so all three panes go to column 0, span all four
        // columns and get a NaN width (auto). A 900px grid puts them in columns 1 to 3 at 400, 360
        // and 400.
        var narrow = split.Bounds.Width < 720;
        (Avalonia.Controls.Control c, int col, double fixedWidth)[] layout =
            [(threadPane, 1, 400), (details, 2, 360), (searchPane, 3, 400)];
        foreach (var (c, col, fixedWidth) in layout)
        {
            Grid.SetColumn(c, narrow ? 0 : col);
            Grid.SetColumnSpan(c, narrow ? 4 : 1);
            c.Width = narrow ? double.NaN : fixedWidth;
        }
    }

    // The update row in the account popover, drawn only while an update is available;
    // clicking installs it, and a failure shows in the row instead of vanishing.
    public Control? UpdateRow(Avalonia.Controls.Flyout popover)
    {
        // A null Available means no update, and the method returns null so the caller adds
        // nothing.
        var latest = Nook.Core.Updater.Shared.Available;
        if (latest == null) return null;
        var now = new Button { Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 9, Children =
            { Icons.Get("wrench", 13, Pal.Gray400),
              new TextBlock { Text = L.T("sidebar.menu.updateNow", ("version", latest.Version)), FontSize = 13, Foreground = Pal.Gray400 } } },
            Background = Brushes.Transparent, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 7), CornerRadius = new CornerRadius(8), Cursor = new Cursor(StandardCursorType.Hand), Margin = new Thickness(0, 0, 0, 4) };
        var status = new TextBlock { FontSize = 11, Foreground = Pal.Gray400, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 12, 4) };
        // Maximum is 1, so the installer's progress is treated as a fraction: a reported 0.25
        // fills a quarter of the bar.
        var bar = new ProgressBar { IsVisible = false, Height = 8, Maximum = 1, Margin = new Thickness(12, 0, 12, 4) };
        // The button is disabled at once so a second click cannot start another install while one
        // is running.
        now.Click += async (_, _) => { now.IsEnabled = false;
            string? result;
            // The bar stays hidden until the first progress report makes it visible. Status text
            // comes straight from the installer's callback.
            try { result = await Nook.Core.Updater.Shared.Install(t => status.Text = t, f => { bar.IsVisible = true; bar.Value = f; }); }
            catch (Exception ex) { result = ex.Message; }
            // Only a non-null result, whether returned or taken from an exception's message,
            // re-enables the button and hides the bar. A null result leaves the button disabled
            // and the last status text in place.
            if (result != null) { status.Text = result; now.IsEnabled = true; bar.IsVisible = false; } };
        var stack = new StackPanel { Children = { now, status, bar } };
        return stack;
    }

    // The account popover: profile header with the status chip, the editable about line, and the
    // menu (profile, mailboxes, Lark import, workspace switcher, settings, admin, theme, updates, log out).
    Flyout AccountFlyout()
    {
        var flyout = new Flyout();
        // Holds the optional status panel next to the body. The chip toggles it, and each opening
        // clears it.
        var side = new ContentControl();
        // Hides the popover before showing the settings window on the requested tab.
        void OpenSettings(string tab)
        {
            flyout.Hide();
            Dialogs.Safe(store, () => SettingsWindow.Show(this, store, tab));
        }
        Control Body()
        {
            // Read once per build, so a missing user gives an empty name and an empty about line.
            var me = store.Me;
            var name = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
                {
                    new TextBlock { Text = me?.Name ?? "", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 190 },
                    new TextBlock { Text = "✎", FontSize = 12, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center },
                } } };
            ToolTip.SetTip(name, L.T("sidebar.editProfile"));
            name.Click += (_, _) => OpenSettings("profile");
            // The chip's callback toggles the side panel. If it is empty it is filled with a
            // status panel, and that panel's own close callback clears it and hides the popover.
            // If it is filled, it is cleared.
            var chip = StatusUi.Chip(store, () => side.Content = side.Content == null ? StatusUi.Panel(store, () => { side.Content = null; flyout.Hide(); }) : null);
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            chip.Margin = new Thickness(0, 6, 0, 0);
            var profile = new DockPanel();
            var avatar = Avatar.Make(store, me, 56);
            avatar.Margin = new Thickness(0, 0, 12, 0);
            avatar.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(avatar, Dock.Left);
            profile.Children.Add(avatar);
            profile.Children.Add(new StackPanel { Spacing = 2, Children = { name,
                new TextBlock { Text = store.Workspace?.Name ?? "", FontSize = 13, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis },
                chip } });
            var about = new TextBox { Text = me?.Title ?? "", PlaceholderText = L.T("sidebar.aboutPlaceholder"), FontSize = 13, Margin = new Thickness(0, 12, 0, 0) };
            // Only Enter saves. The text is trimmed and compared with the stored title, so "  Away
            // " against a stored "Away" makes no call. The name is passed back unchanged and only
            // the title is updated.
            about.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                var text = (about.Text ?? "").Trim();
                if (text != (store.Me?.Title ?? "") && store.Me is { } user)
                    InlineError.Run(about, store, () => store.UpdateProfile(user.Name, text));
            };
            var menu = new StackPanel { Spacing = 1, Margin = new Thickness(0, 8, 0, 0) };
            // The update row goes at the top of the menu. Further down, the check-updates row is
            // added only when Available is null, so normally just one of the two appears.
            if (UpdateRow(flyout) is { } update) menu.Children.Add(update);
            menu.Children.Add(MenuRow(L.T("sidebar.menu.profile"), () => OpenSettings("profile"), "circle-user"));
            menu.Children.Add(MenuRow(L.T("sidebar.menu.mailboxes"), () => { flyout.Hide(); Go("mail"); }, "mail"));
            // The comparison with false means a missing user hides the import entry, just like a
            // guest does.
            if (store.Me?.IsGuest == false && store.Workspace?.LarkApp == true)
                menu.Children.Add(MenuRow(L.T("sidebar.menu.importLark"), () => { flyout.Hide(); LarkImportPanel.Show(this, store); }, "download"));
            // The workspace list starts hidden and is shown or hidden by the switch-or-add row
            // below.
            var others = new StackPanel { Spacing = 1, IsVisible = false };
            foreach (var workspace in store.Workspaces)
            {
                // The current workspace gets a check mark, and clicking it only hides the popover.
                // Other workspaces may instead carry a mention badge.
                var here = workspace.Id == store.WorkspaceId;
                var row = new DockPanel();
                if (here)
                {
                    var check = Icons.Get("check", 14, Pal.AccentText, 2);
                    DockPanel.SetDock(check, Dock.Right);
                    row.Children.Add(check);
                }
                else
                {
                    var summary = store.Summaries.GetValueOrDefault(workspace.Id);
                    // A badge appears only when a summary exists for that workspace and its
                    // mention count is above zero.
                    if (summary != null && summary.Mentions > 0)
                    {
                        var badge = new Border { Background = new SolidColorBrush(Color.Parse("#EF4444"), 1), CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 0), Height = 18,
                            Child = new TextBlock { Text = summary.Mentions.ToString(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center } };
                        DockPanel.SetDock(badge, Dock.Right);
                        row.Children.Add(badge);
                    }
                }
                row.Children.Add(new TextBlock { Text = workspace.Name, FontSize = 14, Foreground = Pal.Gray800 });
                var button = new Button { Content = row, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(20, 6), CornerRadius = new CornerRadius(8) };
                // The id is copied into a local variable so each button's click handler keeps its
                // own workspace.
                var id = workspace.Id;
                button.Click += (_, _) =>
                {
                    flyout.Hide();
                    if (!here) InlineError.Run(rail, store, () => store.SwitchWorkspace(id));
                };
                others.Children.Add(button);
            }
            others.Children.Add(MenuRow(L.T("rail.createWorkspace"), () => { flyout.Hide(); Dialogs.Safe(store, () => AddWorkspace.Show(this, store)); }, null));
            menu.Children.Add(MenuRow(L.T("sidebar.menu.switchOrAdd"), () => others.IsVisible = !others.IsVisible, "users"));
            menu.Children.Add(others);
            menu.Children.Add(MenuRow(L.T("common.settings"), () => OpenSettings("general"), "settings"));
            if (store.Account?.PlatformAdmin == true)
                menu.Children.Add(MenuRow(L.T("sidebar.menu.nookAdmin"), () => { flyout.Hide(); AdminWindow.Show(this, store); }, "flag"));
            // The theme is read at build time. Both the label and the value sent to SetPref come
            // from it, so in dark mode the row offers light and stores "light".
            var dark = Pal.Dark;
            menu.Children.Add(MenuRow(dark ? L.T("sidebar.menu.lightMode") : L.T("sidebar.menu.darkMode"),
                () => { flyout.Hide(); InlineError.Run(rail, store, () => store.SetPref("theme", dark ? "light" : "dark")); }, "globe"));
            if (Nook.Core.Updater.Shared.Available == null) menu.Children.Add(CheckUpdatesRow(flyout));
            menu.Children.Add(new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(0, 6) });
            menu.Children.Add(MenuRow(L.T("sidebar.menu.logOut"), () => { flyout.Hide(); Dialogs.Safe(store, store.SignOut); }, "log-out"));
            return new StackPanel { Width = 288, Margin = new Thickness(16), Children = { profile, about, menu } };
        }
        flyout.Opening += (_, _) =>
        {
            // Clearing the side panel makes each opening start without the status panel.
            side.Content = null;
            // The side panel is reused, so it leaves the last opening's body first.
            (side.Parent as Panel)?.Children.Remove(side);
            flyout.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Body(), side } };
        };
        // The rail is rebuilt on every close, whatever was done in the popover.
        flyout.Closed += (_, _) => BuildRail();
        return flyout;
    }

    // Sidebar filter: an empty filter keeps every chat, otherwise the title must contain it.
    bool MatchesFilter(Channel c) => filter.Length == 0 || store.Title(c).Contains(filter, StringComparison.OrdinalIgnoreCase);
    bool IsMemberChannel(Channel c) => !c.IsDM && MatchesFilter(c);
    /// <summary>
    /// With no signed-in user the id falls back to -1, so the chat counts as joined only if a
    /// member has id -1.
    /// </summary>
    bool IsJoined(Channel c) => c.MemberIds.Contains(store.Me?.Id ?? -1);
    bool IsDirect(Channel c) => c.IsDM && MatchesFilter(c);
    // A chat whose every other member is a guest.
    bool IsGuestChat(Channel c)
    {
        // With no others, for example a chat with only yourself, the result is false. A member
        // missing from Users counts as not a guest, which also makes the result false.
        var others = c.MemberIds.Where(id => id != store.Me?.Id).ToList();
        return others.Count > 0 && others.All(id => store.Users.GetValueOrDefault(id)?.IsGuest ?? false);
    }
    bool IsNotGuestChat(Channel c) => !IsGuestChat(c);

    // One sidebar section: its header (with an optional action on the right) and, unless the
    // section is collapsed, one row per chat.
    void AddSection(StackPanel list, string key, string title, List<Channel> rows, Control? action = null)
    {
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 4, 0) };
        if (action != null)
        {
            DockPanel.SetDock(action, Dock.Right);
            headerRow.Children.Add(action);
        }
        // The header goes in after the action, so the action docks right and the title fills the
        // rest.
        headerRow.Children.Add(Section(key, title));
        list.Children.Add(headerRow);
        // Headers are always added. A section whose key is in closedSections adds no rows at all.
        if (!closedSections.Contains(key)) foreach (var c in rows) list.Children.Add(Row(c));
    }

    void OnCreateChannel(object? sender, RoutedEventArgs e) => Dialogs.Safe(store, () => ChannelModals.Create(this, store));
    void OnBrowseChannels(object? sender, RoutedEventArgs e) => Dialogs.Safe(store, () => ChannelModals.Browse(this, store));
    void OnNewMessage(object? sender, RoutedEventArgs e) => Dialogs.Safe(store, () => ChannelModals.NewMessage(this, store));
    void OnInvitePeople(object? sender, RoutedEventArgs e) => Dialogs.Safe(store, () => InvitePeople.Show(this, store));

    // Puts the sidebar back at the offset it had before a rebuild.
    void RestoreSidebarScroll(Vector keep)
    {
        // The offset is assigned only when it differs from the kept value.
        if (sidebarScroll.Offset != keep) sidebarScroll.Offset = keep;
    }

    // Starts a Google Meet room for the selected chat, posts the join link into the chat as a
    // regular message and opens the link.
    public async Task RunUrgentMeet()
    {
        try
        {
            // With no chat selected the method returns without starting a room.
            if (store.Selected is not { } channel) return;
            var link = await store.StartGoogleMeet();
            // The link is posted before it is opened. If starting the room or sending fails, the
            // exception skips the launch and its message is shown.
            await store.Send(channel, $"📹 Google Meet: {link}");
            // Only an absolute URI is launched. The launch task is not awaited, so its result is
            // not checked here.
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
                TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri);
        }
        catch (Exception ex) { ShowOops(ex.Message); }
    }
}
