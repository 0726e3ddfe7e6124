/*
 * Builds the Avalonia controls for one chat message and for the hover toolbar that goes with it.
 * MessageRow stacks several parts into a column: the header, the pin marker, the body or whatever
 * replaces it, attachments, reactions and a thread summary. It docks an avatar beside that column
 * and wraps both in a holder panel, which carries the context menu and a hidden toolbar. Toolbar
 * builds the action buttons, and most of them call the store through InlineError.Run with the bar
 * as their anchor. Layout changes with sender ownership, the user's alignment and message-style
 * preferences, and the compact and in-thread flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView
{
    /// <summary>
    /// With compact set, the header is left out and the avatar becomes an empty 36-wide border, so
    /// the text still lines up under the previous message. With interactive false, the row gets no
    /// context menu and no toolbar.
    /// </summary>
    private Control MessageRow(Message m, bool compact, bool inThread, bool interactive = true)
    {
        // A message with a bot id never counts as the user's own, even when its user id matches.
        var mine = m.UserId == store.Me?.Id && m.BotId is null;
        // Split layout applies only to the user's own messages when the alignment preference is
        // "split", and announcements keep the normal layout even then.
        var split = mine && store.Me?.Prefs?.Alignment == "split" && m.Kind != "announcement";
        var col = new StackPanel { Spacing = 4 };

        if (!compact)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head.Children.Add(new TextBlock { Text = store.NameOf(m.UserId, m.BotId), FontWeight = FontWeight.Bold, FontSize = 15, Foreground = Pal.Gray900 });
            // The status mark is shown only for human senders, and its -4 left margin takes back
            // part of the 8-unit spacing so it sits closer to the name.
            if (m.BotId is null && StatusUi.Mark(store.Users.GetValueOrDefault(m.UserId), 13) is { } mk)
            { mk.Margin = new Thickness(-4, 0, 0, 0); head.Children.Add(mk); }
            head.Children.Add(new TextBlock { Text = L.Time(Local(m.CreatedAt)), FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
            if (m.EditedAt is not null) head.Children.Add(new TextBlock { Text = L.T("message.edited"), FontSize = 11, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center });
            if (m.BotId is not null) head.Children.Add(Dialogs.Tag(L.T("message.botBadge")));
            else if (store.Users.GetValueOrDefault(m.UserId)?.IsGuest == true) head.Children.Add(Dialogs.Tag(L.T("message.guestBadge")));
            col.Children.Add(head);
        }

        // The pin marker is inserted at index 0, so it appears above the header even though the
        // header was added first.
        if (m.PinnedAt is not null && !m.IsDeleted)
        {
            var gold = new SolidColorBrush(Color.Parse("#B45309"));
            col.Children.Insert(0, new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                Children = { Icons.Get("pin", 11, gold, 2), new TextBlock { Text = L.T("message.pinned"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = gold } },
            });
        }
        if (m.IsDeleted)
        {
            col.Children.Add(new TextBlock { Text = L.T("message.deleted"), FontStyle = FontStyle.Italic, Foreground = Pal.Gray500 });
        }
        else
        {
            if (Decisions.Badge(store, m) is { } badge) col.Children.Add(badge);
            if (m.Kind == "announcement")
            {
                col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                    Icons.Get("megaphone", 15, Pal.AccentText, 2),
                    new TextBlock { Text = L.T("message.announcement"), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.AccentText } } });
            }
            // The branches are checked in order: editor, card, GIF, then markup text, and only the
            // first match is shown. A message being edited shows only its editor, and a message
            // with an empty body and none of the others adds nothing here.
            if (editingId == m.Id)
            {
                col.Children.Add(EditBox(m));
            }
            else if (m.Card is not null)
            {
                col.Children.Add(CardBox(m.Card));
            }
            else if (Markup.IsGif(m.Body) is { } gif)
            {
                col.Children.Add(GifView(gif));
            }
            else if (!string.IsNullOrEmpty(m.Body))
            {
                var body = new StackPanel { Spacing = 4 };
                // Markup.Blocks receives a lookup from user id to display name, plus the current
                // user's id.
                foreach (var b in Markup.Blocks(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.Me?.Id))
                    body.Children.Add(BlockView(b));

                // Bubbles are the default when no style preference is set, and a body that
                // Markup.OnlyEmoji accepts skips the bubble even in bubble mode.
                if ((store.Me?.Prefs?.MessageStyle ?? "bubbles") == "bubbles" && !Markup.OnlyEmoji(m.Body))
                {
                    var bubble = new Border
                    {
                        Background = mine ? Pal.AccentSoft : Pal.Gray100,
                        CornerRadius = split ? new CornerRadius(16, 6, 16, 16) : new CornerRadius(6, 16, 16, 16),
                        Padding = new Thickness(14, 8),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = body,
                    };
                    // Docked, not stacked, so the bubble still gets a width to wrap its text in.
                    if (mine && ReadTick(m) is { } tick)
                    {
                        DockPanel.SetDock(tick, Dock.Right);
                        col.Children.Add(new DockPanel { HorizontalAlignment = HorizontalAlignment.Left, Children = { tick, bubble } });
                    }
                    else
                        col.Children.Add(bubble);
                }
                else
                {
                    // In the plain style with split layout, each block is right-aligned, and text
                    // blocks also right-align their own lines.
                    if (split) foreach (Control child in body.Children)
                    {
                        child.HorizontalAlignment = HorizontalAlignment.Right;
                        if (child is TextBlock tb) tb.TextAlignment = TextAlignment.Right;
                    }
                    if (mine && ReadTick(m) is { } tick)
                    {
                        DockPanel.SetDock(tick, Dock.Right);
                        col.Children.Add(new DockPanel { Children = { tick, body } });
                    }
                    else
                        col.Children.Add(body);
                }
            }
            if (ReminderLine(m) is { } rem) col.Children.Add(rem);
            // Meeting cards are looked for in the body only when the message has no card.
            if (m.Card is null) foreach (var c in MeetingCards(m.Body)) col.Children.Add(c);
            if (m.Forward is not null) col.Children.Add(ForwardBox(m.Forward));
            // A null file list is treated as empty.
            foreach (var f in m.Files ?? [])
                col.Children.Add(FileView(f));
            if (m.Reactions is { Count: > 0 })
                col.Children.Add(Reactions(m, m.Reactions));
            // Thread summaries appear only outside thread views and only when the reply count is
            // above zero.
            if (!inThread && m.ReplyCount is { } rc && rc > 0)
                col.Children.Add(ThreadSummary(m, rc));
        }

        // There are three avatar cases: a blank spacer when compact, a rounded tile with the bot's
        // icon (or a robot emoji if the bot is unknown), or the sender's profile button.
        Control avatar = compact
            ? new Border { Width = 36 }
            : m.BotId is { } botIdForAvatar
                ? new Border
                {
                    Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = Pal.Gray100,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = store.Bots.GetValueOrDefault(botIdForAvatar)?.Icon ?? "🤖", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                }
                : ProfileButton(m.UserId);
        // In split layout, every direct child of the column is forced to right alignment, which
        // also overrides the bubble's left alignment.
        if (split) { col.HorizontalAlignment = HorizontalAlignment.Right; foreach (Control child in col.Children) child.HorizontalAlignment = HorizontalAlignment.Right; }
        // For example, a compact row in a thread gets margins of 16, 2, 16, 2, while a full
        // top-level row gets 20, 10, 20, 2.
        var row = new DockPanel { Margin = new Thickness(inThread ? 16 : 20, compact ? 2 : 10, inThread ? 16 : 20, 2) };
        DockPanel.SetDock(avatar, split ? Dock.Right : Dock.Left);
        avatar.Margin = split ? new Thickness(12, 0, 0, 0) : new Thickness(0, 0, 12, 0);
        row.Children.Add(avatar);
        row.Children.Add(col);

        // The transparent background makes the whole holder area respond to the pointer, not just
        // the parts covered by child controls.
        var holder = new Panel { Background = Brushes.Transparent };
        holder.Children.Add(row);
        if (!m.IsDeleted && interactive)
        {
            holder.ContextMenu = MessageMenu(m, inThread);
            var tools = Toolbar(m, inThread);
            tools.IsVisible = false;
            // The toolbar is added after the row in a plain Panel, so it is drawn over the row at
            // its top-right.
            holder.Children.Add(tools);
            // Row tint on hover shows that the hover-only toolbar is available.
            holder.PointerEntered += (_, _) => { holder.Background = Pal.Gray50; tools.IsVisible = true; };
            holder.PointerExited += (_, _) =>
            {
                // When the pointer leaves the row, the toolbar stays visible if the pointer is
                // over the toolbar itself or if its Tag is not null.
                if (!tools.IsPointerOver && tools.Tag is null)
                { holder.Background = Brushes.Transparent; tools.IsVisible = false; }
            };
        }
        return holder;
    }

    /// <summary>
    /// Returns the bordered toolbar for one message, and which buttons appear depends on ownership,
    /// thread context and pin permission.
    /// </summary>
    private Control Toolbar(Message m, bool inThread)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        var mine = m.UserId == store.Me?.Id && m.BotId is null;
        if (!mine)
        {
            // The first three Quick entries become one-click reactions, but only on other people's
            // messages.
            foreach (var e in Quick.Take(3))
            {
                var b = ToolButton(new TextBlock { Text = e, FontSize = 15 }, L.T("app.main.react", ("emoji", e)));
                b.Click += (_, _) => InlineError.Run(bar, store, () => store.React(m, e));
                bar.Children.Add(b);
            }
        }
        var more = ToolButton(Icons.Get("smile", 16, Pal.Gray600), L.T("message.tool.addReaction"));
        var moreFlyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // The emoji picker is rebuilt each time the flyout opens, and choosing an emoji closes the
        // flyout before the reaction is sent.
        moreFlyout.Opening += (_, _) => moreFlyout.Content = Pickers.Emoji(e =>
        {
            moreFlyout.Hide();
            InlineError.Run(bar, store, () => store.React(m, e));
        }, store);
        more.Flyout = moreFlyout;
        // The full reaction picker shares the same rule, so the user's own messages get no
        // reaction buttons in the toolbar.
        if (!mine) bar.Children.Add(more);
        // Reply-in-thread is offered only outside thread views and only for top-level messages.
        if (!inThread && m.ParentId is null)
        {
            var reply = ToolButton(Icons.Get("message-square", 16, Pal.Gray600), L.T("message.tool.replyInThread"));
            reply.Click += (_, _) => InlineError.Run(bar, store, () => store.OpenThread(m.Id));
            bar.Children.Add(reply);
        }
        var fwd = IconButton("forward", L.T("message.tool.forward"));
        fwd.Click += (_, _) => InlineError.Run(bar, store, () => MessageActions.Forward(this, store, m));
        bar.Children.Add(fwd);
        // The third argument is true when any stored reminder refers to this message.
        var remindTool = IconButton("alarm-clock", L.T("message.tool.remindMe"), store.Reminders.Any(r => r.MessageId == m.Id));
        remindTool.Flyout = MessageActions.RemindFlyout(this, store, m);
        bar.Children.Add(remindTool);
        var task = IconButton("list-todo", L.T("message.tool.createTask"));
        task.Click += (_, _) => CreateTaskFrom(m);
        bar.Children.Add(task);
        // The saved state is read once when the toolbar is built, so every click sends the
        // opposite of that value until the toolbar is rebuilt.
        var saved = store.SavedIds.Contains(m.Id);
        var save = IconButton("bookmark", saved ? L.T("message.tool.unsave") : L.T("message.tool.save"), saved);
        save.Click += (_, _) => InlineError.Run(bar, store, () => store.SetSaved(m, !saved));
        bar.Children.Add(save);
        if (CanPin(m))
        {
            // The pin button's icon and label follow m.PinnedAt, and the click reads it again, so
            // it pins an unpinned message and unpins a pinned one.
            var pin = IconButton(m.PinnedAt is null ? "pin" : "pin-off", m.PinnedAt is null ? L.T("message.tool.pin") : L.T("message.tool.unpin"));
            pin.Click += (_, _) => InlineError.Run(bar, store, () => store.SetPinned(m, m.PinnedAt is null));
            bar.Children.Add(pin);
        }
        // This is the same ownership test as mine, so edit and delete appear only on the user's
        // own messages.
        if (m.UserId == store.Me?.Id && m.BotId is null)
        {
            var edit = IconButton("pencil", L.T("common.edit"));
            edit.Click += (_, _) => StartEdit(m);
            bar.Children.Add(edit);
            var del = IconButton("trash-2", L.T("common.delete"));
            del.Click += (_, _) => ConfirmDelete(m);
            bar.Children.Add(del);
        }
        // The ellipsis flyout gets its own button passed in along with the message and thread
        // flag.
        var more2 = ToolButton(Icons.Get("ellipsis", 16, Pal.Gray600), L.T("common.more"));
        more2.Flyout = MessageMoreMenu(m, inThread, more2);
        bar.Children.Add(more2);
        // The -8 top margin lifts the bar above the row's top edge, and the 20 right margin keeps
        // it off the edge of the view.
        return new Border
        {
            Child = bar,
            Background = Pal.Surface,
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -8, 20, 0),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 4, Color = Color.FromArgb(25, 0, 0, 0) }),
        };
    }

    /// <summary>
    /// Catches any exception from the task and shows its message through ShowOops without
    /// rethrowing it.
    /// </summary>
    private async Task Try(Func<Task> f)
    {
        try { await f(); } catch (Exception e) { ShowOops(e.Message); }
    }

    /// <summary>
    /// Downloads the whole response into memory as a byte array.
    /// </summary>
    private static Task<byte[]> GifBytes(string url) => Http.GetByteArrayAsync(url);
}
