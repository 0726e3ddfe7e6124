using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    private sealed partial class Page
    {
        /* ---------- page: rename + accent + sidebar ---------- */

        private IEnumerable<Control> GeneralRows()
        {
            // The note is created first so that every save, close or link handler below can report
            // into it, even though it is yielded as the last row.
            note = Note();
            var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            // The logo and its buttons fill logoRow before the group is yielded.
            logoRow.Children.Add(Logo(64));
            logoRow.Children.Add(LogoButtons());
            yield return Group(L.T("app.workspace.logo"), L.T("modals.workspace.logoHint"), logoRow);

            name = Input(store.Workspace?.Name ?? "", "");
            yield return Group(L.T("common.name"), null, new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = L.T("modals.workspace.name"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                    name,
                },
            });

            // This is the slug of the entry in store.Workspaces whose Id matches WorkspaceId, or
            // empty if none matches; it is also the baseline that PreviewSlug compares against.
            current = store.Workspaces.FirstOrDefault(w => w.Id == store.WorkspaceId)?.Slug ?? "";
            slug = new TextBox { Text = current, FontSize = 14, BorderThickness = new Thickness(0), Background = Avalonia.Media.Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
            var host = new Border { Background = Pal.Gray50, Padding = new Thickness(10, 0), Child = new TextBlock { Text = store.Api.Base.Host + "/", FontSize = 14, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center } };
            var addressBox = new DockPanel { Height = 36 };
            DockPanel.SetDock(host, Dock.Left);
            addressBox.Children.Add(host);
            addressBox.Children.Add(slug);
            problem = new TextBlock { FontSize = 12, Foreground = Pal.Red, IsVisible = false };
            changeAddr = Btn(L.T("common.change"), "secondary");
            // The change button starts disabled and stays that way until the address handlers
            // enable it.
            On(changeAddr, false);

            slug.TextChanged += async (_, _) => await PreviewSlug();
            changeAddr.Click += (_, _) => _ = SaveSlug();

            // The address takes the same footprint as the name field: the
            // box on top, the button on the right of the row below it,
            // and the error line beside the button.
            var addressRow = new DockPanel { Width = 440, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(changeAddr, Dock.Right);
            addressRow.Children.Add(changeAddr);
            addressRow.Children.Add(problem);

            yield return Group(L.T("modals.address.label"), L.T("app.workspace.addressHint"),
                new Border { Width = 440, HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = addressBox },
                addressRow);

            yield return new TextBlock { Text = L.T("app.workspace.planOnWeb"), FontSize = 13, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap };

#if WHATSAPP_IMPORT // App.LoadWhatsApp and Api.ImportChats exist nowhere
            var import = Btn(L.T("modals.workspace.importButton"), "secondary");
            import.Click += async (_, _) => await App.LoadWhatsApp(async raw =>
            {
                await store.Api.ImportChats(raw);
            } , L.T("modals.workspace.import") + " — " + store.Api.Base.Host, "");
            yield return Group(L.T("modals.workspace.import"), L.T("app.workspace.importHintWeb"), import);
#endif

            // When the workspace has no accent, this default is used, and Save sends an icon only
            // if the chosen accent differs from the stored value.
            accent = store.Workspace?.Accent ?? "#5b4bdb";
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            void RefreshIcons()
            {
                swatches.Children.Clear();
                foreach (var c in new[] { "#5b4bdb", "#2563eb", "#0891b2", "#059669", "#65a30d", "#d97706", "#dc2626", "#db2777" })
                {
                    var b = new Button { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.Parse(c)),
                        BorderBrush = c == accent ? Pal.Gray900 : Brushes.Transparent, BorderThickness = new Thickness(2) };
                    b.Click += (_, _) => { accent = c; RefreshIcons(); };
                    swatches.Children.Add(b);
                }
            }
            RefreshIcons();
            yield return Group(L.T("modals.workspace.accent"), null, swatches);

            sidebar = store.Workspace?.SidebarTheme ?? "light";
            var choice = new UniformGrid { Rows = 1, Width = 520, HorizontalAlignment = HorizontalAlignment.Left };
            void DrawThemeChoice()
            {
                choice.Children.Clear();
                foreach (var (v, label) in new[] { ("light", L.T("sidebar.menu.lightMode")), ("dark", L.T("sidebar.menu.darkMode")) })
                {
                    var b = Btn(label, v == sidebar ? "primary" : "secondary");
                    b.Click += (_, _) => { sidebar = v; DrawThemeChoice(); };
                    choice.Children.Add(b);
                }
            }
            DrawThemeChoice();
            yield return Group(L.T("modals.workspace.sidebarStyle"), null, choice);

            var hours = store.Workspace?.WorkingHours ?? Nook.Core.WorkingHours.Standard;
            // Only owners and admins get the working-hours editor. Each edit there is saved
            // straight away through UpdateWorkspaceSettings, independently of the Save button
            // below.
            var admin = store.Me?.Role is "owner" or "admin";
            if (admin)
            {
                var workingHours = WorkingHoursUi.Editor(hours, store.SaveWorkspaceHours, store.Report, L.T("modals.workspace.workingHoursOn"), "", null, null, store.Me?.Prefs?.WeekStart ?? 1);
                yield return Group(L.T("modals.workspace.workingHours"), L.T("modals.workspace.workingHoursHint"), workingHours);
            }

            var cancel = Btn(L.T("common.cancel"), "secondary");
            cancel.Click += (_, _) => win.Close();
            var submit = Btn(L.T("settings.saveChanges"), "primary");
            submit.Click += async (_, _) => await Save();
#if WORKSPACE_SETTINGS_SAVE // Api.UpdateWorkspaceSettings/SetConfig/Json, AppPaths, App.* exist nowhere; Save (WorkspaceAdmin.GeneralSave) patches /workspace
            submit.Click += async (_, _) =>
            {
                SetBusy(submit, true);
                try
                {
                    // sidebarTheme is always included, so every Save makes one settings call even
                    // when nothing else changed.
                    var body = new JsonObject { ["sidebarTheme"] = sidebar };
                    var wantsSettings = accent != store.Workspace?.Accent;
                    if (wantsSettings)
                        body["icon"] = DataUrl(accent);
                    await store.Api.UpdateWorkspaceSettings(body);
                    // A null name and an empty name count as equal, so clearing a name that was
                    // never set sends nothing.
                    if ((ValueOf(name) ?? "") != (store.Workspace?.Name ?? ""))
                        await store.Api.SetConfig("workspace_name", new JsonObject { ["value"] = ValueOf(name) });
                    var newSlug = ValueOf(slug);
                    // An empty slug is ignored, so clearing the box keeps the current address
                    // instead of removing it.
                    if (newSlug.Length > 0 && newSlug != current)
                    {
                        // The official host changes the address through the workspaces slug
                        // endpoint, while any other host stores it as the workspace_slug config
                        // value.
                        if (store.Api.Base.Host == AppPaths.OfficialHost)
                            await store.Api.Json<object>(HttpMethod.Post, "/api/workspaces/slug", new JsonObject { ["slug"] = newSlug });
                        else
                            await store.Api.SetConfig("workspace_slug", new JsonObject { ["value"] = newSlug });
                    }
                    // Me and the data are reloaded before closing so the store reflects the new
                    // name, slug and settings. If any step above throws, the page stays open.
                    await store.LoadMe();
                    await store.LoadData();
                    App.ClosePage();
                }
                catch (Exception e) { store.Report(e); App.SetFormError(note, store.Api.Message(e)); SetBusy(submit, false); }
            };
#endif
            yield return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, submit } };

            yield return note;
        }

