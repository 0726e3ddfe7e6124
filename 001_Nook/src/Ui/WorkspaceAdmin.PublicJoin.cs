using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Nook.Core;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    private sealed partial class Page
    {
        private void RenderPublicJoin()
        {
            if (cfg == null) return;
            // Setting IsChecked below raises the toggle's change event, and busy makes
            // SavePublicJoin ignore it. Without this, every render would send an update.
            busy = true;
            toggle.IsChecked = cfg.Enabled;
            busy = false;
            // Any role other than "guest", including null, is shown as "member".
            role = cfg.Role == "guest" ? "guest" : "member";
            picked = new HashSet<int>(cfg.ChannelIds ?? []);
            desc.Text = cfg.Description ?? "";
            rules.Text = cfg.Rules ?? "";
        }

        private async void SavePublicJoin(object? _, RoutedEventArgs __)
        {
            if (busy || cfg == null) return;
            bool next = toggle.IsChecked == true;
            try
            {
                // Only the enabled flag is sent. Description, rules, role and channels go through
                // SaveRules.
                cfg = await store.UpdatePublicJoin(new { enabled = next });
                note.IsVisible = false;
            }
            catch (Exception e) { Say(note, e.Message, true); }
            // If the update fails, cfg keeps the last server value, so re-rendering puts the
            // toggle back where the server has it.
            RenderPublicJoin();
            Show();
        }

        private async void LoadPublicJoin()
        {
            try
            {
                cfg = await store.GetPublicJoin();
                RenderPublicJoin();
            }
            catch (Exception e) { Say(note, e.Message, true); }
            Show();
        }

        private async void Reset()
        {
            if (!await Dialogs.Confirm(win, L.T("publicJoin.resetConfirm"), L.T("publicJoin.reset"), true)) return;
            // Reset fetches the stored settings again and re-renders, which drops unsaved edits to
            // the text, role and channels.
            await Run(note, async () => { cfg = await store.GetPublicJoin(); RenderPublicJoin(); });
        }

        private async void SaveRules()
        {
            await Run(note, async () =>
            {
                cfg = await store.UpdatePublicJoin(new
                {
                    description = desc.Text ?? "",
                    rules = rules.Text ?? "",
                    role,
                    channelIds = picked.ToList()
                });
            }, L.T("publicJoin.saved"));
        }

        private async void Copy(string link)
        {
            await Dialogs.Copy(win, link);
            Say(note, L.T("app.workspace.linkCopied"), false);
        }

        private void Open(string link)
        {
            // Strings that are not absolute URIs are ignored. The launch is started but not
            // awaited.
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)) _ = owner.Launcher.LaunchUriAsync(uri);
        }

        private void Choose(string picked)
        {
            role = picked;
            Show();
        }

        private void Pick(int id)
        {
            // This works as a toggle. Remove returns false when the id is absent, and then it is
            // added.
            if (!picked.Remove(id)) picked.Add(id);
            Show();
        }

#if GROUP_EDITOR_COPY // repeats WorkspaceAdmin.GroupEditor's GroupEditor, on fields (w, g, handle, members, list…) that editor keeps as its own locals
        private CheckBox PersonRow(User u)
        {
            var box = new CheckBox { IsChecked = members.Contains(u.Id) };
            box.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Avatar.Make(store, u),
                    new TextBlock { Text = u.Name, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            // The closure adds or removes this user's id in members as the box is checked or
            // cleared, then refreshes the count.
            int id = u.Id;
            box.IsCheckedChanged += (_, _) =>
            {
                if (box.IsChecked == true) members.Add(id);
                else members.Remove(id);
                UpdateCount();
            };
            return box;
        }

        private void UpdateCount()
        {
            count.Text = L.T("app.workspace.peopleCount", ("count", members.Count));
        }

        private void RenderPeople()
        {
            list.Children.Clear();
            string q = query.Text?.Trim() ?? "";
            // A null Deactivated counts as active. An empty or blank query lists every active
            // user, sorted by name.
            foreach (var u in store.Users.Values.Where(u => !u.Deactivated.GetValueOrDefault() && (q.Length == 0 || u.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))).OrderBy(u => u.Name))
                list.Children.Add(PersonRow(u));
        }

        private void QueryChanged(object? _, TextChangedEventArgs __) { RenderPeople(); }

        /// <summary>
        /// Save is enabled only when the trimmed handle has at least two characters. A leading '@'
        /// counts toward the two.
        /// </summary>
        private void HandleChanged(object? _, TextChangedEventArgs __) { On(save, (handle.Text ?? "").Trim().Length >= 2); }

        private void CancelGroup(object? _, RoutedEventArgs __) { w.Close(); }

        private async void Save(object? _, RoutedEventArgs __)
        {
            // The handle is trimmed and then has leading '@' signs removed, so "@ab" is sent as
            // "ab".
            var box = new { handle = (handle.Text ?? "").Trim().TrimStart('@'), description = desc.Text ?? "", memberIds = members.ToList() };
            try
            {
                // With no group g, this creates one. Otherwise it patches g. Either way the server
                // returns the full group list, which replaces the local one.
                var result = g == null ? await store.Api.Post<GroupList>("/groups", box, Wid) : await store.Api.Patch<GroupList>($"/groups/{g.Id}", box, Wid);
                store.SetGroups(result.Groups);
                saved = true;
                w.Close();
            }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        }

        private async void Delete(object? _, RoutedEventArgs __)
        {
            try
            {
                // The window closes only after the server confirms. On failure it stays open and
                // shows the error.
                var result = await store.Api.Delete<GroupList>($"/groups/{g.Id}", Wid);
                store.SetGroups(result.Groups);
                saved = true;
                w.Close();
            }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        }
