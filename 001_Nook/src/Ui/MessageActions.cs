/*
 * Builds the small modal dialogs and menus that act on a message: a text prompt, a date-and-time
 * picker, remind-me menus and flyouts, a forward dialog and a task create/edit form. Every window
 * is put together from the shared helpers here (Dialog, Primary, Secondary, Buttons, Label, Error,
 * Say) and opened through Show. Each dialog keeps its outcome in a local variable that a button
 * handler sets before closing the window, and returns that variable once Show's await finishes.
 * Failed store calls are caught in the handlers and shown inline in an Error block, so the dialog
 * stays open for another try.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LTrans = Nook.Core.L;
using FileInfo = Nook.Core.FileInfo;

namespace Nook.Ui;

// Small message-related dialogs and menus.
public static class MessageActions
{
    /// <summary>
    /// Fixed-width window whose height follows its content. It can't be resized and opens centred
    /// over its owner.
    /// </summary>
    static Window Dialog(string title, double width)
        => new()
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };

    /// <summary>
    /// Filled accent button with white semibold text, used for the confirming action of a dialog.
    /// </summary>
    static Button Primary(string text)
        => new()
        {
            Content = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            },
            Background = Pal.Accent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7),
        };
    /// <summary>
    /// Outlined surface-coloured button, used for Cancel next to a Primary button.
    /// </summary>
    static Button Secondary(string text)
        => new()
        {
            Content = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold,
                Foreground = Pal.Gray800
            },
            Background = Pal.Surface,
            BorderBrush = Pal.Gray300,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7),
        };
    // Greyed out while the action can't be taken.
    static void On(Button b, bool on) { b.Opacity = on ? 1 : 0.45; b.IsHitTestVisible = on; }

    /// <summary>
    /// Right-aligned row that keeps the argument order, so callers pass cancel first to put the
    /// primary action rightmost.
    /// </summary>
    static Control Buttons(params Control[] b)
        => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right }.With(b);
    /// <summary>
    /// Appends the controls in order and returns the same panel, so a panel can be built and filled
    /// in one expression.
    /// </summary>
    static StackPanel With(this StackPanel s, IEnumerable<Control> c) { foreach (var x in c) s.Children.Add(x); return s; }

    static Control Label(string text)
        => new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 };

    /// <summary>
    /// Starts hidden; it only appears once Say gives it text.
    /// </summary>
    static TextBlock Error() => new() { Foreground = Pal.Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Passing an empty string clears and hides the block again.
    /// </summary>
    static void Say(TextBlock t, string s) { t.Text = s; t.IsVisible = s.Length > 0; }

    /// <summary>
    /// Escape closes the window without setting any result, so callers read it as a cancel. If the
    /// owner's top level isn't a Window, nothing is shown and the await completes at once, so
    /// callers return their initial null or false.
    /// </summary>
    static async Task Show(Control owner, Window w)
    {
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        if (TopLevel.GetTopLevel(owner) is Window host) await w.ShowDialog(host);
    }

    // A text-input dialog. Returns null when cancelled.
    public static async Task<string?> Prompt(Control owner, string title, string text = "")
    {
        // Stays null unless OK or Enter sets it, so Cancel, Escape or closing the window all
        // return null.
        string? result = null;
        var w = Dialog("Nook", 420);
        var box = new TextBox { Text = text, FontSize = 14 };
        var ok = Primary(LTrans.T("common.ok"));
        var cancel = Secondary(LTrans.T("common.cancel"));

        // A null box text becomes "", so a confirmed empty entry returns "" rather than the null
        // that means cancelled.
        ok.Click += (_, _) => { result = box.Text ?? ""; w.Close(); };
        cancel.Click += (_, _) => w.Close();
        // Enter in the box confirms exactly as OK does.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = box.Text ?? ""; w.Close(); } };

        w.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12 }
            .With([Label(title), box, Buttons(cancel, ok)]);
        // Focus is set on Opened, after the window exists, so the caret is in the box when it
        // appears.
        w.Opened += (_, _) => box.Focus();
        await Show(owner, w);
        return result;
    }
    // Date and time together, as two pickers.
    // Returns null when cancelled.
    public static async Task<DateTime?> PickDateTime(Control owner, string title, string confirm, DateTime initial)
    {
        DateTime? result = null;
        var w = Dialog(title, 380);
        // The date part starts from initial's date; the time part is held separately by the
        // TimePicker below.
        var day = new DateField(title, initial.Date, false, DateTime.Today);
        // Uses a 24- or 12-hour clock according to LTrans.Hour24, and moves minutes in steps of 5.
        var time = new TimePicker
        {
            SelectedTime = initial.TimeOfDay,
            ClockIdentifier = LTrans.Hour24 ? "24HourClock" : "12HourClock",
            MinuteIncrement = 5,
        };
        var error = Error();
        var ok = Primary(confirm);
        var cancel = Secondary(LTrans.T("common.cancel"));
        cancel.Click += (_, _) => w.Close();
        ok.Click += (_, _) =>
        {
            // Missing parts fall back independently: no date uses initial's date, no time uses
            // 09:00. For example, an empty date with 14:30 picked gives initial.Date plus 14:30.
            var when = (day.Value ?? initial.Date) + (time.SelectedTime ?? TimeSpan.FromHours(9));
            // The moment must be strictly later than the local current time; otherwise the error
            // is shown and the dialog stays open with result still null.
            if (when <= DateTime.Now) { Say(error, LTrans.T("composer.schedule.later")); return; }
            result = when;
            w.Close();
        };
        w.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12 }
            .With([day, time, error, Buttons(cancel, ok)]);
        await Show(owner, w);
        return result;
    }
    // Deferral presets, then a custom date and time.
    public static MenuItem RemindMenu(Control owner, Store store, Message m)
    {
        // Builds a submenu with one item per preset, a separator and a custom-time item.
        // RemindFlyout reads these items back and rebuilds them.
        var menu = new MenuItem { Header = LTrans.T("message.tool.remindMe") };
        // Each preset pairs a label with a function. at() runs when the item is clicked, so the
        // time is computed at that moment, not when the menu is built.
        foreach (var (label, at) in When.Remind)
        {
            var mi = new MenuItem { Header = label };
            // The reminder call is run through Dialogs.Safe with the store.
            mi.Click += (_, _) => Dialogs.Safe(store, () => store.Remind(m, at()));
            menu.Items.Add(mi);
        }
        menu.Items.Add(new Separator());
        var pick = new MenuItem { Header = LTrans.T("composer.schedule.pick") };
        // Opens the picker with When.At(1, 9) as its initial value. A cancelled picker returns
        // null and no reminder is set.
        pick.Click += (_, _) => Dialogs.Safe(store, async () =>
        {
            var when = await PickDateTime(owner, LTrans.T("message.tool.remindMeHeading"),
                LTrans.T("common.save"), When.At(1, 9));
            if (when is { } at) await store.Remind(m, at);
        });
        menu.Items.Add(pick);
        return menu;
    }
    // The same deferral choices as a flyout, under a heading.
    public static MenuFlyout RemindFlyout(Control owner, Store store, Message m)
    {
        // Reuses RemindMenu's items, so the presets and their order are defined in one place.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Heading row only: it has no click handler and is not hit-test visible, so it can't be
        // chosen.
        flyout.Items.Add(new MenuItem
        {
            Header = new TextBlock
            {
                Text = LTrans.T("message.tool.remindMeHeading"),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray500,
            },
            IsHitTestVisible = false,
        });
        // The item list is snapshotted with ToList. Anything that isn't a MenuItem (the separator)
        // becomes a new Separator, and each MenuItem goes through Clone, because a new MenuItem
        // carries none of the original's click handlers.
        foreach (var item in RemindMenu(owner, store, m).Items.Cast<object>().ToList())
        {
            if (item is not MenuItem mi) flyout.Items.Add(new Separator());
            else flyout.Items.Add(Clone(mi));
        }
        return flyout;

        MenuItem Clone(MenuItem mi)
        {
            // Preset headers are plain strings, so they come through unchanged; the heading is
            // looked up again by this string.
            var header = mi.Header as string;
            var copy = new MenuItem { Header = header };
            // Match by the label itself, never its position.
            if (header == LTrans.T("composer.schedule.pick")) copy.Click += (_, _) => Dialogs.Safe(store, async () =>
            {
                var when = await PickDateTime(owner, LTrans.T("message.tool.remindMeHeading"),
                    LTrans.T("common.save"), When.At(1, 9));
                if (when is { } at) await store.Remind(m, at);
            });
            else
            {
                // Finds the preset by its label. First throws if no label matches, and if two
                // presets share a label the first one wins.
                var (_, at) = When.Remind.First(x => x.Item1 == header);
                copy.Click += (_, _) => Dialogs.Safe(store, () => store.Remind(m, at()));
            }
            return copy;
        }
    }
    // Forward a message: search channels and people, add an optional note.
    public static async Task Forward(Control owner, Store store, Message m)
    {
        // Sends the message on to one chosen channel or person, with an optional note.
        var w = Dialog(LTrans.T("forward.title"), 480);
        // The body is shown as plain text, with mentions resolved to user names through
        // store.Users, clipped to three lines.
        var quote = new Border
        {
            Background = Pal.Gray50,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = new TextBlock { Text = Markup.Plain(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle), FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis },
        };
        var query = new TextBox { PlaceholderText = LTrans.T("forward.searchPlaceholder"), FontSize = 14 };
        var list = new StackPanel();
        var note = new TextBox { PlaceholderText = LTrans.T("forward.note"), FontSize = 14 };
        var error = Error();
        var send = Primary(LTrans.T("forward.send"));
        var cancel = Secondary(LTrans.T("common.cancel"));
        // Send stays disabled until a target row is clicked.
        On(send, false);
        (int? chanId, int? toUser)? target = null;
        // With no current user, -1 is used below, so no channel counts as one you belong to.
        var me = store.Me?.Id;
        // Channels you're in by name, then DMs by their title, most recent first.
        var all = store.Channels.Values.Where(c => !c.IsDM && c.MemberIds.Contains(me ?? -1)).OrderBy(c => c.Name)
                .Concat(store.Channels.Values.Where(c => c.IsDM).OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt ?? 0))
                .Select(c => ((int?)c.Id, (int?)null, c.IsDM ? store.Title(c) : "#" + c.Name, c.IsDM ? "user" : c.Kind == "private" ? "lock" : "hash"))
                .ToList();
        // Peers reachable as direct targets, so a person you already share a DM
        // with doesn't appear twice — once as them, once as the conversation.
        var dmPeople = store.Channels.Values.Where(c => c.IsDM && c.MemberIds.Count == 2)
            .Select(c => c.MemberIds.First(x => x != (me ?? -1))).ToHashSet();
        // Entries are (channel id, user id, label, icon). These rows have a null channel id and a
        // user id, and exclude yourself, deactivated users and anyone already in a two-member DM
        // with you.
        all.AddRange(store.Users.Values
            .Where(u => u.Id != me && !(u.Deactivated ?? false) && !dmPeople.Contains(u.Id))
            .OrderBy(u => u.Name)
            .Select(u => ((int?)null, (int?)u.Id, u.Name, "user-plus")));
        // Rebuilds every row from all on each call, so filtering and selection highlighting both
        // come from a full redraw.
        void Populate()
        {
            list.Children.Clear();
            var q = query.Text?.Trim() ?? "";
            // Case-insensitive substring match on the label, capped at 80 rows; for example, "ali"
            // matches both "#aliens" and "Alice". An empty or blank query lists everything up to
            // the cap.
            foreach (var o in all.Where(o => q.Length == 0 || o.Item3.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(80))
            {
                // A row is selected only when both its channel id and user id equal the target's,
                // so a channel and a person never both light up.
                bool on = target is { } t && t.Item1 == o.Item1 && t.Item2 == o.Item2;
                var row = new DockPanel();
                if (on)
                {
                    // The check is docked right before the text is added, so the text, as the last
                    // child, fills the space left between icon and check.
                    var check = Icons.Get("check", 15, Pal.Accent);
                    DockPanel.SetDock(check, Dock.Right);
                    row.Children.Add(check);
                }
                var icon = Icons.Get(o.Item4, 15, Pal.Gray500); icon.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
                row.Children.Add(new TextBlock { Text = o.Item3, FontSize = 14, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis });
                var b = new Button
                {
                    Content = row,
                    Background = on ? Pal.AccentSoft : Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 6),
                    CornerRadius = new CornerRadius(6),
                };
                // Copied per row, so each click handler keeps its own target.
                var pick = (o.Item1, o.Item2);
                // Selecting enables Send and redraws the list to move the highlight.
                b.Click += (_, _) => { target = pick; On(send, true); Populate(); };
                list.Children.Add(b);
            }
        }
        // Each keystroke re-filters.
        query.TextChanged += (_, _) => Populate();
        Populate();
        cancel.Click += (_, _) => w.Close();
        // While sending, the button is disabled and relabelled. On failure the message is shown,
        // the label restored and the button re-enabled for a retry.
        send.Click += async (_, _) =>
        {
            if (target is not { } t) return;
            On(send, false);
            ((TextBlock)send.Content!).Text = LTrans.T("app.chat.forwarding");
            // A null note is sent as "". The window closes only after the store call succeeds.
            try { await store.Forward(m, t.chanId, t.toUser, note.Text ?? ""); w.Close(); }
            catch (Exception ex) { Say(error, ex.Message); ((TextBlock)send.Content!).Text = LTrans.T("forward.send"); On(send, true); }
        };
        w.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12 }
            .With([
                new TextBlock { Text = LTrans.T("forward.title"), FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                quote, query,
                new Border
                {
                    BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4),
                    Child = new ScrollViewer { Height = 230, Content = list },
                },
                note, error, Buttons(cancel, send)]);
        w.Opened += (_, _) => query.Focus();
        // Nothing is returned; the caller learns nothing about whether a forward happened.
        await Show(owner, w);
    }
    // Creates a task — or edits one, when `task` isn't null. `message` is the
    // message a new task is being made from, which the new task links to.
    //
    // Returns true when the store changed.
    public static async Task<bool> TaskForm(Control owner, Store store, TaskItem? task, Message? message)
    {
        // Set by any store change, including files attached or removed on an existing task, so it
        // can be true even when the form is then cancelled.
        var changed = false;
        var w = Dialog(task is not null ? LTrans.T("tasks.form.titleEdit") : LTrans.T("tasks.form.titleNew"), 480);

        // Seeded from the task's title, or from the message text with mentions
        // stripped and whitespace collapsed.
        var seed = task?.Title
            ?? (message is not null ? Regex.Replace(Regex.Replace(message.Body, "<@\\d+>|<![^>]+>", ""), @"\s+", " ").Trim() : "");
        // Trimmed to 120 characters. Example: "<@7>  check\n the <!here> logs" loses both tokens,
        // collapses to " check the logs" and trims to "check the logs".
        if (seed.Length > 120) seed = seed[..120];
        var title = new TextBox { Text = seed, FontSize = 14 };
        // 0 stands in when there is no current user, for the self-first ordering, the default
        // assignee and the delete check.
        var me = store.Me?.Id ?? 0;
        // Yourself first, and the default assignee for a new task.
        var people = store.Users.Values.Where(u => !(u.Deactivated ?? false)).OrderBy(u => u.Id == me ? 0 : 1).ThenBy(u => u.Name).ToList();
        // Items match people by index, which the save handler relies on to turn SelectedIndex back
        // into a user id.
        var who = new ComboBox { ItemsSource = people.Select(u => u.Id == me ? LTrans.T("tasks.form.me", ("name", u.Name)) : u.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // FindIndex gives -1 when the assignee isn't listed, for example a deactivated user;
        // Math.Max then selects the first entry, which is yourself when you are active.
        who.SelectedIndex = Math.Max(0, people.FindIndex(u => u.Id == (task?.AssigneeId ?? me)));

        // The all-day flag starts on only when the task has a due date and is marked all-day.
        var dueField = new DateField(LTrans.T("tasks.form.due"), TaskBits.DueAt(task?.DueAt),
            true, null, true, true,
            task?.DueAt is not null && task.IsAllDay);
        // Files on the task; for a new task they're sent along when it's created.
        var files = new List<FileInfo>(task?.Files ?? []);
        var filesBox = new StackPanel();
        // Number of uploads in flight. Save refuses to run while it is above zero.
        var uploading = 0;
        var filesNote = new TextBlock { FontSize = 11, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center };
        var notes = new TextBox { Text = task?.Notes ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, FontSize = 14 };
        var error = Error();
        // Redraws the file chips and the hint. It is called after every change to files or to
        // uploading.
        void RenderFiles()
        {
            filesBox.Children.Clear();
            filesNote.Text = uploading > 0 ? LTrans.T("app.composer.uploading") : LTrans.T("tasks.files.hint");
            // Removing a chip on a saved task goes to the store, and the list is replaced by the
            // files the store returns. On a new task only the local list changes.
            if (files.Count > 0) filesBox.Children.Add(TaskBits.Chips(w, store, files, async f =>
            {
                try
                {
                    // Saved already: take it off the task now.
                    // New task: just this window's list.
                    if (task is not null)
                    {
                        var updated = await store.RemoveTaskFile(task.Id, f.Id);
                        files = [.. updated.Files ?? []];
                        changed = true;
                    }
                    else files.Remove(f);
                    RenderFiles();
                }
                catch (Exception ex) { Say(error, ex.Message); }
            }));
        }
        // Raises the upload count, redraws, awaits the files from get, then attaches them to a
        // saved task or keeps them for creation. The count is lowered after the try/catch, so a
        // failed upload still releases Save.
        async Task AcceptUploads(Func<Task<List<FileInfo>>> get)
        {
            uploading++;
            RenderFiles();
            try
            {
                var added = await get();
                // A null or empty result changes nothing.
                if (added is { Count: > 0 })
                {
                    if (task is not null)
                    {
                        var updated = await store.AttachTaskFiles(task.Id, added.Select(f => f.Id).ToList());
                        files = [.. updated.Files ?? []];
                        changed = true;
                    }
                    else files.AddRange(added);
                }
            }
            catch (Exception ex) { Say(error, ex.Message); }
            uploading--;
            RenderFiles();
        }

        RenderFiles();

        var attach = new Button
        {
            Content = Icons.Get("paperclip", 14, Pal.Gray600),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6)
        };
        ToolTip.SetTip(attach, LTrans.T("tasks.files.attach"));
        attach.Click += async (_, _) =>
        {
            // An empty pick uploads nothing.
            var picked = await TaskBits.Pick(w);
            if (picked.Count > 0) await AcceptUploads(async () => await TaskBits.Upload(store, picked));
        };

        var save = Primary(task is not null ? LTrans.T("common.save") : LTrans.T("tasks.form.create"));
        var cancel = Secondary(LTrans.T("common.cancel"));
        // Save is enabled only while the title has a non-whitespace character.
        On(save, seed.Trim().Length > 0);
        title.TextChanged += (_, _) => On(save, (title.Text ?? "").Trim().Length > 0);
        cancel.Click += (_, _) => w.Close();
        save.Click += async (_, _) =>
        {
            // A double-click fires Click twice; on an edit that's two PATCHes.
            On(save, false);
            // Math.Max guards against an empty selection of -1 by falling back to the first
            // person.
            var assignee = people[Math.Max(0, who.SelectedIndex)].Id;
            // Uploads still running: Save is re-enabled and nothing is saved, so the user has to
            // click again once they finish.
            if (uploading > 0) { On(save, true); return; }
            var dueMs = TaskBits.DueMs(dueField.Value, dueField.AllDay);
            // With no due date the task is saved as all-day.
            var allDay = dueMs is null || dueField.AllDay;
            try
            {
                // An update sends no files, since they are attached and removed on the task as
                // they change. A create sends the collected file ids and the id of the linked
                // message.
                if (task is not null)
                    await store.UpdateTask(task.Id, (title.Text ?? "").Trim(), assignee, dueMs, notes.Text ?? "", allDay);
                else
                    await store.CreateTask((title.Text ?? "").Trim(), assignee, dueMs, notes.Text ?? "",
                        message?.Id, [.. files.Select(f => f.Id)], allDay);
                // Reached only after the store call succeeds; a failure leaves the dialog open
                // with Save enabled again.
                changed = true;
                w.Close();
            }
            catch (Exception ex) { Say(error, ex.Message); On(save, true); }
        };
        // Deleting is offered to the task's creator and to admins.
        var footer = new DockPanel();
        // With no current user, me is 0 here, so only an admin sees Delete.
        if (task is not null && (task.CreatedBy == me || store.IsAdmin))
        {
            var del = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 }.With([Icons.Get("trash-2", 14, Pal.Gray500), new TextBlock { Text = LTrans.T("common.delete"), FontSize = 13, Foreground = Pal.Gray500 }]) };
            del.Click += async (_, _) =>
            {
                // Declining the confirmation leaves the task and the form untouched.
                if (!await Dialogs.Confirm(w, LTrans.T("tasks.form.deleteConfirm"), LTrans.T("common.delete"), true)) return;
                try { await store.DeleteTask(task.Id); changed = true; w.Close(); }
                catch (Exception ex) { Say(error, ex.Message); }
            };
            DockPanel.SetDock(del, Dock.Left);
            footer.Children.Add(del);
        }
        footer.Children.Add(Buttons(cancel, save));

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 8 }
            .With([
                Label(LTrans.T("tasks.form.what")), title,
                Label(LTrans.T("tasks.form.for")), who,
                dueField,
                Label(LTrans.T("tasks.form.notes")), notes,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.With([Label(LTrans.T("tasks.files.title")), attach, filesNote]),
                filesBox
            ]);
        // The raw body is cut at 120 characters before markup is turned into text, then shown on
        // one line with an ellipsis.
        if (message is not null)
        {
            // A small reminder of what this task came from.
            var seedText = message.Body.Length > 120 ? message.Body[..120] : message.Body;
            body.Children.Add(new Border
            {
                Background = Pal.Gray50,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6),
                Child = new TextBlock
                {
                    Text = LTrans.T("tasks.form.linked", ("text", Markup.Plain(seedText, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle))),
                    FontSize = 12,
                    Foreground = Pal.Gray500,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            });
        }
        body.Children.Add(error);
        body.Children.Add(footer);
        var panel = new Border { Child = body, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10) };
        // Dropped items are uploaded through the same AcceptUploads path as picked files.
        TaskBits.DropTarget(panel, items => AcceptUploads(() => TaskBits.Upload(store, items)));
        // Ctrl+V takes copied files; anything else pastes as text into the
        // field that has focus.
        w.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, async (_, e) =>
        {
            // Only Ctrl alone with V counts; an exact modifier match means Ctrl+Shift+V passes
            // through untouched.
            if (e.Key != Key.V || e.KeyModifiers != KeyModifiers.Control) return;
            // Registered for the tunnel phase, so the window sees the key before the focused
            // TextBox does. Marking it handled stops the box's own paste, which is why a text
            // paste is redone by hand below.
            e.Handled = true;
            // The focused box is read before any await, while focus still points to where the user
            // pressed the keys.
            var focused = w.FocusManager?.GetFocusedElement() as TextBox;
            List<FileInfo>? pasted = null;
            // Counts as an upload while the clipboard is read, so Save is blocked meanwhile. On an
            // exception, finally still lowers the count before returning.
            uploading++;
            try { pasted = await TaskBits.Paste(w, store); }
            catch (Exception ex) { Say(error, ex.Message); return; }
            finally { uploading--; }
            // A null result means the clipboard held no files, so the paste goes into the focused
            // text box instead.
            if (pasted is null) { focused?.Paste(); return; }
            await AcceptUploads(() => Task.FromResult(pasted));
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        w.Content = panel;
        w.Opened += (_, _) => title.Focus();
        await Show(owner, w);
        // True once anything was saved, deleted, attached or removed, even if the window was later
        // cancelled.
        return changed;
    }
}
