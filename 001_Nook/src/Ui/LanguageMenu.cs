using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// The language chooser: a field showing the current choice that opens
/// a popup list, with the device's own language ("system") at the top
/// and the app's languages below it. Each language row also shows the
/// language's name in the page's current language when that differs.
/// The selected row is tinted and carries a check.
///
/// <para>The list is a <c>Popup</c> anchored below the field with light
/// dismiss. The field and the popup both handle the keyboard: Up, Down,
/// Enter and Space open it; once open, Up and Down move the row cursor,
/// Home and End jump to the ends, Enter and Space pick, and Escape
/// closes.</para>
/// </summary>
public static class LanguageMenu
{
    /// <summary>
    /// The outer key is the page language and the inner key is the language being named. For
    /// example, with the page in German, NamesIn["de"]["fr"] is "Französisch". A page language with
    /// no entry here shows no subtitles.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> NamesIn = new()
    {
        ["en"] = new() { ["en"] = "English", ["es"] = "Spanish", ["it"] = "Italian",
                         ["fr"] = "French", ["de"] = "German", ["pl"] = "Polish" },
        ["es"] = new() { ["en"] = "Inglés", ["es"] = "Español", ["it"] = "Italiano",
                         ["fr"] = "Francés", ["de"] = "Alemán", ["pl"] = "Polaco" },
        ["it"] = new() { ["en"] = "Inglese", ["es"] = "Spagnolo", ["it"] = "Italiano",
                         ["fr"] = "Francese", ["de"] = "Tedesco", ["pl"] = "Polacco" },
        ["fr"] = new() { ["en"] = "Anglais", ["es"] = "Espagnol", ["it"] = "Italien",
                         ["fr"] = "Français", ["de"] = "Allemand", ["pl"] = "Polonais" },
        ["de"] = new() { ["en"] = "Englisch", ["es"] = "Spanisch", ["it"] = "Italienisch",
                         ["fr"] = "Französisch", ["de"] = "Deutsch", ["pl"] = "Polnisch" },
        ["pl"] = new() { ["en"] = "Angielski", ["es"] = "Hiszpański", ["it"] = "Włoski",
                         ["fr"] = "Francuski", ["de"] = "Niemiecki", ["pl"] = "Polski" },
    };

    /// A language's name in the page's own tongue, or null when that
    /// is what the row already reads as — and when our dictionaries
    /// have no name for it, which is better than a guess.
    private static string? NameHere(string code) =>
        code == L.Lang ? null
            : NamesIn.TryGetValue(L.Lang, out var names) && names.TryGetValue(code, out var name)
                && !string.Equals(name, L.Names[code], StringComparison.OrdinalIgnoreCase)
                ? name : null;

