using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    private sealed partial class Page
    {
        // The public join page's state, drawn by Show and saved by WorkspaceAdmin.PublicJoin; PublicLink
        // makes the controls afresh on each visit.
        PublicJoin? cfg;
        bool busy;
        ToggleSwitch toggle;
        string role = "member";
        HashSet<int> picked = [];
        TextBox desc, rules;
        Panel _body;

#if JOIN_LINK // repeats InvitePeople's join link and invite list (Invite.Kind exists nowhere); nothing starts it
        /// <summary>
        /// Rebuilds both the join-link row and the open-invite list from one fetch of all invites.
        /// Every button here calls this again after its action, so the screen always shows a fresh
        /// server list rather than a locally patched one.
        /// </summary>
        private async Task NoteJoinAsync()
        {
            List<Invite> all;
            // A failed fetch is treated as "no invites": the screen then offers to turn the join
            // link on instead of showing an error.
            try { all = await store.Invites(); }
            catch { all = []; }
            // Only the first invite of kind "link" is treated as the shareable join link; any
            // other "link" invites fall through to the open-invite list below.
            var link = all.FirstOrDefault(i => i.Kind == "link");
            _join.Children.Clear();
            if (link != null)
            {
                var field = new Border
                {
                    Background = Pal.Gray50, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 0), Height = 32,
                    Child = new TextBlock
                    {
                        Text = link.Url, FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"), FontSize = 13, Foreground = Pal.Gray700,
                        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                };
                var copy = Btn(L.T("common.copy"), "secondary");
                copy.Click += async (_, _) => { await Dialogs.Copy(win, link.Url); Say(_note, L.T("app.workspace.linkCopied")); };
                var reset = Btn(L.T("modals.invite.reset"), "secondary");
                // Reset is revoke-then-create, so a failure between the two leaves the link turned
                // off. Errors are swallowed and the refresh shows whatever state the server ended
                // up in.
                reset.Click += async (_, _) => { try { await store.RevokeInvite(link.Token); await store.CreateInvite("member", null, null, true); } catch { } _ = NoteJoinAsync(); };
                var off = Btn(L.T("modals.invite.turnOff"), "danger");
                off.Click += async (_, _) => { try { await store.RevokeInvite(link.Token); } catch { } _ = NoteJoinAsync(); };
                var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0) };
                right.Children.Add(copy); right.Children.Add(reset); right.Children.Add(off);
                var row = new DockPanel();
                DockPanel.SetDock(right, Dock.Right);
                row.Children.Add(right);
                row.Children.Add(field);
                _join.Children.Add(row);
            }
            else
            {
                var b = Btn(L.T("app.workspace.turnOnJoinLink"), "secondary");
                b.Click += async (_, _) => { try { await store.CreateInvite("member", null, null, true); } catch { } _ = NoteJoinAsync(); };
                _join.Children.Add(b);
            }

            _open.Children.Clear();
            // Compares tokens rather than kinds, so when there is no join link (link is null)
            // every invite is listed here.
            var others = all.Where(i => i.Token != link?.Token).ToList();
            if (others.Count == 0)
            {
                _open.Children.Add(new TextBlock
                {
                    Text = L.T("app.workspace.noOpenInvites"), FontSize = 14, Foreground = Pal.Gray500,
                });
            }
            foreach (var i in others)
            {
                var details = new List<string> { i.Role == "guest" ? L.T("modals.role.guest") : L.T("modals.invite.member") };
                // ExpiresAt is Unix milliseconds shown as a local date; for example, 1700000000000
                // is 14 Nov 2023 (UTC), and it may fall on a different day locally.
                details.Add(L.T("app.workspace.expires", ("date", L.Date(DateTimeOffset.FromUnixTimeMilliseconds(i.ExpiresAt).LocalDateTime, "d MMM yyyy"))));
                // A use count of zero is left out instead of being shown as "used 0".
                if (i.Uses > 0) details.Add(L.T("app.workspace.used", ("count", i.Uses)));
                var copy = Btn(L.T("modals.invite.copyLink"), "secondary");
                copy.Click += async (_, _) => { await Dialogs.Copy(win, i.Url); Say(_note, L.T("app.workspace.linkCopied")); };
                var revoke = Btn(L.T("modals.invite.revoke"), "danger");
                revoke.Click += async (_, _) => { try { await store.RevokeInvite(i.Token); } catch { } _ = NoteJoinAsync(); };
                _open.Children.Add(new Border
                {
                    Padding = new Thickness(0, 6),
                    Child = Row(new StackPanel
                    {
                        Spacing = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                // An invite with no email is an open one, labelled "anyone".
                                Text = string.IsNullOrEmpty(i.Email) ? L.T("modals.invite.anyone") : i.Email,
                                FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900,
                            },
                            new TextBlock
                            {
                                Text = string.Join(" · ", details), FontSize = 12, Foreground = Pal.Gray500,
                            },
                        },
                    }, new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { copy, revoke },
                    }),
                });
                // A divider follows every row, including the last.
                _open.Children.Add(Line());
            }
        }
