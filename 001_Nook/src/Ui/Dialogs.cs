/*
 * Builds small Avalonia UI pieces and modal dialogs on top of the app's Store. LinkText splits
 * text into plain runs and clickable links, Tag draws a label, Safe and Copy wrap async work, and
 * Confirm and Combine open windows that must be owned by the caller's top-level Window. Confirm
 * resolves to whether OK was pressed. Combine collects either a member list for a direct message
 * or a target channel, then calls Store.Combine from the Go handler, which keeps the window open
 * and shows the error message on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// Promise-flavoured confirm — backed by a modal Window.
public static class Dialogs {
    static readonly Regex LinkRx = new(@"https?://[^\s<]+[^\s<.,:;""')\]!?]");

    /// A markdown-free multiline string with http(s) links rendered as clickable underlined text.
    public static Control LinkText(string text, double size = 13, IBrush? color = null) {
        var tb = new SelectableTextBlock() { FontSize = size, Foreground = color ?? Pal.Gray800, TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        var last = 0;
        // last marks the end of the previous match, so the slice from last to m.Index is the plain
        // text between links and is added as an ordinary Run.
        foreach (Match m in LinkRx.Matches(text)) {
            if (m.Index > last) tb.Inlines!.Add(new Run(text[last..m.Index]));
            var url = m.Value;
            var link = new TextBlock {
                Text = url, FontSize = size, Foreground = Pal.AccentText,
                TextDecorations = TextDecorations.Underline, TextWrapping = TextWrapping.Wrap,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The URL is parsed only on click, and a string that does not form an absolute Uri
            // does nothing. The launcher comes from the text block's top level at click time, so a
            // detached block cannot launch anything.
            link.PointerPressed += (_, _) => {
                if (Uri.TryCreate(url, UriKind.Absolute, out var u)) TopLevel.GetTopLevel(tb)?.Launcher.LaunchUriAsync(u);
            };
            tb.Inlines!.Add(new InlineUIContainer(link));
            last = m.Index + m.Length;
        }
        // Adds any text after the final link. With no matches, last is 0 and the whole string
        // becomes one Run.
        if (last < text.Length) tb.Inlines!.Add(new Run(text[last..]));
        return tb;
    }

    /// Small grey rounded label.
    public static Control Tag(string text) => new Border {
        Background = Pal.Gray100, CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 }
    };

    /// Run an async store op and surface failures as the app error rather than a void crash.
    public static async void Safe(Store store, Func<Task> f) {
        // Any exception from f is passed to store.Report instead of escaping the async void
        // method.
        try { await f(); } catch (Exception e) { store.Report(e); }
    }

    /// Put text on the clipboard (Avalonia's clipboard is async).
    public static async Task Copy(Control from, string text) {
        // With no top level, or no clipboard on it, nothing is copied and the task still
        // completes.
        var cb = TopLevel.GetTopLevel(from)?.Clipboard;
        if (cb is not null) await cb.SetTextAsync(text);
    }

    public static async Task<bool> Confirm(Control owner, string text, string? yes = null, bool danger = false) {
        yes ??= L.T("common.ok");
        // Without an owning Window no dialog is shown and the answer is false.
        if (TopLevel.GetTopLevel(owner) is not Window parent) return false;
        var result = false;
        var win = new Window {
            Title = "Nook", Width = 400, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface
        };
        var ok = new Button { Content = yes, Background = danger ? Pal.Red : Pal.Accent, Foreground = Brushes.White };
        var cancel = new Button { Content = L.T("common.cancel") };
        // result is set before Close, so the awaited ShowDialog returns with true. Cancel or
        // closing the window leaves it false.
        ok.Click += (_, _) => { result = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 16, Children = {
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray800 },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } }
        }};
        await win.ShowDialog(parent);
        return result;
    }

    public static async Task Combine(Control owner, Store store, Channel channel) {
        var admin = store.IsAdmin;
        var same = new HashSet<int>(channel.MemberIds);
        // Offers non-DM channels other than this one. Non-admins see only channels whose member
        // set equals this channel's, ignoring order and duplicates.
        var others = store.Channels.Values.Where(c => c.Id != channel.Id && !c.IsDM && (admin || new HashSet<int>(c.MemberIds).SetEquals(same)))
            .OrderBy(c => c.Name).ToList();
        var win = new Window { Title = L.T("details.combine.title", ("name", channel.Name)), Width = 520,
            SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        var dm = new RadioButton { Content = L.T("details.combine.intoDm"), GroupName = "into", IsChecked = true };
        var other = new RadioButton { Content = L.T("details.combine.intoChannel"), GroupName = "into" };
        // Pre-selects current members except me. Ids with no user in store.Users, or with
        // Deactivated true, are left out.
        var picked = new HashSet<int>(channel.MemberIds.Where(id => id != store.Me?.Id && store.Users.GetValueOrDefault(id) is { Deactivated: not true }));
        var onlyMine = false;
        StackPanel? between = null;
        if (admin) {
            var pickable = new StackPanel();
            foreach (var u in store.Users.Values.Where(u => u.Id != store.Me?.Id && u.Deactivated != true && u.Role is not "bot").OrderBy(u => u.Name)) {
                var box = new CheckBox { Content = u.Name, IsChecked = picked.Contains(u.Id) };
                box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) picked.Add(u.Id); else picked.Remove(u.Id); };
                pickable.Children.Add(box);
            }
            between = new StackPanel { Spacing = 4, Children = {
                new TextBlock { Text = L.T("app.combine.betweenYouAnd"), FontWeight = FontWeight.SemiBold },
                new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4),
                    Child = new ScrollViewer { MaxHeight = 220, Content = pickable } },
                new TextBlock { Text = L.T("app.combine.peopleHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap }
            } };
        } else {
            // Non-admins get the offered people from the store. mine switches to a mode where only
            // my own box is locked and nothing is pre-selected.
            var (ids, mine) = await store.CombinePeople(channel.Id);
            onlyMine = mine;
            if (onlyMine) picked.Clear();
            else if (channel.MemberIds.Count == 1 && ids.Count == 2) foreach (var m in ids) if (m != store.Me?.Id) picked.Add(m);
            var who = new StackPanel();
            foreach (var u in ids.Select(id => store.Users.GetValueOrDefault(id)).Where(u => u is not null)!.OrderBy(u => u!.Name)) {
                // isMe marks boxes that are forced checked and disabled: only my own box when
                // onlyMine, otherwise every current channel member.
                var isMe = onlyMine ? u!.Id == store.Me?.Id : channel.MemberIds.Contains(u!.Id);
                var box = new CheckBox { Content = u!.Id == store.Me?.Id ? L.T("lib.store.selfDm", ("name", u.Name)) : u.Name,
                    IsChecked = isMe || picked.Contains(u.Id), IsEnabled = !isMe };
                box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) picked.Add(u.Id); else picked.Remove(u.Id); };
                who.Children.Add(box);
            }
            between = new StackPanel { Spacing = 4, Children = {
                new TextBlock { Text = L.T("details.combine.between"), FontWeight = FontWeight.SemiBold },
                new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4), Child = who },
                new TextBlock { Text = L.T(onlyMine ? "details.combine.onlyMineHint" : "details.combine.lockedHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap }
            } };
        }
        // The picker lists the channels in others, but the panel shows it only when there is at
        // least one. Otherwise it shows a "no channel" note, and Go then fails at pick.Selected.
        var pick = new ChatPicker(store, others, null, 200);
        var channelPart = new StackPanel { Spacing = 4, IsVisible = false, Children = {
            new TextBlock { Text = L.T("details.combine.channel"), FontWeight = FontWeight.SemiBold },
            others.Count > 0 ? pick : new TextBlock { Text = L.T("details.combine.noChannel"), Foreground = Pal.Gray500 }
        } };
        // The two radio buttons share a group, so watching dm alone toggles between the people
        // panel and the channel panel.
        dm.IsCheckedChanged += (_, _) => { between.IsVisible = dm.IsChecked == true; channelPart.IsVisible = dm.IsChecked != true; };
        var error = new TextBlock { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var go = new Button { Content = L.T("details.combine.go"), Background = Pal.Accent, Foreground = Brushes.White };
        var cancel = new Button { Content = L.T("common.cancel") };
        cancel.Click += (_, _) => win.Close();
        go.Click += async (_, _) => {
            // Go is disabled during the call so it cannot be sent twice. It is re-enabled only on
            // failure, because success closes the window.
            go.IsEnabled = false;
            error.IsVisible = false;
            try {
                // The DM list is picked plus me, plus the channel's members unless admin or
                // onlyMine, with duplicates removed. For example, picked {2,3}, me 1 and members
                // {1,2} give [2,3,1] for a non-admin.
                if (dm.IsChecked == true) await store.Combine(channel.Id, picked.Append(store.Me!.Id).Concat(admin || onlyMine ? new List<int>() : channel.MemberIds).Distinct().ToList(), null);
                else await store.Combine(channel.Id, null, pick.Selected ?? throw new Exception(L.T("app.dialogs.pickChannel")));
                win.Close();
            } catch (Exception e) {
                error.Text = e.Message;
                error.IsVisible = true;
                go.IsEnabled = true;
            }
        };
        win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children = {
            new TextBlock { Text = L.T("details.combine.intro", ("name", channel.Name)), TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray600 },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { dm, other } },
            between,
            channelPart,
            new Border { Background = new SolidColorBrush(Color.Parse("#FFFBEB")), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6),
                Child = new TextBlock { Text = L.T("details.combine.warning"), FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#92400E")), TextWrapping = TextWrapping.Wrap } },
            error,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, go } }
        }};
        // If the owner has no Window the dialog is never shown, and the method returns without
        // combining.
        if (TopLevel.GetTopLevel(owner) is Window p) await win.ShowDialog(p);
    }
}
