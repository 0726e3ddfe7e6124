/*
 * Builds the controls that the full pages share: a title row with a bottom rule, a notification
 * bell with an unread badge and a popover list, and a search results pane. The bell keeps its
 * badge current by listening to store.Changed, but only while it is attached to a window. Opening
 * its popover shows what the store already holds, then loads the list and marks everything read.
 * The search pane is returned at once with a progress bar, which its own async load replaces with
 * results or an error.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Pieces the full pages share: the page header, the notification bell and the
/// search results pane.</summary>
public static class Pages
{
    /// <summary>A page's title row: its icon and title, with optional controls on the right.</summary>
    public static Control Header(string icon, string title, Control? extra = null)
    {
        var row = new DockPanel { Margin = new Thickness(24, 16, 24, 14) };
        // The extra controls are docked right before the title is added, because a DockPanel's
        // last child fills the space that is left; adding the title first would let it take the
        // whole row.
        if (extra != null)
        {
            DockPanel.SetDock(extra, Dock.Right);
            row.Children.Add(extra);
        }
        row.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children =
            {
                new Border { VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get(icon, 20, Pal.AccentText, 2) },
                new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        // Only the bottom edge gets a 1 px line, which separates the header from the page below
        // it.
        return new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
    }

    /// <summary>The bell: a badge with the unread count, and a popover listing the notifications.
    /// Opening it loads the list and marks everything read; choosing one hands it to
    /// <paramref name="open"/>.</summary>
    public static Button Bell(Store store, Action<AppNotification> open)
    {
        // The count text is kept in a local so Paint can change it without rebuilding the badge.
        var count = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The badge starts hidden and Paint shows it only when something is unread; it ignores hit
        // tests so a click on it still reaches the bell, and its negative margin pushes it over
        // the icon's top right corner.
        var badge = new Border
        {
            Background = Pal.Red, CornerRadius = new CornerRadius(8), MinWidth = 16, Height = 16, Padding = new Thickness(4, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -6, -8, 0),
            IsHitTestVisible = false, IsVisible = false, Child = count,
        };
        var bell = new Button
        {
            Content = new Panel { Children = { Icons.Get("bell", 18, Pal.Gray500, 2), badge } },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(7), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(bell, L.T("admin.col.activity"));
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(6) };
        // The popover holds a fixed-width column: the heading is docked on top and the scroll
        // viewer fills the rest, up to 480 px tall.
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new DockPanel
            {
                Width = 360, MaxHeight = 480,
                Children =
                {
                    new TextBlock { [DockPanel.DockProperty] = Dock.Top, Text = L.T("admin.col.activity"), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, Margin = new Thickness(12, 10, 12, 4) },
                    new ScrollViewer { Content = list },
                },
            },
        };
        bell.Flyout = flyout;

        // Fill rebuilds the rows from store.Notifications each time it is called; with no
        // notifications only the all-clear line is shown, because the loop then adds nothing.
        void Fill()
        {
            list.Children.Clear();
            if (store.Notifications.Count == 0)
                list.Children.Add(new TextBlock { Text = L.T("admin.attention.allClearLine"), FontSize = 13, Foreground = Pal.Gray500, Margin = new Thickness(8, 12) });
            foreach (var n in store.Notifications)
            {
                var text = new StackPanel { Spacing = 2 };
                // Title and body are added only when non-empty, and the body stops at three lines,
                // so a row can be just its age.
                if (!string.IsNullOrEmpty(n.Title)) text.Children.Add(new TextBlock { Text = n.Title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrEmpty(n.Body)) text.Children.Add(new TextBlock { Text = n.Body, FontSize = 13, Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap, MaxLines = 3 });
                text.Children.Add(new TextBlock { Text = Health.Ago(n.At), FontSize = 11, Foreground = Pal.Gray400 });
                var row = new Button
                {
                    Content = text, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 6),
                    CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                // The popover is hidden before the notification is handed on, so whatever open
                // shows is not covered by it.
                row.Click += (_, _) => { flyout.Hide(); open(n); };
                list.Children.Add(row);
            }
        }
        void Paint()
        {
            // Counts above 99 are capped, e.g. 120 shows "99+" and 7 shows "7"; at zero the badge
            // is hidden.
            count.Text = store.NotificationsUnread > 99 ? "99+" : store.NotificationsUnread.ToString();
            badge.IsVisible = store.NotificationsUnread > 0;
            // While the popover is open, a store change redraws its list from the current
            // notifications too.
            if (flyout.IsOpen) Fill();
        }
        // The list is filled at once from what the store holds, so the popover is not empty while
        // the fresh list loads; marking read comes only after the load.
        flyout.Opened += async (_, _) =>
        {
            Fill();
            await store.LoadNotifications();
            await store.MarkNotificationsRead();
        };
        // Live only while on screen, so a bell that left the window holds no handler.
        Action<int?> changed = _ => Paint();
        // Paint runs on every attach, so a bell shown again picks up the count that changed while
        // it was off screen.
        bell.AttachedToVisualTree += (_, _) => { store.Changed += changed; Paint(); };
        bell.DetachedFromVisualTree += (_, _) => store.Changed -= changed;
        return bell;
    }

    /// <summary>Search results for <paramref name="q"/>: each match under the name of its
    /// conversation, drawn by <paramref name="row"/>; choosing one hands it to
    /// <paramref name="open"/>, the close button runs <paramref name="close"/>.</summary>
    public static Control SearchPane(Store store, string q, Func<Message, Control> row, Action<Message> open, Action close)
    {
        // The list starts with an indeterminate progress bar, which Load clears when the search
        // returns.
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 12) };
        list.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 120, Margin = new Thickness(40) });
        var head = new DockPanel { Margin = new Thickness(16, 12) };
        var x = MainView.HeaderButton("x", L.T("common.close"), close);
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        head.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new Border { VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get("search", 16, Pal.Gray500, 2) },
                new TextBlock { Text = q, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        });
        // Load is started before the pane is returned; it runs until its first await and then lets
        // the pane appear, filling the list later.
        Load();
        var top = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = head };
        DockPanel.SetDock(top, Dock.Top);
        // Horizontal scrolling is turned off so the result rows are laid out to the pane's width.
        return new DockPanel { Children = { top, new ScrollViewer { Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } } };

        // Every exception is caught inside, since nothing awaits this async void method.
        async void Load()
        {
            try
            {
                var found = await store.Search(q);
                list.Children.Clear();
                if (found.Count == 0)
                    list.Children.Add(new TextBlock { Text = L.T("mail.view.nothingFound"), FontSize = 14, Foreground = Pal.Gray500, Margin = new Thickness(20) });
                foreach (var m in found)
                {
                    // A direct message is labelled with its title and a channel with "#" and its
                    // name; a match in a chat the store doesn't hold gets an empty label.
                    var where = store.Channels.TryGetValue(m.ChannelId, out var c) ? (c.IsDM ? store.Title(c) : "#" + c.Name) : "";
                    // The row drawn by row is wrapped so it ignores hit tests, which leaves the
                    // click to this button and sends the whole item to open.
                    var item = new Button
                    {
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 4),
                        HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Content = new StackPanel { Children =
                        {
                            new TextBlock { Text = where, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500, Margin = new Thickness(20, 4, 20, 0) },
                            new Border { IsHitTestVisible = false, Child = row(m) },
                        } },
                    };
                    item.Click += (_, _) => open(m);
                    list.Children.Add(item);
                }
            }
            catch (Exception e)
            {
                // On failure, the progress bar or partial results give way to the error's message
                // in red.
                list.Children.Clear();
                list.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20) });
            }
        }
    }
}
