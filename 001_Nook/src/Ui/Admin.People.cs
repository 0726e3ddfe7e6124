/*
 * Builds the people and groups parts of the workspace admin page. Each person gets a row with a
 * role picker and an action menu, deleting a person goes through a confirmation dialog, and there
 * are sections for the invite link and the group list. Row handlers take a shared note TextBlock
 * and a redraw callback: they await the server call, update the local store and then call redraw.
 * PublicLink sets the page's note, body, toggle and text-box fields and only then calls
 * LoadPublicJoin. A successful group edit or create re-selects the "groups" section.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    sealed partial class Page
    {
        /// <summary>
        /// Lays the row out as avatar on the left, role and menu on the right, and name and subline
        /// filling the middle; "you" marks the signed-in user, whose role picker and menu button
        /// are disabled.
        /// </summary>
        Control PersonRow(User u, TextBlock note, Action redraw)
        {
            // Deactivated is compared to true, so a null value counts as active.
            bool you = u.Id == store.Me?.Id, off = u.Deactivated == true;
            var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            name.Children.Add(new TextBlock { Text = u.Name + (you ? " " + L.T("modals.people.you") : ""), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = off ? Pal.Gray400 : Pal.Gray900 });
            if (off) name.Children.Add(Dialogs.Tag(L.T("admin.deactivated")));
            // Placeholders show the not-joined label; otherwise the email shows, except addresses
            // ending in "@import.invalid", which show as an empty line.
            var sub = u.NotJoined == true ? L.T("modals.people.notJoined") : (u.Email is { } e && !e.EndsWith("@import.invalid") ? e : "");
            var left = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center }; left.Children.Add(name); left.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Pal.Gray500 });
            var av = Avatar.Make(store, u, 36); av.Margin = new Thickness(0, 0, 12, 0);
            Control right;
            if (u.Role == "owner")
                // The owner can't be removed or demoted, so no menu.
                right = new TextBlock { Text = L.T("modals.role.owner"), FontSize = 13, Foreground = Pal.Gray600 };
            else
            {
                // The combo box indices follow this array, so the order here decides which role
                // each entry sends; a role outside the list gives IndexOf -1 and nothing is
                // selected.
                var roles = new[] { "admin", "manager", "member", "guest" };
                var role = new ComboBox { ItemsSource = roles.Select(r => L.T("modals.role." + r)).ToList(), SelectedIndex = Array.IndexOf(roles, u.Role), Width = 120, IsEnabled = !you };
                // ChangeRole sends nothing for no selection or the role the person already has, and
                // stores the user the server returns, so the redraw shows the new role.
                role.SelectionChanged += async (_, _) => { await ChangeRole(role, roles, u, note); redraw(); };
                var more = new Button { Content = Icons.Get("ellipsis", 16, Pal.Gray600), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6), CornerRadius = new CornerRadius(6), IsEnabled = !you };
                var menu = new MenuFlyout();
                var rename = new MenuItem { Header = L.T("calendar.renameMenu") };
                rename.Click += async (s, e) => await RenameUser(s, e, u, note, redraw);
                menu.Items.Add(rename);
                // Deactivate or reactivate is offered only for people who have joined and are not
                // the signed-in user.
                if (u.NotJoined != true && !you)
                {
                    var act = new MenuItem { Header = off ? L.T("modals.people.reactivate") : L.T("modals.people.deactivate") };
                    // A deactivated person is reactivated and an active one is deactivated; the user
                    // the server returns is stored before the redraw.
                    act.Click += async (s, e) => await ToggleDisabled(s, e, u, off, note, redraw);
                    menu.Items.Add(act);
                }
                // Placeholders get merge and set-email entries instead of deactivation.
                if (u.NotJoined == true)
                {
                    // On a placeholder (someone without an account) these two
                    // are what you can do. Convert it to a real person when
                    // they've signed up under a different address.
                    var merge = new MenuItem { Header = L.T("modals.people.samePerson") };
                    merge.Click += async (s, e) => await Merge(s, e, u, redraw);
                    menu.Items.Add(merge);
                    // A placeholder can be handed an address, or have the one
                    // it has changed.
                    var email = new MenuItem { Header = u.Email == null ? L.T("app.workspace.addEmailMenu") : L.T("app.workspace.changeEmailMenu") };
                    email.Click += async (s, e) => await SetEmail(s, e, u, note, redraw);
                    menu.Items.Add(email);
                }
                // Delete appears only for deactivated people or placeholders, never for yourself;
                // an active, joined person must be deactivated first.
                if ((off || u.NotJoined == true) && !you)
                {
                    menu.Items.Add(new Separator());
                    // Removal is its own confirm — never folded into edit.
                    var del = new MenuItem { Header = L.T("modals.people.delete"), Foreground = Pal.Red };
                    del.Click += async (_, _) => await DeletePerson(u, note, redraw);
                    menu.Items.Add(del);
                }
                more.Flyout = menu;
                right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { role, more } };
            }
            var row = new DockPanel { Margin = new Thickness(0, 8) };
            DockPanel.SetDock(av, Dock.Left); DockPanel.SetDock(right, Dock.Right);
            right.VerticalAlignment = VerticalAlignment.Center;
            // A DockPanel fills its remaining space with the last child by default, so adding the
            // name stack last lets it take the middle between avatar and controls.
            row.Children.Add(av); row.Children.Add(right); row.Children.Add(left);
            return row;
        }

        /// <summary>Permanently delete a member account. Asks first, and says
        /// how much history the removal takes with it when the preview can be
        /// read; without it the dialog only warns that this can't be undone.</summary>
        async Task DeletePerson(User u, TextBlock note, Action redraw)
        {
            DeletePreview? preview = null;
            // A failed preview request is swallowed; preview stays null and the dialog falls back
            // to the generic cannot-undo text and button label.
            try { preview = await store.Api.Get<DeletePreview>($"/users/{u.Id}/delete", Wid); } catch { }
            var w = new Window { Title = "Nook", Width = 440, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
            // Null means the dialog was cancelled or closed, false means delete the person only,
            // and true means delete their messages too.
            bool? choice = null;
            var no = Btn(L.T("common.cancel"), "secondary");
            var go = Btn(L.T("common.delete"), "danger");
            // The count adds OtherMessages and DmMessages, with missing values as 0; for example
            // 12 and 3 give a label for 15 messages.
            var also = Btn(preview is not null ? L.T("app.workspace.deleteWithMessages", ("count", (preview.OtherMessages ?? 0) + (preview.DmMessages ?? 0))) : L.T("app.workspace.alsoDeleteMessages"), "danger");
            no.Click += (_, _) => w.Close();
            go.Click += (_, _) => { choice = false; w.Close(); };
            also.Click += (_, _) => { choice = true; w.Close(); };
            w.Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = L.T("app.workspace.deletePersonTitle", ("name", u.Name)), FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = preview is not null ? L.T("app.workspace.deletePreview", ("dms", preview.Dms ?? 0), ("messages", preview.OtherMessages ?? 0)) : L.T("app.workspace.cantUndo"), FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, also, go } },
                },
            };
            await w.ShowDialog(win);
            // The pattern binds both only when a button set a choice, so cancelling or closing the
            // window returns without a request.
            if (choice is not { } both) return;
            await Run(note, async () =>
            {
                // The request carries the name as confirmation; the user is dropped from the local
                // store only after the post succeeds, and then the list is redrawn.
                await store.Api.Post<JsonElement>($"/users/{u.Id}/delete", new { also = both, confirm = u.Name }, Wid);
                store.ForgetUser(u.Id);
                redraw();
            }, both ? L.T("app.workspace.personAndMessagesDeleted", ("name", u.Name)) : L.T("app.workspace.personDeleted", ("name", u.Name)));
        }

        /// <summary>The invite-link section.</summary>
        IEnumerable<Control> Invites()
        {
            // The section holds a single group that wraps the invite-link controls.
            yield return Group(L.T("app.workspace.inviteLink"), L.T("app.workspace.inviteHint"), PublicLink());
        }

        /// <summary>The workspace's invite link: on-off, a role it joins at,
        /// the groups it joins, a description and rules.</summary>
        Control PublicLink()
        {
            // These controls are stored in page fields rather than locals, and the body starts
            // empty.
            note = Note();
            var body = new StackPanel { Spacing = 14 };
            _body = body;
            toggle = new ToggleSwitch();
            // SavePublicJoin is attached to the toggle before LoadPublicJoin runs.
            toggle.IsCheckedChanged += SavePublicJoin;
            desc = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
            rules = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
            LoadPublicJoin();
            return Group(L.T("publicJoin.title"), L.T("publicJoin.hint"), body);
        }

        /// <summary>The workspace's groups, one row each:
        /// handle, name, members.</summary>
        IEnumerable<Control> Groups()
        {
            var list = new StackPanel();
            // With no groups the empty message is shown, but the create button below is still
            // added when the user may invite.
            if (store.Groups.Count == 0)
                list.Children.Add(new TextBlock { Text = L.T("groups.empty"), FontSize = 14, Foreground = Pal.Gray500 });
            foreach (var g in store.Groups)
            {
                // Negative spacing makes the avatars overlap.
                var avatars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6, VerticalAlignment = VerticalAlignment.Center };
                // At most five avatars are shown, and ids missing from store.Users are skipped, so
                // fewer may appear; the count beside them is always the full MemberIds count.
                foreach (var id in g.MemberIds.Take(5))
                    if (store.Users.GetValueOrDefault(id) is { } m)
                        avatars.Children.Add(Avatar.Make(store, m, 24));
                var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                meta.Children.Add(avatars);
                meta.Children.Add(new TextBlock { Text = g.MemberIds.Count.ToString(), FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
                if (store.CanInvite)
                {
                    var edit = Btn(L.T("common.edit"), "secondary");
                    var group = g;
                    // The section is rebuilt only when GroupEditor reports a change.
                    edit.Click += async (_, _) => { if (await GroupEditor(group)) Select("groups"); };
                    meta.Children.Add(edit);
                }
                var text = new StackPanel { Spacing = 2, Children =
                {
                    new TextBlock { Text = "@" + g.Handle, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
                } };
                // The name line is added only when the group has a non-empty name; otherwise only
                // the handle shows.
                if (g.Name.Length > 0) text.Children.Add(new TextBlock { Text = g.Name, FontSize = 12, Foreground = Pal.Gray500 });
                list.Children.Add(new Border { Padding = new Thickness(0, 6), Child = Row(text, meta) });
                list.Children.Add(Line());
            }
            var col = new List<Control> { list };
            // The same CanInvite check gates the per-group edit buttons and this create button,
            // which GroupEditor opens with null to make a new group.
            if (store.CanInvite)
            {
                var create = Btn(L.T("groups.new"), "primary");
                create.Click += async (_, _) => { if (await GroupEditor(null)) Select("groups"); };
                col.Add(create);
            }
            yield return Group(L.T("groups.title"), L.T("app.workspace.groupsHint"), col.ToArray());
        }
    }
}
