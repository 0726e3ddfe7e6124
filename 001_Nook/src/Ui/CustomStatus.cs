/*
 * Builds the Set-Status form: a header with a back button, an emoji button with a picker flyout, a
 * status text box, a two-column preset grid, an expiry combo box, an error line and a footer. Form
 * keeps the chosen emoji, the expiry id and a busy flag in captured locals that every handler
 * shares. Each change goes through repaint, which rebuilds the preset buttons and recomputes
 * whether Save is enabled. Saving trims the text, turns the expiry id into a local time through
 * Until and calls store.SetOwnStatus; success calls done, and failure shows the exception message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Set-Status modal: presets fill the fields, an expiry picker on the bottom row.</summary>
public static class CustomStatus
{
    /// <summary>
    /// Because this is an expression-bodied property, every read builds a new array and calls L.T
    /// again; the third item must be one of the ids in Clears so that SyncCombo can select it.
    /// </summary>
    private static (string emoji, string text, string clear)[] Presets =>
    [
        ("🏪", L.T("status.preset.till"), "today"),
        ("📦", L.T("status.preset.delivery"), "1h"),
        ("🍽️", L.T("status.preset.lunch"), "1h"),
        ("🗓️", L.T("status.preset.meeting"), "1h"),
        ("🚗", L.T("status.preset.travelling"), "2h"),
        ("🏠", L.T("status.preset.offToday"), "today"),
        ("🤒", L.T("status.preset.sick"), "today"),
        ("🌴", L.T("status.preset.holiday"), "never"),
    ];

    /// <summary>
    /// The array order sets the combo box index mapping used by SyncCombo and SelectionChanged;
    /// each id must also match a case in Until, and "never" falls through to null.
    /// </summary>
    private static (string id, string label)[] Clears =>
    [
        ("30m", L.T("status.clear.30m")), ("1h", L.T("status.clear.1h")), ("2h", L.T("status.clear.2h")),
        ("4h", L.T("status.clear.4h")), ("today", L.T("common.today")), ("week", L.T("status.clear.week")),
        ("never", L.T("status.clear.never")),
    ];

    private static DateTime? Until(string id)
    {
        // Times are local; for example, at 10:15 "1h" gives 11:15 today, while "today" always
        // gives 23:59 of the current day.
        var now = DateTime.Now;
        return id switch
        {
            "30m" => now.AddMinutes(30),
            "1h" => now.AddHours(1),
            "2h" => now.AddHours(2),
            "4h" => now.AddHours(4),
            "today" => DateTime.Today.AddHours(23).AddMinutes(59),
            // Clear just before the next start of the week in the locale's calendar.
            "week" => DateTime.Today.AddDays(DaysToNextWeek()).AddMinutes(-1),
            _ => null,
        };
    }

    /// <summary>
    /// Days from today to the culture's next first day of the week, 1-7: when today is that day, the next one is seven days away.
    /// </summary>
    private static int DaysToNextWeek()
    {
        // Subtracting the two DayOfWeek values gives an int; for example, with Monday (1) first
        // and today Wednesday (3), (1 - 3 + 7) % 7 = 5, so "week" clears at Sunday 23:59.
        var daysToNextStart = (L.Culture.DateTimeFormat.FirstDayOfWeek - DateTime.Today.DayOfWeek + 7) % 7;
        return daysToNextStart == 0 ? 7 : daysToNextStart;
    }

    public static Control Form(Store store, Action back, Action done)
    {
        // Null when there is no user or no active status; in that case the fields start empty and
        // no Clear button is offered.
        var me = store.Me?.ActiveStatus;
        var emoji = string.IsNullOrEmpty(me?.Emoji) ? "💬" : me.Emoji;

        // The expiry starts at "today". repaint starts as a no-op so the picker and preset
        // handlers can capture it before the real body is assigned, because they read the variable
        // when they are called.
        var clear = "today"; var busy = false;
        Action repaint = () => { };

        var backBtn = new Button { Content = Icons.Get("chevron-left", 16, Pal.Gray500, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(backBtn, L.T("common.back"));
        backBtn.Click += (_, _) => back();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(backBtn);
        head.Children.Add(new TextBlock { Text = L.T("status.modal.title"), FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center });

        var emojiText = new TextBlock { Text = emoji, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var emojiBtn = new Button
        {
            Content = emojiText, Width = 40, Height = 36, Padding = new Thickness(0),
            Background = Pal.Surface, BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(emojiBtn, L.T("status.modal.emoji"));
        var picker = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The picker content is rebuilt on each opening; a pick updates both the captured emoji
        // and the button glyph, then repaints.
        picker.Opening += (_, _) => picker.Content = Pickers.Emoji(e => { emoji = e; emojiText.Text = e; picker.Hide(); repaint(); }, store);
        emojiBtn.Flyout = picker;

        var text = new TextBox { Text = me?.Text ?? "", PlaceholderText = L.T("status.modal.placeholder"), MaxLength = 100, FontSize = 14 };

        var dock = new DockPanel();
        DockPanel.SetDock(emojiBtn, Dock.Left); emojiBtn.Margin = new Thickness(0, 0, 8, 0);
        dock.Children.Add(emojiBtn);
        dock.Children.Add(text);

        var presets = new UniformGrid { Columns = 2 };
        var clearPick = new ComboBox { ItemsSource = Clears.Select(c => c.label).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // If the current id is missing from Clears, FindIndex returns -1 and the selection clears;
        // the SelectionChanged handler ignores -1, so clear keeps its value.
        void SyncCombo() => clearPick.SelectedIndex = Array.FindIndex(Clears, c => c.id == clear);
        clearPick.SelectionChanged += (_, _) => { if (clearPick.SelectedIndex >= 0) clear = Clears[clearPick.SelectedIndex].id; };
        SyncCombo();

        var error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var save = new Button { Content = L.T("common.save"), Background = Pal.Accent, Foreground = Brushes.White, Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        repaint = () =>
        {
            presets.Children.Clear();
            foreach (var p in Presets)
            {
                // A preset is highlighted only when the box text equals its label exactly; the
                // emoji plays no part.
                var active = (text.Text ?? "") == p.text;
                var b = new Button { Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 7), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = active ? Pal.AccentSoft : Pal.Surface, BorderBrush = active ? Pal.Accent : Pal.Gray200, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
                b.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = p.emoji, FontSize = 15 }, new TextBlock { Text = p.text, FontSize = 12, Foreground = Pal.Gray800, MaxWidth = 100, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center } } };
                ToolTip.SetTip(b, p.text);
                var preset = p;
                // A preset sets emoji, text and expiry together, then moves the combo box to the
                // preset's expiry id.
                b.Click += (_, _) => { emoji = preset.emoji; emojiText.Text = preset.emoji; text.Text = preset.text; clear = preset.clear; SyncCombo(); repaint(); };
                presets.Children.Add(b);
            }
            // Save needs the form to be idle and either non-blank trimmed text or a non-empty
            // emoji.
            save.IsEnabled = !busy && ((text.Text ?? "").Trim().Length > 0 || emoji.Length > 0);
        };
        text.TextChanged += (_, _) => repaint();
        repaint();

        async void Save()
        {
            // The enable check is repeated here because Enter in the text box calls Save directly,
            // not through the button.
            if (busy || ((text.Text ?? "").Trim().Length == 0 && emoji.Length == 0)) return;
            // busy is set before the await so that repaint disables Save while the request runs.
            busy = true; repaint(); error.IsVisible = false;
            // Until returns null for "never", so no expiry time is passed.
            try { await store.SetOwnStatus(emoji, (text.Text ?? "").Trim(), Until(clear)); done(); }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
            // Reached after both success and failure, so the form is usable again either way.
            busy = false; repaint();
        }
        save.Click += (_, _) => Save();
        text.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Save(); };

        var foot = new DockPanel();
        DockPanel.SetDock(save, Dock.Right); foot.Children.Add(save);
        // Clear is offered only when a status was active when the form opened.
        if (me is not null)
        {
            var clearBtn = new Button { Content = L.T("status.clearStatus"), Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left };
            clearBtn.Click += async (_, _) =>
            {
                // Failures reuse the same error line as Save.
                try { await store.ClearStatus(); done(); }
                catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
            };
            foot.Children.Add(clearBtn);
        }

        var body = new StackPanel
        {
            Margin = new Thickness(12), Spacing = 12,
            Children =
            {
                head, dock, presets,
                new StackPanel { Spacing = 6, Children = { new TextBlock { Text = L.T("status.modal.clearAfter"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 }, clearPick } },
                error, foot,
            },
        };
        // Focus moves to the text box once the form is attached to the visual tree.
        body.AttachedToVisualTree += (_, _) => text.Focus();
        return body;
    }
}
