/*
 * Builds a modal window for writing a new mail, reply or forward, and sends it through the store.
 * Show wires local closures around shared state: the uploaded attachment list, the countdown
 * timer, the sentIt flag and the saved-reply templates. Send gathers the fields, applies the
 * auto-copy preference, calls store.MailSend, then closes the window and reports the send time to
 * the caller. The send button either sends at once or starts an undoable countdown, and the clock
 * button schedules a send as a Unix millisecond timestamp. QuoteStart splits the user's own text
 * from quoted history, and saved replies are inserted around that boundary and saved from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;
using FileInfo = Nook.Core.FileInfo;

namespace Nook.Ui;

/// <summary>
/// Windowed composer (new / reply / forward).
/// </summary>
public static class MailCompose
{
    /// <summary>
    /// Completes only after the dialog closes. The sent callback gets the scheduled time, or null
    /// for an immediate or countdown send, and it is never called if the user cancels.
    /// </summary>
    public static async Task Show(Control owner, Store store, List<MailAccount> accounts, int accountId,
        MailMessage? replyTo, string to, string cc, string subject, string body, Action<long?>? sent = null)
    {
        // Without a hosting Window there is no dialog owner, so nothing is shown.
        if (TopLevel.GetTopLevel(owner) is not Window parent) return;
        var prefs = store.Me?.Prefs;
        // Anchored and case-insensitive, so "Fwd: Report" and "FW: x" match but "Re: Fwd: x" does
        // not. The result only picks the title, and a reply title takes precedence.
        bool forward = Regex.IsMatch(subject, "^(fwd?|fw):", RegexOptions.IgnoreCase);

        var win = new Window
        {
            Title = replyTo != null ? L.T("mail.compose.title.reply")
                : forward ? L.T("mail.compose.title.forward")
                : L.T("mail.compose.title.new"),
            Width = 680,
            Height = 600,
            MinWidth = 480,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };

        // Entries read "Name <email>", or just the email when no name is set. FindIndex gives -1
        // for an unknown accountId, which Math.Max turns into the first account.
        var from = new ComboBox
        {
            ItemsSource = accounts.Select(a => string.IsNullOrEmpty(a.Name) ? a.Email : $"{a.Name} <{a.Email}>").ToList(),
            SelectedIndex = Math.Max(0, accounts.FindIndex(a => a.Id == accountId)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // ElementAtOrDefault yields null for an out-of-range index, such as -1 or an empty list,
        // so the passed accountId is used instead.
        int FromId() => accounts.ElementAtOrDefault(from.SelectedIndex)?.Id ?? accountId;

        var toBox = new TextBox { Text = to, PlaceholderText = L.T("mail.compose.to") };
        var ccBox = new TextBox { Text = cc, PlaceholderText = L.T("mail.compose.cc") };
        var bccBox = new TextBox { PlaceholderText = L.T("mail.compose.bcc") };
        var subj = new TextBox { Text = subject, PlaceholderText = L.T("mail.compose.subject") };
        var text = new TextBox
        {
            Text = body, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontSize = 14, MinHeight = 220,
        };
        var withSig = new CheckBox
        {
            Content = L.T("app.mail.addMySignature"), IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Uploaded attachments. The attach handler adds to it, chip remove buttons take from it,
        // and Send sends only their ids.
        var files = new List<FileInfo>();
        var fileList = new WrapPanel();
        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var send = new Button
        {
            Content = L.T("common.send"), Background = Pal.Accent, Foreground = Brushes.White,
            Padding = new Thickness(16, 6),
        };
        var later = new Button
        {
            Content = Icons.Get("clock", 15, Pal.Gray700, 2),
            Padding = new Thickness(8, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(later, L.T("mail.compose.sendLater"));
        var replies = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    Icons.Get("text-quote", 14, Pal.Gray700, 2),
                    new TextBlock { Text = L.T("mail.compose.savedReplies"), VerticalAlignment = VerticalAlignment.Center },
                    Icons.Get("chevron-down", 11, Pal.Gray500, 2),
                },
            },
            Padding = new Thickness(10, 6),
        };
        var attach = new Button
        {
            Content = ComposeButtonContent("paperclip", L.T("app.mail.attach")),
            Padding = new Thickness(10, 6),
        };
        var cancel = new Button { Content = L.T("common.cancel"), Padding = new Thickness(12, 6) };

        var countdown = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
            FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
        };
        var undo = new Button
        {
            Content = new TextBlock
            {
                Text = L.T("mail.compose.undo"), FontSize = 13,
                FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
            },
            Background = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 2),
            CornerRadius = new CornerRadius(6),
        };
        // Undo-send strip. It shares one Panel cell with the send button and is shown only during
        // the countdown.
        var pending = new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { countdown, undo },
            },
        };
        // Visibility swaps go through ready, which is the send button itself.
        var ready = send;
        // Held outside the click handler so that undo, the window's Closed handler and the tick
        // itself can stop the countdown.
        DispatcherTimer? timer = null;
        // Set only after MailSend succeeds. The countdown tick reads it to decide whether the send
        // button must come back.
        bool sentIt = false;

        // The message stays visible until the next Send hides it.
        void Fail(string m)
        {
            err.Text = m;
            err.IsVisible = true;
        }

        // Rebuilds every chip from files. Each remove button captures its own file, removes it and
        // re-renders.
        void RenderFiles()
        {
            fileList.Children.Clear();
            foreach (var file in files)
            {
                var remove = new Button
                {
                    Content = Icons.Get("x", 10, Pal.Gray500, 3),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(2),
                };
                remove.Click += (_, _) => { files.Remove(file); RenderFiles(); };
                fileList.Children.Add(new Border
                {
                    Background = Pal.Gray100,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 4,
                        Children =
                        {
                            Icons.Get("paperclip", 11, Pal.Gray600, 2),
                            new TextBlock
                            {
                                Text = file.Name, FontSize = 12, MaxWidth = 200,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            remove,
                        },
                    },
                });
            }
        }

        // Both send buttons are disabled while awaiting so the message cannot be submitted twice.
        // They are re-enabled only on failure, because success closes the window.
        async Task Send(long? sendAt)
        {
            send.IsEnabled = later.IsEnabled = false;
            err.IsVisible = false;
            // Null when no account has the chosen id. In that case auto-copy is skipped.
            var acct = accounts.FirstOrDefault(x => x.Id == FromId());
            string? ccList = string.IsNullOrWhiteSpace(ccBox.Text) ? null : ccBox.Text;
            string? bccList = string.IsNullOrWhiteSpace(bccBox.Text) ? null : bccBox.Text;

            string? WithViaSender(string? list)
            {
                if (acct is null) return list;
                return string.IsNullOrWhiteSpace(list) ? acct.Email : $"{list}, {acct.Email}";
            }

            // Adds the sender only if the list does not already contain the address, checked as a
            // case-insensitive substring. The AutoCopy preference picks cc or bcc.
            if (acct != null && prefs?.AutoCopy == "cc" && !(ccList ?? "").Contains(acct.Email, StringComparison.OrdinalIgnoreCase))
                ccList = WithViaSender(ccList);
            if (acct != null && prefs?.AutoCopy == "bcc" && !(bccList ?? "").Contains(acct.Email, StringComparison.OrdinalIgnoreCase))
                bccList = WithViaSender(bccList);

            try
            {
                // Blank To, subject and body are sent as empty strings. Blank cc, bcc and an empty
                // attachment list are sent as null. The threading fields and the original uid and
                // folder are filled only for replies.
                await store.MailSend(FromId(), new
                {
                    to = toBox.Text ?? "",
                    cc = ccList,
                    bcc = bccList,
                    subject = subj.Text ?? "",
                    text = text.Text ?? "",
                    withSig = withSig.IsChecked ?? false,
                    inReplyTo = replyTo?.MessageId,
                    references = replyTo?.References,
                    replyTo = replyTo != null ? new { uid = replyTo.Uid, folder = replyTo.Folder } : null,
                    attachments = files.Count > 0 ? files.Select(f => f.Id).ToList() : null,
                    sendAt,
                });
                // Set before Close, so a countdown tick awaiting this call sees success. Close
                // also fires Closed, which stops the timer.
                sentIt = true;
                win.Close();
                sent?.Invoke(sendAt);
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the server's message and both send buttons
                // work again.
                Fail(ex.Message);
                send.IsEnabled = later.IsEnabled = true;
            }
        }

        // At least one of To, Cc or Bcc must be non-blank. Addresses are not validated here.
        bool HasRecipient() =>
            !string.IsNullOrWhiteSpace(toBox.Text) || !string.IsNullOrWhiteSpace(ccBox.Text) || !string.IsNullOrWhiteSpace(bccBox.Text);

        cancel.Click += (_, _) => win.Close();
        // Closing the window mid-countdown, including through Cancel, stops the timer, so the
        // pending send never happens.
        win.Closed += (_, _) => timer?.Stop();

        // Each picked file is uploaded on its own, and a failure shows its error while the rest
        // continue. Chips are re-rendered once at the end, so a cancelled picker changes nothing.
        attach.Click += async (_, _) =>
        {
            var picked = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true });
            foreach (var f in picked)
            {
                try
                {
                    await using var s = await f.OpenReadAsync();
                    files.Add(await store.Upload(f.Name, s));
                }
                catch (Exception ex)
                {
                    Fail(ex.Message);
                }
            }
            RenderFiles();
        };

        send.Click += async (_, _) =>
        {
            // The same recipient check guards the clock button.
            if (!HasRecipient())
            {
                Fail(L.T("mail.compose.to") + "?");
                toBox.Focus();
                return;
            }
            // The UndoSend preference is in seconds. Zero or a negative value sends immediately
            // with no undo strip.
            int delay = prefs?.UndoSend ?? 0;
            if (delay <= 0)
            {
                await Send(null);
                return;
            }
            // With a delay of 5 the strip shows 5, then 4, 3, 2 and 1 on the first four ticks. The
            // fifth tick brings left to 0 and sends, about five seconds after the click.
            int left = delay;
            countdown.Text = L.T("mail.compose.sendingIn", ("count", left));
            ready.IsVisible = false;
            pending.IsVisible = true;
            // Scheduling is blocked while a countdown runs, so two sends cannot race.
            later.IsEnabled = false;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += async (_, _) =>
            {
                left--;
                if (left > 0)
                {
                    countdown.Text = L.T("mail.compose.sendingIn", ("count", left));
                    return;
                }
                // Stopped before awaiting so no further tick fires during the send. Undo is
                // disabled because the request is already underway.
                timer?.Stop();
                countdown.Text = L.T("mail.compose.sending");
                undo.IsEnabled = false;
                await Send(null);
                // After a failed send the window is still open, so the strip is swapped back. Send
                // has already re-enabled the buttons.
                if (!sentIt)
                {
                    pending.IsVisible = false;
                    ready.IsVisible = true;
                    undo.IsEnabled = true;
                }
            };
            timer.Start();
        };

        // Stops the countdown without sending. The stopped timer stays referenced until a new
        // click replaces it.
        undo.Click += (_, _) =>
        {
            timer?.Stop();
            later.IsEnabled = true;
            pending.IsVisible = false;
            ready.IsVisible = true;
        };

        // Tunnel routing lets the window see Ctrl+Enter before the multi-line body box turns it
        // into a newline. Ctrl+Z is taken only while undo is possible, so otherwise it reaches the
        // text boxes as usual.
        win.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            if (e.Key == Key.Enter && ready.IsVisible && send.IsEnabled)
            {
                e.Handled = true;
                send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return;
            }
            if (e.Key == Key.Z && pending.IsVisible && undo.IsEnabled)
            {
                e.Handled = true;
                undo.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }, RoutingStrategies.Tunnel);
        ToolTip.SetTip(send, "Ctrl+Enter");

        // Days until the next Monday, always in 1..7 and never today. Sunday (0) gives 1,
        // Wednesday (3) gives 5, Saturday (6) gives 2, and Monday gives 7%7 = 0, which becomes 7.
        // It is computed once, when the window opens.
        int monday = (8 - (int)DateTime.Today.DayOfWeek) % 7;
        if (monday == 0) monday = 7;

        var laterMenu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };
        // Disabled item that serves as the menu heading.
        laterMenu.Items.Add(new MenuItem { Header = L.T("mail.compose.sendLater"), IsEnabled = false });
        (string Label, Func<DateTime> When)[] presets =
        {
            (L.T("mail.compose.later.inHour"), () => DateTime.Now.AddHours(1)),
            (L.T("mail.compose.later.tomorrow"), () => AtWorkday(1, 8)),
            (L.T("mail.compose.later.monday"), () => AtWorkday(monday, 8)),
        };
        foreach (var (label, when) in presets)
        {
            var item = new MenuItem { Header = label };
            // when() runs at click time, so "in an hour" counts from the click. DateTimeOffset
            // applies the local offset before converting to Unix milliseconds.
            item.Click += async (_, _) => await Send(new DateTimeOffset(when()).ToUnixTimeMilliseconds());
            laterMenu.Items.Add(item);
        }
        laterMenu.Items.Add(new Separator());
        var pick = new MenuItem { Header = L.T("composer.schedule.pick") };
        pick.Click += (_, _) =>
        {
            // Defaults to tomorrow. Times start at 08:00 in 5-minute steps and follow the app's
            // 12- or 24-hour setting.
            var day = new DateField(L.T("calendar.form.date"), DateTime.Today.AddDays(1), false, DateTime.Today, false, false, false);
            var time = new TimePicker
            {
                SelectedTime = TimeSpan.FromHours(8),
                ClockIdentifier = L.Hour24 ? "24HourClock" : "12HourClock",
                MinuteIncrement = 5,
            };
            var fly = new Flyout { Placement = PlacementMode.TopEdgeAlignedRight };
            var schedule = new Button { Content = L.T("mail.compose.schedule"), Background = Pal.Accent, Foreground = Brushes.White };
            var dismiss = new Button { Content = L.T("common.cancel") };
            dismiss.Click += (_, _) => fly.Hide();
            schedule.Click += async (_, _) =>
            {
                // A missing date falls back to today and a missing time to 08:00.
                var at = (day.Value ?? DateTime.Today) + (time.SelectedTime ?? TimeSpan.FromHours(8));
                // The time must be more than two minutes ahead. At 17:59, picking 18:00 today is
                // rejected with a message and the flyout stays open.
                if (at <= DateTime.Now.AddMinutes(2))
                {
                    Fail(L.T("app.mailCompose.pickFuture"));
                    return;
                }
                fly.Hide();
                await Send(new DateTimeOffset(at).ToUnixTimeMilliseconds());
            };
            fly.Content = new StackPanel
            {
                Width = 300, Spacing = 10, Margin = new Thickness(4),
                Children =
                {
                    new TextBlock { Text = L.T("composer.schedule.sendAt"), FontSize = 13, FontWeight = FontWeight.SemiBold },
                    day,
                    time,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { dismiss, schedule },
                    },
                },
            };
            fly.ShowAt(later);
        };
        laterMenu.Items.Add(pick);

        // Recipients are checked before the menu opens, so the preset items and the pick flyout
        // can call Send without checking again.
        later.Click += (_, _) =>
        {
            if (!HasRecipient())
            {
                Fail(L.T("mail.compose.to") + "?");
                toBox.Focus();
                return;
            }
            laterMenu.ShowAt(later);
        };

        // Starts empty and is filled in the background. If loading throws, it stays empty and the
        // menu shows its empty note.
        var templates = new List<MailTemplate>();
        async void LoadTemplates()
        {
            try
            {
                templates = await store.MailTemplates();
            }
            catch
            {
            }
        }
        LoadTemplates();

        // Text before the quote, trimmed, or the whole trimmed body when there is no quote.
        string OwnText()
        {
            var t = text.Text ?? "";
            return t.Substring(0, QuoteStart(t) ?? t.Length).Trim();
        }

        // Three cases. If a quote exists and the own text is blank, the reply replaces the blank
        // lead-in. If there is own text before a quote, it becomes own text, a blank line, the
        // reply, then the quote. With no quote, the reply is appended after a blank line, or fills
        // an empty body.
        void InsertReply(string reply)
        {
            var t = text.Text ?? "";
            var q = QuoteStart(t);
            if (q is int cut && OwnText().Length == 0)
                text.Text = reply + t.Substring(cut);
            else if (q is int at)
                text.Text = t.Substring(0, at).Trim() + "\n\n" + reply + t.Substring(at);
            else
                text.Text = t.Length == 0 ? reply : t.TrimEnd('\n') + "\n\n" + reply;
            text.Focus();
        }

        // The menu is rebuilt on each click so it reflects the latest templates. replyBody gives
        // each item its own body.
        replies.Click += (_, _) =>
        {
            var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
            if (templates.Count == 0)
                menu.Items.Add(new MenuItem { Header = L.T("settings.replies.empty"), IsEnabled = false });
            foreach (var tpl in templates)
            {
                var item = new MenuItem { Header = tpl.Name };
                var replyBody = tpl.Body;
                item.Click += (_, _) => InsertReply(replyBody);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            // Enabled only when there is own text at the moment the menu opens. Only that own text
            // is saved, never the quoted history.
            var save = new MenuItem { Header = L.T("mail.compose.saveAsReply"), IsEnabled = OwnText().Length > 0 };
            save.Click += async (_, _) =>
            {
                var name = await NameReply(win);
                // Null means the naming dialog was cancelled or closed.
                if (name == null) return;
                try
                {
                    // The store returns the full template list, which replaces the cached one.
                    templates = await store.SaveMailTemplate(null, name, OwnText());
                }
                catch (Exception ex)
                {
                    Fail(ex.Message);
                }
            };
            menu.Items.Add(save);
            menu.ShowAt(replies);
        };

        var header = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = win.Title, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 });
        // The From row appears only when there is a choice. With one account, FromId still reads
        // the combo box.
        if (accounts.Count > 1)
        {
            header.Children.Add(new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = L.T("mail.compose.from"), Width = 56,
                        VerticalAlignment = VerticalAlignment.Center, Foreground = Pal.Gray500,
                    },
                    from,
                },
            });
        }
        header.Children.Add(toBox);
        header.Children.Add(ccBox);
        header.Children.Add(bccBox);
        header.Children.Add(subj);

        // ready and pending overlap in one Panel cell, and only one of them is visible at a time.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { replies, cancel, later, new Panel { Children = { ready, pending } } },
        };
        DockPanel.SetDock(actions, Dock.Right);
        var bar = new DockPanel
        {
            Children =
            {
                actions,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10, ClipToBounds = true,
                    Children = { attach, withSig },
                },
            },
        };
        var footer = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { fileList, err, bar },
        };
        // Header docks top and footer bottom. The body, added last, fills the remaining space.
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(text);
        win.Content = root;

        // An empty To field gets focus first. Otherwise the caret goes to the start of the body,
        // above any quote.
        win.Opened += (_, _) =>
        {
            if (string.IsNullOrEmpty(to))
            {
                toBox.Focus();
                return;
            }
            text.Focus();
            text.CaretIndex = 0;
        };
        await win.ShowDialog(parent);
    }

    // Where the reader-authored part of a body ends and the quote (reply/forward
    // history) begins.
    public static int? QuoteStart(string t)
    {
        // Candidate cut positions. The earliest one wins.
        var cut = new List<int>();
        // A line starting with ten dashes and a space, the forwarded-message separator.
        int i = t.IndexOf("\n---------- ", StringComparison.Ordinal);
        if (i >= 0) cut.Add(i);
        int j = t.IndexOf("\n> ", StringComparison.Ordinal);
        // For the first "\n> " line, backs up to the newline ending the previous line so an
        // attribution line joins the quote. In "Hi\nOn Mon X wrote:\n> a", j is 18 and the cut is
        // 2. A "> " at index 0 is not detected, because the match needs a leading newline.
        if (j >= 0) cut.Add(j > 0 ? t.LastIndexOf('\n', j - 1) is var n && n >= 0 ? n : j : j);
        // Null when neither marker occurs.
        return cut.Count > 0 ? cut.Min() : null;
    }

    /// <summary>
    /// Returns the trimmed name, or null if the dialog is cancelled or closed. IsDefault and
    /// IsCancel map Enter and Escape to the buttons.
    /// </summary>
    private static async Task<string?> NameReply(Window owner)
    {
        string? result = null;
        var win = new Window
        {
            Title = L.T("app.mail.saveAsReply"),
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };
        var name = new TextBox { PlaceholderText = L.T("mail.compose.replyNamePlaceholder") };
        var ok = new Button { Content = L.T("common.save"), Background = Pal.Accent, Foreground = Brushes.White, IsDefault = true };
        var cancel = new Button { Content = L.T("common.cancel"), IsCancel = true };
        // Save with a blank name does nothing and the dialog stays open.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(name.Text)) { result = name.Text.Trim(); win.Close(); } };
        cancel.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new TextBlock { Text = L.T("app.mail.saveAsReply"), FontSize = 15, FontWeight = FontWeight.Bold },
                new TextBlock { Text = L.T("app.mail.saveAsReplyHint"), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap },
                name,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok } },
            },
        };
        win.Opened += (_, _) => name.Focus();
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Builds the icon-and-label content used by the attach button.
    /// </summary>
    internal static Control ComposeButtonContent(string icon, string text) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                Icons.Get(icon, 14, Pal.Gray700, 2),
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };

    /// <summary>Today plus the given days, at the given hour.</summary>
    internal static DateTime AtWorkday(int days, int hour)
    {
        // Counts calendar days without skipping weekends. On a Friday, AtWorkday(1, 8) gives
        // Saturday at 08:00.
        var t = DateTime.Today.AddDays(days);
        return t.AddHours(hour);
    }
}
