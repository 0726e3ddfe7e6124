/*
 * Builds the reader pane for one open message: a header toolbar of compose, move, read, flag and
 * share actions, then a body with the subject, the earlier mails of the thread, sender details,
 * attachment chips, an optional unsubscribe strip, and finally the message content. When EmailWeb
 * can embed and the message has HTML, the content goes into a web view docked under a
 * height-capped body, and the pictures button rebuilds the whole pane by calling ShowMessage again
 * with showImages true. Otherwise the body text is added to a single scroller. ShowMessage sets
 * reader.Content last, only after its awaits and, on the web path, only if selected still equals
 * the message uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui
{
    // Reader pane: opening a message renders it with the earlier mail of its
    // thread above it.
    public partial class MailView : UserControl
    {
        // Header icon toolbar: reply, forward and the actions on this conversation.
        private async Task ShowMessage(int a, MailMessage msg, List<MailItem> earlier, bool showImages)
        {
            // A null subject becomes "" so the banner's IsNullOrEmpty check falls back to the
            // no-subject text.
            var subject = msg.Subject ?? "";
            var header = new DockPanel { Height = 48, Margin = new Thickness(12, 0) };
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

            // The thread list is taken once here, and the archive, delete, spam, read and flag
            // handlers all act on this same list when clicked.
            var thread = ThreadOf(msg.Uid);
            // All three compose actions start from the open message; the booleans select reply
            // versus forward, and the trailing true makes it reply-all.
            tools.Children.Add(IconButton("reply", L.T("mail.reader.reply"), () => Compose(new ComposeSeed(true, a, msg))));
            tools.Children.Add(IconButton("reply-all", L.T("mail.reader.replyAll"), () => Compose(new ComposeSeed(true, a, msg, true))));
            tools.Children.Add(IconButton("forward", L.T("mail.reader.forward"), () => Compose(new ComposeSeed(false, a, msg))));
            tools.Children.Add(new Border { Width = 1, Height = 18, Background = Pal.Line, Margin = new Thickness(4, 0) });
            // Archive, delete and spam act on the whole thread of the open message.
            tools.Children.Add(IconButton("archive", L.T("mail.view.archive"), () => Move(thread, "archive")));
            tools.Children.Add(IconButton("trash-2", L.T("common.delete"), () => Move(thread, "trash")));
            tools.Children.Add(IconButton("shield-alert", L.T("mail.reader.spam"), () => Move(thread, "junk")));
            // Opening marked the thread read; each click turns it unread or back to read.
            var unread = false;
            Button? readButton = null;
            // readButton is declared before it is assigned so its own click handler can repaint
            // it; the handler only runs after the assignment, so the null-forgiving access holds.
            readButton = IconButton("mail", L.T("mail.view.markUnread"), async () =>
            {
                // The state is toggled and the icon and tooltip repainted before the server call;
                // an unread thread shows the mail-open icon and offers mark-read.
                unread = !unread;
                readButton!.Content = Icons.Get(unread ? "mail-open" : "mail", 14, Pal.Gray600);
                ToolTip.SetTip(readButton, unread ? L.T("mail.view.markRead") : L.T("mail.view.markUnread"));
                // Passes the read state as the negation of unread with a null flag argument, while
                // the flag button does the opposite and passes null for read.
                await Flag(thread, !unread, null);
            });
            tools.Children.Add(readButton);
            // Flag is per-uid (flags are per-mailbox), unlike the thread-wide
            // actions.
            var flaggedNow = items.FirstOrDefault(x => x.Uid == msg.Uid)?.Flagged ?? false;
            Button? flagButton = null;
            // Used both for the first paint below and after every toggle; a flagged message gets
            // the amber icon and the remove-flag tooltip.
            void PaintFlag()
            {
                flagButton!.Content = Icons.Get("flag", 14, flaggedNow ? new SolidColorBrush(Color.Parse("#F59E0B")) : Pal.Gray600, 2);
                ToolTip.SetTip(flagButton, flaggedNow ? L.T("app.mail.removeFlag") : L.T("mail.view.flag"));
            }
            flagButton = IconButton("flag", L.T("mail.view.flag"), async () =>
            {
                flaggedNow = !flaggedNow;
                PaintFlag();
                // Narrows the thread to the open uid, so only this message is flagged or
                // unflagged.
                await Flag(thread.Where(x => x.Uid == msg.Uid).ToList(), null, flaggedNow);
            });
            PaintFlag();
            tools.Children.Add(flagButton);

            var share = new Button { Padding = new Thickness(10, 5), VerticalAlignment = VerticalAlignment.Center,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { Icons.Get("messages-square", 14, Pal.Gray700, 2), new TextBlock { Text = L.T("mail.reader.shareToChat"), FontSize = 13 } } } };
            share.Click += async (_, _) => await ShareToChat(a, msg);
            // The share button is added first and docked right, so tools, as the DockPanel's last
            // child, fills the remaining width.
            DockPanel.SetDock(share, Dock.Right);
            header.Children.Add(share);
            header.Children.Add(tools);

            var body = new StackPanel { Spacing = 12, Margin = new Thickness(20, 20, 20, 12) };
            // Thread header: subject once, big, above everything.
            var banner = new WrapPanel();
            banner.Children.Add(new SelectableTextBlock
            {
                Text = string.IsNullOrEmpty(subject) ? L.T("mail.view.noSubject") : subject,
                FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0),
            });
            // The count includes the open message: with 3 earlier mails the label is built with
            // count 4.
            if (earlier.Count > 0) banner.Children.Add(new TextBlock { Text = L.T("mail.reader.emailCount", ("count", earlier.Count + 1)), FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) });
            body.Children.Add(banner);

            if (earlier.Count > 0)
            {
                // One line per earlier mail. Cap the height and scroll so a
                // long thread still leaves room for the open message.
                var stack = new StackPanel();
                foreach (var e in earlier)
                {
                    // A one-pixel separator goes before every row except the first, so lines
                    // appear only between rows.
                    if (stack.Children.Count > 0) stack.Children.Add(new Border { Height = 1, Background = Pal.Line });
                    stack.Children.Add(Earlier(a, msg.Folder, e));
                }
                body.Children.Add(new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = new ScrollViewer { MaxHeight = 260, Content = stack } });
            }

            var name = msg.From?.Display ?? "?";
            var head = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
                Background = Pal.AvatarColor((msg.From?.Email ?? "?").Sum(ch => ch)),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            var meta = new DockPanel();
            // Date is read as Unix milliseconds and shown in local time as a day-month-year date
            // plus a time; a message without a date shows an empty label.
            var date = new TextBlock { Text = msg.Date is { } s ? L.Date(DateTimeOffset.FromUnixTimeMilliseconds(s).LocalDateTime, "d MMM yyyy") + ", " + L.Time(DateTimeOffset.FromUnixTimeMilliseconds(s).LocalDateTime) : "", FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Top };
            // Date docks right and the avatar left, and metaText, added last, fills the space
            // between them.
            DockPanel.SetDock(date, Dock.Right);
            DockPanel.SetDock(head, Dock.Left);
            head.Margin = new Thickness(0, 0, 10, 0);
            meta.Children.Add(date);
            meta.Children.Add(head);
            var metaText = new StackPanel { Spacing = 2 };
            metaText.Children.Add(new SelectableTextBlock { Text = msg.From?.Full ?? "", FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 });
            // The To list is always shown, even when empty; the Cc part is appended after two
            // spaces only when Cc has entries, and the whole line is held to two lines.
            metaText.Children.Add(new TextBlock { Text = L.T("mail.view.toList", ("names", string.Join(", ", (msg.To ?? new List<MailAddress>()).Select(x => x.Display)))) + ((msg.Cc ?? new List<MailAddress>()).Count > 0 ? "  " + L.T("app.mailView.ccList", ("names", string.Join(", ", msg.Cc!.Select(x => x.Display)))) : ""), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            meta.Children.Add(metaText);
            body.Children.Add(meta);

            // A null Html becomes "" only for the regex test; canProtect still checks the original
            // Html for null.
            var html = msg.Html ?? "";
            var atts = msg.Attachments ?? new List<MailAttachment>();
            if (atts.Count > 0)
            {
                var list = new WrapPanel();
                foreach (var at in atts)
                {
                    var name2 = at.Filename ?? L.T("app.mail.attachment");
                    var chip = new Button { Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8) };
                    chip.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Get("paperclip", 13, Pal.Gray600, 2), new TextBlock { Text = name2, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis } } };
                    // The index is copied into a local so each chip's handler keeps its own
                    // attachment index.
                    var idx = at.Index;
                    chip.Click += (_, _) => Dialogs.Safe(store, () => SaveAttachment(a, msg, idx, name2));
                    list.Children.Add(chip);
                }
                body.Children.Add(list);
            }

            if (msg.Unsubscribe != null)
            {
                body.Children.Add(Unsubscribe(a, msg));
            }

            var canProtect = EmailWeb.CanEmbed && msg.Html != null;
            if (canProtect && Regex.IsMatch(html, @"<img[^>]+src=[""']?https?:", RegexOptions.IgnoreCase) && !showImages)
            {
                // Same level as the header icons, so it needs no chrome of its
                // own: one accent label.
                var show = new Button { Content = new TextBlock { Text = L.T("mail.reader.showPictures"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0) };
                // Draws the same message again with its pictures shown.
                show.Click += async (_, _) => await ShowMessage(a, msg, earlier, true);
                body.Children.Add(new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
                    Child = new WrapPanel { Children = { new TextBlock { Text = L.T("mail.reader.picturesHidden"), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, show } } });
            }

            // WebView2 isn't in the scrolling pane, being a native overlay:
            // the header stays and the page gets the spare room.
            var message = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
            if (canProtect)
            {
                // Dark rendering is requested only when the palette is dark and the user's
                // EmailsLight preference is explicitly false; a null preference keeps it off.
                var doc = EmailWeb.Document(await InlinePictures(a, msg), showImages,
                    Pal.Dark && store.Me?.Prefs?.EmailsLight == false);
                // The selection may have moved on during the await.
                if (selected == msg.Uid)
                {
                    var view = EmailWeb.View(doc);
                    view.Margin = new Thickness(20, 0, 20, 20);
                    var bodyPanel = new DockPanel();
                    DockPanel.SetDock(message, Dock.Top);
                    bodyPanel.Children.Add(message);
                    // The header details scroll within 420 pixels so the web view, added last,
                    // always gets the rest of the height.
                    var scroller = new ScrollViewer { MaxHeight = 420, Content = body };
                    DockPanel.SetDock(scroller, Dock.Top);
                    bodyPanel.Children.Add(scroller);
                    bodyPanel.Children.Add(view);
                    // If the selection changed, nothing is assigned and the pane built here is
                    // dropped.
                    reader.Content = bodyPanel;
                }
            }
            else
            {
                // Without embedding, the body text is rendered as link text under the details, and
                // everything scrolls together with no height cap.
                body.Children.Add(Dialogs.LinkText(Body(msg), 14, Pal.Gray800));
                var panel = new DockPanel();
                DockPanel.SetDock(message, Dock.Top);
                panel.Children.Add(message);
                panel.Children.Add(new ScrollViewer { Content = body });
                reader.Content = panel;
            }
        }

        // The sender's unsubscribe offer. The server does a one-click or mail unsubscribe itself;
        // a page or address it hands back is opened here to finish there.
        Control Unsubscribe(int a, MailMessage msg)
        {
            // The note starts empty and later shows either the success text or an error message.
            var note = new TextBlock { FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var btn = new Button { Content = new TextBlock { Text = L.T("mail.reader.unsubscribe"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0) };
            btn.Click += async (_, _) =>
            {
                // Disabled while the request runs so a second click can't start another
                // unsubscribe.
                btn.IsEnabled = false;
                try
                {
                    var r = await store.MailUnsubscribe(a, msg.Folder, msg.Uid);
                    // A returned page or address is launched only when Open is non-empty and the
                    // control is attached to a top level.
                    if (!string.IsNullOrEmpty(r.Open) && TopLevel.GetTopLevel(this) is { } top)
                        await top.Launcher.LaunchUriAsync(new Uri(r.Open));
                    // On success the note confirms and the button is hidden; otherwise the note is
                    // cleared and the button stays for another try.
                    note.Text = r.Ok == true ? L.T("mail.reader.unsubscribed") : "";
                    btn.IsVisible = r.Ok != true;
                }
                catch (Exception e) { note.Text = e.Message; }
                // Runs after both success and failure, so the button is always enabled again,
                // whether it is visible or hidden.
                btn.IsEnabled = true;
            };
            return new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
                Child = new WrapPanel { Children = { note, btn } } };
        }
    }
}
