/*
 * Builds the call-related controls for the workspace: a ringing-call toast, the header call
 * buttons, a banner over a channel with a running call, and a sidebar phone badge. The first three
 * pass through Live, so each one subscribes to the store's Changed event only while it is on
 * screen. On each store-wide change they rebuild or re-show themselves from the store's current
 * state: Ringing, ActiveCall, Selected, Calls, Channels and Users. Their buttons act through
 * store.StartCall and store.DismissRinging. SidebarMark is the exception: it is built once from
 * the state at that moment, and the caller must rebuild it to reflect later changes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// The voice/video surfaces: the toast for a ringing call, the call buttons in the
/// channel header, the bar over a channel that's mid-call, and its sidebar badge.
/// Each re-shows on store changes, so everyone's view of a call stays live.
public static class CallUi
{
    /// <summary>
    /// A new brush is created on every read, so each control gets its own instance.
    /// </summary>
    private static IBrush Green => new SolidColorBrush(Color.FromRgb(5, 150, 105));

    /// Opaque RGB colour picked by the current theme.
    private static IBrush C(uint light, uint dark) => new SolidColorBrush(Color.FromUInt32(0xFF000000u | (Pal.Dark ? dark : light)));

    /// Runs `update` when the control goes on screen and on every store-wide change while it stays there.
    private static T Live<T>(T c, Store store, Action update) where T : Control
    {
        // Changed passes a nullable int, and only a null value counts as a store-wide change.
        // Events that carry a channel id are ignored here.
        Action<int?> changed = ch => { if (ch == null) update(); };
        // Subscribing on attach and unsubscribing on detach means the store holds the update
        // closure only while the control is on screen. A control that is re-attached subscribes
        // again and refreshes immediately.
        c.AttachedToVisualTree += (_, _) => { store.Changed += changed; update(); };
        c.DetachedFromVisualTree += (_, _) => store.Changed -= changed;
        return c;
    }

    /// A call is ringing: shown while we aren't in a call ourselves, with the caller,
    /// where the call is, a join button and a dismiss button.
    public static Control RingingCard(Store store)
    {
        var card = new Border
        {
            IsVisible = false,
            Width = 360,
            Padding = new(12),
            Margin = new(12),
            CornerRadius = new(12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            BorderThickness = new(1),
            BoxShadow = BoxShadows.Parse("0 6 16 0 #26000000")
        };
        // The whole card content is rebuilt on each update, so new buttons and click handlers
        // replace the old ones rather than piling up.
        return Live(card, store, () =>
        {
            // The brushes are reassigned on each update so the card follows a theme switch.
            card.Background = Pal.Surface;
            card.BorderBrush = Pal.Line;
            var r = store.Ringing;
            // The card hides if we are already in a call, if nothing is ringing, or if the ringing
            // call's channel or caller is not in the store. That means a ring from an unknown user
            // or channel never shows.
            if (store.ActiveCall != null || r == null
                || !store.Channels.TryGetValue(r.ChannelId, out var channel)
                || !store.Users.TryGetValue(r.UserId, out var user))
            {
                card.IsVisible = false;
                return;
            }

            var join = new Button
            {
                Content = new TextBlock { Text = L.T("workspace.call.join"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                Background = Green,
                Padding = new(12, 6),
                CornerRadius = new(8),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The handler captures this update's Ringing object, so clicking Join joins the
            // channel that was ringing when the card was built. Join always starts without video.
            join.Click += (_, _) => store.StartCall(r.ChannelId, false);

            var dismiss = new Button
            {
                Content = Icons.Get("x", 16, Pal.Gray400, 2),
                Background = Brushes.Transparent,
                BorderThickness = new(0),
                Padding = new(4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(4, 0, 0, 0)
            };
            ToolTip.SetTip(dismiss, L.T("workspace.dismiss"));
            dismiss.Click += (_, _) => store.DismissRinging();

            var avatar = new Border
            {
                CornerRadius = new(10),
                BorderBrush = Pal.Emerald,
                BorderThickness = new(2),
                Padding = new(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Avatar.Make(store, user, 34, null, null)
            };

            var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 8, 0) };
            text.Children.Add(new TextBlock
            {
                Text = L.T("workspace.call.started", ("name", user.Name)),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = Pal.Gray900,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // A direct message gets a generic label, while any other channel gets a label naming
            // the channel.
            text.Children.Add(new TextBlock
            {
                Text = channel.IsDM ? L.T("workspace.call.direct") : L.T("workspace.call.inChannel", ("channel", channel.Name)),
                FontSize = 12,
                Foreground = Pal.Gray500,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // DockPanel fills its last child by default, so the text block, added last, takes the
            // width left between the avatar and the two right-docked buttons.
            var row = new DockPanel();
            DockPanel.SetDock(avatar, Dock.Left);
            DockPanel.SetDock(dismiss, Dock.Right);
            // Dismiss is docked right before Join, so it ends up at the far right edge and Join
            // sits just to its left.
            DockPanel.SetDock(join, Dock.Right);
            row.Children.Add(avatar);
            row.Children.Add(dismiss);
            row.Children.Add(join);
            row.Children.Add(text);
            card.Child = row;
            card.IsVisible = true;
        });
    }

    /// The voice and video call buttons of the channel header, followed by any extra
    /// controls and a separator; shown only in an unarchived channel we belong to.
    public static Control HeaderButtons(Store store, params Control[] more)
    {
        // The selected channel is read when the button is clicked, not when it is built. With
        // nothing selected, the click does nothing.
        Button Make(string icon, string tip, bool video) => MainView.HeaderButton(icon, L.T(tip), () =>
        {
            if (store.Selected is int id) store.StartCall(id, video);
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(Make("phone", "channel.startCall", false));
        buttons.Children.Add(Make("video", "channel.startVideoCall", true));
        // The extra controls go after the two call buttons and before the closing separator.
        foreach (var c in more) buttons.Children.Add(c);
        buttons.Children.Add(new Border
        {
            Width = 1,
            Height = 20,
            Background = Pal.Line,
            Margin = new(4, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        return Live(buttons, store, () =>
        {
            // With no signed-in user, the id becomes -1, so the membership test is made against
            // -1.
            var me = store.Me?.Id ?? -1;
            // The buttons are shown only when the selected channel is in the store, lists us as a
            // member, and is not archived. An Archived value of null counts as not archived.
            buttons.IsVisible = store.Selected is int id
                && store.Channels.TryGetValue(id, out var channel)
                && channel.MemberIds.Contains(me)
                && !channel.Archived.GetValueOrDefault();
        });
    }

    /// The bar over a channel that has a call running: who is in it, and a button to
    /// join it or, when it's our own call, to bring its window back.
    public static Control Banner(Store store)
    {
        var bar = new Border { IsVisible = false, BorderThickness = new(0, 0, 0, 1), Padding = new(16, 7) };
        return Live(bar, store, () =>
        {
            // A call entry with no participants is treated the same as no call, so the banner
            // hides.
            if (store.Selected is not int id || !store.Calls.TryGetValue(id, out var call) || call.Participants.Count == 0)
            {
                bar.IsVisible = false;
                return;
            }

            var inCall = store.ActiveCall == id;
            // Each brush is a light/dark pair from C, so the banner's greens follow the current
            // theme.
            var fg = C(0x065F46u, 0x6EE7B7u);
            bar.Background = C(0xECFDF5u, 0x0F2A22u);
            bar.BorderBrush = C(0xA7F3D0u, 0x134E3Au);

            var avatars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 10, 0) };
            // Each user appears once even if they have several participant entries, and at most
            // four avatars are drawn.
            foreach (var userId in call.Participants.Select(p => p.UserId).Distinct().Take(4))
            {
                // Every avatar after the first gets a -6 left margin so the avatars overlap. The
                // border uses the bar's background colour, which draws a ring separating each
                // avatar from its neighbour.
                avatars.Children.Add(new Border
                {
                    CornerRadius = new(7),
                    BorderBrush = bar.Background,
                    BorderThickness = new(1.5),
                    Margin = new(avatars.Children.Count == 0 ? 0 : -6, 0, 0, 0),
                    Child = Avatar.Make(store, store.Users.GetValueOrDefault(userId), 22, null, null)
                });
            }

            var join = new Button
            {
                Content = new TextBlock
                {
                    Text = inCall ? L.T("callPanel.openWindow") : L.T("channel.joinCall"),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White
                },
                Background = Green,
                Padding = new(12, 4),
                CornerRadius = new(8),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The same StartCall call serves both labels. Only the text tells whether this joins
            // the call or reopens a call we are already in.
            join.Click += (_, _) => store.StartCall(id, false);

            // The count comes from Participants.Count, not from the distinct users drawn above, so
            // the two can differ.
            var label = new TextBlock
            {
                Text = inCall
                    ? L.T("callPanel.inCall", ("count", call.Participants.Count))
                    : L.T("channel.callInProgress", ("count", call.Participants.Count)),
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var icon = new Border { Child = Icons.Get("phone", 16, fg, 2), VerticalAlignment = VerticalAlignment.Center };

            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(avatars, Dock.Left);
            DockPanel.SetDock(join, Dock.Right);
            row.Children.Add(icon);
            row.Children.Add(avatars);
            row.Children.Add(join);
            row.Children.Add(label);
            bar.Child = row;
            bar.IsVisible = true;
        });
    }

    /// The phone badge beside a channel in the sidebar while a call runs there.
    public static Control? SidebarMark(Store store, Channel c)
    {
        // The method returns null when the channel has no call, so the caller adds nothing.
        if (!store.Calls.ContainsKey(c.Id)) return null;
        return new Border
        {
            Child = Icons.Get("phone", 13, Pal.Emerald, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(6, 0, 0, 0)
        };
    }
}
