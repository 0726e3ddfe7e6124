/*
 * Static helpers that build the admin panel's Avalonia controls, so every view shares one look.
 * Colors come from light/dark hex pairs resolved against Pal.Dark when each brush is made, and the
 * tint properties make a new brush on every read. HeaderRow and Row lay out cells through one
 * Cells routine with the same padding, so a header and its rows that share a column string line
 * up. Sheet builds the dialog windows, and Alert builds on it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Nook.Ui;

/*
 * The admin panel's shared toolkit. One card recipe: white surface, gray 200
 * hairline, 16 radius, clipped to its corners.
 */
internal static class AdminUi
{
    /* A palette color authored in the light/dark pair form. */
    public static IBrush Hex(uint light, uint dark) =>
        new SolidColorBrush(Color.FromUInt32(0xFF000000 | (Pal.Dark ? dark : light)));

    /* A faint wash of an accent. */
    public static IBrush Alpha(IBrush b, double opacity) =>
        b is ISolidColorBrush s ? new SolidColorBrush(s.Color, opacity) : b;

    /* Tile state tints are authored both as foreground and as a wash of the
       same hue. */
    public static IBrush AmberText => Hex(0xB45309, 0xFBBF24);
    public static IBrush AmberBg => Hex(0xFEF3C7, 0x3A2E12);
    public static IBrush GreenText => Hex(0x047857, 0x6EE7B7);
    public static IBrush GreenBg => Hex(0xECFDF5, 0x123128);
    public static IBrush RedText => Hex(0xB91C1C, 0xFCA5A5);
    public static IBrush RedBg => Hex(0xFEE2E2, 0x3A1A1A);

    /// <summary>
    /// Wrapping and trimming are tied together. Wrapped text is never ellipsized, and single-line
    /// text is cut with a trailing ellipsis when it runs out of room.
    /// </summary>
    public static TextBlock Text(string s, double size, FontWeight weight, IBrush color, bool wrap = false) =>
        new()
        {
            Text = s,
            FontSize = size,
            FontWeight = weight,
            Foreground = color,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Runs the setter once, at once, on the same instance and returns it, so one control can be
    /// configured inline inside a larger expression.
    /// </summary>
    public static T With<T>(this T c, System.Action<T> set) where T : Control { set(c); return c; }

    /// <summary>
    /// Each call adds another handler, so calling it twice on one button runs the action twice per
    /// click.
    /// </summary>
    public static Button WithClick(this Button b, System.Action click) { b.Click += (_, _) => click(); return b; }

    public static T Center<T>(T c) where T : Control
    {
        c.HorizontalAlignment = HorizontalAlignment.Center;
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    /* A control that is parented elsewhere must first leave its current
       parent. */
    public static void Detach(Control c)
    {
        // Only panel, decorator and content-control parents are handled. A control under any other
        // parent stays attached, and one with no parent is left alone. Avalonia rejects adding a
        // control that already has a parent.
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case Decorator d: d.Child = null; break;
            case ContentControl cc: cc.Content = null; break;
        }
    }

    /// <summary>
    /// Top alignment keeps the card at its content's height instead of stretching to fill a taller
    /// row or grid cell.
    /// </summary>
    public static Border Card(Control child, Thickness padding) => new()
    {
        Background = Pal.Surface,
        BorderBrush = Pal.Gray200,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = padding,
        ClipToBounds = true,
        Child = child,
        VerticalAlignment = VerticalAlignment.Top
    };

    /// <summary>
    /// A radius of 99 is more than half of any pill this small, so both ends are fully rounded
    /// whatever the text length.
    /// </summary>
    public static Control Pill(string text, IBrush fg, IBrush bg) => new Border
    {
        Background = bg,
        CornerRadius = new CornerRadius(99),
        Padding = new Thickness(9, 3),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = fg,
            TextTrimming = TextTrimming.CharacterEllipsis
        }
    };

