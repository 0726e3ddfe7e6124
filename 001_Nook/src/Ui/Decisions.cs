/*
 * Builds the Avalonia pieces for marking chat messages as decisions, actions, questions or
 * blockers, with every change going through the Store. The Kinds table supplies the label, symbol,
 * colour and closed wording for each kind. Menu either marks a decision straight away or opens the
 * Ask dialog to choose an owner and due date before calling store.Mark. Badge draws a message's
 * current mark and, for kinds that can close, offers a button that calls store.SetMarkOpen. List
 * sorts marked messages into open, decided and closed sections, with each row showing its Badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public static class Decisions
{
    /// <summary>
    /// Closed is the wording for a finished mark, and null means the kind never closes; Badge uses
    /// it both for the closed text and to decide whether to show the open/close button.
    /// </summary>
    public record Kind(string Id, string Label, string Symbol, string Color, string? Closed, string Hint);

    /// <summary>
    /// This is a getter, so each access builds a new array and calls L.T again for every label and
    /// hint.
    /// </summary>
    public static Kind[] Kinds => new Kind[]
    {
        new("decision", L.T("decisions.kind.decision"), "✓", "#047857", null, L.T("decisions.hint.decision")),
        new("action", L.T("decisions.kind.action"), "◉", "#4338CA", L.T("decisions.closed.action"), L.T("decisions.hint.action")),
        new("question", L.T("decisions.kind.question"), "?", "#B45309", L.T("decisions.closed.question"), L.T("decisions.hint.question")),
        new("blocker", L.T("decisions.kind.blocker"), "⛔", "#B91C1C", L.T("decisions.closed.blocker"), L.T("decisions.hint.blocker")),
    };

    /// <summary>
    /// Returns null when the message has no mark or its Kind id matches no entry in Kinds; compact
    /// leaves out the open/close button.
    /// </summary>
    public static Control? Badge(Store store, Message m, bool compact = false)
    {
        var mark = m.Mark;
        if (mark is null) return null;
        var c = Kinds.FirstOrDefault(k => k.Id == mark.Kind);
        if (c is null) return null;
        // A decision never counts as closed, whatever its State; any other kind is closed as soon
        // as State is not "open", and it is then drawn in grey with a tick in place of its symbol.
        var closed = mark.Kind != "decision" && mark.State != "open";
        var color = Color.Parse(closed ? "#6B7280" : c.Color);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock
        {
            Text = (closed ? "✓ " : c.Symbol + " ") + (closed ? c.Label + " · " + c.Closed! : c.Label),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (mark.OwnerId is { } o)
        {
            // The owner is shown as the localized "you" for the current user, as the user's name
            // if known, or as a generic fallback for an unknown id.
            var who = o == store.Me?.Id ? L.T("decisions.badge.you") : (store.Users.GetValueOrDefault(o)?.Name ?? L.T("common.someone"));
            // Questions read "for" the owner and blockers read "on" the owner; any other kind
            // shows the bare name.
            var phrase = mark.Kind == "question" ? L.T("decisions.badge.for", ("name", who))
                : mark.Kind == "blocker" ? L.T("decisions.badge.on", ("name", who)) : who;
            row.Children.Add(new TextBlock { Text = "· " + phrase, FontSize = 12, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center });
        }
        if (mark.DueAt is { } due)
        {
            // DueAt and the current time are both Unix milliseconds; a closed mark is never
            // coloured as late, however old its date.
            var late = !closed && due < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            row.Children.Add(new TextBlock
            {
                Text = "· " + L.T("decisions.badge.due", ("day", L.Date(DateTimeOffset.FromUnixTimeMilliseconds(due).LocalDateTime, "d MMM"))),
                FontSize = 12,
                Foreground = late ? Pal.Red : new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        if (!compact && c.Closed is not null)
        {
            var flip = new Button
            {
                Content = new TextBlock { Text = closed ? L.T("decisions.reopen") : L.T("decisions.markClosed." + c.Id), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(color) },
                Background = new SolidColorBrush(Colors.White, 0.7), BorderThickness = new Thickness(0), Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(5),
            };
            // Passing closed reopens a closed mark (true) or closes an open one (false); any
            // failure here is dropped without a message.
            flip.Click += async (_, _) => { try { await store.SetMarkOpen(m.Id, closed); } catch { } };
            row.Children.Add(flip);
        }
        // The frame uses the same colour as the text, at 8% for the fill and 25% for the border.
        return new Border
        {
            Background = new SolidColorBrush(color, 0.08), BorderBrush = new SolidColorBrush(color, 0.25), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3), Margin = new Thickness(0, 2), HorizontalAlignment = HorizontalAlignment.Left,
            Child = row,
        };
    }

    /// <summary>Right-click menu: mark as this or that. Different kinds have
    /// different duties, so owner and date are asked for — except on a
    /// decision, which stands for itself.</summary>
    public static MenuItem Menu(Store store, Message m, Control owner, Action<Exception>? failed = null)
    {
        var menu = new MenuItem { Header = L.T("decisions.menu.markAs"), Icon = Icons.Get("flag", 14, Pal.Gray600, 2) };
        foreach (var k in Kinds)
        {
            var item = new MenuItem
            {
                Header = k.Label,
                Icon = new TextBlock { Text = k.Symbol, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse(k.Color)), HorizontalAlignment = HorizontalAlignment.Center },
            };
            ToolTip.SetTip(item, k.Hint);
            // Each item captures its own Kind k from the loop, so the handler marks the kind it
            // was built for.
            item.Click += async (_, _) =>
            {
                try
                {
                    // Ask shows its own save errors inside the dialog, so only exceptions that
                    // escape it reach the failed callback.
                    if (k.Id == "decision") await store.Mark(m.Id, "decision");
                    else await Ask(store, m, k, owner);
                }
                catch (Exception ex) { failed?.Invoke(ex); }
            };
            menu.Items.Add(item);
        }
        // Only when there is something to take off — clearing an unmarked
        // message is not offered.
        if (m.Mark is not null)
        {
            var clear = new MenuItem { Header = L.T("decisions.menu.remove"), Foreground = Pal.Red };
            // Passing a null kind to store.Mark removes the mark.
            clear.Click += async (_, _) => { try { await store.Mark(m.Id, null); } catch (Exception ex) { failed?.Invoke(ex); } };
            menu.Items.Add(new Separator());
            menu.Items.Add(clear);
        }
        return menu;
    }

    private static async Task Ask(Store store, Message m, Kind kind, Control owner)
    {
        // Without an owning Window there is nothing to parent a modal dialog to, so the call does
        // nothing.
        if (TopLevel.GetTopLevel(owner) is not Window top) return;
        var win = new Window
        {
            Title = L.T("decisions.dialog.title." + kind.Id), Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
        };
        // Candidates are the channel's members; a missing channel gives an empty list.
        var mine = store.Channels.GetValueOrDefault(m.ChannelId)?.MemberIds ?? new List<int>();
        // Ids with no known user are dropped, and a null Deactivated counts as active.
        var people = mine.Select(id => store.Users.GetValueOrDefault(id)).OfType<User>()
            .Where(u => !(u.Deactivated ?? false)).OrderBy(u => u.Name).ToList();
        var options = new List<(int? Id, string Name)>();
        // Actions get no "nobody" choice, so one of them is always saved with a person while the
        // list has anyone in it; for other kinds, index 0 is "nobody".
        if (kind.Id != "action") options.Add((null, L.T("decisions.dialog.nobody")));   // stands by itself
        options.AddRange(people.Select(u => ((int?)u.Id, u.Id == store.Me?.Id ? L.T("decisions.dialog.meOption", ("name", u.Name)) : u.Name)));
        var pick = new ComboBox { ItemsSource = options.Select(o => o.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // Preselects the existing owner, else the current user for an action, else nobody.
        var start = m.Mark?.OwnerId ?? (kind.Id == "action" ? store.Me?.Id : null);
        // If FindIndex finds nothing (-1), the first option is chosen. For example, a new action
        // whose author is not in the channel starts on the first person by name.
        pick.SelectedIndex = Math.Max(0, options.FindIndex(o => o.Id == start));
        // The picker is only visible for actions, but it still carries any existing due date
        // loaded below, and that date is sent again on save.
        var due = new CalendarDatePicker { HorizontalAlignment = HorizontalAlignment.Stretch, IsVisible = kind.Id == "action", Watermark = L.T("decisions.dialog.due") };
        if (m.Mark?.DueAt is { } d0) due.SelectedDate = DateTimeOffset.FromUnixTimeMilliseconds(d0).LocalDateTime;
        var err = new TextBlock { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var ok = new Button { Content = L.T("decisions.dialog.mark"), Background = Pal.Accent, Foreground = Brushes.White };
        var no = new Button { Content = L.T("common.cancel") };
        no.Click += (_, _) => win.Close();
        ok.Click += async (_, _) =>
        {
            try
            {
                var ownerId = options[Math.Max(0, pick.SelectedIndex)].Id;
                // A picked day is stored as 17:00 on that date; the DateTimeOffset constructor
                // takes the local offset for a local or unspecified DateTime.
                long? dueAt = due.SelectedDate is { } d ? new DateTimeOffset(d.Date.AddHours(17)).ToUnixTimeMilliseconds() : null;
                await store.Mark(m.Id, kind.Id, ownerId, dueAt);
                win.Close();
            }
            catch (Exception ex) { err.Text = ex.Message; err.IsVisible = true; }
        };
        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new TextBlock { Text = L.T("decisions.dialog.owner." + kind.Id), FontWeight = FontWeight.SemiBold },
                pick,
                due,
                new TextBlock { Text = kind.Id == "action" ? L.T("decisions.dialog.taskNote") : "", FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                err,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, ok },
                },
            },
        };
        // Modal to the owning window; the task completes when the dialog closes, either after a
        // save or on cancel.
        await win.ShowDialog(top);
    }

    /// <summary>
    /// showChat adds each message's channel name and uses full badges; without it badges are
    /// compact and have no toggle.
    /// </summary>
    public static Control List(Store store, List<Message> list, bool showChat, Action<Message> open)
    {
        var stack = new StackPanel { Spacing = 14 };
        // Open first: that work is outstanding. Decided next, closed last.
        var groups = new (string Label, List<Message> Items)[]
        {
            (L.T("decisions.group.open").ToUpper(L.Culture), list.Where(m => m.Mark?.IsOpen ?? false).ToList()),
            (L.T("decisions.group.decided").ToUpper(L.Culture), list.Where(m => m.Mark?.Kind == "decision").ToList()),
            (L.T("decisions.group.closed").ToUpper(L.Culture), list.Where(m => m.Mark is not null && m.Mark.Kind != "decision" && !m.Mark.IsOpen).ToList()),
        };
        // Empty groups are skipped, so no header appears without rows beneath it.
        foreach (var (label, items) in groups.Where(g => g.Items.Count > 0))
        {
            var section = new StackPanel { Spacing = 8 };
            section.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Pal.Gray500 });
            foreach (var m in items)
            {
                var inner = new StackPanel { Spacing = 4 };
                if (showChat && store.Channels.TryGetValue(m.ChannelId, out var ch))
                    inner.Children.Add(new TextBlock { Text = ch.IsDM ? store.Title(ch) : "#" + ch.Name, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 });
                if (Badge(store, m, compact: !showChat) is Control b) inner.Children.Add(b);
                inner.Children.Add(new TextBlock
                {
                    Text = m.Card?.Title ?? Markup.Plain(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle),
                    FontSize = 14, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                });
                var row = new Button
                {
                    Content = inner, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10),
                };
                // The whole row is a button that hands its message to the caller's open callback.
                row.Click += (_, _) => open(m);
                section.Children.Add(row);
            }
            stack.Children.Add(section);
        }
        return stack;
    }
}
