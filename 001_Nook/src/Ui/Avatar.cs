/*
 * Builds avatar controls: a rounded square with the user's initials that shows the user's image
 * once it has been fetched. When presence is known, a status dot is overlaid at the bottom-right
 * corner. Images are fetched once per URL and kept in a process-wide cache. Dot builds the
 * coloured presence badge, and PresenceLabel gives the localized text that both use in their
 * tooltips.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Nook.Core;

namespace Nook.Ui;

public static class Avatar
{
    /// <summary>
    /// Maps avatar URL to bitmap. A null value means the fetch is still pending or failed. A null
    /// entry also blocks any further fetch of that URL.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Cache = [];

    /// Rounded-square avatar with initials + cached image + an optional online status dot.
    public static Control Make(Store store, User? user, double size, bool? online = null, IBrush? ring = null)
    {
        // Initials come from the first letters of up to two words. "ada lovelace king" gives "AL",
        // and a null user gives "?".
        var initials = new string((user?.Name ?? "?").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])).ToArray());
        var circle = new Border {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.22),
            Background = Pal.AvatarColor(user?.Id ?? 0), ClipToBounds = true,
            Child = new TextBlock { Text = initials, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold,
                FontSize = size * 0.4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var url = user?.AvatarUrl;
        if (url != null) {
            // Only an image that is already cached replaces the initials. The avatar built on the
            // first request keeps its initials, and later Make calls pick up the loaded image.
            if (Cache.TryGetValue(url, out var bmp)) { if (bmp != null) circle.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill }; }
            else {
                // The null entry is stored before fetching, so repeated Make calls for the same
                // URL do not start parallel downloads.
                Cache[url] = null;
                store.Api.Bytes(url).ContinueWith(t => {
                    // The continuation runs on the captured UI context, so the cache is written
                    // there. A decode error leaves the entry null.
                    if (t.IsCompletedSuccessfully) try { Cache[url] = new Bitmap(new MemoryStream(t.Result)); } catch { }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
        // Tooltip: who they are + (when shown) their presence + their custom status line if any.
        var tipParts = new[] { user?.Name ?? "", online.HasValue ? PresenceLabel(StatusUi.PresenceOf(user, online.GetValueOrDefault())) : "", StatusUi.Tip(user) }
            .Where(s => s.Length > 0);
        var tip = string.Join(" · ", tipParts);
        // Without presence information, the bare square is returned with only the name and status
        // tooltip.
        if (online == null) { if (tip.Length > 0) ToolTip.SetTip(circle, tip); return circle; }
        // Dot size is 34% of the avatar, rounded and kept within 8 to 16. A 32 size gives 10.88,
        // then 11. A 64 size caps at 16, and a 20 size rises to the floor of 8.
        var dot = Dot(StatusUi.PresenceOf(user, online.GetValueOrDefault()), Math.Min(16, Math.Max(8, Math.Round(size * 0.34))), ring ?? Pal.Surface);
        var holder = new Panel { Width = size, Height = size, Children = { circle, dot } };
        if (tip.Length > 0) ToolTip.SetTip(holder, tip);
        return holder;
    }

    /// The shared presence dot (avatar badge + chat-header circle) — colored per signal, with the
    /// current state's symbol so color isn't the only cue: a dash for busy / a small calendar for in-a-meeting
    /// / a crescent for off-work; plain colored disc for online / away, and the white "offline" ring.
    public static Control Dot(StatusUi.Presence p, double size, IBrush ring)
    {
        // Unlisted states, including Offline, are filled with the ring brush. Together with the
        // grey border below, this draws the hollow offline circle.
        var fill = p switch {
            StatusUi.Presence.Online  => Pal.Emerald,
            StatusUi.Presence.Away    => new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
            StatusUi.Presence.Busy    => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            StatusUi.Presence.Meeting => new SolidColorBrush(Color.FromRgb(0x7C, 0x3A, 0xED)),
            StatusUi.Presence.OffWork => new SolidColorBrush(Color.FromRgb(0xB4, 0xBA, 0xC4)),
            _                         => (IBrush)ring };
        Control? glyph = p switch {
            StatusUi.Presence.Busy => new Border { Width = size * 0.56, Height = Math.Max(1.5, size * 0.18),
                CornerRadius = new CornerRadius(1), Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            StatusUi.Presence.Meeting => Icons.Get("calendar", size * 0.62, Brushes.White, 3),
            StatusUi.Presence.OffWork => new Viewbox { Width = size * 0.64, Height = size * 0.64, Child = new Avalonia.Controls.Canvas {
                Width = 24, Height = 24, Children = { new Avalonia.Controls.Shapes.Path {
                    // A crescent drawn on a 24×24 canvas and scaled by the Viewbox to 64% of the
                    // dot.
                    Data = Geometry.Parse("M 12 3 a 6 6 0 0 0 9 9 a 9 9 0 1 1 -9 -9 Z"), Fill = Brushes.White } } } },
            _ => null };
        var inner = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size), Background = fill, Child = glyph,
            BorderBrush = p == StatusUi.Presence.Offline ? Pal.Gray400 : null,   // a hollow ring = "offline"
            BorderThickness = new Thickness(p == StatusUi.Presence.Offline ? Math.Max(1.5, size * 0.2) : 0) };
        if (glyph != null) { glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center; }
        // The outer disc is painted in the ring brush with 2 px padding, which makes a halo
        // separating the dot from the avatar. The negative margin pushes it 3 px past the
        // bottom-right corner.
        var dot = new Border { CornerRadius = new CornerRadius(size), Background = ring, Padding = new Thickness(2), Child = inner,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3) };
        ToolTip.SetTip(dot, PresenceLabel(p));
        return dot;
    }

    /// <summary>
    /// Maps each presence to its localization key. Any value not listed falls back to the offline
    /// label.
    /// </summary>
    public static string PresenceLabel(StatusUi.Presence p) => L.T(p switch {
        StatusUi.Presence.Online => "ui.avatar.online",
        StatusUi.Presence.Away => "ui.avatar.away",
        StatusUi.Presence.Busy => "ui.avatar.busy",
        StatusUi.Presence.Meeting => "ui.avatar.inMeeting",
        StatusUi.Presence.OffWork => "ui.avatar.offWork",
        _ => "ui.avatar.offline" });
}
