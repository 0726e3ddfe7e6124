/*
 * Builds and refreshes the channel screen: a three-row chat grid (header with tabs and call
 * banner, message column, composer), a side thread pane, and a workspace welcome page layered over
 * the grid. UpdateHeader drives most refreshes: it resets the tab on conversation change, toggles
 * the welcome page, and repaints header and composers. ShowMessages and ShowThread clear their
 * columns and rebuild them through Fill, which inserts day pills, the unread divider and call
 * records, and decides which lines group under the one above. Channel rows are indexed in
 * rowsById, and the position flags are set here for the scrolling helpers.
 */
namespace Nook.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nook.Core;

/// The channel screen.
public partial class MainView : UserControl
{
    /// <summary>
    /// Lays out the chat grid once. tabBody spans rows 1 and 2, covering the composer's row while a
    /// non-message tab is showing. welcome is added last and spans all three rows, so it draws over
    /// everything else. headerStack is kept as chatTop so ShowWelcome can hide it.
    /// </summary>
    void BuildChat()
    {
        headerBar.BorderBrush = Pal.Line;
        headerBar.BorderThickness = new Thickness(0, 0, 0, 1);
        var headerStack = new StackPanel { Children = {
            headerBar,
            new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = tabs },
            CallUi.Banner(store) } };
        // Fills the tabs control placed in the header stack above.
        BuildTabs();
        chat.Children.Add(headerStack);
        scroller.Content = messages;
        Grid.SetRow(scroller, 1);
        chat.Children.Add(scroller);
        Grid.SetRow(tabBody, 1); Grid.SetRowSpan(tabBody, 2);
        chat.Children.Add(tabBody);
        Grid.SetRow(composer, 2);
        chat.Children.Add(composer);
        Grid.SetRowSpan(welcome, 3);
        chat.Children.Add(welcome);
        chatTop = headerStack;
        BuildJumpPill();
        // A failed send from either composer goes to the same ShowOops handler.
        composer.Failed += ShowOops;
        threadComposer.Failed += ShowOops;

