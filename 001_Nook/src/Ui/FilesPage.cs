/*
 * Shows the Files page: a grid of per-conversation folders and, once one is chosen, a paged,
 * filterable list of that conversation's files or of every file. FilesPage keeps the folder list
 * and the `open` selection, and each change rebuilds the whole tree through Draw. Opening a folder
 * hands off to the nested FileList, which keeps its own kind filter, search text, paging cursor
 * and view mode. FileList loads pages from Store.Files, groups them by month, and draws them as
 * rows or tiles. Rows and tiles open, download or jump to a file's message through Store and the
 * goTo callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>The Files page. Either the folder list, or one folder open with all its files.</summary>
public class FilesPage : UserControl
{
    private readonly Store store;
    private readonly Action<Message> goTo;
    /// <summary>
    /// Null until the first Load finishes, and Draw shows a spinner in that state; after a failed
    /// load it becomes an empty list, so the empty-group message shows instead.
    /// </summary>
    private List<FileFolder> folders;
    /// <summary>
    /// Which tab is active: "people" lists only direct-message folders and "channels" only the
    /// rest, as the filter in Draw tests IsDM against this value.
    /// </summary>
    private string group = "people";
    private int? open;  // null for the list, -1 for all, else the channel id
    /// <summary>
    /// One search box kept for the page's whole life, so its text and focus survive every redraw;
    /// Draw detaches it from the previous tree before placing it again.
    /// </summary>
    private readonly TextBox query = new TextBox { FontSize = 14 };

    public FilesPage(Store store, Action<Message> goTo)
    {
        this.store = store;
        this.goTo = goTo;
        // Each keystroke redraws at once with no server call, because the folder filter runs only
        // on the already loaded list.
        query.TextChanged += (_, _) => Draw();
        // Draws first, with folders still null, so the spinner shows while Load waits on the
        // store.
        Draw();
        Load();
    }

    private async void Load()
    {
        // Any failure is swallowed and turned into an empty list, so the page shows its empty
        // message rather than spinning forever.
        try { folders = await store.FileFolders(); } catch { folders = new List<FileFolder>(); }
        Draw();
    }

    /// <summary>
    /// Direct messages are named by the store's title for the conversation, other channels by "#"
    /// plus their name; folder cards and the open header use this same label.
    /// </summary>
    private string Where(Channel c) => c.IsDM ? store.Title(c) : "#" + c.Name;

    private void Draw()
    {
        var root = new DockPanel { Background = Pal.Surface };
        // A non-null `open` means one folder is shown: -1 stands for all files, any other value is
        // a channel id.
        if (open is int id)
        {
            var back = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6), CornerRadius = new CornerRadius(6) };
            back.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children =
            {
                Icons.Get("chevron-left", 14, Pal.Gray600),
                new TextBlock { Text = L.T("files.title"), FontSize = 14, FontWeight = FontWeight.Medium, Foreground = Pal.Gray600 },
            }};
            back.Click += (_, _) => { open = null; Draw(); };
            // Falls back to the plain page title when the id is no longer in store.Channels, so a
            // removed channel still gets a header.
            var name = id == -1 ? L.T("files.all") : store.Channels.TryGetValue(id, out var ch) ? Where(ch) : L.T("files.title");
            var header = new Border
            {
                Height = 56, Padding = new Thickness(12, 0),
                BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        back,
                        new TextBlock { Text = "/", Foreground = Pal.Gray300, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = name, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // Maps -1 to a null channel id, which makes FileList fetch files from every channel;
            // false marks it as outside a chat, so rows offer the show-in-chat button.
            root.Children.Add(new FileList(store, id == -1 ? null : id, false, goTo));
            // Returns early so none of the folder-list layout below is built while a folder is
            // open.
            Content = root;
            return;
        }

        var title = new Button { Background = Pal.Surface, BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 4), VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = L.T("files.all"), FontSize = 13, Foreground = Pal.Gray800 } };
        title.Click += (_, _) => { open = -1; Draw(); };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            Icons.Get("files", 18, Pal.Gray500),
            new TextBlock { Text = L.T("files.title"), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center },
        }};
        // The count is the sum over all loaded folders, not only those matching the current tab or
        // search.
        if (folders != null) head.Children.Add(new TextBlock { Text = L.T("files.count", ("count", folders.Sum(f => f.Count))), FontSize = 14, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
        var bar = new DockPanel();
        DockPanel.SetDock(title, Dock.Right);
        bar.Children.Add(title); bar.Children.Add(head);
        var top = new Border { Height = 56, Padding = new Thickness(20, 0), BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var t in new[] { ("people", L.T("files.group.people")), ("channels", L.T("files.group.channels")) })
        {
            var b = new Button { Content = new TextBlock { Text = t.Item2, FontSize = 13, FontWeight = group == t.Item1 ? FontWeight.SemiBold : FontWeight.Normal, Foreground = group == t.Item1 ? Pal.Gray900 : Pal.Gray600 },
                Background = group == t.Item1 ? Pal.Surface : Pal.Gray100, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
                CornerRadius = t.Item1 == "people" ? new CornerRadius(6, 0, 0, 6) : new CornerRadius(0, 6, 6, 0), Padding = new Thickness(12, 4) };
            // Copies the tuple key into a local so each button's click handler holds its own tab
            // value.
            var g = t.Item1;
            b.Click += (_, _) => { group = g; Draw(); };
            tabs.Children.Add(b);
        }
        query.PlaceholderText = group == "people" ? L.T("files.findPerson") : L.T("files.findChannel");
        // Focus has to be read before the box is removed, since leaving the old tree drops it.
        var hadFocus = query.IsFocused;
        // An Avalonia control can have only one parent, so the box is detached from the old filter
        // panel before it is added to the new one.
        if (query.Parent is Panel p) p.Children.Remove(query);
        var filters = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Left);
        tabs.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(tabs);
        filters.Children.Add(query);

        var list = new StackPanel { Spacing = 16, Margin = new Thickness(20), MaxWidth = 1000 };
        list.Children.Add(filters);
        // Null text counts as empty; surrounding spaces are trimmed, so a query of only spaces
        // filters nothing.
        var q = query.Text?.Trim() ?? "";
        // Pairs each folder with its channel and drops folders whose channel is not in
        // store.Channels. It keeps those that fit the active tab and whose store title contains
        // the query, ignoring case. For example, with tab "channels" and query "des", a folder
        // titled "Design" stays and a DM folder is dropped.
        var mine = (folders ?? new List<FileFolder>()).Select(f => (f, c: store.Channels.GetValueOrDefault(f.ChannelId)))
            .Where(x => x.c != null && (group == "people") == x.c.IsDM && (q.Length == 0 || store.Title(x.c).Contains(q, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // While folders is null, `mine` is empty; this check runs first so the spinner shows
        // instead of the empty message.
        if (folders == null)
        {
            list.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 140, Margin = new Thickness(40) });
        }
        else if (mine.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = group == "people" ? L.T("files.emptyPeople") : L.T("files.emptyChannels"),
                Foreground = Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(40) });
        }
        // The wrap panel is added even when empty, so the layout is the same in every state.
        var grid = new WrapPanel();
        foreach (var (f, c) in mine) grid.Children.Add(Folder(f, c));
        list.Children.Add(grid);
        root.Children.Add(new ScrollViewer { Content = list });
        Content = root;
        // Focus is posted to the dispatcher so it runs after the new tree is attached; calling
        // Focus straight away would target a control not yet shown.
        if (hadFocus) Dispatcher.UIThread.Post(() => query.Focus());
    }

    /// <summary>One folder on the files list, named after the person or channel it belongs to.</summary>
    private Control Folder(FileFolder f, Channel c)
    {
        // Members other than the signed-in user; if Me is null, nothing is excluded.
        var others = c.MemberIds.Where(id => id != store.Me?.Id).ToList();
        // A real avatar is used only for a DM with exactly one other member whose user record is
        // loaded. Group DMs, channels and unknown users get a tinted square with an icon: a
        // message icon for DMs, a lock for private channels, otherwise a files icon.
        Control avatar = c.IsDM && others.Count == 1 && store.Users.GetValueOrDefault(others[0]) is { } u
            ? Avatar.Make(store, u, 44)
            : new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(10), Background = Pal.AccentSoft,
                Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = Icons.Get(c.IsDM ? "messages-square" : c.Kind == "private" ? "lock" : "files", 20, Pal.AccentText) } };
        avatar.Margin = new Thickness(0, 0, 12, 0);
        var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            new TextBlock { Text = Where(c), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
            new TextBlock { Text = L.T("files.count", ("count", f.Count)) + " · " + FileList.Size(f.Size), FontSize = 12, Foreground = Pal.Gray500 },
        }};
        // The last-activity line is added only when the folder reports a time.
        if (f.LastAt is { } at)
            info.Children.Add(new TextBlock { Text = L.T("files.last", ("when", Health.Ago(at))), FontSize = 11, Foreground = Pal.Gray400 });
        var body = new DockPanel();
        DockPanel.SetDock(avatar, Dock.Left);
        body.Children.Add(avatar); body.Children.Add(info);
        var b = new Button
        {
            Content = body, Width = 230, Margin = new Thickness(0, 0, 12, 12),
            Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12), HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // On hover the border takes the accent colour at 40% opacity; leaving restores the normal
        // line brush.
        b.PointerEntered += (_, _) => b.BorderBrush = new SolidColorBrush(((SolidColorBrush)Pal.Accent).Color, 0.4);
        b.PointerExited += (_, _) => b.BorderBrush = Pal.Line;
        // The channel id is copied out so the click handler opens this folder's list by setting
        // `open` and redrawing.
        var id = c.Id;
        b.Click += (_, _) => { open = id; Draw(); };
        return b;
    }

    /// <summary>A file list: serves one channel's files, or every file when no channel is given.</summary>
    public class FileList : UserControl
    {
        private readonly Store store;
        /// <summary>
        /// Null means the list spans every channel; rows then also name the channel each file came
        /// from.
        /// </summary>
        private readonly int? channelId;
        private readonly bool inChat;
        private readonly Action<Message> goTo;
        /// <summary>
        /// Empty string means no kind filter; other values are the keys offered in Bar and are
        /// passed straight to Store.Files.
        /// </summary>
        private string kind = "";
        private bool grid;
        private List<FileItem> files;
        /// <summary>
        /// Paging cursor from the last page; null means no more pages, which stops scroll loading
        /// and hides the bottom spinner.
        /// </summary>
        private string next;
        /// <summary>
        /// Set while a fetch is in flight, so scrolling near the end does not start a second "more"
        /// request.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Counts Load calls; a response whose number is no longer current is dropped, so a slow
        /// old query cannot overwrite newer results.
        /// </summary>
        private int version;
        private readonly TextBox query = new TextBox { PlaceholderText = L.T("files.findFile"), FontSize = 14 };
        private readonly StackPanel kinds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel views = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel body = new StackPanel { Spacing = 18, Margin = new Thickness(16), MaxWidth = 1000 };
        private readonly ScrollViewer scroll = new ScrollViewer();

        public FileList(Store store, int? channelId, bool inChat, Action<Message> goTo)
        {
            this.store = store;
            this.channelId = channelId;
            this.inChat = inChat;
            this.goTo = goTo;
            // Holds the pending debounce timer shared by all keystrokes.
            IDisposable wait = null;
            query.TextChanged += (_, _) =>
            {
                // Cancels the previous timer, so typing "report" quickly runs one search 250 ms
                // after the last key rather than six.
                wait?.Dispose();
                wait = DispatcherTimer.RunOnce(() => Load(false), TimeSpan.FromMilliseconds(250));
            };
            var bar = new DockPanel { Margin = new Thickness(16, 10) };
            DockPanel.SetDock(kinds, Dock.Left);
            kinds.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(views, Dock.Right);
            views.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(kinds); bar.Children.Add(views); bar.Children.Add(query);
            scroll.Content = body;
            scroll.ScrollChanged += (_, _) =>
            {
                // Asks for the next page once the scroll offset is within 300 pixels of the
                // bottom. For example, with extent 2000 and viewport 600, loading starts when the
                // offset passes 1100.
                if (next != null && !loading && scroll.Offset.Y > scroll.Extent.Height - scroll.Viewport.Height - 300)
                    Load(true);
            };
            var page = new DockPanel { Background = Pal.Surface };
            var top = new Border { BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
            DockPanel.SetDock(top, Dock.Top);
            page.Children.Add(top);
            page.Children.Add(scroll);
            Content = page;
            // Bar has to run before Load, since Load reads `kind`, which Bar's buttons set.
            Bar();
            Load(false);
        }

        private void Bar()
        {
            // Both button rows are cleared and rebuilt on every change so the highlighted choice
            // follows `kind` and `grid`.
            kinds.Children.Clear();
            foreach (var (key, label) in new[] { ("", L.T("files.kind.all")), ("images", L.T("files.kind.images")), ("docs", L.T("files.kind.docs")), ("media", L.T("files.kind.media")), ("other", L.T("files.kind.misc")) })
            {
                var option = new Button
                {
                    Content = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Medium, Foreground = kind == key ? Brushes.White : Pal.Gray600 },
                    Background = kind == key ? Pal.Accent : Pal.Side, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 4),
                };
                var k = key;
                // Picking a kind also sets the view: "images" switches to tiles and any other kind
                // back to rows. It then reloads from the first page.
                option.Click += (_, _) => { kind = k; grid = k == "images"; Bar(); Load(false); };
                kinds.Children.Add(option);
            }
            views.Children.Clear();
            foreach (var (forGrid, icon) in new[] { (false, "list"), (true, "layout-grid") })
            {
                var option = new Button
                {
                    Content = Icons.Get(icon, 14, grid == forGrid ? Pal.Gray900 : Pal.Gray500),
                    Background = grid == forGrid ? Pal.Surface : Pal.Gray100, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
                    CornerRadius = forGrid ? new CornerRadius(0, 6, 6, 0) : new CornerRadius(6, 0, 0, 6), Padding = new Thickness(10, 5),
                };
                var g = forGrid;
                // Changing the view only redraws the loaded files; no request is made.
                option.Click += (_, _) => { grid = g; Bar(); Draw(); };
                views.Children.Add(option);
            }
        }

        private async void Load(bool more)
        {
            // Only "more" requests are skipped while busy; a fresh load always goes ahead and
            // makes any older request stale by bumping `version`.
            if (loading && more) return;
            loading = true;
            var v = ++version;
            // A fresh load clears the results and cursor first, so the spinner shows and an old
            // cursor is never sent with a new filter.
            if (!more) { files = null; next = null; Draw(); }
            try
            {
                // Passes the cursor only when appending; a fresh load starts from the first page.
                var page = await store.Files(channelId, kind, query.Text?.Trim() ?? "", more ? next : null);
                // A newer Load has started since this one began; its results win, so this response
                // is dropped without drawing.
                if (v != version) return;
                // A fresh load replaces the list and "more" appends to it. For example, 50 loaded
                // files plus a 50-file page gives 100, kept in server order.
                files = (!more ? new List<FileItem>() : files ?? new List<FileItem>()).Concat(page.Files).ToList();
                next = page.Next;
            }
            catch { files ??= new List<FileItem>(); }
            finally { if (v == version) loading = false; }
            Draw();
        }

        private void Draw()
        {
            body.Children.Clear();
            // Null means a fresh load is in flight, so only the spinner is shown.
            if (files == null)
            {
                body.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 140, Margin = new Thickness(40) });
                return;
            }
            // With nothing in the box and no kind filter, the plain empty message is shown;
            // otherwise the message says nothing matched.
            if (files.Count == 0)
                body.Children.Add(new TextBlock { Text = (query.Text ?? "").Length == 0 && kind.Length == 0 ? L.T("files.empty") : L.T("files.noFilesMatch"),
                    Foreground = Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(40) });
            // Groups by month and year of the local creation time, in the order each month first
            // appears in the list. Files from 3 May and 28 April fall into two groups.
            foreach (var group in files.GroupBy(f => L.Date(Local(f.CreatedAt), "MMMM yyyy")))
            {
                var groupStack = new StackPanel { Spacing = 8 };
                groupStack.Children.Add(new TextBlock { Text = group.Key.ToUpper(L.Culture), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 });
                if (grid)
                {
                    var wrap = new WrapPanel();
                    foreach (var f in group) wrap.Children.Add(Tile(f));
                    groupStack.Children.Add(wrap);
                }
                else
                {
                    var listStack = new StackPanel();
                    foreach (var f in group) listStack.Children.Add(Row(f));
                    groupStack.Children.Add(new Border { Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = listStack });
                }
                body.Children.Add(groupStack);
            }
            // The bottom spinner shows whenever another page exists; scrolling near it triggers
            // the next load.
            if (next != null)
                body.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 100, HorizontalAlignment = HorizontalAlignment.Center });
        }

        /// <summary>
        /// Creation times are Unix milliseconds, converted to the machine's local time so month
        /// groups and row dates follow the user's clock.
        /// </summary>
        private static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

        /// <summary>
        /// Under 1024 bytes shows bytes, under 1 MiB shows whole KB (integer division, so 1536
        /// bytes is "1"), otherwise MB with one decimal (2621440 bytes is "2.5").
        /// </summary>
        public static string Size(long b) => b < 1024 ? L.T("format.size.bytes", ("size", b)) : b < 1048576 ? L.T("format.size.kb", ("size", b / 1024)) : L.T("format.size.mb", ("size", (b / 1048576.0).ToString("0.0", L.Culture)));

        /// <summary>An image file's own picture, at the given size. Anything else gets its kind's badge.</summary>
        private Control Thumb(FileItem f, double? size)
        {
            // HEIC files fall through to the badge even when marked as images, so no decode of
            // them is tried.
            if (f.Info.IsImage && !f.Name.EndsWith(".heic", StringComparison.OrdinalIgnoreCase))
            {
                var img = new Image { Stretch = Stretch.UniformToFill };
                // With no size the image has no fixed dimensions and fills its container, as in
                // grid tiles.
                if (size is { } s) { img.Width = s; img.Height = s; }
                // Starts the byte download without awaiting, so the row or tile appears at once
                // and the picture fills in later.
                store.Api.Bytes(store.FilePath(f.Id, false)).ContinueWith(t =>
                {
                    // A failed or cancelled fetch leaves the image empty over the grey background.
                    if (!t.IsCompletedSuccessfully) return;
                    // The continuation may run off the UI thread, so the bitmap is set through the
                    // dispatcher.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Bytes that fail to decode are ignored, leaving the placeholder
                        // background.
                        try { img.Source = new Bitmap(new MemoryStream(t.Result)); } catch { }
                    });
                });
                return new Border { CornerRadius = new CornerRadius(size == null ? 0 : 6), ClipToBounds = true, Background = Pal.Side, Child = img };
            }
            return Badge(f.Name, size ?? 40);
        }

        public static Control Badge(string name, double size)
        {
            // Takes the extension without its dot, in lower case; a name with no extension gives
            // an empty string.
            var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            // Known families get a fixed colour and label. Anything else shows its own extension,
            // cut to four letters and upper-cased ("markdown" gives "MARK"), or "FILE" when there
            // is none.
            var (color, label) = ext switch
            {
                "doc" or "docx" => ("#2563eb", "DOC"),
                "ppt" or "pptx" => ("#ea580c", "PPT"),
                "pdf" => ("#dc2626", "PDF"),
                "zip" or "rar" or "7z" => ("#6b7280", "ZIP"),
                "xls" or "xlsx" or "xlsm" or "csv" or "tsv" or "ods" => ("#16a34a", "XLS"),
                _ => ("#5b4bdb", (ext.Length == 0 ? "FILE" : ext.Length > 4 ? ext.Substring(0, 4) : ext).ToUpperInvariant()),
            };
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.Parse(color), 1),
                Child = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
        }

        /// <summary>Open a file with whatever handles it on this computer.</summary>
        private void Open(FileItem f) => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(new Uri(store.Api.Base, store.FilePath(f.Id, false)));

        /// <summary>Save a file where the user picks.</summary>
        private async void Download(FileItem f)
        {
            // With no window there is no storage provider, so the download is abandoned quietly.
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;
            try
            {
                var dest = await storage.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = f.Name });
                // A cancelled picker returns null; the method returns before any bytes are
                // fetched.
                if (dest == null) return;
                // Uses the other variant of FilePath from the one Open and Thumb use.
                var bytes = await store.Api.Bytes(store.FilePath(f.Id, true));
                await using var s = await dest.OpenWriteAsync();
                await s.WriteAsync(bytes);
            }
            catch (Exception e) { store.Report(e); }
        }

        private Control Row(FileItem f)
        {
            var open = new Button { Content = Thumb(f, 40), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0, 0, 12, 0) };
            open.Click += (_, _) => Open(f);
            var name = new Button { Content = new TextBlock { Text = f.Name, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            name.Click += (_, _) => Open(f);
            var who = store.NameOf(f.UserId, null);
            // Names the channel or DM only when the list spans all channels; inside one channel
            // the uploader's name is enough.
            var where = !channelId.HasValue && store.Channels.TryGetValue(f.ChannelId, out var c) ? L.T("files.byIn", ("name", who), ("where", c.IsDM ? store.Title(c) : "#" + c.Name)) : who;
            var detail = new TextBlock { Text = $"{where} · {L.Date(Local(f.CreatedAt), "d MMM")} · {Size(f.Size)}", FontSize = 12, Foreground = Pal.Gray500, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            var download = new Button { Content = Icons.Get("download", 16, Pal.Gray400), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(download, L.T("common.download"));
            download.Click += (_, _) => Download(f);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            Button show = null;
            if (!inChat)
            {
                // The show-in-chat button starts invisible and only appears while the pointer is
                // over the row.
                show = new Button { Content = new TextBlock { Text = L.T("files.showInChat"), FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Pal.Gray500 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Opacity = 0, VerticalAlignment = VerticalAlignment.Center };
                // Does nothing for files with no message id. Otherwise it builds a minimal Message
                // with only ids, parent and time set, enough for goTo to find the message in its
                // channel.
                show.Click += (_, _) => { if (f.MessageId is { } m) goTo(new Message(m, f.ChannelId, f.UserId, f.ParentId, "", f.CreatedAt, null, null, null, "", null, null, null, [], [], null)); };
                actions.Children.Add(show);
            }
            actions.Children.Add(download);
            var rowBody = new DockPanel();
            // The thumbnail docks left and the actions right, so the name and detail stack takes
            // the remaining width and trims with an ellipsis.
            DockPanel.SetDock(open, Dock.Left);
            DockPanel.SetDock(actions, Dock.Right);
            rowBody.Children.Add(open);
            rowBody.Children.Add(actions);
            rowBody.Children.Add(new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { name, detail } });
            var holder = new Border { Padding = new Thickness(12, 8), BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent, Child = rowBody };
            // A transparent background is set up front so the whole row, not only its text,
            // receives pointer events for the hover effect.
            holder.PointerEntered += (_, _) => { holder.Background = Pal.Gray50; if (show != null) show.Opacity = 1; };
            holder.PointerExited += (_, _) => { holder.Background = Brushes.Transparent; if (show != null) show.Opacity = 0; };
            return holder;
        }

        private Control Tile(FileItem f)
        {
            var b = new Button
            {
                Width = 140, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(0),
                Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
            };
            var body = new StackPanel { Children =
            {
                new Border { Height = 130, ClipToBounds = true, Background = Pal.Side, Child = f.Info.IsImage ? Thumb(f, null) : new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = Badge(f.Name, 40) } },
                new TextBlock { Text = f.Name, FontSize = 12, Foreground = Pal.Gray700, Margin = new Thickness(8, 6), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
            }};
            b.Content = body;
            // The tooltip gives the full name, which the tile may cut off, together with the
            // uploader's name.
            ToolTip.SetTip(b, f.Name + " · " + store.NameOf(f.UserId, null));
            b.Click += (_, _) => Open(f);
            return b;
        }
    }
}
