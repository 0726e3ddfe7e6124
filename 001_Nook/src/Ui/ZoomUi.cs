using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;
using L = Nook.Core.L;

namespace Nook.Ui;

/// <summary>Zoom meeting links: joined in Nook when the store hands back a
/// meeting, launched through the OS link handler otherwise.</summary>
public static class ZoomUi
{
    /// <summary>Join a Zoom meeting link: in Nook when the store offers a
    /// meeting, through the OS link handler otherwise.</summary>
    public static void Join(Control from, Store store, string url, string? service, string? topic)
    {
        var meeting = store.ZoomJoinInNook(url, service, topic);
        // A null meeting from the store means Nook cannot join, so the link goes to the OS
        // handler.
        if (meeting is not null) ZoomNative.Open(store, meeting); else OpenLink(from, url);
    }

    public static void OpenLink(Control from, string url)
    {
        // Relative or malformed URLs are silently ignored, and nothing opens when the control is
        // not yet in a window.
        if (Uri.TryCreate(url, UriKind.Absolute, out var target))
            TopLevel.GetTopLevel(from)?.Launcher.LaunchUriAsync(target);
    }

    /// <summary>The "Open in Zoom app" button that hands a Zoom link to the OS
    /// handler, after running the optional callback.</summary>
    public static Button OpenInZoomApp(Control from, string url, Action? before = null)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = L.T("zoom.openInApp"), FontSize = 12, Foreground = Pal.AccentText },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The callback runs first, so it can close a native session before the OS handler takes
        // the link.
        b.Click += (_, _) => { before?.Invoke(); OpenLink(from, url); };
        return b;
    }

    /// <summary>The join card: shown while the native session connects, with
    /// "Joining" and the meeting topic, an Open-in-app button and a Cancel that
    /// closes the session. A failed join offers to open the link in the app.</summary>
    public static Control Card(Control owner)
    {
        var topic = new TextBlock { FontSize = 12, Foreground = (IBrush)new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 };
        var openBtn = new Button { Content = L.T("zoom.openInApp"), FontSize = 12, Padding = new Thickness(10, 5) };
        var cancelBtn = new Button { Content = L.T("common.cancel"), FontSize = 12, Padding = new Thickness(10, 5) };
        var card = new Border
        {
            IsVisible = false, Width = 460, Padding = new Thickness(14), Margin = new Thickness(16),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            BoxShadow = BoxShadows.Parse("0 8 20 0 #59000000"),
        };
        var text = new StackPanel
        {
            Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = L.T("app.zoom.joining"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                topic,
            },
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children = { openBtn, cancelBtn },
        };
        var icon = new Border { Child = Icons.Get("video", 18, Brushes.White, 2), Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        card.Child = new DockPanel
        {
            Children = { icon, buttons, text },
        };
        cancelBtn.Click += (_, _) => ZoomNative.Cancel();
        // The URL is read before Cancel because cancelling may clear the current meeting; reading
        // it afterwards could leave nothing to open.
        openBtn.Click += (_, _) => { var url = ZoomNative.Current?.Url; ZoomNative.Cancel(); if (url is not null) OpenLink(owner, url); };
        // Handlers are added on attach and removed on detach so a card taken out of the window
        // stops reacting to static ZoomNative events and is not kept alive by them.
        card.AttachedToVisualTree += (_, _) =>
        {
            ZoomNative.Changed += InWindow;
            ZoomNative.Failed += Failed;
            // Sync once on attach, since the session may already be connecting before any Changed
            // event fires.
            InWindow();
        };
        card.DetachedFromVisualTree += (_, _) =>
        {
            ZoomNative.Changed -= InWindow;
            ZoomNative.Failed -= Failed;
        };
        return card;

        void InWindow()
        {
            // Shown only while connecting with a meeting present; any other phase hides the card.
            card.IsVisible = ZoomNative.State == ZoomNative.Phase.Connecting && ZoomNative.Current is not null;
            topic.Text = ZoomNative.Current?.Topic ?? "";
        }

        // The async void handler lets the dialog be awaited without blocking the event source; the
        // link opens only if the user confirms.
        async void Failed(ZoomJoin meeting, string message)
        {
            if (await Dialogs.Confirm(owner, L.T("app.zoom.joinFailedInNook", ("error", message)), L.T("zoom.openInApp")))
                OpenLink(owner, meeting.Url);
        }
    }
}
