/*
 * Builds the channel header bar, the Messages/Files/Pins tab strip with its content, the
 * pinned-message list and the read tick shown on a message. PaintHeader folds everything the
 * header displays into one signature string, rebuilds the header only when that string differs
 * from headerKey, and stores it there. While doing so it sets theirZone and theirTime, which a
 * single 20-second DispatcherTimer later reuses through PaintTheirTime. The meeting button's
 * flyout comes from MeetingMenu. ShowTab rebuilds the strip through BuildTabs from chatTab, then
 * switches between the message view and tabBody, filling tabBody with a file list or with PinsTab,
 * which fills its list asynchronously; ReadTick derives a tick icon from the store's seen list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    private void PaintHeader(Channel? c)
    {
        // With no current user this is -1, which no member id is expected to match, so every
        // member then counts as another person.
        int me = store.Me?.Id ?? -1;
        var others = c == null ? new List<int>() : c.MemberIds.Where(x => x != me).ToList();
        // A person is resolved only for a DM with exactly one other member. For example, members
        // [5, 9] with me = 5 give others [9] and person = user 9 if the store knows it; a DM
        // holding only yourself, or three people, leaves person null.
        User? person = c != null && c.IsDM && others.Count == 1
            ? store.Users.GetValueOrDefault(others[0])
            : null;
        // Title, topic and type always mirror the store. Paint only repaints
        // the chrome when one of those actually changed: repainting it on every
        // store tick (a poll, a call ping) would tear the header out from under
        // an open call menu.
        string key = c == null ? "" : string.Join("|", c.Id, c.Kind, store.Title(c), c.Topic, c.Icon,
            c.Archived, string.Join(",", c.MemberIds), person?.Name, person?.TimeZone, person?.AvatarUrl,
            person != null && store.Online.Contains(person.Id), StatusUi.Signature(store), canMeet,
            store.Zoom?.Available, store.Zoom?.Connected, store.Me?.Role,
            string.Join(",", c.MemberIds.Take(3).Select(i => store.Users.GetValueOrDefault(i)?.AvatarUrl)));
        // Example: a poll that changes nothing yields the same key, so the header and any open
        // flyout stay untouched.
        if (key == headerKey) return;
        headerKey = key;
        // Cleared on every real repaint so the shared timer's PaintTheirTime does nothing until a
        // new clock label is built below.
        theirTime = null;
        if (c == null)
        {
            // No channel selected: the header is emptied, and headerKey now holds the empty key.
            headerBar.Child = null;
            return;
        }
        var who = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        // Leading icon: the other person's avatar in a DM (nothing if unresolved), otherwise the
        // channel's own icon text, otherwise a lock for private channels and a hash for the rest.
        if (c.IsDM)
        {
            if (person != null) who.Children.Add(Avatar.Make(store, person, 24, online: store.Online.Contains(person.Id)));
        }
        else if (!string.IsNullOrEmpty(c.Icon))
            who.Children.Add(new TextBlock
            {
                Text = c.Icon, FontSize = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
        else
            who.Children.Add(Icons.Get(c.Kind == "private" ? "lock" : "hash", 17, Pal.Gray500));
        who.Children.Add(new TextBlock
        {
            Text = store.Title(c), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (person != null)
        {
            var mark = StatusUi.Mark(person, 15);
            if (mark != null)
            {
                mark.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                who.Children.Add(mark);
            }
        }
        if (!c.IsDM) who.Children.Add(Icons.Get("chevron-down", 16, Pal.Gray400));
        // Applied after all children are added so the avatar and status mark line up with the
        // title as well.
        foreach (Control w in who.Children) w.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var nameButton = new Button { Content = who, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(8), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // A DM whose other person is unknown has no profile to open, so the button ignores pointer
        // input.
        if (c.IsDM && person == null) nameButton.IsHitTestVisible = false;
        // The handler opens the person's profile when there is one, otherwise the details view for
        // non-DM channels; a DM without a person does nothing.
        var captured = c;
        nameButton.Click += (_, _) =>
        {
            if (person != null) StatusUi.ShowProfile(nameButton, store, person.Id);
            else if (!captured.IsDM) ShowDetails(false);
        };
        if (!c.IsDM) ToolTip.SetTip(nameButton, L.T("channel.details"));
        // The meeting trigger: one control, because the menu is what varies
        // between "start one" and "share yours", never whether the feature
        // exists. Shown to everyone, guests included.
        var meetingTrigger = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6), CornerRadius = new CornerRadius(8),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var camera = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
        camera.Children.Add(Icons.Get("calendar-clock", 18, Pal.Gray500));
        camera.Children.Add(new Border { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = Icons.Get("chevron-down", 13, Pal.Gray500) });
        meetingTrigger.Content = camera;
        // The menu is built now from canMeet and the Zoom state; both are part of the key, so a
        // change to either forces a repaint and with it a fresh menu.
        meetingTrigger.Flyout = MeetingMenu(c);
        debugMeetings = meetingTrigger;
        ToolTip.SetTip(meetingTrigger, L.T("channel.meetingMenu"));
        var buttons = new List<Control>();
        // The call controls wrap the meeting trigger and come first among the right-hand buttons.
        buttons.Add(CallUi.HeaderButtons(store, meetingTrigger));
        var memberControls = new List<Control>();
        // Avatars then the bare count, as one click target that opens the
        // channel details, where the member list lives.
        if (!c.IsDM)
        {
            // Negative spacing overlaps the avatars; each gets a surface-coloured border so the
            // overlap stays readable.
            var acc = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = -6,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // At most three avatars, and members missing from the store are skipped, while the
            // count uses every member id. Example: 12 members show up to three faces and "12".
            foreach (int id in c.MemberIds.Take(3))
            {
                User? u = store.Users.GetValueOrDefault(id);
                if (u != null) acc.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(7), BorderBrush = Pal.Surface, BorderThickness = new Thickness(1.5),
                    Child = Avatar.Make(store, u, 22)
                });
            }
            var membersBtn = new Button
            {
                Background = Brushes.Transparent, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 3, 8, 3),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        acc,
                        new TextBlock
                        {
                            Text = c.MemberIds.Count.ToString(), FontSize = 14, FontWeight = FontWeight.Medium, Foreground = Pal.Gray700,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        }
                    }
                }
            };
            ToolTip.SetTip(membersBtn, L.T("channel.members"));
            membersBtn.Click += (_, _) => ShowDetails(false);
            membersBtn.Margin = new Thickness(12, 0, 0, 0);
            buttons.Add(membersBtn);
            // Member-related buttons are also collected separately and handed to HeaderRow below.
            memberControls.Add(membersBtn);
            // Only shown to who can actually invite, guests may not.
            if (store.Me?.IsGuest == false)
            {
                // The guest check is false when there is no current user as well, so the invite
                // button is hidden then too; it opens the same details view as the member button.
                Button add = HeaderButton("user-plus", L.T("channel.addPeople"), () => ShowDetails(false));
                add.Margin = new Thickness(4, 0, 0, 0);
                buttons.Add(add);
                memberControls.Add(add);
            }
        }
        Button details = HeaderButton("info", L.T("app.chat.details"), () => ShowDetails(true));
        // Wraps a control with a thin left rule and padding so topic and clock read as separate
        // sections after the name.
        Border Divided(Control x) => new Border
        {
            BorderBrush = Pal.Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(12, 0, 0, 0), Height = 20, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = x
        };
        details.Margin = new Thickness(12, 0, 0, 0);
        buttons.Add(details);
        // ClipToBounds keeps a long topic or clock from drawing over the neighbouring controls.
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0),
            ClipToBounds = true
        };
        if (!string.IsNullOrEmpty(c.Topic))
            panel.Children.Add(Divided(new TextBlock
            {
                Text = c.Topic, FontSize = 14, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }));
        theirZone = person?.TimeZone != null ? StatusUi.Zone(person.TimeZone) : null;
        // The clock only appears when the offsets differ right now. Example: their zone at UTC+2
        // and local at UTC+2 shows nothing; local at UTC+1 shows their time.
        if (theirZone != null && theirZone.GetUtcOffset(DateTime.UtcNow) != TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow))
        {
            theirTime = new TextBlock { FontSize = 14, Foreground = Pal.Gray500, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            panel.Children.Add(Divided(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4,
                Children =
                {
                    new Border { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = Icons.Get("clock", 14, Pal.Gray500) },
                    theirTime
                }
            }));
            PaintTheirTime();
            // The timer is created once and kept across repaints and channel switches; between
            // clocks its ticks fall through PaintTheirTime's early return.
            if (theirTimer == null)
            {
                theirTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                theirTimer.Tick += (_, _) => PaintTheirTime();
                theirTimer.Start();
            }
        }
        // Final order: name button, topic/clock panel, then the call, member, invite and details
        // buttons.
        var group = new HeaderRow(memberControls);
        group.Children.Add(nameButton);
        group.Children.Add(panel);
        var p = group;
        foreach (Control k in buttons) { k.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; p.Children.Add(k); }
        headerBar.Child = p;
    }

    /// <summary>
    /// Converts the local current time into the other person's zone and formats it; a no-op when no
    /// clock label or zone is set.
    /// </summary>
    private void PaintTheirTime()
    {
        if (theirTime == null || theirZone == null) return;
        theirTime.Text = L.T("channel.theirTime",
            ("time", L.Time(TimeZoneInfo.ConvertTime(DateTime.Now, theirZone))));
    }

    private MenuFlyout MeetingMenu(Channel c)
    {
        // Anchored to the trigger's bottom edge and aligned to its right.
        var menu = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };
        // Google Meet is listed first with an icon only when it can be started here and the user
        // is not a guest; otherwise it is still offered lower down as a plain entry, which opens
        // a new Meet in the browser and asks for its link.
        bool google = canMeet && store.Me is { IsGuest: false };
        if (google) Item(L.T("channel.startGoogleMeet"), StartMeetSafe, "video");
        // When the Zoom integration is available the entry creates the meeting, posts it and joins,
        // or starts connecting in the browser when Zoom is not connected yet.
        if (store.Zoom?.Available == true)
            Item(store.Zoom.Connected ? L.T("channel.newMeeting", ("provider", "Zoom"))
                                      : L.T("app.chat.connectZoomBrowser"),
                 () => ZoomMeetingSafe(c));
        else Item(L.T("channel.newMeeting", ("provider", "Zoom")), () => NewZoomMeeting(c));
        if (!google) Item(L.T("channel.newMeeting", ("provider", "Google Meet")), () => NewGoogleMeet(c));
        Item(L.T("channel.newMeeting", ("provider", "Microsoft Teams")), () => NewTeamsMeeting(c));
        // The separator divides the new-meeting entries from sharing an existing meeting link.
        menu.Items.Add(new Separator());
        Item(L.T("channel.shareMeetingLinkMenu"), () => ShareOtherMeeting(c));

        // Each call appends to the menu, so the order of calls above is the order of entries; the
        // icon is optional.
        void Item(string text, Action run, string? icon = null)
        {
            var mi = new MenuItem { Header = text };
            if (icon != null) mi.Icon = Icons.Get(icon, 16);
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }
        return menu;
    }

    // ---- channel tabs: Messages, Files, Pins ----

    private void BuildTabs()
    {
        // Cleared and rebuilt in full, which is how ShowTab restyles the selected tab after each
        // click.
        tabs.Children.Clear();
        (string k, string label, string icon)[] defs =
        {
            ("messages", L.T("channel.tab.messages"), "message-square"),
            ("files", L.T("channel.tab.files"), "files"),
            ("pins", L.T("channel.tab.pins"), "pin")
        };
        foreach ((string key, string label, string icon) in defs)
        {
            // The selected tab gets the accent colour and a 2px accent underline; the others keep
            // a transparent 2px border so all buttons keep the same height.
            bool sel = chatTab == key;
            IBrush col = sel ? Pal.Accent : Pal.Gray500;
            var btn = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = sel ? Pal.Accent : Brushes.Transparent,
                CornerRadius = new CornerRadius(0), Padding = new Thickness(12, 10),
                Content = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        Icons.Get(icon, 15, col),
                        new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeight.Medium, Foreground = col }
                    }
                }
            };
            var tab = key;
            // A click records the tab and calls ShowTab, which rebuilds this strip and swaps the
            // body.
            btn.Click += (_, _) => { chatTab = tab; ShowTab(); };
            tabs.Children.Add(btn);
        }
    }

    private void ShowTab()
    {
        BuildTabs();
        bool ch = chatTab == "messages";
        // The messages tab shows the message list and composer, the other tabs show tabBody, and
        // with no selected channel all three are hidden.
        scroller.IsVisible = ch && store.Selected.HasValue;
        composer.IsVisible = ch && store.Selected.HasValue;
        tabBody.IsVisible = !ch && store.Selected.HasValue;
        // On the messages tab or with no selection the old files or pins view is dropped;
        // otherwise the pattern binds the selected channel id.
        if (ch || store.Selected is not int id) { tabBody.Child = null; return; }
        // Any tab other than files falls through to pins.
        tabBody.Child = chatTab switch
        {
            "files" => new FilesPage.FileList(store, id, true, GoToMessage),
            _ => PinsTab(id),
        };
    }

    private Control PinsTab(int channelId)
    {
        var list = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8) };
        list.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 120, Margin = new Thickness(40) });
        // Load runs up to its first await, so the list is returned with its spinner and filled in
        // later by the continuation.
        Load();
        return new ScrollViewer { Content = list };

        // The spinner shows until the channel's pins arrive; a failure replaces it with the error.
        async void Load()
        {
            List<Message> pins;
            // Deleted pins are removed before counting, so a channel whose pins are all deleted
            // shows the empty message.
            try { pins = (await store.Pins(channelId)).Where(m => !m.IsDeleted).ToList(); }
            catch (Exception e)
            {
                // Any failure from loading swaps the spinner for the exception's message in red.
                list.Children.Clear();
                list.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red, Margin = new Thickness(24) });
                return;
            }
            list.Children.Clear();
            if (pins.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = L.T("channel.pins.empty"), FontSize = 14, Foreground = Pal.Gray500,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(24)
                });
                return;
            }
            // Reversed so the latest pin shows first.
            pins.Reverse();
            foreach (var pin in pins)
            {
                var row = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                    Background = Brushes.Transparent
                };
                row.Children.Add(Avatar.Make(store, store.Users.GetValueOrDefault(pin.UserId), 28));
                var col = new StackPanel { Spacing = 1, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
                // Author line: the name (NameOf also takes the bot id for bot posts) and a
                // relative age.
                col.Children.Add(new TextBlock
                {
                    Text = $"{store.NameOf(pin.UserId, pin.BotId)}  ·  {Health.Ago(pin.CreatedAt)}",
                    FontSize = 12, Foreground = Pal.Gray500
                });
                // The body is rendered as plain text, with user ids mapped to names through the
                // store; MaxHeight with ellipsis caps a long pin at 120 units.
                col.Children.Add(new TextBlock
                {
                    Text = Markup.Plain(pin.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle), FontSize = 14, Foreground = Pal.Gray800,
                    TextWrapping = TextWrapping.Wrap, MaxHeight = 120, TextTrimming = TextTrimming.CharacterEllipsis
                });
                row.Children.Add(col);
                var btn = new Button
                {
                    Content = row, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10)
                };
                // Clicking a pin jumps to it through GoToMessage, the same callback the file list
                // receives.
                btn.Click += (_, _) =>
                {
                    GoToMessage(pin);
                };
                list.Children.Add(btn);
            }
        }
    }

    // Until a message has been seen by anyone it is just sent; once someone
    // else has it, that changes to a double tick. The double tick gets its own
    // colour once every other member has it.
    private Control? ReadTick(Message m)
    {
        // Deleted messages and messages of a channel not in the store get no tick.
        if (m.IsDeleted || !store.Channels.TryGetValue(m.ChannelId, out Channel? ch)) return null;
        // Everyone but the current user; with no current user every member counts.
        var others = ch.MemberIds.Where(id => id != store.Me?.Id).ToList();
        List<int> seen = store.SeenBy(m);
        // Example with three other members: nobody has seen it gives a grey single check, two have
        // gives a grey double check, three gives an accent double check. Only the counts are
        // compared.
        var tick = seen.Count == 0 ? Icons.Get("check", 14, Pal.Gray400)
            : Icons.Get("check-check", 14, seen.Count == others.Count ? Pal.Accent : Pal.Gray400);
        tick.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        // It sits under the last line of the bubble, so lift it off the
        // bottom edge.
        tick.Margin = new Thickness(4, 0, 0, 4);
        // Tooltip says sent, seen by all, or the comma-joined names of those who have seen it.
        ToolTip.SetTip(tick, seen.Count == 0
            ? L.T("message.sent")
            : L.T("message.seenBy", ("names", seen.Count == others.Count
                ? L.T("message.seenAll")
                : string.Join(", ", seen.Select(id => store.NameOf(id, null))))));
        return tick;
    }
}
