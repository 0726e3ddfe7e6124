/*
 * Turns parsed message content into Avalonia controls for the thread view. BlockView renders one
 * markup block as either a monospace code box or a selectable text block built from styled inline
 * runs, with custom-emoji images and clickable links placed inline. EmojiRuns and IsEmoji split
 * plain text so that emoji and other text land in separate runs. CardBox builds a coloured card
 * whose "text" blocks go back through Markup.Blocks and BlockView, so cards and messages share one
 * rendering path. ForwardBox and FileView render forwarded content and attachments, reading users,
 * groups, the workspace id and the API client from the shared store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nook.Core;
using static Nook.Core.L;

namespace Nook.Ui;

/// <summary>
/// Chat shell: conversations column, message thread, composer.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Spans are appended in order to a single SelectableTextBlock, so the order of b.Spans is the
    /// reading order; only code blocks take the separate boxed path.
    /// </summary>
    private Control BlockView(Block b)
    {
        if (b.IsCode)
        {
            // Code block: dark slate surface, mono; no bubble chrome.
            return new Border
            {
                Background = Pal.CodeBlockBg,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10),
                Child = new SelectableTextBlock
                {
                    Text = b.Code,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.Parse("#E5E7EB")),
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }
        // The base size 15 and Gray800 apply to every span, and each styled run below overrides
        // only the properties it sets.
        var tb = new SelectableTextBlock { FontSize = 15, Foreground = Pal.Gray800, TextWrapping = TextWrapping.Wrap, Inlines = [] };
        foreach (var s in b.Spans)
        {
            switch (s.Kind)
            {
                case SpanKind.Text:
                    // Plain text with custom-emoji tokens inlined as their images.
                    int last = 0;
                    // Each custom-emoji token whose image loads is swapped for that image, and the
                    // text between tokens goes through EmojiRuns. For text A, then a token, then
                    // text B, with the token's image found, the result is the runs for A, the
                    // image, then the runs for B.
                    foreach (System.Text.RegularExpressions.Match m in CustomEmoji.Any().Matches(s.Text))
                    {
                        var img = CustomEmoji.Image(store, m.Value, 20);
                        // A token with no image is skipped without moving last, so its characters
                        // stay in the next plain slice and show as typed.
                        if (img == null) continue;
                        if (m.Index > last)
                            foreach (var r in EmojiRuns(s.Text[last..m.Index]))
                                tb.Inlines.Add(r);
                        tb.Inlines.Add(new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center });
                        last = m.Index + m.Length;
                    }
                    // Flushes the tail after the last usable token; when no token matched, last is
                    // still 0 and the whole text goes through EmojiRuns.
                    if (last < s.Text.Length)
                        foreach (var r in EmojiRuns(s.Text[last..]))
                            tb.Inlines.Add(r);
                    break;
                case SpanKind.Bold: tb.Inlines.Add(new Run(s.Text) { FontWeight = FontWeight.Bold }); break;
                case SpanKind.Italic: tb.Inlines.Add(new Run(s.Text) { FontStyle = FontStyle.Italic }); break;
                case SpanKind.Strike: tb.Inlines.Add(new Run(s.Text) { TextDecorations = TextDecorations.Strikethrough }); break;
                case SpanKind.Code:
                    tb.Inlines.Add(new Run(s.Text) { FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"), Background = Pal.CodeBg, Foreground = Pal.Red });
                    break;
                case SpanKind.Mention:
                    tb.Inlines.Add(new Run(s.Text) { Foreground = Pal.AccentText, FontWeight = FontWeight.SemiBold, Background = Pal.AccentSoft });
                    break;
                case SpanKind.MeMention:
                    // Someone pinged you: subtle neutral chip.
                    tb.Inlines.Add(new Run(s.Text) { Foreground = Pal.Gray900, FontWeight = FontWeight.SemiBold, Background = Pal.MentionBg });
                    break;
                case SpanKind.Special:
                    // Group pings read as themselves (mine glows); others in accent.
                    if (s.Url != null && s.Url.StartsWith("g:"))
                    {
                        // The id after the "g:" prefix is looked up among the store's groups.
                        // If nothing matches, the generic group label is shown in accent colours.
                        var g = store.Groups.FirstOrDefault(x => x.Id.ToString() == s.Url[2..]);
                        // With no current user the lookup uses -1. A missing group makes the
                        // comparison null, and == true turns both null and false into not mine.
                        bool mine = g?.MemberIds.Contains(store.Me?.Id ?? -1) == true;
                        // Shows the group's own handle, or the generic group label, rather than
                        // the span text.
                        tb.Inlines.Add(new Run("@" + (g?.Handle ?? T("format.group")))
                        {
                            Foreground = mine ? Pal.Gray900 : Pal.AccentText,
                            FontWeight = FontWeight.SemiBold,
                            Background = mine ? Pal.MentionBg : Pal.AccentSoft
                        });
                    }
                    else tb.Inlines.Add(new Run(s.Text) { Foreground = Pal.AccentText, FontWeight = FontWeight.SemiBold });
                    break;
                case SpanKind.Link:
                    var tap = s.Url!;
                    // The link is a separate TextBlock inside an InlineUIContainer so it can take
                    // pointer events and show a hand cursor; any press passes the span's Url to
                    // OpenUrl.
                    var lt = new TextBlock { Text = s.Text, Foreground = Pal.AccentText, TextDecorations = TextDecorations.Underline, Cursor = new Cursor(StandardCursorType.Hand), FontSize = 15 };
                    lt.PointerPressed += (_, _) => OpenUrl(tap);
                    tb.Inlines.Add(new InlineUIContainer(lt));
                    break;
            }
        }
        return tb;
    }

    // Splits text into runs so that emoji and non-emoji text never share a run.
    private static IEnumerable<Run> EmojiRuns(string text)
    {
        var sb = new System.Text.StringBuilder();
        // cur holds the kind of the run being built and is null before the first element, so the
        // first element never flushes an empty run.
        bool? cur = null;
        // Walking text elements instead of chars keeps surrogate pairs and joined sequences whole.
        // For example, "ok 👍 go" yields "ok ", "👍" and " go".
        var te = StringInfo.GetTextElementEnumerator(text);
        while (te.MoveNext())
        {
            var el = (string)te.Current;
            bool isEmoji = IsEmoji(el);
            if (cur != null && cur != isEmoji)
            {
                yield return new Run(sb.ToString());
                sb.Clear();
            }
            cur = isEmoji;
            sb.Append(el);
        }
        // Emits the final run; empty input yields nothing.
        if (sb.Length > 0) yield return new Run(sb.ToString());
    }

    /// <summary>
    /// An element counts as emoji when it contains U+FE0F or U+200D anywhere, or when its first
    /// code point is at or above 0x1F000 or falls in one of the two listed lower ranges.
    /// </summary>
    private static bool IsEmoji(string el) =>
        el.Contains('\uFE0F') || el.Contains('\u200D') || char.ConvertToUtf32(el, 0) is >= 0x1F000 or (>= 0x2600 and <= 0x27BF) or (>= 0x2B00 and <= 0x2BFF);

    // ── Card rendering ──

    private Control CardBox(Card c)
    {
        // Unknown or missing colour names fall back to the default hex, so every card gets an
        // accent colour.
        string hex = c.Color switch
        {
            "green" => "#15803D", "red" => "#B91C1C", "orange" => "#C2410C",
            "yellow" => "#A16207", "purple" => "#7E22CE", "turquoise" => "#0F766E",
            "grey" => "#4B5563", _ => "#5B4BDB"
        };
        var bar = new SolidColorBrush(Color.Parse(hex));
        // The same hue at 10% opacity tints the title strip; the title underline, outer border and
        // button outlines use 25 to 40% of it.
        var barSoft = new SolidColorBrush(bar.Color, 0.1);

        var stack = new StackPanel();
        if (!string.IsNullOrEmpty(c.Title))
            stack.Children.Add(new Border
            {
                Background = barSoft,
                BorderBrush = new SolidColorBrush(bar.Color, 0.25),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 10),
                Child = new TextBlock { Text = c.Title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = bar, TextWrapping = TextWrapping.Wrap }
            });

        var content = new StackPanel { Spacing = 10, Margin = new Thickness(16) };
        // The plain Text is shown only when the card has no blocks, so a card never shows both.
        if (!string.IsNullOrEmpty(c.Text) && (c.Blocks == null || c.Blocks.Count == 0))
            content.Children.Add(new SelectableTextBlock { Text = c.Text, FontSize = 14, Foreground = Pal.Gray800, TextWrapping = TextWrapping.Wrap });

        foreach (var bl in c.Blocks ?? [])
        {
            switch (bl.Type)
            {
                case "text":
                    // Rich markdown subset via the shared pipeline.
                    foreach (var b in Markup.Blocks(bl.Text ?? "",
                        id => store.Users.GetValueOrDefault(id)?.Name, store.Me?.Id))
                        content.Children.Add(BlockView(b));
                    break;
                case "note":
                    content.Children.Add(new TextBlock { Text = bl.Text ?? "", FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });
                    break;
                case "divider":
                    content.Children.Add(new Border { Height = 1, Background = Pal.Gray200 });
                    break;
                case "fields":
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
                    var fields = bl.Fields ?? [];
                    for (int i = 0; i < fields.Count; i++)
                    {
                        // Fields fill two columns row by row: field i goes to row i/2 and column
                        // i%2, and a row is added when i starts a new pair. Three fields give rows
                        // 0, 0, 1 and columns 0, 1, 0 across two auto rows.
                        if (i / 2 >= grid.RowDefinitions!.Count) grid.RowDefinitions!.Add(new RowDefinition(GridLength.Auto));
                        var cell = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 12, 10) };
                        cell.Children.Add(new TextBlock { Text = fields[i].Label.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 });
                        cell.Children.Add(new SelectableTextBlock { Text = fields[i].Value, FontSize = 14, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap });
                        Grid.SetRow(cell, i / 2); Grid.SetColumn(cell, i % 2);
                        grid.Children.Add(cell);
                    }
                    content.Children.Add(grid);
                    break;
                case "buttons":
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    foreach (var btn in bl.Buttons ?? [])
                    {
                        var b = new Button
                        {
                            Content = new TextBlock { Text = btn.Text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = bar },
                            Background = Brushes.Transparent,
                            BorderBrush = new SolidColorBrush(bar.Color, 0.4),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 5)
                        };
                        var url = btn.Url!;
                        b.Click += (_, _) =>
                        {
                            // Only absolute http or https URLs are passed to the launcher; for any
                            // other value the click does nothing.
                            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                                TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(u);
                        };
                        row.Children.Add(b);
                    }
                    content.Children.Add(row);
                    break;
            }
        }
        stack.Children.Add(content);

        // ClipToBounds keeps the tinted title strip inside the rounded corners, and MaxWidth keeps
        // the card at most 520 wide on the left.
        return new Border
        {
            Background = Pal.Surface,
            BorderBrush = new SolidColorBrush(bar.Color, 0.35),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
            Child = stack
        };
    }

    private Control ForwardBox(Forward f)
    {
        // Only email forwards go to ForwardEmail.Card. Every other kind gets this block: a header
        // with the origin, or a generic conversation label, plus the author name, and the body
        // flattened by Markup.Plain with user and group names resolved, capped at eight lines.
        if (f.Kind != "email")
            // A soft bordered block with the author header and the forwarded body.
            return new Border
            {
                Background = Pal.Gray50,
                BorderBrush = Pal.Gray200,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8),
                MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = (f.Kind == "email" ? "✉ " + (f.Subject ?? T("common.email")) : T("forward.forwardedFrom", ("from", f.Origin ?? T("app.chat.aConversation"))) + " · " + f.AuthorName),
                            FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Pal.Gray700
                        },
                        new SelectableTextBlock { Text = f.Kind == "email" ? f.Text ?? "" : Markup.Plain(f.Body ?? "", id => store.Users.GetValueOrDefault(id)?.Name, store.GroupHandle), Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap, MaxLines = 8 }
                    }
                }
            };
        return ForwardEmail.Card(f, store);
    }

    private Control FileView(Nook.Core.FileInfo f)
    {
        // The attachment path is built from the workspace id and file id. Images download it as
        // bytes, and other files resolve it against store.Api.Base.
        var path = "/api/w/" + store.WorkspaceId + "/files/" + f.Id;
        if (f.IsImage)
        {
            var img = new Avalonia.Controls.Image { MaxWidth = 360, MaxHeight = 280, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            // The image control is returned at once and filled in when the download finishes. The
            // continuation runs on the synchronization context captured at this call, so Source is
            // set on that thread. A failed download, or bytes that do not decode, leave the image
            // blank.
            store.Api.Bytes(path).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) try { img.Source = new Bitmap(new MemoryStream(t.Result)); } catch { }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, Child = img };
        }
        // Other files render as an attachment card that opens the file's URL.
        var b = new Button
        {
            Background = Pal.Surface,
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    Icons.Get("file-text", 22, Pal.Accent, 2),
                    new StackPanel { Children =
                    {
                        new TextBlock { Text = f.Name, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = Size(f.Size), FontSize = 12, Foreground = Pal.Gray500 }
                    } }
                }
            }
        };
        // Opens the absolute file URL with the platform launcher; unlike card buttons, no scheme
        // check is applied here.
        b.Click += (_, _) => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(new Uri(store.Api.Base, path));
        return b;
    }

    /// <summary>
    /// Sizes under 1024 show as bytes. Under 1 MiB they show as whole KB by integer division, so
    /// 1536 gives 1. Larger sizes show as MB to one decimal in Culture, so 3,500,000 gives 3.3.
    /// </summary>
    private static string Size(long b) => b < 1024 ? T("format.size.bytes", ("size", b)) : b < 1 << 20 ? T("format.size.kb", ("size", b / 1024)) : T("format.size.mb", ("size", (b / 1048576.0).ToString("0.0", Culture)));
}