#endif

        // The bots tab's state; the controls are in WorkspaceAdmin.BotsEmoji.
        StackPanel shown;
        readonly StackPanel icons = new() { Orientation = Orientation.Horizontal, Spacing = 6 };

        private void BotLink(string name, string url)
        {
            shown.Children.Clear();
            var copy = Btn(L.T("common.copy"), "secondary");
            copy.Click += async (_, _) => await Dialogs.Copy(win, url);
            shown.Children.Add(new TextBlock { Text = L.T("app.workspace.botAddress", ("name", name)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 });
            shown.Children.Add(Row(new SelectableTextBlock { Text = url, FontSize = 12, FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }, copy));
            shown.IsVisible = true;
        }

        private string BotLine(BotInfo b)
        {
            var parts = new List<string>();
            // A channel or calendar id that is not in the local lists is left out of the line
            // instead of failing.
            if (b.ChannelId is int c && store.Channels.TryGetValue(c, out var chan)) parts.Add(L.T("bots.list.postsIn", ("channel", "#" + chan.Name)));
            if (b.CalendarId is int k && calendars.FirstOrDefault(x => x.Id == k) is { } cal) parts.Add(L.T("app.workspace.botAddsTo", ("calendar", cal.Name)));
            // LastUsedAt is in Unix milliseconds and is shown in local time.
            if (b.LastUsedAt is long t) parts.Add(L.T("bots.list.lastUsed", ("when", L.Date(DateTimeOffset.FromUnixTimeMilliseconds(t).LocalDateTime, "d MMM yyyy"))));
            return string.Join(" · ", parts);
        }

#if ORG_BOTS // repeats WorkspaceAdmin.BotsEmoji's AddBot against /organisations/{org}/bots, Store.Organisation/SetBots/Secrets exist nowhere
        private async void AddBot(object? _, RoutedEventArgs __)
        {
            try
            {
                var b = await store.Api.Post<BotCreated>($"/organisations/{store.Organisation}/bots", new
                {
                    name = name.Text,
                    icon,
                    postsInChannelId = posts.Count > 0 ? posts[Math.Max(0, postsIn.SelectedIndex)].Id : (int?)null,
                    addsToCalendarId = addsTo.SelectedIndex > 0 && addsTo.SelectedIndex <= adds.Count ? adds[addsTo.SelectedIndex - 1].Id : (int?)null
                });
                // The new bot is appended to a fresh list, and the returned secret is kept per bot
                // id. The address is shown before the form closes.
                store.SetBots([.. store.Bots, b.Bot]);
                store.Secrets[b.Bot.Id] = b.Secret;
                BotLink(b.Bot.Name, b.Bot.Url);
                Close();
                RenderState();
            }
            catch (Exception e) { Say(error, e.Message, true); }
        }
#endif

        private void IconPicker()
        {
            icons.Children.Clear();
            foreach (var e in new[] { "🤖", "📅", "🔄", "📦", "🛒", "⚠️", "💷", "🚚", "🧵", "🔔" })
            {
                bool was = e == icon;
                var b = new Button
                {
                    Width = 34, Height = 34, Padding = new Thickness(0), Content = new TextBlock { Text = e, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center },
                    Background = was ? Pal.AccentSoft : Brushes.Transparent,
                    BorderBrush = was ? Pal.Accent : Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
                };
                var ii = e;
                b.Click += (_, _) =>
                {
                    icon = ii;
                    // The picker is rebuilt so the highlight moves to the chosen icon.
                    IconPicker();
                };
                icons.Children.Add(b);
            }
        }

        /// <summary>
        /// With no signed-in user, -1 is used, so only a member id of -1 would match. Direct
        /// messages are always excluded.
        /// </summary>
        private bool Joinable(Channel c) => !c.IsDM && c.MemberIds.Contains(store.Me?.Id ?? -1);

        private void ShowAdding(object? _, RoutedEventArgs __) { adding.IsVisible = true; addButton.IsVisible = false; }

        private void FillCalendars()
        {
            // Index 0 is the "no calendar" entry, so calendar names start at index 1.
            addsTo.ItemsSource = new[] { L.T("bots.form.noCalendar") }.Concat(calendars.Select(c => c.Name)).ToList();
            addsTo.SelectedIndex = 0;
        }

        private void Outside(object? _, VisualTreeAttachmentEventArgs __)
        {
            FillCalendars();
        }

        private void HideAdding(object? _, RoutedEventArgs __) { adding.IsVisible = false; addButton.IsVisible = true; }
    }
}
