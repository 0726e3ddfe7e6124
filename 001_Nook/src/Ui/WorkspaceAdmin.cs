/*
 * Builds the workspace administration panel that opens inside the main window, with a sidebar of
 * sections and a scrollable page on the right. Show finds the owning window, asks MainView for a
 * panel, creates a Page, selects the requested section, then waits until the panel closes. Each
 * call to Select rebuilds both the sidebar buttons and the page content, and clicking a sidebar
 * button calls Select again. Tabs decides which sections the store's permissions allow. The pages
 * share small helpers for titled groups, inputs, buttons, status notes and rows, and Run reports
 * the outcome of each async action in a note.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Nook.Core;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock = Avalonia.Controls.Dock;

namespace Nook.Ui;

/// <summary>
/// Workspace management, shown as a panel inside the main window: a sidebar of
/// sections on the left and the selected section's page on the right.
/// </summary>
public static partial class WorkspaceAdmin
{
    /// <summary>
    /// Compares the role to the literal "owner"; when Me is null the comparison is false, so the
    /// account is treated as a non-owner.
    /// </summary>
    private static bool IsOwner(Store s) => s.Me?.Role == "owner";

    /// The sections this account gets, in order. Leaving is open to everyone, and
    /// the owner's entry says "Close workspace" because that is what it does for them.
    private static (string id, string label, string icon)[] Tabs(Store s) =>
        new List<(string id, string label, string icon)>
        {
            ("general",  L.T("settings.tab.general"),   "building-2"),
            ("people",   L.T("groups.peopleLabel"),      "users"),
            ("invites",  L.T("app.workspace.tab.invites"),   "mail"),
            ("groups",   L.T("groups.title"),            "at-sign"),
            ("bots",     L.T("bots.title"),              "cpu"),
            ("emoji",    L.T("app.workspace.tab.customEmoji"),    "smile"),
            ("leave",    IsOwner(s) ? L.T("modals.close.title") : L.T("modals.leave.confirm"), "door-open"),
        }.Where(t => t.id switch
        {
            "general" => s.IsAdmin,
            "people" => s.IsAdmin,
            "invites" => s.CanInvite,
            "bots" => s.CanInvite,
            "emoji" => s.Me?.IsGuest == false,
            _ => true,
        }).ToArray();

    /// <summary>
    /// Returns at once if the control is not inside a Window or no panel could be shown; otherwise
    /// the task completes only when the panel closes.
    /// </summary>
    public static async Task Show(Control from, Store store, string tab)
    {
        if (TopLevel.GetTopLevel(from) is not Window owner) return;
        // A panel inside the main window, not a window of its own.
        var panel = MainView.Of(from)?.ShowPanel(false, 940, 680);
        if (panel == null) return;
        new Page(store, panel, owner).Select(tab);
        await panel.WhenClosed;
    }

    private sealed partial class Page
    {
        /// <summary>
        /// The store supplies both the permission checks and the data every page reads.
        /// </summary>
        private readonly Store store;
        /// <summary>
        /// The panel this page fills; closing it ends the awaited Show call.
        /// </summary>
        private readonly Sheet win;
        private readonly Window owner;
        /// <summary>
        /// Holds the sidebar buttons, which Select clears and recreates on every switch.
        /// </summary>
        private readonly StackPanel list = new() { Spacing = 2 };
        /// <summary>
        /// Hosts whichever section page is currently selected.
        /// </summary>
        private readonly ScrollViewer scroll = new();
        /// <summary>
        /// Always overwritten by Select, which falls back to a permitted tab.
        /// </summary>
        private string tab = "groups";

        public Page(Store store, Sheet win, Window owner)
        {
            this.store = store;
            this.win = win;
            this.owner = owner;
            // Attached once here rather than in Select, which runs again on every section switch
            // and would otherwise stack duplicate handlers.
            emojiName.TextChanged += onNameTyped;

            var side = new StackPanel { Margin = new Thickness(20), Spacing = 2 };
            side.Children.Add(new TextBlock { Text = store.Workspace?.Name ?? L.T("emoji.workspace"), FontSize = 20, FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray900, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            side.Children.Add(new TextBlock { Text = L.T("modals.workspace.title"), FontSize = 13, Foreground = Pal.Gray500 });
            side.Children.Add(new Border { Height = 14 });
            side.Children.Add(list);
            var sidebar = new Border
            {
                Width = 230, Background = Pal.Gray50, BorderBrush = Pal.Gray200,
                BorderThickness = new Thickness(0, 0, 1, 0), Child = side,
            };

            var close = new Button
            {
                Content = Icons.Get("x", 14, Pal.Gray500),
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = Pal.Gray100, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(14),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(close, L.T("common.close"));
            close.Click += (_, _) => win.Close();
            // Escape closes the panel from any focused control inside it, since key events bubble
            // up to the panel.
            win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };

            // The fixed first column matches the sidebar's width of 230.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };
            grid.Children.Add(sidebar);
            // The close button shares a Panel with the scroll viewer, so it sits over the page's
            // top-right corner instead of taking its own row.
            var main = new Panel { Children = { scroll, close } };
            Grid.SetColumn(main, 1);
            grid.Children.Add(main);
            win.Content = grid;
        }

        public void Select(string id)
        {
            var tabs = WorkspaceAdmin.Tabs(store);
            // An id the account may not see falls back to the first permitted tab. The list is
            // never empty, because groups and leave pass the filter in every case. For example, a
            // request for "people" from a non-admin who cannot invite lands on "groups".
            tab = tabs.Any(t => t.id == id) ? id : tabs[0].id;
            list.Children.Clear();
            foreach (var t in tabs)
            {
                var on = t.id == tab;
                var btn = new Button
                {
                    Background = on ? Pal.AccentSoft : Brushes.Transparent,
                    BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 8), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
                    {
                        new Border { Width = 18, Child = Icons.Get(t.icon, 15, on ? Pal.AccentText : Pal.Gray700) },
                        new TextBlock { Text = t.label, FontSize = 14, FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
                            Foreground = on ? Pal.AccentText : Pal.Gray700 },
                    } },
                };
                var tid = t.id;
                // Clicking reruns Select with this tab's id, which redraws the highlight and
                // replaces the page.
                btn.Click += (_, _) => Select(tid);
                list.Children.Add(btn);
            }
            // Each page starts from the top.
            var content = new StackPanel { Spacing = 28, Margin = new Thickness(32, 28, 56, 28), MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Left };
            // The default arm only handles "groups", because Select has already checked that tab
            // is one of the permitted ids.
            var page = tab switch
            {
                "general" => GeneralRows(),
                "people" => People(),
                "invites" => Invites(),
                "bots" => Bots(),
                "emoji" => Emoji(),
                "leave" => LeaveRows(),
                _ => Groups(),
            };
            // Pages such as People are iterator methods, so their bodies run only now, while this
            // loop enumerates them.
            foreach (var c in page) content.Children.Add(c);
            scroll.Content = content;
            scroll.Offset = default;
        }

        /// <summary>
        /// An empty string stands in when the store has no workspace id.
        /// </summary>
        private string Wid => store.WorkspaceId ?? "";

        /// <summary>
        /// Stacks a bold title, an optional wrapped hint beneath it, and then the given controls,
        /// 10 apart.
        /// </summary>
        private static Control Group(string title, string? hint, params Control[] content)
        {
            var stack = new StackPanel { Spacing = 10, Children =
            {
                new StackPanel { Spacing = 3, Children =
                {
                    new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold,
                        Foreground = Pal.Gray900 },
                } }.With(c => { if (hint != null) c.Children.Add(new TextBlock { Text = hint, FontSize = 13,
                    Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap }); }),
            } };
            foreach (var c in content) stack.Children.Add(c);
            return stack;
        }

        private static TextBox Input(string text = "", string placeholder = "") => new()
        {
            Text = text, PlaceholderText = placeholder, FontSize = 14,
            Width = 420, HorizontalAlignment = HorizontalAlignment.Left,
        };

        /// <summary>
        /// "primary" gives white text on the accent colour, "danger" gives red text on the surface
        /// colour, and any other kind gives gray text on the surface colour.
        /// </summary>
        private static Button Btn(string title, string kind = "primary") => new()
        {
            Content = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = kind == "primary" ? Brushes.White : kind == "danger" ? Pal.Red : Pal.Gray800 },
            Background = kind == "primary" ? Pal.Accent : Pal.Surface,
            BorderBrush = kind == "primary" ? Brushes.Transparent : Pal.Gray300, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// Dims the button to 0.45 opacity and stops it receiving clicks, but it stays visible and
        /// in the layout.
        /// </summary>
        private static void On(Button b, bool on) { b.Opacity = on ? 1 : 0.45; b.IsHitTestVisible = on; }

        /// <summary>
        /// Stays hidden until Say gives it text.
        /// </summary>
        private static TextBlock Note() => new() { FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        private static void Say(TextBlock note, string text, bool error = false)
        {
            note.Text = text;
            note.Foreground = error ? Pal.Red : Pal.AccentText;
            // Passing an empty string hides the note again.
            note.IsVisible = text.Length > 0;
        }

        private static Control Line() => new Border { Height = 1, Background = Pal.Gray100 };

        /// <summary>
        /// The right control is added first because a DockPanel gives its last child the remaining
        /// space. The left control therefore fills everything the right one does not take.
        /// </summary>
        private static Control Row(Control left, Control? right)
        {
            var row = new DockPanel();
            if (right != null) { right.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(right, Avalonia.Controls.Dock.Right); row.Children.Add(right); }
            row.Children.Add(left);
            return row;
        }

        /// <summary>
        /// On success the note shows the done text, or is hidden when there is none. Any exception
        /// is caught and its Message is shown in red, so a failed call never reaches the caller.
        /// </summary>
        private async Task Run(TextBlock note, Func<Task> f, string? done = null)
        {
            try { await f(); if (done != null) Say(note, done); else note.IsVisible = false; }
            catch (Exception e) { Say(note, e.Message, true); }
        }

        /// <summary>
        /// Shows a tile with the workspace's initial on its accent colour straight away, and swaps
        /// in the logo image later if one downloads.
        /// </summary>
        private Control Logo(double size)
        {
            var ws = store.Workspace;
            IBrush accent;
            // A missing accent, or one that Color.Parse rejects, falls back to the default accent.
            try { accent = ws?.Accent is { } c ? new SolidColorBrush(Color.Parse(c)) : Pal.Accent; }
            catch { accent = Pal.Accent; }
            var box = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.25), ClipToBounds = true, Background = accent,
                Child = new TextBlock { Text = (ws?.Name ?? "N").Substring(0, 1).ToUpperInvariant(), FontSize = size * 0.5, FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            if (ws?.LogoUrl is { } url)
                store.Api.Bytes(url).ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Bytes that Bitmap cannot decode throw here; the exception is
                            // swallowed and the letter stays.
                            try { box.Child = new Avalonia.Controls.Image { Source = new Bitmap(new MemoryStream(t.Result)), Stretch = Stretch.UniformToFill }; } catch { }
                        });
                });
            return box;
        }

        /// <summary>
        /// Returns null when the user cancels, because the picker then returns no files.
        /// </summary>
        private async Task<IStorageFile?> PickFile(string title, params string[] patterns)
        {
            var files = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title, AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(title) { Patterns = patterns } },
            });
            return files.FirstOrDefault();
        }

        /// <summary>
        /// The extension is lowercased first, so "Cat.PNG" maps to image/png. Any other extension,
        /// including none, maps to image/jpeg.
        /// </summary>
        private static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg",
        };

        /// <summary>
        /// All rows share one note, and each PersonRow is handed Build so it can call it again.
        /// </summary>
        private IEnumerable<Control> People()
        {
            var note = Note();
            var query = Input("", L.T("modals.people.find"));
            var rows = new StackPanel();
            void Build()
            {
                rows.Children.Clear();
                // A blank or whitespace-only query matches every user.
                var q = query.Text?.Trim() ?? "";
                // Deactivated accounts sort after active ones, so they can be reactivated or
                // deleted. Anyone named "Anonymous" sorts after everyone else, then names sort
                // case-insensitively.
                var all = store.Users.Values.Where(u => q == "" || u.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.Deactivated == true ? 1 : 0).ThenBy(u => u.Name == "Anonymous" ? 1 : 0).ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // A separator line follows every row, including the last one.
                foreach (var u in all) { rows.Children.Add(PersonRow(u, note, Build)); rows.Children.Add(Line()); }
            }
            // The whole list is rebuilt on every keystroke.
            query.TextChanged += (_, _) => Build();
            // Fills the list once so it is populated before the group is yielded.
            Build();
            // This count leaves out deactivated accounts, which the list above shows last.
            var active = store.Users.Values.Count(u => !u.Deactivated.GetValueOrDefault());
            // The hint combines the active count with the workspace name, falling back to a
            // generic label when there is no workspace.
            yield return Group(L.T("groups.peopleLabel"), L.T("app.workspace.activeIn", ("count", active), ("workspace", store.Workspace?.Name ?? L.T("app.workspace.thisWorkspace"))),
                query, note, rows);
        }
    }
}
