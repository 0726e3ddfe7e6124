using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Nook.Core;
using FileInfo = Nook.Core.FileInfo;

namespace Nook.Ui;

/// <summary>
/// What the Tasks list shares with the sidebar card and slash-menu row:
/// when a task is due, tasks in the order they read, and file chips.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Avalonia widget factories (TaskBits, pt.3): no test host; verified by running the app")]
public static class TaskBits
{
    /// <summary>A task is due at 17:00 on its day when it has a date but no time.</summary>
    public static long? DueMs(DateTime? when, bool allDay) => when is not { } d ? null
        : new DateTimeOffset(allDay ? d.Date.AddHours(17) : d).ToUnixTimeMilliseconds();

    /// <summary>
    /// Inverse of DueMs, read back in local time, so an all-day task comes back as 17:00 on its
    /// day.
    /// </summary>
    public static DateTime? DueAt(long? ms) => ms is not { } v ? null
        : DateTimeOffset.FromUnixTimeMilliseconds(v).LocalDateTime;

    /// <summary>The due date as the list reads it: "Tue 1 Aug" or "Tue 1 Aug, 10:20".</summary>
    public static string DueLabel(DateTime d, bool allDay)
    {
        // The year is shown only when the date falls outside the current year.
        var date = L.Date(d, d.Year == DateTime.Today.Year ? "ddd d MMM" : "ddd d MMM yyyy");
        return L.T("tasks.row.due", ("when", allDay ? date : date + ", " + L.Time(d)));
    }

    public static IBrush DueBrush(DateTime d, bool allDay, bool done, out bool strong)
    {
        // An all-day task is overdue only once its whole day has passed. A timed task is overdue
        // from the moment it is due, even earlier the same day.
        var overdue = allDay ? d.Date < DateTime.Today : d < DateTime.Now;
        // Bold only for open tasks that are overdue or due today, matching the red and amber
        // cases.
        strong = !done && (overdue || d.Date == DateTime.Today);
        // Done tasks are always gray. Overdue tasks are red, tasks due today are amber and later
        // tasks are gray.
        return done ? Pal.Gray500 : !overdue ? (d.Date == DateTime.Today ? Pal.Amber : Pal.Gray500) : Pal.Red;
    }

    /// <summary>
    /// Open tasks in the order they read: by due date, unset last, and the highest id first
    /// when two share a date.
    /// </summary>
    public static List<TaskItem> Sorted(IEnumerable<TaskItem> open) =>
        open.OrderBy(t => t.DueAt ?? long.MaxValue).ThenByDescending(t => t.Id).ToList();

    /// <summary>
    /// Text with its markdown rendered, like a note: bold, italic, and `[name](url)` links as
    /// real underlined links that open the browser (a press on a link is handled so it starts
    /// no drag). One TextBlock, so the wrap is word-by-word instead of stroke-by-stroke.
    /// </summary>
    public static TextBlock Linked(Control owner, string text, double size, IBrush color, FontWeight weight = FontWeight.Normal, bool strike = false)
    {
        var block = new TextBlock { FontSize = size, FontWeight = weight, Foreground = color, TextWrapping = TextWrapping.Wrap,
            TextDecorations = strike ? TextDecorations.Strikethrough : null };
        foreach (var span in Markup.Inline(text, _ => null, null))
            if (span.Kind == SpanKind.Link && span.Url is { } url)
            {
                var run = new TextBlock { Text = span.Text, FontSize = size, Foreground = Pal.AccentText, TextDecorations = TextDecorations.Underline,
                    Cursor = new Cursor(StandardCursorType.Hand) };
                run.PointerReleased += (_, e) =>
                {
                    e.Handled = true; // over an issue card the pointer-up would otherwise open the card
                    // A URL that is not absolute is ignored, so the click does nothing.
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                        _ = TopLevel.GetTopLevel(owner)?.Launcher.LaunchUriAsync(uri);
                };
                run.PointerPressed += (_, e) => e.Handled = true; // and a press here must not start a drag
                // A nested TextBlock, unlike a Run, is a control, so it can take the hand cursor
                // and pointer handlers. TextBottom keeps it on the line of the surrounding runs.
                block.Inlines!.Add(new InlineUIContainer(run) { BaselineAlignment = BaselineAlignment.TextBottom });
            }
            else block.Inlines!.Add(new Run(span.Text)
            {
                FontWeight = span.Kind == SpanKind.Bold ? FontWeight.Bold : weight,
                FontStyle = span.Kind == SpanKind.Italic ? FontStyle.Italic : FontStyle.Normal,
            });
        return block;
    }

