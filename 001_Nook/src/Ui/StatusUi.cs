/*
 * Builds the Avalonia controls that show people's status: a small emoji mark beside a name, a
 * presence category, a tooltip string, the user's own status chip, the quick-status picker panel
 * and a profile card in a flyout. Each builder reads the user's ActiveStatus, ActiveBusy, IsDnd
 * and off-work fields from the Store, and changes go only through store.SetStatus, ClearStatus and
 * OpenDm. The picker panel and profile card rebuild their contents in place, rather than being
 * replaced, when a choice changes or the store reports a change. Duration picks per quick status
 * are kept in a JSON file under the application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public static class StatusUi
{
    /// <summary>
    /// Categories returned by PresenceOf; the order of its checks, not the order here, decides
    /// which one wins.
    /// </summary>
    public enum Presence { Online, Offline, Away, Busy, Meeting, OffWork }

    /// <summary>
    /// Converts Unix milliseconds to the machine's local time and formats only the time of day
    /// through L.Time, with no date part.
    /// </summary>
    static string Hhmm(long ms) => L.Time(DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime);

    /// <summary>
    /// Returns null when there is nothing to show (no user, no status emoji, no DND and no busy),
    /// so callers can skip the slot. The status emoji wins over the busy one, and the moon for DND
    /// is added next to whichever emoji is shown; for example, a user busy for a meeting with DND
    /// on and no status emoji gets a calendar followed by a dimmed moon.
    /// </summary>
    public static Control? Mark(User? u, double size = 13)
    {
        if (u == null) return null;
        var st = u.ActiveStatus; var busy = u.ActiveBusy; bool dnd = u.IsDnd;
        // A status with text but no emoji does not count here, so a text-only status shows no
        // mark.
        if (string.IsNullOrEmpty(st?.Emoji) && !dnd && busy == null) return null;
        var tip = Tip(u);
        var emoji = !string.IsNullOrEmpty(st?.Emoji) ? st!.Emoji
            : busy != null ? (busy.Reason == "meeting" ? "🗓️" : "⛔") : "";
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        if (emoji.Length > 0) row.Children.Add(new TextBlock { Text = emoji, FontSize = size, VerticalAlignment = VerticalAlignment.Center });
        if (dnd) row.Children.Add(new TextBlock { Text = "🌙", FontSize = size * 0.85, Opacity = 0.7, Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        if (tip.Length > 0) ToolTip.SetTip(row, tip);
        return row;
    }

    // Variation-selector-insensitive bare emoji.
    static string Bare(string? e) => (e ?? "").Replace("\uFE0F", "");
    // Away vs out of office.
    static readonly HashSet<string> AwayEmoji = new() { "☕", "🍽", "🚗", "🥪" };
    /// <summary>
    /// Both sets hold emoji without the U+FE0F variation selector because every lookup goes through
    /// Bare; the lunch quick's "🍽️" therefore still matches "🍽" in AwayEmoji.
    /// </summary>
    static readonly HashSet<string> OutEmoji = new() { "🌴", "🏖", "✈", "🤒", "🤧", "🏠" };

    /// <summary>
    /// True only when the active status emoji is an out-of-office one; busy, DND and off-work state
    /// are ignored.
    /// </summary>
    public static bool IsOut(User? u) => u?.ActiveStatus is { } s && OutEmoji.Contains(Bare(s.Emoji));

    /// <summary>
    /// Checks run in priority order. Offline users are OffWork when off-work data is active, else
    /// Offline. Online users get DND as Busy before anything else, then Meeting, other busy as
    /// Busy, an away emoji as Away, then OffWork and finally Online. For example, an online user
    /// with a "☕" status who is busy for a meeting comes out as Meeting, not Away.
    /// </summary>
    public static Presence PresenceOf(User? u, bool online)
    {
        if (u == null) return Presence.Offline;
        if (!online) return u.ActiveOffWork is not null ? Presence.OffWork : Presence.Offline;
        if (u.IsDnd) return Presence.Busy;
        // A meeting is recognised either from the busy reason or from a calendar status emoji,
        // even when the user is not busy.
        if (u.ActiveBusy?.Reason == "meeting" || Bare(u.ActiveStatus?.Emoji) == "🗓") return Presence.Meeting;
        if (u.ActiveBusy != null) return Presence.Busy;
        if (u.ActiveStatus is { } zs && AwayEmoji.Contains(Bare(zs.Emoji))) return Presence.Away;
        if (u.ActiveOffWork != null) return Presence.OffWork;
        return Presence.Online;
    }

    /// <summary>
    /// Shows just the time when the moment falls on today's local date, otherwise a short weekday,
    /// day and month in L.Culture followed by the time.
    /// </summary>
    static string UntilText(long ms)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return d.Date == DateTime.Today ? Hhmm(ms) : d.ToString("ddd d MMM", L.Culture) + ", " + Hhmm(ms);
    }

    /// <summary>
    /// Joins up to four parts with " · " and drops empty ones: the status, the busy end time, the
    /// off-work text and the paused-notifications notice. It returns an empty string when none
    /// apply, which Mark treats as no tooltip.
    /// </summary>
    public static string Tip(User? u)
    {
        if (u == null) return "";
        var st = u.ActiveStatus;
        // Trim removes the stray space when the status has only an emoji or only text.
        var s = st == null ? "" : $"{st.Emoji} {st.Text}".Trim() + (st.Until is { } su ? " " + L.T("profile.until", ("time", UntilText(su))) : "");
        // Busy state without an end time adds nothing to the tip.
        var b = u.ActiveBusy is { } bz && bz.Until is { } busyMs ? L.T(bz.Reason == "meeting" ? "status.inMeetingUntil" : "status.busyUntil", ("time", Hhmm(busyMs))) : "";
        var ow = u.OffWorkText is { } o ? "🌙 " + o : "";
        return string.Join(" · ", new[] { s, b, ow, u.IsDnd ? L.T("status.notificationsPaused") : "" }.Where(x => x.Length > 0));
    }

    // ── my status ──────────────────────────────────────────────────────

    public static string Signature(Store store) => string.Join("|", store.Users.Values
        .Select(u => $"{u.Id}:{u.ActiveStatus?.Emoji}{u.ActiveStatus?.Text}:{u.ActiveBusy?.Reason}:{u.IsDnd}:{u.ActiveOffWork?.Until}"));

    /// <summary>
    /// With any status, busy or DND state, emoji and text each fall back separately: status value
    /// first, then DND, then meeting, then plain busy. Otherwise the button shows a plus icon and
    /// the add prompt. Clicking it calls open.
    /// </summary>
    public static Control Chip(Store store, Action open)
    {
        var me = store.Me;
        var st = me?.ActiveStatus;
        var busy = me?.ActiveBusy;
        bool dnd = me?.IsDnd ?? false;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (st != null || busy != null || dnd)
        {
            // For example, a status with text but no emoji while DND is on shows the muted-bell
            // emoji beside the status text.
            var emoji = !string.IsNullOrEmpty(st?.Emoji) ? st!.Emoji : dnd ? "🔕" : busy?.Reason == "meeting" ? "🗓️" : "⛔";
            var text = !string.IsNullOrEmpty(st?.Text) ? st!.Text : dnd ? L.T("sidebar.status.dnd") : busy?.Reason == "meeting" ? L.T("sidebar.status.inMeeting") : L.T("sidebar.status.busy");
            // The end time comes from the status, else busy, else DND, and shows time only,
            // without the day that UntilText would add.
            var until = st?.Until ?? busy?.Until ?? me?.DndUntil;
            row.Children.Add(new TextBlock { Text = emoji, FontSize = 13 });
            row.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Pal.Gray800, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 });
            if (until is { } u) row.Children.Add(new TextBlock { Text = "· " + L.T("sidebar.status.until", ("time", Hhmm(u))), FontSize = 13, Foreground = Pal.Gray400 });
        }
        else
        {
            row.Children.Add(Icons.Get("plus", 12, Pal.Gray700, 2));
            row.Children.Add(new TextBlock { Text = L.T("sidebar.status.add"), FontSize = 13, Foreground = Pal.Gray700 });
        }
        var b = new Button
        {
            Content = row, Background = Brushes.Transparent, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4),
        };
        b.Click += (_, _) => open();
        return b;
    }

    /// <summary>
    /// Duration is an id from Durations; Mute and Busy are passed straight to SetStatus.
    /// </summary>
    record Quick(string Id, string Emoji, string Text, string Duration, bool Mute = false, bool Busy = false);

    /// <summary>
    /// A property, so the array and its localized labels are rebuilt on every access. Panel matches
    /// each label against the current status text to find the active quick.
    /// </summary>
    static Quick[] Quicks =>
    [
        new("dnd",     "🔕", L.T("status.quick.dnd"),     "1h",    true,  true),
        new("meeting", "🗓️", L.T("status.preset.meeting"), "1h",    false, true),
        new("break",   "☕", L.T("status.quick.break"),   "1h"),
        new("till",    "🏪", L.T("status.preset.till"),   "today"),
        new("lunch",   "🍽️", L.T("status.preset.lunch"),  "1h"),
        new("sick",    "🤒", L.T("status.preset.sick"),   "today", true),
        new("holiday", "🌴", L.T("status.preset.holiday"), "never", true),
    ];

    /// <summary>
    /// The ids here are the ones Until understands; "never" has no case there and so yields no end
    /// time.
    /// </summary>
    static (string Id, string Label)[] Durations => new[]
    {
        ("30m", L.T("status.duration.30m")), ("1h", L.T("status.duration.1h")),
        ("2h", L.T("status.duration.2h")), ("4h", L.T("status.duration.4h")),
        ("today", L.T("common.today")), ("week", L.T("status.clear.week")), ("never", L.T("status.duration.never")),
    };

    // A duration picked by the user wins over the quick's default.
    static readonly string SavedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "status-durations.json");

    /// <summary>
    /// A missing file, unreadable file or bad JSON all yield an empty dictionary, so every quick
    /// falls back to its default duration.
    /// </summary>
    static Dictionary<string, string> Saved()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SavedFile)) ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// Creates the folder first. Write failures are swallowed, so such a pick is lost the next time
    /// Build re-reads the file.
    /// </summary>
    static void Save(Dictionary<string, string> d)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(SavedFile)!); File.WriteAllText(SavedFile, JsonSerializer.Serialize(d)); }
        catch { }
    }

    /// <summary>
    /// Relative ids count from the moment of the call. "today" ends at 23:59:59 local, and "week"
    /// ends one second before the culture's next first day of the week. For example, with Monday
    /// first and today Wednesday, DaysToNextWeek gives (1 - 3 + 7) % 7 = 5, so the status ends
    /// Sunday at 23:59:59.
    /// </summary>
    static DateTime? Until(string id) => id switch
    {
        "30m" => DateTime.Now.AddMinutes(30), "1h" => DateTime.Now.AddHours(1),
        "2h" => DateTime.Now.AddHours(2), "4h" => DateTime.Now.AddHours(4),
        "today" => DateTime.Today.AddDays(1).AddSeconds(-1),
        "week" => DateTime.Today.AddDays(DaysToNextWeek()).AddSeconds(-1),
        _ => null,
    };

    // Tapping a quick status that is already set clears it.
    public static Control Panel(Store store, Action done)
    {
        // This one stack is returned to the caller. Build clears and refills it, so the control
        // the caller placed stays the same across rebuilds.
        var stack = new StackPanel { Width = 320, Spacing = 2, Margin = new Thickness(4) };
        // Created once and re-added on every rebuild, so an error message survives a duration
        // change.
        var error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(12, 0) };

        // Runs once on creation, again after each duration pick, and is handed to
        // CustomStatus.Form, which can call it to repopulate the list.
        void Build()
        {
            stack.Children.Clear();
            stack.Children.Add(new TextBlock
            {
                Text = L.T("status.panel.title"), FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
                Margin = new Thickness(12, 12, 12, 6),
            });
            stack.Children.Add(error);

            // Remembers the duration picked per quick.
            var saved = Saved();
            foreach (var q in Quicks)
            {
                // A saved pick overrides the quick's default. An id with no entry in Durations is
                // shown as raw text.
                var duration = saved.GetValueOrDefault(q.Id) ?? q.Duration;
                // A quick counts as on whenever the current status text equals its label, so a
                // custom status with the same text also lights it up.
                var active = store.Me?.ActiveStatus?.Text == q.Text;

                var extra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                extra.Children.Add(new TextBlock
                {
                    Text = Durations.FirstOrDefault(d => d.Id == duration).Label ?? duration,
                    FontSize = 12, Foreground = Pal.Gray500,
                });
                if (q.Mute) extra.Children.Add(Tag(L.T("status.panel.mute"), Pal.Red));
                if (q.Busy) extra.Children.Add(Tag(L.T("status.panel.busy"), Pal.Gray600));
                if (active) extra.Children.Add(new TextBlock { Text = L.T("status.panel.onNow"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText });

                var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                inner.Children.Add(new TextBlock
                {
                    Text = q.Emoji, FontSize = 22, Width = 30, TextAlignment = Avalonia.Media.TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                inner.Children.Add(new StackPanel
                {
                    Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                    Children = { new TextBlock { Text = q.Text, FontSize = 15, FontWeight = FontWeight.Medium, Foreground = Pal.Gray900 }, extra },
                });

                var pick = new Button { Content = inner, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                // Clicking an active quick clears the status; otherwise the end time is computed
                // at click time, not when the panel was built. done runs only on success, and on
                // failure the panel stays open with the message shown.
                pick.Click += async (_, _) =>
                {
                    try
                    {
                        if (active) await store.ClearStatus();
                        else await store.SetStatus(q.Emoji, q.Text, Until(duration), q.Mute, q.Busy);
                        done();
                    }
                    catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
                };

                var more = new Button { Content = new TextBlock { Text = "⋯", FontSize = 16, Foreground = Pal.Gray500 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(more, L.T("app.status.howLong"));
                var menu = new MenuFlyout();
                foreach (var d in Durations)
                {
                    // The check icon marks the duration currently in effect for this quick.
                    var mi = new MenuItem { Header = d.Label, Icon = d.Id == duration ? Icons.Get("check", 14, Pal.AccentText, 2) : null };
                    // Re-reads the file before changing this quick's entry, so other quicks' saved
                    // picks are kept. It then rebuilds so the label and check mark update.
                    mi.Click += (_, _) =>
                    {
                        var saved = Saved();
                        saved[q.Id] = d.Id;
                        Save(saved);
                        Build();
                    };
                    menu.Items.Add(mi);
                }
                more.Flyout = menu;

                // The menu button is docked right and added first, so the pick button fills the
                // remaining width.
                var row = new DockPanel();
                DockPanel.SetDock(more, Dock.Right);
                row.Children.Add(more);
                row.Children.Add(pick);

                stack.Children.Add(new Border { Child = row, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(12), Background = active ? Pal.AccentSoft : Brushes.Transparent });
            }

            stack.Children.Add(new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(0, 4, 0, 0) });
            var tail = new DockPanel { Margin = new Thickness(12, 6) };
            // Shown for a status with text or for DND; busy state without status text offers no
            // clear button here.
            if (!string.IsNullOrEmpty(store.Me?.ActiveStatus?.Text) || (store.Me?.IsDnd ?? false))
            {
                var clear = new Button { Content = new TextBlock { Text = L.T("status.clearStatus"), FontSize = 13, Foreground = Pal.AccentText }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
                clear.Click += async (_, _) => { try { await store.ClearStatus(); done(); } catch (Exception e) { error.Text = e.Message; error.IsVisible = true; } };
                DockPanel.SetDock(clear, Dock.Right);
                tail.Children.Add(clear);
            }
            var create = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 4), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            create.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    Icons.Get("plus", 13, Pal.Gray700, 2),
                    new TextBlock { Text = L.T("status.panel.new"), FontSize = 15, Foreground = Pal.Gray700 },
                },
            };
            // Swaps the whole panel for the custom-status form inside the same stack, so the
            // caller's flyout or host keeps showing this control.
            create.Click += (_, _) =>
            {
                stack.Children.Clear();
                stack.Children.Add(CustomStatus.Form(store, Build, done));
            };
            tail.Children.Add(create);
            stack.Children.Add(tail);
        }

        Build();
        return stack;
    }

    /// <summary>
    /// Small rounded label used for the mute and busy markers on quick rows.
    /// </summary>
    static Control Tag(string text, IBrush color) => new Border
    {
        Background = Pal.Gray100, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = color },
    };

    // days until the culture's next first day of the week, 1..7
    static int DaysToNextWeek()
    {
        // Adding 7 keeps the value non-negative before the modulo. A result of 0 means today is
        // the first day, and it is turned into 7 so "week" runs to the end of next week, not to
        // the end of yesterday.
        int d = ((int)L.Culture.DateTimeFormat.FirstDayOfWeek - (int)DateTime.Today.DayOfWeek + 7) % 7;
        return d == 0 ? 7 : d;
    }

    // ── profile card ───────────────────────────────────────────────────

    public static Control ProfileCard(Store store, int userId, Action close)
    {
        // The holder stays fixed while Build replaces its Content, so a refresh does not need the
        // flyout to be reopened.
        var holder = new ContentControl();
        void Build()
        {
            var u = store.Users.GetValueOrDefault(userId);                     // cached, no round trip
            // If the user is no longer in the store, the card becomes empty instead of throwing.
            if (u == null) { holder.Content = null; return; }
            var col = new StackPanel { Width = 248, Spacing = 10, Margin = new Thickness(16) };
            var av = Avatar.Make(store, u, 72, store.Online.Contains(u.Id));
            av.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            col.Children.Add(av);
            var name = new StackPanel { Spacing = 2 };
            name.Children.Add(new TextBlock { Text = u.Name, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(u.Title)) name.Children.Add(new TextBlock { Text = u.Title, FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap });
            if (u.IsGuest)
            {
                var guest = Dialogs.Tag(L.T("modals.guestBadge"));
                guest.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                guest.Margin = new Thickness(0, 2, 0, 0);
                name.Children.Add(guest);
            }
            col.Children.Add(name);

            Control Line(string s, IBrush? color = null) => new TextBlock { Text = s, FontSize = 13, Foreground = color ?? Pal.Gray700, TextWrapping = TextWrapping.Wrap };
            // The status line takes precedence; a busy line appears only without a status and only
            // when busy has an end time.
            if (u.ActiveStatus is { } st) col.Children.Add(Line(((string.IsNullOrEmpty(st.Emoji) ? "💬" : st.Emoji) + " " + st.Text + (st.Until is { } su ? " · " + L.T("profile.until", ("time", Hhmm(su))) : ""))));
            else if (u.ActiveBusy is { } bz && bz.Until is { } bu) col.Children.Add(Line("⛔ " + L.T(bz.Reason == "meeting" ? "profile.inMeetingUntil" : "profile.busyUntil", ("time", Hhmm(bu))), Pal.Red));
            if (u.OffWorkText is { } ow) col.Children.Add(Line("🌙 " + ow, Pal.Gray600));
            if (u.IsDnd && u.DndUntil is { } du) col.Children.Add(Line("🌙 " + L.T("profile.pausedUntil", ("time", Hhmm(du)))));

            // The person's own local time, when their time zone is known.
            if (u.TimeZone is { } tz && Zone(tz) is { } zone)
            {
                // Wall-clock wants the zone's own clock, not the machine's.
                var here = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, zone).DateTime;
                // The zone's time is computed once per Build, so the shown clock changes only when
                // the card rebuilds.
                var clock = Icons.Get("clock", 13, Pal.Gray600, 2);
                clock.VerticalAlignment = VerticalAlignment.Center;
                col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { clock, Line(L.T("app.profile.localTime", ("time", L.Time(here))), Pal.Gray600) } });
            }
            // Compared with true because the flag is nullable, so null is treated like false.
            if (u.NotJoined == true)
                col.Children.Add(new TextBlock { Text = L.T("profile.notJoined"), FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#B45309")), TextWrapping = TextWrapping.Wrap });

            // Your own card gets no message button.
            if (userId != store.Me?.Id)
            {
                var message = new Button
                {
                    Content = new TextBlock { Text = L.T("profile.message"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                    Background = Pal.Accent, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(8),
                };
                // The button is disabled while the DM opens to block repeat clicks, and re-enabled
                // after success or failure; the card closes only on success.
                message.Click += async (_, _) =>
                {
                    message.IsEnabled = false;
                    try { await store.OpenDm([u.Id]); close(); }
                    catch (Exception ex) { InlineError.Show(message, store, ex.Message); }
                    message.IsEnabled = true;
                };
                col.Children.Add(message);
            }
            holder.Content = col;
        }
        Build();
        // Subscribing only while attached means the store's event holds no handler for a card that
        // is no longer shown.
        holder.AttachedToVisualTree += (_, _) => store.Changed += Refresh;
        holder.DetachedFromVisualTree += (_, _) => store.Changed -= Refresh;
        // Only store changes with no channel rebuild the card; channel-specific notifications are
        // ignored.
        void Refresh(int? channel) { if (channel == null) Build(); }
        return holder;
    }

    // Accepts system zone ids as well as IANA ids, which other clients send.
    internal static TimeZoneInfo? Zone(string id)
    {
        // Tries the id as given first. If that fails, it converts an IANA id to a Windows id and
        // looks that up, and returns null when both steps fail.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        try { return TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var w) ? TimeZoneInfo.FindSystemTimeZoneById(w) : null; }
        catch { return null; }
    }

    public static void ShowProfile(Control anchor, Store store, int userId)
    {
        // The card's close callback hides this flyout, for example after a DM opens.
        var flyout = new Flyout { Placement = PlacementMode.RightEdgeAlignedTop };
        flyout.Content = ProfileCard(store, userId, () => flyout.Hide());
        flyout.ShowAt(anchor);
    }
}
