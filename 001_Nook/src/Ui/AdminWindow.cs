/*
 * Admin dashboard hosted in a sheet. Show builds the control and starts Load, which fetches the
 * overview through AdminApi and calls Render; Render rebuilds the whole body from the last data,
 * error flags and view fields (tab, grouped, filters, wide). DrawTable swaps only the table inside
 * the reusable tableHost, so typing in the search box or changing a filter leaves the rest of the
 * view in place. Each workspace or account action asks for confirmation, calls the API, then
 * reloads. The search box, tableHost and any notice live across renders and are detached before
 * each rebuild so they can be placed in the new tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Admin overview shown in a sheet over the main view.</summary>
public class AdminWindow : UserControl
{
    /// <summary>
    /// Most recently shown instance; the Closed handler in Show clears it only if it still points
    /// at the same instance, so an older sheet closing does not clear a newer one.
    /// </summary>
    static AdminWindow? current;

    /// <summary>
    /// Lets this control be passed wherever a Window is expected (Dialogs.Confirm(this, …),
    /// WorkspaceMenu(w, this)); resolves to the sheet's owner window, else the control's TopLevel
    /// cast to Window.
    /// </summary>
    public static implicit operator Window?(AdminWindow a) =>
        a.sheet?.Owner ?? (Window?)TopLevel.GetTopLevel(a);

    /// <summary>
    /// Set by Show right after construction; null means Close and StorageProvider do nothing.
    /// </summary>
    Sheet? sheet;
    readonly Store store;
    /// <summary>
    /// Last successful overview; null until the first load succeeds, and kept when a later load
    /// fails.
    /// </summary>
    AdminOverview? data;
    string? loadError;
    /// <summary>
    /// Set by a failure whose message contains "401"; Render checks it before loadError, so it wins
    /// when both are set.
    /// </summary>
    bool notFound;
    /// <summary>
    /// Persistent banner built by ShowNotice; Render re-inserts it on every rebuild until it is
    /// dismissed.
    /// </summary>
    Control? notice;
    /// <summary>
    /// One of "workspaces", "accounts" or "audit"; DrawTable treats any other value as
    /// "workspaces".
    /// </summary>
    string tab = "workspaces";
    /// <summary>
    /// Only affects the accounts tab: true groups accounts under each workspace, false lists each
    /// account once.
    /// </summary>
    bool grouped = true;
    /// <summary>
    /// Passed to Health.Matches; "all" in both means no filtering, and PaintFilter highlights the
    /// button otherwise.
    /// </summary>
    string planFilter = "all", statusFilter = "all";
    /// <summary>
    /// Single instance moved between renders, so its text survives tab switches and reloads.
    /// </summary>
    readonly TextBox search;
    /// <summary>
    /// Chooses the side-by-side layout in Render; flipped only when the width crosses 1060.
    /// </summary>
    bool wide = true;
    Button? filterButton;
    IStorageProvider? StorageProvider => sheet?.Owner?.StorageProvider;
    public event System.Action? Reloaded;
    /// <summary>
    /// Sort rank for roles in the grouped accounts view; roles missing here sort as 9, after guest,
    /// and RoleBadge shows them unlocalized.
    /// </summary>
    static readonly Dictionary<string, int> RoleOrder = new()
    {
        ["owner"] = 0, ["admin"] = 1, ["manager"] = 2, ["member"] = 3, ["guest"] = 4
    };
    /// <summary>
    /// Grid column specs shared by each header row and its data rows so the columns line up; the
    /// workspaces table ends in a fixed 48-pixel column for the menu button.
    /// </summary>
    const string WsCols = "2.2*,2.3*,1*,1.6*,1.5*,1.1*,48";
    const string AcCols = "2.4*,2*,1.1*,1.1*,Auto";
    const string AuCols = "1.3*,1.6*,2.4*,2*";
    /// <summary>
    /// body holds the scrollable page; tableHost holds the current table and is reattached on every
    /// Render.
    /// </summary>
    readonly Border body = new(), tableHost = new();

    /// <summary>
    /// Does nothing when no MainView is found or ShowPanel returns no sheet. The sheet is assigned
    /// before Load runs, because Close, StorageProvider and the Window conversion all go through
    /// it.
    /// </summary>
    public static void Show(Control from, Store store)
    {
        if (MainView.Of(from)?.ShowPanel(false, 940, 680) is not { } sheet) return;
        var w = new AdminWindow(store) { sheet = sheet };
        current = w;
        sheet.Closed += () => { if (ReferenceEquals(current, w)) current = null; };
        sheet.Content = w;
        // Fire-and-forget: the sheet shows the constructor's loading text until the first Load
        // calls Render.
        _ = w.Load();
    }

    void Close() => sheet?.Close();

    /// <summary>
    /// Builds the persistent chrome (header, scroll viewer, search box); the data-driven body comes
    /// later from Render.
    /// </summary>
    AdminWindow(Store store)
    {
        this.store = store;
        Background = Pal.Gray50;
        // The search styles go into this control's own Styles, so they apply to the search box
        // wherever it is placed inside this view.
        SearchStyles(Styles);

        search = new TextBox
        {
            Classes = { "adminSearch" },
            FontSize = 13,
            MinHeight = 38,
            Padding = new Thickness(6, 8, 12, 8),
            InnerLeftContent = new Border
            {
                Padding = new Thickness(12, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icons.Get("search", 15, Pal.Gray400, 2)
            }
        };
        // Only the table is redrawn on each keystroke; the bar that holds the search box is not
        // rebuilt.
        search.TextChanged += (_, _) => DrawTable();

        var head = Header();
        DockPanel.SetDock(head, Dock.Top);
        var root = new DockPanel { Children = { head, new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = body
        } } };
        Content = root;
        body.Child = new TextBlock { Text = L.T("common.loading"), Foreground = Pal.Gray500, Margin = new Thickness(32) };

        // Re-renders only when the width crosses 1060 in either direction: going from 1100 to 1080
        // does nothing, going from 1080 to 1000 switches to the stacked layout.
        SizeChanged += (_, e) =>
        {
            var on = e.NewSize.Width >= 1060;
            if (on == wide) return;
            wide = on; Render();
        };
    }

    /// <summary>Background, border and radius of the search field in its normal, hover and focus states.</summary>
    internal static void SearchStyles(Avalonia.Styling.Styles styles)
    {
        // All three selectors style the Border inside the TextBox template, which draws the
        // field's background and frame. Hover only darkens the border; focus switches to the
        // surface background with a 1.5 accent border.
        styles.Add(Form(x => x.OfType<TextBox>().Class("adminSearch").Template().OfType<Border>(),
            Pal.Gray50, Pal.Gray200, 1));
        styles.Add(Form(x => x.OfType<TextBox>().Class("adminSearch").Class(":pointerover").Template().OfType<Border>(),
            Pal.Gray50, Pal.Gray300, 1));
        styles.Add(Form(x => x.OfType<TextBox>().Class("adminSearch").Class(":focus").Template().OfType<Border>(),
            Pal.Surface, Pal.Accent, 1.5));
    }

    /// <summary>
    /// Builds one style that sets background, border brush, uniform border thickness and a fixed
    /// corner radius of 10 on whatever Border the selector matches.
    /// </summary>
    internal static Style Form(Func<Selector, Selector> sel, IBrush bg, IBrush border, double thick)
    {
        var s = new Style(sel);
        s.Setters.Add(new Setter(Border.BackgroundProperty, bg));
        s.Setters.Add(new Setter(Border.BorderBrushProperty, border));
        s.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(thick)));
        s.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10)));
        return s;
    }

    // ---------------------------------------------------------------
    // Loading
    // ---------------------------------------------------------------

    public async Task Load()
    {
        // Fields are reset only on success. A failure keeps the previous data, but Render shows
        // the error message instead of it.
        try
        {
            data = await AdminApi.Overview(store.Api);
            loadError = null;
            notFound = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // A failure whose message contains "401" shows the not-found text instead of the raw
            // error. A later successful load resets notFound.
            if (e.Message.Contains("401")) notFound = true;
            else loadError = e.Message;
        }
        // Runs after success, failure and cancellation alike, so listeners of Reloaded fire even
        // when nothing changed.
        Render();
        Reloaded?.Invoke();
    }

    /// <summary>
    /// Lookups over the last loaded data: Workspace returns null before the first load or for an
    /// unknown id, and Accounts yields nothing before the first load.
    /// </summary>
    internal AdminWorkspace? Workspace(string id) => data?.Workspaces.FirstOrDefault(w => w.Id == id);
    internal IEnumerable<AdminAccount> Accounts => data?.Accounts ?? [];
    internal Api? Api => store.Api;

    // ---------------------------------------------------------------
    // Header
    // ---------------------------------------------------------------

    Control Header()
    {
        // If the bundled icon cannot be opened or decoded, a plain accent square of the same size
        // takes its place.
        Control logo;
        try
        {
            var icon = AssetLoader.Open(new Uri("avares://Nook/Assets/nook-icon.png"));
            logo = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(7), ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = new Bitmap(icon) }
            };
        }
        catch
        {
            logo = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Background = Pal.Accent };
        }

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            logo,
            AdminUi.Text(L.T("admin.title", ("app", "Nook")), 15, FontWeight.Bold, Pal.Gray900),
            new Border { Width = 1, Height = 18, Background = Pal.Gray200, VerticalAlignment = VerticalAlignment.Center },
            AdminUi.Text(L.T("admin.section.overview"), 13, FontWeight.Normal, color: Pal.Gray500)
        } };

        var email = store.Account?.Email ?? "";
        // Uses the local part of the email with dots turned into spaces, e.g. "jane.doe@host"
        // gives "jane doe". With no account the email is "", so Initials gets an empty string.
        var initials = AdminUi.Initials(email.Split('@')[0].Replace('.', ' '));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            AdminUi.RoundIcon("refresh-cw", L.T("mail.view.refresh"), () => _ = Load(), 34),
            AdminUi.RoundIcon("x", L.T("common.close"), Close, 34),
            new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = Pal.Accent,
                Margin = new Thickness(6, 0, 0, 0),
                Child = AdminUi.Center(AdminUi.Text(initials, 13, FontWeight.SemiBold, Brushes.White))
            }
        } };
        // The tooltip sits on the last child, the avatar square, and shows the full email.
        ToolTip.SetTip(actions.Children[^1], L.T("admin.signedInAs", ("email", email)));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(brand);
        grid.Children.Add(actions);
        return new Border
        {
            Height = 60, Background = Pal.Surface, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 0, 16, 0), Child = grid
        };
    }

    // ---------------------------------------------------------------
    // Body — Health
    // ---------------------------------------------------------------

    void Render()
    {
        // The search box still belongs to the previous render's bar. It must be detached before a
        // new bar can take it, and this happens first so the error paths below also release it.
        AdminUi.Detach(search);
        if (notFound)
        {
            body.Child = Message(L.T("admin.notFound"), Pal.Gray700);
            return;
        }
        if (loadError != null)
        {
            body.Child = Message(loadError, Pal.Red);
            return;
        }
        // No data and no error means the first load is still pending or was cancelled, so the
        // loading text stays.
        if (data == null) return;

        var stack = new StackPanel { Spacing = 20, Margin = new Thickness(28, 24, 28, 32), MaxWidth = 1440 };

        stack.Children.Add(new StackPanel { Spacing = 4, Children =
        {
            AdminUi.Text(L.T("admin.health.title"), 25, FontWeight.Bold, Pal.Gray900),
            AdminUi.Text(L.T("admin.health.subtitle"), 13, FontWeight.Normal, color: Pal.Gray500, wrap: true)
        } });

        // The notice control is reused across renders, so it has to leave the old stack first.
        if (notice != null) { AdminUi.Detach(notice); stack.Children.Add(notice); }

        stack.Children.Add(Stats());

        var table = WorkspacesCard();
        var side = new StackPanel { Spacing = 20, Children = { AttentionCard(), ActivityCard() } };

        // In wide mode the table and side cards share one row (a flexible column, a 20-pixel gap
        // and a 300-pixel column); otherwise they stack vertically.
        if (wide)
        {
            var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,300") };
            Grid.SetColumn(side, 2);
            split.Children.Add(table);
            split.Children.Add(side);
            stack.Children.Add(split);
        }
        else
        {
            stack.Children.Add(table);
            stack.Children.Add(side);
        }

        body.Child = stack;
    }

    /// <summary>
    /// Full-width wrapped text used in place of the whole overview for the not-found and error
    /// states.
    /// </summary>
    static Control Message(string text, IBrush color) => new TextBlock
    {
        Text = text, Foreground = color, FontSize = 15, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>A notice above the overview that stays until the admin dismisses it.</summary>
    internal void ShowNotice(string text, Control? extra = null, bool error = false)
    {
        // Any earlier notice is replaced; only one is kept at a time.
        var dismiss = new Button
        {
            Content = L.T("admin.dismiss"), FontSize = 12, FontWeight = FontWeight.SemiBold,
            Background = Brushes.Transparent, Foreground = AdminUi.AmberText, Padding = new Thickness(8, 4),
            VerticalAlignment = VerticalAlignment.Top
        };
        var txt = new StackPanel { Spacing = 6, Children =
        {
            new SelectableTextBlock { Text = text, FontSize = 13, Foreground = error ? Pal.Red : AdminUi.AmberText, TextWrapping = TextWrapping.Wrap }
        } };
        if (extra != null) txt.Children.Add(extra);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(dismiss, 1);
        grid.Children.Add(txt);
        grid.Children.Add(dismiss);
        notice = new Border
        {
            Background = AdminUi.Hex(0xFFFBEB, 0x2A2210), BorderBrush = AdminUi.Hex(0xFDE68A, 0x5A4A1A),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12), Child = grid
        };
        // Dismissing clears the field and re-renders, which is the only way the notice leaves the
        // page.
        dismiss.Click += (_, _) => { notice = null; Render(); };
        // Renders now so the notice appears immediately without waiting for a reload.
        Render();
    }

    Control Stats()
    {
        // Only called from Render after the null check, so data is set here.
        var all = data!.Workspaces;
        var live = all.Count(Health.Live);
        var active = all.Count(Health.Active);
        // Suspended counts only live workspaces, matching the "of total" figure, which also counts
        // live ones.
        var suspended = all.Count(w => Health.Live(w) && w.SuspendedAt != null);

        List<Control> cells =
        [
            StatCell(L.T("admin.health.activeWorkspaces"), active.ToString("N0", L.Culture), " " + L.T("admin.health.ofTotal", ("count", live)),
                suspended > 0 ? ("● " + L.T("admin.health.suspendedCount", ("count", suspended)), AdminUi.AmberText)
                              : ("● " + L.T("admin.health.allHealthy"), AdminUi.GreenText)),
            StatCell(L.T("admin.stat.accounts"), data.Totals.Accounts.ToString("N0", L.Culture), null,
                data.Totals.NewAccountsThisWeek > 0 ? (L.T("admin.health.thisWeek", ("count", data.Totals.NewAccountsThisWeek)), AdminUi.GreenText) : null),
            StatCell(L.T("admin.stat.messages"),
                all.Sum(w => w.Messages ?? 0).ToString("N0", L.Culture), null,
                (L.T("admin.health.lastMessage", ("time", Health.Ago(all.Max(w => w.LastMessageAt)))), Pal.Gray500)),
            StatCell(L.T("admin.health.storage"), Health.Bytes(all.Sum(w => w.FileBytes ?? 0)), null,
                (L.T("admin.health.files", ("count", all.Sum(w => w.Files ?? 0))), Pal.Gray500))
        ];
        // The paying cell is added only when Health.Mrr returns a pair; its first element is shown
        // as the headline value and the second as the count.
        if (Health.Mrr(all) is (var currency, var count))
            cells.Add(StatCell(L.T("admin.health.paying"), currency, null, (L.T("admin.health.proCount", ("count", count)), Pal.Gray500)));

        // Cells go in star columns with 1-pixel divider columns between them. Four cells give
        // seven columns: cell, divider, cell, divider, cell, divider, cell. Count - 1 is always
        // the column just added.
        var grid = new Grid();
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel));
                var divider = new Border { Background = Pal.Gray200, Margin = new Thickness(0, 16) };
                Grid.SetColumn(divider, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(divider);
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            Grid.SetColumn(cells[i], grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(cells[i]);
        }
        return AdminUi.Card(grid, new Thickness(0));
    }

    /// <summary>
    /// after is an optional smaller suffix in the headline, and line an optional coloured caption
    /// shown only when non-null.
    /// </summary>
    static Control StatCell(string label, string value, string? after, (string, IBrush)? line)
    {
        // Value and its unit in one TextBlock so they share a baseline.
        var headline = new TextBlock { FontSize = 25, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900,
            TextTrimming = TextTrimming.CharacterEllipsis, Inlines = new InlineCollection { new Run(value) } };
        if (after != null) headline.Inlines!.Add(new Run(after) { FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Pal.Gray500 });

        var col = new StackPanel { Spacing = 4, Margin = new Thickness(22, 18), Children =
        {
            AdminUi.Text(label, 12, FontWeight.SemiBold, color: Pal.Gray500),
            headline
        } };
        if (line is var (text, color)) col.Children.Add(AdminUi.Text(text, 12, FontWeight.Medium, color: color));
        return col;
    }

    // ---------------------------------------------------------------
    // Body — Workspaces table
    // ---------------------------------------------------------------

    Control WorkspacesCard()
    {
        // Called only from Render after data was checked, so the null-forgiving access holds.
        var all = data!.Workspaces;

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(24, 20, 24, 14) };
        var titles = new StackPanel { Spacing = 3, Children =
        {
            AdminUi.Text(L.T("admin.health.workspacesTitle"), 16, FontWeight.Bold, Pal.Gray900),
            AdminUi.Text(L.T("admin.health.activeSummary",
                ("active", all.Count(Health.Active)), ("total", all.Count(Health.Live))),
                13, FontWeight.Normal, color: Pal.Gray500)
        } };
        head.Children.Add(titles);

        // Export is offered only on the workspaces tab because it writes the currently visible
        // workspaces.
        if (tab == "workspaces")
        {
            var export = AdminUi.Secondary(L.T("admin.health.export"), "download");
            export.Click += async (_, _) => await Export();
            Grid.SetColumn(export, 1);
            head.Children.Add(export);
        }

        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(24, 0, 24, 16) };
        // Switching tabs needs a full Render: the export button, the search box and the filter
        // control all depend on the tab.
        bar.Children.Add(AdminUi.Segmented([
            ("workspaces", L.T("admin.tab.workspaces", ("count", all.Count))),
            ("accounts", L.T("admin.tab.accounts", ("count", data.Accounts.Count))),
            ("audit", L.T("admin.tab.audit"))], tab, t => { tab = t; Render(); }));

        // The audit tab has no search; the text stays in the box and applies again when the admin
        // returns to another tab.
        if (tab != "audit")
        {
            search.PlaceholderText = tab == "workspaces" ? L.T("admin.health.search") : L.T("admin.searchPlaceholder");
            search.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(search, 1);
            bar.Children.Add(search);
        }

        // The workspaces tab gets the plan and status flyout, the accounts tab gets the grouping
        // toggle, and the audit tab gets neither.
        var filter = tab switch
        {
            "workspaces" => FilterButton(),
            "accounts" => AdminUi.Segmented([("1", L.T("admin.byWorkspace")), ("0", L.T("admin.allAccounts"))], grouped ? "1" : "0", v => { grouped = v == "1"; DrawTable(); Render(); }),
            _ => null
        };
        if (filter != null)
        {
            filter.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(filter, 2);
            bar.Children.Add(filter);
        }

        var column = new StackPanel { Children = { head, bar } };
        // Fills tableHost for the current tab, then moves it out of the previous card into this
        // one.
        DrawTable();
        AdminUi.Detach(tableHost);
        column.Children.Add(tableHost);
        return AdminUi.Card(column, new Thickness(0, 0, 0, 8));
    }

    /// <summary>
    /// The button is rebuilt on every Render, so its reference is stored for PaintFilter.
    /// </summary>
    Control FilterButton()
    {
        var panel = new StackPanel { Spacing = 6, Width = 220, Margin = new Thickness(4) };

        // Adds a titled radio group bound to one filter field through get and set.
        void Group(string title, (string, string)[] options, Func<string> get, Action<string> set)
        {
            panel.Children.Add(AdminUi.Text(title, 12, FontWeight.SemiBold, color: Pal.Gray500));
            // Each call gets a fresh random group name, so the plan and status radios do not
            // uncheck each other or the radios of earlier renders.
            var group = System.Guid.NewGuid().ToString();
            foreach (var (value, text) in options)
            {
                var r = new RadioButton { Content = text, GroupName = group, IsChecked = get() == value, FontSize = 13 };
                r.IsCheckedChanged += (_, _) =>
                {
                    // Only the table is redrawn, not the whole body, so the filter button and its
                    // open flyout are not rebuilt while the admin is choosing.
                    if (r.IsChecked == true) { set(value); PaintFilter(); DrawTable(); }
                };
                panel.Children.Add(r);
            }
        }

        var button = AdminUi.Secondary(L.T("admin.health.filter"), "funnel");
        filterButton = button;
        PaintFilter();

        Group(L.T("admin.health.filterPlan"), [
            ("all", L.T("admin.health.all")), ("free", L.T("billing.plan.free")), ("trial", L.T("billing.plan.trial")),
            ("pro", L.T("billing.plan.pro")), ("comp", L.T("billing.plan.comp")), ("custom", L.T("admin.health.custom"))],
            () => planFilter, v => planFilter = v);
        panel.Children.Add(new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(0, 4) });
        Group(L.T("admin.health.filterStatus"), [
            ("all", L.T("admin.health.all")), ("active", L.T("admin.health.active")), ("suspended", L.T("admin.suspended"))],
            () => statusFilter, v => statusFilter = v);

        button.Flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedRight };
        return button;
    }

    /// <summary>
    /// The button is highlighted whenever either filter is not "all".
    /// </summary>
    void PaintFilter()
    {
        if (filterButton == null) return;
        var active = planFilter != "all" || statusFilter != "all";
        filterButton.Background = active ? Pal.AccentSoft : Pal.Surface;
        filterButton.BorderBrush = active ? Pal.Accent : Pal.Gray200;
        AdminUi.Tint(filterButton, active ? Pal.AccentText : Pal.Gray700);
    }

    /// <summary>
    /// The search is trimmed and lowercased, then matched as a substring against name, slug, owner
    /// email, owner name and creator, with nulls treated as empty. For example, " Acme " becomes
    /// "acme" and matches the slug "acme-co". The plan and status filters must also pass.
    /// </summary>
    List<AdminWorkspace> Visible()
    {
        var needle = (search.Text ?? "").Trim().ToLowerInvariant();
        return data!.Workspaces.Where(w =>
            (needle == "" || new[] { w.Name, w.Slug, w.Owner?.Email, w.Owner?.Name, w.CreatedBy }
                .Any(x => (x ?? "").ToLowerInvariant().Contains(needle))) &&
            Health.Matches(w, planFilter, statusFilter)).ToList();
    }

    /// <summary>
    /// Guarded because the search box can raise TextChanged before the first load completes.
    /// </summary>
    void DrawTable()
    {
        if (data == null) return;
        tableHost.Child = tab switch
        {
            "accounts" => AccountsTable(),
            "audit" => AuditTable(),
            _ => WorkspacesTable()
        };
    }

    Control WorkspacesTable()
    {
        var panel = new StackPanel();
        panel.Children.Add(AdminUi.HeaderRow(WsCols,
            [L.T("admin.col.workspace"), L.T("admin.col.owner"), L.T("admin.col.members"), L.T("admin.col.plan"), L.T("admin.col.activity"), L.T("admin.col.storage"), ""]));
        // The same list Export writes, so the CSV follows the current search and filters.
        var rows = Visible();
        foreach (var w in rows) panel.Children.Add(WorkspaceRow(w));
        if (rows.Count == 0) panel.Children.Add(AdminUi.Empty(L.T("admin.noWorkspacesMatch")));
        return AdminUi.Wide(panel, 900);
    }

    Control WorkspaceRow(AdminWorkspace w)
    {
        // First cell: name and tags on one wrapping line, slug under it.
        var tags = new WrapPanel { Orientation = Orientation.Horizontal, Children =
        {
            new TextBlock { Text = w.Name, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center }
        } };
        foreach (var t in AdminUi.Tags(w)) tags.Children.Add(t);

        var name = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            tags,
            AdminUi.Text("/" + (w.Slug ?? "w/" + w.Id), 12, FontWeight.Normal, color: Pal.Gray500)
        } };
        if (w.Error != null)
            name.Children.Add(AdminUi.Text(w.Error, 11, FontWeight.Normal, color: Pal.Red, wrap: true));

        // The dash stands for a missing owner name; the avatar then falls back to the owner's
        // email, or "?" when there is none.
        var owner = w.Owner?.Name ?? "–";
        var ownerCell = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center, Children =
        {
            AdminUi.Initial(owner != "–" ? owner : w.Owner?.Email ?? "?", 28)
        } };
        var ownerText = new StackPanel { Spacing = 1, Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Children =
        {
            AdminUi.Text(owner, 13, FontWeight.Medium, Pal.Gray900),
            AdminUi.Text(w.Owner?.Email ?? w.CreatedBy ?? "", 12, FontWeight.Normal, color: Pal.Gray500)
        } };
        Grid.SetColumn(ownerText, 1);
        ownerCell.Children.Add(ownerText);

        var members = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            AdminUi.Text(w.Members?.ToString("N0", L.Culture) ?? "–", 13, FontWeight.Medium, Pal.Gray900)
        } };
        // The pattern is false for null as well as for zero, so the "not joined" line appears only
        // for a positive count.
        if (w.NotJoined is > 0) members.Children.Add(AdminUi.Text(L.T("admin.notJoined", ("count", w.NotJoined.Value)), 12, FontWeight.Normal, color: Pal.Gray500));

        // Health.Pill yields the three pill arguments or null; null shows a grey dash.
        Control pill = Health.Pill(w) is { } p ? AdminUi.Pill(p.Item1, p.Item2, p.Item3) : AdminUi.Text("–", 13, FontWeight.Normal, color: Pal.Gray400);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.VerticalAlignment = VerticalAlignment.Center;

        var activity = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            Health.StatusLine(w),
            AdminUi.Text(L.T("admin.health.lastMessage", ("time", Health.Ago(w.LastMessageAt))), 12, FontWeight.Normal, color: Pal.Gray500)
        } };
        var storageCol = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            AdminUi.Text(Health.Bytes(w.FileBytes), 13, FontWeight.Medium, Pal.Gray900),
            AdminUi.Text(L.T("admin.health.files", ("count", w.Files ?? 0)), 12, FontWeight.Normal, color: Pal.Gray500)
        } };

        // No click handler is given; the button only opens its flyout. A click elsewhere on the
        // row opens the detail view.
        var menu = AdminUi.RoundIcon("ellipsis", L.T("admin.menu.actions", ("name", w.Name)), null, 32);
        menu.Flyout = WorkspaceMenu(w, this);
        menu.HorizontalAlignment = HorizontalAlignment.Right;

        const string cols = WsCols;
        return AdminUi.Row(cols, [ name, ownerCell, members, pill, activity, storageCol, menu ],
            () => OpenDetail(w), 68);
    }

    /// <summary>Detail and quick actions for one workspace behind one menu.</summary>
    internal MenuFlyout WorkspaceMenu(AdminWorkspace w, Window owner)
    {
        var menu = new MenuFlyout();
        void Item(string text, Action click, bool danger = false)
        {
            var item = new MenuItem { Header = text };
            if (danger) item.Foreground = Pal.Red;
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }

        // "Open details" is offered only when the menu belongs to this admin view's own window.
        if (ReferenceEquals(owner, (Window?)this)) Item(L.T("admin.menu.openDetails"), () => OpenDetail(w));
        // A deleted workspace gets no actions, only the details entry when that applies, or an
        // empty menu.
        if (w.DeletedAt != null) return menu;
        Item(L.T("admin.menu.changePlan"), () => PlanEditor(w, owner));
        // Suspend and reactivate are exclusive, as are close and reopen; each is chosen from the
        // workspace's current timestamps.
        if (w.SuspendedAt != null) Item(L.T("admin.reactivate"), () => Reactivate(w, owner));
        else Item(L.T("admin.suspend"), () => WorkspaceAct(owner, w, "suspend", L.T("admin.suspendConfirm", ("name", w.Name)), L.T("admin.suspend"), true));
        if (w.ClosedAt != null) Item(L.T("admin.reopen"), () => WorkspaceAct(owner, w, "reopen", L.T("admin.reopenConfirm", ("name", w.Name)), L.T("admin.reopen"), false));
        else Item(L.T("common.close"), () => WorkspaceAct(owner, w, "close", L.T("admin.closeConfirm", ("name", w.Name)), L.T("common.close"), true));
        menu.Items.Add(new Separator());
        Item(L.T("admin.menu.delete"), () => DeleteWorkspace(w, owner), danger: true);
        return menu;
    }

    internal Task Reactivate(AdminWorkspace w, Window owner) =>
        WorkspaceAct(owner, w, "reactivate", L.T("admin.reactivateConfirm", ("name", w.Name)), L.T("admin.reactivate"), false);

    /// <summary>
    /// Cancelling the dialog returns without reloading. After confirmation the list is reloaded
    /// even when the API call failed and its message was shown, so the view matches the server.
    /// </summary>
    internal async Task WorkspaceAct(Window owner, AdminWorkspace w, string action, string confirm, string yes, bool danger)
    {
        if (!await Dialogs.Confirm(owner, confirm, yes, danger: danger)) return;
        try { await AdminApi.WorkspaceAction(store.Api, w.Id, action); }
        catch (Exception e) { await AdminUi.Alert(owner, e.Message); }
        await Load();
    }

    internal void OpenDetail(AdminWorkspace w) => AdminDetail.Show(this, w.Id);
    internal void PlanEditor(AdminWorkspace w, Window owner) => AdminPlanEditor.Show(this, owner, w);
    internal void DeleteWorkspace(AdminWorkspace w, Window owner) => AdminDelete.Show(this, owner, w);

    /// <summary>
    /// Returns quietly without a storage provider from the sheet's owner, before the first load, or
    /// when the picker is cancelled.
    /// </summary>
    async Task Export()
    {
        if (StorageProvider is not { } storage || data == null) return;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = "nook-workspaces.csv", DefaultExtension = "csv",
            FileTypeChoices = [new FilePickerFileType("CSV") { Patterns = ["*.csv"], MimeTypes = ["text/csv"] }]
        });
        if (file == null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // UTF-8 with BOM so Excel opens umlauts as umlauts rather than mojibake.
            await using var csv = new StreamWriter(stream, new System.Text.UTF8Encoding(true));
            // Write or open failures are shown in an alert instead of propagating out of the click
            // handler.
            await csv.WriteAsync(Health.Csv(Visible()));
        }
        catch (Exception e) { await AdminUi.Alert(this, e.Message); }
    }

    // ---------------------------------------------------------------
    // Body — Accounts
    // ---------------------------------------------------------------

    Control AccountsTable()
    {
        // Same search rules as Visible, but matched against the account's name, email and the
        // names of its workspaces.
        var needle = (search.Text ?? "").Trim().ToLowerInvariant();
        var rows = data!.Accounts.Where(a =>
            needle == "" || new[] { a.Name, a.Email }.Concat(a.Workspaces.Select(w => w.Name))
                .Any(x => (x ?? "").ToLowerInvariant().Contains(needle))).ToList();

        var panel = new StackPanel();
        // The second column shows the role when grouped and the workspace list otherwise.
        panel.Children.Add(AdminUi.HeaderRow(AcCols, [L.T("admin.col.account"),
            grouped ? L.T("admin.col.role") : L.T("admin.stat.workspaces"),
            L.T("admin.col.lastSignIn"), L.T("admin.col.created"), ""]));

        if (grouped)
        {
            // Groups follow the order of data.Workspaces. An account in several workspaces appears
            // once under each, with that membership's role.
            foreach (var w in data.Workspaces)
            {
                // Sorted by role rank, then by name ignoring case. Roles guest, owner and
                // "billing" end up as owner (0), guest (4), billing (9).
                var members = rows.Select(a => (a, m: a.Workspaces.FirstOrDefault(m => m.Id == w.Id)))
                    .Where(x => x.m != null)
                    .OrderBy(x => RoleOrder.GetValueOrDefault(x.m!.Role ?? "", 9))
                    .ThenBy(x => x.a.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // Workspaces with no account matching the search are skipped entirely, header
                // included.
                if (members.Count == 0) continue;
                panel.Children.Add(GroupHeader(w.Name, w.Slug, w.ClosedAt != null, members.Count));
                foreach (var (a, m) in members)
                    panel.Children.Add(AccountRow(a, RoleBadge(m!.Role, m.Deactivated == true)));
            }
            // Accounts with no membership at all go in a final group without a slug.
            var loose = rows.Where(a => a.Workspaces.Count == 0).ToList();
            if (loose.Count > 0)
            {
                panel.Children.Add(GroupHeader(L.T("admin.notInWorkspace"), null, false, loose.Count));
                foreach (var a in loose)
                    panel.Children.Add(AccountRow(a, AdminUi.Text("–", 12, FontWeight.Normal, color: Pal.Gray400)));
            }
        }
        else
        {
            foreach (var a in rows)
            {
                // A flat list: each account once, with closed workspaces wrapped in the "closed"
                // label.
                var names = string.Join(", ", a.Workspaces.Select(m => m.Closed ? L.T("admin.closedName", ("name", m.Name)) : m.Name));
                panel.Children.Add(AccountRow(a, AdminUi.Text(names == "" ? "–" : names, 12, FontWeight.Normal, color: Pal.Gray600, wrap: true)));
            }
        }

        // rows counts filtered accounts, so the empty message appears only when the search matches
        // no account at all.
        if (rows.Count == 0) panel.Children.Add(AdminUi.Empty(L.T("admin.noAccountsMatch")));
        return AdminUi.Wide(panel, 900);
    }

    /// <summary>
    /// Slug and closed tag are optional; the count is the number of accounts listed under this
    /// header.
    /// </summary>
    static Control GroupHeader(string name, string? slug, bool closed, int count)
    {
        var title = new WrapPanel();
        title.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Bold, FontSize = 13,
            Foreground = Pal.Gray900, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        if (slug != null) title.Children.Add(new TextBlock { Text = "/" + slug, FontSize = 12, Foreground = Pal.Gray500,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        if (closed)
        {
            var tag = Dialogs.Tag(L.T("admin.closed"));
            tag.Margin = new Thickness(0, 0, 8, 0);
            title.Children.Add(tag);
        }
        title.Children.Add(new TextBlock { Text = L.T("admin.accountCount", ("count", count)), FontSize = 12,
            Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Background = AdminUi.Alpha(Pal.AccentSoft, 0.5), BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 8),
            Child = title
        };
    }

    /// <summary>The raw role string is API vocabulary (owner, admin, manager, member, guest); known roles are shown with their localized label.</summary>
    internal static Control RoleBadge(string? role, bool deactivated)
    {
        if (role == null) return AdminUi.Text("–", 12, FontWeight.Normal, color: Pal.Gray400);
        // Known roles get fixed colour pairs; "member" and any unknown role fall through to grey.
        var (fg, bg) = role switch
        {
            "owner" => ((IBrush)Brushes.White, Pal.Accent),
            "admin" => (Pal.AccentText, Pal.AccentSoft),
            "manager" => (AdminUi.Hex(0x1D4ED8, 0x93C5FD), AdminUi.Hex(0xEFF6FF, 0x1E2A44)),
            "guest" => (AdminUi.Hex(0x92400E, 0xFBBF24), AdminUi.Hex(0xFFFBEB, 0x3A2E12)),
            _ => (Pal.Gray700, Pal.Gray100)
        };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Only roles in RoleOrder are looked up for a localized label; anything else is shown as
        // the raw string.
        stack.Children.Add(AdminUi.Badge(RoleOrder.ContainsKey(role) ? L.T("admin.role." + role) : role, fg, bg));
        if (deactivated) stack.Children.Add(AdminUi.Badge(L.T("admin.deactivated"), AdminUi.RedText, AdminUi.RedBg));
        return stack;
    }

    /// <summary>
    /// second is the role badge or workspace list for the middle column; rows have no click action.
    /// </summary>
    Control AccountRow(AdminAccount a, Control second)
    {
        var nameLine = new WrapPanel();
        nameLine.Children.Add(new TextBlock { Text = a.Name, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = a.DisabledAt == null ? Pal.Gray900 : Pal.Gray400, Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center });
        // A disabled account gets a dimmed name and a badge.
        if (a.DisabledAt != null) nameLine.Children.Add(AdminUi.Badge(L.T("admin.disabled"), AdminUi.RedText, AdminUi.RedBg));

        var ident = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            nameLine, AdminUi.Text(a.Email, 12, FontWeight.Normal, color: Pal.Gray500)
        } };
        second.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        var reset = AdminUi.Small(L.T("admin.resetPassword"), false);
        reset.Click += async (_, _) =>
        {
            var r = await AccountAct(a, "password", L.T("admin.resetConfirm", ("email", a.Email)), L.T("admin.resetPassword"), false);
            // A reset that succeeds and returns a password shows it in a persistent notice. It
            // runs after AccountAct's reload, so the notice lands on the fresh render.
            if (r?.Password is { } p) PasswordNotice(a.Email, p);
        };
        actions.Children.Add(reset);
        // Turning off two-factor is offered only when the account has it enabled.
        if (a.TwoFactor == true)
        {
            var tfa = AdminUi.Small(L.T("admin.twoFactorOff"), false);
            tfa.Click += async (_, _) => await AccountAct(a, "2fa-reset", L.T("admin.twoFactorConfirm", ("email", a.Email)), L.T("admin.twoFactorOff"), true);
            actions.Children.Add(tfa);
        }
        if (a.DisabledAt != null)
        {
            var en = AdminUi.Small(L.T("admin.enable"), false);
            en.Click += async (_, _) => await AccountAct(a, "enable", L.T("admin.enableConfirm", ("email", a.Email)), L.T("admin.enable"), false);
            actions.Children.Add(en);
        }
        else if (!string.Equals(a.Email, data?.Me, StringComparison.OrdinalIgnoreCase))
        {
            var dis = AdminUi.Small(L.T("admin.disable"), danger: true);
            dis.Click += async (_, _) => await AccountAct(a, "disable", L.T("admin.disableConfirm", ("email", a.Email)), L.T("admin.disable"), true);
            actions.Children.Add(dis);
        }

        const string cols = AcCols;
        return AdminUi.Row(cols, [ ident, second,
            AdminUi.Text(Health.Ago(a.LastSignIn), 13, FontWeight.Normal, color: Pal.Gray700),
            AdminUi.Text(a.CreatedAt is { } created ? AdminPlans.Day(created) : "–", 13, FontWeight.Normal, color: Pal.Gray700),
            actions ], null, 60);
    }

    /// <summary>
    /// Returns null when the admin cancels or the call throws. After confirmation it always reloads
    /// before returning.
    /// </summary>
    async Task<AdminResult?> AccountAct(AdminAccount a, string action, string confirm, string yes, bool danger)
    {
        if (!await Dialogs.Confirm(this, confirm, yes, danger: danger)) return null;
        AdminResult? r = null;
        try { r = await AdminApi.AccountAction(store.Api, a.Id, action); }
        catch (Exception e) { await AdminUi.Alert(this, e.Message); }
        await Load();
        return r;
    }

    /// <summary>The password is server-generated and shown once: the admin must copy it to the user.</summary>
    void PasswordNotice(string email, string password)
    {
        var copy = AdminUi.Small(L.T("common.copy"), false);
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Click += async (_, _) =>
        {
            await Dialogs.Copy(this, password);
            // The label changes only after Dialogs.Copy completes.
            copy.Content = L.T("common.copied");
        };
        var content = new StackPanel { Spacing = 8, Children =
        {
            copy,
            new TextBlock { Text = L.T("admin.tempPasswordHint"), FontSize = 12, Foreground = AdminUi.AmberText, TextWrapping = TextWrapping.Wrap }
        } };
        ShowNotice(L.T("admin.tempPassword", ("email", email), ("password", password)), content);
    }

    // ---------------------------------------------------------------
    // Body — Audit
    // ---------------------------------------------------------------

    Control AuditTable()
    {
        // Audit rows have no actions and no click handler.
        var panel = new StackPanel();
        panel.Children.Add(AdminUi.HeaderRow(AuCols, [L.T("admin.audit.when"), L.T("admin.audit.who"), L.T("admin.audit.action"), L.T("admin.audit.target")]));
        // A null audit list is treated as empty, so the empty message shows.
        var rows = data!.Audit ?? [];
        foreach (var e in rows)
            panel.Children.Add(AdminUi.Row(AuCols, [
                AdminUi.Text(AdminPlans.Local(e.At).ToString("g", L.Culture), 13, FontWeight.Normal, color: Pal.Gray700),
                AdminUi.Text(e.Admin, 13, FontWeight.Normal, color: Pal.Gray700),
                AdminUi.Text(e.ActionText, 13, FontWeight.Medium, Pal.Gray900, wrap: true),
                AdminUi.Text(e.Target(data!.Workspaces), 13, FontWeight.Normal, color: Pal.Gray600, wrap: true)
            ], null, 48));
        if (rows.Count == 0) panel.Children.Add(AdminUi.Empty(L.T("admin.audit.empty")));
        return AdminUi.Wide(panel, 700);
    }

    // ---------------------------------------------------------------
    // Right column
    // ---------------------------------------------------------------

    Control AttentionCard()
    {
        var col = new StackPanel { Spacing = 16 };
        col.Children.Add(AdminUi.Text(L.T("admin.attention.title"), 15, FontWeight.Bold, Pal.Gray900));

        var items = Health.Attention(data!.Workspaces);
        if (items.Count == 0)
            col.Children.Add(AttentionItem("circle-check", AdminUi.GreenText, AdminUi.GreenBg,
                L.T("admin.attention.allClear"), L.T("admin.attention.allClearLine"), null, null));

        foreach (var (kind, w) in items)
        {
            // "payment", "suspended" and "trial" have their own text and action; any other kind is
            // shown as the not-joined reminder.
            Control item = kind switch
            {
                "payment" => AttentionItem("credit-card", AdminUi.RedText, AdminUi.RedBg,
                    L.T("admin.attention.paymentFailed"),
                    L.T("admin.attention.paymentLine", ("name", w.Name), ("status", w.Billing?.Subscription?.Status ?? "")),
                    L.T("admin.menu.openDetails"), () => OpenDetail(w)),
                "suspended" => AttentionItem("circle-pause", AdminUi.RedText, AdminUi.RedBg,
                    L.T("admin.attention.suspended", ("name", w.Name)),
                    L.T("admin.attention.suspendedLine"),
                    L.T("admin.reactivate"), () => Reactivate(w, this)),
                "trial" => AttentionItem("clock", AdminUi.AmberText, AdminUi.AmberBg,
                    L.T("admin.attention.trialEnding", ("date", w.Billing?.TrialEndsAt is { } ends ? AdminPlans.Day(ends) : "")),
                    w.Name, L.T("admin.menu.changePlan"), () => PlanEditor(w, this)),
                _ => AttentionItem("user-plus", AdminUi.AmberText, AdminUi.AmberBg,
                    L.T("admin.attention.notJoined", ("count", w.NotJoined ?? 0)), w.Name,
                    L.T("admin.attention.openWorkspace"), () => OpenDetail(w))
            };
            col.Children.Add(item);
        }
        return AdminUi.Card(col, new Thickness(22));
    }

    /// <summary>
    /// The action link appears only when both its text and its handler are given; the all-clear
    /// item passes neither.
    /// </summary>
    static Control AttentionItem(string icon, IBrush fg, IBrush bg, string title, string line, string? link, Action? click)
    {
        var iconBox = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = bg,
            VerticalAlignment = VerticalAlignment.Top,
            Child = AdminUi.Center(Icons.Get(icon, 15, fg, 2.2))
        };
        var text = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 0, 0), Children =
        {
            AdminUi.Text(title, 13, FontWeight.Bold, Pal.Gray900, wrap: true),
            AdminUi.Text(line, 12, FontWeight.Normal, color: Pal.Gray500, wrap: true)
        } };
        if (link != null && click != null) text.Children.Add(AdminUi.Link(link, click));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(text, 1);
        grid.Children.Add(iconBox);
        grid.Children.Add(text);
        return grid;
    }

    Control ActivityCard()
    {
        var col = new StackPanel { Spacing = 12 };
        col.Children.Add(AdminUi.Text(L.T("admin.activity.title"), 15, FontWeight.Bold, Pal.Gray900));
        // Shows the first six audit entries in the order the API returned them.
        var rows = (data!.Audit ?? []).Take(6).ToList();
        if (rows.Count == 0) col.Children.Add(AdminUi.Text(L.T("admin.activity.empty"), 13, FontWeight.Normal, color: Pal.Gray500, wrap: true));
        foreach (var e in rows)
        {
            // Red for suspend, delete, close and account disable, emerald for reactivate, reopen
            // and account enable, accent for anything else.
            var dot = e.Action is "suspend" or "delete" or "close" or "account-disable" ? Pal.Red
                : e.Action is "reactivate" or "reopen" or "account-enable" ? Pal.Emerald : Pal.Accent;
            var target = e.Target(data!.Workspaces);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            grid.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = dot,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 10, 0) });
            // The target is appended after a dot separator only when it is non-empty.
            var what = AdminUi.Text(e.ActionText + (target != "" ? " · " + target : ""), 13, FontWeight.Normal, color: Pal.Gray800, wrap: true);
            Grid.SetColumn(what, 1);
            grid.Children.Add(what);
            var when = AdminUi.Text(Health.Ago(e.At), 12, FontWeight.Normal, color: Pal.Gray500);
            when.Margin = new Thickness(10, 1, 0, 0);
            when.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(when, 2);
            grid.Children.Add(when);
            col.Children.Add(grid);
        }
        col.Children.Add(new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(0, 2) });
        // Switches to the audit tab and re-renders, which puts the full audit table in the main
        // card.
        col.Children.Add(AdminUi.Link(L.T("admin.activity.viewAll"), () => { tab = "audit"; Render(); }));
        return AdminUi.Card(col, new Thickness(22));
    }
}