    /// <summary>
    /// File chips: a paperclip and the file's name in a pill, clickable to open,
    /// with an x when the list is editable.
    /// </summary>
    public static WrapPanel Chips(Control owner, Store store, IEnumerable<FileInfo> files, Action<FileInfo>? remove)
    {
        var strip = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var f in files)
        {
            // A truncated chip keeps its tooltip.
            var name = new Button { Content = new TextBlock { Text = f.Name, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Pal.Gray700, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(name, f.Name);
            // Handled so the click does not also reach a card or row the chip sits in.
            name.Click += async (_, e) => { e.Handled = true; await Open(owner, store, f); };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            content.Children.Add(Icons.Get("paperclip", 12, Pal.Gray400, 2));
            content.Children.Add(name);
            if (remove is not null)
            {
                var x = new Button { Content = Icons.Get("x", 10, Pal.Gray500, 2.5), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(3), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(x, L.T("common.remove"));
                AutomationProperties.SetName(x, L.T("tasks.files.remove", ("name", f.Name)));
                x.Click += (_, e) => { e.Handled = true; remove(f); };
                content.Children.Add(x);
            }
            strip.Children.Add(new Border { Child = content, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Background = Pal.Surface,
                Padding = new Thickness(8, 2, remove is null ? 8 : 2, 2), Margin = new Thickness(0, 0, 6, 6) });
        }
        return strip;
    }

    /// <summary>
    /// Replaces characters Windows forbids in file names, so "a/b:c" becomes "a_b_c". A name that
    /// is empty or all whitespace after this becomes "file".
    /// </summary>
    static string SafeName(string n) { var s = System.Text.RegularExpressions.Regex.Replace(n, @"[/\\:*?""<>|]", "_"); return string.IsNullOrWhiteSpace(s) ? "file" : s; }

    /// <summary>Download to the temp folder and hand it to the OS, so a file opens like one from disk.</summary>
    public static async Task Open(Control from, Store store, FileInfo f)
    {
        // Any failure (download, disk or launch) goes to store.Report and is never thrown to the
        // click handler.
        try
        {
            var bytes = await store.Api.Bytes(store.FilePath(f.Id, false));
            var dir = Path.Combine(Path.GetTempPath(), "Nook", f.Id); // per file: two with one name don't collide
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SafeName(f.Name));
            // A second open of the same file overwrites the earlier copy in the same folder.
            await File.WriteAllBytesAsync(path, bytes);
            if (TopLevel.GetTopLevel(from)?.Launcher is { } launcher)
                await launcher.LaunchFileInfoAsync(new System.IO.FileInfo(path));
        }
        catch (Exception e) { store.Report(e); }
    }

    public static async Task<IReadOnlyList<IStorageItem>> Pick(Control from)
    {
        // Without a top level there is no picker, and the result is an empty list, not null.
        if (TopLevel.GetTopLevel(from)?.StorageProvider is not { } sp) return Array.Empty<IStorageItem>();
        return await sp.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = L.T("tasks.files.attach") });
    }

    public static async Task<List<FileInfo>> Upload(Store store, IEnumerable<IStorageItem> items)
    {
        var out_ = new List<FileInfo>();
        // Folders and other non-file items are skipped. Files upload one after another in the
        // order given.
        foreach (var item in items)
            if (item is IStorageFile sf)
            {
                await using var stream = await sf.OpenReadAsync();
                out_.Add(await store.Upload(sf.Name, stream));
            }
        return out_;
    }

    /// <summary>Paste: a file on the clipboard, or an image named "Pasted image".</summary>
    public static async Task<List<FileInfo>?> Paste(Control from, Store store)
    {
        // Null means there was nothing to paste.
        if (TopLevel.GetTopLevel(from)?.Clipboard is not { } clip) return null;
        using var data = await clip.TryGetDataAsync();
        if (data is null) return null;
        var files = await data.TryGetFilesAsync();
        // Files on the clipboard win over an image, so a copied image file uploads under its own
        // name.
        if (files is { Length: > 0 }) return await Upload(store, files);
        if (await data.TryGetBitmapAsync() is not { } bmp) return null;
        using var bitmap = bmp;
        byte[] png;
        using (var ms = new MemoryStream()) { bitmap.Save(ms); png = ms.ToArray(); }
        // Unlike the other empty cases, an image that encodes to zero bytes throws, so the caller
        // can show the message.
        if (png.Length == 0) throw new Exception(L.T("app.composer.pasteEmpty"));
        var shown = new List<FileInfo>(1);
        // The name carries the time to the second, so pastes in separate seconds get separate
        // names.
        shown.Add(await store.UploadBytes($"{L.T("app.composer.pastedImage")} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png", png, "image/png"));
        return shown;
    }

    /// <summary>Drag a file onto the field: the border lights up while a drag is over it.</summary>
    public static void DropTarget(Border target, Action<IReadOnlyList<IStorageItem>> drop)
    {
        DragDrop.SetAllowDrop(target, true);
        // The original border is captured once, before any lighting, so it can be restored
        // exactly.
        var brush = target.BorderBrush;
        var thick = target.BorderThickness;
        void light(bool on) { target.BorderBrush = on ? Pal.Accent : brush; target.BorderThickness = on ? new Thickness(2) : thick; }
        // Bubble as well as Direct, so a drag entering a child inside the border also lights it.
        target.AddHandler(DragDrop.DragEnterEvent, (_, _) => light(true), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DragLeaveEvent, (_, _) => light(false), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // The border goes dark before drop runs, even when nothing usable was dropped.
            light(false);
            // Drops that carry no files are ignored.
            if (e.DataTransfer.TryGetFiles() is { Length: > 0 } files) drop(files);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
