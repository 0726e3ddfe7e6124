/*
 * A mail screen built in code as a three-column grid: a rail of accounts and folders, a searchable
 * message list with error, notice and scheduled-send bars above it, and a reader pane. The
 * constructor builds every control, shows the reader placeholder and starts Start without awaiting
 * it. Start loads the accounts from the Store, drops folders and the current account that no
 * longer exist, swaps in an empty state when there are none, and fetches each account's folders
 * before calling DrawSide, LoadList and LoadLater. Fields such as account, folder, page, selected
 * and picked hold the view's state, and the minute timer reads them to decide whether a reload
 * would disturb the reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

// Built-in mail. Account rail, folder list, message list, reader.
public partial class MailView : UserControl
{
    readonly Store store;

    List<MailAccount> accounts = new();
    /// <summary>
    /// Folder lists keyed by account id; Start removes keys for vanished accounts and stores an
    /// empty list when one account's fetch fails, so a present key does not mean the fetch
    /// succeeded.
    /// </summary>
    readonly Dictionary<int, List<MailFolder>> folders = new();

    /// <summary>
    /// Null until Start picks the first account, and set back to null when the account in view
    /// disappears.
    /// </summary>
    int? account;
    /// <summary>
    /// Compared with MailFolder.Path in CurrentFolder, so it must hold the server's path, not a
    /// display name.
    /// </summary>
    string folder = "INBOX";
    List<MailItem> items = new();
    int page = 0;
    bool hasMore = false;
    bool loading = false;
    string search = "";
    int? selected;

    readonly StackPanel side;
    readonly StackPanel list;
    readonly ContentControl reader;
    readonly TextBox searchBox;
    readonly TextBlock errorText;
    readonly TextBlock noticeText;
    readonly ContentControl emptyBar;
    readonly ContentControl laterBox;
    readonly TextBlock listStatus;

    /// <summary>
    /// Kept in a field so Start can switch Content between this grid and EmptyState and back
    /// without rebuilding it.
    /// </summary>
    Control mainGrid;
    readonly ScrollViewer listScroller;

    // Bulk select - the list keeps its own selection apart from "selected".
    readonly HashSet<int> picked = new();
    int? anchor;

    // Scheduled sends waiting for their moment.
    List<MailScheduled> later = new();
    bool laterOpen;

    public MailView(Store store)
    {
        this.store = store;

        searchBox = new TextBox { PlaceholderText = L.T("mail.view.search") };
        // A null box text is stored as an empty search; the reload starts without being awaited.
        searchBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { search = searchBox.Text ?? ""; _ = LoadList(false); } };

        errorText = new TextBlock
        {
            Foreground = Pal.Red, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), IsVisible = false,
        };
        noticeText = new TextBlock
        {
            Foreground = Pal.Gray600, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), IsVisible = false,
        };
        emptyBar = new ContentControl();
        laterBox = new ContentControl();
        listStatus = new TextBlock { Foreground = Pal.Gray500, Margin = new Thickness(30), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        side = new StackPanel { Margin = new Thickness(10), Spacing = 2 };
        list = new StackPanel();
        listScroller = new ScrollViewer { Focusable = true };
        reader = new ContentControl();

        // Left rail - folders and accounts.
        var refresh = IconButton("refresh-cw", L.T("mail.view.refresh"), () => LoadList(), 14);
        var searchRow = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(refresh, Dock.Right);
        refresh.Margin = new Thickness(6, 0, 0, 0);
        searchRow.Children.Add(refresh);
        searchRow.Children.Add(searchBox);

        var compose = new Button
        {
            Background = Pal.Accent, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 8), Margin = new Thickness(10, 10, 10, 0), CornerRadius = new CornerRadius(8),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                Icons.Get("square-pen", 15, Brushes.White),
                new TextBlock { Text = L.T("mail.view.newEmail"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
            } },
        };
        // Opens the built-in composer with empty fields, from the account in view.
        compose.Click += async (_, _) => { if (account is int a) await Compose(a, null, "", "", "", ""); };

        var settings = new Button
        {
            Background = Brushes.Transparent, BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 1, 0, 0), CornerRadius = new CornerRadius(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 11),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                Icons.Get("settings", 13, Pal.Gray600),
                new TextBlock { Text = L.T("mail.view.mailboxes"), FontSize = 13, Foreground = Pal.Gray600 },
            } },
        };
        // Mailboxes gets a callback that reruns Start, so account changes made there repopulate
        // the rail, list and scheduled sends.
        settings.Click += async (_, _) => await Mailboxes.Show(this, store, () => _ = Start());
        DockPanel.SetDock(settings, Dock.Bottom);

        var sideScrollDock = new DockPanel { Background = Pal.Side };
        DockPanel.SetDock(compose, Dock.Top);
        sideScrollDock.Children.Add(compose);
        sideScrollDock.Children.AddRange(new Controls
        {
            settings,
            new ScrollViewer { Content = side },
        });

        // Middle column - search and notes on top, the list fills the rest.
        var listDock = new DockPanel { Background = Pal.Surface };
        var barStack = new StackPanel();
        barStack.Children.Add(new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = searchRow });
        barStack.Children.Add(errorText);
        barStack.Children.Add(noticeText);
        barStack.Children.Add(emptyBar);
        barStack.Children.Add(laterBox);
        DockPanel.SetDock(barStack, Dock.Top);
        listDock.Children.Add(barStack);
        listScroller.Content = new StackPanel { Children = { list, listStatus } };
        listDock.Children.Add(listScroller);
        ListKeys();

        // Fixed widths of 220 for the rail and 360 for the list; the reader takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,360,*") };
        grid.Children.Add(new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = sideScrollDock });
        var middle = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = listDock };
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var read = new Border { Background = Pal.Surface, Child = reader };
        Grid.SetColumn(read, 2);
        grid.Children.Add(read);

        mainGrid = grid;
        Content = mainGrid;

        // The placeholder is set before any data arrives; Start runs without being awaited, so the
        // constructor returns before accounts load.
        ShowPick();
        _ = Start();

        // Re-sync now and then while the view is up, so new mail shows
        // without a manual refresh.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Skip the periodic reload while a message is open, mails are picked or older pages are
        // on the list, so the reader isn't disturbed under the person reading, picking or paging;
        // a list emptied by a move holds no older pages any more.
        timer.Tick += (_, _) => { if (selected == null && picked.Count == 0 && (page == 0 || items.Count == 0)) _ = LoadList(); };
        // The timer only ticks while the view is in the visual tree.
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    /// <summary>
    /// The returned button awaits f from its click handler; size sets the icon size, and the icon
    /// is drawn in gray.
    /// </summary>
    static Button IconButton(string icon, string tip, Func<Task> f, double size = 14)
    {
        var b = new Button
        {
            Content = Icons.Get(icon, size, Pal.Gray600),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(7), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, tip);
        b.Click += async (_, _) => await f();
        return b;
    }

    /// <summary>
    /// A null or empty message hides the bar, so ShowError(null) clears an earlier error.
    /// </summary>
    void ShowError(string? m)
    {
        errorText.Text = m ?? "";
        errorText.IsVisible = !string.IsNullOrEmpty(m);
    }

    /// <summary>
    /// The notice hides after five seconds only if its text is unchanged. For example, notice A at
    /// 0 s and B at 3 s: at 5 s A's check fails, so B stays until 8 s.
    /// </summary>
    async void ShowNotice(string m)
    {
        noticeText.Text = m;
        noticeText.IsVisible = true;
        await Task.Delay(5000);
        if (noticeText.Text == m) noticeText.IsVisible = false;
    }

    /// <summary>
    /// Puts a centred hint in the reader, the given note or the default "pick an email" text; it
    /// also stands in when a message is deselected or its account is gone.
    /// </summary>
    void ShowPick(string? note = null) => reader.Content = new TextBlock
    {
        Text = note ?? L.T("mail.view.pickEmail"), FontSize = 14, Foreground = Pal.Gray400,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20),
    };

    /// <summary>
    /// Reentered from the Mailboxes callback, so each step has to cope with accounts added or
    /// removed since the last run; the key list is copied with ToList because removing entries
    /// while enumerating the dictionary's keys would throw.
    /// </summary>
    async Task Start()
    {
        // On failure the error is shown and nothing else runs, so the folders, list and reader
        // keep their previous contents.
        try { accounts = await store.MailAccounts(); }
        catch (Exception e) { ShowError(e.Message); return; }

        // Accounts can be deleted elsewhere while this view is up - folders and
        // the current account have to follow.
        foreach (var id in folders.Keys.Where(k => !accounts.Any(a => a.Id == k)).ToList())
            folders.Remove(id);

        // When the shown account was deleted, its messages, selection and picks are dropped so
        // nothing from it stays on screen; the next step then falls back to the first account.
        if (account is int cur && !accounts.Any(a => a.Id == cur))
        {
            account = null;
            items = new();
            selected = null;
            picked.Clear();
            list.Children.Clear();
            ShowPick();
        }

        Content = accounts.Count == 0 ? EmptyState() : mainGrid;

        // With no accounts the rail, list and reader are emptied too, so returning to mainGrid
        // later shows no stale rows.
        if (accounts.Count == 0)
        {
            side.Children.Clear();
            this.list.Children.Clear();
            ShowPick();
            listStatus.Text = L.T("app.mailView.noMailbox");
            listStatus.IsVisible = true;
            return;
        }

        // The first account in the order the store returned.
        if (account ==null) account = accounts[0].Id;

        foreach (var a in accounts)
        {
            // Fetched one account at a time; one failing server leaves that account with an empty
            // folder list instead of stopping the rest.
            try { folders[a.Id] = await store.MailFolders(a.Id); }
            catch { folders[a.Id] = new(); }
        }
        DrawSide();
        await LoadList(false);
        await LoadLater();
    }

    /// <summary>
    /// Unlike Start, a failed fetch here shows the error and keeps the old folder list; the rail is
    /// redrawn either way.
    /// </summary>
    async Task ReloadFolders(int a)
    {
        try { folders[a] = await store.MailFolders(a); }
        catch (Exception e) { ShowError(e.Message); }
        DrawSide();
    }

    // Which icon stands for a folder. Named by what it holds, not where it
    // sits, because servers don't agree on the pathnames - "Sent" is
    // "INBOX.Sent" on one, "Sent Mail" or "[Gmail]/Sent Mail" on another - but
    // they do agree on the special-use flag, which is what drives these.
    static string Symbol(string special) => special switch
    {
        "inbox" => "inbox",
        "sent" => "send",
        "drafts" => "file",
        "trash" => "trash-2",
        "junk" => "shield-alert",
        "archive" or "all" => "archive",
        "flagged" => "flag",
        _ => "folder",
    };

    // The mailbox whose contents are showing.
    MailFolder? CurrentFolder
        => account is int a ? folders.GetValueOrDefault(a)?.FirstOrDefault(f => f.Path == folder) : null;

    /// <summary>
    /// Empty when no account is chosen or its id is not among the loaded accounts.
    /// </summary>
    string CurrentEmail =>
        accounts.FirstOrDefault(x => account is int a && x.Id == a)?.Email ?? "";
}
