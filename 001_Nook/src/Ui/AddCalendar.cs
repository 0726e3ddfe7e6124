/*
 * Builds the modal "Add calendar" window: a left rail of sections and a right pane that is rebuilt
 * whenever a section is picked. Show decides which sections to offer from the signed-in user's
 * guest flag and role. Nav redraws the rail and swaps in one of three panes. Subscribe toggles
 * colleagues' calendars, NewCalendar creates a calendar with a name and colour, and Connect
 * manages Google, Outlook, Zoho and link calendars and reloads them each time the window is
 * activated. Every pane reports changes through a callback that sets one flag, and Show calls its
 * caller's changed action once, after the dialog closes, only if that flag was set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Nook.Core;
using System.Text.Json;

namespace Nook.Ui;

/// <summary>
/// "Add calendar" — a dialog with a left rail of sources and the chosen
/// source's own form on the right.
/// </summary>
public static class AddCalendar
{
    /// <summary>
    /// Turns a colour string into a solid brush. A null string or one that Color.Parse rejects
    /// gives the fallback instead of an exception, so "#16a34a" becomes green while "bogus" becomes
    /// the fallback.
    /// </summary>
    static Avalonia.Media.IBrush Brush(string? c, Avalonia.Media.IBrush fallback)
    {
        try { return c is null ? fallback : new SolidColorBrush(Avalonia.Media.Color.Parse(c)); } catch { return fallback; }
    }

    /// <summary>
    /// Ten swatches for a new calendar; NewCalendar starts with the first entry selected.
    /// </summary>
    static readonly string[] Colors =
    [
        "#5b4bdb", "#2563eb", "#0891b2", "#16a34a", "#65a30d",
        "#d97706", "#dc2626", "#db2777", "#7c3aed", "#475569",
    ];

    /// <summary>
    /// Small grey wrapping text, used for loading, empty-list and help messages.
    /// </summary>
    static TextBlock Hint(string t) => new() { Text = t, FontSize = 13, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap };

    /// <summary>A big title with a short explanation under it.</summary>
    static Control Heading(string title, string lead)
        => new StackPanel
        {
            Spacing = 6, Margin = new(0, 0, 0, 22),
            Children =
            {
                new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                new TextBlock
                {
                    Text = lead, FontSize = 14, LineHeight = 20, Foreground = Pal.Gray500,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left,
                },
            }
        };

    /// <summary>The right hand side: a column capped at 640 and scrolling.</summary>
    static Control Pane(params Control[] children)
    {
        // The column is left-aligned and capped at 640 wide. Horizontal scrolling is turned off
        // below, so long text wraps to the pane width instead of scrolling sideways.
        var col = new StackPanel { MaxWidth = 640, Margin = new(32, 28), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var ch in children) col.Children.Add(ch);
        return new ScrollViewer { Content = col, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Bordered secondary button with the label and an optional trailing control, such as the
    /// chevron on the link toggle. The label is Gray800 unless fg is given; the Remove buttons pass
    /// red.
    /// </summary>
    static Button Outline(string text, Avalonia.Media.IBrush? fg = null, Control? trailing = null)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = fg ?? Pal.Gray800, VerticalAlignment = VerticalAlignment.Center },
            }
        };
        if (trailing is not null) row.Children.Add(trailing);
        return new()
        {
            Content = row,
            Padding = new(14, 6), CornerRadius = new(8),
            Background = Pal.Surface, BorderBrush = Pal.Gray300, BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Filled accent button with a white semibold label, used for the main submit actions.
    /// </summary>
    static Button Primary(string text) => new()
    {
        Content = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Foreground = Avalonia.Media.Brushes.White },
        Background = Pal.Accent, Padding = new(16, 7), CornerRadius = new(8),
    };

    /// <summary>
    /// 12-pixel circle; a corner radius of 6 makes it round. A missing or unparseable calendar
    /// colour falls back to the accent brush through Brush.
    /// </summary>
    static Control Dot(string? color) => new Border
    {
        Width = 12, Height = 12, CornerRadius = new(6),
        Background = Brush(color, Pal.Accent),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A provider's logo from the app's assets; Zoho's is drawn
    /// larger than the others.</summary>
    static Control ProviderLogo(string id)
    {
        // Zoho's logo is 30 pixels and every other logo is 20, all inside the 44-pixel badge that
        // Card draws.
        var size = id == "zoho" ? 30 : 20;
        // The image is opened by id from the Assets/Providers folder, so every kind passed here
        // needs a PNG of the same name.
        var bitmap = new Bitmap(AssetLoader.Open(new Uri($"avares://Nook/Assets/Providers/{id}.png")));
        return new Image
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = bitmap,
        };
    }

    /// <summary>The link-and-chain mark beside "Add a private calendar by
    /// link" — the one case with no company behind it.</summary>
    static Control LinkLogo()
    {
        // Two stroked sub-paths in a 24 by 24 coordinate space; the Viewbox below scales that
        // canvas down to 19 pixels.
        const string path = "M 10 13 a 5 5 0 0 0 7.54 0.54 l 3 -3 a 5 5 0 0 0 -7.07 -7.07 l -1.72 1.71 "
            + "M 14 11 a 5 5 0 0 0 -7.54 -0.54 l -3 3 a 5 5 0 0 0 7.07 7.07 l 1.71 -1.71";
        return new Viewbox
        {
            Width = 19,
            Height = 19,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        // The path is parsed from the path mini-language and stroked in grey (107,
                        // 114, 128), 2 units wide, with round caps and joins.
                        Data = Geometry.Parse(path),
                        Stroke = new SolidColorBrush(Avalonia.Media.Color.FromRgb(107, 114, 128), 1),
                        StrokeThickness = 2,
                        StrokeLineCap = PenLineCap.Round,
                        StrokeJoin = PenLineJoin.Round,
                    },
                },
            },
        };
    }

    /// <summary>One provider, as in the layout: a bordered card, the logo in a
    /// white circle, the account and what it does, and the action at the right.</summary>
    static Border Card(Control logo, string title, string sub, Control? action, out StackPanel body)
    {
        // The header is a DockPanel. The badge docks left, the optional action docks right, and
        // the text stack is added last so it fills what is left; it must stay the last child. The
        // header margin of 20, plus the 44-wide badge, plus the badge's right margin of 14, comes
        // to 78, which is the left padding Inner uses so body panels line up under the title.
        var head = new DockPanel { Margin = new(20) };
        var badge = new Border
        {
            Width = 44, Height = 44, CornerRadius = new(22), Background = Avalonia.Media.Brushes.White,
            BorderBrush = Pal.Gray200, BorderThickness = new(1), Child = logo,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 14, 0),
        };
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        // The caller's action control is changed in place: it is centred vertically, given a left
        // gap and docked right.
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            action.Margin = new(16, 0, 0, 0);
            DockPanel.SetDock(action, Dock.Right);
            head.Children.Add(action);
        }
        head.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 3,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                new TextBlock { Text = sub, FontSize = 13, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
            }
        });

        // The body starts empty and is handed back through the out parameter. Callers fill it with
        // Inner panels, which appear under the header inside the same bordered card.
        body = new StackPanel();
        return new Border
        {
            BorderBrush = Pal.Gray200, BorderThickness = new(1), CornerRadius = new(12), Background = Pal.Surface,
            Child = new StackPanel { Children = { head, body } },
        };
    }

    /// <summary>A panel inside the bordered card, indented as in the layout so
    /// that it lines up under the text rather than under the logo.</summary>
    static Border Inner(Control child) => new()
    {
        BorderBrush = Pal.Gray100, BorderThickness = new(0, 1, 0, 0), Padding = new(78, 14, 20, 14), Child = child,
    };

    // ── the window ──────────────────────────────────────────────────────────

    /// <summary>All of it at once: the source list and the work space both,
    /// so there is no second screen to go to.</summary>
    public static async Task Show(Control from, Store store, Action changed)
    {
        // Nothing is shown unless the calling control sits in a Window, because the dialog needs
        // an owner.
        if (TopLevel.GetTopLevel(from) is not Window owner) return;
        // A null Me counts as not a guest.
        bool guest = store.Me?.IsGuest == true;
        var mine = store.Me?.Role;
        // Only the owner, admin and manager roles get the create form; a null or other role gets
        // an explanation instead.
        var manager = mine is "owner" or "admin" or "manager";
        // Set by any pane that changed something, and read only after the dialog has closed.
        var any = false;
        var win = new Window
        {
            Title = Nook.Core.L.T("calendar.add.title"),
            Width = 900, Height = 640, MinWidth = 760, MinHeight = 540,
            CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };

        // Guests get no Subscribe section. The New and Connect sections are always added, so
        // sections[0] exists: it is Subscribe for members and New for guests, and that becomes the
        // starting section.
        var sections = new List<(string Id, string Icon, string Label)>();
        if (!guest) sections.Add(("subscribe", "users", Nook.Core.L.T("calendar.add.subscribe")));
        sections.Add(("new", "plus", Nook.Core.L.T("calendar.add.new")));
        sections.Add(("connect", "calendar", Nook.Core.L.T("calendar.add.connect")));
        var current = sections[0].Id;

        // nav holds the rail buttons, and right holds whichever pane is active.
        var nav = new StackPanel { Spacing = 4, Margin = new(14, 20) };
        var right = new Border();

        // Rebuilds every rail button and a brand-new right pane on each call. Switching sections
        // therefore drops anything typed into the old pane and starts that pane's loads again.
        void Nav()
        {
            nav.Children.Clear();
            foreach (var (id, icon, label) in sections)
            {
                var active = id == current;
                var button = new Button
                {
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children =
                        {
                            Icons.Get(icon, 17, active ? Pal.SideActiveText : Pal.SideMuted),
                            new TextBlock { Text = label, FontSize = 14, FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal, Foreground = active ? Pal.SideActiveText : Pal.SideText },
                        }
                    },
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new(12, 10), CornerRadius = new(8), BorderThickness = new(0),
                    Background = active ? Pal.SideActive : Avalonia.Media.Brushes.Transparent,
                };
                // Clicking records the section and redraws. The deconstructed id is a fresh
                // variable each iteration, so each button keeps its own id.
                button.Click += (_, _) => { current = id; Nav(); };
                nav.Children.Add(button);
            }
            // The New pane's done callback also closes the window, so creating a calendar ends the
            // dialog. Connect receives the window so it can open browser links and confirmation
            // dialogs.
            right.Child = current switch
            {
                "subscribe" => Subscribe(store, () => any = true),
                "new" => manager
                    ? NewCalendar(store, () => { any = true; win.Close(); })
                    : Pane(Heading(Nook.Core.L.T("calendar.add.new"), Nook.Core.L.T("calendar.new.hint")),
                        new TextBlock { Text = Nook.Core.L.T("calendar.new.notManager"), FontSize = 14, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap }),
                _ => Connect(win, store, () => any = true),
            };
        }
        // First draw, before the window is shown.
        Nav();

        // The rail takes the fixed 230-wide column 0, and the pane gets the remaining star column
        // 1.
        Grid.SetColumn(right, 1);
        win.Content = new Grid
        {
            ColumnDefinitions = new("230,*"),
            Children =
            {
                new Border
                {
                    Background = Pal.Side, BorderBrush = Pal.Line, BorderThickness = new(0, 0, 1, 0),
                    Child = nav,
                },
                right,
            }
        };

        // Waits until the dialog closes, then notifies the caller at most once, and only if a pane
        // reported a change.
        await win.ShowDialog(owner);
        if (any) changed();
    }

    // ── subscribe to colleagues ─────────────────────────────────────────────

    static Control Subscribe(Store store, Action changed)
    {
        // The search only filters the list already loaded; typing never calls the store.
        var search = new TextBox
        {
            PlaceholderText = Nook.Core.L.T("calendar.subscribe.search"),
            FontSize = 15, MinHeight = 42, VerticalContentAlignment = VerticalAlignment.Center,
            InnerLeftContent = new Border { Padding = new(10, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get("search", 16, Pal.Gray400) },
        };
        var list = new StackPanel { Spacing = 2, Margin = new(0, 14, 0, 0) };
        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
        // people starts empty and is replaced by Load. loaded tells Render whether to show the
        // loading hint or the results.
        var people = new List<CalendarPerson>();
        var loaded = false;

        // Filters by the trimmed query against the name or the title, ignoring case; an empty
        // query shows everyone. For example, "an" matches a person named "Dana". When nothing is
        // shown, the empty-list text tells apart "nobody was loaded at all" from "no one matches".
        void Render()
        {
            list.Children.Clear();
            if (!loaded) { list.Children.Add(Hint(Nook.Core.L.T("common.loading"))); return; }
            var q = search.Text?.Trim() ?? "";
            var shown = people.Where(p => q.Length == 0
                || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (shown.Count == 0)
                list.Children.Add(Hint(people.Count == 0 ? Nook.Core.L.T("app.addCalendar.noColleagues") : Nook.Core.L.T("calendar.subscribe.noOne")));
            foreach (var p in shown) list.Children.Add(Person(p));
        }

        Control Person(CalendarPerson p)
        {
            var u = store.Users.GetValueOrDefault(p.UserId)
                ?? new User(p.UserId, p.Name, p.Title, "member", null, null, null, null, null, null, null);
            var meta = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Spacing = 2,
                Children =
                {
                    new TextBlock { Text = p.Name, FontSize = 15, FontWeight = FontWeight.Medium, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis },
                }
            };
            // Joins only the non-empty parts with " · ". A title "Designer" plus busy-only sharing
            // on an existing calendar gives "Designer · " followed by the busy-only text; with
            // neither, no second line is added.
            var sub = string.Join(" · ", new[]
            {
                p.Title ?? "",
                p.Sharing == "busy" && p.HasCalendar ? Nook.Core.L.T("calendar.subscribe.busyOnly") : "",
            }.Where(s => s.Length > 0));
            if (sub.Length > 0)
                meta.Children.Add(new TextBlock { Text = sub, FontSize = 13, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis });

            Control right;
            // Rows without a calendar, and rows whose sharing is "none", get plain text instead of
            // a button, but only while not added. An added person always gets a button, so they
            // can still be removed after their sharing changes.
            if (!p.HasCalendar && !p.Added)
                right = new TextBlock { Text = Nook.Core.L.T("calendar.subscribe.noCalendar"), FontSize = 13, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center };
            else if (p.Sharing == "none" && !p.Added)
                right = new TextBlock { Text = Nook.Core.L.T("app.addCalendar.notShared"), FontSize = 13, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center };
            else
            {
                // An added row shows a check and "added" with a Remove tooltip, and clicking it
                // removes the person. Otherwise the row shows an outlined Add button.
                var b = p.Added
                    ? new Button
                    {
                        Content = new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 6,
                            Children =
                            {
                                Icons.Get("check", 14, Pal.Emerald),
                                new TextBlock { Text = Nook.Core.L.T("calendar.added"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                            }
                        },
                        Padding = new(14, 6), CornerRadius = new(8),
                        Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new(0),
                    }
                    : Outline(Nook.Core.L.T("common.add"));
                if (p.Added) ToolTip.SetTip(b, Nook.Core.L.T("common.remove"));
                b.VerticalAlignment = VerticalAlignment.Center;
                // The button is disabled during the call to stop double clicks. On success the
                // list is redrawn, which replaces this button; on failure the message is shown and
                // the button is enabled again.
                b.Click += async (_, _) =>
                {
                    b.IsEnabled = false;
                    err.IsVisible = false;
                    try
                    {
                        if (p.Added) await store.RemoveCalendarPerson(p.UserId);
                        else await store.AddCalendarPerson(p.UserId);
                        var idx = people.FindIndex(x => x.UserId == p.UserId);
                        // The entry is swapped for a copy with Added flipped, found by UserId. If
                        // no entry has that id, the list is left unchanged.
                        if (idx >= 0) people[idx] = p with { Added = !p.Added };
                        changed();
                        Render();
                    }
                    catch (Exception x)
                    {
                        err.Text = x.Message;
                        err.IsVisible = true;
                        b.IsEnabled = true;
                    }
                };
                right = b;
            }

            // The avatar docks left and the action docks right, and meta is added last so it takes
            // the middle width.
            var avatar = Avatar.Make(store, u, 36);
            avatar.Margin = new(0, 0, 14, 0);
            avatar.VerticalAlignment = VerticalAlignment.Center;
            right.Margin = new(10, 0, 0, 0);
            DockPanel.SetDock(avatar, Dock.Left);
            DockPanel.SetDock(right, Dock.Right);
            return new DockPanel
            {
                MinHeight = 56, Margin = new(12, 0),
                Children =
                {
                    avatar,
                    right,
                    meta,
                }
            };
        }

        // The list is redrawn on every text change.
        search.TextChanged += (_, _) => Render();
        Render();
        // Load runs without being awaited. The Render call just before it has already put up the
        // loading hint.
        _ = Load();

        return Pane(
            Heading(Nook.Core.L.T("calendar.add.subscribe"), Nook.Core.L.T("calendar.subscribe.hint")),
            search,
            err,
            list);

        // On failure people stays empty and the error is shown. loaded is set either way, so the
        // list shows the no-colleagues hint instead of loading forever.
        async Task Load()
        {
            try { people = await store.CalendarPeople(); }
            catch (Exception x) { err.Text = x.Message; err.IsVisible = true; }
            loaded = true;
            Render();
        }
    }

    // ── create one of your own ──────────────────────────────────────────────

    static Control NewCalendar(Store store, Action done)
    {
        TextBlock Label(string t) => new() { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800, Margin = new(0, 0, 0, 6) };

        var name = new TextBox { PlaceholderText = Nook.Core.L.T("calendar.new.namePlaceholder"), FontSize = 15, MinHeight = 40, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
        // The colour starts at the first palette entry; only the name must be filled in.
        var color = Colors[0];
        var swatches = new WrapPanel();

        // Rebuilds all ten swatches so that only the selected one has the dark border and the
        // white check.
        void DrawSwatches()
        {
            swatches.Children.Clear();
            foreach (var c in Colors)
            {
                var pick = c;
                var on = c == color;
                var b = new Button
                {
                    Width = 32, Height = 32, Padding = new(0), Margin = new(0, 0, 10, 10), CornerRadius = new(16),
                    Background = Brush(c, Pal.Accent),
                    BorderBrush = on ? Pal.Gray900 : Avalonia.Media.Brushes.Transparent, BorderThickness = new(2),
                    Content = on ? Icons.Get("check", 15, Avalonia.Media.Brushes.White, 3) : null,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                // Picking a swatch stores its hex value and redraws, which moves the check.
                b.Click += (_, _) => { color = pick; DrawSwatches(); };
                swatches.Children.Add(b);
            }
        }
        DrawSwatches();

        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var create = Primary(Nook.Core.L.T("calendar.new.create"));
        create.HorizontalAlignment = HorizontalAlignment.Left;
        create.Click += async (_, _) =>
        {
            err.IsVisible = false;
            try
            {
                // A blank or whitespace-only name throws a localized message that the catch below
                // shows. This check comes before the button is disabled, so it stays clickable.
                if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception(Nook.Core.L.T("app.addCalendar.needName"));
                create.IsEnabled = false;
                // Sends the trimmed name and the hex colour from Colors.
                await store.AddCalendar(new { name = name.Text.Trim(), color });
                // On success done sets the change flag and closes the window, so the button is
                // only re-enabled on failure.
                done();
            }
            catch (Exception x)
            {
                err.Text = x.Message;
                err.IsVisible = true;
                create.IsEnabled = true;
            }
        };

        return Pane(
            Heading(Nook.Core.L.T("calendar.add.new"), Nook.Core.L.T("calendar.new.hint")),
            new StackPanel
            {
                Spacing = 20,
                Children =
                {
                    new StackPanel { Children = { Label(Nook.Core.L.T("common.name")), name } },
                    new StackPanel { Children = { Label(Nook.Core.L.T("calendar.colour")), swatches } },
                    err,
                    create,
                }
            });
    }

    // ── connect a calendar from somewhere else ──────────────────────────────

    static Control Connect(Window win, Store store, Action changed)
    {
        // One error line is shared by every card in this pane. Each action hides it first, and
        // Fail shows the exception's message there.
        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, Margin = new(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };

        void Fail(Exception x)
        {
            err.Text = x.Message;
            err.IsVisible = true;
        }

        // Holds the externally sourced calendars the user has already added.
        var addedList = new StackPanel();

        // Fetches all calendars and keeps the ics, zoho, google and microsoft kinds whose Mine is
        // not false, so a null Mine still counts. The old rows are cleared only after a successful
        // fetch, so on failure the previous list stays and the error is shown.
        async Task Listing()
        {
            try
            {
                var calendars = (await store.Calendars())
                    .Where(c => c.Kind is "ics" or "zoho" or "google" or "microsoft" && c.Mine != false).ToList();
                addedList.Children.Clear();
                if (calendars.Count == 0)
                {
                    var none = Hint(Nook.Core.L.T("app.addCalendar.noneYet"));
                    none.Margin = new(0, 12, 0, 0);
                    addedList.Children.Add(none);
                }
                foreach (var c in calendars)
                {
                    var b = Outline(Nook.Core.L.T("common.remove"), Pal.Red);
                    b.Click += async (_, _) =>
                    {
                        // Asks for confirmation using the calendar's name; cancelling leaves
                        // everything as it is.
                        if (!await Dialogs.Confirm(win, Nook.Core.L.T("calendar.removeConfirm", ("name", c.Name)), Nook.Core.L.T("common.remove"), true)) return;
                        try
                        {
                            await store.RemoveCalendar(c.Id);
                            changed();
                            // After a removal the list is fetched again, so the removed row
                            // disappears.
                            await Listing();
                        }
                        catch (Exception x) { Fail(x); }
                    };
                    DockPanel.SetDock(b, Dock.Right);
                    // Each row has the Remove button docked right, then the colour dot, the name
                    // trimmed at 360 wide, and a source label: zoho shows Zoho, google shows
                    // Google, microsoft shows Outlook, and ics shows the by-link text.
                    var dock = new DockPanel
                    {
                        MinHeight = 56,
                        Children =
                        {
                            b,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    Dot(c.Color),
                                    new TextBlock { Text = c.Name, FontSize = 15, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center,
                                        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360 },
                                    new TextBlock { Text = c.Kind switch { "zoho" => "Zoho", "google" => "Google", "microsoft" => "Outlook", _ => Nook.Core.L.T("app.addCalendar.byLink") },
                                        FontSize = 13, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center },
                                },
                            },
                        }
                    };
                    addedList.Children.Add(new Border { BorderBrush = Pal.Gray100, BorderThickness = new(0, 0, 0, 1), Child = dock });
                }
            }
            catch (Exception x) { Fail(x); }
        }

        // Every ConnectedCard registers its account loader here. ConnectedLoads runs them all at
        // once and completes when all have finished.
        var connectedLoads = new List<Func<Task>>();

        Task ConnectedLoads() => Task.WhenAll(connectedLoads.Select(l => l()));

        // Google and Outlook: the card shows only once the service is set up,
        // then lists the calendars of each signed-in account.
        Border ConnectedCard(string kind, string title, string sub, string brand)
        {
            // The out value from SignInButton is not needed here.
            var button = Mailboxes.SignInButton(kind, Nook.Core.L.T("mail.mailboxes.signInWith", ("provider", brand)), out _);
            // Asks the store for this kind's sign-in URL and opens it in the system browser. The
            // result is picked up later by the activation reload, not here.
            button.Click += async (_, _) =>
            {
                err.IsVisible = false;
                try
                {
                    var top = TopLevel.GetTopLevel(win);
                    if (top is not null) await top.Launcher.LaunchUriAsync(new Uri(await store.ConnectedCalendarStart(kind)));
                }
                catch (Exception x) { Fail(x); }
            };
            var card = Card(ProviderLogo(kind), title, sub, button, out var body);
            // Hidden until the options report the service as ready.
            card.IsVisible = false;

            // On a fetch failure the error is shown, and the card's visibility and body are left
            // as they were.
            async Task LoadAccounts()
            {
                ConnectedOptions opts;
                try { opts = await store.ConnectedCalendarOptions(kind); }
                catch (Exception x) { Fail(x); return; }

                // Visibility follows Ready on every reload. The body is then rebuilt with one
                // Inner panel per account, holding the email, an optional error and a row per
                // calendar.
                card.IsVisible = opts.Ready;
                body.Children.Clear();
                foreach (var a in opts.Accounts)
                {
                    var col = new StackPanel { Spacing = 2 };
                    col.Children.Add(new TextBlock { Text = a.Email, FontSize = 13, FontWeight = FontWeight.SemiBold,
                        Foreground = Pal.Gray500, Margin = new(0, 0, 0, 4) });
                    if (a.Error is not null)
                        col.Children.Add(new TextBlock { Text = a.Error, FontSize = 13, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap });
                    foreach (var c in a.Calendars)
                    {
                        // An added calendar gets a non-clickable check label, and only a not-added
                        // one gets an Add button. That is why the cast to Button below happens
                        // only in the not-added branch.
                        var rowButton = c.Added
                            ? (Control)new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 0, 14, 0),
                                Children = { Icons.Get("check", 14, Pal.Emerald),
                                    new TextBlock { Text = Nook.Core.L.T("calendar.added"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 } } }
                            : Outline(Nook.Core.L.T("common.add"));
                        rowButton.VerticalAlignment = VerticalAlignment.Center;
                        if (!c.Added)
                        {
                            // Copies the email and calendar id into locals for the click handler.
                            var email = a.Email;
                            var id = c.Id;
                            var b = (Button)rowButton;
                            b.Click += async (_, _) =>
                            {
                                err.IsVisible = false;
                                b.IsEnabled = false;
                                try
                                {
                                    // Sends the kind together with the account email and the
                                    // provider's calendar id.
                                    await store.AddCalendar(new { kind, email, calendarId = id });
                                    changed();
                                    // Reloads this card's accounts, which redraws the row as
                                    // added, and then the connected list. On failure only the
                                    // button is re-enabled.
                                    await LoadAccounts();
                                    await Listing();
                                }
                                catch (Exception x)
                                {
                                    Fail(x);
                                    b.IsEnabled = true;
                                }
                            };
                        }
                        DockPanel.SetDock(rowButton, Dock.Right);
                        col.Children.Add(new DockPanel
                        {
                            MinHeight = 40,
                            Children =
                            {
                                rowButton,
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        Dot(c.Color),
                                        new TextBlock { Text = c.Name, FontSize = 15, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center,
                                            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320 },
                                    },
                                },
                            },
                        });
                    }
                    body.Children.Add(Inner(col));
                }
            }

            // Registers the loader and returns the card before any load has run; loading starts at
            // the end of Connect.
            connectedLoads.Add(LoadAccounts);
            return card;
        }

        var googleCard = ConnectedCard("google", "Google Calendar", Nook.Core.L.T("calendar.connect.googleHint"), "Google");
        var microsoftCard = ConnectedCard("microsoft", "Outlook / Hotmail", Nook.Core.L.T("calendar.connect.microsoftHint"), "Microsoft");

        // Zoho state: a list of radio buttons, an optional name box, picked (account id and
        // calendar uid), and an add form that is shown only while something can be added.
        var zohoList = new StackPanel { Spacing = 2 };
        var zohoName = new TextBox { PlaceholderText = Nook.Core.L.T("app.calendarAdd.nameOptional"), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        (int Id, string Uid)? picked = null;
        var zohoAdd = Primary(Nook.Core.L.T("common.add"));
        var zohoForm = new DockPanel
        {
            Margin = new(0, 10, 0, 0), IsVisible = false,
        };
        // Without a picked calendar, a hint is shown and nothing is sent. Otherwise the account
        // id, uid and trimmed name ("" when empty) are sent, the name box is cleared, and the Zoho
        // list and connected list are reloaded. The button is enabled again after both success and
        // failure.
        zohoAdd.Click += async (_, _) =>
        {
            err.IsVisible = false;
            if (picked is null) { err.Text = Nook.Core.L.T("app.addCalendar.pickZoho"); err.IsVisible = true; return; }
            var choice = picked.Value;
            try
            {
                zohoAdd.IsEnabled = false;
                await store.AddCalendar(new { kind = "zoho", accountId = choice.Id, uid = choice.Uid, name = zohoName.Text?.Trim() ?? "" });
                zohoName.Text = "";
                changed();
                await LoadZoho();
                await Listing();
            }
            catch (Exception x) { Fail(x); }
            zohoAdd.IsEnabled = true;
        };
        // The Add button docks right, and the name box, added last, fills the rest of the form
        // row.
        zohoAdd.Margin = new(12, 0, 0, 0);
        DockPanel.SetDock(zohoAdd, Dock.Right);
        zohoForm.Children.Add(zohoAdd);
        zohoForm.Children.Add(zohoName);

        // Zoho sign-in opens the URL from MailOAuthUrl instead of ConnectedCalendarStart, but is
        // reloaded the same way, on activation.
        var zohoButton = Mailboxes.SignInButton("zoho", Nook.Core.L.T("mail.mailboxes.signInWith", ("provider", "Zoho")), out _);
        zohoButton.Click += async (_, _) =>
        {
            // Opens the provider's own page; the list reloads when the window
            // is activated again.
            try
            {
                var top = TopLevel.GetTopLevel(win);
                if (top is not null) await top.Launcher.LaunchUriAsync(new Uri(await store.MailOAuthUrl("zoho")));
            }
            catch (Exception x) { Fail(x); }
        };
        var zohoCard = Card(
            ProviderLogo("zoho"),
            Nook.Core.L.T("calendar.connect.zohoTitle"),
            Nook.Core.L.T("calendar.connect.zohoPick"),
            zohoButton, out var zohoBody);
        zohoBody.Children.Add(Inner(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Nook.Core.L.T("app.addCalendar.zohoTwoWay"), FontSize = 13, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 6) },
                zohoList,
                zohoForm,
            }
        }));
        // Clears the selection, shows a "looking" hint, then reads the JSON: accounts, each with
        // an id, an email and calendars carrying uid, name and an optional added flag. GetProperty
        // throws when a required key is missing, and the catch then clears the list and shows the
        // error.
        async Task LoadZoho()
        {
            picked = null;
            zohoList.Children.Clear();
            zohoList.Children.Add(Hint(Nook.Core.L.T("calendar.connect.zohoLooking")));
            try
            {
                var opts = await store.ZohoCalendarOptions();
                zohoList.Children.Clear();
                // Counts the calendars that can still be added, which decides whether the add form
                // is shown.
                var any = 0;
                var accounts = opts.GetProperty("accounts");
                foreach (var acct in accounts.EnumerateArray())
                {
                    var aid = acct.GetProperty("id").GetInt32();
                    zohoList.Children.Add(new TextBlock { Text = acct.GetProperty("email").GetString() ?? "", FontSize = 13,
                        FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500, Margin = new(0, 4, 0, 2) });
                    foreach (var c in acct.GetProperty("calendars").EnumerateArray())
                    {
                        var uid = c.GetProperty("uid").GetString() ?? "";
                        // A calendar counts as added only if the property exists and is JSON true;
                        // a missing, false or any other value means it can be picked.
                        var added = c.TryGetProperty("added", out var ad) && ad.ValueKind == JsonValueKind.True;
                        // One group name across all accounts means only one radio button is
                        // selected at a time. Added calendars are disabled and get a lowercase
                        // "added" suffix.
                        var rb = new RadioButton { GroupName = "zohocal", Content = c.GetProperty("name").GetString() + (added ? $"  ({Nook.Core.L.T("calendar.addedLower")})" : ""),
                            FontSize = 15, MinHeight = 36, IsEnabled = !added };
                        // Checking a button stores its account id and uid. Unchecking does not
                        // clear picked, but checking another button overwrites it.
                        rb.IsCheckedChanged += (_, _) =>
                        {
                            if (rb.IsChecked == true) picked = (aid, uid);
                        };
                        zohoList.Children.Add(rb);
                        if (!added) any++;
                    }
                }
                // With no Zoho accounts at all, a message about signing in first is shown.
                if (accounts.GetArrayLength() == 0)
                    zohoList.Children.Add(new TextBlock { Text = Nook.Core.L.T("calendar.connect.zohoFirst"), FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray600 });
                // The optional passwordOnly array lists accounts by email, joined with ", " into
                // one note.
                if (opts.TryGetProperty("passwordOnly", out var po) && po.GetArrayLength() > 0)
                {
                    var pw = string.Join(", ", po.EnumerateArray().Select(x => x.GetProperty("email").GetString()));
                    zohoList.Children.Add(new TextBlock
                    {
                        Text = Nook.Core.L.T("calendar.connect.zohoPasswordOnly", ("emails", pw)), FontSize = 13,
                        TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray600, Margin = new(0, 6, 0, 0),
                    });
                }
                var after = Hint(Nook.Core.L.T("app.calendar.afterSignIn"));
                after.Margin = new(0, 6, 0, 0);
                zohoList.Children.Add(after);
                // For example, two calendars that are both added give a count of 0, so the form
                // stays hidden.
                zohoForm.IsVisible = any > 0;
            }
            catch (Exception x)
            {
                zohoList.Children.Clear();
                Fail(x);
            }
        }

        // The link form sends the trimmed name and URL as typed; any rejection comes back from the
        // store and is shown through Fail.
        var linkName = new TextBox { PlaceholderText = Nook.Core.L.T("calendar.connect.namePlaceholder"), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        var link = new TextBox { PlaceholderText = Nook.Core.L.T("calendar.connect.link"), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        var linkAdd = Primary(Nook.Core.L.T("common.add"));
        linkAdd.HorizontalAlignment = HorizontalAlignment.Left;
        linkAdd.Click += async (_, _) =>
        {
            err.IsVisible = false;
            try
            {
                linkAdd.IsEnabled = false;
                await store.AddCalendar(new { kind = "ics", name = linkName.Text?.Trim() ?? "", url = link.Text?.Trim() ?? "" });
                // The chained assignment clears both boxes after a successful add.
                linkName.Text = link.Text = "";
                changed();
                await Listing();
            }
            catch (Exception x) { Fail(x); }
            linkAdd.IsEnabled = true;
        };
        var linkInner = Inner(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                linkName,
                link,
                new Border
                {
                    Background = Pal.Gray50, CornerRadius = new(8),
                    Padding = new(14),
                    Child = new StackPanel
                    {
                        Spacing = 5,
                        Children =
                        {
                            new TextBlock { Text = Nook.Core.L.T("calendar.connect.whereLink"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                            Hint("• " + Nook.Core.L.T("calendar.help.google")),
                            Hint("• " + Nook.Core.L.T("calendar.help.outlook")),
                            Hint("• " + Nook.Core.L.T("calendar.help.apple")),
                            Hint(Nook.Core.L.T("app.calendar.icsOnlyYou")),
                        }
                    }
                },
                linkAdd,
            }
        });
        // The link form starts hidden, and the chevron toggle below shows or hides it.
        linkInner.IsVisible = false;
        var toggle = Outline(Nook.Core.L.T("calendar.connect.addByLink"), null, Icons.Get("chevron-down", 14, Pal.Gray400));
        toggle.Click += (_, _) => linkInner.IsVisible = !linkInner.IsVisible;
        var linkCard = Card(
            LinkLogo(),
            Nook.Core.L.T("calendar.connect.icsTitle"), Nook.Core.L.T("calendar.connect.icsHint"),
            toggle, out var linkBody);
        linkBody.Children.Add(linkInner);

        // Runs on every window activation, such as returning from a browser sign-in. It reloads
        // the Google and Outlook accounts, the connected list and Zoho, and calls changed, which
        // also marks the dialog as changed.
        void Reload(object? sender, EventArgs e)
        {
            _ = ConnectedLoads();
            _ = Listing();
            _ = LoadZoho();
            changed();
        }
        // The handler is removed once the Google card leaves the visual tree, which happens when
        // Nav swaps in another pane. This stops a discarded pane from reloading on later
        // activations.
        win.Activated += Reload;
        googleCard.DetachedFromVisualTree += (_, _) => win.Activated -= Reload;
        // The three initial loads run at the same time without being awaited; each shows its own
        // result or the shared error.
        _ = Listing();
        _ = ConnectedLoads();
        _ = LoadZoho();

        // The shared error line sits above the cards, and the list of connected calendars comes
        // last.
        return Pane(
            Heading(Nook.Core.L.T("calendar.add.connect"), Nook.Core.L.T("calendar.connect.hint")),
            err,
            new StackPanel { Spacing = 16, Children = { googleCard, microsoftCard, zohoCard, linkCard } },
            new StackPanel
            {
                Margin = new(0, 32, 0, 0),
                Children =
                {
                    new TextBlock { Text = Nook.Core.L.T("calendar.connect.addedList"), FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, Margin = new(0, 0, 0, 10) },
                    new Border { Height = 1, Background = Pal.Gray200 },
                    addedList,
                }
            }
        );
    }
}
