/*
 * Builds the mail view's scheduled-send panel and one list row per thread, and turns row clicks
 * into either opening a thread or changing a multi-selection. DrawLater rebuilds laterBox from the
 * `later` list each time it runs, including after the header toggles laterOpen or a cancel returns
 * a new list. Row renders a thread (a list of MailItem whose first item's Uid is its key in
 * `picked`), highlights it from `selected` and `picked`, and wires its hover buttons, context menu
 * and pointer release to Move, Flag and Click. Click reads the current Threads() order, updates
 * `picked` and `anchor` for the modifier keys, then either opens one thread or redraws the list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Mail view: scheduled sends, the message list rows and click selection.</summary>
public partial class MailView : UserControl
{
    private void DrawLater()
    {
        // With nothing scheduled the panel content is cleared, so the section vanishes instead of
        // showing a zero count.
        if (later.Count == 0) { laterBox.Content = null; return; }
        var stack = new StackPanel { Spacing = 4, Margin = new Thickness(12, 8) };
        var head = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
        head.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children =
        {
            Icons.Get("clock", 13, Pal.AccentText, 2),
            new TextBlock { Text = L.T("mail.view.scheduledCount", ("count", later.Count)), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
            Icons.Get(laterOpen ? "chevron-up" : "chevron-down", 11, Pal.AccentText, 2),
        } };
        // The header flips laterOpen and rebuilds the whole panel, so the chevron and the list of
        // items are recreated from the new state.
        head.Click += (_, _) => { laterOpen = !laterOpen; DrawLater(); };
        stack.Children.Add(head);
        if (laterOpen) foreach (var m in later)
        {
            // SendAt is read as Unix milliseconds and shown on the local clock.
            var when = DateTimeOffset.FromUnixTimeMilliseconds(m.SendAt).LocalDateTime;
            var cancel = new Button { Content = Icons.Get("x", 11, Pal.Gray400, 3), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(cancel, L.T("mail.view.cancelScheduled"));
            // The handler cancels by this id, captured when the panel is drawn.
            int id = m.Id;
            cancel.Click += async (_, _) =>
            {
                // CancelMailScheduled hands back the scheduled list, which replaces `later` before
                // the redraw; if it throws, `later` is left as it was and only the error message
                // is shown.
                try { later = await store.CancelMailScheduled(id); DrawLater(); }
                catch (System.Exception ex) { ShowError(ex.Message); }
            };
            var who = new StackPanel { Spacing = 1, Children =
            {
                new TextBlock { Text = string.IsNullOrEmpty(m.Subject) ? L.T("mail.view.noSubject") : m.Subject, FontSize = 12, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = L.T("mail.view.scheduledTo", ("to", m.To)), FontSize = 11, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis },
            } };
            // A message with an error gets a third line under the subject and recipient, wrapped
            // to at most two lines.
            if (m.Error != null) who.Children.Add(new TextBlock { Text = m.Error, FontSize = 11, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            var row = new DockPanel();
            // Cancel is docked right and added first, the time is docked left, and `who`, added
            // last, takes the width between them.
            DockPanel.SetDock(cancel, Dock.Right);
            row.Children.Add(cancel);
            // DateTimeOffset.LocalDateTime is already local; L.DateTime converts UTC→local again.
            var sendAt = new TextBlock { Text = when.Date == DateTime.Today ? L.Time(when) : $"{L.Date(when, "ddd d MMM")}, {L.Time(when)}",
                FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600, Width = 110, VerticalAlignment = VerticalAlignment.Top };
            // The time column is 110 wide; a send due today shows only the time, any other day
            // shows the weekday, day and month before the time.
            DockPanel.SetDock(sendAt, Dock.Left);
            row.Children.Add(sendAt);
            row.Children.Add(who);
            stack.Children.Add(new Border { Background = Pal.Side, CornerRadius = new CornerRadius(6), Padding = new Thickness(6), Child = row });
        }
        // The bottom rule separates the scheduled panel from the message list below it.
        laterBox.Content = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = stack };
    }

    /// <summary>
    /// Builds the row for thread t, where t[0].Uid identifies the thread in `picked` and Summary(t)
    /// supplies the flags, date, sender and subject shown.
    /// </summary>
    private Control Row(List<MailItem> t)
    {
        Button RowButton(string icon, string tip, Action act)
        {
            var b = new Button { Content = Icons.Get(icon, 13, Pal.Gray600, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Width = 26, Height = 22, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(5) };
            ToolTip.SetTip(b, tip);
            // The click is marked handled before the action runs, so the routed click goes no
            // further up the tree.
            b.Click += (_, e) => { e.Handled = true; act(); };
            return b;
        }

        var m = Summary(t); // newest in the thread drives the label
        // The row is highlighted when the open message belongs to this thread or the thread's head
        // is in the pick.
        var on = t.Any(x => x.Uid == selected) || picked.Contains(t[0].Uid);
        var text = new DockPanel { Height = 22 };
        StackPanel info, leftnow;

        info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        if (m.Flagged) info.Children.Add(Icons.Get("flag", 11, new SolidColorBrush(Color.Parse("#F59E0B")), 2));
        // HasAttachments is compared with true, so a null value shows no paperclip.
        if (m.HasAttachments == true) info.Children.Add(Icons.Get("paperclip", 11, Pal.Gray400, 2));
        // A message without a date shows no date text; one from today shows its time, any older
        // one shows day and short month.
        if (m.Date is { } pdt)
        {
            var when = DateTimeOffset.FromUnixTimeMilliseconds(pdt).LocalDateTime;
            info.Children.Add(new TextBlock { Text = when.Date == DateTime.Today ? L.Time(when) : L.Date(when, "d MMM"),
                FontSize = 12, Foreground = Pal.Gray500 });
        }

        // Row actions share the date's slot: the two never show together.
        // Archive, delete, mark read/unread.
        var hover = new Border { IsVisible = false, Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center };
        // Each action starts Move or Flag without awaiting it; the read button shows the opposite
        // of the summary's current state.
        var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            RowButton("archive", L.T("mail.view.archive"),         () => _ = Move(t, "archive")),
            RowButton("trash-2", L.T("common.delete"),             () => _ = Move(t, "trash")),
            RowButton(m.Seen ? "mail" : "mail-open", m.Seen ? L.T("mail.view.markUnread") : L.T("mail.view.markRead"),
                                                                    () => _ = Flag(t, !m.Seen, null)),
        } };
        hover.Child = rowActions;

        // A plain Panel layers its children in one slot, and hover, added after info and filled
        // with the surface colour, covers the date while it is visible.
        var leftBlock = new Panel();
        leftBlock.Children.Add(info);
        leftBlock.Children.Add(hover);
        DockPanel.SetDock(leftBlock, Dock.Right);
        text.Children.Add(leftBlock);

        // Added last to the DockPanel, leftnow fills whatever width leftBlock leaves on the left.
        leftnow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Unread threads get a small accent dot before the sender and a bolder sender and subject.
        if (!m.Seen) leftnow.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = Pal.Accent, VerticalAlignment = VerticalAlignment.Center });
        // The sender text falls back from Names(t) to the summary's From display name and then to
        // a localized no-sender label.
        leftnow.Children.Add(new TextBlock { Text = Names(t) ?? m.From?.Display ?? L.T("app.mail.noSender"), FontSize = 14,
            FontWeight = m.Seen ? FontWeight.Normal : FontWeight.SemiBold, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 210 });
        // The count badge appears only for threads of two or more messages.
        if (t.Count > 1) leftnow.Children.Add(new Border { Background = Pal.Gray100, CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0),
            VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = t.Count.ToString(), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 } });
        text.Children.Add(leftnow);

        var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4) };
        stack.Children.Add(text);
        stack.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(m.Subject) ? L.T("mail.view.noSubject") : m.Subject, FontSize = 13,
            FontWeight = m.Seen ? FontWeight.Normal : FontWeight.Medium, Foreground = Pal.Gray700, TextTrimming = TextTrimming.CharacterEllipsis });

        var cell = new Border { Background = on ? (IBrush)Pal.AccentSoft : Brushes.Transparent, Padding = new Avalonia.Thickness(12, 5),
            Cursor = new Cursor(StandardCursorType.Hand), Child = new Border { Child = stack } };
        var row2 = new Grid();
        row2.Children.Add(cell);
        // The divider is inset 12 on the left to line up with the cell padding.
        row2.Children.Add(new Border { Height = 1, Background = Pal.Line, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 0, 0) });
        // The accent bar on the left edge is drawn only for highlighted rows, on top of the cell.
        if (on) row2.Children.Add(new Border { Width = 3, Background = Pal.Accent, HorizontalAlignment = HorizontalAlignment.Left });
        // While any rows are picked the hover actions stay hidden, so single-row buttons do not
        // appear during a multi-pick.
        row2.PointerEntered += (_, _) => { if (picked.Count == 0) hover.IsVisible = true; };
        row2.PointerExited += (_, _) => hover.IsVisible = false;
        // Hover is hidden before the click is handled; the Click task is started but not awaited.
        row2.PointerReleased += (_, e) => { hover.IsVisible = false; _ = Click(t, e.KeyModifiers); };

        var menu = new ContextMenu();
        // Adds a menu entry whose label turns red when danger is set, as for delete.
        void MenuItem(string label, Action act, bool danger = false)
        {
            var c = new TextBlock { Text = label };
            if (danger) c.Foreground = Pal.Red;
            var i = new MenuItem { Header = c };
            i.Click += (_, _) => act();
            menu.Items.Add(i);
        }
        // The read and flag items invert the state of the summary message, and the change goes to
        // the whole thread t.
        MenuItem(m.Seen ? L.T("mail.view.markUnread") : L.T("mail.view.markRead"), () => _ = Flag(t, !m.Seen, null), false);
        // The flag entry passes null for the read state and the inverted flag, mirroring the read
        // entry.
        MenuItem(m.Flagged ? L.T("app.mail.removeFlag") : L.T("mail.view.flag"), () => _ = Flag(t, null, !m.Flagged));
        menu.Items.Add(new Separator());
        MenuItem(L.T("mail.view.archive"), () => _ = Move(t, "archive"));
        MenuItem(L.T("mail.reader.spam"), () => _ = Move(t, "junk"));
        MenuItem(L.T("common.delete"), () => _ = Move(t, "trash"), danger: true);
        row2.ContextMenu = menu; // right-click menu with the same core actions as the row buttons
        return row2;
    }

    // Every message behind the picked rows — what batch + reader actions operate on (combined view).
    private List<MailItem> PickedItems() => Threads().Where(t => picked.Contains(t[0].Uid)).SelectMany(t => t).ToList();
    // Newest-first list rows for the current selection.
    private List<MailItem> PickedHeads() => Threads().Where(t => picked.Contains(t[0].Uid)).Select(t => t[0]).ToList();

    /// <summary>Plain click opens the reader (clearing the picks), ctrl/cmd-click toggles
    /// one in the pick, shift-click extends a range from the last anchor over the
    /// visible list.</summary>
    private async Task Click(List<MailItem> t, Avalonia.Input.KeyModifiers mods)
    {
        // Snapshot of thread head Uids in display order; shift ranges are indexes into this list.
        var order = Threads().Select(x => x[0].Uid).ToList();
        int uid = t[0].Uid;
        if (mods.HasFlag(Avalonia.Input.KeyModifiers.Control) || mods.HasFlag(Avalonia.Input.KeyModifiers.Meta))
        {
            // Starting a pick while a thread is open adds that thread's head first, so the first
            // ctrl-click yields a pick of two.
            if (picked.Count == 0 && selected is int cur) picked.Add(ThreadOf(cur)[0].Uid);
            // Add reports false when uid is already picked, and then it is removed, so each
            // ctrl-click toggles one thread.
            if (!picked.Add(uid)) picked.Remove(uid);
            // The anchor moves to each ctrl-clicked thread, even when the click removed it from
            // the pick.
            anchor = uid;
        }
        else if (mods.HasFlag(Avalonia.Input.KeyModifiers.Shift) &&
                 (anchor ?? (selected is int sel ? ThreadOf(sel)[0].Uid : null)) is int a &&
                 order.Contains(a))
        {
            // For order [10, 20, 30, 40], anchor 40 and click on 20: i = 3, j = 1, skip 1 and take
            // 3 gives 20, 30, 40. If the anchor or open thread is not in the order, the shift
            // click falls through to a plain open.
            int i = order.IndexOf(a), j = order.IndexOf(uid);
            // The range replaces the pick rather than adding to it.
            picked.Clear();
            foreach (var u in order.Skip(Math.Min(i, j)).Take(Math.Abs(i - j) + 1)) picked.Add(u);
        }
        else
        {
            // A plain click drops the pick, anchors on this thread and opens it without redrawing
            // here.
            picked.Clear();
            anchor = uid;
            await Open(t);
            return;
        }
        // A lone pick is just a selection: open it.
        if (picked.Count == 1)
        {
            // A pick of exactly one, such as after ctrl-click removed the other, is turned into
            // opening that thread, and the pick is cleared.
            var solo = Threads().First(x => x[0].Uid == picked.First());
            picked.Clear();
            await Open(solo);
        }
        else
        {
            // Toggling off the last pick leaves nothing selected, so the open message and pick
            // display are cleared.
            if (picked.Count == 0) { selected = null; ShowPick(null); }
            // Redraw so row highlights and accent bars match the new pick.
            DrawList();
        }
    }
}
