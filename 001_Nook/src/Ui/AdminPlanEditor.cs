using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Plan editor — the standard tiers plus a custom plan on top of them.
///
/// Every custom limit can be left standard, made unlimited, or given a number,
/// and every custom feature can be left standard, switched on or switched off.
/// Removing the custom plan reverts to the plan beneath.
/// </summary>
internal static class AdminPlanEditor
{
    /// <summary>Open the sheet for one workspace. Resolves once it closes.</summary>
    public static async Task Show(AdminWindow admin, Window owner, AdminWorkspace w)
    {
        var b = w.Billing;
        // ShowDialog is modal relative to its owner and keeps us here until the
        // sheet closes — which is what makes this awaitable at all.
        var win = AdminUi.Sheet(owner, L.T("admin.plan.title", ("name", w.Name)),
            560, height: 800);

        bool busy = false;
        var status = new TextBlock { FontSize = 13, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        // One tap → one server write → one reload, serialised so a second
        // click cannot race the first, shared by each save in this sheet.
        async Task Do(Func<Task> f, Action? after = null)
        {
            // Because the flag is checked and set before the first await, a second click on any
            // save in this sheet is dropped while one is running.
            if (busy) return;
            busy = true; status.IsVisible = false;
            try
            {
                await f();
                // after runs only when the write succeeds, and before the reload.
                after?.Invoke();
                status.Text = L.T("common.saved");
                status.Foreground = Pal.Emerald;
                // The reload sits inside the same try, so if Load throws, its message replaces
                // "saved" even though the write already went through.
                await admin.Load();           // refresh the list behind the sheet
            }
            catch (Exception ex)              // surface it rather than failing silently
            {
                status.Text = ex.Message;
                status.Foreground = Pal.Red;
            }
            status.IsVisible = true;
            busy = false;
        }

        var now = new StackPanel { Spacing = 4 };
        now.Children.Add(AdminUi.Text(
            L.T("admin.plan.now", ("plan", L.T("billing.plan." + (b?.Plan ?? "free"))))
                + " · " + L.T("admin.plan.features",
                    ("members", Amount(b?.Features?.Members, "👤")),
                    ("history", Amount(b?.Features?.HistoryDays, "d"))),
            12, FontWeight.Normal, Pal.Gray600, true));

        // Saying nothing while editing would invite charging someone into a
        // test mode. State it rather than make them discover it.
        if (b?.BillingOn != true)
            now.Children.Add(AdminUi.Text(L.T("admin.plan.billingOff"), 12, FontWeight.Normal, AdminUi.AmberText, true));

        // ── Standard plan ─────────────────────────────────────
        var plan = b?.StoredPlan ?? b?.Plan ?? "free";
        var choices = AdminPlans.Choices;
        var pick = new ComboBox
        {
            ItemsSource = choices.Select(AdminPlans.Label).ToList(),
            SelectedIndex = Math.Max(0, Array.IndexOf(choices, plan)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // With no stored trial end, the default is 14 days from today.
        var trialEnd = b?.TrialEndsAt is { } t ? AdminPlans.Local(t).Date : DateTime.Today.AddDays(14);
        var trial = new DateField(L.T("admin.plan.trialEnds"), trialEnd, optional: false,
            min: DateTime.Today)
        {
            IsVisible = plan == "trial",
        };
        // The field cannot be cleared, so a null change is ignored and the last date stays.
        trial.Changed += d => { if (d is { } v) trialEnd = v; };

        pick.SelectionChanged += (_, _) =>
        {
            // A -1 selection leaves the previous plan in place.
            if (pick.SelectedIndex >= 0) plan = choices[pick.SelectedIndex];
            trial.IsVisible = plan == "trial";
        };

        var save = AdminUi.Primary(L.T("admin.plan.save"));
        save.HorizontalAlignment = HorizontalAlignment.Left;
        // Only a trial sends an end date, as the end of the chosen day. Every other plan sends
        // null.
        save.Click += async (_, _) => await Do(() => admin.Api.SetPlan(
            w.Id, plan, plan == "trial" ? AdminPlans.EndOfDay(trialEnd) : null));

        var std = AdminUi.Section(L.T("admin.plan.standard"),
            pick, trial, save,
            AdminUi.Text(L.T("admin.plan.hint"), 12, FontWeight.Normal, Pal.Gray500, true));

        // ── Custom plan ───────────────────────────────────────
        // Applies on top of the plan above. Sits in its own panel because the
        // custom sheet's "save" has to mean exactly one thing.
        var custom = AdminCustomPlan.From(b?.Custom);
        bool hasSaved = custom != null;

        var customHost = new Border();

        void RenderCustom()
        {
            var sec = new StackPanel { Spacing = 12 };

            if (custom is null)
            {
                var add = AdminUi.Secondary(L.T("admin.custom.add"), "plus");
                add.HorizontalAlignment = HorizontalAlignment.Left;
                // This creates the plan in memory only. hasSaved stays false, so no remove button
                // appears until the first successful save.
                add.Click += (_, _) => { custom = new AdminCustomPlan(); RenderCustom(); };
                sec.Children.Add(add);
                customHost.Child = sec;
                return;
            }

            // Handlers capture this instance, so they keep editing it even after custom is later
            // reassigned. Every render after a save or remove rebuilds them against the current
            // object.
            var c = custom;

            var name = new TextBox { Text = c.Name, PlaceholderText = L.T("admin.custom.namePlaceholder") };
            var price = new TextBox { Text = c.PriceNote ?? "", PlaceholderText = L.T("admin.custom.priceNotePlaceholder") };

            var customSave = AdminUi.Primary(L.T("admin.custom.save"));
            // A name that is empty or whitespace-only blocks saving. The same check reruns on
            // every keystroke below.
            customSave.IsEnabled = c.Name.Trim() != "";

            name.TextChanged += (_, _) => { c.Name = name.Text ?? ""; customSave.IsEnabled = c.Name.Trim() != ""; };
            // A whitespace-only price note is stored as null rather than as blanks.
            price.TextChanged += (_, _) => c.PriceNote = string.IsNullOrWhiteSpace(price.Text) ? null : price.Text;

            sec.Children.Add(new StackPanel { Spacing = 4, Children =
            {
                AdminUi.Text(L.T("admin.custom.name"), 12, FontWeight.SemiBold, Pal.Gray700, false),
                name,
            }});
            sec.Children.Add(new StackPanel { Spacing = 4, Children =
            {
                AdminUi.Text(L.T("admin.custom.priceNote"), 12, FontWeight.SemiBold, Pal.Gray700, false),
                price,
            }});

            // Member cap + history both get the three-way pick.
            sec.Children.Add(LimitRow(L.T("admin.custom.members"),
                () => c.MembersMode, m => c.MembersMode = m,
                () => c.Members, n => c.Members = n));
            sec.Children.Add(LimitRow(L.T("admin.custom.history"),
                () => c.HistoryMode, m => c.HistoryMode = m,
                () => c.HistoryDays, n => c.HistoryDays = n));

            // The features are booleans: standard / on / off.
            sec.Children.Add(TriRow(L.T("admin.custom.groupCalls"),
                () => c.GroupCalls, v => c.GroupCalls = v));
            sec.Children.Add(TriRow(L.T("admin.custom.mailCalendar"),
                () => c.MailCalendar, v => c.MailCalendar = v));
            sec.Children.Add(TriRow(L.T("admin.custom.import"),
                () => c.Import, v => c.Import = v));
            sec.Children.Add(TriRow(L.T("admin.custom.bots"),
                () => c.Bots, v => c.Bots = v));

            // Optional expiry.
            var expires = new DateField(L.T("admin.custom.expires"),
                c.ExpiresAt is { } e ? AdminPlans.Local(e).Date : null,
                optional: true, min: DateTime.Today);
            // Clearing the date sets no expiry (null). A chosen date is stored as the end of that
            // local day, so the plan lasts through it.
            expires.Changed += d => c.ExpiresAt = d is { } d2 ? AdminPlans.EndOfDay(d2) : null;
            sec.Children.Add(expires);

            var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            if (hasSaved)
            {
                var remove = AdminUi.Small(L.T("admin.custom.remove"), true);
                remove.Padding = new Thickness(14, 8);
                remove.CornerRadius = new CornerRadius(10);
                remove.Click += async (_, _) =>
                {
                    // The confirmation prefers the saved custom name, since unsaved edits to the
                    // name box may differ from what is being removed.
                    if (!await Dialogs.Confirm(win,
                        L.T("admin.custom.removeConfirm", ("name", b?.CustomName ?? c.Name)),
                        L.T("admin.custom.remove"), danger: true)) return;
                    // On success the sheet drops back to the "add" state, because the server no
                    // longer has a custom plan.
                    await Do(() => admin.Api.SetCustomPlan(w.Id, null),
                             after: () => { custom = null; hasSaved = false; RenderCustom(); });
                };
                actions.Children.Add(remove);
            }

            // After a successful save, re-rendering with hasSaved set is what brings in the remove
            // button.
            customSave.Click += async (_, _) => await Do(
                () => admin.Api.SetCustomPlan(w.Id, c),
                after: () => { hasSaved = true; RenderCustom(); });

            Grid.SetColumn(customSave, 2);
            actions.Children.Add(customSave);
            sec.Children.Add(actions);

            customHost.Child = sec;
        }

        RenderCustom();

        var sec2 = AdminUi.Section(L.T("admin.custom.title"),
            AdminUi.Text(L.T("admin.custom.hint"), 12, FontWeight.Normal, Pal.Gray500, true),
            customHost);

        var done = AdminUi.Secondary(L.T("common.done"));
        done.HorizontalAlignment = HorizontalAlignment.Right;
        done.Click += (_, _) => win.Close();

        // A modal that grows past the screen pushes Done out of reach. The
        // scroll viewer is what gives it a bottom to be reachable from.
        win.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24, 22),
                Spacing = 18,
                Children =
                {
                    AdminUi.Text(L.T("admin.plan.title", ("name", w.Name)), 18, FontWeight.Bold, Pal.Gray900, true),
                    new Border
                    {
                        Background = Pal.Gray50, CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(12, 10), Child = now,
                    },
                    status,
                    std,
                    new Border { Height = 1, Background = Pal.Gray100 },
                    sec2,
                    done,
                },
            },
        };

        // The method resumes only after the sheet closes, so the caller's await covers the whole
        // editing session.
        await win.ShowDialog(owner);
    }

