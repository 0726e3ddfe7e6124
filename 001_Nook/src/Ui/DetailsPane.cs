/*
 * Builds the side pane for one channel or direct message and rebuilds it entirely on every change.
 * Show picks the channel, and Redraw reads it from the store and fills a fixed header, a tab strip
 * and a scrolling body from one of About, Members, Permissions or the decision list. Edits go
 * through store calls wrapped in Run, which records any failure in the shared error text and then
 * calls Redraw, so the pane always reflects the store after an action. Confirm and PickPeople open
 * modal windows over the owning window and return what the user chose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;
using System.Globalization;

namespace Nook.Ui;

/// <summary>The channel's details pane, with its icon editor.</summary>
public class DetailsPane : UserControl
{
    /// <summary>
    /// Source of channels, users and the current user, and the target of every edit the pane makes.
    /// </summary>
    readonly Store store;
    /// <summary>
    /// Callback the owner supplies to hide the pane; the header's close button and a successful
    /// leave both call it.
    /// </summary>
    readonly Action close;
    /// <summary>
    /// Key of the selected tab. Redraw falls back to the About view when the key does not apply,
    /// for example "permissions" for someone who cannot manage the channel.
    /// </summary>
    string tab = "about";
    /// <summary>
    /// Null until the first Show; Redraw clears the pane while it is null.
    /// </summary>
    int? channelId;
    /// <summary>
    /// A single error line that outlives each redraw, so a message set by Run is still shown in the
    /// rebuilt body.
    /// </summary>
    readonly TextBlock error;

    public DetailsPane(Store store, Action close)
    {
        this.store = store;
        this.close = close;
        // Starting width; WrapMax can cap it lower through MaxWidth.
        Width = 360;
        error = new() { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    }

    /// <summary>The widest the pane may get: it narrows below its 360 so the chat keeps room,
    /// and its text wraps within it.</summary>
    public double WrapMax { get => MaxWidth; set => MaxWidth = value; }

    /// <summary>
    /// The empty first entry means no icon and is drawn as "#". The others are sent to the store
    /// exactly as written.
    /// </summary>
    static readonly string[] IconChoices =
    {
        "", "📣","💬","🛍\uFE0F","👔","📦","🚚","💷","📈","🛠\uFE0F","🔒","🎉","📅","🧵","🏬","🤝",
    };

    /// <summary>
    /// Opening another channel resets the tab to About, while reopening the same channel keeps the
    /// current tab.
    /// </summary>
    public void Show(int id)
    {
        // Compares against the previous id before overwriting it; with channelId still null, any
        // id counts as new.
        if (channelId != id) tab = "about";
        channelId = id;
        Redraw();
    }

    public void Redraw()
    {
        // An unknown or removed channel empties the pane instead of drawing stale data.
        if (channelId is not int cid || !store.Channels.TryGetValue(cid, out var c)) { Content = null; return; }
        var manager = store.CanManage(c);
        // With no current user the lookup uses -1, so the check normally fails and member-only
        // controls stay hidden.
        var isMember = c.MemberIds.Contains(store.Me?.Id ?? -1);
        // Ids missing from store.Users are dropped. Because false sorts before true, non-guests
        // come first, then each group is ordered by name.
        var members = c.MemberIds.Select(x => store.Users.GetValueOrDefault(x)).Where(u => u != null)
            .Cast<User>().OrderBy(u => u.IsGuest).ThenBy(u => u.Name).ToList();
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        var close = new Button
        {
            Content = new TextBlock { Text = "✕", FontSize = 14, Foreground = Pal.Gray500 },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        // Calls the field, not this local button, which shares its name.
        close.Click += (_, _) => this.close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = c.IsDM ? L.T("app.chat.details") : (string.IsNullOrEmpty(c.Icon) ? "#" : c.Icon + " ") + c.Name,
            FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(12, 0) };
        // Direct messages have no tabs; their body always shows members and then decisions.
        if (!c.IsDM)
        {
            Tab("about", L.T("details.tab.about"));
            Tab("decisions", L.T("details.tab.decisions"));
            Tab("members", L.T("details.tab.members", ("count", members.Count)));
            if (manager) Tab("permissions", L.T("details.tab.permissions"));
        }
        var body = new StackPanel { Spacing = 18, Margin = new Thickness(16) };
        (error.Parent as Panel)?.Children.Remove(error);
        body.Children.Add(error);
        // Not awaited: the decisions holder is added at once and filled when the store answers, so
        // the rest of the layout is not held up.
        if (tab == "decisions" && !c.IsDM) _ = DecisionsInto(body, c.Id);
        else if (c.IsDM || tab == "members") { Members(body, c, members, manager, isMember); if (c.IsDM) _ = DecisionsInto(body, c.Id); }
        else if (tab == "permissions" && manager) Permissions(body, c);
        else About(body, c, manager, isMember);
        var column = new StackPanel();
        column.Children.Add(header);
        column.Children.Add(new Border
        {
            BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = tabs,
        });
        // The header column is docked on top and the ScrollViewer fills what remains, so only the
        // body scrolls.
        var scroll = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(column, Dock.Top);
        scroll.Children.Add(column);
        scroll.Children.Add(new ScrollViewer { Content = body });
        Content = new Border
        {
            Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = scroll,
        };

        void Tab(string key, string label)
        {
            var on = tab == key;
            var b = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = on ? Pal.Accent : Brushes.Transparent, CornerRadius = new CornerRadius(0),
                Padding = new Thickness(10, 8),
                Content = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Medium, Foreground = on ? Pal.AccentText : Pal.Gray500 },
            };
            // Switching tabs only stores the key and rebuilds the whole pane.
            b.Click += (_, _) => { tab = key; Redraw(); };
            tabs.Children.Add(b);
        }
    }

    /// <summary>
    /// Adds its holder to the body before awaiting, which fixes its place among the other sections
    /// even though its contents arrive later.
    /// </summary>
    async Task DecisionsInto(StackPanel body, int channelId)
    {
        var holder = new StackPanel { Spacing = 8 };
        holder.Children.Add(new TextBlock
        {
            Text = L.T("details.tab.decisions").ToUpper(L.Culture), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Pal.Gray500,
        });
        body.Children.Add(holder);
        try
        {
            // A failure here is shown inside the holder rather than in the shared error line.
            var list = await store.ChannelDecisions(channelId);
            if (list.Count == 0)
                holder.Children.Add(new TextBlock
                {
                    Text = L.T("app.details.decisionsEmpty"), FontSize = 13, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap,
                });
            else holder.Children.Add(Decisions.List(store, list, false, m => store.OpenThread(m.ParentId ?? m.Id)));
        }
        catch (Exception e) { holder.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red }); }
    }

    /// <summary>A member's role, in their own language.</summary>
    static string RoleName(string role)
    {
        // When the returned text still begins with the key's prefix, the raw role is title-cased
        // instead, so "guest" becomes "Guest".
        var label = L.T("sidebar.role." + role);
        return label.StartsWith("sidebar.")
            ? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(role)
            : label;
    }

    static Control Label(string text) => new TextBlock
        { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, Margin = new Thickness(0, 0, 0, 6) };

    async Task Run(Func<Task> f)
    {
        // The error line is cleared only on success, and a failure keeps its message for the
        // redraw that follows.
        try { await f(); error.IsVisible = false; }
        catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        // Redraw runs whether or not the action failed. Its own exceptions go to store.Report so
        // they do not escape a click handler.
        try { Redraw(); } catch (Exception e) { store.Report(e); }
    }

    /// <summary>A name or topic the manager edits, with a save button.</summary>
    Control SaveRow(string value, string placeholder, Func<string, Task> save)
    {
        var box = new TextBox { Text = value, PlaceholderText = placeholder };
        var button = new Button { Content = L.T("common.save"), IsEnabled = false, Margin = new Thickness(8, 0, 0, 0) };
        // Save is enabled when the text differs from the saved value and is not blank, or when the
        // box is cleared and the saved value was not empty. With value "x", text "  " stays
        // disabled and text "" is enabled.
        box.TextChanged += (_, _) =>
            button.IsEnabled = (box.Text ?? "") != value && (box.Text ?? "").Trim().Length > 0 || (box.Text ?? "") == "" && value != "";
        // The text is trimmed before saving, so an emptied box saves "".
        button.Click += async (_, _) => await Run(() => save((box.Text ?? "").Trim()));
        var row = new DockPanel();
        // The button is docked right before the box is added, so the box takes the remaining
        // width.
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(box);
        return row;
    }

    /// <summary>A full-width button that does something to the channel.</summary>
    Button Wide(string text, bool danger, Func<Task> action)
    {
        var b = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 9),
            CornerRadius = new CornerRadius(9),
            Background = danger ? Pal.Red : Pal.Surface,
            BorderBrush = danger ? Pal.Red : Pal.Gray300,
            BorderThickness = new Thickness(1),
            Content = new TextBlock { Text = text, Foreground = danger ? Brushes.White : Pal.Gray800, FontWeight = FontWeight.SemiBold },
        };
        // Unlike Run, this shows a failure without redrawing. The action itself decides whether to
        // call Run.
        b.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        };
        return b;
    }

    async Task<bool> Confirm(string title, string text, string yes)
    {
        // Only the confirm button sets this flag, so closing the window any other way counts as a
        // refusal.
        var ok = false;
        var win = new Window
        {
            Title = title, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
        };
        var yesButton = new Button { Content = yes, Background = Pal.Accent, Foreground = Brushes.White };
        var noButton = new Button { Content = L.T("common.cancel") };
        yesButton.Click += (_, _) => { ok = true; win.Close(); };
        noButton.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 14,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.Bold, FontSize = 16 },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray600 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { noButton, yesButton },
                },
            },
        };
        // Without an owning window no dialog appears and the method returns false.
        if (TopLevel.GetTopLevel(this) is Window w) await win.ShowDialog(w);
        return ok;
    }

    void About(StackPanel body, Channel c, bool manager, bool isMember)
    {
        {
            // Only managers can rename the channel or pick its icon.
            if (manager)
            {
                body.Children.Add(new StackPanel
                {
                    Children = { Label(L.T("common.name")), SaveRow(c.Name ?? "", L.T("common.name"), n => store.PatchChannel(c.Id, new { name = n })) },
                });
                var wrap = new WrapPanel();
                foreach (var ic in IconChoices)
                {
                    // A null icon matches the empty choice, so channels without an icon highlight
                    // "#".
                    var chosen = (c.Icon ?? "") == ic;
                    var b = new Button
                    {
                        Width = 36, Height = 36, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(0),
                        CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Background = chosen ? Pal.AccentSoft : Brushes.Transparent,
                        BorderBrush = chosen ? Pal.Accent : Pal.Gray200, BorderThickness = new Thickness(1),
                        Content = new TextBlock { Text = ic.Length == 0 ? "#" : ic, FontSize = ic.Length == 0 ? 15 : 17 },
                    };
                    ToolTip.SetTip(b, ic.Length == 0 ? L.T("details.noIcon") : ic);
                    // Clicking the icon that is already selected still sends the patch.
                    b.Click += async (_, _) => await Run(() => store.PatchChannel(c.Id, new { icon = ic }));
                    wrap.Children.Add(b);
                }
                body.Children.Add(new StackPanel { Children = { Label(L.T("details.icon")), wrap } });
            }
            // Members can edit the topic. Others see it read-only, and only when it is not empty.
            if (isMember)
            {
                body.Children.Add(new StackPanel
                {
                    Children = { Label(L.T("details.topic")), SaveRow(c.Topic ?? "", L.T("details.topicPlaceholder"), t => store.PatchChannel(c.Id, new { topic = t })) },
                });
            }
            else if (!string.IsNullOrEmpty(c.Topic))
            {
                body.Children.Add(new StackPanel { Children = {
                    Label(L.T("details.topic")),
                    new TextBlock { Text = c.Topic, TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray700 },
                } });
            }
            // CreatedAt is in Unix milliseconds and is shown as a local date. An unknown creator
            // falls back to the "someone" text.
            if (c.CreatedAt is long created)
                body.Children.Add(new StackPanel { Children = {
                    Label(L.T("details.created")),
                    new TextBlock { Text = L.T("details.createdBy",
                        ("name", store.Users.GetValueOrDefault(c.CreatedBy ?? -1)?.Name ?? L.T("common.someone")),
                        ("date", L.Date(DateTimeOffset.FromUnixTimeMilliseconds(created).LocalDateTime, "d MMMM yyyy"))),
                        Foreground = Pal.Gray600, },
                } });
            // danger zone
            var zone = new StackPanel { Spacing = 8 };
            zone.Children.Add(new Border { Height = 1, Background = Pal.Line, Margin = new Thickness(0, 0, 0, 6) });
            // Allowed for admins, or for non-guest members; with no current user the guest check
            // is false.
            if (store.IsAdmin || store.Me?.IsGuest == false && isMember)
                zone.Children.Add(Wide(L.T("details.combineButton"), false, async () => await Dialogs.Combine(this, store, c)));
            // Hidden when the channel is already named "general".
            if (store.IsAdmin && c.Name != "general")
                zone.Children.Add(Wide(L.T("details.makeGeneral"), false, async () =>
                {
                    // The confirm text is split at its first blank line into title and body, and
                    // any later blank lines in the body become spaces. "A\n\nB\n\nC" gives title
                    // "A" and body "B C".
                    var p = L.T("details.makeGeneralConfirm", ("name", c.Name!)).Split("\n\n", 2);
                    if (await Confirm(p[0], p.Length > 1 ? p[1].Replace("\n\n", " ") : "", L.T("app.channelSettings.makeGeneralButton")))
                        await Run(() => store.MakeGeneral(c.Id));
                }));
            if (manager)
                zone.Children.Add(Wide(c.Archived == true ? L.T("details.unarchive") : L.T("details.archive"), false, async () =>
                {
                    if (await Confirm(c.Archived == true ? L.T("details.unarchiveConfirm") : L.T("app.channelSettings.archiveConfirm"),
                        c.Archived == true ? L.T("app.channelSettings.unarchiveHint") : L.T("app.channelSettings.archiveHint"),
                        c.Archived == true ? L.T("details.unarchive") : L.T("details.archive")))
                        await Run(() => store.PatchChannel(c.Id, new { archived = c.Archived != true }));
                }));
            if (isMember)
                if (c.IsDefault != true) zone.Children.Add(Wide(L.T("details.leave"), true, async () =>
                {
                    if (await Confirm(L.T("app.channelSettings.leaveConfirm", ("name", c.Name!)), L.T("app.details.leaveText"), L.T("details.leave")))
                    { await Run(() => store.Leave(c.Id)); close(); }
                }));
            body.Children.Add(zone);
        }
    }

    void Members(StackPanel body, Channel c, List<User> members, bool manager, bool isMember)
    {
        // Adding people is open to members who are not guests, as the member policy allows.
        if (isMember && store.Me != null && !store.Me.IsGuest && !c.IsDM
            && (c.MemberPolicy != "managers" || manager))
        {
            var add = new Button { Content = L.T("details.addPeoplePlaceholder"), HorizontalAlignment = HorizontalAlignment.Left };
            // Dialogs.Safe wraps the picker and the add. An empty pick, including a cancel, sends
            // nothing.
            add.Click += (_, _) => Dialogs.Safe(store, async () =>
            {
                var picked = await PickPeople(c);
                if (picked.Count > 0) await Run(() => store.AddMembers(c.Id, picked));
            });
            body.Children.Add(add);
        }
        else if (c.MemberPolicy == "managers" && store.Me?.IsGuest == false && !c.IsDM)
            body.Children.Add(new TextBlock { Text = L.T("details.onlyManagersAdd"), FontSize = 12, Foreground = Pal.Gray500 });
        // One row per member, in the order Redraw already sorted.
        var list = new StackPanel { Spacing = 4 };
        foreach (var u in members)
        {
            var row = new DockPanel();
            // Managers can remove anyone but themselves, and never in a direct message.
            if (manager && u.Id != store.Me?.Id && !c.IsDM)
            {
                var rm = new Button
                {
                    Content = new TextBlock { Text = L.T("common.remove"), FontSize = 12, Foreground = Pal.Gray500 },
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                };
                // The id is copied into a local so each handler removes its own member.
                var uid = u.Id;
                rm.Click += async (_, _) => await Run(() => store.RemoveMember(c.Id, uid));
                DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
            }
            var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            info.Children.Add(Avatar.Make(store, u, 28, store.Online.Contains(u.Id)));
            info.Children.Add(new TextBlock
            {
                Text = u.Name + (u.Id == store.Me?.Id ? " " + L.T("details.you") : ""),
                FontWeight = FontWeight.SemiBold, Foreground = StatusUi.IsOut(u) ? Pal.Gray500 : Pal.Gray900,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var tick = StatusUi.Mark(u, 13);
            if (tick != null) info.Children.Add(tick);
            var tip = StatusUi.Tip(u);
            // The status tooltip goes on the whole row, not just the name.
            if (tip != null && tip.Length > 0) ToolTip.SetTip(row, tip);
            // Plain members get no badge; any other role shows its name as a small tag.
            if (u.Role != "member")
                info.Children.Add(new Border
                {
                    Background = Pal.Gray100, CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = RoleName(u.Role), FontSize = 11, Foreground = Pal.Gray600 },
                });
            row.Children.Add(info);
            list.Children.Add(row);
        }
        body.Children.Add(list);
    }

    async Task<List<int>> PickPeople(Channel c)
    {
        // Changes as boxes are ticked and unticked, so it holds the current selection when the
        // window closes.
        var picked = new List<int>();
        var win = new Window { Title = L.T("channel.addPeople"), Width = 380, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        var listing = new StackPanel();
        // Offers users who are not members, not deactivated and not bots. Guests are offered only
        // to admins and managers.
        foreach (var u in store.Users.Values.Where(u => !c.MemberIds.Contains(u.Id) && !(u.Deactivated == true) && u.Role != "bot"
            && (store.IsAdmin || store.Me?.Role == "manager" || !u.IsGuest)).OrderBy(u => u.Name))
        {
            var id = u.Id;
            var box = new CheckBox { Content = u.Name };
            box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) picked.Add(id); else picked.Remove(id); };
            listing.Children.Add(box);
        }
        var ok = false;
        var add = new Button { Content = L.T("common.add"), Background = Pal.Accent, Foreground = Brushes.White };
        var cancel = new Button { Content = L.T("common.cancel") };
        add.Click += (_, _) => { ok = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16), };
        bar.Children.Add(cancel);
        bar.Children.Add(add);
        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        // With nobody left to add, the list is replaced by a note saying everyone is already here.
        dock.Children.Add(new ScrollViewer { Content = listing.Children.Count > 0 ? listing : new TextBlock { Text = L.T("app.details.everyoneHere"), Foreground = Pal.Gray500 }, Margin = new Thickness(16, 16, 16, 0) });
        win.Content = dock;
        if (TopLevel.GetTopLevel(this) is Window w) await win.ShowDialog(w);
        // Anything other than the add button, including closing the window, returns an empty list.
        return ok ? picked : new List<int>();
    }

    void Permissions(StackPanel body, Channel c)
    {
        var box = new StackPanel();
        // Each switch sends the store a patch built by its change function from the new state, and
        // Run's redraw then rebuilds every switch from the saved channel.
        void Toggle(string title, string hint, bool on, Func<bool, object> change)
        {
            var t = new ToggleSwitch { IsChecked = on, OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center };
            t.IsCheckedChanged += async (_, _) => await Run(() => store.PatchChannel(c.Id, change(t.IsChecked == true)));
            var row = new DockPanel { Margin = new Thickness(10, 8) };
            DockPanel.SetDock(t, Dock.Right);
            row.Children.Add(t);
            row.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                    new TextBlock { Text = hint, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                },
            });
            // Dividers go only between rows, never above the first.
            if (box.Children.Count > 0) box.Children.Add(new Border { Height = 1, Background = Pal.Line });
            box.Children.Add(row);
        }

        // Read-only means only managers may post.
        Toggle(L.T("details.perm.readOnly"), L.T("details.perm.readOnlyHint"), c.PostPolicy == "managers",
            v => new { postPolicy = v ? "managers" : "everyone" });
        // Files are allowed unless explicitly false, so null counts as on.
        Toggle(L.T("details.perm.files"), L.T("details.perm.filesHint"), c.AllowFiles != false,
            v => new { allowFiles = v });
        // A null pin or member policy counts as "everyone", which turns these switches on.
        Toggle(L.T("details.perm.pin"), L.T("details.perm.pinHint"), (c.PinPolicy ?? "everyone") == "everyone",
            v => new { pinPolicy = v ? "everyone" : "managers" });
        Toggle(L.T("details.perm.members"), L.T("details.perm.membersHint"), (c.MemberPolicy ?? "everyone") == "everyone",
            v => new { memberPolicy = v ? "everyone" : "managers" });
        body.Children.Add(new StackPanel { Children = {
            Label(L.T("details.perm.title")),
            new TextBlock { Text = L.T("details.perm.hint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
            new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = box },
        } });
        var appears = new StackPanel { Spacing = 8 };
        foreach (var (value, title, hint) in new[]
        {
            ("public", L.T("details.access.public"), L.T("details.access.publicHint")),
            ("private", L.T("details.access.private"), L.T("details.access.privateHint")),
        })
        {
            // The option matching the channel's current kind is highlighted and marked with a
            // filled dot.
            var chosen = c.Kind == value;
            var b = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(10),
                Background = chosen ? Pal.AccentSoft : Brushes.Transparent,
                BorderBrush = chosen ? Pal.Accent : Pal.Gray200, BorderThickness = new Thickness(1),
                Content = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = (chosen ? "● " : "○ ") + title, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = hint, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                    },
                },
            };
            {
                var priv = value == "private";
                // Only the option that is not selected gets a click handler, so clicking the
                // current choice does nothing.
                if (!chosen) b.Click += async (_, _) => await Run(() => store.PatchChannel(c.Id, new { kind = priv }));
            }
            appears.Children.Add(b);
        }
        body.Children.Add(new StackPanel { Children = { Label(L.T("details.access.title")), appears } });
        // The note on guests appears under both options regardless of which is chosen.
        body.Children.Add(new TextBlock { Text = L.T("details.access.guestsNote"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });
    }
}