        // Thread pane. Its own header: the close mark and the word. Margin 16x12.
        var close = new Button
        {
            Content = new TextBlock { Text = "✕", FontSize = 14, Foreground = Pal.Gray500 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        // Closing asks the store to open no thread, passing the call through Dialogs.Safe with the
        // store.
        close.Click += (_, _) => Dialogs.Safe(
            store, () => store.OpenThread(null));
        // The close mark is docked right before the title is added, so the title fills the
        // remaining width.
        var head = new DockPanel { Margin = new Thickness(16, 12) };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock
        {
            Text = L.T("thread.title"), FontSize = 17, FontWeight = FontWeight.Bold,
            Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center,
        });
        threadScroller.Content = threadList;
        Grid.SetRow(threadScroller, 1);
        Grid.SetRow(threadComposer, 2);
        // Header, replies and reply composer sit in Auto, star and Auto rows, so only the reply
        // list stretches and scrolls.
        threadPane.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = head },
                threadScroller,
                threadComposer,
            },
        };
        threadPane.Background = Pal.Surface;
        threadPane.BorderBrush = Pal.Line;
        threadPane.BorderThickness = new Thickness(1, 0, 0, 0);
    }

    /// <summary>
    /// Asks whether the connected Google calendar offers Meet. canMeet is true only when Meet is
    /// exactly true, so a null answer counts as no. Any exception sets it false instead of escaping
    /// this async void method. The header is repainted either way.
    /// </summary>
    async void CheckMeet()
    {
        try { var o = await store.ConnectedCalendarOptions("google"); canMeet = o.Meet == true; }
        catch { canMeet = false; }
        UpdateHeader();
    }

    /// Show or hide the workspace welcome; its page is rebuilt only when the workspace
    /// name, logo or the presence of channels changes.
    void ShowWelcome(bool on)
    {
        // The visibility flags are reapplied on every call, even when the page itself is not
        // rebuilt. The scroller and composer show only on the messages tab, and tabBody only on
        // the other tabs.
        welcome.IsVisible = on;
        if (chatTop != null) chatTop.IsVisible = !on;
        scroller.IsVisible = !on && chatTab == "messages";
        composer.IsVisible = !on && chatTab == "messages";
        tabBody.IsVisible = !on && chatTab != "messages";
        if (!on) return;
        var w = store.Workspace;
        // The key joins name, logo URL and whether the channel list is empty, so renaming the
        // workspace or adding its first channel rebuilds the page. Reselecting nothing does not
        // rebuild it.
        var key = $"{w?.Name}|{w?.LogoUrl}|{store.Channels.Count == 0}";
        if (key == welcomeFor) return;
        welcomeFor = key;
        welcome.Children.Clear();

        var mark = new Border
        {
            Width = 104, Height = 104, CornerRadius = new CornerRadius(24),
            ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The bundled icon shows at once and stays as the mark unless the logo below arrives and
        // decodes.
        var img = new Image { Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Nook/Assets/nook-icon.png"))) };
        mark.Child = img;
        if (w?.LogoUrl is { } logoUrl)
        {
            // The continuation may run off the UI thread. A faulted or cancelled download returns
            // early, and success is posted back to the UI thread before the Image is touched.
            store.Api.Bytes(logoUrl).ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // Bytes that fail to decode are ignored, so the default icon remains.
                    try { img.Source = new Bitmap(new MemoryStream(t.Result)); img.Stretch = Stretch.UniformToFill; }
                    catch { }
                });
            });
        }
        welcome.Children.Add(mark);
        welcome.Children.Add(new TextBlock
        {
            Text = w?.Name ?? "Nook", FontSize = 18, FontWeight = FontWeight.Bold,
            Foreground = Pal.Gray900, HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The subtitle asks the user to pick a channel when any exist, and otherwise says the
        // workspace is empty.
        welcome.Children.Add(new TextBlock
        {
            Text = store.Channels.Count > 0 ? L.T("workspace.welcome.pick") : L.T("workspace.welcome.empty"),
            FontSize = 14, Foreground = Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center,
        });
    }

    void UpdateHeader()
    {
        // A tab belongs to a conversation: switching channel drops back to the messages.
        if (store.Selected != tabFor) { tabFor = store.Selected; if (chatTab != "messages") { chatTab = "messages"; ShowTab(); } }
        ShowWelcome(store.Selected == null);
        // A selected id that is missing from Channels takes the else branch, just like no
        // selection: details close and the composer is disabled with an empty placeholder.
        if (store.Selected is int id && store.Channels.TryGetValue(id, out var channel))
        {
            PaintHeader(channel);
            composer.SetPlaceholder(channel.IsDM
                ? L.T("channel.placeholder.dm", ("name", store.Title(channel)))
                : L.T("channel.placeholder.channel", ("channel", channel.Name)));
            // An open details panel follows the newly selected channel.
            if (detailsOpen) details.Show(id);
            composer.IsEnabled = true;
        }
        else
        {
            details.IsVisible = detailsOpen = false;
            PaintHeader(null);
            composer.SetPlaceholder("");
            composer.IsEnabled = false;
        }
        threadComposer.SetPlaceholder(L.T("thread.replyPlaceholder"));
        composer.Refresh();
        threadComposer.Refresh();
    }

    /// Redraw the channel's messages.
    void ShowMessages(bool keepPosition, bool fromOlder = false)
    {
        // Whether the reader had read to the bottom. The column is about to be cleared, so
        // this is read before it is rebuilt.
        var wasAtBottom = scroller.Offset.Y >= scroller.Extent.Height - scroller.Viewport.Height - 40;
        // A full redraw (keepPosition false) restamps when the channel was shown.
        if (!keepPosition) chatShownAt = DateTime.Now;   // the channel changed
        shown = store.Selected;
        messages.Children.Clear();
        // rowsById is rebuilt by Fill, so stale rows from the previous channel never stay indexed.
        rowsById.Clear();
        // With no selection, the column stays empty after clearing.
        if (store.Selected is not int cid) return;
        Fill(messages, store.Messages.GetValueOrDefault(cid) ?? new(), inThread: false);
        // A pending flash takes over positioning. The last message id is recorded and FlashIfAsked
        // handles it, instead of PlaceChat applying the bottom test taken before the clear.
        if (flash != null)
        {
            positioned = true;
            lastShownId = store.Messages.GetValueOrDefault(cid)?.LastOrDefault()?.Id;
            FlashIfAsked();
        }
        else PlaceChat(keepPosition, fromOlder, wasAtBottom, cid);
    }

    /// Redraw the open thread: the message that started it, then every reply under it.
    void ShowThread(bool keepPosition)
    {
        shownThread = store.OpenThreadId;
        threadPane.IsVisible = shownThread != null;
        // Opening a thread closes the details panel, so the two are never open together.
        if (shownThread != null && detailsOpen) { detailsOpen = false; details.IsVisible = false; }
        threadList.Children.Clear();
        if (shownThread is not int id) return;
        var root = store.Find(id);
        var all = new List<Nook.Core.Message>();
        // If the root message cannot be found, the pane shows only the replies.
        if (root != null) all.Add(root);
        all.AddRange(store.Threads.GetValueOrDefault(id) ?? new());
        Fill(threadList, all, inThread: true);
        // Replies land on an open thread as they are sent; scrolling on the next
        // pass keeps that last line in view instead of running off the bottom edge.
        Dispatcher.UIThread.Post(() => threadScroller.ScrollToEnd(),
            DispatcherPriority.Background);
    }

    /// Build one page of rows into a column: day changes, the unread divider, grouped lines.
    void Fill(StackPanel panel, List<Nook.Core.Message> list, bool inThread)
    {
        Nook.Core.Message prev = null;
        // First unread in the channel column; the divider goes above it.
        int? firstUnread = null;
        // Only the channel column gets the unread divider and the intro, and unreadLine is reset
        // so it points at this page's divider or stays null.
        if (panel == messages && store.Selected is int cid)
        {
            unreadLine = null;
            firstUnread = store.FirstUnreadId(cid, list);
            // With no older page left to load, the channel's intro heads the list.
            if (store.Messages.ContainsKey(cid) && !store.HasMore.GetValueOrDefault(cid)
                && store.Channels.TryGetValue(cid, out var ch))
                panel.Children.Add(ChannelIntro(ch));
        }
        foreach (var m in list)
        {
            // Days are compared on local dates, so midnight follows the machine's time zone.
            var day = Local(m.CreatedAt).Date;
            // A centred pill marks each new day.
            if (!inThread && (prev == null || Local(prev.CreatedAt).Date != day))
                panel.Children.Add(DayLine(day));
            // unreadLine keeps the divider so other code can find it. The first unread message is
            // never grouped, so it always starts with a full header.
            if (m.Id == firstUnread) panel.Children.Add(unreadLine = NewMessagesDivider());
            // A line joins the one above when the same sender wrote it within five minutes on
            // the same day and no divider, card, announcement or call record splits them; in a
            // thread the first reply stays apart from the root.
            bool grouped = m.Id != firstUnread && prev != null && prev.UserId == m.UserId
                && prev.BotId == m.BotId && m.Card == null && m.Kind != "announcement"
                && !prev.IsCallRecord && m.CreatedAt - prev.CreatedAt < 300000
                && Local(prev.CreatedAt).Date == day && (!inThread || prev.ParentId != null);
            // Grouping uses a millisecond gap below 300000. A line at 10:04:59 after one at
            // 10:00:00 (299000 ms) groups, but one at 10:05:00 does not. Call records always get
            // their own row type.
            Control row = m.IsCallRecord ? CallRecordRow(m)
                : MessageRow(m, grouped, inThread, true);
            // Thread rows are not indexed, so the same root shown in the thread pane cannot
            // replace its entry in the channel column's index.
            if (!inThread) rowsById[m.Id] = row;
            panel.Children.Add(row);
            prev = m;
        }
    }

    /// <summary>
    /// Converts Unix epoch milliseconds (UTC) to local wall-clock time.
    /// </summary>
    static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>
    /// Builds the centred grey pill placed before the first message of each local day, showing the
    /// weekday, day and month.
    /// </summary>
    static Control DayLine(DateTime day)
    {
        var today = DateTime.Today;
        var date = day == today.AddDays(1) ? Nook.Core.L.Date(day, "dddd d MMMM") : Nook.Core.L.Day(day, "dddd d MMMM");
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 6),
            Padding = new Thickness(10, 3), CornerRadius = new CornerRadius(10),
            Background = Pal.Gray100,
            Child = new TextBlock
            {
                Text = date,
                FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600,
            },
        };
    }

    /// <summary>
    /// Wraps a 36-pixel avatar in a borderless button that opens that user's profile anchored to
    /// the button.
    /// </summary>
    Control ProfileButton(int userId)
    {
        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = Avatar.Make(store, store.Users.GetValueOrDefault(userId), 36),
        };
        button.Click += (_, _) => StatusUi.ShowProfile(button, store, userId);
        return button;
    }

    /// A call record: how the call went, its time, and a button to call again.
    /// Margin 20 6. A missed call's tile is red-tinted.
    Control CallRecordRow(Nook.Core.Message m)
    {
        // A message without call data is treated as an answered call placed by its sender.
        var c = m.Call ?? new Nook.Core.CallRecord("answered", m.UserId, null, null, null);
        // Only the person who did not place a missed call sees it as missed and red. The caller
        // sees "not answered" in normal colours instead.
        bool caller = c.CallerId == store.Me?.Id, missed = c.Missed && !caller;
        var title = !c.Missed ? L.T("message.call.ended", ("duration", c.DurationText))
            : caller ? L.T("message.call.notAnswered")
            : L.T("message.call.missedFrom", ("name", store.NameOf(c.CallerId, null)));
        var fg = missed ? Pal.Red : Pal.AccentText;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = missed ? new SolidColorBrush(Color.FromArgb(31, 220, 38, 38)) : Pal.AccentSoft,
            Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get("phone", 14, fg, 2) },
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = missed ? Pal.Red : Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = L.Time(Local(m.CreatedAt)), FontSize = 12, Foreground = Pal.Gray500 },
            },
        });
        // The call-back button is left out while a call is already active in that message's
        // channel.
        if (store.ActiveCall != m.ChannelId)
        {
            var back = new Button
            {
                Content = new TextBlock { Text = L.T(missed ? "message.call.callBack" : "message.call.callAgain"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                Background = Pal.AccentSoft, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The button starts a new call in the record's channel.
            back.Click += (_, _) => store.StartCall(m.ChannelId);
            row.Children.Add(back);
        }
        return new Border
        {
            Margin = new Thickness(20, 6), Padding = new Thickness(8, 7, 10, 7), HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(12), Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
            Child = row,
        };
    }
}
