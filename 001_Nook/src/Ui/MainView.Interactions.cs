using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public partial class MainView : UserControl
{
    // ---------------------------------------------------------------
    // Reactions — one pill per emoji with a count; click toggles yours.

    Control Reactions(Message m, List<Reaction> rs)
    {
        var row = new WrapPanel();
        foreach (var r in rs)
        {
            // -1 stands for "no user" when signed out, so no reaction counts as mine then.
            var mine = r.UserIds.Contains(store.Me?.Id ?? -1);
            // Unknown user ids show as "?" in the tooltip rather than being dropped, so the name
            // list matches the count.
            var who = string.Join(", ", r.UserIds.Select(id => store.Users.GetValueOrDefault(id)?.Name ?? "?"));
            var b = new Button
            {
                Margin = new Thickness(0, 2, 6, 0), Padding = new Thickness(8, 2),
                CornerRadius = new CornerRadius(12),
                Background = mine ? Pal.AccentSoft : Pal.Gray100,
                BorderBrush = mine ? Pal.Accent : Brushes.Transparent, BorderThickness = new Thickness(1),
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
                    Children =
                    {
                        CustomEmoji.Image(store, r.Emoji, 16) ?? new TextBlock { Text = r.Emoji, FontSize = 13 },
                        new TextBlock
                        {
                            Text = r.UserIds.Count.ToString(), FontSize = 13,
                            FontWeight = FontWeight.SemiBold, Foreground = mine ? Pal.AccentText : Pal.Gray700
                        }
                    } }
            };
            ToolTip.SetTip(b, who);
            b.Click += (_, _) => InlineError.Run(row, store, () => store.React(m, r.Emoji));
            row.Children.Add(b);
        }
        return row;
    }

    public async Task DebugUi(string script) => await Task.CompletedTask;
    async Task DebugExtra(string step, Control row) => await Task.CompletedTask;

    // ---------------------------------------------------------------
    // Misc.

    void SetUpExtras()
    {
        ((TextBlock)offlineBar.Child!).Text = L.T("workspace.reconnecting");
        // The id argument is ignored; any store change re-checks the connection state. Called once
        // immediately so the bar is correct before the first change.
        void OnChanged(int? _id) => offlineBar.IsVisible = store.Offline;
        OnChanged(null);
        store.Changed += OnChanged;
        // Shortcuts listen on the window while this view is in it.
        TopLevel top = null;
        // The window is only known once attached; the handler is added there and removed on detach
        // so a detached view never keeps receiving window keys.
        AttachedToVisualTree += (_, _) =>
        {
            top = TopLevel.GetTopLevel(this);
            if (top != null) top.KeyDown += OnShortcut;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (top != null) top.KeyDown -= OnShortcut;
            top = null;
        };
    }

    // Ctrl+K focuses the search; Esc closes the front-most thing.
    void OnShortcut(object sender, KeyEventArgs e)
    {
        // Keys already handled by a focused control, such as the inline editor's Enter and Esc,
        // are skipped here.
        if (e.Handled) return;
        var cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (cmd && e.Key == Key.OemComma)
        {
            e.Handled = true;
            // Ctrl+Shift+Comma opens workspace admin only for admins; for others the key is still
            // marked handled so it does nothing.
            if (shift) { if (store.IsAdmin) Dialogs.Safe(store, () => WorkspaceAdmin.Show(this, store, "general")); }
            else Dialogs.Safe(store, () => SettingsWindow.Show(this, store, "profile"));
            return;
        }
        if (cmd && !shift && e.Key == Key.K)
        {
            // While a panel is open, Ctrl+K is left unhandled so the panel's own handling of that
            // key still gets it.
            if (OpenSheet is not null) return;
            e.Handled = true;
            search.Focus();
            search.SelectAll();
            return;
        }
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            // Escape closes the front-most thing first: an open panel wins over search, then the
            // thread pane, then details.
            if (OpenSheet is { } top) { top.Close(); e.Handled = true; return; }
            // Escape pressed inside the search box is left to the box itself rather than closing
            // the search pane.
            if (e.Source == search) return;
            if (searchPane.IsVisible) { ShowSearch(null); e.Handled = true; }
            else if (threadPane.IsVisible) { Dialogs.Safe(store, () => store.OpenThread(null)); e.Handled = true; }
            else if (detailsOpen) { detailsOpen = false; details.IsVisible = false; e.Handled = true; }
        }
    }

    // ---------------------------------------------------------------
    // Context menus.

    ContextMenu MessageMenu(Message m, bool inThread)
    {
        var cm = new ContextMenu();
        foreach (var i in MessageMenuItems(m, inThread, cm)) cm.Items.Add(i);
        return cm;
    }

    /// <summary>The same list as a clickable "..." popup — a context menu is only
    /// reachable by right-click, which on a trackpad is easy to miss.</summary>
    MenuFlyout MessageMoreMenu(Message m, bool inThread, Control near)
    {
        var f = new MenuFlyout();
        foreach (var i in MessageMenuItems(m, inThread, near)) f.Items.Add(i);
        return f;
    }

    List<Control> MessageMenuItems(Message m, bool inThread, Control near)
    {
        // Re-reads the message by id so the menu reflects its latest state rather than the copy
        // captured when the row was drawn; falls back to the passed row if it is no longer found.
        m = store.Find(m.Id) ?? m; // use the current row — this menu may have opened on an edit
        // A bot's message belongs to the bot, not the sender who clicked it, so Edit/Delete
        // stay off for it.
        var own = m.UserId == store.Me?.Id && m.BotId is null;
        var items = new List<Control>();

        MenuItem Item(string header, Action act)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => act();
            items.Add(mi);
            return mi;
        }

        // Quick-reaction entries along the top.
        if (!own) foreach (var e in Quick)
        {
            // Copied into a local so each menu item's lambda keeps its own emoji.
            var emoji = e;
            Item(L.T("app.main.react", ("emoji", emoji)), () => Dialogs.Safe(store, () => store.React(m, emoji)));
        }
        if (!own) items.Add(new Separator());

        if (!inThread) Item(L.T("message.tool.replyInThread"), () => _ = store.OpenThread(m.Id));
        Item(L.T("app.chat.forwardMenu"), () => Dialogs.Safe(store, () => MessageActions.Forward(this, store, m)));
        items.Add((Control)Decisions.Menu(store, m, this, e => ShowOops(e.Message)));
        Item(L.T("message.tool.createTask"), () => CreateTaskFrom(m));
        if (CanPin(m)) Item(m.PinnedAt is null ? L.T("message.tool.pin") : L.T("message.tool.unpin"),
            () => Dialogs.Safe(store, () => store.SetPinned(m, m.PinnedAt is null)));
        var saved = store.SavedIds.Contains(m.Id);
        Item(saved ? L.T("message.tool.unsave") : L.T("message.tool.save"),
            () => Dialogs.Safe(store, () => store.SetSaved(m, !saved)));
        items.Add(MessageActions.RemindMenu(this, store, m));
        Item(L.T("app.chat.copyText"), () => _ = TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(Markup.Plain(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle)));
        if (own && !m.IsDeleted)
        {
            Item(L.T("common.edit"), () => StartEdit(m));
            Item(L.T("common.delete"), () => ConfirmDelete(m)).Foreground = Pal.Red;
        }
        return items;
    }

    void StartEdit(Message m)
    {
        editingId = m.Id;
        // The draft is the plain-text form of the body, with user ids replaced by names; an
        // unknown id is passed as null to Markup.Plain.
        editDraft = Markup.Plain(m.Body, id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle);
        RedrawEditing(m);
    }

    void StopEdit(Message m)
    {
        // Ignores a stop from a message that is no longer the one being edited, so a stale Cancel
        // cannot end another message's edit.
        if (editingId != m.Id) return;
        editingId = null;
        RedrawEditing(m);
    }

    // Both views draw from the loaded rows; rebuild whichever is showing so the swap is instant.
    void RedrawEditing(Message m)
    {
        // Rebuilds only views that actually contain the message: the channel list if the row is
        // loaded, and the thread if it is the open thread's root or a reply in it.
        if (m.ChannelId == store.Selected && rowsById.ContainsKey(m.Id)) ShowMessages(true, false);
        if (store.OpenThreadId != null && (m.ParentId == store.OpenThreadId || m.Id == store.OpenThreadId)) ShowThread(true);
    }

    /// <summary>An inline editor: textarea, sized to its content, with the usual
    /// shortcuts — Enter saves, Shift+Enter breaks a line, Esc cancels.</summary>
    Control EditBox(Message m)
    {
        TextBox box = null;
        box = new TextBox
        {
            Text = editDraft, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontSize = 15, MaxHeight = 240, MinWidth = 320,
            Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(128, 91, 75, 219), 1),
            Background = Pal.Surface,
            PlaceholderText = L.T("app.chat.editMessage")
        };
        // Resetting Height to NaN returns the box to auto-sizing so it grows with the text, up to
        // MaxHeight 240.
        box.TextChanged += (_, _) => { editDraft = box.Text ?? ""; box.Height = double.NaN; };

        var cancel = new Button { Content = L.T("common.cancel"), FontSize = 12, Padding = new Thickness(10, 3) };
        cancel.Click += (_, _) => StopEdit(m);
        var save = new Button
        {
            Content = L.T("common.save"), FontSize = 12, Padding = new Thickness(10, 3),
            Background = Pal.Accent, Foreground = Brushes.White
        };
        save.Click += (_, _) => _ = Commit(m);
        void Save() => _ = Commit(m);
        // Registered on the tunnel phase so Enter is caught before the TextBox inserts a newline;
        // Shift+Enter passes through and breaks the line.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            { e.Handled = true; Save(); }
            else if (e.Key == Key.Escape) { e.Handled = true; StopEdit(m); }
        }, RoutingStrategies.Tunnel);
        // Put the caret at the end the moment it opens.
        box.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            // Caret goes to the end of the text, e.g. a 12-character draft gets selection 12..12;
            // posted at Input priority so it runs after the box is focusable.
            var n = box.Text?.Length ?? 0;
            box.SelectionStart = n; box.SelectionEnd = n;
        }, DispatcherPriority.Input);

        return new StackPanel
        {
            Spacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { cancel, save }
                }
            }
        };
    }

    /// <summary>Laid out like a picture, but played, because that's what a GIF is.
    /// Clicking opens it larger in its own window.</summary>
    Control GifView(string url)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(10), ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new AnimatedImage(() => GifBytes(url)) { Width = 340, Height = 250 }
        };
        ToolTip.SetTip(box, L.T("app.message.biggerHint"));
        box.PointerReleased += (_, e) =>
        {
            // Only a left-button release opens the viewer; right or middle clicks are ignored.
            if (e.InitialPressMouseButton == MouseButton.Left) Dialogs.Safe(store, () => BigGif(url));
        };
        return box;
    }

    /// <summary>Modal rather than expanding in place: bursting a 340×250 spot out of
    /// a feed that's full of others moves everything below it.</summary>
    async Task BigGif(string url)
    {
        // The viewer needs an owning window; inside a non-window top level nothing opens.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var win = new Window
        {
            Title = "Nook", Width = 720, Height = 600, MinWidth = 560, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface
        };
        var close = new Button { Content = L.T("common.close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => win.Close();
        var top = new DockPanel { Margin = new Thickness(12), Children =
        {
            close,
            new TextBlock
            {
                Text = L.T("app.composer.poweredByKlipy"), FontSize = 11, FontWeight = FontWeight.SemiBold,
                Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center
            }
        } };
        // The close button is docked before the caption so the caption fills the remaining space
        // to its left.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(top, Dock.Bottom);
        win.Content = new DockPanel { Children =
        {
            top,
            new AnimatedImage(() => GifBytes(url)) { Stretch = Stretch.Uniform }
        } };
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        await win.ShowDialog(owner);
    }

    // ---------------------------------------------------------------
    // The in-window panel layer — the replacement for modal windows: the message
    // pane behind is dimmed while one panel shows. Only one is open at a time;
    // a new one closes whatever was showing.

    /// <summary>The open panel, if it hasn't closed itself. A panel's own keyboard
    /// shortcuts bow out while another one is sliding in or out.</summary>
    internal Sheet OpenSheet => openSheet is { IsOpen: true } s ? s : null;

    internal Sheet ShowPanel(bool wide, double maxWidth = 940, double maxHeight = 680)
    {
        if (TopLevel.GetTopLevel(this) is not Window top) return null;
        // Closing the previous panel first keeps the one-at-a-time rule; its close callback then
        // returns early because openSheet is reassigned below.
        openSheet?.Close();
        var frame = new Border
        {
            Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true,
            Margin = new Thickness(wide ? 20 : 40),
            MaxWidth = wide ? double.PositiveInfinity : maxWidth,
            MaxHeight = wide ? double.PositiveInfinity : maxHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 18, Blur = 80, Color = Color.FromArgb(64, 0, 0, 0) }),
            Focusable = true
        };
        // Outside clicks dismiss, same as Escape.
        Sheet sheet = null;
        var dim = new Border
        {
            Background = new SolidColorBrush(Colors.Black, 0.32)
        };
        // The sheet is assigned after this handler is attached, hence the null check; a click
        // before then does nothing.
        dim.PointerPressed += (_, _) => sheet?.Close();
        // Cleared before adding, so the layer always holds exactly the dim backdrop and one frame,
        // in that order, with the frame drawn on top.
        panelLayer.Children.Clear();
        panelLayer.Children.Add(dim);
        panelLayer.Children.Add(frame);
        panelLayer.IsVisible = true;
        sheet = new Sheet(top, frame, () =>
        {
            // Sheet close callbacks can fire late. Without this guard, an old panel closing after
            // a new one opened would clear the new panel's layer and null out openSheet.
            if (openSheet != sheet) return; // a newer panel may already have replaced this one
            panelLayer.Children.Clear();
            panelLayer.IsVisible = false;
            openSheet = null;
            // Returns keyboard focus to the view so window shortcuts like Ctrl+K and Esc keep
            // working after the panel goes away.
            Focus();
        });
        openSheet = sheet;
        // Posted so the focus request runs after the frame is in the tree and laid out; focusing
        // it synchronously here could fail on a detached control.
        Dispatcher.UIThread.Post(() => frame.Focus()); // focus for keyboard shortcuts
        return sheet;
    }

    /// <summary>The view behind the window, whether window or panel is asking.</summary>
    internal static MainView Of(Control from) =>
        TopLevel.GetTopLevel(from) is Window { Content: MainView main } ? main : from as MainView;

}
