/*
 * Builds the reader UI for a shared email: text with clickable links, attachment chips, and a
 * separate reader window. Show opens the window with a placeholder, then Load fetches the message
 * from the Store and Render replaces the window content. Render shows HTML bodies in an embedded
 * web view, after Inlined turns inline image parts into data URIs, and falls back to CardText when
 * HTML can't be embedded. Attachment chips fetch part bytes through the same Store on demand, and
 * Try reports any failure in a dialog.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nook.Core;

namespace Nook.Ui;

public static class SharedEmailUi
{
    /// <summary>
    /// Two alternatives: a markdown link "[label](http… url)" fills groups 1 and 2, and a bare
    /// http(s) URL fills group 3. A bare URL can't end in trailing punctuation, so a
    /// sentence-ending period or closing bracket stays out of the link.
    /// </summary>
    static readonly Regex LinkRx = new("\\[([^\\]\\n]+)\\]\\((https?://[^)\\s]+)\\)|(https?://[^\\s<]+[^\\s<.,:;\"')\\]!?])");

    /// <summary>
    /// Splits the text around each regex match: the plain gaps become Runs and each match becomes
    /// an underlined TextBlock wrapped in an InlineUIContainer. For "Read [docs](…) now" the result
    /// is Run "Read ", link "docs", Run " now".
    /// </summary>
    public static Control CardText(string text, double size = 14)
    {
        var t = new SelectableTextBlock { FontSize = size, LineSpacing = 2, Foreground = Pal.Gray800, TextWrapping = TextWrapping.Wrap, Inlines = [] };
        // End offset of the previous match; the text between it and the next match is the plain
        // gap.
        int last = 0;
        foreach (Match m in LinkRx.Matches(text))
        {
            if (m.Index > last) t.Inlines!.Add(new Run(text[last..m.Index]));
            // A bare URL has no group 1 or 2, so the whole match serves as both label and target.
            string label = m.Groups[1].Success ? m.Groups[1].Value : m.Value;
            string url = m.Groups[2].Success ? m.Groups[2].Value : m.Value;
            var l = new TextBlock { Text = label, FontSize = size, Foreground = Pal.AccentText, TextDecorations = TextDecorations.Underline, TextWrapping = TextWrapping.Wrap, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(l, url);
            // The click launches only if the URL parses as absolute, and only when the block is
            // attached to a top level.
            l.PointerPressed += (_, _) => { if (Uri.TryCreate(url, UriKind.Absolute, out var u)) TopLevel.GetTopLevel(t)?.Launcher.LaunchUriAsync(u); };
            t.Inlines!.Add(new InlineUIContainer(l));
            last = m.Index + m.Length;
        }
        // Adds any text after the last link; with no matches the whole text becomes a single Run.
        if (last < text.Length) t.Inlines!.Add(new Run(text[last..]));
        return t;
    }

    /// <summary>
    /// Sizes of 1 MiB and up get one decimal place, e.g. 3,145,728 gives "3.0". The KB branch uses
    /// integer division, so 1536 gives 1. Anything under 1024 is shown in bytes.
    /// </summary>
    static string Size(long b) => b >= 1024 ? (b >= 1048576 ? L.T("format.size.mb", ("size", (b / 1048576.0).ToString("0.0", L.Culture))) : L.T("format.size.kb", ("size", b / 1024))) : L.T("format.size.bytes", ("size", b));

    /// <summary>
    /// Turns an attachment name into a usable file name.
    /// </summary>
    static string SafeName(string n)
    {
        // Replaces each character in / \ : * ? " < > | with an underscore, so "a/b.pdf" becomes
        // "a_b.pdf".
        string s = Regex.Replace(n, "[/\\\\:*?\"<>|]", "_");
        // An empty or whitespace-only name falls back to "attachment".
        return string.IsNullOrWhiteSpace(s) ? "attachment" : s;
    }

    /// <summary>
    /// Writes the part to a temp folder keyed by email id and part number, then asks the platform
    /// to open it. Different parts therefore never share a folder.
    /// </summary>
    static async Task Open(Control from, Store store, string emailId, SharedEmailPart p)
    {
        byte[] bytes = await store.SharedEmailPart(emailId, p.N);
        string dir = Path.Combine(Path.GetTempPath(), "Nook", $"shared-{emailId}-{p.N}");
        // The folder must exist before the write; CreateDirectory does nothing if it already does.
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, SafeName(p.Name!));
        await File.WriteAllBytesAsync(path, bytes);
        var launcher = TopLevel.GetTopLevel(from)?.Launcher;
        // Without a top level there is no launcher, so the file is written but not opened.
        if (launcher != null) await launcher.LaunchFileInfoAsync(new System.IO.FileInfo(path));
    }

    /// <summary>
    /// The picker comes first, so the bytes are fetched only after the user chooses a destination.
    /// </summary>
    static async Task Save(Control from, Store store, string emailId, SharedEmailPart p)
    {
        var sp = TopLevel.GetTopLevel(from)?.StorageProvider;
        if (sp == null) return;
        var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = SafeName(p.Name!), Title = L.T("app.mailView.saveAttachment") });
        // A cancelled picker returns null and nothing is downloaded.
        if (file == null) return;
        byte[] bytes = await store.SharedEmailPart(emailId, p.N);
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(bytes);
    }

    /// <summary>
    /// Runs an attachment action and shows any exception's message in a close-only dialog. If the
    /// control isn't in a Window, the error is dropped.
    /// </summary>
    static async Task Try(Control from, Func<Task> f)
    {
        try { await f(); }
        catch (Exception ex) { if (TopLevel.GetTopLevel(from) is Window w) await Dialogs.Confirm(w, ex.Message, L.T("common.close"), false); }
    }

    // a single attachment chip; click opens it
    public static Control Chip(Store store, string emailId, SharedEmailPart p)
    {
        // A skipped part is dimmed, disabled and shows SkippedText instead of a size. It gets no
        // open or save handler.
        bool skipped = p.Skipped != null;
        string ext = Path.GetExtension(p.Name!).TrimStart('.').ToLowerInvariant();
        // An image/ MIME type gets the image icon, a .pdf extension gets file-text, and anything
        // else gets file.
        string iconName = (p.Type ?? "").StartsWith("image/") ? "image" : ext == "pdf" ? "file-text" : "file";
        var name = new TextBlock { Text = p.Name, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis };
        var detail = new TextBlock { Text = skipped ? p.SkippedText : Size(p.Size ?? 0), FontSize = 11, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis };
        var dock = new DockPanel { Width = 214 };
        // the file-type icon sits before the name; the download button stays right-docked
        var badge = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(6), Background = Pal.AccentSoft, Margin = new Thickness(0, 0, 8, 0),
            Child = Icons.Get(iconName, 15, Pal.AccentText)
        };
        badge.Child!.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Child!.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(badge, Dock.Left);
        // The badge is added first and docked left. The save button is docked right, and the name
        // stack is added last so it fills the space left between them.
        dock.Children.Add(badge);
        var chip = new Button
        {
            Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6), Margin = new Thickness(0, 0, 8, 8), Opacity = skipped ? .6 : 1, IsEnabled = !skipped,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = dock
        };
        ToolTip.SetTip(chip, p.Name);
        if (!skipped)
        {
            // a dedicated save button, since the whole chip already opens the file
            var save = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center,
                Content = Icons.Get("download", 14, Pal.Gray500)
            };
            ToolTip.SetTip(save, L.T("common.download"));
            // Marking the event handled stops this Click from bubbling to the chip, which would
            // also open the file.
            save.Click += async (_, e) => { e.Handled = true; await Try(chip, () => Save(chip, store, emailId, p)); };
            DockPanel.SetDock(save, Dock.Right);
            dock.Children.Add(save);
            // open with the local viewer; temp path derived from a stable id + part name
            chip.Click += async (_, _) => await Try(chip, () => Open(chip, store, emailId, p));
        }
        dock.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, detail }
        });
        return chip;
    }

    /// <summary>
    /// Lays the chips out left to right and wraps them onto new rows as the width runs out.
    /// </summary>
    public static Control Chips(Store store, string emailId, IEnumerable<SharedEmailPart> parts)
    {
        var wrap = new WrapPanel();
        foreach (var p in parts) wrap.Children.Add(Chip(store, emailId, p));
        return wrap;
    }

    /// <summary>
    /// A compact button that opens the shared email's reader window.
    /// </summary>
    public static Control OpenButton(Store store, string emailId)
    {
        var b = new Button
        {
            Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Get("mail-open", 13, Pal.AccentText), new TextBlock { Text = L.T("sharedEmail.open"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText } } }
        };
        b.Click += (_, _) => Show(b, store, emailId);
        return b;
    }

    // opens the saved message in a read-only reader window — no actions
    public static void Show(Control owner, Store store, string emailId)
    {
        // The window first shows an "opening" placeholder; Load later replaces its Content.
        var win = new Window { Title = L.T("sharedEmail.title"), Width = 820, Height = 720, MinWidth = 520, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface, Content = new TextBlock { Text = L.T("mail.reader.opening"), Foreground = Pal.Gray400, Margin = new Thickness(20) } };
        if (TopLevel.GetTopLevel(owner) is Window ow) win.Show(ow); else win.Show();
        // Load runs without being awaited, so Show returns at once. Remote images start visible
        // only when the user's preference is "always".
        _ = Load(win, store, emailId, showImages: store.Me?.Prefs?.ExternalImages == "always");
    }

    static async Task Load(Window win, Store store, string emailId, bool showImages)
    {
        SharedEmail e;
        // A 404 shows the "gone" text. Any other failure shows its message in red in place of the
        // placeholder.
        try { e = await store.SharedEmail(emailId); }
        catch (ApiException ex) { win.Content = new TextBlock { Text = ex.Status == 404 ? L.T("sharedEmail.gone") : ex.Message, Foreground = Pal.Red, Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap }; return; }
        catch (Exception ex) { win.Content = new TextBlock { Text = ex.Message, Foreground = Pal.Red, Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap }; return; }
        await Render(win, store, e, showImages);
    }

    /// <summary>
    /// Rebuilds the whole window content each time it's called, which is how the show-pictures
    /// button redraws the message with images.
    /// </summary>
    static async Task Render(Window win, Store store, SharedEmail e, bool showImages)
    {
        var scroll = new StackPanel { Spacing = 12, Margin = new Thickness(20, 20, 20, 12) };
        scroll.Children.Add(new SelectableTextBlock
        {
            Text = string.IsNullOrEmpty(e.Subject) ? L.T("mail.view.noSubject") : e.Subject!,
            FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap
        });
        string who = e.From?.Display ?? "?";
        var avatarSlot = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = Pal.AvatarColor((e.From?.Email ?? "?").Sum(ch => (int)ch)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock { Text = who.Length > 0 ? who.Substring(0, 1).ToUpperInvariant() : "?", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // The date is stored as Unix milliseconds and shown in local time; a missing date leaves
        // the text empty.
        var ln = e.Date is { } v ? DateTimeOffset.FromUnixTimeMilliseconds(v) : (DateTimeOffset?)null;
        string date = ln is null ? "" : $"{L.Date(ln.Value.LocalDateTime, "d MMM yyyy")}, {L.Time(ln.Value.LocalDateTime)}";
        var dateText = new TextBlock { Text = date, FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(dateText, Dock.Right);
        DockPanel.SetDock(avatarSlot, Dock.Left);
        var head = new DockPanel
        {
            Children =
            {
                dateText,
                avatarSlot,
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new SelectableTextBlock { Text = e.From?.Full ?? L.T("mail.view.unknown"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = L.T("mail.view.toList", ("names", string.Join(", ", (e.To ?? new List<MailAddress>()).Select(x => x.Display)))) + (((e.Cc ?? new List<MailAddress>()).Count > 0) ? $"  {L.T("app.mailView.ccList", ("names", string.Join(", ", e.Cc!.Select(x => x.Display))))}" : ""), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, MaxLines = 3 }
                    }
                }
            }
        };
        scroll.Children.Add(head);
        if (e.Files.Count > 0) scroll.Children.Add(Chips(store, e.Id, e.Files));

        // Each note value becomes part of the localization key sharedEmail.note.{n}.
        foreach (var n in e.Notes ?? [])
            scroll.Children.Add(new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Child = new TextBlock { Text = L.T($"sharedEmail.note.{n}"), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap } });

        // HTML is used only when the platform can embed a web view; otherwise the plain-text path
        // below runs.
        bool rich = EmailWeb.CanEmbed && e.Html != null;
        if (rich && e.HasRemotePictures && !showImages)
        {
            // a single pictures affordance, inline with the note
            var pictures = new Button { Content = new TextBlock { Text = L.T("mail.reader.showPictures"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0) };
            // Renders again with images shown. Inline parts are fetched again on that pass.
            pictures.Click += async (_, _) => await Render(win, store, e, true);
            scroll.Children.Add(new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Child = new WrapPanel { Children = { new TextBlock { Text = L.T("mail.reader.picturesHidden"), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, pictures } } });
        }
        if (rich)
        {
            string cur = await Inlined(store, e);
            // a dark document only when the app is dark and light emails are turned off
            bool dark = Pal.Dark && store.Me?.Prefs?.EmailsLight == false;
            var web = EmailWeb.View(EmailWeb.Document(cur, showImages, dark));
            web.Margin = new Thickness(20, 0, 20, 20);
            var panel = new DockPanel();
            // The header scrolls on its own, up to 360 pixels high, and the web view fills the
            // rest of the window.
            var header = new ScrollViewer { MaxHeight = 360, Content = scroll };
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            panel.Children.Add(web);
            win.Content = panel;
        }
        else
        {
            scroll.Children.Add(CardText(e.Text ?? "", 14));
            // The truncation notice appears only when TextTruncated is explicitly true.
            if (e.TextTruncated == true) scroll.Children.Add(new TextBlock { Text = L.T("sharedEmail.textTruncated"), FontSize = 12, Foreground = Pal.Gray500 });
            win.Content = new ScrollViewer { Content = scroll };
        }
    }

    /// <summary>
    /// Replaces the reference to each inline part in the HTML with a base64 data URI. Parts that
    /// aren't inline, have no Url, or aren't referenced are skipped without a download.
    /// </summary>
    static async Task<string> Inlined(Store store, SharedEmail e)
    {
        string html = e.Html ?? "";
        foreach (var p in e.Parts ?? [])
        {
            if (p.Inline != true || p.Url == null || !html.Contains(p.Url)) continue;
            try
            {
                byte[] bytes = await store.SharedEmailPart(e.Id, p.N);
                // Parts of 8,000,000 bytes or more keep their original reference instead of being
                // embedded.
                if (bytes.Length >= 8_000_000) continue;
                // Replace swaps every occurrence of the reference. A part with no type is labelled
                // image/png.
                html = html.Replace(p.Url, "data:" + (p.Type ?? "image/png") + ";base64," + Convert.ToBase64String(bytes));
            }
            catch { }
        }
        // A part whose download throws is left unreplaced, so the HTML still contains its original
        // reference.
        return html;
    }
}
