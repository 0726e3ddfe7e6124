using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// One workspace, fully: everything the admin API says about it in one place —
/// plan, owner, people, messages, files, and the actions that belong to it.
/// Health on its own would just repeat the list; this is the page you land on
/// when somebody is stuck and asks what's going on.
/// </summary>
internal static class AdminDetail
{
    public static async Task Show(AdminWindow admin, string id)
    {
        // Nothing opens for an id the admin window doesn't know.
        if (admin.Workspace(id) is not { } w) return;
        var win = AdminUi.Sheet(admin, w.Name, 640, 760);
        win.Background = Pal.Gray50;

        void Draw()
        {
            // Re-take it each time — the body is rebuilt after every change.
            if (admin.Workspace(id) is not { } w) { win.Close(); return; }
            win.Title = w.Name;
            var col = new StackPanel { Spacing = 18, Margin = new Thickness(24, 22) };

            // The name is the page — bigger than a heading.
            var name = new WrapPanel();
            name.Children.Add(new TextBlock {
                Text = w.Name, FontSize = 20, FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray900, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            foreach (var t in AdminUi.Tags(w))
            {
                t.Margin = new Thickness(0, 0, 6, 0);
                name.Children.Add(t);
            }
            col.Children.Add(new StackPanel { Spacing = 2, Children = {
                name,
                AdminUi.Text("/" + (w.Slug ?? "w/" + w.Id), 13, FontWeight.Normal, color: Pal.Gray500),
            }});

            // Who it belongs to and what's in it.
            var facts = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -8, -8) };
            // The owner's email falls back to CreatedBy when there is no owner or no email.
            facts.Children.Add(Fact(L.T("admin.col.owner"), w.Owner?.Name ?? "–", w.Owner?.Email ?? w.CreatedBy));
            // The not-joined line only appears when there is at least one; zero or null leaves the
            // tile with no sub line.
            facts.Children.Add(Fact(L.T("admin.col.members"), w.Members?.ToString("N0", L.Culture) ?? "–",
                w.NotJoined is > 0 ? L.T("admin.notJoined", ("count", w.NotJoined.Value)) : null));
            facts.Children.Add(Fact(L.T("admin.col.guests"), w.Guests?.ToString("N0", L.Culture) ?? "–"));
            facts.Children.Add(Fact(L.T("admin.stat.messages"),
                w.Messages?.ToString("N0", L.Culture) ?? "–",
                L.T("admin.health.lastMessage", ("time", Health.Ago(w.LastMessageAt)))));
            // A null file count shows as 0 rather than a dash, unlike the other counts.
            facts.Children.Add(Fact(L.T("admin.col.files"), w.Files.GetValueOrDefault().ToString("N0", L.Culture), Health.Bytes(w.FileBytes)));
            facts.Children.Add(Fact(L.T("admin.col.created"), w.CreatedAt is { } c ? AdminPlans.Day(c) : "–"));
            col.Children.Add(facts);

            var planBody = new StackPanel { Spacing = 6 };
            if (Health.Pill(w) is { } lamp)
                planBody.Children.Add(AdminUi.Pill(lamp.Text, lamp.Ink, lamp.Bg)
                    .With(p => p.HorizontalAlignment = HorizontalAlignment.Left));

            // What the workspace can do right now (docs/SPEC-LIMITS.md). A
            // trial end and a manual free-period shadow the real plan, so both
            // are said out loud — that's the point of having them separate.
            if (w.Billing is { } bill)
            {
                if (bill.Plan == "trial" && bill.TrialEndsAt is { } ends)
                    planBody.Children.Add(AdminUi.Text(
                        L.T("admin.plan.trialUntil", ("date", AdminPlans.Day(ends))),
                        13, FontWeight.Normal, color: Pal.Gray500));
                // A manual free-period overrides the plan outright, so say so —
                // without this the plan summary above would still be true and
                // the owner would stay blocked with the admin none the wiser.
                if (!string.IsNullOrEmpty(bill.CustomName))
                    planBody.Children.Add(AdminUi.Text(
                        L.T("billing.plan." + bill.Plan) + " · " + bill.CustomName + (bill.CustomExpiresAt is { } until ? " · " + L.T("admin.plan.until", ("date", AdminPlans.Day(until))) : ""),
                        13, FontWeight.Normal, color: Pal.Gray700, wrap: true));

                // A subscription that isn't purely a label explains itself
                // (docs/SPEC-BILLING.md) — an admin changing the plan wants to
                // know whether they'd be fighting Polar to do it.
                if (bill.Subscription is { } sub)
                    planBody.Children.Add(AdminUi.Text(
                        L.T("admin.plan.subscription", ("status", sub.Status ?? ""), ("count", sub.Quantity ?? 0)),
                        13, FontWeight.Normal, color: Pal.Gray500));
            }
            if (w.DeletedAt is null)
                planBody.Children.Add(AdminUi.Secondary(L.T("admin.menu.changePlan"))
                    .With(b => { b.HorizontalAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 4, 0, 0); })
                    .WithClick(() => admin.PlanEditor(w, win)));
            col.Children.Add(AdminUi.Card(AdminUi.Section(
                L.T("admin.col.plan"), planBody), new Thickness(18)));

            // What can be done. Everything here is reversible except removing
            // the workspace itself, and that one is said plainly.
            if (w.DeletedAt is null)
            {
                var actions = new WrapPanel();
                // Adds the button to the wrap panel with trailing spacing and hands it back so the
                // click can be wired inline.
                Button Act(Button b) { b.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(b); return b; }
                // Each pair shows exactly one of its two buttons: reactivate or suspend depending
                // on SuspendedAt, reopen or close depending on ClosedAt.
                if (w.SuspendedAt is not null)
                    Act(AdminUi.Small(L.T("admin.reactivate"), false)).Click += (_, _) => admin.Reactivate(w, win);
                else
                    Act(AdminUi.Small(L.T("admin.suspend"), true)).Click += (_, _) =>
                        admin.WorkspaceAct(win, w, "suspend", L.T("admin.suspendConfirm", ("name", w.Name)), L.T("admin.suspend"), true);
                if (w.ClosedAt is not null)
                    Act(AdminUi.Small(L.T("admin.reopen"), false)).Click += (_, _) =>
                        admin.WorkspaceAct(win, w, "reopen", L.T("admin.reopenConfirm", ("name", w.Name)), L.T("admin.reopen"), false);
                else
                    Act(AdminUi.Small(L.T("common.close"), true)).Click += (_, _) =>
                        admin.WorkspaceAct(win, w, "close", L.T("admin.closeConfirm", ("name", w.Name)), L.T("common.close"), true);
                // Delete is always offered on a live workspace, regardless of suspended or closed
                // state.
                Act(AdminUi.Small(L.T("admin.delete.confirm"), true)).Click += (_, _) => admin.DeleteWorkspace(w, win);
                col.Children.Add(AdminUi.Card(
                    AdminUi.Section(L.T("admin.audit.action"), actions), new Thickness(18, 18, 18, 10)));
            }

            // People — in the order somebody would look for them.
            var people = new StackPanel { Spacing = 0 };
            // Roles missing from this table, and a null role, sort after guests at 9; within one
            // rank, people sort by name ignoring case in the current culture.
            var order = new Dictionary<string, int> { ["owner"] = 0, ["admin"] = 1, ["manager"] = 2, ["member"] = 3, ["guest"] = 4 };
            // Only accounts that list this workspace among their memberships appear; each is
            // paired with its membership so the role and deactivated flag come from this
            // workspace, not another.
            var here = admin.Accounts
                .Select(a => (a, m: a.Workspaces.FirstOrDefault(m => m.Id == w.Id)))
                .Where(x => x.m is not null)
                .OrderBy(x => order.GetValueOrDefault(x.m!.Role ?? "", 9)).ThenBy(x => x.a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var (a, m) in here)
            {
                var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(0, 6) };
                row.Children.Add(AdminUi.Initial(a.Name, 28));
                row.Children.Add(new StackPanel {
                    Spacing = 1, Margin = new(10, 0),
                    Children = { AdminUi.Text(a.Name, 13, FontWeight.Medium, Pal.Gray900), AdminUi.Text(a.Email, 12, FontWeight.Normal, color: Pal.Gray500) },
                }.With(p => Grid.SetColumn(p, 1)));
                // A null Deactivated is shown as active.
                row.Children.Add(AdminWindow.RoleBadge(m!.Role, m.Deactivated ?? false).With(p => Grid.SetColumn(p, 2)));
                people.Children.Add(row);
            }
            // An empty list still gets a dash so the card isn't a bare heading.
            if (here.Count == 0)
                people.Children.Add(AdminUi.Text("–", 13, FontWeight.Normal, color: Pal.Gray400));
            col.Children.Add(AdminUi.Card(AdminUi.Section(
                L.T("admin.detail.people"), people), new Thickness(18)));

