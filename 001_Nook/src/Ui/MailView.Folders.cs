/*
 * Builds the folder sidebar and the message list of the mail view. DrawSide turns each account's
 * folder tree into buttons, and a click goes to OpenFolder, which resets search and selection,
 * redraws the sidebar and reloads the list through LoadList. Creating, renaming and deleting a
 * folder go through the store and then ReloadFolders, and the view reopens a folder when the open
 * one's path has changed. LoadList fills the shared items list, Threads groups it into
 * conversations for DrawList, and DrawEmptyBar adds an empty-folder action for trash and junk. The
 * shared state is account, folder, search, selected, picked, page, hasMore and loading.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MailView : UserControl
{
    private void DrawSide()
    {
        // The sidebar is rebuilt from scratch on every call, so clearing first keeps repeated
        // redraws from stacking duplicate rows.
        side.Children.Clear();
        foreach (var a in accounts)
        {
            // An account whose tree is not loaded yet gets an empty list, so only its header (and
            // any error) shows and no new-folder button appears.
            var tree = folders.GetValueOrDefault(a.Id) ?? [];
            side.Children.Add(new TextBlock
            {
                Text = a.Email, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.SideMuted,
                Margin = new Thickness(6, 8, 6, 2), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (a.LastError is not null)
            {
                side.Children.Add(new TextBlock
                {
                    Text = a.LastError, FontSize = 11, Foreground = Pal.Red, Margin = new Thickness(6, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            foreach (var f in tree)
            {
                // A row is highlighted only when both the account id and the path match the open
                // folder, so same-named folders in different accounts stay distinct.
                bool on = account == a.Id && folder == f.Path;
                var row = new DockPanel();
                // The pattern also covers a null count: a null or zero unseen count shows no
                // badge.
                if (f.Unseen is > 0)
                {
                    var badge = new TextBlock
                    {
                        Text = f.Unseen.ToString(), FontSize = 12, FontWeight = FontWeight.Bold,
                        Foreground = Pal.SideActiveText, VerticalAlignment = VerticalAlignment.Center,
                    };
                    // Docked children go in before the last, undocked child, so the badge sits
                    // right, the icon left, and the name fills the rest.
                    DockPanel.SetDock(badge, Dock.Right);
                    row.Children.Add(badge);
                }
                var icon = Icons.Get(Symbol(f.Special), 15, on ? Pal.SideActiveText : Pal.SideMuted, 2.0);
                icon.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
                // The inbox gets a localized label instead of its server name, and other folders
                // show FullName, falling back to Name.
                row.Children.Add(new TextBlock
                {
                    Text = f.Special == "inbox" ? L.T("mail.folders.inbox") : f.FullName ?? f.Name,
                    FontSize = 14, Foreground = on ? Pal.SideActiveText : Pal.SideText,
                    FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                });
                var btn = new Button
                {
                    Content = row,
                    Background = on ? Pal.SideActive : Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 5),
                    CornerRadius = new CornerRadius(8),
                };
                var acc = a; var folderRef = f;
                // The handler passes the folder's Path, which is the key that OpenFolder and the
                // highlight check compare.
                btn.Click += async (_, _) => await OpenFolder(acc.Id, folderRef.Path);
                // Standardowe foldery (Inbox / Gwiazdkowe / Drafts / Sent / Archive / Spam /
                // Trash) nie maja menu — zmiana nazwy / usuniecie byloby walka z serwerem.
                if (f.Special is null)
                {
                    var menu = new ContextMenu();
                    var ren = new MenuItem { Header = L.T("app.mail.renameFolder") };
                    // The menu handlers receive the whole account and folder records, because
                    // rename and delete need the name, the path and the email.
                    ren.Click += async (_, _) => await RenameFolder(acc, folderRef);
                    var del = new MenuItem { Header = L.T("app.mail.deleteFolder"), Foreground = Pal.Red };
                    del.Click += async (_, _) => await DeleteFolder(acc, folderRef);
                    menu.Items.Add(ren);
                    menu.Items.Add(del);
                    btn.ContextMenu = menu;
                }
                side.Children.Add(btn);
            }

            // Nowy folder — pod drzewem konta, gdy drzewo jest wczytane.
            if (tree.Count > 0)
            {
                // This row offers folder creation for this account and is added after the
                // account's folders.
                var nf = new Button
                {
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 5), CornerRadius = new CornerRadius(8),
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(Icons.Get("plus", 15, Pal.SideMuted));
                row.Children.Add(new TextBlock { Text = L.T("mail.view.newFolder"), FontSize = 14, Foreground = Pal.SideMuted });
                nf.Content = row;
                var acc = a;
                nf.Click += async (_, _) => await NewFolder(acc);
                side.Children.Add(nf);
            }
        }
    }

    private async Task OpenFolder(int a, string path)
    {
        // State is set before DrawSide so the highlight moves to the new folder. The search box
        // and selection are cleared so the new list is unfiltered.
        account = a; folder = path; search = ""; searchBox.Text = ""; selected = null;
        picked.Clear(); ShowPick(null);
        DrawSide();
        // Passing false makes LoadList reset page and items rather than append.
        await LoadList(false);
    }

    private async Task NewFolder(MailAccount a)
    {
        // Prompt returns null for cancel, for a missing owner window or for empty text, so null
        // means nothing to do.
        string? name = await Prompt(this, L.T("mail.view.newFolder"), "");
        if (name is null) return;
        // The tree is reloaded only after creation succeeds, and a failure at either step is shown
        // through ShowError.
        try { await store.CreateMailFolder(a.Id, name); await ReloadFolders(a.Id); }
        catch (Exception e) { ShowError(e.Message); }
    }

    private async Task RenameFolder(MailAccount a, MailFolder f)
    {
        string? name = await Prompt(this, L.T("app.mail.renameFolder"), f.Name);
        // An unchanged name skips the server call. The check is against Name, not the displayed
        // FullName.
        if (name is null || name == f.Name) return;
        try
        {
            // The store returns the renamed folder, whose Path is used below to reopen it.
            var renamed = await store.RenameMailFolder(a.Id, f.Path, name);
            await ReloadFolders(a.Id);
            // Otwarta skrzynka z nowego drzewa zniknela (Path jest kluczem); inaczej
            // by wisiala na starej sciezce do nastepnego odswiezenia.
            if (account == a.Id && folder == f.Path) await OpenFolder(a.Id, renamed.Path);
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    private async Task DeleteFolder(MailAccount a, MailFolder f)
    {
        // Title and body are joined by a blank line. If the user declines, the method returns
        // before any store call.
        if (!await Dialogs.Confirm(this, L.T("app.mail.deleteFolderTitle", ("name", f.Name)) + "\n\n"
                + L.T("app.mail.deleteFolderBody", ("email", a.Email)), L.T("app.mail.deleteFolder"), danger: true))
            return;
        try
        {
            await store.DeleteMailFolder(a.Id, f.Path);
            // If the deleted folder is open, the view switches to INBOX before the tree reloads,
            // so the list never points at a removed path.
            if (account == a.Id && folder == f.Path) await OpenFolder(a.Id, "INBOX");
            await ReloadFolders(a.Id);
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// Maly modal z polem tekstowym (nowy folder / rename — Avalonia nie ma wbudowanego promptu).
    public static async Task<string?> Prompt(Control owner, string title, string initial)
    {
        // The dialog needs an owning Window. Without one it returns null, which callers treat as a
        // cancel.
        if (TopLevel.GetTopLevel(owner) is not Window parent) return null;
        string? result = null;
        var win = new Window { Title = title, Width = 380, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        var name = new TextBox { Text = initial, PlaceholderText = L.T("common.name"), MaxLength = 100 };
        var save = new Button { Content = L.T("common.save"), Background = Pal.Accent, Foreground = Brushes.White,
            IsDefault = true, IsEnabled = initial.Trim().Length > 0 };
        var cancel = new Button { Content = L.T("common.cancel"), IsCancel = true };
        // This keeps Save in step with typing: whitespace-only text disables it.
        name.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        cancel.Click += (_, _) => win.Close();
        // Only Save sets result, trimmed. Cancel, Escape (via IsCancel) and closing the window
        // leave it null.
        save.Click += (_, _) => { result = name.Text?.Trim(); win.Close(); };
        win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children =
        {
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
            name,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancel, save } },
        }};
        // Focusing and selecting all lets the user overtype the old name at once when renaming.
        win.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        await win.ShowDialog(parent);
        // An empty result is folded into null so callers check a single value.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    // --- lista -------------------------------------------------------------

    private int listLoadSeq;

    /// <summary>
    /// A false argument restarts from page 0, and true fetches the next page and appends. Each call
    /// takes a sequence number. For example, if folder A is opened (gen 1) and then folder B (gen
    /// 2), A's late reply sees 1 != 2 and is dropped.
    /// </summary>
    private async Task LoadList(bool more = false)
    {
        // When no account is selected there is nothing to load.
        if (account is not int a) return;
        // Items are cleared before the request, so a fresh load shows an empty list with the
        // loading status.
        if (!more) { page = 0; items.Clear(); }
        loading = true;
        int gen = ++listLoadSeq;
        listStatus.Text = L.T("common.loading"); listStatus.IsVisible = true;
        try
        {
            // The page counter is advanced only after success, so a failed "load older" retries
            // the same page.
            var res = await store.MailMessages(a, folder, more ? page + 1 : 0, search);
            // Only the most recent request may change the list; an older one is dropped.
            if (gen != listLoadSeq) return;
            if (more) page++;
            // Messages whose Uid is already listed are skipped, so a message that moved between
            // pages is not shown twice.
            items.AddRange(res.Messages.Where(m => items.All(x => x.Uid != m.Uid)));
            // A missing HasMore is treated as no further pages.
            hasMore = res.HasMore ?? false;
            // Only a fresh load clears an earlier error. Appending keeps it.
            if (!more) ShowError(null);
        }
        catch (Exception e) { if (gen != listLoadSeq) return; ShowError(e.Message); }
        loading = false;
        // Zaznaczenie i wybrane wiadomosci, ktorych juz nie ma na liscie, odpadaja.
        if (selected is int s && !items.Any(m => m.Uid == s)) { selected = null; ShowPick(null); }
        picked.RemoveWhere(u => !items.Any(m => m.Uid == u));
        DrawList();
    }

    // --- Later (send_later) ----------------------------------------------

    private async Task LoadLater()
    {
        // A failure is swallowed and DrawLater redraws whatever `later` already held.
        try { later = await store.MailScheduled(); } catch { }
        DrawLater();
    }


    /// Grupuje wiadomosci w watki po ThreadId (bez niego — kazda osobno), w kolejnosci pierwszego wystapienia.
    private List<List<MailItem>> Threads()
    {
        // The order list records first appearance, so threads keep the order of the message list.
        var order = new List<string>();
        var map = new Dictionary<string, List<MailItem>>();
        foreach (var m in items)
        {
            // A message without a ThreadId forms its own group, keyed by its uid (uid 42 gives
            // "u42").
            var key = m.ThreadId ?? "u" + m.Uid;
            if (!map.ContainsKey(key)) { order.Add(key); map[key] = []; }
            map[key].Add(m);
        }
        // Each thread is sorted by descending Uid, so for uids 10, 15 and 12 the result is 15, 12,
        // 10, and t[0] is the newest.
        return order.Select(k => map[k].OrderByDescending(m => m.Uid).ToList()).ToList();
    }

    /// Wątek, do którego należy wiadomość o danym uid.
    private List<MailItem> ThreadOf(int uid) =>
        Threads().FirstOrDefault(t => t.Any(m => m.Uid == uid)) ?? items.Where(m => m.Uid == uid).ToList();

    /// Wiadomość reprezentująca wątek na liście: przeczytana, gdy wszystkie są przeczytane,
    /// z gwiazdką, gdy którakolwiek ją ma.
    private static MailItem Summary(List<MailItem> t) => t[0] with
    {
        Seen = t.All(m => m.Seen), Flagged = t.Any(m => m.Flagged),
    };

    /// Uczestnicy wątku w kolejności pierwszego wystąpienia, najwyżej trzech.
    /// Same imiona/loginy — bez domen.
    private static string? Names(List<MailItem> t)
    {
        // A single-message thread shows no participant line.
        if (t.Count < 2) return null;
        var names = new List<string>();
        foreach (var m in t)
        {
            // The display name is used, or the email if the name is empty, cut at the first space
            // or '@'. "First Last" gives "First" and "user@host" gives "user".
            string n = (string.IsNullOrEmpty(m.From?.Name) ? m.From?.Email ?? "?" : m.From!.Name!)
                .Split([' ', '@']).FirstOrDefault(x => x.Length > 0) ?? "?";
            if (!names.Contains(n)) names.Add(n);
        }
        // A line is returned only for two or more distinct senders, so a thread written by one
        // person yields null.
        return names.Count > 1 ? string.Join(", ", names.Take(3)) : null;
    }

    private void DrawList()
    {
        // The list is rebuilt from items on every call, one row per thread.
        list.Children.Clear();
        foreach (var t in Threads())
            list.Children.Add(Row(t));
        // "Load older" is offered only while the server reports more pages and no search is
        // active.
        if (hasMore && search.Length == 0)
        {
            var more = new Button { Content = L.T("mail.view.loadOlder"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12) };
            more.Click += async (_, _) => await LoadList(true);
            list.Children.Add(more);
        }
        // The status text depends on whether a search is active. It is shown only when the list is
        // empty and no load is running.
        listStatus.Text = search.Length > 0 ? L.T("mail.view.nothingFound") : L.T("mail.view.empty");
        listStatus.IsVisible = items.Count == 0 && !loading;
        DrawEmptyBar();
        // After a rebuild the multi-selection panel is restored when more than one message is
        // picked.
        if (picked.Count > 1) ShowPicked();
    }

    /// "Opróżnij kosz" / "Usuń wszystko ze spamu" nad listą, z notką o koncie.
    private void DrawEmptyBar()
    {
        var f = CurrentFolder;
        bool trash = f?.Special == "trash";
        // The bar is cleared unless the folder is trash or junk, the list is non-empty and no
        // search is active. A null folder also clears it.
        if (f?.Special is not ("trash" or "junk") || items.Count == 0 || search.Length > 0)
        {
            emptyBar.Content = null;
            return;
        }
        var btn = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 2),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children =
            {
                Icons.Get("trash-2", 13, Pal.Red),
                new TextBlock { Text = L.T(trash ? "mail.view.emptyTrash" : "mail.view.emptySpam"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Red },
            }}
        };
        btn.Click += async (_, _) =>
        {
            if (!await Dialogs.Confirm(this, L.T(trash ? "mail.view.emptyTrashTitle" : "mail.view.emptySpamTitle") + "\n\n"
                    + L.T(trash ? "mail.view.emptyTrashBody" : "mail.view.emptySpamBody", ("name", f.Name)),
                    L.T(trash ? "mail.view.emptyTrash" : "mail.view.emptySpam"), danger: true))
                return;
            // A failure is reported, but the list is reloaded anyway so it matches the server's
            // state.
            try { await store.EmptyMailFolder(account!.Value, folder); }
            catch (Exception e) { ShowError(e.Message); }
            await LoadList(false);
        };
        // The button docks right, and the account note fills the remaining width to its left.
        DockPanel.SetDock(btn, Dock.Right);
        emptyBar.Content = new Border
        {
            BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel { Margin = new Thickness(12, 6), Children =
            {
                btn,
                new TextBlock
                {
                    Text = L.T(trash ? "mail.view.trashNote" : "mail.view.spamNote", ("email", CurrentEmail)),
                    FontSize = 11, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2, VerticalAlignment = VerticalAlignment.Center,
                },
            }},
        };
    }
}