    /// `selected` is a language code, or <c>"system"</c> to follow the
    /// device. `pick` fires only when the choice actually changes.
    public static Control Create(string selected, Action<string> pick)
    {
        // The holder stays fixed for the host while its content is rebuilt after each change of
        // choice.
        var holder = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left };
        holder.Content = Build(selected, pick, holder);
        return holder;
    }

    private static Control Build(string selected, Action<string> pick, ContentControl owner)
    {
        // The "system" label names the device's language inside the translated phrase, so it reads
        // differently on each device.
        var autoLabel = L.T("settings.language.system", ("language", L.Names[L.SystemLanguage]));
        var open = false;
        var hover = false;
        var chevron = Icons.Get("chevron-down", 14, Pal.Gray500, 2.5);
        chevron.RenderTransform = new RotateTransform(0);

        var flag = new Grid { ColumnDefinitions = new("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center }; // ColumnDefinitions: parse-safe, fixed three lanes
        // The globe stays whatever the language: the field names the
        // control, the popup rows name the language.
        var globe = Icons.Get("globe", 15, Pal.AccentText, 2.2);
        globe.VerticalAlignment = VerticalAlignment.Center;
        var label = new TextBlock
        {
            Text = selected == "system" ? autoLabel : L.Names.GetValueOrDefault(selected, selected),
            FontSize = 14, FontWeight = FontWeight.Medium, Foreground = Pal.Gray900,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(globe, 0); Grid.SetColumn(label, 1); Grid.SetColumn(chevron, 2);
        flag.Children.Add(globe); flag.Children.Add(label); flag.Children.Add(chevron);

        var field = new Border
        {
            Width = 320, Height = 38, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true,
            Child = flag,
        };
        AutomationLabel(field, L.T("settings.language.label"));

        var stack = new StackPanel { Spacing = 2 };
        var popup = new Popup
        {
            PlacementTarget = field, Placement = PlacementMode.BottomEdgeAlignedLeft, VerticalOffset = 6,
            IsLightDismissEnabled = true,
            Child = new Border
            {
                Width = 300, Background = Pal.Surface, BorderBrush = Pal.Gray200,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 14),
                BoxShadow = BoxShadows.Parse("0 8 24 0 #29000000"),
                Child = stack,
            },
        };
        // When light dismiss closes the popup, `open` is still true. Clearing it here keeps the
        // field style and the chevron in step with the popup. If the close came from SetOpen,
        // `open` is already false and this does nothing.
        popup.Closed += (_, _) => { if (open) { open = false; Restyle(); } }; // light dismiss: the tap already closed it
        var rows = new List<(string Code, Border Row)>();
        // -1 means no row is lit. Key handling and Focus both rely on that meaning.
        int active = -1;

        void Restyle()
        {
            field.Background = hover || open ? Pal.Gray50 : Pal.Surface;
            field.BorderBrush = open ? Pal.Accent : Pal.Gray200;
            field.BorderThickness = new Thickness(open ? 1.5 : 1);
            ((RotateTransform)chevron.RenderTransform!).Angle = open ? 180 : 0;
        }

        // The row cursor follows the open menu and nothing else: at
        // rest no row wears the highlight.
        void Focus(int i)
        {
            // Every row is repainted, so only one row ever carries the highlight. Passing -1
            // clears them all back to their rest brush.
            for (int k = 0; k < rows.Count; k++)
                rows[k].Row.Background = k == i ? Pal.Gray100 : (IBrush)rows[k].Row.Tag!;
            active = i;
        }

        void SetOpen(bool on)
        {
            open = on;
            popup.IsOpen = on;
            Restyle();
            // Closing hands focus back to the field, so Space opens it
            // again.
            if (!on) field.Focus();
        }

        void Pick(string code)
        {
            SetOpen(false);
            // Reselecting the same choice still closes the menu, but it neither rebuilds nor calls
            // `pick`.
            if (code == selected) return; // reselecting changes nothing
            // Rebuilding swaps a fresh tree into the holder, so the field label, the tint and the
            // check all follow the new choice without patching any controls in place. The old
            // popup and its handlers go with the replaced content.
            owner.Content = Build(code, pick, owner);
            pick(code);
        }

        Border Row(string code, string title, string? sub, bool device)
        {
            var on = code == selected;
            Control icon;
            if (device)
            {
                icon = Icons.Get("laptop", 13, Pal.AccentText, 2.4);
            }
            else
            {
                icon = new TextBlock
                {
                    Text = code.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold,
                    Foreground = Pal.AccentText,
                };
            }
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            var flag = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Pal.AccentSoft, Child = icon,
            };

            var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(flag);
            text.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (sub is not null) text.Children.Add(new TextBlock
            {
                Text = sub, FontSize = 12, Foreground = Pal.Gray500,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var bar = new Grid { ColumnDefinitions = new("*,Auto") };
            bar.Children.Add(text);
            if (on)
            {
                var tick = Icons.Get("check", 13, Pal.Accent, 3);
                tick.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(tick, 1);
                bar.Children.Add(tick);
            }

            // Only the selected row has a tinted rest. Every other row returns to transparent.
            IBrush rest = on ? AccentSoftHalf() : Brushes.Transparent;
            var row = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(7),
                Padding = new Thickness(8, 0),
                Background = rest,
                Child = bar,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The row looks up its own index on hover rather than
            // capturing one.
            row.PointerEntered += (_, _) => Focus(rows.FindIndex(r => r.Row == row));
            // Restores only this row's rest brush. Focus reads every row's Tag, so the keyboard
            // cursor can point at a row that no longer shows the highlight.
            row.PointerExited += (_, _) => { row.Background = rest; };
            row.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Pick(code); };
            // Focus runs outside Row, so it has no access to `rest`. The Tag carries each row's
            // rest brush to it.
            row.Tag = rest; // the row's own rest, in `Focus`'s hands
            rows.Add((code, row));
            return row;
        }

        field.PointerEntered += (_, _) => { hover = true; Restyle(); };
        field.PointerExited += (_, _) => { hover = false; Restyle(); };
        field.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            SetOpen(!open);
            // Only a click that opens the menu clears the cursor. Keyboard opening sets it to the
            // current row instead.
            if (open) Focus(-1); // no row lit until the pointer or a key moves the cursor
        };

        field.KeyDown += OnKey;
        // The popup's content sits in its own layer, so keys pressed there do not reach the field.
        // Both need the same handler.
        popup.KeyDown += OnKey;

        void OnKey(object? _, KeyEventArgs e)
        {
            if (!open)
            {
                if (e.Key is Key.Space or Key.Up or Key.Down or Key.Enter)
                {
                    SetOpen(true);
                    // Opening from the keyboard starts on the current choice. FindIndex returns -1
                    // for a selected code that has no row, and Max turns that into 0, the "system"
                    // row.
                    Focus(Math.Max(0, rows.FindIndex(r => r.Code == selected)));
                    e.Handled = true;
                }
                return;
            }
            switch (e.Key)
            {
                case Key.Escape: SetOpen(false); e.Handled = true; break;
                // Wraps past the last row back to 0. From -1, when nothing is lit, it lands on row
                // 0. This assumes at least one row, which always holds because "system" is always
                // added.
                case Key.Down: Focus((active + 1) % rows.Count); e.Handled = true; break;
                // From -1 or 0, this wraps to the last row, so Up with nothing lit starts at the
                // bottom.
                case Key.Up: Focus(active <= 0 ? rows.Count - 1 : active - 1); e.Handled = true; break;
                case Key.Home: Focus(0); e.Handled = true; break;
                case Key.End: Focus(rows.Count - 1); e.Handled = true; break;
                case Key.Enter or Key.Space:
                    // With nothing lit, Enter and Space are still swallowed, so they do not reach
                    // anything else, and the menu stays open.
                    if (active >= 0) Pick(rows[active].Code);
                    e.Handled = true; break;
            }
        }

        // Automatic heads the list, set off from the languages by a
        // hairline.
        stack.Children.Add(Row("system", autoLabel, null, device: true));
        stack.Children.Add(new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(6, 4) });
        // Row indices follow the order rows are added, "system" first, so indices match `rows` and
        // not `stack`, which also holds the divider.
        foreach (var code in L.Languages)
            stack.Children.Add(Row(code, L.Names[code], NameHere(code), device: false));

        Restyle();

        // The popup is placed in the tree beside the field so it belongs to the control. It is
        // positioned by its PlacementTarget.
        var host = new Panel { HorizontalAlignment = HorizontalAlignment.Left, Children = { field, popup } };
        return host;
    }

    /// <summary>
    /// The tint is halved only for a solid brush. Any other brush kind is used at full strength.
    /// </summary>
    private static IBrush AccentSoftHalf() => Pal.AccentSoft is ISolidColorBrush s // the half-strength wash behind the selected row
        ? (IBrush)new SolidColorBrush(s.Color, 0.5) : Pal.AccentSoft;

    private static void AutomationLabel(Control c, string name) =>
        AutomationProperties.SetName(c, name);
}
