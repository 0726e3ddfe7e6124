/*
 * Edits an email signature's HTML in two modes: a Design mode that hosts an embedded web page with
 * a contenteditable block driven by injected script, and an HTML mode with a plain source text box
 * and a delayed preview. The Html property is the one value both modes share. Design mode pulls
 * the editor's innerHTML back into it every 500 ms and shortly after each toolbar command, while
 * HTML mode writes it on every keystroke. Switching away from Design pulls once more before the
 * body is rebuilt, so the other mode starts from the latest markup. When no web view can be
 * embedded, only HTML mode is offered and the preview shows plain text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;
using SkiaSharp;

namespace Nook.Ui;

/// <summary>
/// Note: the signature editor — Design mode with a small toolbar above an editable block, an HTML mode with
/// the source and a live preview below, and Insert picture in the toolbar, with the size shown as you type.
/// </summary>
public class SignatureEditor : UserControl
{
    /// <summary>
    /// Fixed at construction from EmailWeb.CanEmbed; when false it hides the header with the mode
    /// switch and toolbar, forces HTML mode and makes DrawPreview fall back to plain text.
    /// </summary>
    private readonly bool web;
    /// <summary>
    /// Compared as a plain string throughout; ShowBody treats any value other than "design" as HTML
    /// mode.
    /// </summary>
    private string mode; // "design" | "html"
    private readonly StackPanel tools;
    /// <summary>
    /// Reused for every link entry; ShowLinkRow replaces its child each time, and Refresh hides it
    /// on every mode change.
    /// </summary>
    private readonly Border linkRow;
    private readonly Border body;
    /// <summary>
    /// In HTML mode it holds a label at index 0 and the preview border at index 1; DrawPreview
    /// finds its slot by that index. In Design mode it is empty.
    /// </summary>
    private readonly StackPanel previewBox;
    private readonly TextBlock hint;
    private readonly TextBlock error;
    /// <summary>
    /// The live editing view, set only while in Design mode and cleared by ShowBody; Pull and Run
    /// do nothing while it is null.
    /// </summary>
    private NativeWebView? design;
    /// <summary>
    /// poll repeats every 500 ms in Design mode, while previewLater is a one-shot delay timer that
    /// is recreated on every HTML keystroke.
    /// </summary>
    private DispatcherTimer? poll, previewLater;

    /// <summary>
    /// Only the constructor and Set assign it, so Set's equality check decides when listeners hear
    /// of a change.
    /// </summary>
    public string Html { get; private set; }
    /// <summary>
    /// Raised by Set only when the markup differs from the current value; the constructor's initial
    /// value does not raise it.
    /// </summary>
    public event Action? Changed;

    /// <summary>Note: the signature colour palette, named in the locale so every language sees its own colour names.</summary>
    private static (string Label, string Hex)[] Colours => new[]
    {
        (L.T("app.signature.colour.black"), "#111827"), (L.T("app.signature.colour.grey"), "#6b7280"),
        (L.T("app.signature.colour.violet"), "#5b4bdb"), (L.T("app.signature.colour.blue"), "#2563eb"),
        (L.T("app.signature.colour.green"), "#059669"), (L.T("app.signature.colour.red"), "#dc2626"),
        (L.T("app.signature.colour.orange"), "#d97706"), (L.T("app.signature.colour.pink"), "#db2777"),
    };

    public SignatureEditor(string html)
    {
        web = EmailWeb.CanEmbed;
        tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        linkRow = new Border { IsVisible = false, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6) };
        body = new Border();
        previewBox = new StackPanel { Spacing = 6 };
        hint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        error = new TextBlock { FontSize = 12, Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        Html = html;
        mode = web ? "design" : "html";

        var modeSwitch = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, IsVisible = web };
        // Declared before they are created so the local Paint can capture both buttons, since each
        // button's click handler calls Refresh and therefore Paint.
        Button designMode = null!, htmlMode = null!;
        designMode = Mode("design", "pencil", L.T("mail.signature.design")); htmlMode = Mode("html", "code", "HTML");
        modeSwitch.Children.Add(new Border { Background = Pal.Gray200, CornerRadius = new CornerRadius(8), Padding = new Thickness(2), Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { designMode, htmlMode } } });
        void Paint()
        {
            designMode.Background = mode == "design" ? Pal.Surface : Brushes.Transparent;
            htmlMode.Background = mode == "html" ? Pal.Surface : Brushes.Transparent;
        }
        void Refresh()
        {
            Paint();
            tools.IsVisible = mode == "design";
            linkRow.IsVisible = false;
            ShowBody();
            PaintHint();
        }
        Button Mode(string id, string icon, string text)
        {
            var b = new Button { Padding = new Thickness(8, 3), CornerRadius = new CornerRadius(6), BorderThickness = default };
            b.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { Icons.Get(icon, 12, Pal.Gray700), new TextBlock { Text = text, FontSize = 12, Foreground = Pal.Gray800 } } };
            // The pull must come before the mode changes, because Refresh calls ShowBody, which
            // drops the web view; edits typed since the last poll tick would otherwise be lost.
            b.Click += async (_, _) => { if (mode != id) { if (mode == "design") await Pull(); mode = id; Refresh(); } };
            return b;
        }

        BuildTools();
        DockPanel.SetDock(modeSwitch, Dock.Right);
        var head = new DockPanel { Background = Pal.Gray50, Children = { new DockPanel { Margin = new Thickness(6, 4), Children = { modeSwitch, tools } } } };
        var editor = new Border
        {
            CornerRadius = new CornerRadius(8), BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), ClipToBounds = true,
            Child = new StackPanel { Children = { head, new Border { Height = 1, Background = Pal.Gray200 }, linkRow, body } },
        };
        head.IsVisible = web;
        Content = new StackPanel { Spacing = 8, Children = { editor, previewBox, hint, error } };

        // Builds the first body, which is the web editor when embedding works and the source box
        // otherwise.
        Refresh();
        // Stopping both timers on detach keeps them from calling into a view that is no longer
        // shown. Only poll is restarted on reattach, so a pending preview redraw is dropped.
        DetachedFromVisualTree += (_, _) => { poll?.Stop(); previewLater?.Stop(); };
        AttachedToVisualTree += (_, _) => poll?.Start();
    }

    /// <summary>
    /// Makes a 28×26 icon-only toolbar button with a tooltip; the action runs on every click.
    /// </summary>
    private Button Tool(string icon, string tip, Action click)
    {
        var b = new Button
        {
            Content = Icons.Get(icon, 14, Pal.Gray600), Width = 28, Height = 26, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    private void BuildTools()
    {
        tools.Children.Add(Tool("bold", L.T("mail.signature.bold"), () => Run("bold")));
        tools.Children.Add(Tool("italic", L.T("mail.signature.italic"), () => Run("italic")));
        tools.Children.Add(Tool("underline", L.T("mail.signature.underline"), () => Run("underline")));
        var colour = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 2), CornerRadius = new CornerRadius(6) };
        colour.Content = new StackPanel { Spacing = 0, Children = { new TextBlock { Text = "A", FontSize = 13, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Pal.Gray800, HorizontalAlignment = HorizontalAlignment.Center }, new Border { Height = 2, Width = 10, Background = Pal.Accent } } };
        ToolTip.SetTip(colour, L.T("mail.signature.textColour"));
        var colourMenu = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
        foreach (var (label, hex) in Colours)
        {
            var item = new MenuItem { Header = label, Icon = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.Parse(hex)) } };
            item.Click += (_, _) => Run("foreColor", hex);
            colourMenu.Items.Add(item);
        }
        colour.Flyout = colourMenu;
        tools.Children.Add(colour);
        var size = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(6) };
        size.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Children = { new TextBlock { Text = L.T("mail.signature.size"), FontSize = 12, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center }, Icons.Get("chevron-down", 10, Pal.Gray500) } };
        var sizeMenu = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
        // These strings are the browser's fontSize command values on its 1–7 scale, where 3 is the
        // normal size, so the menu offers 1, 3, 4 and 5.
        foreach (var (name, value) in new (string Name, string V)[] { ("mail.signature.sizeSmall", "1"), ("mail.signature.sizeNormal", "3"), ("mail.signature.sizeLarge", "4"), ("mail.signature.sizeLarger", "5") })
        {
            var item = new MenuItem { Header = L.T(name) };
            item.Click += (_, _) => Run("fontSize", value);
            sizeMenu.Items.Add(item);
        }
        size.Flyout = sizeMenu;
        tools.Children.Add(size);
        tools.Children.Add(Tool("link", L.T("mail.signature.link"), ShowLinkRow));
        tools.Children.Add(Tool("image", L.T("mail.signature.addPicture"), () => AddPicture()));
        tools.Children.Add(Tool("eraser", L.T("mail.signature.clearFormatting"), () => Run("removeFormat")));
    }

    /// <summary>Note: the link row sits below the toolbar with Add link / Cancel on the right; Enter applies, Escape closes.</summary>
    private void ShowLinkRow()
    {
        var url = new TextBox { Text = "https://", PlaceholderText = "https://brand.example", MinWidth = 260 };
        url.KeyDown += (_, e) =>
        {
            // Enter is marked handled so the text box does not process it as well.
            if (e.Key == Key.Enter) { e.Handled = true; Apply(); }
            else if (e.Key == Key.Escape) linkRow.IsVisible = false;
        };
        void Apply() { Run("createLink", url.Text ?? ""); linkRow.IsVisible = false; }
        var add = new Button { Content = L.T("mail.signature.addLink"), Background = Pal.Accent, Foreground = Brushes.White, FontSize = 12 };
        add.Click += (_, _) => Apply();
        var cancel = new Button { Content = new TextBlock { Text = L.T("common.cancel"), FontSize = 12, Foreground = Pal.Gray500 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        cancel.Click += (_, _) => linkRow.IsVisible = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0), Children = { add, cancel } };
        DockPanel.SetDock(buttons, Dock.Right);
        linkRow.Child = new DockPanel
        {
            Children =
            {
                buttons,
                url,
            },
        };
        linkRow.IsVisible = true;
        // Posted so that focusing and moving the caret happen after the current handler returns,
        // once the row that was just made visible is in place.
        Dispatcher.UIThread.Post(() => { url.Focus(); url.CaretIndex = url.Text.Length; });
    }

    /// <summary>Note: Design is the toolbar/WYSIWYG block; HTML is the source with a live preview.</summary>
    private void ShowBody()
    {
        // Each mode change fully rebuilds the body from Html: the old poll stops, the view
        // reference is dropped and any preview is removed.
        poll?.Stop(); poll = null; design = null;
        previewBox.Children.Clear();
        if (mode == "design")
        {
            // A new view is created on every entry into Design. Page embeds Html as a JSON string,
            // strips script, iframe, form and similar elements, on* attributes and javascript:
            // href/src, and tracks the last selection inside the block so commands apply there.
            design = EmailWeb.View(Page(Html));
            design.Height = 160;
            body.Child = design;
            body.Background = Brushes.White;
            // The 500 ms poll is what carries typing in the editable block into Html, because the
            // page does not call back on its own.
            poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            poll.Tick += async (_, _) => await Pull();
            poll.Start();
            return;
        }

        var box = new TextBox
        {
            Text = Html, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180,
            VerticalContentAlignment = VerticalAlignment.Top,
            FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,monospace"), FontSize = 12,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            Background = Brushes.White, Foreground = new SolidColorBrush(Color.Parse("#111827")), Padding = new Thickness(8),
        };
        // Html and the size hint update on every keystroke, while the preview waits for a pause.
        box.TextChanged += (_, _) => { Set(box.Text ?? ""); SchedulePreview(); };
        body.Child = box;
        previewBox.Children.Add(new TextBlock { Text = L.T("mail.signature.preview"), FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Pal.Gray500 });
        // This border is the index-1 slot that DrawPreview fills.
        previewBox.Children.Add(new Border { Height = 140, CornerRadius = new CornerRadius(8), BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), ClipToBounds = true, Background = Brushes.White });
        DrawPreview();
    }

    /// <summary>Note: typing in HTML mode previews too, a beat after the pause — nobody has to click Preview.</summary>
    private void SchedulePreview()
    {
        // Restarting on each keystroke delays the preview until typing pauses. For example, with
        // keys 100 ms apart it draws once, 300 ms after the last key.
        previewLater?.Stop();
        previewLater = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The timer stops itself so that each schedule draws at most once.
        previewLater.Tick += (_, _) => { previewLater?.Stop(); DrawPreview(); };
        previewLater.Start();
    }

    private void DrawPreview()
    {
        // Returns when there is no slot, as in Design mode where previewBox is empty, so a late
        // timer tick does nothing.
        if (previewBox.Children.ElementAtOrDefault(1) is not Border slot) return;
        // With a web view, markup that looks like HTML is shown as it is, and anything else is
        // encoded with newlines turned into <br>; "Ana & Co\nSales" becomes "Ana &amp;
        // Co<br>Sales". Without one, the text comes from Mailboxes.SignatureText.
        Control content = web
            ? EmailWeb.View(EmailWeb.Document(LooksHtml(Html) ? Html : WebUtility.HtmlEncode(Html).Replace("\n", "<br>"), true, false))
            : new ScrollViewer { Content = new SelectableTextBlock
                {
                    Text = Mailboxes.SignatureText(Html), Margin = new Thickness(12, 10), FontSize = 14,
                    Foreground = new SolidColorBrush(Color.Parse("#111827")), TextWrapping = TextWrapping.Wrap,
                } };
        slot.Child = content;
    }

    private void Set(string html)
    {
        // Without this check, every 500 ms poll would raise Changed even when nothing was edited.
        if (html == Html) return;
        Html = html;
        PaintHint();
        Changed?.Invoke();
    }

    private void PaintHint()
    {
        // Counts UTF-8 bytes, not characters, so embedded base64 pictures account for most of the
        // size.
        var bytes = Encoding.UTF8.GetByteCount(Html);
        // Below 1024 bytes it shows bytes, below 1 MiB whole kilobytes rounded down, and otherwise
        // megabytes to one decimal. For example, 3,500 bytes shows 3 KB and 2,621,440 shows 2.5
        // MB.
        var size = bytes < 1024 ? L.T("format.size.bytes", ("size", bytes)) : bytes < 1024 * 1024 ? L.T("format.size.kb", ("size", bytes / 1024)) : L.T("format.size.mb", ("size", (bytes / 1048576.0).ToString("0.0", L.Culture)));
        // The size is appended only above 2,000 bytes, and above 250,000 a too-large warning leads
        // and the text turns red. At 1,500 bytes only the hint shows.
        hint.Text = (bytes > 250_000 ? L.T("mail.signature.tooLarge") + " " : "") + L.T("mail.signature.hint") + (bytes > 2000 ? " (" + size + ")" : "");
        hint.Foreground = bytes > 250_000 ? Pal.Red : Pal.Gray500;
    }

    private async Task Pull()
    {
        if (design is null) return;
        try
        {
            // Returns the block's innerHTML, or null when element e is not present.
            var raw = await design.InvokeScript("document.getElementById('e') ? document.getElementById('e').innerHTML : null");
            // Leaves Html unchanged when the page reports nothing, whether as a real null or as
            // the text "null".
            if (raw is null || raw == "null") return;
            // A result that starts with a quote is a JSON string literal and is decoded. For
            // example, "\"<b>Hi</b>\"" becomes <b>Hi</b>; any other result is used as it stands.
            var fromEditor = raw.StartsWith('"') ? JsonSerializer.Deserialize<string>(raw) ?? "" : raw;
            Set(fromEditor);
        }
        catch { /* the editor page isn't ready yet */ }
    }

    private void Run(string cmd, string? arg = null)
    {
        if (design is null) return;
        // Command and argument are written as JSON string literals so quotes, backslashes and
        // newlines in a URL or inserted markup reach the script intact, and a null argument
        // becomes null. The window.nook guard makes the call a no-op before the page script has
        // run.
        design.InvokeScript($"window.nook && window.nook.run({JsonSerializer.Serialize(cmd)}, {JsonSerializer.Serialize(arg)})");
        // The script call is not awaited; a pull 120 ms later brings the result into Html sooner
        // than the next 500 ms tick.
        DispatcherTimer.RunOnce(async () => await Pull(), TimeSpan.FromMilliseconds(120));
    }

    /// <summary>Note: pick an image, shrink it to fit 480×240 and insert it at the cursor as an embedded picture.</summary>
    private async Task AddPicture()
    {
        // The file picker needs the hosting top-level; without one nothing happens.
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(L.T("mail.signature.addPicture")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp" } } },
        });
        // A cancelled picker returns no files and ends here quietly.
        if (files.FirstOrDefault() is not { } file) return;
        try
        {
            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // The file is read fully into memory for decoding. An unreadable image gives null,
            // which is turned into an exception so the catch below shows the error.
            using var source = SKBitmap.Decode(memory.ToArray()) ?? throw new InvalidOperationException();
            // The scale never exceeds 1, so small images are not enlarged. For a 1200×400 image,
            // min(480/1200, 240/400) = min(0.4, 0.6) = 0.4, giving 480×160.
            var scale = Math.Min(1.0, Math.Min(480.0 / source.Width, 240.0 / source.Height));
            // Truncation could reach 0 for a very thin image; the minimum of 1 keeps both sides at
            // least one pixel.
            var (w, h) = (Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
            using var resized = source.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? throw new InvalidOperationException();
            using var image = SKImage.FromBitmap(resized);
            var png = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 88).ToArray();
            // PNG is kept for .png files, or when its size is under 1.5× the JPEG size. With a 90
            // KB PNG and a 50 KB JPEG, 90 < 75 fails, so JPEG is used.
            var asPng = file.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || png.Length < jpeg.Length * 1.5;
            var dataUri = "data:image/" + (asPng ? "png" : "jpeg") + ";base64," + Convert.ToBase64String(asPng ? png : jpeg);
            error.IsVisible = false;
            // The width attribute carries the scaled width, and the page runs the markup through
            // its clean step before inserting it at the saved selection.
            Run("insertHTML", $"<img src=\"{dataUri}\" width=\"{w}\" alt=\"\" style=\"display:block;border:0\">");
        }
        catch
        {
            // Any failure while reading, decoding, resizing or encoding ends here with the same
            // not-a-picture message.
            error.Text = L.T("mail.signature.notPicture");
            error.IsVisible = true;
        }
    }

    /// <summary>
    /// The tag name must end at a word boundary, so "&lt;b&gt;" and "&lt;/p" match but
    /// "&lt;bad&gt;" does not. The page script's own check uses a longer tag list and also requires
    /// a closing &gt;, so the two can judge the same text differently.
    /// </summary>
    private static bool LooksHtml(string s) => Regex.IsMatch(s, @"<\/?(p|br|div|span|b|i|u|s|strong|em|a|img|table|tr|td|font|h[1-6]|ul|ol|li|hr|small|center)\b", RegexOptions.IgnoreCase);

    /// <summary>Note: the editing surface — a contenteditable page that cleans what it's given (scripts, handlers, javascript links) and reports its markup as it changes.</summary>
    private static string Page(string initial) => @"<!doctype html><html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<meta http-equiv=""Content-Security-Policy"" content=""default-src 'none'; img-src data: https: http:; style-src 'unsafe-inline'; script-src 'unsafe-inline'"">