            var done = AdminUi.Primary(L.T("common.done")).With(b => b.HorizontalAlignment = HorizontalAlignment.Right);
            done.Click += (_, _) => win.Close();
            col.Children.Add(done);

            win.Content = new ScrollViewer { Content = col };
        }
        Draw();
        // Redraw on every reload so the sheet never shows stale state; the handler is removed on
        // close below, otherwise the closed window's Draw would keep running on each reload and
        // hold the sheet alive.
        admin.Reloaded += Draw;
        win.Closed += (_, _) => admin.Reloaded -= Draw;
        await win.ShowDialog(admin);
    }

    /// <summary>
    /// A labelled figure tile; the optional sub line is left out entirely when null, so tiles
    /// without one are shorter.
    /// </summary>
    internal static Control Fact(string label, string value, string? sub = null)
    {
        var stack = new StackPanel { Spacing = 2, Margin = new Thickness(14, 12) };
        stack.Children.Add(AdminUi.Text(label, 11, FontWeight.SemiBold, Pal.Gray500));
        stack.Children.Add(AdminUi.Text(value, 15, FontWeight.SemiBold, Pal.Gray900));
        if (sub is not null) stack.Children.Add(AdminUi.Text(sub, 12, FontWeight.Normal, color: Pal.Gray500));
        return new Border {
            Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new(1),
            CornerRadius = new(12), Margin = new(0, 0, 8, 8), Child = stack,
        };
    }
}
