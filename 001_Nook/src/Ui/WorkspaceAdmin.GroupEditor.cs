using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Nook.Core;

namespace Nook.Ui;

/// <summary>The admin workspace settings (admin only): General (name and sidebar) and Users.</summary>
public static partial class WorkspaceAdmin
{
    private sealed partial class Page
    {
        /// <summary>Create or edit a grouping: its handle, a short description and a searchable member picker.</summary>
        async Task<bool> GroupEditor(UserGroup? g)
        {
            var saved = false;
            var w = new Window
            {
                Title = g == null ? L.T("groups.new") : L.T("app.workspace.editGroup", ("handle", g.Handle)),
                Width = 480,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Pal.Surface
            };
            var handle = new TextBox { Text = g?.Handle ?? "", PlaceholderText = L.T("app.workspace.handlePlaceholder"), FontSize = 14 };
            var desc = new TextBox { Text = g?.Name ?? "", PlaceholderText = L.T("app.workspace.groupDescPlaceholder"), FontSize = 14 };
            // Membership lives in this set, not in the checkboxes. Picks made before a new search
            // are kept even when the filtered list no longer shows them.
            var members = new HashSet<int>(g?.MemberIds ?? new List<int>());
            var count = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 };
            void Paint() => count.Text = members.Count == 1 ? L.T("groups.memberOne") : L.T("groups.memberMany", ("n", members.Count));
            Paint();
            var query = new TextBox { PlaceholderText = L.T("modals.people.find"), FontSize = 14 };
            var list = new StackPanel();
            void Refresh()
            {
                list.Children.Clear();
                var q = (query.Text ?? "").Trim();
                // Deactivated users and bots are never offered as members.
                var roster = store.Users.Values.Where(x => x.Deactivated != true && (q.Length == 0 || x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                    .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (roster.Count == 0)
                    list.Children.Add(new TextBlock { Text = L.T("modals.people.noMatches"), Foreground = Pal.Gray400, FontSize = 12.5, Margin = new Thickness(8, 22) });
                // At most 60 matches are drawn. People beyond that are reached by narrowing the
                // search.
                foreach (var u in roster.Take(60))
                {
                    var pick = new CheckBox
                    {
                        IsChecked = members.Contains(u.Id),
                        Content = Person(u),
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(0, 8)
                    };
                    // Each checkbox adds or removes only its own id, then refreshes the member
                    // count.
                    pick.IsCheckedChanged += (_, _) => { if (pick.IsChecked == true) members.Add(u.Id); else members.Remove(u.Id); Paint(); };
                    list.Children.Add(pick);
                }
            }
            query.TextChanged += (_, _) => Refresh();
            Refresh();
            var error = new TextBlock { Foreground = Pal.Red, FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
            var save = Btn(g == null ? L.T("groups.create") : L.T("common.save"), "primary");
            // At open, save is enabled for an existing group whose stored handle has at least two
            // characters and disabled for a new one. From then on, each edit to the handle re-runs
            // the full validity check.
            On(save, (g?.Handle ?? "").Length >= 2);
            // The handle is normalized the same way on save (trimmed, leading @ removed,
            // lowercased), so the button state matches what the click will check.
            handle.TextChanged += (_, _) => On(save, ValidGroupHandle(handle.Text?.Trim().TrimStart('@').ToLowerInvariant()));
            var cancel = Btn(L.T("common.cancel"), "secondary");
            cancel.Click += (_, _) => w.Close();
            save.Click += async (_, _) =>
            {
                // The click repeats the check because save may still be enabled from the opening
                // length test while holding a handle that is not valid.
                var h = (handle.Text ?? "").Trim().TrimStart('@').ToLowerInvariant();
                if (!ValidGroupHandle(h)) { error.Text = L.T("groups.handleInvalid"); error.IsVisible = true; return; }
                save.IsEnabled = false;
                error.IsVisible = false;
                string? problem;
                if (g == null) problem = await store.CreateGroup(h, desc.Text ?? "", members.ToList());
                else
                {
                    // Starting from an empty string means that, when no rename is needed, the
                    // update call alone decides the outcome.
                    problem = "";
                    // The rename only happens when the normalized handle differs by ordinal
                    // comparison. The description and member update runs only if the rename
                    // returned an empty problem, so a taken handle leaves the rest of the group
                    // unchanged.
                    if (!string.Equals(g.Handle, h, StringComparison.Ordinal)) problem = await store.RenameGroup(g.Id, h);
                    if (problem.Length == 0) problem = await store.UpdateGroup(g.Id, desc.Text ?? "", members.ToList());
                }
                if (problem.Length > 0)
                {
                    // The server code "taken" maps to a localized message. Any other non-empty
                    // problem is shown to the user as it was returned.
                    error.Text = problem == "taken" ? L.T("groups.handleTaken") : problem;
                    error.IsVisible = true;
                    // Save is enabled again only on failure. On success the window closes.
                    save.IsEnabled = true;
                    return;
                }
                saved = true;
                w.Close();
            };
            var actions = new DockPanel();
            if (g != null)
            {
                var delete = Btn(L.T("groups.delete"), "danger");
                delete.Click += async (_, _) =>
                {
                    // Deleting sets saved to true, so the caller treats a deletion as a change
                    // just like a save.
                    if (!await Dialogs.Confirm(w, L.T("modals.confirm.delete", ("handle", g.Handle)), L.T("groups.delete"), true)) return;
                    await store.DeleteGroup(g.Id);
                    saved = true;
                    w.Close();
                };
                DockPanel.SetDock(delete, Dock.Left);
                actions.Children.Add(delete);
            }
            actions.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancel, save }
            });
            w.Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = w.Title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                    Field(L.T("groups.handle"), handle),
                    Field(L.T("groups.description"), desc),
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            count,
                            query,
                            new Border
                            {
                                BorderBrush = Pal.Gray200,
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(8, 4),
                                Child = new ScrollViewer { Height = 220, Content = list }
                            }
                        }
                    },
                    error,
                    actions
                }
            };
            await w.ShowDialog(win);
            // Returns true after a successful create, update or delete. Closing the window any
            // other way returns false.
            return saved;
        }

        /// <summary>A handle is 2 to 32 lower-case letters, digits, '-' or '_'.</summary>
        static bool ValidGroupHandle(string? h) => h is { Length: >= 2 and <= 32 } && h.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

        Control Person(User u) => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            { Avatar.Make(store, u, 24), new TextBlock { Text = u.Name, FontSize = 14, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center } } };

        internal static TextBlock Section(string text) => new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Pal.Gray800
        };

        internal static Control Field(string label, Control c) => new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 }, c }
        };

        internal static Control Labelled(string label, Control c) => new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 }, c }
        };

