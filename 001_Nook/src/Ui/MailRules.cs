/*
 * Builds the mail-rules area of a settings screen and the dialog that edits one rule. Box lays out
 * a rule list, a button row and a status note, loads the account's rules and folders from the
 * Store, and rebuilds the list whenever a call answers. Every change (pausing, deleting, saving in
 * the dialog, or a one-off run) goes through the Store, and the rule list it returns replaces the
 * local one before Render redraws it. Sheet keeps the dialog's draft name, conditions, action type
 * and folder in locals and checks them on each edit. It returns the saved list, or null when the
 * dialog closes without a successful save.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

#pragma warning disable IL2026
    namespace Nook.Ui;

/// <summary>Mail rules: per-account filters that move, mark or delete matching mail, with a one-off run over mail already here.</summary>
public static class MailRules
{
    /// <summary>A folder's name as rules show it: Inbox, Deleted, Sent and the rest are the client's, so they follow the language like its own folders do. A mailbox the server named is that server's, and shows as it does.</summary>
    private static string FolderLabel(MailFolder f)
    {
        // The listed special values get the localized key "mail.folders.<special>". Any other
        // folder falls back to FullName, then Name. For example, Special "inbox" reads
        // L.T("mail.folders.inbox"), while a folder with no Special and FullName "Work/Clients"
        // shows "Work/Clients".
        return f.Special is "inbox" or "trash" or "sent" or "junk" or "drafts" or "archive" or "flagged" or "all"
            ? L.T("mail.folders." + f.Special)
            : f.FullName ?? f.Name;
    }

    /// <summary>A rule in a sentence, for each saved rule's list: "If from contains @news and subject contains unsubscribe, then Deleted".</summary>
    public static string Describe(MailRule r, List<MailFolder> folders)
    {
        // Each condition becomes a localized phrase built from its field label and its text, and
        // the phrases are joined with the localized "and". An empty condition list gives an empty
        // string.
        var conditions = string.Join(L.T("mail.rules.describe.and"),
            r.Conditions.Select(c => L.T("mail.rules.describe.condition", ("field", L.T("mail.rules.field." + c.Field)), ("text", c.Contains))));
        // The target folder is looked up by Path. If the path is not among the loaded folders,
        // including when folders failed to load, the sentence shows the raw path, or nothing if
        // the action has no folder.
        var folder = folders.FirstOrDefault(f => f.Path == r.Action.Folder);
        // Only "move" names a folder. Every other action type has a key of its own, so "trash"
        // reads "mail.rules.describe.trash".
        var action = r.Action.Type == "move"
            ? L.T("mail.rules.describe.moveTo", ("folder", folder != null ? FolderLabel(folder) : r.Action.Folder ?? ""))
            : L.T("mail.rules.describe." + r.Action.Type);
        return L.T("mail.rules.describe.rule", ("conditions", conditions), ("action", action));
    }

    /// <summary>The rules inside a settings screen: the account's saved rules, each with a switch to pause it, an edit and a delete, an "Add rule" button, and an "Apply to existing mail" button. <paramref name="showEmail"/> shows the account's email above the list when the screen serves more than one.</summary>
    public static Control Box(Window owner, Store store, MailAccount account, bool showEmail)
    {
        // The column is what Box returns. The list, buttons and note inside it are filled later by
        // Render and the handlers, so they are created up front for the local functions to
        // capture.
        var column = new StackPanel { Spacing = 8 };
        var note = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var list = new StackPanel { Spacing = 8 };
        // The closures below capture these two variables and reassign them, so each handler reads
        // the current list rather than the one that existed when the handler was made.
        var rules = new List<MailRule>();
        var folders = new List<MailFolder>();

        // One note line serves both progress and errors. Once shown it stays visible, and each
        // call replaces its text and colour.
        void Note(string text, bool error) { note.Text = text; note.Foreground = error ? Pal.Red : Pal.Emerald; note.IsVisible = true; }

        /// <summary>Whichever call it is, the list it answers with is the one that now stands.</summary>
        async Task Save(Func<Task<List<MailRule>>> f)
        {
            // Render runs only after the call succeeds. If the call fails, the rows stay as they
            // were and the message goes to the note.
            try { rules = await f(); Render(); }
            catch (Exception e) { Note(e.Message, error: true); }
        }

        void Render()
        {
            // Every row and both buttons are rebuilt from scratch, so the controls and handlers
            // from the previous render are dropped together.
            list.Children.Clear();
            if (rules.Count == 0) list.Children.Add(new TextBlock { Text = L.T("mail.rules.empty"), FontSize = 13, Foreground = Pal.Gray500 });
            foreach (var r in rules)
            {
                // Paused rules stay in the list but are drawn at 55% opacity.
                var text = new StackPanel { Spacing = 2, Opacity = r.Enabled ? 1 : 0.55 };
                if (!string.IsNullOrEmpty(r.Name)) text.Children.Add(new TextBlock { Text = r.Name, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 });
                text.Children.Add(new TextBlock { Text = Describe(r, folders), FontSize = 13, Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap });
                // The pattern `is > 0` skips both null and zero, so the usage line appears only
                // once a rule has matched something.
                if (r.Applied is > 0) text.Children.Add(new TextBlock { Text = L.T("mail.rules.usedOn", ("count", r.Applied.Value)), FontSize = 11, Foreground = Pal.Gray500 });

                var on = new ToggleSwitch { IsChecked = r.Enabled, OnContent = null, OffContent = null, MinWidth = 0, VerticalAlignment = VerticalAlignment.Top };
                ToolTip.SetTip(on, L.T("app.mail.ruleOn"));
                // The closure captures this row's rule. The switch sends its new state, and the
                // list the store answers with becomes the shown one.
                on.IsCheckedChanged += async (_, _) => await Save(() => store.SetMailRuleEnabled(account.Id, r.Id, on.IsChecked == true));
                var edit = new Button
                {
                    Content = new TextBlock { Text = L.T("common.edit"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                    Background = Brushes.Transparent, BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Top
                };
                // Passing the saved rule makes Sheet start with its values and save under its Id.
                edit.Click += async (_, _) => await EditRule(r);
                var trash = new Button
                {
                    Content = Icons.Get("trash-2", 14, Pal.Gray400, 2),
                    Background = Brushes.Transparent, BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Top
                };
                ToolTip.SetTip(trash, L.T("mail.rules.delete"));
                trash.Click += async (_, _) =>
                {
                    // Nothing happens unless the user confirms the delete.
                    if (await Dialogs.Confirm(owner, L.T("mail.rules.deleteConfirm"), L.T("common.delete"), danger: true))
                        await Save(() => store.DeleteMailRule(account.Id, r.Id));
                };

                /// <summary>The switch, edit and delete sit at the right of the sentence.</summary>
                var row = new DockPanel();
                // The tools are docked right and added before the text, so the DockPanel gives the
                // sentence the remaining width to wrap in.
                var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                tools.Children.Add(on);
                tools.Children.Add(edit);
                tools.Children.Add(trash);
                DockPanel.SetDock(tools, Dock.Right);
                row.Children.Add(tools);
                row.Children.Add(text);

                list.Children.Add(new Border
                {
                    BorderBrush = Pal.Gray200, BorderThickness = new(1), CornerRadius = new(8), Padding = new(12, 8),
                    Child = row
                });
            }

            // The button row is rebuilt too, because whether the apply button appears depends on
            // the current rules.
            buttons.Children.Clear();
            var add = Button(L.T("mail.rules.add"));
            // Null opens an empty dialog, and the save callback then passes a null rule Id.
            add.Click += async (_, _) => await EditRule(null);
            buttons.Children.Add(add);
            /// <summary>Worth offering once there is an enabled rule to run.</summary>
            if (rules.Any(r => r.Enabled))
            {
                var apply = Button(L.T("mail.rules.applyExisting"));
                apply.Click += async (_, _) =>
                {
                    // The progress note is shown before the run starts and is replaced by the
                    // count or an error when it finishes.
                    Note(L.T("mail.rules.applying"), error: false);
                    // The run answers with both the refreshed rules, for their usage counts, and
                    // how many messages it moved. A null count is reported as 0.
                    try { var stood = await store.RunMailRules(account.Id); rules = stood.Rules; Render(); Note(L.T("mail.rules.applied", ("count", stood.Moved ?? 0)), error: false); }
                    catch (Exception e) { Note(e.Message, error: true); }
                };
                buttons.Children.Add(apply);
            }
        }

        /// <summary>Opens the rule dialog for a new rule (null) or a saved one; the list a save answers with replaces the shown one.</summary>
        async Task EditRule(MailRule? r)
        {
            // Inbox is left out of the dialog's folders, so it can never be a move target. The
            // callback already binds the account and the rule Id, so the dialog supplies only the
            // name, conditions and action.
            var saved = await Sheet(owner, r, folders.Where(f => f.Special != "inbox").ToList(),
                (name, conditions, action) => store.SaveMailRule(account.Id, r?.Id, name, conditions, action));
            // Null means the dialog closed without a successful save, and the list is left as it
            // was.
            if (saved != null) { rules = saved; Render(); }
        }

        if (showEmail) column.Children.Add(new TextBlock { Text = account.Email, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 });
        column.Children.Add(list);
        column.Children.Add(buttons);
        column.Children.Add(note);

        // Because Load is async void, Box returns the column at once, and the loading placeholder
        // stays until Render clears it. A rule-load failure shows in the note and renders the
        // empty state. A folder-load failure is silent, so Describe falls back to raw paths.
        async void Load()
        {
            try { rules = await store.MailRules(account.Id); }
            catch (Exception e) { Note(e.Message, error: true); rules = new List<MailRule>(); }
            try { folders = await store.MailFolders(account.Id); }
            catch { folders = new List<MailFolder>(); }
            Render();
        }
        // This placeholder is the list's only child until Load's Render replaces it.
        list.Children.Add(new TextBlock { Text = L.T("mail.rules.loading"), FontSize = 13, Foreground = Pal.Gray500 });
        Load();
        return column;
    }

    /// <summary>The fields a condition can test, and the actions a rule can take.</summary>
    private static readonly string[] Fields = ["from", "to", "subject"];
    /// <summary>
    /// Order matters here. The dialog's combo boxes list these items in order and map SelectedIndex
    /// back through these arrays, so an unknown stored value shows as the first entry.
    /// </summary>
    private static readonly string[] Actions = ["move", "read", "star", "junk", "trash"];

    /// <summary>A button of the filter boxes' size.</summary>
    internal static Button Button(string text) =>
        new() { Content = text, Padding = new(12, 6) };

    /// <summary>The rule dialog itself: its fields, what a click does to the conditions, and saving.</summary>
    private static async Task<List<MailRule>?> Sheet(Window owner, MailRule? rule, List<MailFolder> folders,
        Func<string, List<MailRuleCondition>, MailRuleAction, Task<List<MailRule>>> save)
    {
        // This stays null unless a save succeeds, which is what Sheet returns after a cancel or a
        // window close.
        List<MailRule>? result = null;
        var win = new Window { Title = rule == null ? L.T("app.mailRules.newRule") : L.T("app.mailRules.rule"), Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        var name = new TextBox { Text = rule?.Name ?? "", PlaceholderText = L.T("mail.rules.form.namePlaceholder") };
        // A new rule starts with one empty "from" condition. ToList gives the dialog its own list,
        // so adding, removing or replacing conditions leaves rule.Conditions untouched.
        var conditions = (rule?.Conditions ?? [new MailRuleCondition("from", "")]).ToList();
        var actionType = rule?.Action.Type ?? "move";
        var actionFolder = rule?.Action.Folder ?? "";
        // Custom folders are those with no special role. When there are none and the action is a
        // move, Validate shows the makeFirst hint.
        var custom = folders.Where(f => f.Special == null).ToList();
        // The first entry has an empty path, and choosing it leaves actionFolder empty, which
        // Valid rejects for a move. After it come the custom folders by full name, then the
        // special folders other than trash and junk under their plain Name.
        var folderOptions = new List<(string Path, string Label)> { ("", L.T("mail.rules.form.chooseFolder")) };
        folderOptions.AddRange(custom.Select(f => (f.Path, f.FullName ?? f.Name)));
        folderOptions.AddRange(folders.Where(f => f.Special != null && f.Special != "trash" && f.Special != "junk").Select(f => (f.Path, f.Name)));

        var condBox = new StackPanel { Spacing = 8 };
        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var makeFirst = new TextBlock { Text = L.T("mail.rules.form.makeFolderFirst"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap };
        var err = new TextBlock { Foreground = Pal.Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var saveButton = new Button { Content = L.T("mail.rules.form.save"), Background = Pal.Accent, Foreground = Brushes.White, IsDefault = true };
        var cancel = new Button { Content = L.T("common.cancel"), IsCancel = true };
        // A rule is valid when at least one condition has non-blank text and, for a move, a folder
        // is chosen. Conditions ("from", "  ") and ("subject", "sale") with action "read" pass,
        // but "move" with an empty folder does not.
        bool Valid() => conditions.Any(c => c.Contains.Trim().Length > 0) && (actionType != "move" || actionFolder.Length > 0);
        void Validate()
        {
            saveButton.IsEnabled = Valid();
            makeFirst.IsVisible = actionType == "move" && custom.Count == 0;
        }

        /// <summary>The conditions stack, each with a remove when there are several, and an add on the end.</summary>
        void RenderConditions()
        {
            condBox.Children.Clear();
            for (var i = 0; i < conditions.Count; i++)
            {
                // The loop variable is shared across iterations, so each row copies its own index
                // for its closures to keep.
                var idx = i;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                if (i > 0) row.Children.Add(new TextBlock { Text = L.T("mail.rules.form.and"), FontSize = 13, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
                var field = new ComboBox
                {
                    ItemsSource = Fields.Select(f => L.T("mail.rules.field." + f)).ToList(),
                    SelectedIndex = Math.Max(0, Array.IndexOf(Fields, conditions[idx].Field)),
                    Width = 120
                };
                var text = new TextBox
                {
                    Text = conditions[idx].Contains,
                    PlaceholderText = conditions[idx].Field == "subject" ? L.T("mail.rules.form.subjectExample") : "@supplier.com",
                    Width = i > 0 ? 210 : 250
                };
                // Changing the field only swaps the placeholder and the stored field. Validity
                // depends on text and action alone, so there is no Validate call here.
                field.SelectionChanged += (_, _) => { conditions[idx] = conditions[idx] with { Field = Fields[Math.Max(0, field.SelectedIndex)] }; text.PlaceholderText = conditions[idx].Field == "subject" ? L.T("mail.rules.form.subjectExample") : "@supplier.com"; };
                // Each keystroke replaces the condition record with the new text and rechecks
                // validity. The row is not rebuilt, so the text box keeps focus.
                text.TextChanged += (_, _) => { conditions[idx] = conditions[idx] with { Contains = text.Text ?? "" }; Validate(); };
                row.Children.Add(field);
                row.Children.Add(new TextBlock { Text = L.T("mail.rules.form.contains"), FontSize = 13, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(text);
                if (conditions.Count > 1)
                {
                    var remove = new Button { Content = Icons.Get("x", 12, Pal.Gray400, 3), Background = Brushes.Transparent, BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Center };
                    ToolTip.SetTip(remove, L.T("mail.rules.form.removeCondition"));
                    // Removing a condition redraws every row, because later rows' indices shift
                    // down by one and the new first row loses its "and".
                    remove.Click += (_, _) => { conditions.RemoveAt(idx); RenderConditions(); Validate(); };
                    row.Children.Add(remove);
                }
                condBox.Children.Add(row);
            }
            // A rule can have at most five conditions, and the add link is gone at five.
            if (conditions.Count < 5)
            {
                var add = new Button { Content = new TextBlock { Text = L.T("mail.rules.form.addCondition"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText }, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0) };
                // A new condition defaults to subject with empty text. Empty text cannot change
                // Valid's answer, so Validate is not called.
                add.Click += (_, _) => { conditions.Add(new MailRuleCondition("subject", "")); RenderConditions(); };
                condBox.Children.Add(add);
            }
        }

        /// <summary>Then: what a matching message does, the folder list alongside when it moves. A folder that is no longer in the list shows the "choose folder" entry.</summary>
        void RenderAction()
        {
            actionRow.Children.Clear();
            actionRow.Children.Add(new TextBlock { Text = L.T("mail.rules.form.then"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700, VerticalAlignment = VerticalAlignment.Center });
            // An unknown stored action type shows as the first entry, "move".
            var kind = new ComboBox { ItemsSource = Actions.Select(a => L.T("mail.rules.action." + a)).ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Actions, actionType)), Width = 180 };
            // Redrawing the row adds or removes the folder box. actionFolder keeps its value while
            // another action is chosen, so switching back to move restores it.
            kind.SelectionChanged += (_, _) => { actionType = Actions[Math.Max(0, kind.SelectedIndex)]; RenderAction(); Validate(); };
            actionRow.Children.Add(kind);
            if (actionType == "move")
            {
                // A saved path missing from folderOptions gives -1, which shows as the
                // choose-folder entry. actionFolder itself changes only when a selection is made.
                var f = new ComboBox { ItemsSource = folderOptions.Select(o => o.Label).ToList(), SelectedIndex = Math.Max(0, folderOptions.FindIndex(o => o.Path == actionFolder)), MinWidth = 200 };
                f.SelectionChanged += (_, _) => { actionFolder = folderOptions[Math.Max(0, f.SelectedIndex)].Path; Validate(); };
                actionRow.Children.Add(f);
            }
        }
        RenderConditions();
        RenderAction();
        cancel.Click += (_, _) => win.Close();
        saveButton.Click += async (_, _) =>
        {
            // Saving is disabled during the call so the same draft cannot be sent twice. On
            // failure the dialog stays open with the message and the button is re-enabled
            // according to Valid.
            saveButton.IsEnabled = false;
            err.IsVisible = false;
            try
            {
                // The name is trimmed, the folder is sent only for a move and as null otherwise,
                // and the conditions go as edited, including blank ones.
                var stood = await save((name.Text ?? "").Trim(), conditions, new MailRuleAction(actionType, actionType == "move" ? actionFolder : null));
                result = stood;
                win.Close();
            }
            catch (Exception e)
            {
                err.Text = e.Message;
                err.IsVisible = true;
                saveButton.IsEnabled = Valid();
            }
        };

        // This sets the starting state, so a fresh rule opens with saving disabled because its
        // only condition is empty.
        Validate();

        win.Content = new StackPanel
        {
            Margin = new(20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = win.Title, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                new StackPanel
                {
                    Spacing = 6,
                    Children = { new TextBlock { Text = L.T("common.name"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 }, name }
                },
                new TextBlock { Text = L.T("mail.rules.form.when"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                condBox,
                actionRow,
                makeFirst,
                err,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, saveButton }
                }
            }
        };
        // ShowDialog waits until the window closes, whether by save, cancel or the close button,
        // and result is read only after that.
        await win.ShowDialog(owner);
        return result;
    }
}
