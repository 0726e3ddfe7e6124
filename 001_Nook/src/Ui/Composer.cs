/*
 * A message composer control: a text box with formatting tools, pending file chips, a
 * scheduled-messages bar, a typing line, off-work notes and an "@" mention popup. Every text
 * change runs OnText, which saves the draft in the Store, sends a typing signal at most once every
 * three seconds, and opens or closes the mention list. Keys tunnel through OnKey before the
 * TextBox sees them. Files from the picker, drag-drop and paste all go through an upload counter,
 * and CanSend stays false while any upload runs. Refresh must be called whenever the channel or
 * thread changes, because it swaps drafts by a "channel:parent" key. Send clears the box at once
 * and puts everything back if the store call throws.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;
using FileInfo = Nook.Core.FileInfo;

namespace Nook.Ui;

/// The message box plus everything that goes with it: file chips, the text formatting
/// tools, scheduling, the "send to everyone" switch and the "@" autocomplete.
public class Composer : UserControl
{
    /// <summary>
    /// Source of channels, users, drafts, uploads and sending; its TypingChanged and Changed events
    /// are subscribed in the constructor.
    /// </summary>
    readonly Store store;
    /// <summary>
    /// Called fresh on each use rather than captured once; null means no channel is open, and most
    /// actions then return early.
    /// </summary>
    readonly Func<int?> channel;
    /// <summary>
    /// Thread parent id, or null for a top-level message; it also forms part of the draft key and
    /// the scheduled-list filter.
    /// </summary>
    readonly Func<int?> parent;
    readonly TextBox text = new();
    /// <summary>
    /// Holds one chip per uploaded file plus an "uploading" line; Redraw shows it only when it has
    /// children.
    /// </summary>
    readonly WrapPanel pending = new() { Margin = new Thickness(10, 8, 10, 0), IsVisible = false };
    /// <summary>
    /// Files already uploaded and waiting to go with the next message. Send clears the list and
    /// restores it if sending fails; Refresh drops it on a channel change.
    /// </summary>
    readonly List<FileInfo> files = new();
    /// <summary>
    /// Count of uploads in flight. Each upload path raises it before starting and lowers it
    /// afterwards, even on failure. CanSend needs it to be zero.
    /// </summary>
    int uploading;
    /// <summary>
    /// Throttle for typing signals. MinValue makes the very first keystroke send one.
    /// </summary>
    DateTime lastTyping = DateTime.MinValue;
    /// True = this message goes to everyone. Reset with the draft.
    bool announce;
    readonly Button announceButton = new();
    readonly Button scheduleButton = new();
    readonly Button send = new();
    /// <summary>
    /// Confirmation line shown after scheduling a message, hidden again after four seconds.
    /// </summary>
    readonly TextBlock note = new() { FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Pal.AccentText, IsVisible = false, Margin = new Thickness(18, 0, 16, 4) };
    /// Messages scheduled for later, shown above the box. Clicking the count pill
    /// expands the list.
    readonly StackPanel scheduledBar = new() { Spacing = 4, Margin = new Thickness(16, 0, 16, 6), IsVisible = false };
    /// <summary>
    /// Whether the scheduled list is expanded. Refresh does not reset it, so it carries over
    /// between channels.
    /// </summary>
    bool scheduledOpen;
    readonly TextBlock typingLine = new() { FontSize = 12, Foreground = Pal.Gray500, Height = 18, Margin = new Thickness(20, 0, 20, 0) };
    /// Notes from people in the channel who are off work.
    readonly StackPanel offWorkNotes = new() { Spacing = 2, Margin = new Thickness(20, 0, 20, 4), IsVisible = false };
    /// <summary>
    /// The rounded frame around the text area; its border changes colour with focus, and Refresh
    /// hides its parent in archived channels.
    /// </summary>
    readonly Border box;
    /// <summary>
    /// Notice shown in place of the box when the channel is archived.
    /// </summary>
    readonly Border archived;
    readonly StackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(8, 0, 0, 8) };
    /// <summary>
    /// Each entry is a tool's button, icon name, tooltip and action; the action receives the
    /// control to anchor flyouts on. List order is both toolbar order and overflow order.
    /// </summary>
    readonly List<(Button, string, string, Action<Control>)> toolList = new();
    readonly Button more = new();
    readonly MenuFlyout moreMenu = new() { Placement = PlacementMode.TopEdgeAlignedLeft };
    /// <summary>
    /// Starts at -1 so the first complete FitTools pass always applies its result.
    /// </summary>
    int toolsShown = -1;
    /// The text box's selection as the "…" menu opens; the menu takes focus, and the selection with it.
    (int, int) moreSelection;
    /// <summary>
    /// Widths are only recorded while a button is visible with a non-zero desired size. Keeping
    /// them here lets hidden tools still be counted when the window widens again.
    /// </summary>
    readonly Dictionary<Button, double> toolWidths = new();

    // @ mention autocomplete sits on its own popup over the top of the box.
    readonly Popup mentionPopup = new() { Placement = PlacementMode.TopEdgeAlignedLeft, IsLightDismissEnabled = false };
    readonly StackPanel mentionList = new();
    /// Start of the "@…" being typed, the characters after it, and which row is
    /// highlighted. Null when no list is open.
    (int start, string query, int sel)? mention;
    /// <summary>
    /// Rows of the open list; mention.sel indexes into this list.
    /// </summary>
    List<Candidate> candidates = [];
    /// The channel and thread the box is currently showing, so dropping back into the
    /// room you were writing in restores what was typed.
    string? boundKey;
    /// <summary>
    /// True only while Refresh loads a stored draft. OnText then skips saving the draft back,
    /// sending a typing signal and checking for mentions.
    /// </summary>
    bool loading;

    /// <summary>
    /// Raised with an error message when an upload, attach, paste, GIF send or message send fails.
    /// </summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Builds the whole control tree. channel and parent are kept as functions so each later action
    /// reads the current ones.
    /// </summary>
    public Composer(Store store, Func<int?> channel, Func<int?> parent)
    {
        this.store = store;
        this.channel = channel;
        this.parent = parent;

        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxHeight = 220; text.MinHeight = 40;
        text.FontSize = 15;
        text.Padding = new Thickness(12, 10, 12, 4);
        text.BorderThickness = new Thickness(0);
        text.Background = Brushes.Transparent;
        // Tunnel routing makes OnKey run before the TextBox handles the key. Enter, Tab and the
        // arrows can then drive the mention list or send before a newline is inserted.
        text.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        text.TextChanged += (_, _) => OnText();
        text.LostFocus += (_, _) =>
        {
            // Waits 200 ms and closes the list only if the box has not got focus back by then.
            DispatcherTimer.RunOnce(() => { if (!text.IsFocused) CloseMention(); }, System.TimeSpan.FromMilliseconds(200));
        };

        // Each Item call adds a button in toolbar order. FitTools hides tools from the end of this
        // order first.
        Item("paperclip", L.T("composer.tool.attach"), a => Attach());
        Item("bold", L.T("composer.tool.bold"), _ => Wrap("*"));
        Item("italic", L.T("composer.tool.italic"), _ => Wrap("_"));
        Item("strikethrough", L.T("composer.tool.strike"), _ => Wrap("~"));
        Item("link", L.T("composer.tool.link"), _ => InsertLink());
        // The bulleted list ignores the line index; the numbered one below turns index 0, 1, 2
        // into "1. ", "2. ", "3. ".
        Item("list", L.T("composer.tool.bulleted"), _ => PrefixLines(_ => "• "));
        Item("list-ordered", L.T("composer.tool.numbered"), _ => PrefixLines(i => $"{i + 1}. "));
        Item("code", L.T("composer.tool.code"), _ => Wrap("`"));
        Item("square-code", L.T("composer.tool.codeBlock"), _ => Wrap("```"));
        var emojiFlyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedLeft };
        // The picker is built anew each time the flyout opens. Picking inserts the emoji at the
        // caret and hides the flyout.
        emojiFlyout.Opening += (_, _) => emojiFlyout.Content = Pickers.Emoji(e => { Insert(e); emojiFlyout.Hide(); }, store);
        Item("smile", L.T("composer.tool.emoji"), at => emojiFlyout.ShowAt(at));
        // GIFs only when the admin turned the feature on, and the field only counts then.
        var gifs = store.Gifs;
        if (gifs != null)
        {
            var gifFlyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedLeft };
            var gifButton = new Button
            {
                Content = new Border
                {
                    BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1),
                    Child = new TextBlock { Text = L.T("format.gif"), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Pal.Gray500 },
                },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 4), CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(gifButton, L.T("format.gif"));
            // The text-styled GIF button is passed in as a ready-made button, so it joins toolList
            // and the overflow logic like any icon tool.
            Item("image", L.T("format.gif"), at =>
            {
                gifFlyout.Content = Pickers.Gifs(gifs, (g, q) => Send(g, q));
                gifFlyout.ShowAt(at);
            }, gifButton);

            // Local to this block: a picked GIF is sent at once as a message holding its URL, not
            // added to the draft. Pickers.Shared runs only after the send succeeds.
            async void Send(Pickers.Gif g, string q)
            {
                gifFlyout.Hide();
                if (channel() is not int id) return;
                try { await store.Send(id, g.Url, parent()); Pickers.Shared(gifs, g, q); }
                catch (Exception e) { Failed?.Invoke(e.Message); }
            }
        }
        // In a narrow window the tools that fit stay and the rest go under a "…";
        // FitTools decides which.
        more.Content = Icons.Get("ellipsis", 17, Pal.Gray500, 2);
        (more.Background, more.BorderThickness, more.Padding, more.Width, more.CornerRadius, more.Focusable) = (Brushes.Transparent, new Thickness(0), new Thickness(6), 29, new CornerRadius(4), false);
        more.IsVisible = false;
        ToolTip.SetTip(more, L.T("common.more"));
        more.Flyout = moreMenu;
        // Opening the menu moves focus away, so the selection is saved here; the overflow items
        // restore it before running their tool.
        moreMenu.Opening += (_, _) => moreSelection = (text.SelectionStart, text.SelectionEnd);
        tools.Children.Add(more);

        // Announce, the clock for scheduling, and send, right of the tools.
        announceButton.Background = Brushes.Transparent;
        announceButton.BorderThickness = new Thickness(0);
        announceButton.CornerRadius = new CornerRadius(8);
        announceButton.Padding = new Thickness(8, 4);
        announceButton.VerticalAlignment = VerticalAlignment.Center;
        announceButton.Margin = new Thickness(0, 0, 2, 0);
        ToolTip.SetTip(announceButton, L.T("composer.announce.title"));
        // Only flips the flag and repaints; Send reads the flag and clears it after each message.
        announceButton.Click += (_, _) => { announce = !announce; PaintAnnounce(); };
        PaintAnnounce();
        scheduleButton.Content = Icons.Get("clock", 15, Pal.Gray600, 2);
        scheduleButton.Background = Brushes.Transparent;
        scheduleButton.BorderThickness = new Thickness(0);
        scheduleButton.Padding = new Thickness(7);
        scheduleButton.CornerRadius = new CornerRadius(6);
        scheduleButton.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(scheduleButton, L.T("composer.schedule.later"));
        // Built once; each quick option works out its time when clicked.
        scheduleButton.Flyout = ScheduleMenu();
        send.CornerRadius = new CornerRadius(8);
        send.Padding = new Thickness(8, 6);
        send.Width = 36;
        send.HorizontalContentAlignment = HorizontalAlignment.Center;
        send.VerticalAlignment = VerticalAlignment.Center;
        send.BorderThickness = new Thickness(0);
        ToolTip.SetTip(send, L.T("app.composer.sendEnter"));
        // With no time given, Send posts the message now instead of scheduling it.
        send.Click += (_, _) => Send();
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(0, 0, 8, 8) };
        right.Children.Add(announceButton);
        right.Children.Add(scheduleButton);
        right.Children.Add(send);
        var bottom = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        bottom.Children.Add(right);
        // The clipping border cuts off tools that overflow until FitTools hides them.
        bottom.Children.Add(new Border { ClipToBounds = true, Child = tools });
        // Hide tools from the right end until they fit, not just at the narrowest window.
        bottom.SizeChanged += (_, _) => FitTools(bottom, right);
        // The right group changes width when the announce button shows or hides, so the tools are
        // fitted again then too.
        right.SizeChanged += (_, _) => FitTools(bottom, right);
        mentionPopup.Child = new Border
        {
            Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 4), Width = 320,
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 4, Blur = 16, Color = Color.FromArgb(40, 0, 0, 0) }),
            Child = mentionList,
        };
        // Anchors the popup on the text box, at its top-left edge.
        mentionPopup.PlacementTarget = text;

        var area = new StackPanel { Children = { pending, text, bottom } };
        box = new Border
        {
            CornerRadius = new CornerRadius(12), BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1),
            Background = Pal.Surface, Child = new Panel { Children = { area, mentionPopup } },
        };

        // While focused, the border takes the accent colour at half opacity.
        text.GotFocus += (_, _) => box.BorderBrush = new SolidColorBrush(((ISolidColorBrush)Pal.Accent).Color, 0.5);
        text.LostFocus += (_, _) => box.BorderBrush = Pal.Gray300;

        archived = new Border
        {
            Margin = new Thickness(16), Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
            Background = Pal.Gray100, IsVisible = false,
            Child = new TextBlock { Text = L.T("composer.archived"), FontSize = 13, Foreground = Pal.Gray600, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap },
        };

        var bottomArea = new StackPanel();
        bottomArea.Children.Add(typingLine);
        bottomArea.Children.Add(note);
        bottomArea.Children.Add(scheduledBar);
        bottomArea.Children.Add(offWorkNotes);
        bottomArea.Children.Add(new Border { Margin = new Thickness(16, 0, 16, 14), Child = box });
        bottomArea.Children.Add(archived);
        Content = bottomArea;
        // The first paint shows send and schedule as disabled, because the box starts empty.
        PaintSend();

        DragDrop.SetAllowDrop(this, true);
        // Dropped files are uploaded one after another; anything that is not a file is skipped
        // inside UploadItem.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        { foreach (var f in e.DataTransfer.TryGetFiles() ?? []) await UploadItem(f); });
        store.TypingChanged += ShowTyping;
        store.Changed += OnStoreChanged;
        // After detaching from the visual tree, the composer stops reacting to store events.
        DetachedFromVisualTree += (_, _) => { store.TypingChanged -= ShowTyping; store.Changed -= OnStoreChanged; };
        // Repaint the typing line every second while it shows someone.
        var tick = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        // An empty typing line holds a single space, so the length check limits repaints to times
        // when names are shown.
        tick.Tick += (_, _) => { if (typingLine.Text is { Length: > 1 }) ShowTyping(); };
        tick.Start();

        // By default an icon button with no click action of its own; the click is wired here so
        // the action gets the button as its anchor.
        void Item(string icon, string tip, Action<Control> run, Button? button = null)
        {
            var b = button ?? Tool(icon, tip, null)!;
            b.Click += (_, _) => run(b);
            toolList.Add((b, icon, tip, run));
            tools.Children.Add(b);
        }
    }

    /// Shows as many full-size tools (Attach, Bold, Italic, Strike, and so on) as the
    /// box can fit in one row. Some disappear from the line and surface under the "…"
    /// in the same order when the window gets too narrow.
    void FitTools(Control bottom, Control right)
    {
        // Width left for the tools. Example: bottom 600, right 150, right margins 0 and 8, tools
        // left margin 8, minus 4 gives 430.
        var room = bottom.Bounds.Width - right.Bounds.Width - right.Margin.Left - right.Margin.Right
                 - tools.Margin.Left - 4;
        // Nothing has been laid out yet, so there is nothing to fit.
        if (room <= 0 && bottom.Bounds.Width <= 0) return;
        foreach (var (b, _, _, _) in toolList)
            if (b.IsVisible && b.DesiredSize.Width > 0) toolWidths[b] = b.DesiredSize.Width + tools.Spacing;
        // Nothing changes until every tool has been measured at least once.
        if (toolWidths.Count < toolList.Count) return;
        var sizes = toolList.Select(t => toolWidths[t.Item1]).ToList();
        var alltools = toolList.Count;
        var show = alltools;
        // Example: ten tools of 31 each (310) in a room of 280. The space left is 280 - 29 - 2 =
        // 249, and the loop takes 8 tools (248), so 2 move under "…".
        if (sizes.Sum() > room)
        {
            var left = room - more.Width - tools.Spacing;
            show = 0;
            while (show < sizes.Count && left - sizes[show] >= 0) left -= sizes[show++];
        }
        // Layout passes that give the same count leave the buttons and menu untouched.
        if (show == toolsShown) return;
        toolsShown = show;
        for (var i = 0; i < toolList.Count; i++)
            toolList[i].Item1.IsVisible = i < show;
        more.IsVisible = show < toolList.Count;
        moreMenu.Items.Clear();
        // The overflow menu is rebuilt from the first hidden tool onwards, in toolbar order.
        foreach (var (_, icon, name, run) in toolList.Skip(show))
        {
            var item = new MenuItem
            {
                Header = name,
                Icon = Icons.Get(icon, 16, Pal.Gray600, 2),
            };
            // Posting lets the menu close first, so a tool that opens a flyout anchored on "…"
            // does not open while the menu is still closing. The selection is put back first, so
            // a mark wraps it as the toolbar's buttons do.
            item.Click += (_, _) => Dispatcher.UIThread.Post(() => { (text.SelectionStart, text.SelectionEnd) = moreSelection; run(more); });
            moreMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Focusable is false, so clicking a tool leaves keyboard focus in the text box.
    /// </summary>
    Button? Tool(string icon, string tip, Action? click)
    {
        var b = new Button
        {
            Content = Icons.Get(icon, 17, Pal.Gray500, 2),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6), CornerRadius = new CornerRadius(4), Focusable = false,
        };
        ToolTip.SetTip(b, tip);
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Rebuilds the button's content each time: accent tint and soft background while on, gray
    /// while off.
    /// </summary>
    void PaintAnnounce()
    {
        announceButton.Background = announce ? Pal.AccentSoft : Brushes.Transparent;
        var tint = announce ? Pal.Accent : Pal.Gray500;
        announceButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Children =
            {
                Icons.Get("megaphone", 14, tint, 2),
                new TextBlock { Text = L.T("composer.announce.label"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = tint, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    /// <summary>
    /// Example: "   " with no files is false, one file with empty text is true, and anything is
    /// false while an upload runs.
    /// </summary>
    bool CanSend => ((text.Text ?? "").Trim().Length > 0 || files.Count > 0) && uploading == 0;

    /// <summary>
    /// Repaints send and schedule after every change that can flip CanSend. While sending is not
    /// possible, the clock stops taking clicks, so the schedule menu cannot open.
    /// </summary>
    void PaintSend()
    {
        var ok = CanSend;
        send.Background = ok ? Pal.Accent : Pal.Gray100;
        send.Content = Icons.Get("send-horizontal", 16, ok ? Brushes.White : Pal.Gray400, 2);
        scheduleButton.Content = Icons.Get("clock", 15, ok ? Pal.Gray600 : Pal.Gray300, 2);
        scheduleButton.IsHitTestVisible = ok;
    }

    /// "Send at" with the usual quick options above a date and time picker. Shown from
    /// the clock button at the bottom right of the box.
    MenuFlyout ScheduleMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };
        // A heading row that cannot be clicked.
        menu.Items.Add(new MenuItem
        {
            Header = new TextBlock { Text = L.T("composer.schedule.heading"), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Pal.Gray500 },
            IsHitTestVisible = false,
        });
        // Each entry is a label and a function; the function runs at click time, so the time is
        // worked out when the option is chosen.
        foreach (var (name, when) in When.Schedule)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => Send(when());
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var pick = new MenuItem { Header = L.T("composer.schedule.pick") };
        pick.Click += async (_, _) =>
        {
            // A null result means the dialog was cancelled, and nothing is sent.
            if (await MessageActions.PickDateTime(this, L.T("composer.schedule.sendAt"), L.T("composer.schedule.confirm"), When.At(1, 9, 0)) is DateTime at)
                Send(at);
        };
        menu.Items.Add(pick);
        return menu;
    }

    public void SetPlaceholder(string s) => text.PlaceholderText = s;

    /// Sets the draft text as if the person had typed it, so the composer can be staged
    /// without synthesising keystrokes.
    public void DebugType(string s)
    {
        text.Focus();
        text.Text = s;
        text.CaretIndex = s.Length;
        OnText();
    }

    public void DebugSchedule() => scheduleButton.Flyout?.ShowAt(scheduleButton);

    public void DebugMore()
    {
        // Opens the overflow menu only when some tools are actually hidden.
        if (more.IsVisible) moreMenu.ShowAt(more);
    }

    /// Point the box at a channel or thread. The draft for the one being left is kept.
    public void Refresh()
    {
        // Draft key: channel 5 at top level gives "5:0", and a thread under message 12 gives
        // "5:12". The key is null when no channel is open.
        var key = channel() is int k ? $"{k}:{parent().GetValueOrDefault()}" : null;
        var c = channel() is int id ? store.Channels.GetValueOrDefault(id) : null;
        var isArchived = c?.Archived == true;
        archived.IsVisible = isArchived;
        ((Control)box.Parent!).IsVisible = !isArchived;
        // Announcing is offered only for top-level messages in a known channel that
        // store.CanAnnounce allows.
        announceButton.IsVisible = c != null && parent() == null && store.CanAnnounce(c);
        // Runs only when the channel or thread really changes. The text of the place being left is
        // already saved by OnText, so here the stored draft is loaded and the files, announce
        // flag, mention list and note are reset.
        if (key != boundKey)
        {
            boundKey = key;
            loading = true;
            text.Text = channel() is int c2 ? store.Draft(c2, parent()) : "";
            loading = false;
            files.Clear();
            announce = false;
            PaintAnnounce();
            Redraw();
            CloseMention();
            note.IsVisible = false;
        }
        ShowScheduled();
        ShowTyping();
    }

    /// <summary>
    /// The changed id is ignored; scheduled and off-work lines are rebuilt on every store change.
    /// </summary>
    void OnStoreChanged(int? _) { ShowScheduled(); ShowOffWork(); }

    /// Off-work notes for people in this channel, as the store picks them for the text
    /// being written.
    void ShowOffWork()
    {
        offWorkNotes.Children.Clear();
        var c = channel() is int id ? store.Channels.GetValueOrDefault(id) : null;
        if (c != null)
            foreach (var (_, note) in store.OffWorkNotes(c, text.Text ?? ""))
                offWorkNotes.Children.Add(new TextBlock { Text = "🌙 " + note, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });

        offWorkNotes.IsVisible = offWorkNotes.Children.Count > 0;
    }

    void ShowTyping()
    {
        // Zero names shows a single space, one or two names are shown by name, and three or more
        // get a generic line.
        var names = channel() is int id ? store.TypingNames(id, parent()) : new();
        typingLine.Text = names.Count == 0 ? " " : names.Count == 1 ? L.T("composer.typing.one", ("name", names[0]))
            : names.Count == 2 ? L.T("composer.typing.two", ("name", names[0]), ("other", names[1])) : L.T("composer.typing.several");
    }

    /// Messages scheduled for this channel or thread, soonest first. Collapsed to a pill
    /// with the count; clicking it expands the list.
    void ShowScheduled()
    {
        scheduledBar.Children.Clear();
        if (channel() is not int id) { scheduledBar.IsVisible = false; return; }
        // A null parent matches only top-level scheduled messages, and a thread id matches only
        // that thread.
        var mine = store.Scheduled
            .Where(x => x.ChannelId == id && x.ParentId == parent())
            .OrderBy(x => x.SendAt).ToList();
        scheduledBar.IsVisible = mine.Count > 0;
        if (mine.Count == 0) return;

            var chev = Icons.Get("chevron-down", 11, Pal.AccentText, 2);
            chev.RenderTransform = scheduledOpen ? new RotateTransform(180) : null;
            var head = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 5,
                    Children =
                    {
                        Icons.Get("calendar-clock", 13, Pal.AccentText, 2),
                        new TextBlock { Text = L.T("channel.scheduledCount", ("count", mine.Count)), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                        chev,
                    },
                },
            };
            // The header toggles the expanded state and rebuilds the whole bar.
            head.Click += (_, _) => { scheduledOpen = !scheduledOpen; ShowScheduled(); };
            scheduledBar.Children.Add(head);
        if (!scheduledOpen) return;
        foreach (var item in mine)
        {
            // Renders the stored body as plain text, turning user ids into names.
            var body = Markup.Plain(item.Body, i => store.Users.GetValueOrDefault(i)?.Name, store.GroupHandle);
            // A message with files and no text shows its file count instead.
            if (body.Trim().Length == 0 && item.FileCount > 0)
                body = L.T("channel.scheduled.files", ("count", item.FileCount!.Value));

            var cancel = new Button
            {
                Content = Icons.Get("x", 11, Pal.Gray400, 2),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4),
            };
            ToolTip.SetTip(cancel, L.T("channel.scheduled.cancel"));
            // The id is copied so the cancel button's handler keeps it.
            var sid = item.Id;
            cancel.Click += (_, _) => Dialogs.Safe(store, () => store.Unschedule(sid));

            var row = new DockPanel();
            DockPanel.SetDock(cancel, Dock.Right);
            row.Children.Add(cancel);
            var when = new TextBlock { Text = When.Label(item.SendAt), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700, Width = 130, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(when, Dock.Left);
            row.Children.Add(when);
            // A scheduled message with an error shows it in red, to the right of its time.
            if (item.Error is { } err)
            {
                var e = new TextBlock { Text = err, FontSize = 11, Foreground = Pal.Red, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
                DockPanel.SetDock(e, Dock.Right);
                row.Children.Add(e);
            }
            row.Children.Add(new TextBlock { Text = body, FontSize = 12, Foreground = Pal.Gray600, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            scheduledBar.Children.Add(new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2), Child = row });
        }
    }

    // ------------------------------------------------------------------
    // Draft and mentions.
    // ------------------------------------------------------------------

    void OnText()
    {
        // Send and off-work state refresh even while a draft is loading; only the steps after the
        // guard are skipped.
        PaintSend();
        ShowOffWork();
        if (loading) return;
        var s = text.Text ?? "";
        if (channel() is int id)
        {
            store.SetDraft(id, parent(), s);
            // At most one typing signal every three seconds, and none for an empty box.
            if (s.Length > 0 && (DateTime.Now - lastTyping).TotalSeconds > 3)
            {
                lastTyping = DateTime.Now;
                store.Typing(id, parent());
            }
        }
        // An "@word" right before the cursor opens the list.
        var caret = Math.Clamp(text.CaretIndex, 0, s.Length);
        // Matches "@" at the start or after whitespace, then up to 30 letters, digits, dots,
        // underscores, spaces or hyphens ending at the caret. Example: "hi @ann b" with the caret
        // at 9 gives the query "ann b" and start 9 - 5 - 1 = 3, the "@".
        var m = System.Text.RegularExpressions.Regex.Match(s[..caret], @"(^|\s)@([\p{L}\p{N}._ -]{0,30})$");
        // Two spaces in a row end the mention.
        if (m.Success && !m.Groups[2].Value.Contains("  "))
        {
            OpenMention(caret - m.Groups[2].Value.Length - 1, m.Groups[2].Value);
            return;
        }
        CloseMention();
    }

    void OpenMention(int start, string query)
    {
        // An unknown channel has nothing to suggest, so the list closes.
        if (channel() is not int id || store.Channels.GetValueOrDefault(id) is not Channel c) { CloseMention(); return; }
        var q = query.ToLowerInvariant();
        var members = c.MemberIds.ToHashSet();
        // Active users other than me whose names contain the query, ignoring case. Channel members
        // come first, then names alphabetically, at most 8.
        var users = store.Users.Values
            .Where(u => u.Deactivated != true && u.Id != store.Me?.Id && u.Name.ToLowerInvariant().Contains(q))
            .OrderBy(u => members.Contains(u.Id) ? 0 : 1).ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).Take(8)
            .Select(u => new Candidate(u.Name, u, null, null, members.Contains(u.Id)));
        // Groups and the channel and here specials are not offered in direct messages. An empty
        // query lists both specials.
        var groups = c.IsDM ? Enumerable.Empty<Candidate>()
            : store.Groups.Where(g => g.Handle.Contains(q)).Take(5).Select(g => new Candidate(g.Handle, null, g, null, true));
        var specials = c.IsDM ? Enumerable.Empty<Candidate>()
            : new[] { "channel", "here" }.Where(n => n.StartsWith(q)).Select(n => new Candidate(n, null, null, n, true));
        candidates = users.Concat(groups).Concat(specials).ToList();
        if (candidates.Count == 0) { CloseMention(); return; }
        // Typing on within the same "@" keeps the highlighted row, clamped to the new list: row 5
        // with 3 candidates becomes row 2.
        var sel = mention is { } old && old.start == start ? Math.Min(old.sel, candidates.Count - 1) : 0;
        mention = (start, query, sel);
        DrawMentions();
        mentionPopup.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds every row, including when only the selection moves. The selected row gets the
    /// accent background and white text.
    /// </summary>
    void DrawMentions()
    {
        mentionList.Children.Clear();
        if (mention is null) return;
        for (var i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            var selected = i == mention.Value.sel;
            var fg = selected ? (IBrush)Brushes.White : Pal.Gray900;
            // Users show their avatar; groups and specials show an "@" glyph.
            Control face = c.User is User u
                ? Avatar.Make(store, u, 22)
                : new TextBlock { Text = "@", Width = 22, FontWeight = FontWeight.Bold, TextAlignment = TextAlignment.Center, Foreground = fg };
            var label = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    face,
                    new TextBlock { Text = (c.Special != null || c.Group != null) ? "@" + c.Name : c.Name, FontSize = 14,
                        FontWeight = FontWeight.SemiBold, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = c.Special == "channel" ? L.T("composer.mention.channel")
                        : c.Special == "here" ? L.T("composer.mention.here")
                        : c.Group != null ? L.T("composer.mention.group", ("count", c.Group.MemberIds.Count)) : !c.Member ? L.T("composer.mention.notInChannel") : "", FontSize = 12,
                        Foreground = selected ? (IBrush)Brushes.White : Pal.Gray500, VerticalAlignment = VerticalAlignment.Center },
                },
            };
            // Copied so each row's click picks its own candidate.
            var pick = c;
            var row = new Button
            {
                Content = label, Background = selected ? Pal.Accent : Brushes.Transparent, BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0), Padding = new Thickness(12, 5), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Focusable = false,
            };
            row.Click += (_, _) => Pick(pick);
            mentionList.Children.Add(row);
        }
    }

    void CloseMention()
    {
        mention = null;
        mentionPopup.IsOpen = false;
    }

    void Pick(Candidate c)
    {
        if (mention is not { } m) return;
        var start = m.start;
        var s = text.Text ?? "";
        // Replaces from the "@" up to the caret and keeps text after the caret. Example: "hey @an"
        // with start 4 and Ann picked becomes "hey @Ann ", with the caret at 9.
        var caret = Math.Clamp(text.CaretIndex, start, s.Length);
        var insert = "@" + c.Name + " ";
        text.Text = s[..start] + insert + s[caret..];
        CloseMention();
        text.CaretIndex = start + insert.Length;
        text.Focus();
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        if (mention is { } m && candidates.Count > 0)
        {
            if (e.Key is Key.Down or Key.Up)
            {
                e.Handled = true;
                // Wraps around: Up from row 0 with 4 rows gives (0 - 1 + 4) % 4 = 3.
                mention = (m.start, m.query, (m.sel + (e.Key == Key.Down ? 1 : -1) + candidates.Count) % candidates.Count);
                DrawMentions();
                return;
            }
            // With the list open, Tab or Enter picks the highlighted row instead of sending.
            if (e.Key is Key.Tab or Key.Enter)
            {
                e.Handled = true;
                Pick(candidates[m.sel]);
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseMention();
                return;
            }
        }
        // Enter alone sends. Shift+Enter is not handled, so the TextBox inserts a newline.
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            e.Handled = true;
            Send();
        }
        // ctrl+b and ctrl+i format; ctrl+v can turn a pasted picture into a file.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.B) { e.Handled = true; Wrap("*"); }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.I) { e.Handled = true; Wrap("_"); }
        // Marked handled so the TextBox does not paste by itself; PasteAsync pastes text itself
        // when the clipboard has no file or picture.
        if (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Control) { e.Handled = true; PasteAsync(); }
    }

    /// <summary>
    /// Inserts at the caret, moves the caret past the insertion and refocuses the box.
    /// </summary>
    void Insert(string s)
    {
        var v = text.Text ?? "";
        var c = Math.Clamp(text.CaretIndex, 0, v.Length);
        text.Text = v.Insert(c, s);
        text.CaretIndex = c + s.Length;
        text.Focus();
    }

    /// Wraps the selection, or puts an empty pair at the cursor when nothing is selected,
    /// in the markdown mark: bold, italic, strike, code.
    void Wrap(string mark)
    {
        var v = text.Text ?? "";
        var a = Math.Clamp(Math.Min(text.SelectionStart, text.SelectionEnd), 0, v.Length);
        var b = Math.Clamp(Math.Max(text.SelectionStart, text.SelectionEnd), 0, v.Length);
        // With no selection, both ends collapse onto the caret and an empty pair is inserted
        // there.
        if (a == b) a = b = Math.Clamp(text.CaretIndex, 0, v.Length);
        // Example: "abc" with "b" selected and "*" gives "a*b*c", and the selection moves to 2..3,
        // so "b" stays selected.
        text.Text = v[..a] + mark + v[a..b] + mark + v[b..];
        text.Focus();
        text.SelectionStart = a + mark.Length;
        text.SelectionEnd = b + mark.Length;
        text.CaretIndex = b + mark.Length;
    }

    /// Bullets and numbers: puts the mark at the start of every line the selection
    /// touches and leaves the cursor after the last one.
    void PrefixLines(Func<int, string> make)
    {
        var v = text.Text ?? "";
        var a = Math.Clamp(Math.Min(text.SelectionStart, text.SelectionEnd), 0, v.Length);
        var b = Math.Clamp(Math.Max(text.SelectionStart, text.SelectionEnd), 0, v.Length);
        if (a == b) a = b = Math.Clamp(text.CaretIndex, 0, v.Length);
        // Steps back to the start of the line holding the selection start. A selection starting
        // right after a newline keeps that start.
        var start = a == 0 ? 0 : v.LastIndexOf('\n', a - 1) + 1;
        // Only text up to the selection end is split, so the rest of the last touched line is left
        // as it was.
        var lines = v[start..b].Split('\n');
        // Example: "one\ntwo" fully selected with numbers gives "1. one\n2. two".
        var done = string.Join('\n', lines.Select((l, i) => make(i) + l));
        text.Text = v[..start] + done + v[b..];
        text.Focus();
        text.CaretIndex = start + done.Length;
    }

    /// Asks for an address, adds "https://" when no scheme was given, and inserts it at
    /// the cursor with a space before it if needed.
    async void InsertLink()
    {
        var url = await MessageActions.Prompt(this, L.T("composer.linkPrompt"), "https://");
        if (string.IsNullOrWhiteSpace(url) || url.Trim() == "https://") return;
        var u = System.Text.RegularExpressions.Regex.IsMatch(url.Trim(), "^https?://", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            ? url.Trim() : "https://" + url.Trim();
        var v = text.Text ?? "";
        var c = Math.Clamp(text.CaretIndex, 0, v.Length);
        // Adds a leading space only when the character before the caret is not whitespace; a
        // trailing space always follows the link.
        var lead = c > 0 && !char.IsWhiteSpace(v[c - 1]) ? " " : "";
        Insert(lead + u + " ");
    }

    async void Attach()
    {
        // Without a storage provider there is no file picker, so nothing happens.
        var window = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (window == null) return;
        try
        {
            // Picked files upload one after another. UploadItem reports its own failures, so this
            // catch reports picker errors.
            foreach (var f in await window.OpenFilePickerAsync(new FilePickerOpenOptions { Title = L.T("composer.tool.attach"), AllowMultiple = true }))
                await UploadItem(f);
        }
        catch (Exception e) { Failed?.Invoke(e.Message); }
    }

    /// A screenshot sits on the clipboard as a picture, so ctrl+V has to turn that into a
    /// file to send. Anything else (text) pastes as it always did.
    async Task PasteAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        try
        {
            // Order of checks: no clipboard data pastes as text, then files upload, then a picture
            // uploads as a PNG, and anything else pastes as text below.
            using var data = await clipboard.TryGetDataAsync();
            if (data == null) { text.Paste(); return; }
            var items = await data.TryGetFilesAsync();
            if (items is { Length: > 0 })
            {
                foreach (var item in items) await UploadItem(item);
                return;
            }
            using var bmp = await data.TryGetBitmapAsync();
            if (bmp != null)
            {
                // Counts as an upload, so sending waits until the picture has been stored.
                uploading++;
                Redraw();
                try
                {
                    byte[] png;
                    // Encodes the picture into memory; empty output is reported as a failure.
                    using (var ms = new MemoryStream()) { bmp.Save(ms); png = ms.ToArray(); }
                    if (png.Length == 0) throw new Exception(L.T("app.composer.pasteEmpty"));
                    // Named after the localized "pasted image" label plus a timestamp, such as
                    // "... 2024-01-31 14.05.09.png".
                    files.Add(await store.UploadBytes($"{L.T("app.composer.pastedImage")} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png", png, "image/png"));
                }
                catch (Exception e) { Failed?.Invoke(L.T("app.composer.pastedImage") + ": " + e.Message); }
                // Runs after the inner catch as well, so the counter always drops back.
                uploading--;
                Redraw();
                return;
            }
        }
        catch { /* clipboard went away; fall through to the text paste */ }
        text.Paste();
    }

    async Task UploadItem(IStorageItem item)
    {
        // Only files upload; folders and other storage items are skipped without touching the
        // counter.
        if (item is not IStorageFile f) return;
        uploading++;
        Redraw();
        // The stream stays open only for the upload, and the file joins the list only if the
        // upload succeeds.
        try { await using var s = await f.OpenReadAsync(); files.Add(await store.Upload(f.Name, s)); }
        catch (Exception e) { Failed?.Invoke(f.Name + ": " + e.Message); }
        // The catch above swallows failures, so the counter always comes back down.
        uploading--;
        Redraw();
    }

    void Redraw()
    {
        pending.Children.Clear();
        // One chip per file; its remove button drops the file and redraws.
        foreach (var f in files.ToList())
        {
            var remove = new Button { Content = Icons.Get("x", 12, Pal.Gray500, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 0) };
            ToolTip.SetTip(remove, L.T("composer.removeFile"));
            remove.Click += (_, _) => { files.Remove(f); Redraw(); };
            pending.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 4, 4, 4), CornerRadius = new CornerRadius(8), Background = Pal.Gray100,
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
                {
                    Icons.Get(f.IsImage ? "image" : "file-text", 14, Pal.Gray600, 2),
                    new TextBlock { Text = f.Name, FontSize = 12, MaxWidth = 180, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                    remove,
                } },
            });
        }
        // One shared line for all uploads in flight.
        if (uploading > 0) pending.Children.Add(new TextBlock { Text = L.T("app.composer.uploading"), FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
        pending.IsVisible = pending.Children.Count > 0;
        // Files and the upload count both feed CanSend, so the send button is repainted here.
        PaintSend();
    }

    async void Send(DateTime? at = null)
    {
        var body = text.Text?.Trim() ?? "";
        // Covers both the Enter key and the send button, which can fire while nothing can be sent.
        if (channel() is not int id || !CanSend) return;
        // Snapshot of files, announce, text and parent taken before anything is cleared or
        // awaited; the catch uses them to restore.
        var sending = files.ToList();
        // The flag counts only if the announce button is shown here.
        var wasAnnounce = announce && announceButton.IsVisible;
        var keep = text.Text ?? "";
        var parentId = parent();
        // Clearing the text runs OnText, which also saves the empty draft.
        text.Text = "";
        files.Clear();
        announce = false;
        PaintAnnounce();
        Redraw();
        CloseMention();
        try
        {
            // A time means scheduling; the note confirms it and hides itself after four seconds.
            if (at is { } when)
            {
                await store.Schedule(id, body, parentId, sending.Select(f => f.Id).ToList(), wasAnnounce, when);
                note.Text = L.T("mail.view.scheduledFor", ("when", When.Label(when)));
                note.IsVisible = true;
                DispatcherTimer.RunOnce(() => note.IsVisible = false, TimeSpan.FromSeconds(4));
            }
            else
            {
                await store.SendMessage(id, body, parentId, sending.Select(f => f.Id).ToList(), wasAnnounce);
            }
        }
        catch (Exception e)
        {
            // Puts back the untrimmed text, the files and the announce flag, then reports the
            // error.
            text.Text = keep;
            files.AddRange(sending);
            announce = wasAnnounce;
            PaintAnnounce();
            Redraw();
            Failed?.Invoke(e.Message);
        }
    }

    /// <summary>
    /// OpenMention fills exactly one of User, Group or Special per row. Member is false only for
    /// users outside the channel; groups and specials always count as members.
    /// </summary>
    record Candidate(string Name, User? User, UserGroup? Group, string? Special, bool Member);
}
