/*
 * A time-of-day picker: a button shows the current value, and a light-dismiss popup lists every
 * quarter hour of the day. The value is kept as minutes since midnight, and Set is the single path
 * that changes it afterwards: it redraws the button and the list, posts a rescroll and raises
 * Changed. Opening the popup rebuilds the list, then posts the scroll and the focus change to the
 * dispatcher. Keys on the popup close it or step the time. Typed characters build a short buffer
 * that DateField.ParseTime reads, and the buffer clears after 1.6 s without input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Nook.Ui;

// Wheel of time-of-day options: closed shows the value, clicking opens a
// popup list, arrow keys step by a quarter hour, and typing jumps.
public sealed class TimeOnlyField : UserControl
{
    const double Row = 30.0, Pad = 40.0;  // shared so the scroll math can't drift
    int minutes;                          // of day
    readonly string label;
    readonly Button field;
    readonly Popup popup;
    readonly StackPanel rows;
    readonly ScrollViewer scroll;
    readonly Border root;
    public event Action<int> Changed;
    public TimeOnlyField(string label, int minutes)
    {
        this.label = label;
        // Values of a day or more wrap back into the day, so 1500 becomes 60.
        this.minutes = minutes % 1440;
        field = new Button
        {
            MinWidth = 76, Height = Row, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = Pal.Gray300,
            Background = Pal.Surface, HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 0)
        };
        ToolTip.SetTip(field, label);
        // The lambda reads popup, which is assigned further down; that works because it only runs
        // on a click, after construction.
        field.Click += (_, _) => { if (popup.IsOpen) Close(); else Open(); };
        // The top margin of Pad is the same offset that ScrollToChoice adds before the first row.
        rows = new StackPanel { Spacing = 2, Margin = new Thickness(0, Pad) };
        scroll = new ScrollViewer
            { Height = 180, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, Content = rows };
        var done = new Button
        {
            Content = new TextBlock { Text = Nook.Core.L.T("common.done"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
            Background = Pal.Accent, CornerRadius = new CornerRadius(15),
            Padding = new Thickness(16, 6), HorizontalAlignment = HorizontalAlignment.Right
        };
        done.Click += (_, _) => Close();
        root = new Border
        {
            Width = 176, Background = Pal.Surface, BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12),
            BoxShadow = BoxShadows.Parse("0 12 32 0 #33000000"), Focusable = true,
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { scroll, new Border { Height = 1, Background = Pal.Gray100 }, done }
            }
        };
        // The tooltip example is 870 minutes past midnight, 14:30, formatted by L.Time.
        ToolTip.SetTip(root, Nook.Core.L.T("dateField.typeTime", ("example", Nook.Core.L.Time(DateTime.Today.AddMinutes(870)))));
        root.KeyDown += Keys;
        // Registered as a bubbling handler, so text typed while focus is anywhere inside root
        // reaches Typed.
        root.AddHandler(InputElement.TextInputEvent, Typed, RoutingStrategies.Bubble);

        popup = new Popup { PlacementTarget = field, Placement = PlacementMode.BottomEdgeAlignedLeft, VerticalOffset = 6, IsLightDismissEnabled = true, Child = root };
        DrawField();
        Content = new Panel { Children = { field, popup } }; // popup out of layout
    }

    static string Text(int m) => Core.L.Time(DateTime.Today.AddMinutes(m % 1440));

    void DrawField() =>
        field.Content = new TextBlock { Text = Text(minutes), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 };

    void DrawRows()
    {
        rows.Children.Clear();
        var list = new System.Collections.Generic.List<int>();
        for (int m = 0; m < 1440; m += 15) list.Add(m);
        // An off-grid value such as 610 (10:10) is inserted and sorted between 600 and 615, so it
        // gets its own highlighted row.
        if (minutes % 15 != 0) { list.Add(minutes); list.Sort(); } // keep off-grid times selectable
        foreach (int m in list) AddRow(m);
    }

    void AddRow(int m)
    {
        bool sel = m == minutes;
        var b = new Button
        {
            Height = Row, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = sel ? Pal.Accent : Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(0),
            Tag = m,
            Content = new TextBlock
            {
                Text = Text(m), FontSize = 13, FontWeight = sel ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = sel ? Brushes.White : Pal.Gray800
            }
        };
        b.Click += (_, _) => Set(m);
        rows.Children.Add(b);
    }

    void ScrollToChoice()
    {
        // row layout: [40 px pad][30 px rows] with 2 px gaps
        int i = 0;
        foreach (var child in rows.Children)
        {
            // Each row's Tag holds its minute. If nothing matches, i ends at the row count.
            if (child.Tag is int m && m == minutes) break;
            i++;
        }
        // Each row takes Row plus 2 px spacing, 32 px. Subtracting half the viewport (90) and
        // adding half a row centres the choice: 10:00 is i = 40, giving 40 + 1280 − 90 + 15 =
        // 1245.
        double y = Pad + i * 32 - scroll.Height / 2 + 15;
        scroll.Offset = new Vector(0, Math.Max(0, y));
    }

    void Set(int m)
    {
        // Adding 1440 first keeps negatives in range: stepping up from 0 gives −15, which becomes
        // 1425 (23:45).
        minutes = (m + 1440) % 1440;
        DrawField(); DrawRows();
        // Background priority lets the rebuilt rows be laid out before the offset is applied.
        Avalonia.Threading.Dispatcher.UIThread.Post(ScrollToChoice, Avalonia.Threading.DispatcherPriority.Background);
        Changed?.Invoke(minutes);
    }

    void Open()
    {
        // Each opening starts with an empty typing buffer.
        typed = "";
        DrawRows();
        popup.IsOpen = true;
        field.BorderBrush = Pal.Accent;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { ScrollToChoice(); root.Focus(); }, Avalonia.Threading.DispatcherPriority.Background);
    }

    void Close()
    {
        popup.IsOpen = false;
        field.BorderBrush = Pal.Gray300;
        // Focus returns to the button so the keyboard stays on this control after the popup hides.
        field.Focus();
    }

    void Keys(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Avalonia.Input.Key.Escape:
            case Avalonia.Input.Key.Enter:
                Close(); e.Handled = true; break;
            case Avalonia.Input.Key.Up:
            case Avalonia.Input.Key.Down:
                int dir = e.Key == Avalonia.Input.Key.Up ? -15 : 15;
                // An off-grid time snaps to the grid first. For 610, Up gives 600 + 15 − 15 = 600
                // and Down gives 600 + 0 + 15 = 615. For 600, Up gives 585.
                Set((minutes / 15 * 15) + (minutes % 15 != 0 && dir < 0 ? 15 : 0) + dir);
                e.Handled = true; break;
            case Avalonia.Input.Key.Back:
                // Backspace is only consumed while there is typed text, and the shorter buffer is
                // parsed again.
                if (typed.Length > 0) { typed = typed[..^1]; AfterTyping(); e.Handled = true; }
                break;
        }
    }

    string typed = "";
    IDisposable typedTimer;

    void Typed(object sender, TextInputEventArgs e)
    {
        string t = (e.Text ?? "").ToLowerInvariant();
        // Only single characters that can appear in a time are kept: digits, colon, dot, a, p and
        // m.
        if (t.Length != 1 || !"0123456789:.apm".Contains(t)) return;
        if (typed.Length == 0 && !char.IsDigit(t[0])) return;
        // The buffer is capped at eight characters.
        if (typed.Length >= 8) return;
        typed += t;
        AfterTyping();
        e.Handled = true;
    }

    void AfterTyping()
    {
        // Only a successful parse changes the value, so partial input such as "1" followed by ":"
        // leaves the time as the last parse set it.
        if (DateField.ParseTime(typed) is int m) Set(m);
        typedTimer?.Dispose();
        // Every keystroke restarts the 1.6 s timer; when it fires, the next character begins a new
        // time.
        typedTimer = Avalonia.Threading.DispatcherTimer.RunOnce(() => typed = "", TimeSpan.FromMilliseconds(1600));
    }
}
