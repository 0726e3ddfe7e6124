/*
 * Shows animated GIF or WebP images by decoding every frame up front into separate bitmaps, each
 * with its own delay. A dispatcher timer then cycles the Image source through those bitmaps.
 * Loading and decoding start the first time the control joins the visual tree. Detaching pauses
 * the timer but keeps the decoded frames, so a later attach resumes without decoding again.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace Nook.Ui;

/// <summary>Image that animates animated GIFs/WebPs: decodes every frame (SkiaSharp, proper disposal/blend)
/// into bitmaps and cycles them with each frame's delay — no native image library needed.</summary>
public class AnimatedImage : Image
{
    /// <summary>
    /// Decoded frames in display order, each paired with how long it stays on screen. The list is
    /// filled once and reused across attach and detach.
    /// </summary>
    private readonly List<(Bitmap bitmap, int delayMs)> frames = [];
    private DispatcherTimer? timer;
    private int index;

    public AnimatedImage(Func<Task<byte[]>> load)
    {
        Stretch = Stretch.UniformToFill;
        AttachedToVisualTree += async (_, _) => {
            // Already decoded from an earlier attach, so the control only restarts the animation.
            if (frames.Count > 0) { Start(); return; }
            try {
                var data = await load();
                // Decoding runs on a worker thread. Only the resulting list is added to frames,
                // back on the UI thread.
                var decoded = await Task.Run(() => Decode(data));
                frames.AddRange(decoded);
                if (frames.Count > 0) Source = frames[0].bitmap;
                // The control may have been detached during the awaits. The animation starts only
                // if it still has a top level.
                if (TopLevel.GetTopLevel(this) != null) Start();
            } catch { }
        };
        DetachedFromVisualTree += (_, _) => timer?.Stop();
    }

    /// Decode all frames, compositing each onto the previous one per the frame's disposal rules.
    private static List<(Bitmap bitmap, int delayMs)> Decode(byte[] data) {
        var result = new List<(Bitmap, int)>();
        using var codec = SKCodec.Create(new MemoryStream(data));
        if (codec == null) return result;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // At least one pass is made, so a still image with FrameCount 0 still yields one frame.
        // Animations are capped at 300 frames.
        var count = Math.Max(1, Math.Min(codec.FrameCount, 300));
        var frameInfo = codec.FrameInfo;
        SKBitmap? canvasAtPrevious = null;
        for (var i = 0; i < count; i++) {
            var bmp = new SKBitmap(info);
            var required = codec.FrameCount > 0 ? frameInfo[i].RequiredFrame : -1;
            // When a frame builds on an earlier one, the previous composited canvas is copied in
            // first. The codec then draws the new frame on top of it.
            if (required >= 0 && canvasAtPrevious != null) canvasAtPrevious.CopyTo(bmp);
            codec.GetPixels(info, bmp.GetPixels(), new SKCodecOptions(i, required));
            using var image = SKImage.FromBitmap(bmp);
            using var png = image.Encode(SKEncodedImageFormat.Png, 90);
            // Each canvas is re-encoded to PNG and loaded as an Avalonia bitmap, so it no longer
            // depends on the SKBitmap that gets disposed. Frame delays are clamped to at least 20
            // ms, and still images get 100 ms.
            result.Add((new Bitmap(new MemoryStream(png.ToArray())), codec.FrameCount > 0 ? Math.Max(20, frameInfo[i].Duration) : 100));
            canvasAtPrevious?.Dispose();
            // Only the latest canvas is kept. Once it has been copied and encoded, the older one
            // is disposed.
            canvasAtPrevious = bmp;
        }
        canvasAtPrevious?.Dispose();
        return result;
    }

    private void Start() {
        // A single frame is already shown as the Source, so no timer is needed.
        if (frames.Count < 2) return;
        if (timer == null) {
            timer = new DispatcherTimer();
            timer.Tick += (_, _) => {
                // The index wraps around. With 3 frames, index 2 goes back to 0. The interval then
                // becomes the delay of the frame just shown.
                index = (index + 1) % frames.Count;
                Source = frames[index].bitmap;
                timer.Interval = TimeSpan.FromMilliseconds(frames[index].delayMs);
            };
        }
        timer.Interval = TimeSpan.FromMilliseconds(frames[0].delayMs);
        timer.Start();
    }
}
