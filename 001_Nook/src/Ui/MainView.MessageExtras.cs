/*
 * Builds the extra pieces shown with a chat message: a reminder pill, join cards for meeting links
 * found in the body, and a thread summary button. It also decides whether a message may be pinned,
 * turns a message into a task title, and asks for confirmation before deleting. Every control is
 * built fresh from the current state of `store`. Clicks that change state pass their `store` call
 * through `Dialogs.Safe` rather than calling it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    Control ReminderLine(Message m)
    {
        // Only the first reminder whose MessageId matches is shown. When there is none, the method
        // returns null, so callers must accept a null control.
        var r = store.Reminders.FirstOrDefault(k => k.MessageId == m.Id);
        if (r == null) return null;
        var cancel = new Button { Content = Icons.Get("x", 9, Pal.Gray400, 3), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2) };
        // The handler captures this reminder and cancels it by its own id, not by the message id.
        ToolTip.SetTip(cancel, L.T("app.message.cancelReminder")); cancel.Click += (_, _) => Dialogs.Safe(store, () => store.CancelReminder(r.Id));
        return new Border { Background = Pal.AccentSoft, CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 3), HorizontalAlignment = HorizontalAlignment.Left, Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            Children = { Icons.Get("alarm-clock", 11, Pal.AccentText, 2), new TextBlock { Text = L.T("message.reminder", ("when", When.Label(r.At))), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, VerticalAlignment = VerticalAlignment.Center }, cancel } } };
    }

    /// <summary>Join cards for any Zoom/Teams/Meet link in <paramref name="body"/>.</summary>
    IEnumerable<Control> MeetingCards(string body)
    {
        // Tracks URLs already carded, so a link pasted twice in one body yields a single card.
        var seen = new HashSet<string>();
        foreach (Match found in Regex.Matches(body, "https?://[^\\s<]+[^\\s<.,:;\"')\\]!?]")) // bare URLs only, not anchor text inside <a>
        {
            var url = found.Value;
            // `MeetingPatterns` is searched in order and the first matching pattern wins. When
            // nothing matches, the default element has a null Name.
            var hit = MeetingPatterns.FirstOrDefault(p => p.Pattern.IsMatch(url));
            // Non-meeting URLs are skipped before `seen.Add`, so only meeting links are recorded.
            if (hit.Name == null || !seen.Add(url)) continue;
            // In-Nook joining is offered only for Zoom, and only when `ZoomJoinInNook` returns
            // non-null. The check runs once, when the card is built, so the button label and its
            // click behaviour stay fixed until the card is rebuilt.
            var inNook = hit.Name == "Zoom" && store.ZoomJoinInNook(url, "Zoom", L.T("message.meeting.zoomTopic")) != null;
            var joinBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = inNook ? L.T("message.meeting.joinInNook") : L.T("message.meeting.join"),
                    FontSize = 13, FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                },
                Background = Pal.Accent, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 5),
            };
            joinBtn.Click += (_, _) =>
            {
                if (inNook) ZoomUi.Join(this, store, url, "Zoom", L.T("message.meeting.zoomTopic")); else ZoomUi.OpenLink(this, url);
            };
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { joinBtn },
            };
            // The secondary button opens the link externally. It appears only when the main button
            // joins inside Nook, so the plain-link action is never shown twice.
            if (inNook)
            {
                var openApp = new Button
                {
                    Content = new TextBlock
                    {
                        Text = L.T("message.meeting.app"), FontSize = 13, FontWeight = FontWeight.SemiBold,
                        Foreground = Pal.Gray700,
                    },
                    Background = Brushes.Transparent, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 5),
                };
                ToolTip.SetTip(openApp, L.T("message.meeting.openZoomApp"));
                openApp.Click += (_, _) => ZoomUi.OpenLink(this, url);
                actions.Children.Add(openApp);
            }
            // Docked children are added first and the text stack is added last. The last child
            // then fills the space left between the right-hand actions and the left-hand badge.
            var row = new DockPanel();
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            var badge = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(8), Background = Pal.AccentSoft, Margin = new Thickness(0, 0, 12, 0),
                Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get("video", 20, Pal.AccentText, 2) },
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            row.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
                Children =
                {
                    new TextBlock { Text = L.T("message.meeting.title", ("provider", hit.Name)), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                    new TextBlock { Text = url.Replace("https://", ""), FontSize = 12, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            });
            // Cards are yielded lazily, so the regex scan and the Zoom check run only when the
            // caller enumerates the result.
            yield return new Border
            {
                Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12), MaxWidth = 448, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
                Child = row,
            };
        }
    }

    /// <summary>
    /// `n` is the reply count shown to the user; it is taken as given and not derived from
    /// `ReplyUserIds`.
    /// </summary>
    Control ThreadSummary(Message m, int n)
    {
        // Avatars of up to three reply authors.
        var avatars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -4 };
        // A null id list counts as empty, and at most three ids are tried. Ids missing from
        // `store.Users` are skipped, so fewer than three avatars may appear.
        foreach (var id in (m.ReplyUserIds ?? new List<int>()).Take(3))
            if (store.Users.GetValueOrDefault(id) is { } author) avatars.Children.Add(Avatar.Make(store, author, 20));
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // An empty avatar panel is left out so it adds no spacing gap.
        if (avatars.Children.Count > 0) stack.Children.Add(avatars);
        stack.Children.Add(new TextBlock { Text = L.T("message.thread.replies", ("count", n)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, VerticalAlignment = VerticalAlignment.Center });
        // The "last reply" text appears only when a reply time is known.
        if (m.LastReplyAt is { } lastAt)
            stack.Children.Add(new TextBlock { Text = L.T("message.thread.lastReply", ("when", Health.Ago(lastAt))), FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
        var btn = new Button { Content = stack, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left };
        btn.Click += (_, _) => Dialogs.Safe(store, () => store.OpenThread(m.Id));
        return btn;
    }

    /// <summary>
    /// Only top-level messages in a known channel can be pinned, and only by a member of that
    /// channel. With no signed-in user, -1 is looked up as the member id. A "managers" policy also
    /// requires `CanManage`; any other policy allows every member.
    /// </summary>
    bool CanPin(Message m) => m.ParentId == null && store.Channels.TryGetValue(m.ChannelId, out var ch) && ch.MemberIds.Contains(store.Me?.Id ?? -1)
        && (ch.PinPolicy != "managers" || store.CanManage(ch));

    void CreateTaskFrom(Message m)
    {
        // Mentions are rendered as user names, and the result is trimmed.
        var title = Markup.Plain(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle).Trim();
        // An empty title falls back to a localized default. For example, a 250-character title is
        // cut to its first 200 characters.
        var shortTitle = title.Length == 0 ? L.T("app.chat.followUp") : title.Length > 200 ? title[..200] : title;
        Dialogs.Safe(store, () => CreateTaskFrom(m, shortTitle));
    }

    /// <summary>
    /// The message is deleted only after the user confirms. The prompt joins two localized strings
    /// with a blank line between them.
    /// </summary>
    void ConfirmDelete(Message m) => Dialogs.Safe(store, async () =>
    {
        if (await Dialogs.Confirm(this, L.T("app.chat.deleteConfirm") + "\n\n" + L.T("app.message.deleteBody"),
            L.T("common.delete"), danger: true))
            await store.Delete(m);
    });
}
