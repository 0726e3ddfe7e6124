/*
 * Builds two Avalonia popup pickers that report a choice through a callback: one for emoji, one
 * for GIFs. The emoji picker rebuilds its whole list on each search edit. It puts the store's
 * custom emoji, filtered by name, first, and shows the built-in groups only when the query is
 * empty. The GIF picker searches a remote GIF API through one shared HttpClient and waits 300 ms
 * after typing stops. A version counter lets only the newest response fill the grid, and Shared
 * sends a separate share notification.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public static class Pickers
{
    /// <summary>
    /// One client serves GIF searches, share pings and thumbnail downloads.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = new();

    /// <summary>
    /// This is a property, so the list and its L.T labels are rebuilt on each access. Split breaks
    /// each string into buttons.
    /// </summary>
    public static (string, string)[] EmojiGroups =>
    [
        (L.T("emoji.recent"), "👍❤️😂🎉👀✅🙏🔥👏😍🙌💯😊🤔😅😢😮👌✨"),
        (L.T("app.emojiGroup.smileys"), "😀😃😄😁😆😅🤣😂🙂🙃😉😊😇🥰😍🤩😘😋😛😜🤪😝🤗🤭🤫🤔🤐🤨😐😑😶😏😒🙄😬😌😔😪😴😷🤒🤕🤢🥵🥶🥴😵🤯🤠🥳😎🤓🧐😕😟🙁😮😯😲😳🥺😦😧😨😰😥😢😭😱😖😣😞😓😩😫🥱😤😡😠"),
        (L.T("app.chat.emojiGestures"), "👋🤚🖐✋🖖👌🤌🤏✌️🤞🤟🤘🤙👈👉👆👇☝️👍👎✊👊🤛🤜👏🙌👐🤲🤝🙏✍️💪"),
        (L.T("app.chat.emojiHearts"), "❤️🧡💛💚💙💜🖤🤍🤎💔❣️💕💞💓💗💖💘💝"),
        (L.T("app.chat.emojiObjects"), "☕️🍕🍰🎂🎁🎈🎉🎊🏆🥇📦📌📎✂️📝📅📆⏰💡💻📱☎️📧✉️📈📉💰💳🛒👕👔👖👗👟🧵🧶"),
        (L.T("app.chat.emojiSymbols"), "✅☑️✔️❌❎➕➖❓❗️⚠️🚫⭐️🌟💥💫🔴🟠🟡🟢🔵🟣⚫️⚪️🆗🆕🔝🔜"),
    ];

    /// <summary>
    /// Enumerates text elements rather than chars, so an emoji made of several code points stays
    /// one item. Lazy, and an empty string yields nothing.
    /// </summary>
    public static IEnumerable<string> Split(string s)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    public static Control Emoji(Action<string> pick, Store? store = null)
    {
        var stack = new StackPanel { Spacing = 6, Margin = new Thickness(8) };
        var search = new TextBox { PlaceholderText = L.T("app.emoji.search"), FontSize = 13, Margin = new Thickness(8, 8, 8, 0) };
        // Custom emoji pass their ":name:" shortcode to pick, and built-in ones pass the emoji
        // text itself.
        Button pickBtn(Control content, string e)
        {
            var b = new Button { Content = content, Width = 36, Height = 36, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
            b.Click += (_, _) => pick(e);
            return b;
        }
        void Render()
        {
            stack.Children.Clear();
            // A query such as "  :Party: " becomes "party", so a typed shortcode with colons still
            // matches. Keys are compared as stored, case-sensitively.
            var q = (search.Text ?? "").Trim().ToLowerInvariant().Trim(':');
            // custom per-workspace emoji first
            if (store != null && store.CustomEmojis is { Count: > 0 })
            {
                // An empty query lists every custom name, in sorted order.
                var names = store.CustomEmojis.Keys.Where(n => q.Length == 0 || n.Contains(q)).OrderBy(n => n).ToList();
                if (names.Count > 0)
                {
                    stack.Children.Add(new TextBlock { Text = L.T("emoji.workspaceEmoji", ("name", store.Workspace?.Name ?? L.T("emoji.workspace"))), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 });
                    var cp = new WrapPanel { Width = 300 };
                    foreach (var n in names)
                    {
                        var img = CustomEmoji.Image(store, ":" + n + ":", 22);
                        // Names with no image are skipped, so a header can appear above fewer
                        // buttons.
                        if (img == null) continue;
                        cp.Children.Add(pickBtn(img, ":" + n + ":"));
                    }
                    stack.Children.Add(cp);
                }
            }
            // A non-empty query hides the built-in groups.
            if (q.Length > 0) return; // search shows custom ones only
            // recent strip + grouped panels
            foreach (var (label, set) in EmojiGroups)
            {
                stack.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 });
                var panel = new WrapPanel { Width = 300 };
                foreach (var e in Split(set)) panel.Children.Add(pickBtn(new TextBlock { Text = e, FontSize = 20 }, e));
                stack.Children.Add(panel);
            }
        }
        // Every edit clears and rebuilds the stack, and the call below fills it once at creation.
        search.TextChanged += (_, _) => Render();
        Render();
        // Emoji picker has no backend dependency; stays usable when logged out.
        var dock = new DockPanel { Width = 320, Height = 360 };
        DockPanel.SetDock(search, Dock.Top);
        dock.Children.Add(search);
        dock.Children.Add(new ScrollViewer { Content = stack });
        return dock;
    }

    /// <summary>
    /// Slug identifies the GIF for the share ping. Url is the larger variant and Small the
    /// thumbnail.
    /// </summary>
    public record Gif(string Slug, string Url, string Small);

    /// <summary>Klipy search; empty query lists trending.</summary>
    public static async Task<List<Gif>> SearchGifs(GifConfig c, string q)
    {
        // An empty q asks for trending, and otherwise "search" with &q= appended. Either way it
        // requests the first page of 24.
        var url = $"{Markup.GifApi}/api/v1/{c.Key}/gifs/{(q.Length == 0 ? "trending" : "search")}?page=1&per_page=24&customer_id={Uri.EscapeDataString(c.CustomerId)}&content_filter=medium"
                  + (q.Length == 0 ? "" : "&q=" + Uri.EscapeDataString(q));
        // Expects the array at data.data. A missing property throws, and Gifs catches that.
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
        var list = new List<Gif>();
        foreach (var it in doc.RootElement.GetProperty("data").GetProperty("data").EnumerateArray())
        {
            // Returns the URL of the first available format for a size, gif before webp, or null.
            string? variantUrl(string size)
            {
                if (!it.TryGetProperty("file", out var f) || !f.TryGetProperty(size, out var variant)) return null;
                foreach (var fmt in new[] { "gif", "webp" })
                    if (variant.TryGetProperty(fmt, out var el) && el.TryGetProperty("url", out var u)) return u.GetString();
                return null;
            }
            // Url falls back md→hd→sm and Small sm→xs→md. Since md already falls back to sm, an
            // item is kept exactly when it has an md, hd or sm variant.
            var md = variantUrl("md") ?? variantUrl("hd") ?? variantUrl("sm");
            var sm = variantUrl("sm") ?? variantUrl("xs") ?? md;
            if (md != null && sm != null) list.Add(new Gif(it.GetProperty("slug").GetString() ?? "", md, sm));
        }
        return list;
    }

    /// <summary>Fire-and-forget share ping.</summary>
    public static void Shared(GifConfig c, Gif g, string q)
    {
        // The task is not awaited, so its result and any failure are ignored. q is sent only when
        // non-empty.
        Http.PostAsync($"{Markup.GifApi}/api/v1/{c.Key}/gifs/share/{g.Slug}",
            new StringContent(JsonSerializer.Serialize(q.Length == 0
                ? new Dictionary<string, string> { ["customer_id"] = c.CustomerId }
                : new Dictionary<string, string> { ["customer_id"] = c.CustomerId, ["q"] = q }),
                System.Text.Encoding.UTF8, "application/json"));
    }

    public static Control Gifs(GifConfig c, Action<Gif, string> pick)
    {
        var search = new TextBox { PlaceholderText = L.T("gif.search"), Margin = new Thickness(8, 8, 8, 4) };
        var grid = new WrapPanel { Width = 420 };
        var status = new TextBlock { Text = L.T("common.loading"), Foreground = Pal.Gray500, Margin = new Thickness(8) };
        // Incremented by each Go. A response is used only if no newer Go started meanwhile.
        int version = 0;
        IDisposable? debounce = null;

        async void Go()
        {
            var v = ++version;
            var q = search.Text?.Trim() ?? "";
            status.IsVisible = true; status.Text = L.T("common.loading");
            try
            {
                var gifs = await SearchGifs(c, q);
                // If "ca" (v=1) returns after "cat" (v=2) started, 1≠2 and the older result is
                // dropped.
                if (v != version) return; // stale response
                grid.Children.Clear();
                foreach (var g in gifs)
                {
                    var btn = new Button
                    {
                        Padding = new Thickness(0), Margin = new Thickness(3),
                        Background = Pal.Gray100, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
                        ClipToBounds = true,
                        Content = new AnimatedImage(() => Http.GetByteArrayAsync(g.Small)) { Width = 200, Height = 130 },
                    };
                    // Captures the query that produced this result, so pick receives it for the
                    // share ping.
                    btn.Click += (_, _) => pick(g, q);
                    grid.Children.Add(btn);
                }
                // The "none" text stays visible only when the list is empty.
                status.IsVisible = gifs.Count == 0;
                status.Text = L.T("gif.none");
            }
            catch { status.Text = L.T("gif.unavailable"); }
        }
        // Each edit cancels the pending timer and starts a new 300 ms one, so Go runs once typing
        // pauses.
        search.TextChanged += (_, _) => { debounce?.Dispose(); debounce = DispatcherTimer.RunOnce(Go, TimeSpan.FromMilliseconds(300)); };
        // The first load uses the empty query, which lists trending GIFs.
        Go();
        // The picker shows its own "Powered by KLIPY" attribution.
        var dock = new DockPanel { Width = 440, Height = 480 };
        var attribution = new TextBlock { Text = L.T("app.composer.poweredByKlipy"), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray400, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(8, 4) };
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(attribution, Dock.Bottom);
        // Both docked children are added before the ScrollViewer, so the ScrollViewer, as the last
        // child, fills the remaining space.
        dock.Children.Add(search); dock.Children.Add(attribution);
        dock.Children.Add(new ScrollViewer { Content = new StackPanel { Children = { status, grid } } });
        return dock;
    }
}
