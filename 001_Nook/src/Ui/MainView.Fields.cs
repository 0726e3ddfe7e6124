/*
 * Holds MainView's view state and the scroll logic for the open chat, along with builders for the
 * channel intro, the new-messages divider, the jump pill and the top bar. PlaceChat is the entry
 * point after a channel's messages change. On the first placement it re-anchors the scroll several
 * times and then paints the pill. On later calls it either scrolls to the end or counts unseen
 * arrivals in newBelow. PaintPill turns positioned, newBelow and the scroll offset into the pill's
 * visibility and label, so BuildJumpPill must run first or PaintPill returns without doing
 * anything. Emphasis makes bold-name sentences by splitting localized text at a marker character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    private bool positioned;     // initial (pre-unread) placement already happened
    private int newBelow;        // messages that arrived below the viewport
    private int? lastShownId;    // last message seen by PlaceChat

    // Unread boundary: the message where "new messages" starts,
    // captured when placing; drawn inline, not as a pill.
    private Control? unreadLine;

    private Button? jumpPill; // floating pill: "New messages" / "Jump to latest"
    private Border? pillBox;  // floats at the base of the viewport
    private bool loadingOlder;   // guard against concurrent loads
    private DateTime chatShownAt;
    // Snapshots first/last message Y around an async prepend.
    private (double first, double last)? olderAnchor;

    // Message id → its rendered row.
    private readonly Dictionary<int, Control> rowsById = [];

    private Action? workspaceButtonPaint; // repaints the workspace button
    private string? headerKey;
    private TextBlock? theirTime; // DM partner's local time
    private TimeZoneInfo? theirZone;
    private DispatcherTimer? theirTimer;

    /// <summary>
    /// Source of messages, users, channel titles, the selected channel, the current user and the
    /// workspace read below.
    /// </summary>
    private readonly Store store;
    private readonly Border rail = new() { Background = Pal.Side };
    private readonly Border sidebar = new() { Background = Pal.Side };
    /// <summary>
    /// Three rows; the jump pill's Border is put in row 1, the star row that takes the remaining
    /// height.
    /// </summary>
    private readonly Grid chat = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
    private readonly StackPanel messages = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly ScrollViewer scroller = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly Composer composer;
    private readonly Border headerBar = new() { MinHeight = 56, Padding = new Thickness(8, 8) };
    private readonly Border threadPane = new() { Width = 400, IsVisible = false };
    private readonly StackPanel threadList = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly ScrollViewer threadScroller = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly Composer threadComposer;
    private int? shownThread;
    private bool canMeet;
    private Border? chatBox;
    private DetailsPane? details;
    private bool detailsOpen;
    private string? filter;
    private string? page;
    private readonly Border pageHost = new() { Background = Pal.Surface, IsVisible = false };
    private Control? pageView;
    private string? pageShown;
    private int mailUnread;
    private NextMeeting? meeting;
    private readonly TextBox search = new();
    private int? shown;
    private readonly Border searchPane = new() { Width = 400, IsVisible = false, BorderBrush = Pal.Line, BorderThickness = new Thickness(1, 0, 0, 0) };
    private string? chatTab;
    private readonly StackPanel tabs = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0) };
    private readonly Border tabBody = new() { IsVisible = false };
    private readonly Border topBar = new() { Height = 48 };
    private int? flash;
    private readonly Border oops = new()
    {
        IsVisible = false, Background = Pal.Gray900, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10),
        MaxWidth = 480, Margin = new Thickness(0, 0, 0, 96),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
    };
    private readonly TextBlock oopsText = new() { Foreground = Pal.Surface, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private DispatcherTimer? oopsTimer;
    private string? shownLook;
    private Flyout? userMenu;
    private readonly Border sidebarHead = new() { Padding = new Thickness(12, 10, 12, 6) };
    private readonly ScrollViewer sidebarScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private bool welcomeShown;
    private readonly HashSet<string> closedSections = [];
    private readonly StackPanel welcome = new() { Spacing = 12, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private Control? chatTop;
    private string? welcomeFor;
    private int? tabFor;
    private Button? debugWs;
    private Button? debugBell;
    private Button? debugPlus;
    private Button? debugMe;
    private Button? debugMeetings;
    private readonly Border offlineBar = new()
    {
        IsVisible = false, Background = Pal.AccentSoft, Padding = new Thickness(0, 5),
        Child = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, HorizontalAlignment = HorizontalAlignment.Center },
    };
    private int? editingId;
    private string? editDraft;
    private readonly Panel panelLayer = new() { IsVisible = false };
    private Sheet? openSheet;

    // Intro at the top of a channel or DM, with the name in bold.
    private Control ChannelIntro(Channel c)
    {
        // A DM shows only its title in bold. A channel also gets its creator and creation date.
        string key, placeholder, value;
        (string, object)[] vars;
        if (c.IsDM)
        {
            value = store.Title(c);
            placeholder = "name";
            key = "channel.intro.dm";
            vars = [];
        }
        else
        {
            // Falls back to the localized "someone" text when CreatedBy is null or the id is not
            // in store.Users.
            var creator = c.CreatedBy is int uid && store.Users.GetValueOrDefault(uid) is { } u
                ? u.Name
                : L.T("common.someone");
            // CreatedAt is Unix milliseconds, converted to local time; without it the date
            // variable is empty text.
            var date = c.CreatedAt is long ms
                ? L.Date(DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime, "d MMMM yyyy")
                : "";
            value = "#" + c.Name;
            placeholder = "channel";
            key = "channel.intro.createdBy";
            vars = [("name", creator), ("date", date)];
        }
        return new TextBlock
        {
            Inlines = Emphasis(key, placeholder, value, vars),
            FontSize = 15,
            Foreground = Pal.Gray600,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 12),
        };
    }

    // Localized text with the placeholder's value in bold: the text is split
    // at a marker and the value goes in as a bold Run between the parts.
    private static InlineCollection Emphasis(string key, string placeholder, string value,
        params (string, object)[] vars)
    {
        // Adds the placeholder mapped to the marker character, so the translated string carries
        // the marker where the bold value belongs. For example, "Welcome to ⟨marker⟩!" splits into
        // ["Welcome to ", "!"] and becomes a plain run, the bold value, then "!".
        var parts = L.T(key, [.. vars, (placeholder, "\u0001")]).Split('\u0001');
        var inlines = new InlineCollection();
        for (int i = 0; i < parts.Length; i++)
        {
            // The value goes between each pair of neighbouring parts. A template that never uses
            // the placeholder gives one part and no bold run; two uses give the value twice.
            if (i > 0) inlines.Add(new Run(value) { FontWeight = FontWeight.Bold });
            // Empty parts are skipped, so a marker at the start or end leaves no blank run.
            if (parts[i].Length > 0) inlines.Add(new Run(parts[i]));
        }
        return inlines;
    }

    // Divider with wavy lines that marks the new-messages boundary.
    private static Control NewMessagesDivider()
    {
        Control Wave() => new WaveLine { Height = 8, VerticalAlignment = VerticalAlignment.Center };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(20, 8),
        };
        var label = new TextBlock
        {
            Text = L.T("rail.newMessages"),
            FontSize = 12, FontWeight = FontWeight.Bold,
            Foreground = Pal.AccentText,
            Margin = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The Wave added without a column lands in column 0 and `left` goes in column 2, so the
        // label sits between two waves that split the leftover width equally.
        var left = Wave();
        Grid.SetColumn(label, 1);
        Grid.SetColumn(left, 2);
        grid.Children.Add(Wave());
        grid.Children.Add(label);
        grid.Children.Add(left);
        return grid;
    }

    private void BuildJumpPill()
    {
        jumpPill = new Button
        {
            Background = Pal.Accent,
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Clicking clears the arrival count, jumps to the bottom and repaints, which hides the
        // pill because the view is now at the end.
        jumpPill.Click += (_, _) => { newBelow = 0; scroller.ScrollToEnd(); PaintPill(); };
        pillBox = new Border
        {
            Child = jumpPill, CornerRadius = new CornerRadius(999), IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 12),
            BoxShadow = new BoxShadows(new BoxShadow
            { OffsetY = 3, Blur = 8, Color = Color.FromArgb(46, 0, 0, 0) }),
        };
        Grid.SetRow(pillBox, 1);
        chat.Children.Add(pillBox);
        // Whoever scrolls by hand away from the end gets the pill; scrolling
        // back to the end clears the count. ScrolledToEnd is checked in PaintPill.
        scroller.ScrollChanged += (_, _) => PaintPill();
        // PaintPill requires scroller.IsVisible, so showing or hiding the scroller has to repaint
        // as well.
        scroller.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) PaintPill(); };
    }

    // Not "in the area": away from the end by a margin.
    private bool ScrolledToEnd =>
        scroller.Offset.Y >= scroller.Extent.Height - scroller.Viewport.Height - 40;
    private void PaintPill()
    {
        if (jumpPill == null || pillBox == null) return;
        // ScrolledToEnd allows 40 px of slack. With an extent of 2000 and a viewport of 500, any
        // offset of 1460 or more counts as the end and resets the count.
        if (ScrolledToEnd) newBelow = 0;
        // Only once placed: before the opened chat is positioned the pill
        // would show for a list that hasn't been drawn yet.
        bool show = positioned && scroller.IsVisible && !ScrolledToEnd;
        pillBox.IsVisible = show;
        if (!show) return;
        // The content is rebuilt on every paint. A positive newBelow shows the count text; zero
        // shows the jump-to-latest text.
        jumpPill.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                Icons.Get("arrow-down", 12, Brushes.White, 2),
                new TextBlock
                {
                    Text = newBelow > 0
                        ? L.T("app.chat.newBelow", ("count", newBelow))
                        : L.T("app.chat.jumpToLatest"),
                    FontSize = 13, FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
    }

    // keepPosition = a refresh of the same channel, not a switch: the
    // placement stays, nothing is scrolled and new arrivals get the pill.
    private void PlaceChat(bool keepPosition, bool fromOlder, bool wasAtEnd, int channelId)
    {
        // all is null when the channel has no message list yet; last is then null too.
        var all = store.Messages.GetValueOrDefault(channelId);
        var last = all?.LastOrDefault();
        // The previous last id is kept before it is overwritten so that an arrival can be detected
        // below. The overwrite happens before every early return, including the fromOlder one.
        var prevLastId = lastShownId;
        lastShownId = last?.Id;

        // Older ones got prepended: scrolling / recounting must not move
        // anything — the user is reviewing history.
        if (fromOlder)
        {
            // Leaves positioned, newBelow and the pill exactly as they were.
            return;
        }

        // A channel switch starts over: the next call with data performs the first placement.
        if (!keepPosition)
        {
            positioned = false;
            newBelow = 0;
        }
        // With no list, positioned stays false, so the placement waits for the call that brings
        // the batch.
        if (all == null) return;

        if (!positioned)
        {
            // First rendering of the channel (its batch just arrived).
            positioned = true;
            // Records whether an unread boundary existed at placement time, which ScrollAfterOpen
            // receives as its target hint.
            bool opened = unreadLine != null;
            Action anchor = () =>
            {
                // Skips the scroll if the user has switched to another channel before this
                // callback runs.
                if (store.Selected != channelId) return;
                // Target: unreadLine (first unread) or the bottom.
                ScrollAfterOpen(channelId, opened);
            };
            // The anchor runs three times: queued at Background priority, then at 80 ms and again
            // at 200 ms, so content that loads late and changes row heights is re-pinned.
            Dispatcher.UIThread.Post(anchor, DispatcherPriority.Background);
            // Keep it pinned while the message content late-loads.
            foreach (var ms in new[] { 80, 200 })
            {
                DispatcherTimer.RunOnce(anchor, TimeSpan.FromMilliseconds(ms));
            }
            // Painted at 260 ms, after the last anchor at 200 ms, so the pill reflects the settled
            // position.
            DispatcherTimer.RunOnce(PaintPill, TimeSpan.FromMilliseconds(260));
            return;
        }
        // New last message with new id = floor arrival:
        // note if it stays out of view; rebuilding isn't needed.
        if (last != null && prevLastId is { } prev && last.Id != prev && last.Id > prev)
        {
            // The view follows the new message when the reader was already at the end or sent it
            // themselves; the scroll is queued so it runs after work already waiting on the
            // dispatcher.
            if (wasAtEnd || last.UserId == store.Me?.Id)
                Dispatcher.UIThread.Post(() => scroller.ScrollToEnd(), DispatcherPriority.Background);
            else newBelow++;
        }
        else if (wasAtEnd)
        {
            Dispatcher.UIThread.Post(() => scroller.ScrollToEnd(), DispatcherPriority.Background);
        }
        // Always repaints so that the pill matches the current count and offset.
        PaintPill();
    }

    // Top bar: workspace button with its menu, search box and the bell.
    private void BuildTopBar()
    {
        var ws = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Sets the button text to the workspace name, or to empty text when there is no workspace.
        void PaintWorkspace() => ws.Content = new TextBlock
        {
            Text = store.Workspace?.Name ?? "",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        PaintWorkspace();
        ws.Flyout = menu;
        debugWs = ws;
        // Repaints the button with the logo and refills the workspace menu, which starts empty.
        workspaceButtonPaint = () => RefreshWorkspaceMenu(ws, menu);
        workspaceButtonPaint();
        var wsBox = new Border
        {
            Width = 352,
            Background = Pal.Side,
            BorderBrush = Pal.Line,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = ws,
        };
        ws.HorizontalAlignment = HorizontalAlignment.Left;

        // The placeholder embeds the workspace name, or empty text when there is none.
        search.PlaceholderText = L.T("workspace.search.placeholder", ("workspace", store.Workspace?.Name ?? ""));
        var clear = new Button
        {
            Content = Icons.Get("x", 14, Pal.Gray500, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        // Clearing the text raises TextChanged, which hides the clear button again.
        clear.Click += (_, _) => search.Text = "";
        // The clear button shows only while the search has text.
        search.TextChanged += (_, _) => clear.IsVisible = !string.IsNullOrEmpty(search.Text);
        search.KeyDown += OnSearchKey;
        var glass = Icons.Get("search", 15, Pal.Gray500, 2);
        glass.Margin = new Thickness(12, 0, 8, 0);
        glass.Opacity = 0.7;
        search.InnerLeftContent = glass;
        search.InnerRightContent = clear;
        clear.Margin = new Thickness(0, 0, 8, 0);
        search.Background = Pal.Side;
        search.BorderThickness = new Thickness(1);
        search.BorderBrush = Brushes.Transparent;
        search.CornerRadius = new CornerRadius(8);
        search.MinHeight = 30;
        search.Padding = new Thickness(0, 5, 8, 5);
        var searchBox = new Border
        {
            MaxWidth = 672,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0),
            Child = search,
        };

        var bell = Pages.Bell(store, OpenNotification);
        debugBell = bell;
        var bellBox = new Border
        {
            Width = 100,
            Padding = new Thickness(0, 0, 12, 0),
            Child = bell,
        };
        bell.HorizontalAlignment = HorizontalAlignment.Right;

        // The workspace box (352 wide) and the bell box (100 wide) size to content; the search
        // takes the middle column, capped at 672.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(wsBox);
        Grid.SetColumn(searchBox, 1);
        grid.Children.Add(searchBox);
        Grid.SetColumn(bellBox, 2);
        grid.Children.Add(bellBox);
        topBar.Background = Pal.Surface;
        topBar.BorderBrush = Pal.Line;
        topBar.BorderThickness = new Thickness(0, 0, 0, 1);
        topBar.Child = grid;
    }
}