#if OPEN_INVITE_ROWS // repeats Admin.People's Invites() on an API that exists nowhere (Api.Json, /api/workspace/open-invites, OpenInvites, JoinLink, App.*)
        /* ---------- page: invite someone ---------- */

        private IEnumerable<Control> InviteRows()
        {
            var note = Note();
            var join = new StackPanel { Spacing = 8 };
            var open = new StackPanel();
            // The fetch starts when enumeration reaches this point, and LoadLinks is also handed
            // to each link row so that removing a link refetches both lists.
            LoadLinks();
            void LoadLinks()
            {
                // Non-admins never fetch, so the join panel stays empty and the open-links group
                // shows nothing.
                if (!store.IsAdmin) return;
                open.Children.Add(Spin());
                // The continuation runs on the UI context and goes through Post, so the child
                // lists are only touched on the UI thread.
                store.Api.Json<OpenInvites>(HttpMethod.Get, "/api/workspace/open-invites")
                    .ContinueWith(t => Post(() =>
                {
                    open.Children.Clear();
                    // A failed open-invites request just clears the spinner and shows no message,
                    // unlike the join request below.
                    if (t.IsFaulted) return;
                    var openLinks = t.Result;
                    // Member links are listed before admin links, and a missing list counts as
                    // empty.
                    var all = (openLinks?.Members ?? new()).Concat(openLinks?.Admins ?? new()).ToList();
                    if (all.Count == 0)
                        open.Children.Add(new TextBlock { Text = L.T("modals.invite.noOpenLinks"), FontSize = 13, Foreground = Pal.Gray500 });
                    else
                        foreach (var l in all) open.Children.Add(LinkRow(l.CopyUrl, l.Role == "admin" ? L.T("modals.invite.roleAdmin") : L.T("modals.invite.roleMember"), l.Id, LoadLinks));
                }), TaskScheduler.FromCurrentSynchronizationContext());

                join.Children.Clear();
                join.Children.Add(Spin());
                store.Api.Json<JoinLink>(HttpMethod.Get, "/api/workspace/join")
                    .ContinueWith(t => Post(() =>
                {
                    join.Children.Clear();
                    if (t.IsFaulted)
                    {
                        // A join-link failure is shown both inline and in the page note.
                        join.Children.Add(new TextBlock { Text = store.Api.Message(t.Exception!), FontSize = 13, Foreground = Pal.Red });
                        App.SetFormError(note, store.Api.Message(t.Exception!));
                        return;
                    }
                    var g = t.Result;
                    // A response without a token means no join link exists, and that is not
                    // treated as an error.
                    if (g?.Token is null) join.Children.Add(new TextBlock { Text = L.T("modals.invite.noJoinLink"), FontSize = 13, Foreground = Pal.Gray500 });
                    else
                    {
                        join.Children.Add(CodeBox(g.Url));
                        join.Children.Add(new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                Copy(() => g.Url),
                                Mail(L.T("modals.invite.joinSubject", ("workspace", App.GeneratedWorkspaceName(store.Workspace?.Name))),
                                    L.T("modals.invite.joinBody", ("href", g.Url), ("workspace", App.GeneratedWorkspaceName(store.Workspace?.Name)))),
                            },
                        });
                    }
                }), TaskScheduler.FromCurrentSynchronizationContext());
            }

            if (store.IsAdmin)
                yield return PublicLink();
            if (store.IsAdmin)
                yield return Group(L.T("modals.invite.joinLink"), L.T("app.workspace.joinLinkHint"), join);

            var invite = Btn(L.T("app.workspace.invitePeopleMenu"), "primary");
            invite.Click += (_, _) => OpenAddMember();
            yield return Group(L.T("modals.invite.someone"), L.T("app.workspace.inviteHint"), invite);

            // The open-links group carries the note, so errors from either request appear under
            // it.
            yield return Group(L.T("modals.invite.open"), null, open, note);
        }
