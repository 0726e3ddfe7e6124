/*
 * Builds the tasks page: a scope switcher, a fast-add row with assignee, due date and file
 * attachments, and a list of task cards fetched from the Store. The constructor wires the add row
 * once, then calls Scopes and Load. Load fetches tasks for the current scope into the tasks field,
 * and Draw rebuilds the list from that field, splitting open from done tasks. Files for a new task
 * collect in pending while the uploading counter tracks uploads still running, and DrawPending
 * repaints their chips. Each successful add, done toggle, delete, file attach or file removal ends
 * by calling Load, so the list is rebuilt from a fresh fetch rather than patched in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;
using FileInfo = Nook.Core.FileInfo;

namespace Nook.Ui;

/// Tasks: a multi-select at the top picks whose list we're looking at — mine (the default), tasks I've
/// made for someone else, or, for admins only, everyone's. Fast-add up top: title + assignee + due. Open
/// tasks are a card per row, done ones tuck into a collapsed section. Titles can hold [a link](like so).
public class TasksView : UserControl
{
    private readonly Store store;
    /// <summary>
    /// Navigation callback, used only by the open-message link on a row.
    /// </summary>
    private readonly Action<Message> goTo;
    /// <summary>
    /// Key passed to store.Tasks: "mine", "created" or, for admins, "all". It also decides whether
    /// a row names the task's creator or its assignee.
    /// </summary>
    private string scope = "mine";
    /// <summary>
    /// Whether the done section is expanded. Draw reads it on every redraw, so the choice survives
    /// reloads.
    /// </summary>
    private bool showDone;
    /// <summary>
    /// Null until the first fetch settles, and Draw shows a spinner for null. After a failed first
    /// fetch it becomes an empty list; after that it holds the last successful result.
    /// </summary>
    private List<TaskItem>? tasks;
    private readonly StackPanel body = new() { Spacing = 16 };
    private readonly StackPanel scopes = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel list = new() { Spacing = 16 };
    private readonly TextBlock error = new() { FontSize = 12, Foreground = Pal.Red, IsVisible = false };
    /// <summary>
    /// Files already uploaded for the task being composed. Their ids go with the next Add, and the
    /// list is then cleared.
    /// </summary>
    private readonly List<FileInfo> pending = [];
    private readonly StackPanel pendingRow = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false,
    };
    /// In-flight uploads, so the chips only show once a file has a real id to save with the task.
    private int uploading;

    /// <summary>
    /// Builds the whole page once. Later only the scope switcher, the pending row and the task list
    /// are rebuilt.
    /// </summary>
    public TasksView(Store store, Action<Message> goTo)
    {
        this.store = store;
        this.goTo = goTo;

        // The "new task" box: fast-add above the list, also a drop target for files.
        var title = new TextBox { PlaceholderText = L.T("app.tasks.addPlaceholder"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, MinHeight = 36 };
        // Assignee choices are every other active user, ordered by name. The combo box puts "me"
        // at index 0, so combo index i maps to people[i - 1].
        var people = store.Users.Values.Where(u => u.Id != store.Me?.Id && u.Deactivated != true).OrderBy(u => u.Name).ToList();
        var who = new ComboBox { ItemsSource = new[] { L.T("app.tasks.me") }.Concat(people.Select(u => u.Name)).ToList(), SelectedIndex = 0, Width = 160, VerticalAlignment = VerticalAlignment.Center };
        var due = new DateField(L.T("tasks.form.due"), null, true, null, true, true) { Width = 236, VerticalAlignment = VerticalAlignment.Center };
        // Shared by the Add button and the Enter key. It refuses while any upload is running, so a
        // file without an id yet is not left out. It clears the title and pending files before
        // awaiting, so a quick second press finds an empty title and returns.
        async void Add()
        {
            var text = title.Text?.Trim();
            if (string.IsNullOrEmpty(text) || uploading > 0) return;
            title.Text = "";
            // SelectedIndex 0 (me) or -1 (nothing selected) gives a null assignee; index 2 picks
            // people[1].
            int? assignee = who.SelectedIndex <= 0 ? null : people[who.SelectedIndex - 1].Id;
            // The ids are copied out before pending is cleared, so the request still carries them.
            var ids = pending.Select(f => f.Id).ToList();
            pending.Clear(); DrawPending();
            try
            {
                // The last argument is the all-day flag when a due date is set, and null when
                // there is none.
                await store.CreateTask(text, assignee, TaskBits.DueMs(due.Value, due.AllDay), ids, due.Value is null ? null : due.AllDay);
                // The date is reset only on success. On failure the title and chips are already
                // gone, but the date stays.
                due.SetValue(null);
                error.IsVisible = false;
                Load();
            }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        }
        var attach = new Button
        {
            Content = Icons.Get("paperclip", 16, Pal.Gray600), Background = Brushes.Transparent,
            BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(attach, L.T("tasks.files.attach"));
        attach.Click += async (_, _) =>
        {
            // Picked files go through AddPending, which uploads them. An exception from the picker
            // itself lands in the error line.
            try { AddPending(await TaskBits.Pick(this)); }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        };
        var add = new Button
        {
            Content = new TextBlock { Text = L.T("common.add"), FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
            Background = Pal.Accent, CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        add.Click += (_, _) => Add();
        // Enter in the title box adds the task, like the Add button.
        title.KeyDown += (_, e) => { if (e.Key == Key.Enter) Add(); };
        title.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Only plain Ctrl+V is taken over; any other modifier combination falls through to the
            // text box.
            if (e.Key != Key.V || e.KeyModifiers != KeyModifiers.Control) return;
            e.Handled = true;   // so the text box doesn't always paste its own text/URL too
            // The counter is raised before the await so Add waits, and the finally lowers it even
            // when the paste throws.
            uploading++; DrawPending();
            try
            {
                var files = await TaskBits.Paste(this, store);
                if (files is null) title.Paste();        // no image on the clipboard → plain text paste
                else pending.AddRange(files);
            }
            catch (Exception f) { error.Text = f.Message; error.IsVisible = true; }
            finally { uploading--; DrawPending(); }
        }, RoutingStrategies.Tunnel);   // Tunnel: we get it before the TextBox does
        var add_group = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0),
            Children = { who, due, attach, add },
        };
        // The add group is docked right before the title is added, so the title, as the
        // DockPanel's last child, fills the remaining width.
        DockPanel.SetDock(add_group, Dock.Right);
        var inputRow = new DockPanel { Children = { add_group, title } };
        var holder = new Border
        {
            Child = new StackPanel { Spacing = 6, Children = { inputRow, pendingRow } },
            BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(2), Margin = new Thickness(-4),
        };
        // The drop target is the whole new-task box, input row and chips alike, and dropped items
        // go through AddPending.
        TaskBits.DropTarget(holder, AddPending);

        // Order inside body: scope switcher, new-task box, error line, then the task list.
        body.Children.Add(scopes);
        body.Children.Add(holder);
        body.Children.Add(error);
        body.Children.Add(list);

        var header = Pages.Header("list-todo", L.T("tasks.title"));
        var page = new DockPanel { Background = Pal.Surface };
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(new ScrollViewer { Content = new Border { Padding = new Thickness(20), MaxWidth = 860, Child = body } });
        Content = page;

        // Nothing is drawn into the list until the first fetch returns.
        Scopes();
        Load();
    }

    /// Finished uploads land as chips; an in-flight batch adds a "Uploading…" note so Add waits.
    private async void AddPending(IReadOnlyList<Avalonia.Platform.Storage.IStorageItem> items)
    {
        // An empty pick or drop does nothing.
        if (items.Count == 0) return;
        uploading++; DrawPending();
        // A successful upload hides any earlier error. The counter is lowered after the try, so
        // the uploading note goes away after both success and failure.
        try { pending.AddRange(await TaskBits.Upload(store, items)); error.IsVisible = false; }
        catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        uploading--; DrawPending();
    }

    /// <summary>
    /// Rebuilds the chip row from scratch. The row is hidden when nothing is pending and no upload
    /// is running. Removing a chip drops that file from pending and redraws.
    /// </summary>
    private void DrawPending()
    {
        pendingRow.Children.Clear();
        pendingRow.IsVisible = pending.Count > 0 || uploading > 0;
        if (pending.Count > 0)
            pendingRow.Children.Add(TaskBits.Chips(this, store, pending, f => { pending.Remove(f); DrawPending(); }));
        if (uploading > 0)
            pendingRow.Children.Add(new TextBlock { Text = L.T("app.composer.uploading"), FontSize = 12, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center });
    }

    /// <summary>
    /// Rebuilds the segmented switcher: two segments for non-admins, three for admins. Only the
    /// first and last segments round their outer corners; with three, the middle one is square.
    /// </summary>
    private void Scopes()
    {
        scopes.Children.Clear();
        var opts = new List<(string key, string label)> { ("mine", L.T("tasks.scope.mine")), ("created", L.T("tasks.scope.created")) };
        if (store.IsAdmin) opts.Add(("all", L.T("tasks.scope.all")));
        for (int i = 0; i < opts.Count; i++)
        {
            var (key, label) = opts[i];
            var on = scope == key;
            var btn = new Button
            {
                Content = new TextBlock { Text = label, FontSize = 13, FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal, Foreground = on ? Pal.Gray900 : Pal.Gray600 },
                Background = on ? Pal.Surface : Pal.Gray100, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4),
                CornerRadius = i == 0 ? new CornerRadius(6, 0, 0, 6) : i == opts.Count - 1 ? new CornerRadius(0, 6, 6, 0) : new CornerRadius(0),
            };
            // A click stores the key, rebuilds the switcher to move the highlight, and refetches.
            btn.Click += (_, _) => { scope = key; Scopes(); Load(); };
            scopes.Children.Add(btn);
        }
    }

    /// <summary>
    /// Remembers the scope at call time. If the user switched scope while the fetch ran, the result
    /// is dropped without a redraw, so a slow earlier fetch can't overwrite the newer scope's list.
    /// On failure the error is shown and the previous tasks are kept, or an empty list if none
    /// loaded yet, so Draw still runs.
    /// </summary>
    private async void Load()
    {
        var want = scope;
        try { var t = await store.Tasks(want); if (want != scope) return; tasks = t; }
        catch (Exception e) { error.Text = e.Message; error.IsVisible = true; tasks ??= new List<TaskItem>(); }
        Draw();
    }

    /// One rounded card holding the given rows, separated by hairlines.
    private static Control Card(IEnumerable<Control> rows)
    {
        var stack = new StackPanel();
        foreach (var r in rows) stack.Children.Add(r);
        return new Border
        {
            Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = stack,
        };
    }

    /// <summary>
    /// Open tasks, ordered by TaskBits.Sorted, go in one card. When any task is done, a toggle
    /// shows the done count and, if expanded, a second card lists the done tasks in fetched order.
    /// </summary>
    private void Draw()
    {
        list.Children.Clear();
        if (tasks is null) { list.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 140, Margin = new Thickness(40) }); return; }
        var open = TaskBits.Sorted(tasks.Where(t => t.DoneAt is null));
        var done = tasks.Where(t => t.DoneAt is not null).ToList();

        var rows = open.Select(Row).ToList();
        // With no open tasks the card still appears, holding a message whose wording differs
        // between my own scope and the others.
        if (open.Count == 0) rows.Add(new TextBlock { Text = scope == "mine" ? L.T("app.tasks.emptyMineMenu") : L.T("tasks.emptyOther"), FontSize = 14, Foreground = Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 24) });
        list.Children.Add(Card(rows));

        if (done.Count > 0)
        {
            // The done section collapses into a muted, hairline-bordered button.
            var chev = Icons.Get("chevron-down", 14, Pal.Gray500);
            // The chevron points down when expanded and turns a quarter turn when collapsed.
            chev.RenderTransform = showDone ? null : new RotateTransform(-90);
            var toggle = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    Children =
                    {
                        chev,
                        new TextBlock { Text = L.T("app.tasks.doneCount", ("count", done.Count)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 },
                    },
                },
            };
            // Toggling redraws from the cached tasks and does not refetch.
            toggle.Click += (_, _) => { showDone = !showDone; Draw(); };
            list.Children.Add(toggle);
            if (showDone) list.Children.Add(Card(done.Select(Row)));
        }
    }

    /// <summary>
    /// Refetches only when the task form returns true.
    /// </summary>
    private async void Edit(TaskItem t)
    {
        if (await MessageActions.TaskForm(this, store, t, null)) Load();
    }

    /// <summary>
    /// Builds one task row: checkbox, linked title, meta line, notes and files, plus hover tools
    /// for edit and delete. The row is also a drop target for attaching files.
    /// </summary>
    private Control Row(TaskItem t)
    {
        var isDone = t.DoneAt is not null;
        // The checkbox: hairline circle; a filled check when done.
        var check = new Button
        {
            Content = !isDone
                ? new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1.5) }
                : new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Pal.Accent, Child = Icons.Get("check", 11, Brushes.White, 3) },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 10, 0),
        };
        ToolTip.SetTip(check, isDone ? L.T("tasks.markNotDone") : L.T("tasks.markDone"));
        check.Click += async (_, _) =>
        {
            // Sends the opposite of the done state captured when the row was built, then
            // refetches. Failures go to store.Report, not to the page's error line.
            try { await store.SetTaskDone(t.Id, !isDone); Load(); } catch (Exception e) { store.Report(e); }
        };
        var texts = TaskBits.Linked(this, t.Title, 14, isDone ? Pal.Gray400 : Pal.Gray900, FontWeight.Medium, isDone);
        var meta = new WrapPanel();
        void AddMeta(Control c) { c.Margin = new Thickness(0, 0, 8, 0); c.VerticalAlignment = VerticalAlignment.Center; meta.Children.Add(c); }
        if (TaskBits.DueAt(t.DueAt) is DateTime due)
            AddMeta(new TextBlock { Text = TaskBits.DueLabel(due, t.IsAllDay), FontSize = 12, Foreground = TaskBits.DueBrush(due, t.IsAllDay, isDone, out var bold), FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal });
        // In my scope the row names the creator ("from"); in the others it names the assignee
        // ("for"). Nothing is shown when that user is unknown or is me.
        if (store.Users.GetValueOrDefault(scope == "mine" ? t.CreatedBy : t.AssigneeId) is { } who && who.Id != store.Me?.Id)
            AddMeta(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children =
            {
                Avatar.Make(store, who, 14), new TextBlock { Text = scope == "mine" ? L.T("tasks.row.from", ("name", who.Name)) : L.T("tasks.row.for", ("name", who.Name)), FontSize = 12, Foreground = Pal.Gray500 },
            } });
        // The link appears only when the task has both a message id and a channel id.
        if (t.MessageId is { } mid && t.ChannelId is { } cid)
        {
            var open = new Button { Content = new TextBlock { Text = L.T("app.tasks.openMessage"), FontSize = 12, Foreground = Pal.AccentText }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
            // The Message handed to goTo carries the message id, channel, author and creation
            // time; every other field is empty or null. The click is marked handled.
            open.Click += (_, e) => { e.Handled = true; goTo(new Message(mid, cid, t.CreatedBy, null, "", t.CreatedAt, null, null, null, "", null, null, null, [], [], null)); };
            AddMeta(open);
        }
        // Shown while files dropped on this task upload.
        var uploadingNote = new TextBlock { Text = L.T("app.composer.uploading"), FontSize = 12, Foreground = Pal.Gray400, IsVisible = false };
        // Hidden until a drop starts uploading; Load then rebuilds the row without it.
        AddMeta(uploadingNote);
        var text = new StackPanel
        {
            Spacing = 3,
            Children = { texts },
        };
        // The whole row opens the edit dialog; the controls out front (checkbox, message link, pencil) keep their own job.
        text.Cursor = new Cursor(StandardCursorType.Hand);
        // A transparent background makes the whole text area hit-testable, so clicks in the gaps
        // between lines still reach it.
        text.Background = Brushes.Transparent;
        ToolTip.SetTip(text, L.T("tasks.form.titleEdit"));
        text.Children.Add(meta);
        // Any notes and attached files, under the meta line.
        if (!string.IsNullOrEmpty(t.Notes))
            text.Children.Add(TaskBits.Linked(this, t.Notes, 12, Pal.Gray600));
        // Removing a chip here deletes that file from the saved task on the server, then
        // refetches.
        if (t.Files is { Count: > 0 } files)
            text.Children.Add(TaskBits.Chips(this, store, files, async f =>
            {
                try { await store.RemoveTaskFile(t.Id, f.Id); Load(); } catch (Exception e) { store.Report(e); }
            }));
        // Right-click opens the same edit dialog, so a task can be reached by either button.
        text.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Right) Edit(t); };
        var edit = new Button
        {
            Content = Icons.Get("pencil", 15, Pal.Gray400), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6),
        };
        ToolTip.SetTip(edit, L.T("common.edit"));
        // The pencil opens the same dialog as a right-click on the text.
        edit.Click += (_, _) => Edit(t);
        var del = new Button
        {
            Content = Icons.Get("trash-2", 15, Pal.Gray400), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6),
        };
        ToolTip.SetTip(del, L.T("app.tasks.delete"));
        del.Click += async (_, _) =>
        {
            // A delete is not confirmed first; it deletes, then refetches, and reports failures
            // through store.Report.
            try { await store.DeleteTask(t.Id); Load(); } catch (Exception e) { store.Report(e); }
        };
        // Edit and delete sit at opacity 0, still clickable, until the pointer enters the row.
        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal, Opacity = 0, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { edit, del },
        };
        // The checkbox and tools are docked left and right, and the text, added last, fills the
        // middle.
        var content = new DockPanel { Children = { check, tools, text } };
        DockPanel.SetDock(check, Dock.Left);
        DockPanel.SetDock(tools, Dock.Right);

        var holder = new Border
        {
            Child = content, Padding = new Thickness(14, 10),
            Background = Brushes.Transparent, BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // Hovering tints the row and reveals the tools; leaving undoes both.
        holder.PointerEntered += (_, _) => { holder.Background = Pal.Gray50; tools.Opacity = 1; };
        holder.PointerExited += (_, _) => { holder.Background = Brushes.Transparent; tools.Opacity = 0; };

        // Drop files (from the file manager or a screenshot) onto the task to attach them.
        TaskBits.DropTarget(holder, async items =>
        {
            // An empty drop is ignored.
            if (items.Count == 0) return;
            uploadingNote.IsVisible = true;
            try
            {
                // Uploads first, then attaches the new ids to this existing task and refetches. If
                // the upload yields no files, the attach call is skipped but the refetch still
                // runs. On failure the note is hidden by hand and the error goes to the page's
                // error line.
                var files = await TaskBits.Upload(store, items);
                if (files.Count > 0) await store.AttachTaskFiles(t.Id, files.Select(f => f.Id).ToList());
                Load();
            }
            catch (Exception e) { uploadingNote.IsVisible = false; error.Text = e.Message; error.IsVisible = true; }
        });

        // The border is the row itself; its bottom hairline separates it from the next row in the
        // card.
        return holder;
    }
}