<style>html,body{margin:0;background:#fff;color:#111827;font:14px/1.5 'Segoe UI',-apple-system,Helvetica,Arial,sans-serif}
#e{min-height:130px;padding:10px 12px;outline:none} img{max-width:100%} a{color:#5b4bdb}</style></head>
<body><div id=""e"" contenteditable=""true""></div><script>
const looksHtml = (s) => /<\/?(p|br|div|span|b|i|u|s|strong|em|a|img|table|tbody|tr|td|th|font|h[1-6]|ul|ol|li|hr|small|center|blockquote)\b[^>]*>/i.test(s || '');
const esc = (s) => String(s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');
function clean(html) {
  const doc = new DOMParser().parseFromString(looksHtml(html) ? html : esc(html || '').replace(/\n/g, '<br>'), 'text/html');
  doc.querySelectorAll('script,iframe,object,embed,form,input,button,textarea,select,link,meta,style[src]').forEach((n) => n.remove());
  doc.querySelectorAll('*').forEach((n) => {
    for (const a of [...n.attributes]) {
      if (/^on/i.test(a.name) || (/^(href|src)$/i.test(a.name) && /^\s*javascript:/i.test(a.value))) n.removeAttribute(a.name);
    }
  });
  return doc.body.innerHTML;
}
const e = document.getElementById('e');
e.innerHTML = clean(" + JsonSerializer.Serialize(initial) + @");
let saved = null;
document.addEventListener('selectionchange', () => { const s = getSelection(); if (s.rangeCount && e.contains(s.anchorNode)) saved = s.getRangeAt(0); });
window.nook = { run(cmd, arg) {
  e.focus();
  if (saved) { const s = getSelection(); s.removeAllRanges(); s.addRange(saved); }
  document.execCommand(cmd, false, cmd === 'insertHTML' ? clean(arg) : arg || null);
} };
</script></body></html>";
}