#endif

        /* ---------- page: leave / delete the workspace ---------- */

        private IEnumerable<Control> LeaveRows()
        {
            var note = Note();
            var wsName = store.Workspace?.Name ?? "";
            // Owners can only close the workspace and never see a leave button, while everyone
            // else can only leave.
            if (IsOwner(store))
            {
                var confirm = Input("", "");
                var close = Btn(L.T("modals.close.title"), "danger");
                // Close stays disabled until the confirmation text matches the name (Delete).
                On(close, false);
                Delete(wsName, note, confirm, close);
                // The hint falls back to a generic label for an unnamed workspace, but the
                // type-to-confirm prompt always uses the raw name, even when it is empty.
                var ws = wsName.Length > 0 ? wsName : L.T("app.workspace.thisWorkspace");
                yield return Group(L.T("modals.close.title"), L.T("app.workspace.closeHint", ("workspace", ws)), new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = L.T("modals.delete.typeToConfirm", ("name", wsName)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                        confirm,
                    },
                }, close);
            }
            else
            {
                var leave = Btn(L.T("app.workspace.leaveName", ("name", wsName)), "danger");
                // The user leaves the workspace this page shows.
                leave.Click += (_, _) => Leave(wsName, note);
                yield return Group(L.T("modals.leave.confirm"), L.T("app.workspace.leaveHint"), leave);
            }
            yield return note;
        }
    }
}