#endif

        /// <summary>URL field + open/reset, values in whichever state the server says.</summary>
        private void Show()
        {
            // Redraws the whole page from the current fields (cfg, role, picked). Every selection
            // click calls this again, so all state has to live in those fields, not in controls
            // created here. The toggle, desc, rules and note controls are reused across redraws,
            // so typed text survives them.
            _body.Children.Clear();
            _body.Children.Add(toggle);
            // While the page is off or its config has not loaded, only the toggle and note are
            // shown.
            if (cfg == null || !cfg.Enabled) { _body.Children.Add(note); return; }

            var link = cfg.Url ?? "";
            var field = new Border
            {
                Background = Pal.Gray50, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 0), Height = 32,
                Child = new TextBlock
                {
                    Text = link, FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"), FontSize = 13, Foreground = Pal.Gray700,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            var copy = Btn(L.T("common.copy"), "secondary");
            copy.Click += async (_, _) => { await Dialogs.Copy(win, link); Say(note, L.T("app.workspace.linkCopied")); };
            var open2 = Btn(L.T("publicJoin.openPage"), "secondary");
            // new Uri throws on an empty or relative string, and cfg.Url falls back to "" above.
            open2.Click += (_, _) => Open(link);
            var reset = Btn(L.T("publicJoin.reset"), "secondary");
            // Reset replaces cfg with the server's reply, so the new URL shows after the redraw.
            // Run keeps the old cfg on a failure and shows the reason in the note.
            reset.Click += async (_, _) => { await Run(note, async () => cfg = await store.ResetPublicJoin()); Show(); };
            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0),
                Children = { copy, open2, reset },
            };
            DockPanel.SetDock(right, Dock.Right);
            var urlRow = new DockPanel();
            urlRow.Children.Add(right);
            urlRow.Children.Add(field);
            _body.Children.Add(urlRow);

            // role
            var roleRow = new UniformGrid { Rows = 1, Width = 340, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var (v, label) in new[] { ("member", L.T("modals.invite.member")), ("guest", L.T("modals.role.guest")) })
            {
                var sel = v == role;
                var b = new Button
                {
                    Content = new TextBlock { Text = label, FontSize = 13, TextAlignment = TextAlignment.Center, Foreground = sel ? Pal.AccentText : Pal.Gray700, FontWeight = sel ? FontWeight.SemiBold : FontWeight.Regular },
                    Background = sel ? Pal.AccentSoft : Pal.Surface,
                    BorderBrush = sel ? Pal.Accent : Pal.Gray200, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 8),
                    Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                // A per-iteration copy of the value for the click handler.
                var val = v;
                // The role choice stays local until Save; it is not sent on click.
                b.Click += (_, _) => { role = val; Show(); };
                roleRow.Children.Add(b);
            }
            _body.Children.Add(new StackPanel { Spacing = 6, Children = { Section(L.T("publicJoin.role")), roleRow } });

            // channels
            var chRow = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left };
            // Direct messages can't be starting channels. Channels are sorted by name so the chip
            // order stays stable between redraws.
            foreach (var c in store.Channels.Values.Where(c => !c.IsDM).OrderBy(c => c.Name))
            {
                var on = picked.Contains(c.Id);
                var b = new Button
                {
                    Content = new TextBlock { Text = (c.Kind == "private" ? "🔒 " : "# ") + c.Name, FontSize = 13, Foreground = on ? Brushes.White : Pal.Gray800 },
                    Background = on ? Pal.Accent : Pal.Surface,
                    BorderBrush = on ? Pal.Accent : Pal.Gray300, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                };
                var id = c.Id;
                // Toggles membership: Remove returns false when the id was absent, and then it is
                // added.
                b.Click += (_, _) => { if (!picked.Remove(id)) picked.Add(id); Show(); };
                chRow.Children.Add(b);
            }
            var chBox = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Section(L.T("publicJoin.channels")),
                    new TextBlock { Text = L.T("publicJoin.channelsHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                    chRow,
                },
            };
            // Guests need at least one starting channel. The warning and the Save state below
            // share this one rule.
            if (role == "guest" && picked.Count == 0)
                chBox.Children.Add(new TextBlock { Text = L.T("publicJoin.guestNeedsChannel"), FontSize = 12, Foreground = Pal.Red });
            _body.Children.Add(chBox);

            // description + rules; the reused boxes leave the last redraw's panels first
            (desc.Parent as Panel)?.Children.Remove(desc);
            (rules.Parent as Panel)?.Children.Remove(rules);
            _body.Children.Add(new StackPanel { Spacing = 6, Children = { Section(L.T("publicJoin.description")), desc } });
            _body.Children.Add(new StackPanel { Spacing = 6, Children = { Section(L.T("publicJoin.rules")), rules } });
            var save = Btn(L.T("common.save"), "primary");
            // Captured once per redraw; the picked set cannot change without another redraw,
            // because every chip click calls Show.
            var guestOk = role != "guest" || picked.Count > 0;
            On(save, guestOk);
            save.Click += async (_, _) =>
            {
                // Guards the handler as well as the disabled button, in case a click arrives
                // anyway.
                if (!guestOk) return;
                // Sends the picked channel ids as a list and null text boxes as "". The reply
                // becomes the new cfg, so the view shows what the server stored. A failure keeps
                // the edits on screen and shows the reason in the note; a success clears it.
                try { cfg = await store.UpdatePublicJoin(new { role, channels = picked.ToList(), description = desc.Text ?? "", rules = rules.Text ?? "" }); note.IsVisible = false; }
                catch (Exception e) { Say(note, e.Message, true); return; }
                // The toggle is reloaded as well, since the saved config may change its state.
                RenderPublicJoin();
                Show();
            };
            _body.Children.Add(save);
            _body.Children.Add(new TextBlock
            {
                Text = L.T("publicJoin.seatsHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap,
            });
            _body.Children.Add(note);
        }
    }
}