    public static Control Badge(string text, IBrush fg, IBrush bg) => new Border
    {
        Background = bg,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = fg
        }
    };

    /// <summary>
    /// Yields lazily, only when enumerated. At most one status tag comes out, and deleted wins over
    /// closed. The suspended badge is dropped once deleted. Suspended and closed but not deleted
    /// gives the closed tag plus the badge. Deleted and suspended gives only the deleted tag.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Control> Tags(Nook.Core.AdminWorkspace w)
    {
        if (w.ClosedAt != null || w.DeletedAt != null)
            yield return Dialogs.Tag(w.DeletedAt != null
                ? Nook.Core.L.T("admin.deleted")
                : Nook.Core.L.T("admin.closed"));
        if (w.SuspendedAt != null && w.DeletedAt == null)
            yield return Badge(
                Nook.Core.L.T("admin.suspended"), RedText, RedBg);
    }

    public static string Initials(string name)
    {
        // Splits on spaces, drops empty pieces and takes the upper-cased first letter of at most
        // two words. "ada  lovelace king" gives "AL".
        string initials = string.Concat(name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));
        // A name that is empty or only spaces yields no letters, so "?" is shown instead.
        return string.IsNullOrEmpty(initials) ? "?" : initials;
    }

    public static Control Initial(string name, double size)
    {
        // A deterministic string hash: the same name always gives the same h, so a person keeps
        // the same avatar tint on every screen and run.
        int h = 0;
        foreach (char ch in name) h = h * 31 + ch;
        IBrush tint = Pal.AvatarColor(h);
        return new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(8),
            Background = Alpha(tint, 0.15),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Center(Text(Initials(name), size * 0.4, FontWeight.SemiBold, tint))
        };
    }

    /* A round icon button: a 34 circle, transparent at rest, the icon at
       gray 600. */
    public static Button RoundIcon(string icon, string tip, System.Action click, double size = 34)
    {
        // A corner radius of half the size makes the button a circle. The default 34 gives a
        // radius of 17.
        var button = new Button
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icons.Get(icon, 17, Pal.Gray600),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tip);
        // The tip serves both as the hover tooltip and as the accessible name, since an icon-only
        // button has no text of its own.
        AutomationProperties.SetName(button, tip);
        // A null action is allowed and leaves the button without a click handler.
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    public static Button Secondary(string text, string icon = null)
    {
        // The content is a horizontal stack holding an optional icon and then a label. Tint
        // depends on this layout to find and recolor both.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) content.Children.Add(Icons.Get(icon, 14, Pal.Gray700));
        content.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13, FontWeight = FontWeight.Medium,
            Foreground = Pal.Gray700, VerticalAlignment = VerticalAlignment.Center
        });
        return new Button
        {
            Content = content,
            Background = Pal.Surface,
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /* A secondary button's icon and label take the same color, so the two
       always match. */
    public static void Tint(Button b, IBrush color)
    {
        // Buttons whose content is not a stack panel are left untouched.
        if (b.Content is not StackPanel p) return;
        foreach (var child in p.Children)
            switch (child)
            {
                case TextBlock t: t.Foreground = color; break;
                // An icon is recognized only as a Viewbox holding a Canvas. Each Path in it gets a
                // new stroke and its fill is left as is. Any other child keeps its color.
                case Viewbox { Child: Canvas { Children: var kids } }:
                    foreach (var shape in kids.OfType<Avalonia.Controls.Shapes.Path>())
                        shape.Stroke = color;
                    break;
            }
    }

    /* A compact row button; a danger one reddens its border and label. */
    public static Button Small(string text, bool danger) => new()
    {
        Content = text,
        FontSize = 12,
        FontWeight = FontWeight.Medium,
        Padding = new Thickness(9, 4),
        CornerRadius = new CornerRadius(7),
        Background = Pal.Surface,
        BorderThickness = new Thickness(1),
        BorderBrush = danger ? Hex(0xFECACA, 0x5A2424) : Pal.Gray200,
        Foreground = danger ? RedText : Pal.Gray700
    };

    /// <summary>
    /// A danger primary swaps only the fill, from accent to red. The text stays white in both
    /// cases.
    /// </summary>
    public static Button Primary(string text, bool danger = false) => new()
    {
        Content = text,
        FontWeight = FontWeight.SemiBold,
        Background = danger ? Pal.Red : Pal.Accent,
        Foreground = Brushes.White,
        Padding = new Thickness(14, 8),
        CornerRadius = new CornerRadius(10)
    };

    /* A text-only link: accent colored, left-aligned, underline on hover. */
    public static Control Link(string text, System.Action click)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Pal.AccentText,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // The underline follows the pointer: it is set on enter and cleared on exit.
        label.PointerEntered += (_, _) => label.TextDecorations = TextDecorations.Underline;
        label.PointerExited += (_, _) => label.TextDecorations = null;
        label.PointerReleased += (_, e) =>
        {
            // Only a release of a press that began with the left button acts, so right and middle
            // clicks do nothing.
            if (e.InitialPressMouseButton == MouseButton.Left) click();
        };
        return label;
    }

    /* A segmented tray: rounded gray tray, white raised item, soft shadow on
       the selected item. */
    public static Control Segmented((string Value, string Label)[] items, string selected,
        System.Action<string> pick)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (value, label) in items)
        {
            // The item is chosen by value, not label. If no value matches, nothing looks selected.
            // Duplicate values would all look selected.
            bool on = value == selected;
            var item = new Border
            {
                Background = on ? Pal.Surface : Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6),
                BoxShadow = on ? BoxShadows.Parse("0 1 3 0 #1A000000") : default,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontWeight = on ? FontWeight.SemiBold : FontWeight.Medium,
                    Foreground = on ? Pal.Gray900 : Pal.Gray600
                }
            };
            // The selected item gets no handler, so clicking it again does nothing. The tray is
            // not restyled here: pick only reports the value, and the caller must rebuild the tray
            // to move the highlight.
            if (!on) item.PointerReleased += (_, e) =>
            { if (e.InitialPressMouseButton == MouseButton.Left) pick(value); };
            p.Children.Add(item);
        }
        return new Border
        {
            Background = Pal.Gray100,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            Child = p,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /* Lays the cells into the given columns, with a 12 px gap after every
       cell but the last. */
    private static Grid Cells(string cols, System.Collections.Generic.IReadOnlyList<Control> cells)
    {
        // Cell i goes into column i, so the column string should define at least as many columns
        // as there are cells.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(cols) };
        for (int i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            // Only the right margin is overwritten, with the other three kept. With three cells,
            // the first two get a 12 px right gap and the last touches the row's padding. The
            // passed-in controls are changed in place.
            if (i < cells.Count - 1)
                c.Margin = new Thickness(c.Margin.Left, c.Margin.Top, 12, c.Margin.Bottom);
            Grid.SetColumn(c, i);
            g.Children.Add(c);
        }
        return g;
    }

    /* Caption header: 12 gray 500, gray 50 fill, hairlines top and bottom. */
    public static Control HeaderRow(string cols, string[] titles) => new Border
    {
        Background = Pal.Gray50,
        BorderBrush = Pal.Gray200,
        BorderThickness = new Thickness(0, 1),
        Padding = new Thickness(24, 9),
        Child = Cells(cols, titles.Select(t => (Control)Text(t, 12, FontWeight.Medium, Pal.Gray500)).ToList())
    };

    /* A table row with a hairline bottom; clickable rows highlight on hover. */
    public static Control Row(string cols, System.Collections.Generic.IReadOnlyList<Control> cells, System.Action click, double minHeight = 68)
    {
        // The 24 px horizontal padding matches HeaderRow's, which keeps captions above their cells
        // when both use the same column string.
        var r = new Border
        {
            MinHeight = minHeight,
            Padding = new Thickness(24, 10),
            BorderBrush = Pal.Gray100,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            Child = Cells(cols, cells)
        };
        if (click != null)
        {
            r.Cursor = new Cursor(StandardCursorType.Hand);
            r.PointerEntered += (_, _) => r.Background = Pal.Gray50;
            r.PointerExited += (_, _) => r.Background = Brushes.Transparent;
            r.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left) click();
            };
        }
        return r;
    }

    public static Control Empty(string text) => new TextBlock
    {
        Text = text, Foreground = Pal.Gray500, FontSize = 13,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 32)
    };

    /* Below a width the columns can no longer give every cell its padding,
       the panel scrolls rather than crowd; above it the table grows. */
    public static Control Wide(Control table, double min)
    {
        // The minimum width makes the table refuse to shrink below min. The horizontal scrollbar
        // then appears only while the viewport is narrower than that, and disabling vertical
        // scrolling keeps the table at the viewport's height.
        table.MinWidth = min;
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = table
        };
    }

    /* A dialog sheet centered on its owner: sized to its content, or, given a
       height, resizable and capped to the owner's screen less a margin. */
    public static Window Sheet(Window owner, string title, double width, double? height = null)
    {
        var win = new Window
        {
            Title = title,
            Width = width,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
            CanResize = height != null
        };
        // With a height the sheet is capped at the owner screen's working height in
        // device-independent units, less 60, and that cap never goes below 400. At 1440 physical
        // pixels and 1.5 scaling the cap is 960 - 60 = 900, so a requested 1000 becomes 900. With
        // no screen found the code assumes 1000 pixels, and a non-positive scaling counts as 1.
        if (height is double sheetHeight)
            win.Height = System.Math.Min(sheetHeight,
                System.Math.Max(400, (owner.Screens.ScreenFromWindow(owner)?.WorkingArea.Height ?? 1000)
                    / (owner.RenderScaling > 0 ? owner.RenderScaling : 1) - 60));
        else
            win.SizeToContent = SizeToContent.Height;
        return win;
    }

    /* The app's one-button alert, for the admin panel's own messages. */
    public static async System.Threading.Tasks.Task Alert(Window owner, string text)
    {
        // The title is fixed rather than taken from the caller, and the 400 width with no height
        // makes the alert size itself to its text.
        var win = Sheet(owner, "Nook", 400);
        var ok = Primary(Nook.Core.L.T("common.ok"));
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        // OK is the only close path built here. Closing the window ends the ShowDialog await
        // below.
        ok.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray800 }, ok }
        };
        // Modal to the owner: the returned task finishes only once the alert has been closed.
        await win.ShowDialog(owner);
    }

    public static Control Section(string title, params Control[] children)
    {
        // The bold title comes first, then the children in the order given, all spaced 10 apart.
        var p = new StackPanel { Spacing = 10 };
        p.Children.Add(Text(title, 14, FontWeight.Bold, Pal.Gray900));
        foreach (var c in children) p.Children.Add(c);
        return p;
    }
}