    /// "3 👤" / "unlimited" — a number with its unit, or unlimited when there is none.
    internal static string Amount(int? v, string unit) => v is { } n ? $"{n} {unit}" : L.T("admin.custom.unlimited");

    /// One row: a label, the three way pick, and — when it is a number — the
    /// number itself. The number is kept when the pick moves away, so switching
    /// back does not lose what was typed.
    internal static Control LimitRow(string label,
        Func<LimitMode> getMode, Action<LimitMode> setMode,
        Func<int> getN, Action<int> setN)
    {
        var pick = new ComboBox
        {
            ItemsSource = new[] { L.T("admin.custom.standard"), L.T("admin.custom.unlimited"), L.T("admin.custom.limit") },
            SelectedIndex = (int)getMode(),
            Width = 150,
        };

        var number = new NumericUpDown
        {
            Minimum = 1, Maximum = 100_000, Increment = 1, FormatString = "0",
            Value = getN(), Width = 130,
            IsVisible = getMode() == LimitMode.Number,
        };
        // Value is a nullable decimal. An emptied field falls back to 1, and anything below 1 is
        // raised to 1, so the stored limit is never below 1.
        number.ValueChanged += (_, _) => setN((int)Math.Max(1, number.Value ?? 1));

        pick.SelectionChanged += (_, _) =>
        {
            // A cleared pick reports index -1; clamping maps it to the first entry, Standard. The
            // cast relies on LimitMode's order matching the three labels above (Standard,
            // Unlimited, Number), the same mapping used for SelectedIndex when the row is built.
            var m = (LimitMode)Math.Max(0, pick.SelectedIndex);
            setMode(m);
            // Pre-filling on the switch (not on render) means the field only
            // ever shows a real number, and opening the sheet never writes one.
            if (m == LimitMode.Number && getN() < 1) { setN(10); number.Value = 10; }
            number.IsVisible = m == LimitMode.Number;
        };

        return AdminPlanEditor.Row(label, new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Children = { number, pick },
        });
    }

    /// One row for a boolean that has three states.
    internal static Control TriRow(string label,
        Func<bool?> get, Action<bool?> set)
    {
        bool? cur = get();
        var box = new ComboBox
        {
            ItemsSource = new[] { L.T("admin.custom.standard"), L.T("admin.custom.on"), L.T("admin.custom.off") },
            SelectedIndex = cur is null ? 0 : cur == true ? 1 : 2,
            Width = 150,
        };
        // Index 1 is on and 2 is off. Anything else, including -1 for a cleared box, means
        // standard (null). The order must match the labels in ItemsSource.
        box.SelectionChanged += (_, _) => set(box.SelectedIndex switch { 1 => true, 2 => false, _ => null });

        return AdminPlanEditor.Row(label, box);
    }

    /// One editable row: a label on the left, whatever controls the value on the
    /// right. Every plan row goes through here so the sheet keeps one layout.
    internal static Control Row(string label, Control c)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var l = AdminUi.Text(label, 13, FontWeight.Normal, Pal.Gray700, true);
        // The control goes in the Auto column so the label takes the remaining width.
        Grid.SetColumn(c, 1);
        g.Children.Add(l);
        g.Children.Add(c);
        return g;
    }
}
