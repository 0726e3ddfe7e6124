/*
 * Builds the mail view's empty-state panel and keyboard handling for the thread list, plus two
 * static button factories. EmptyState offers a connect button that runs Mailboxes.Connect and then
 * Start. ListKeys drives the selection with the shared selected, picked and anchor fields,
 * Threads, Open, ShowPick and DrawList. It assumes the children of list line up one-to-one with
 * the threads Threads returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Nook.Ui;

public partial class MailView : UserControl
{
    private Control EmptyState()
    {
        var btn = new Button
        {
            Content = L.T("app.mail.addMailbox"),
            Background = Pal.Accent,
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The click needs the hosting Window for the connect dialog, so it does nothing if the
        // control isn't in one. Start runs again only after Connect completes.
        btn.Click += (_, _) => Dialogs.Safe(store, async () =>
        {
            if (TopLevel.GetTopLevel(this) is not Window w) return;
            await Mailboxes.Connect(w, store);
            await Start();
        });
        var body = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Icons.Get("inbox", 40, Pal.Gray300, 2),
                new TextBlock { Text = L.T("mail.view.connectTitle"), FontSize = 17, FontWeight = FontWeight.Bold,
                    Foreground = Pal.Gray900, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = L.T("app.mail.connectHint"), FontSize = 14, Foreground = Pal.Gray500, TextAlignment = Avalonia.Media.TextAlignment.Center,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Center },
                btn
            }
        };
        // Index 0 is the icon from Icons.Get, centred after creation.
        body.Children[0].HorizontalAlignment = HorizontalAlignment.Center;
        var header = Pages.Header("inbox", L.T("rail.mail"), null);
        // The header docks on top and body, as the last child, fills the remaining space.
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        return new DockPanel
        {
            Background = Pal.Surface,
            Children =
            {
                header,
                body
            }
        };
    }

    void ListKeys()
    {
        // Registered with handledEventsToo true, so clicks already handled by list items still
        // focus the scroller and its key handler keeps getting arrows.
        listScroller.AddHandler(InputElement.PointerPressedEvent, (_, _) => listScroller.Focus(), RoutingStrategies.Tunnel, true);
        listScroller.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Rename/folder text boxes keep their own Esc and Enter.
            if (e.Source is TextBox) return;
            if (e.Key is Key.Down or Key.Up)
            {
                e.Handled = true;
                var ts = Threads();
                if (ts.Count == 0) return;
                int at = ts.FindIndex(t => t.Any(m => m.Uid == selected));
                // With no thread selected, Down starts at -1 and opens thread 0, while Up starts
                // at Count and opens the last thread.
                if (at < 0) at = e.Key == Key.Up ? ts.Count : -1;
                // Clamping keeps the selection at the ends, so Down on the last thread reopens
                // that thread.
                int next = Math.Clamp(at + (e.Key == Key.Down ? 1 : -1), 0, ts.Count - 1);
                picked.Clear();
                // Arrow moves drop any multi-selection and reset the range anchor to the new
                // thread's first message.
                anchor = ts[next][0].Uid;
                await Open(ts[next]);
                (list.Children.ElementAtOrDefault(next) as Control)?.BringIntoView();
                listScroller.Focus();
            }
            else if (e.Key == Key.Escape && picked.Count > 0)
            {
                // Escape is handled only when something is picked, otherwise it propagates.
                e.Handled = true;
                picked.Clear();
                ShowPick(null);
                DrawList();
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Quiet text button for the reader toolbar.</summary>
    internal static Button ToolButton(string icon, string text, Func<Task> f, bool danger = false)
    {
        var b = new Button { Padding = new Thickness(12, 7), Margin = new Thickness(0, 0, 8, 8) };
        b.Content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7,
            Children =
            {
                Icons.Get(icon, 14, danger ? Pal.Red : Pal.Gray700, 2),
                new TextBlock { Text = text, Foreground = danger ? Pal.Red : Pal.Gray800 }
            }
        };
        // The click awaits f, so an exception it throws isn't caught here.
        b.Click += async (_, _) => await f();
        return b;
    }

    /// <summary>A small borderless text pill.</summary>
    internal static Button TextPill(string text, IBrush color, Action a)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = color },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0)
        };
        b.Click += (_, _) => a();
        return b;
    }
}