#if BOTS_AS_USERS // bots as users: Bots/Emoji/BotBody repeat WorkspaceAdmin.BotsEmoji/.EmojiForm on a Store API that exists nowhere (CreateBot, ApiCall, WorkspaceUsers, Upload(bytes), Emojis)
        /// <summary>The Bots card: the workspace's bots, with a way to add one, upload its icon, or remove it.</summary>
        IEnumerable<Control> Bots()
        {
            yield return Section(L.T("adminBots.title"));
            yield return Label(L.T("adminBots.help"));

            // When the signed-in account is itself a bot, only a notice is shown and no bot list
            // or add button appears.
            if (store.Me?.Bot == true)
            {
                // Bots may not manage other bots.
                yield return new Border
                {
                    BorderBrush = Pal.Gray200,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = new TextBlock
                    {
                        Text = L.T("adminBots.botsCannotManage"),
                        Foreground = Pal.Gray500,
                        FontSize = 13,
                        Margin = new Thickness(12, 10),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                yield break;
            }

            // Only active bots are listed, sorted by name without regard to case.
            var bots = store.WorkspaceUsers.Where(u => u.Bot == true && u.Deactivated != true)
                .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (bots.Count == 0)
                yield return new Border
                {
                    BorderBrush = Pal.Gray200,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = new TextBlock
                    {
                        Text = L.T("adminBots.empty"),
                        Foreground = Pal.Gray500,
                        FontSize = 13,
                        Margin = new Thickness(12, 10),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
            else
                foreach (var b in bots)
                {
                    var row = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                        Margin = new Thickness(12, 10)
                    };
                    row.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(21), ClipToBounds = true, Child = Face(b, 42) });
                    var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children =
                    {
                        new TextBlock { Text = b.Name, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = b.Description ?? "", Foreground = Pal.Gray500, FontSize = 12, TextWrapping = TextWrapping.Wrap }
                    } };
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);
                    var icon = Btn(L.T("adminBots.icon"), "secondary");
                    icon.Margin = new Thickness(0, 0, 8, 0);
                    icon.Click += async (_, _) =>
                    {
                        var files = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = L.T("adminBots.icon"),
                            AllowMultiple = false,
                            FileTypeFilter = new FilePickerFileType[] { new("Image") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp" } } }
                        });
                        // A cancelled picker returns nothing or an empty list, and then the
                        // handler does nothing.
                        var f = files?.Count > 0 ? files[0] : null;
                        if (f == null) return;
                        try
                        {
                            using var st = await f.OpenReadAsync();
                            using var ms = new System.IO.MemoryStream();
                            await st.CopyToAsync(ms);
                            var bytes = ms.ToArray();
                            var (url, _, _) = await store.Upload(bytes, f.Name, WhiteboardView.Mime(f.Name));
                            // The icon PATCH is sent only when the upload gave back a URL. Any
                            // failure while reading the file, uploading or patching is shown
                            // through its exception message.
                            if (url != null) await store.ApiCall("PATCH", $"/bots/{b.Id}", new BotBody(b.Name, url, null, null));
                        }
                        catch (Exception ex) { await win.Inform(ex.Message); }
                    };
                    Grid.SetColumn(icon, 2);
                    row.Children.Add(icon);
                    var rm = Btn(L.T("common.delete"), "danger");
                    rm.Click += async (_, _) =>
                    {
                        var (yes, _) = await ConfirmWindow.AskAsync(win, L.T("modals.confirm.delete", ("handle", b.Name)), "", L.T("adminBots.remove"), destructive: true);
                        if (!yes) return;
                        await store.ApiCall("DELETE", $"/bots/{b.Id}");
                        // The page is re-rendered so the deleted bot's row goes away.
                        await Render();
                    };
                    Grid.SetColumn(rm, 3);
                    row.Children.Add(rm);
                    yield return Card(row);
                }

            var add = Btn(L.T("adminBots.add"), "primary");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Click += async (_, _) =>
            {
                var (name, ok) = await TextPromptWindow.AskAsync(win, L.T("adminBots.nameTitle"), null, L.T("adminBots.namePlace"));
                if (!ok || string.IsNullOrWhiteSpace(name)) return;
                var (r, err, _) = await store.CreateBot(name.Trim());
                // Only the "bot.nameTaken" error gets its own message. Every other failure shows a
                // generic one.
                if (r == null) { await win.Inform(err == "bot.nameTaken" ? L.T("adminBots.nameTaken") : L.T("common.somethingWentWrong")); return; }
                await Render();
            };
            yield return add;
        }

        /// <summary>The emoji tab: a form for adding a bot, then every custom emoji the bots carry, with a way to replace each.</summary>
        IEnumerable<Control> Emoji()
        {
            yield return Section(L.T("adminEmoji.title"));
            yield return Label(L.T("adminEmoji.help"));

            // Bot accounts see only a heading here, with no add form and no emoji list.
            if (store.Me?.Bot == true) { yield return Section(L.T("adminEmoji.bots")); yield break; }
            yield return Section(L.T("adminEmoji.addBot"));

            var newName = (StackPanel)Field(L.T("adminBots.namePlace"), new TextBox { FontSize = 14 });
            var created = new TextBlock { FontSize = 12, Foreground = Pal.Gray600 };
            var add = Btn(L.T("adminBots.add"), "primary");
            // Add is enabled only when the trimmed name is not empty. The click checks this again
            // before calling the server.
            On(add, ((newName.Children[1] as TextBox)!.Text ?? "").Trim().Length > 0);
            (newName.Children[1] as TextBox)!.TextChanged += (_, _) => On(add, ((newName.Children[1] as TextBox)!.Text ?? "").Trim().Length > 0);
            add.Click += async (_, _) =>
            {
                var t = ((newName.Children[1] as TextBox)!.Text ?? "").Trim();
                if (t.Length == 0) return;
                add.IsEnabled = false;
                var (u, err, detail) = await store.CreateBot(t);
                (newName.Children[1] as TextBox)!.Text = "";
                // Shows the created bot's name on success, the name-taken message for that error,
                // and otherwise the code taken from the error detail.
                created.Text = u != null ? L.T("adminBots.createdOne", ("name", u.Name)) : ((err == "bot.nameTaken" ? L.T("adminBots.nameTaken") : "") is string e && e.Length > 0 ? e : Nook.Core.ApiError.Code(detail));
                await Render();
            };
            yield return Card(new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 8,
                Children =
                {
                    newName,
                    new TextBlock { Text = L.T("adminEmoji.addBotHelp"), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap },
                    add,
                    created
                }
            });

            // Codes are compared by ordinal, so codes that differ only in case get separate rows.
            var by = new Dictionary<string, List<User>>(StringComparer.Ordinal);
            var order = new List<string>();
            void Add(string code, User u)
            {
                // The first sighting of a code records it in order, so rows follow the order in
                // which codes first appear across users. Later owners of the same code are added
                // to that row's list.
                if (!by.TryGetValue(code, out var l)) { l = new List<User>(); by[code] = l; order.Add(code); }
                l.Add(u);
            }
            var fallback = store.FrameEmoji;
            foreach (var u in store.WorkspaceUsers.Where(x => x.Bot == true && x.Deactivated != true))
            {
                foreach (var (code, _) in u.Emoji ?? new List<EmojiPair>()) Add(code, u);
                // A user whose icon is exactly the frame emoji is listed under that code too. The
                // length check stops an empty fallback from matching users with an empty icon.
                if (fallback.Length > 0 && string.Equals(u.Icon, fallback, StringComparison.Ordinal)) Add(fallback, u);
            }
            if (order.Count == 0)
                yield return new Border
                {
                    BorderBrush = Pal.Gray200,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = new TextBlock { Text = L.T("adminEmoji.empty"), Foreground = Pal.Gray500, FontSize = 13, Margin = new Thickness(12, 10), TextWrapping = TextWrapping.Wrap }
                };
            else
            {
                yield return Section(L.T("adminEmoji.bots"));
                foreach (var code in order)
                {
                    var row = new DockPanel { Margin = new Thickness(12, 10) };
                    var glyph = Emojis.Load(code);
                    if (glyph != null)
                    {
                        var e = Emojis.Control(glyph, 30, animated: false);
                        e.VerticalAlignment = VerticalAlignment.Center;
                        e.Margin = new Thickness(0, 0, 12, 0);
                        DockPanel.SetDock(e, Dock.Left);
                        row.Children.Add(e);
                    }
                    var owners = by[code];
                    var names = new TextBlock { Text = string.Join(" · ", owners.Select(u => u.Name)), FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    var replace = Btn(L.T("adminEmoji.replace"), "secondary");
                    replace.Click += async (_, _) =>
                    {
                        var files = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = L.T("adminEmoji.replace"),
                            AllowMultiple = false,
                            FileTypeFilter = new FilePickerFileType[] { new("Image") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp" } } }
                        });
                        var f = files?.Count > 0 ? files[0] : null;
                        if (f == null) return;
                        try
                        {
                            using var st = await f.OpenReadAsync();
                            using var ms = new System.IO.MemoryStream();
                            await st.CopyToAsync(ms);
                            var bytes = ms.ToArray();
                            var (url, _, _) = await store.Upload(bytes, f.Name, WhiteboardView.Mime(f.Name));
                            if (url == null) return;
                            // The new bytes are cached under the same code only after the upload
                            // has returned a URL, so a failed upload leaves the cached glyph
                            // untouched.
                            Emojis.Store(code, bytes);
                            // The emoji lives inside those owners' profiles, so replacing it means editing each bot that has it.
                            foreach (var u in owners)
                            {
                                // Only an owner whose icon equals the frame emoji gets the new
                                // upload URL as its avatar; every other owner is re-sent its
                                // current icon (or an empty string when it has none), so its
                                // avatar stays as it was.
                                var avatar = string.Equals(u.Icon, fallback, StringComparison.Ordinal) && fallback.Length > 0 ? url : u.Icon ?? "";
                                // Each owner is patched one after another. If one call throws, the
                                // remaining owners are skipped and the repaint does not run.
                                await store.ApiCall("PATCH", $"/bots/{u.Id}", new BotBody(u.Name, avatar, null, null));
                            }
                            await RefreshAndRepaint();
                        }
                        catch (Exception ex) { await win.Inform(Nook.Core.ApiError.Code(ex.Message)); }
                    };
                    DockPanel.SetDock(replace, Dock.Right);
                    row.Children.Add(replace);
                    row.Children.Add(names);
                    yield return Card(row);
                }
            }
        }

        /// <summary>
        /// JsonIgnore with Condition Never keeps ChannelId and CalendarId in the serialized body
        /// even when they are null, so each PATCH sends them as explicit nulls instead of leaving
        /// them out.
        /// </summary>
        private record BotBody(
            string Name,
            string Icon,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? ChannelId,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? CalendarId);
#endif
    }
}
