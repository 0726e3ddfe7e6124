using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Nook.Core;

namespace Nook.Ui;

/// <summary>A workspace's own settings: its name, its logo, its address, members
/// and when the desk opens.</summary>
public static partial class WorkspaceAdmin
{
#if GENERAL_PAGE
    sealed partial class Page : StackPanel
#else
    sealed partial class Page
#endif
    {
        TextBox name;
        TextBlock note;
#if GENERAL_PAGE
        readonly HoursEditor hours = new();
#endif
        string accent, sidebar;
#if GENERAL_PAGE
        readonly Image logo;
#endif
        TextBox slug;
        Button changeAddr;
        string current;
        TextBlock problem;
        int check;
        readonly bool admin;

#if GENERAL_PAGE // the General page as a Page : StackPanel of its own, on members that exist nowhere (Brush, Caption, Theme.Current, HoursEditor, Me(), RemoveButton, Shell, OkEnvelope); GeneralRows is built
        public Page()
        {
            Spacing = 14;
            // Any edit in the hours editor saves the whole page straight away; there is no
            // separate Save step for hours.
            hours.Changed += async _ => await Save();
            // Hours start switched off when the workspace has none stored, so saving sends null
            // instead of a default range.
            hours.Enabled = store.Workspace?.WorkingHours != null;
            if (hours.Enabled) hours.Range = store.Workspace!.WorkingHours;

            var intro = new StackPanel { Spacing = 6 };
            intro.Children.Add(new TextBlock
            {
                Text = Nook.Core.L.T("app.workspace.intro"),
                Foreground = Brush("TextMuted"),
                FontSize = 13.5,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            intro.Children.Add(new TextBlock
            {
                Text = Nook.Core.L.T("app.workspace.privacy"),
                Foreground = Brush("AccentStrong"),
                FontSize = 12.5,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            Children.Add(intro);

            // This flag decides every editable-versus-read-only split below, and Save checks it
            // again before touching hours.
            admin = store.Me is Admin or Owner;
            var identity = Section(Nook.Core.L.T("app.workspace.identity"));
            Children.Add(identity);
            Children.Add(Caption(Nook.Core.L.T("app.workspace.logo")));
            Children.Add(logo = new Image { Width = 72, Height = 72, MaxWidth = 72, MaxHeight = 72 });
#else
        /// <summary>The logo's upload and remove buttons, for GeneralRows.</summary>
        StackPanel LogoButtons()
        {
#endif
            var pick = Button(Nook.Core.L.T("app.workspace.logoUpload"), async (_, _) =>
            {
                var f = await PickFile(Nook.Core.L.T("app.workspace.logo"), "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif");
                if (f is null) return;
                // The handler reads the note field when it is clicked. That field is only assigned
                // further down, which works because clicks cannot happen before the constructor
                // finishes.
                await Run(note, async () =>
                {
                    await using var upload = await f.OpenReadAsync();
                    var won = await store.Api.Upload<WorkspaceEnvelope>(
                        "/workspace/logo", Wid, f.Name, upload, Mime(f.Name));
                    // The workspace the server returns replaces the cached one, so the logo and
                    // swatches reload from the server's state.
                    store.SetWorkspace(won.Workspace);
                    Select("general");
                }, Nook.Core.L.T("app.workspace.logoUpdated"));
            });
            var remove = Button(Nook.Core.L.T("app.common.remove"), async (_, _) =>
            {
                await Run(note, async () =>
                {
                    var won = await store.Api.Delete<WorkspaceEnvelope>("/workspace/logo", Wid);
                    store.SetWorkspace(won.Workspace);
                    Select("general");
                });
            });
            var logoButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            logoButtons.Children.Add(pick);
            logoButtons.Children.Add(remove);
#if GENERAL_PAGE
            Children.Add(logoButtons);
            // Both logo handlers above report into this note, and so do Save, SaveSlug, the member
            // rows and delete.
            Children.Add(note = Note());
            AddSwatches();

            Children.Add(Caption(Nook.Core.L.T("app.workspace.name")));
            Children.Add(name = new TextBox { MinWidth = 280, Text = store.Workspace?.Name ?? "" });

            // The address people type to reach this team.
            Children.Add(Caption(Nook.Core.L.T("app.workspace.address")));
            var addressRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Children.Add(addressRow);
            changeAddr = Note(Nook.Core.L.T("app.workspace.addressChanged"));
            Children.Add(changeAddr);
            problem = Note();
            Children.Add(problem);

            current = store.Workspace?.Slug ?? "";
            if (admin)
            {
                // When the API base already contains "/" plus the slug, the address is implied by
                // where the app points, so the host prefix is left out. An empty slug never counts
                // as a match.
                var onThisTeam = current.Length > 0 && Untrail(store.ApiBase)
                    .Contains("/" + current, StringComparison.OrdinalIgnoreCase);
                if (!onThisTeam)
                    addressRow.Children.Add(new TextBlock
                    {
                        Text = "office.example/",
                        Foreground = Brush("TextMuted"),
                        FontSize = 12.5,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    });
                // The box starts with the saved slug. PreviewSlug compares against current, so the
                // starting value triggers no availability check.
                addressRow.Children.Add(slug = new TextBox { Width = 300, Text = current });
                slug.TextChanged += async (_, _) => await PreviewSlug();
                addressRow.Children.Add(Button(Nook.Core.L.T("app.workspace.addressChange"), async (_, _) => await SaveSlug()));
                changeAddr.Text = Nook.Core.L.T("app.workspace.addressSoon") + " " + current + ".office.example";
            }
            else
            {
                // Read only for everyone but an admin.
                addressRow.Children.Add(new TextBlock
                {
                    Text = current.Length > 0 ? Nook.Core.L.T("app.workspace.addressFull", ("slug", current)) : Nook.Core.L.T("app.workspace.addressSelf"),
                    Foreground = Brush("TextMuted"),
                    FontSize = 12.5,
                });
                // Non-admins see this text in the shared note below the logo buttons.
                note.Text = Nook.Core.L.T("app.workspace.addressAdminOnly");
            }

            if (admin)
            {
                Children.Add(Section(Nook.Core.L.T("app.workspace.hours")));
                Children.Add(hours);
            }
            else
            {
                // Everyone else just sees the hours, theirs to respect.
                var note = Nook.Core.L.T("app.workspace.hoursLocked");
                if (hours.Enabled)
                    note += "  " + Nook.Core.L.T("app.workspace.hoursNow", ("hours", hours.Summary.ToLowerInvariant()));
                Children.Add(new TextBlock
                {
                    Text = note,
                    Foreground = Brush("TextMuted"),
                    FontSize = 13,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            }

            Children.Add(Section(Nook.Core.L.T("app.workspace.people")));
            var rows = new StackPanel { Spacing = 6 };

            var query = new TextBox();
            Children.Add(query);
            query.TextChanged += (_, _) => Redraw();
            // The list is rebuilt from scratch on every keystroke. Names match by the current
            // culture and emails ordinally, both ignoring case.
            Redraw = () =>
            {
                rows.Children.Clear();
                var q = query.Text?.Trim() ?? "";
                // Deactivated people sort after active ones, then everyone sorts by lower-cased
                // name, so "bea" and "Bea" stay together.
                foreach (var u in store.Users.Values
                    .Where(u => q.Length == 0 || u.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        || (u.Email ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.Deactivated == true ? 1 : 0).ThenBy(u => u.Name.ToLowerInvariant()))
                {
                    // Each row gets Redraw so a change to one person can refresh the whole list.
                    rows.Children.Add(PersonRow(u, note, Redraw));
                    rows.Children.Add(Line());
                }
            };
            Children.Add(rows);
            if (store.Me is Admin or Owner)
                Children.Add(new TextBlock
                {
                    Text = "Hide someone from your office with Deactivate.",
                    Foreground = Brush("TextMuted"),
                    FontSize = 12.5,
                });

            // Delete, further down: a destructive act should not sit next to Save.
            if (Me().Role == "Owner")
            {
                Children.Add(RemoveButton(delete: true, async (_, _) =>
                {
                    if (!await Confirm(this, Nook.Core.L.T("app.workspace.delete"),
                        Nook.Core.L.T("app.workspace.deleteText", ("name", store.Workspace?.Name ?? store.ApiHost)), delete: true)) return;
                    await Run(note, async () =>
                    {
                        await store.Api.Delete<OkEnvelope>("/workspace", Wid);
                        // These steps run in order. The workspace is dropped from the trusted set
                        // and flagged as gone before the refresh, so the refresh and the shell
                        // reload see it as deleted.
                        store.UntrustCurrent();
                        store.workspaceGone = true;
                        await store.Refresh();
                        Nook.Ui.Shell.Reload();
                    });
                }));
            }
            Changed?.Invoke();
            Redraw();
        }
        /// <summary>
        /// Starts as a no-op so the query handler can fire safely before the constructor assigns
        /// the real list builder.
        /// </summary>
        Action Redraw = () => { };
#else
            return logoButtons;
        }

        Button Button(string title, EventHandler<RoutedEventArgs> click) { var b = Btn(title, "secondary"); b.Click += click; return b; }
#endif

#if GENERAL_PAGE

        void AddSwatches()
        {
            logo.Source = store.Bitmap("/workspace/logo?size=160", Wid);
            var accent = store.Workspace?.Accent;
            // A missing or invalid stored colour falls back to the theme, so Save always sends a
            // usable accent and sidebar.
            this.accent = Valid(accent) ? accent! : Theme.Current.Accent;
            sidebar = store.Workspace?.Sidebar is { } s && Valid(s) ? s : Theme.Current.SidebarWash;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            for (var i = 0; i < Theme.Current.Colors.Length; i++)
            {
                var cc = Theme.Current.Colors[i];
                var b = new Button
                {
                    Width = 30, Height = 30, Padding = new Thickness(0), CornerRadius = new CornerRadius(15),
                    Background = Brush(cc), BorderBrush = Brush(Nook.Core.L.T("common.divider")), BorderThickness = new Thickness(2),
                };
                // Picking a swatch only changes the field here; the server gets it through Save.
                b.Click += (_, _) => { this.accent = cc; _ = InApp(); };
                row.Children.Add(b);
            }
            Children.Add(Caption(Nook.Core.L.T("app.workspace.accent")));
            Children.Add(row);

            var washes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            for (var i = 0; i < Theme.Current.Sidebars.Length; i++)
            {
                var vv = Theme.Current.Sidebars[i];
                var b = new Button
                {
                    Width = 22, Height = 30, Padding = new Thickness(0), CornerRadius = new CornerRadius(8),
                    Background = Brush(vv), BorderBrush = Brush(Nook.Core.L.T("common.divider")), BorderThickness = new Thickness(2),
                };
                b.Click += (_, _) => { sidebar = vv; _ = InApp(); };
                washes.Children.Add(b);
            }
            Children.Add(Caption(Nook.Core.L.T("app.workspace.sidebar")));
            Children.Add(washes);
        }

#endif

        async Task Save()
        {
            // A blank or all-space name is never sent, and nothing else on the page is saved
            // either.
            if ((name.Text ?? "").Trim().Length == 0) return;
            await Run(note, async () =>
            {
                store.SetWorkspace((await store.Api.Patch<WorkspaceEnvelope>(
                    "/workspace", new { name = name.Text.Trim(), accent, sidebarTheme = sidebar }, Wid)).Workspace);
#if GENERAL_PAGE
                if (admin)
                {
                    // Null means hours are switched off. Hours are written only when they differ
                    // from the stored ones, which avoids a second request on every name or colour
                    // save.
                    var submitted = hours.Enabled ? hours.Range : null;
                    if (!WorkingHours.Same(submitted, store.Workspace?.WorkingHours))
                        await store.SaveWorkspaceHours(submitted);
                }
#endif
            }, Nook.Core.L.T("settings.savedDot"));
        }

        async Task SaveSlug()
        {
            await Run(note, async () =>
            {
                var won = await store.Api.Post<SlugEnvelope>(
                    $"/workspaces/{Wid}/address", new { slug = slug.Text });
                // The slug the server returns is kept, not the typed text, in case the server
                // normalised it.
                current = won.Workspace.Slug;
                store.SetSlug(won.Workspace.Slug);
                On(changeAddr, false);
            }, Nook.Core.L.T("app.workspace.addressChanged"));
        }

        async Task PreviewSlug()
        {
            var typed = slug.Text ?? "";
            // Keeps only a–z, digits and hyphen after lower-casing, capped at 30 characters. For
            // example, "My Team!" becomes "myteam".
            var cleaned = new string(typed.ToLowerInvariant()
                .Where(c => c is >= 'a' and <= 'z' || char.IsDigit(c) || c == '-').Take(30).ToArray());
            // Writing the cleaned text back raises TextChanged again. That second pass finds
            // cleaned equal to typed and does the availability check, so this pass stops here.
            if (cleaned != typed)
            {
                slug.Text = cleaned;
                return;
            }
            // Each keystroke takes a new number. A reply that arrives after a newer keystroke is
            // ignored, so a slow answer for "tea" cannot overwrite the result for "team".
            var this_ = ++check;
            problem.IsVisible = false;
            On(changeAddr, false);
            // An empty slug or an unchanged one is not checked, and both the hint and the problem
            // stay hidden.
            if (cleaned.Length == 0 || cleaned == current) return;
            try
            {
                var result = await store.Api.Get<AddressCheck>(
                    "/workspaces/address?slug=" + cleaned + "&workspace=" + Wid);
                // Only the newest request may change what is shown.
                if (this_ != check) return;
                if (result.Ok == true) On(changeAddr, true);
                else
                {
                    // The server's own reason is preferred; the generic "taken" text is used only
                    // when it gives none.
                    problem.Text = result.Problem ?? Nook.Core.L.T("app.workspace.addressTaken");
                    problem.IsVisible = true;
                }
            }
            catch { /* shown on save instead */ }
        }

        static void On(Control c, bool v) => c.IsVisible = v;
    }
}
