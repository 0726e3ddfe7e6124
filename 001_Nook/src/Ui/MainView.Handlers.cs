using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    /// <summary>Reacts to a message with the given emoji, through the caller's runner.</summary>
    void ReactWith(Message m, string emoji, Action<Func<Task>> run) =>
        run(() => store.React(m, emoji));

    /// <summary>Creates a task from a message.</summary>
    Task CreateTaskFrom(Message m, string title) =>
        store.CreateTask(title, null, null, null, m.Id, null, null);

    /// <summary>Once a channel is shown: to the unread line if it was just opened, else to the newest.</summary>
    void ScrollAfterOpen(int channelId, bool opened)
    {
        // The user may have switched channels while this one loaded; scrolling then would move a
        // different chat.
        if (store.Selected != channelId) return;
        if (opened && unreadLine?.TranslatePoint(new Point(0, 0), messages) is { } p)
        {
            // Puts the unread line 15% of the viewport below the top edge, clamped so the offset
            // never goes negative.
            scroller.Offset = new Vector(0, Math.Max(0, p.Y - scroller.Viewport.Height * 0.15));
            return;
        }
        scroller.ScrollToEnd();
    }

    /// <summary>The in-place editor of a message: draft, save, cancel, keys and focus.</summary>
    void WireEditBox(Message m, TextBox box, Button cancel, Button save)
    {
        box.TextChanged += (_, _) => editDraft = box.Text ?? "";

        async void Save()
        {
            var text = (box.Text ?? "").Trim();
            // A blank edit is ignored and the editor stays open.
            if (text.Length == 0) return;
            // The edit state is cleared before awaiting, so a second Enter or click during the
            // save finds no editor left to submit.
            editingId = null;
            await Try(() => store.Edit(m, text));
            RedrawEditing(m);
        }

        cancel.Click += (_, _) => StopEdit(m);
        save.Click += (_, _) => Save();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                StopEdit(m);
                return;
            }
            // Shift+Enter is left to the text box so it inserts a line break; plain Enter saves.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                Save();
            }
        };
        // Focus is deferred until the box is in the visual tree and laid out; the caret goes to
        // the end of the existing text.
        box.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text?.Length ?? 0;
        });
    }

    /// <summary>The update button: installs, showing progress, and reports a failure.</summary>
    void WireInstall(Button b, TextBlock status, ProgressBar bar)
    {
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            string? error;
            try
            {
                error = await Updater.Shared.Install(
                    t => status.Text = t,
                    f => { bar.IsVisible = true; bar.Value = f; });
            }
            catch (Exception ex)
            {
                // An exception is reported the same way as an error string returned by Install.
                error = ex.Message;
            }
            // A null result means success, and the button stays disabled after it; on failure it
            // is enabled again so the install can be retried.
            if (error != null)
            {
                status.Text = L.T("app.settings.restart");
                bar.IsVisible = false;
                b.IsEnabled = true;
                InlineError.Show(b, store, error);
            }
        };
    }

    /// <summary>The workspace header: logo, name and chevron.</summary>
    void PaintWorkspaceButton(Button ws)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(WorkspaceLogo(24));
        row.Children.Add(new TextBlock
        {
            Text = store.Workspace?.Name ?? "", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230
        });
        row.Children.Add(Icons.Get("chevron-down", 14, Pal.SideMuted, 2));
        ws.Content = row;
    }

    /// <summary>Repaints the workspace header and, unless it is open, refills its menu.</summary>
    void RefreshWorkspaceMenu(Button ws, MenuFlyout menu)
    {
        PaintWorkspaceButton(ws);
        // Items are not replaced while the menu is open, so entries do not change under the
        // pointer.
        if (menu.IsOpen) return;
        menu.Items.Clear();
        foreach (var item in WorkspaceMenuItems())
            menu.Items.Add(item);
    }

    /// <summary>The clear button of the search box, shown only while there is text.</summary>
    void WireSearchClear(Button clear)
    {
        clear.Click += (_, _) =>
        {
            search.Text = "";
            ShowSearch(null);
        };
        search.TextChanged += (_, _) => clear.IsVisible = (search.Text ?? "").Length > 0;
    }

    /// <summary>Opens what a notification points at: its thread, or the message flashed.</summary>
    async Task OpenNotification(AppNotification n, int channelId)
    {
        // A parent id means the notification belongs to a thread reply and wins over a plain
        // message id.
        if (n.Link.ParentId is int parentId)
        {
            await store.Select(channelId);
            await store.OpenThread(parentId);
        }
        else if (n.Link.MessageId is int messageId)
        {
            flash = messageId;
            // Selects the channel and pages back until the message is loaded, as search's go-to does.
            await store.GoTo(new Message(messageId, channelId, 0, null, "", 0, null, null, null, "", null, null, null, [], [], null));
            ShowMessages(true, false);
        }
        else await store.Select(channelId);
    }

    /// <summary>Keeps the view where it was once older messages have grown the list above it.</summary>
    void KeepAnchorAfterOlder((double, double) anchor)
    {
        void Restore(object? sender, EventArgs e)
        {
            // Until layout has grown the extent past the height saved before loading, the older
            // rows are not measured yet; restoring now would jump, so the handler stays attached
            // for a later pass.
            if (scroller.Extent.Height <= anchor.Item1) return;
            // Detached before moving the offset, so the layout pass this triggers does not run the
            // restore a second time.
            scroller.LayoutUpdated -= Restore;
            // New offset is old offset plus the height added above. Saved extent 2000 and offset
            // 150, new extent 3200: offset becomes 3200 - 2000 + 150 = 1350, so the same message
            // stays in view.
            scroller.Offset = new Vector(scroller.Offset.X, scroller.Extent.Height - anchor.Item1 + anchor.Item2);
            olderAnchor = null;
        }
        scroller.LayoutUpdated += Restore;
    }

    /// <summary>Adds an entry to a channel menu.</summary>
    static void AddMenuItem(MenuFlyout menu, string title, Action act, string? icon = null)
    {
        var item = new MenuItem { Header = title };
        if (icon != null)
            item.Icon = Icons.Get(icon, 15, Pal.Gray600, 2);
        item.Click += (_, _) => act();
        menu.Items.Add(item);
    }

    void OpenUrl(string url) => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(new Uri(url));

    void ShareMeetingLink(Channel c, string provider) =>
        Dialogs.Safe(store, () => ShareMeeting.Show(this, store, c.Id, provider));

    void StartMeetSafe() => Dialogs.Safe(store, RunUrgentMeet);

    void ZoomMeetingSafe(Channel c) => Dialogs.Safe(store, () => ZoomMeetingIn(c));

    /// <summary>Creates a Zoom meeting, posts its link in the channel and joins it here when possible.</summary>
    async Task ZoomMeetingIn(Channel c)
    {
        // Without a connected Zoom account the settings page opens instead and no meeting is
        // created.
        if (store.Zoom?.Connected != true)
        {
            TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(store.Web("/?settings=connections"));
            return;
        }
        var topic = c.IsDM ? L.T("channel.zoomTopic", ("name", store.Me?.Name ?? "")) : "#" + c.Name;
        var meeting = await store.CreateZoomMeeting(topic, null, 30);
        // The link is posted before joining, so the channel gets it even when joining here is not
        // possible.
        await store.Send(c.Id, meeting.JoinUrl, null, null);
        if (store.ZoomJoinInNook(meeting.JoinUrl, "Zoom", meeting.Topic) != null)
            ZoomUi.Join(this, store, meeting.JoinUrl, "Zoom", meeting.Topic);
    }

    void NewZoomMeeting(Channel c)
    {
        OpenUrl("https://zoom.us/start/videomeeting");
        ShareMeetingLink(c, "Zoom");
    }

    void NewGoogleMeet(Channel c)
    {
        OpenUrl("https://meet.google.com/new");
        ShareMeetingLink(c, "Google Meet");
    }

    void NewTeamsMeeting(Channel c)
    {
        OpenUrl("https://teams.microsoft.com/l/meeting/new");
        ShareMeetingLink(c, "Microsoft Teams");
    }

    void ShareOtherMeeting(Channel c) => ShareMeetingLink(c, "");

    /// <summary>Fills a list with the pinned messages of a channel.</summary>
    async void LoadPins(int channelId, StackPanel list)
    {
        List<Message> pins;
        try
        {
            pins = await store.Pins(channelId);
        }
        catch (Exception e)
        {
            list.Children.Clear();
            list.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red, Margin = new Thickness(20) });
            return;
        }
        // Clearing happens after the await so the previous content stays visible while the pins
        // load.
        list.Children.Clear();
        if (pins.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = L.T("channel.pins.empty"), Foreground = Pal.Gray500,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(40)
            });
        }
        // Runs on an empty list too; the empty notice is then the only child.
        foreach (var m in pins)
            list.Children.Add(MessageRow(m, false, true, true));
    }

    void CloseDetails()
    {
        detailsOpen = false;
        details.IsVisible = false;
    }

    async void PollMail()
    {
        try
        {
            // Poll failures are dropped; the rail keeps its last value until the next tick.
            mailUnread = await store.MailUnread();
            BuildRail();
        }
        catch
        {
        }
    }

    async void PollMeeting()
    {
        try
        {
            meeting = await store.NextMeeting();
            BuildRail();
        }
        catch
        {
        }
    }

    void OnMeetingTick(object? sender, EventArgs e) => PollMeeting();

    void OnRailTick(object? sender, EventArgs e)
    {
        // The rail is rebuilt only while a meeting is known, since its display changes with time.
        if (meeting != null) BuildRail();
    }

    void OnMailTick(object? sender, EventArgs e) => PollMail();

    void OnSummariesTick(object? sender, EventArgs e) => store.LoadSummaries();

    void HookWindowActivation(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window w)
            w.Activated += OnWindowActivated;
    }

    void OnWindowActivated(object? sender, EventArgs e)
    {
        // Each time the window gains focus, the meeting check runs again until canMeet is set.
        if (!canMeet) CheckMeet();
    }

    void OnSearchKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var term = (search.Text ?? "").Trim();
            if (term.Length > 0) ShowSearch(term);
        }
        if (e.Key == Key.Escape)
        {
            search.Text = "";
            ShowSearch(null);
        }
    }

    /// <summary>Near the top of the chat, loads older messages, keeping the spot.</summary>
    void OnChatScrolled(object? sender, ScrollChangedEventArgs e)
    {
        if (store.Selected is not int sid) return;
        // Only the top 200 pixels of the chat count as near enough to fetch older messages.
        if (scroller.Offset.Y >= 200) return;
        // Loads only when the content overflows, the server reports more history, no load is
        // running, and more than a second has passed since the chat was shown, so the initial
        // scroll into place cannot trigger a load.
        if (scroller.Extent.Height > scroller.Viewport.Height && store.HasMore.GetValueOrDefault(sid) && !loadingOlder
            && (DateTime.Now - chatShownAt).TotalSeconds > 1)
        {
            loadingOlder = true;
            // Extent and offset are captured before the load so the anchor handler can measure how
            // much height was inserted above.
            olderAnchor = (scroller.Extent.Height, scroller.Offset.Y);
            Dialogs.Safe(store, async () =>
            {
                try
                {
                    await store.LoadOlder(sid);
                }
                finally
                {
                    // Cleared in finally so a failed load does not block every later attempt.
                    loadingOlder = false;
                }
            });
        }
    }

    void UnhookStore(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Detaches the store handlers when the view leaves the tree, so the store no longer holds
        // this view or updates it.
        store.Changed -= OnChanged;
        store.Oops -= ShowOops;
        store.OlderLoaded -= OnOlder;
    }
}
