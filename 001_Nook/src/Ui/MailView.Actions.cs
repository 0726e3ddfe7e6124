/*
 * Handles what the user does to email in the mail view: acting on several picked threads at once,
 * opening a thread, moving messages, embedding inline pictures, showing earlier messages as bars,
 * saving attachments, sharing to a chat, and seeding the composer for reply, reply-all or forward.
 * The methods share the view's state: `account`, `folder`, `selected`, `picked` and `items`.
 * `Open` and `Move` update that state and redraw the list before they await the store. `Open`
 * compares `selected` and `folder` again after its fetch so that a stale result is dropped. `Move`
 * reloads the list when the server call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Email: your folders, the messages in one, and the message being read.
/// </summary>
public partial class MailView : UserControl
{
    // The reader pane while several emails are ticked: what can be done to all of them.
    void ShowPicked()
    {
        // While several emails are picked, no single email counts as open.
        selected = null;
        // If any picked email is unread, the button marks all of them read; only when none is
        // unread does it offer mark-unread. For example, with three picked and one unread, it sets
        // seen to true on all three.
        var unseen = PickedItems().Any(m => !m.Seen);
        // The flag button reflects the newest email, the one that counts for a thread.
        var flagged = PickedHeads().All(m => m.Flagged);
        var row = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460,
        };
        row.Children.Add(ToolButton("archive", L.T("mail.view.archive"), () => Move(PickedItems(), "archive")));
        row.Children.Add(ToolButton("shield-alert", L.T("mail.reader.spam"), () => Move(PickedItems(), "junk")));
        row.Children.Add(ToolButton("trash-2", L.T("common.delete"), () => Move(PickedItems(), "trash"), danger: true));
        row.Children.Add(ToolButton(unseen ? "mail-open" : "mail",
            unseen ? L.T("mail.view.markRead") : L.T("mail.view.markUnread"),
            () => Flag(PickedItems(), unseen, null)));
        row.Children.Add(ToolButton("flag",
            flagged ? L.T("app.mail.removeFlag") : L.T("mail.view.flag"),
            () => { var h = PickedHeads(); return Flag(h, null, !flagged); }));
        var clear = new Button
        {
            Content = new TextBlock { Text = L.T("mail.view.clearSelection"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Clearing `picked` before `ShowPick(null)` means the reader no longer shows the
        // multi-selection pane.
        clear.Click += (_, _) => { picked.Clear(); ShowPick(null); DrawList(); };
        var all = new Button
        {
            Content = new TextBlock { Text = L.T("mail.view.selectAll"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        all.Click += (_, _) =>
        {
            // Only the head Uid of each thread goes into `picked`, so the selection is counted per
            // thread and not per email.
            foreach (var t in Threads()) picked.Add(t[0].Uid);
            DrawList();
        };
        reader.Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    // The count is `picked.Count`, which is one per thread head.
                    Text = L.T("mail.view.selected", ("count", picked.Count)),
                    FontSize = 20,
                    FontWeight = FontWeight.Bold,
                    Foreground = Pal.Gray900,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                row,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { all, clear },
                },
            },
        };
    }

    // The thread, the way a mail client shows one: newest open and the rest
    // behind a bar.
    async Task Open(List<MailItem> t)
    {
        // Nothing happens without a current account.
        if (account is not int a) return;
        // `selected` is set before any await so the check after the fetch can tell whether another
        // thread was opened in the meantime.
        selected = t[0].Uid;
        // One read, not one per email.
        var unread = t.Where(m => !m.Seen).ToList();
        DrawList();
        // Not awaited, so marking the thread read runs alongside the fetch of the message.
        if (unread.Count > 0) _ = Flag(unread, true, null);
        // The thread is newest first, so this puts the older emails oldest first. A thread [c, b,
        // a] gives earlier [a, b].
        var earlier = t.Skip(1).Reverse().ToList();
        reader.Content = new TextBlock { Text = L.T("mail.reader.opening"), Foreground = Pal.Gray400, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var uid = t[0].Uid;
        // The folder is captured so a switch of folder during the await can be detected.
        var fldr = folder;
        try
        {
            var msg = await store.MailMessage(a, fldr!, uid);
            // A newer selection or another folder wins, and this result is dropped.
            if (selected != uid || folder != fldr) return;
            await ShowMessage(a, msg, earlier, store.Me?.Prefs?.ExternalImages == "always");
        }
        catch (Exception e) { if (selected == uid) ShowPick(e.Message); }
    }

    // Off the list at once; if the server refuses, the list is loaded again.
    async Task Move(List<MailItem> t, string to)
    {
        // An empty list or no account does nothing.
        if (account is not int a || t.Count == 0) return;
        var uids = t.Select(m => m.Uid).ToList();
        // The emails leave the local list before the server answers.
        items.RemoveAll(m => uids.Contains(m.Uid));
        if (selected is int s && uids.Contains(s)) { selected = null; ShowPick(null); }
        if (picked.Overlaps(uids))
        {
            picked.ExceptWith(uids);
            // One remaining pick is no longer a multi-selection, so the selection is cleared and
            // the reader is reset.
            if (picked.Count <= 1) { picked.Clear(); ShowPick(null); }
        }
        DrawList();
        try
        {
            await store.MailMove(a, folder!, uids, to);
            // A success clears any earlier error.
            ShowError(null);
            // No junk folder known yet for this account: fetch the folders again.
            if (to == "junk"
                && !(folders.GetValueOrDefault(a) ?? new()).Any(f => f.Special == "junk"))
                await ReloadFolders(a);
        }
        catch (Exception e) { var m = e.Message; await LoadList(false); ShowError(m); }
    }

    // --- one message -------------------------------------------------------

    // Inline pictures: cid: parts come down as data URIs so the embedded body
    // renders.
    async Task<string> InlinePictures(int a, MailMessage m)
    {
        // With no HTML the result is an empty string.
        var h = m.Html ?? "";
        foreach (var att in m.Attachments ?? new List<MailAttachment>())
        {
            var cid = att.ContentId;
            // Attachments without a content id, or not referenced as `cid:` in the HTML, are
            // skipped.
            if (cid == null || !h.Contains("cid:" + cid)) continue;
            try
            {
                var bytes = await store.Api.Bytes(store.MailAttachmentUrl(a, m.Folder, m.Uid, att.Index));
                // Pictures of 8,000,000 bytes or more stay as `cid:` references. Every occurrence
                // of the reference is replaced, and the MIME type defaults to image/png.
                if (bytes.Length < 8_000_000)
                    h = h.Replace("cid:" + cid, "data:" + (att.MimeType ?? "image/png") + ";base64," + Convert.ToBase64String(bytes));
            }
            catch
            {
                // A picture that cannot be fetched stays as it was.
            }
        }
        return h;
    }

    // One email before the one in the reader, as a bar. The subject and who it
    // is from show on the bar; open it and the message is there, fetched then.
    Control Earlier(int a, string f, MailItem item)
    {
        var body = new StackPanel { IsVisible = false, Margin = new Thickness(14, 0, 14, 12) };
        // The date is Unix milliseconds shown in local time; with no date the text stays empty.
        var when = item.Date is long d
            ? L.Date(DateTimeOffset.FromUnixTimeMilliseconds(d).LocalDateTime, "d MMM") + ", " + L.Time(DateTimeOffset.FromUnixTimeMilliseconds(d).LocalDateTime)
            : "";
        var top = new DockPanel();
        var date = new TextBlock { Text = when, FontSize = 12, Foreground = Pal.Gray500 };
        // The dock is set before the date is added, so the date sits on the right and the sender
        // and subject take the rest.
        DockPanel.SetDock(date, Dock.Right);
        top.Children.Add(date);
        top.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = item.From?.Display ?? L.T("mail.view.unknown"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                new TextBlock { Text = item.Subject ?? "", FontSize = 13, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 },
            },
        });
        var bar = new Button
        {
            Content = top,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 9),
            CornerRadius = new CornerRadius(0),
        };
        // `loaded` is set before the await so a second click during the fetch does not fetch
        // again.
        var loaded = false;
        bar.Click += async (_, _) =>
        {
            // Each click toggles the body; only the first click fetches.
            body.IsVisible = !body.IsVisible;
            if (loaded) return;
            loaded = true;
            body.Children.Add(new TextBlock { Text = L.T("mail.reader.opening"), Foreground = Pal.Gray400, FontSize = 13 });
            try
            {
                var m = await store.MailMessage(a, f, item.Uid);
                // The "opening" placeholder is removed before the body or the error is shown.
                body.Children.Clear();
                body.Children.Add(Dialogs.LinkText(Body(m), 13, Pal.Gray800));
            }
            catch (Exception e)
            {
                body.Children.Clear();
                body.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red, FontSize = 13 });
            }
        };
        return new StackPanel { Children = { bar, body } };
    }

    /// <summary>
    /// "Re: " is added only when the subject does not already start with "re:" in any case. "RE:
    /// hi" stays as it is, and "hi" becomes "Re: hi".
    /// </summary>
    static string Re(string s) =>
        s.StartsWith("re:", StringComparison.OrdinalIgnoreCase) ? s : "Re: " + s;

    // The plain text of a message, taken from its HTML when it has no text part.
    static string Body(MailMessage m) =>
        !string.IsNullOrWhiteSpace(m.Text) ? m.Text.Trim()
        : m.Html == null ? "" : EmailText.FromHtml(m.Html);

    // The message below a reply: who wrote it and when, then every line quoted.
    static string Quote(MailMessage m)
    {
        var when = m.Date is long d
            ? L.Date(DateTimeOffset.FromUnixTimeMilliseconds(d).LocalDateTime, "d MMM yyyy") + ", " + L.Time(DateTimeOffset.FromUnixTimeMilliseconds(d).LocalDateTime)
            : "";
        // Removing `\r` first keeps CRLF line endings from leaving stray characters. "a\r\nb"
        // becomes "> a\n> b", and empty lines become "> ".
        var quoted = string.Join("\n", Body(m).Replace("\r", "").Split('\n').Select(l => "> " + l));
        // The "wrote" line comes with the date (empty when unknown) and the sender, defaulting to
        // "someone".
        return L.T("mail.compose.quote.wrote", ("date", when), ("who", m.From?.Full ?? L.T("common.someone"))) + "\n" + quoted;
    }

    async Task SaveAttachment(int a, MailMessage msg, int index, string name)
    {
        // Without a storage provider nothing is saved.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = name,
            Title = L.T("app.mailView.saveAttachment"),
        });
        // A cancelled picker returns null.
        if (file == null) return;
        // The bytes are fetched only once a file is chosen, then written whole. Errors go to the
        // caller.
        var bytes = await store.Api.Bytes(store.MailAttachmentUrl(a, msg.Folder, msg.Uid, index));
        await using var s = await file.OpenWriteAsync();
        await s.WriteAsync(bytes);
    }

    // Post the email into a chat, with an optional note.
    async Task ShareToChat(int a, MailMessage msg)
    {
        var win = new Window
        {
            Title = L.T("app.mail.shareToChannel"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };
        var pick = new ChatPicker(store, null, store.Selected, 240);
        var note = new TextBox
        {
            PlaceholderText = L.T("mail.reader.notePlaceholder"),
            AcceptsReturn = true,
            MinHeight = 60,
            TextWrapping = TextWrapping.Wrap,
        };
        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var share = new Button { Content = L.T("mail.reader.share"), Background = Pal.Accent, Foreground = Brushes.White };
        var cancel = new Button { Content = L.T("common.cancel") };
        cancel.Click += (_, _) => win.Close();
        // Share is enabled only while a chat is chosen, and stays in sync with the picker.
        share.IsEnabled = pick.Selected.HasValue;
        pick.SelectionChanged += id => share.IsEnabled = id.HasValue;
        share.Click += async (_, _) =>
        {
            if (pick.Selected is not int chat) return;
            try
            {
                // A note that is only whitespace is sent as null. The window closes only on
                // success; a failure shows the error and keeps it open.
                await store.MailShare(a, msg.Folder, msg.Uid, chat, string.IsNullOrWhiteSpace(note.Text) ? null : note.Text);
                win.Close();
            }
            catch (Exception e)
            {
                err.Text = e.Message;
                err.IsVisible = true;
            }
        };
        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = L.T("app.mail.shareToChannel"), FontSize = 17, FontWeight = FontWeight.Bold },
                new TextBlock { Text = msg.Subject ?? L.T("mail.view.noSubject"), FontWeight = FontWeight.SemiBold },
                pick,
                note,
                err,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, share },
                },
            },
        };
        // The dialog is shown only when the top level is a Window.
        if (TopLevel.GetTopLevel(this) is Window owner) await win.ShowDialog(owner);
    }

    // Reply, reply-all or forward: the composer opens with fields taken from the message.
    Task Compose(ComposeSeed s)
    {
        var m = s.Message;
        // A seed that is not a reply is treated as a forward.
        if (!s.Reply)
        {
            // The forwarded message goes below a "----------" line, which QuoteStart reads as the
            // start of the quoted part.
            var head = "---------- " + L.T("mail.compose.title.forward") + " ----------\n"
                + L.T("mail.compose.from") + ": " + (m.From?.Full ?? "") + "\n"
                + L.T("mail.compose.subject") + ": " + m.Subject + "\n"
                + L.T("mail.compose.to") + ": " + string.Join(", ", (m.To ?? []).Select(x => x.Full));
            // This matches "fw:" or "fwd:" at the start in any case. "Fwd: x" is kept, and "x"
            // becomes "Fwd: x".
            var subject = System.Text.RegularExpressions.Regex.IsMatch(m.Subject ?? "", "^(fwd?|fw):", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                ? m.Subject : "Fwd: " + m.Subject;
            // A forward starts with empty To and Cc fields, no message to reply to, and two blank
            // lines above the header for typing.
            return Compose(s.Account, null, "", "", subject, "\n\n" + head + "\n\n" + Body(m));
        }
        // A reply goes to Reply-To when the sender set one; reply-all copies everyone else on the
        // message except this mailbox.
        var me = accounts.FirstOrDefault(x => x.Id == s.Account)?.Email ?? "";
        // To is the non-empty Reply-To, otherwise From, otherwise empty.
        List<MailAddress> to = m.ReplyTo is { Count: > 0 } r ? r : m.From is { } f ? [f] : [];
        // Example: From alice, To [me, bob], Cc [carol] gives to [alice] and cc [bob, carol].
        // Comparisons ignore case, and anyone already in To is left out of Cc.
        var cc = s.All
            ? (m.To ?? []).Concat(m.Cc ?? []).Where(x => !string.Equals(x.Email, me, StringComparison.OrdinalIgnoreCase)
                && to.All(y => !string.Equals(y.Email, x.Email, StringComparison.OrdinalIgnoreCase))).ToList()
            : [];
        // The message is passed so the composer knows which email is answered.
        return Compose(s.Account, m, string.Join(", ", to.Select(x => x.Full)), string.Join(", ", cc.Select(x => x.Full)),
            Re(m.Subject ?? ""), "\n\n" + Quote(m));
    }

    // A scheduled send is announced with its time; either way the queue is reloaded.
    Task Compose(int a, MailMessage? replyTo, string? to, string? cc, string? subject, string? body) =>
        MailCompose.Show(this, store, accounts, a, replyTo, to, cc, subject, body, sendAt =>
        {
            // A non-null `sendAt` means the email was scheduled rather than sent.
            if (sendAt is long at)
                ShowNotice(L.T("mail.view.scheduledFor", ("when",
                    L.Date(DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime, "ddd d MMM") + ", " + L.Time(DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime))));
            // `LoadLater` is called whether or not the send was scheduled.
            LoadLater();
        });
}
