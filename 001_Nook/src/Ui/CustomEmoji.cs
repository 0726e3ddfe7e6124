using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Custom workspace emoji (<c>:rocket:</c>) can't be colour glyphs; the server's image replaces them.</summary>
public static partial class CustomEmoji
{
    /// <summary>
    /// Keyed by url, holding the task rather than the bitmap, so concurrent callers share one
    /// in-flight download; failed loads stay cached as null and are never retried.
    /// </summary>
    private static readonly Dictionary<string, Task<Bitmap?>> cache = [];

    /// <summary>One download per url for the process, shared by every reaction row and message.</summary>
    private static Task<Bitmap?> Load(Store store, string url)
        => cache.TryGetValue(url, out var t) ? t : cache[url] = Task.Run<Bitmap?>(async () =>
        {
            // The bytes are fully buffered before decoding, so the stream needs no lifetime beyond
            // the constructor.
            try { return new Bitmap(new MemoryStream(await store.Api.Bytes(url))); }
            catch { return null; } // undecodable/missing; callers keep the :name: text
        });

    /// <summary>The emoji as an inline image at <paramref name="size"/>, or null when it isn't a custom one we know. The image streams in; a failed download leaves the caller's :name: fallback in place.</summary>
    public static Control? Image(Store store, string emoji, double size)
    {
        // Only a whole-string match counts; text with anything around the :name: returns null
        // here.
        var m = Name().Match(emoji);
        if (!m.Success || !store.CustomEmojis.TryGetValue(m.Groups[1].Value, out var url)) return null;
        var img = new Avalonia.Controls.Image { Width = size, Height = size, Stretch = Avalonia.Media.Stretch.Uniform, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(img, emoji);
        // Continuation runs off the UI thread, so the source is posted back to the dispatcher.
        _ = Load(store, url).ContinueWith(b => { if (b.Result is { } bmp) Dispatcher.UIThread.Post(() => img.Source = bmp); });
        return img;
    }

    [GeneratedRegex("^:([a-z0-9_+-]+):$")]
    private static partial Regex Name();

    /// <summary>
    /// Unanchored, unlike Name, to find every :name: inside longer text.
    /// </summary>
    [GeneratedRegex(@":([a-z0-9_+-]+):")]
    public static partial Regex Any();
}
