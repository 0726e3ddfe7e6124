/*
 * Builds an Avalonia panel for editing a week's working hours and returns a holder whose content
 * is rebuilt whenever the value changes. The local `hours` variable is the state that every
 * handler reads at the moment it fires. Edits that change the layout go through Emit, which stores
 * the value, redraws and then awaits `change`. Time-field edits go through EmitQuiet, which stores
 * the value and refreshes only the preview line, so the field being typed in is not replaced. Any
 * exception from `change` is passed to `report`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

// The week's hours as a table: one row per weekday, whether they are worked and, when they are,
// two hour:minute fields. Copying the first worked weekday to the others is one button.
public static class WorkingHoursUi
{
    /// <summary>
    /// The position of `key` in DayKeys is used as the index into the culture's DayNames, which
    /// .NET orders from Sunday, so the two arrays must line up; a key not in DayKeys gives index -1
    /// and the lookup throws. The first letter is upper-cased with the same culture, so "monday"
    /// becomes "Monday".
    /// </summary>
    static string DayName(string key) { var n = L.Culture.DateTimeFormat.DayNames[Array.IndexOf(WorkingHours.DayKeys, key)]; return n.Length > 0 ? char.ToUpper(n[0], L.Culture) + n[1..] : n; }

    // `change` is called with every edit; the returned holder keeps its place while its content is redrawn.
    public static Control Editor(WorkingHours start, Func<WorkingHours, Task> change, Action<Exception> report, string? enableTitle = null, string? enableHint = null, string? note = null,
        TimeZoneInfo? zone = null, int weekStart = 1)
    {
        var holder = new ContentControl();
        // Every handler below reads this variable rather than its own captured copy, so edits made
        // one after another build on each other.
        var hours = start;
        TextBlock? preview = null;

        Control Check(string title, string hint, bool on, Action<bool> set)
        {
            var box = new CheckBox { IsChecked = on, Content = new StackPanel { Spacing = 2, Children =
                { new TextBlock { Text = title, FontSize = 14, Foreground = Pal.Gray800, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                  new TextBlock { Text = hint, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap } } } };
            box.IsCheckedChanged += (_, _) => set(box.IsChecked == true);
            return box;
        }

        // Redraws before awaiting `change`, so the UI shows the new value at once. If `change`
        // throws, the error goes to `report` and `hours` keeps the new value.
        async void Emit(WorkingHours h)
        {
            hours = h;
            Redraw();
            try { await change(h); } catch (Exception ex) { report(ex); }
        }

        async void EmitQuiet(WorkingHours h)
        {
            // Time field edits only update the preview in place, so the field being edited is not rebuilt.
            hours = h;
            // `preview` exists only after a redraw that had hours enabled and a zone.
            if (preview is not null && zone is not null) preview.Text = hours.Preview(zone);
            try { await change(h); } catch (Exception ex) { report(ex); }
        }

        void Redraw()
        {
            var page = new StackPanel { Spacing = 10 };

            var master = new ToggleSwitch { IsChecked = hours.Enabled, OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0 };
            // Emits only when the switch's state differs from the stored flag, so an event that
            // brings no change does not trigger a save and redraw.
            master.IsCheckedChanged += (_, _) => { if (master.IsChecked != hours.Enabled) Emit(hours with { Enabled = master.IsChecked == true }); };

            var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
                Children = {
                    new TextBlock { Text = enableTitle ?? L.T("settings.workingHours.enable"), FontSize = 14, Foreground = Pal.Gray800, TextWrapping = Avalonia.Media.TextWrapping.Wrap } } };
            // An explicit "" means "say nothing" -- the caller already explains the toggle elsewhere.
            if ((enableHint ?? L.T("settings.workingHours.enableHint")) is { Length: > 0 } eh)
                titles.Children.Add(new TextBlock { Text = eh, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // Beside the label rather than before it.
            var lead = new DockPanel();
            DockPanel.SetDock(master, Dock.Right);
            lead.Children.Add(master);
            lead.Children.Add(titles);
            page.Children.Add(lead);
            if (note is not null) page.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

            if (hours.Enabled)
            {
                var rows = new StackPanel();
                for (var i = 0; i < 7; i++)
                {
                    // Rotates the row order to start at `weekStart`. With weekStart 1, i = 0 reads
                    // DayKeys[1] and i = 6 reads DayKeys[(1 + 6) % 7] = DayKeys[0], so the key at
                    // index 0 is shown last.
                    var key = WorkingHours.DayKeys[(weekStart + i) % 7];
                    // The separator goes only between rows, so 7 rows get 6 lines.
                    if (i > 0) rows.Children.Add(new Border { Height = 1, Background = Pal.Gray100 });
                    rows.Children.Add(Day(key));
                }
                page.Children.Add(new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Background = Pal.Surface, Child = rows });
                var all = new Button { Content = new TextBlock { Text = L.T("settings.workingHours.copyToAll"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
                    Background = Pal.Surface, BorderBrush = Pal.Gray300, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 7), HorizontalAlignment = HorizontalAlignment.Left };
                all.Click += (_, _) =>
                {
                    // Takes the full range list of the first entry in Weekdays that has any
                    // ranges. If none has any, it uses the standard "mon" ranges. All ranges are
                    // copied, not only the one the row shows.
                    var first = WorkingHours.Weekdays.Select(hours.Ranges).FirstOrDefault(l => l.Count > 0) ?? WorkingHours.Standard.Ranges("mon");
                    var h = hours;
                    // Only days in Weekdays are overwritten, and each gets its own list copy.
                    foreach (var d in WorkingHours.Weekdays) h = h.WithDay(d, first.ToList());
                    Emit(h);
                };
                page.Children.Add(all);
                page.Children.Add(Check(L.T("settings.workingHours.pause"), L.T("settings.workingHours.pauseHint"), hours.PauseNotifications, v => Emit(hours with { PauseNotifications = v })));
                page.Children.Add(Check(L.T("settings.workingHours.show"), L.T("settings.workingHours.showHint"), hours.ShowOffWork, v => Emit(hours with { ShowOffWork = v })));
                if (zone is not null)
                {
                    // `off` is true only when State returns a value whose first item is false; a
                    // null state counts as not off.
                    var off = hours.State(zone, DateTimeOffset.UtcNow) is { } s && !s.Item1;
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                    {
                        new TextBlock { Text = off ? "💼" : "🌙", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                        (preview = new TextBlock { Text = hours.Preview(zone), FontSize = 13, Foreground = Pal.Gray700, VerticalAlignment = VerticalAlignment.Center }),
                    } };
                    page.Children.Add(new Border { Background = Pal.Gray50, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), Child = line });
                }
            }

            // The holder stays where the caller placed it, and only its content is swapped.
            holder.Content = page;
        }

        Control Day(string day)
        {
            // Only the first range is shown and edited; any later ranges are kept by the Skip(1)
            // in the field handlers.
            var range = hours.Ranges(day).FirstOrDefault();
            var on = new CheckBox { IsChecked = range is not null, Content = new TextBlock { Text = DayName(day), FontSize = 14, Foreground = Pal.Gray800 }, Width = 150, VerticalAlignment = VerticalAlignment.Center };
            // Checking a day gives it 09:00–17:30, and unchecking it removes all of its ranges.
            on.IsCheckedChanged += (_, _) => Emit(hours.WithDay(day, on.IsChecked == true ? [new WorkRange("09:00", "17:30")] : []));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(12, 6), Children = { on } };
            if (range is not null)
            {
                var start = new TimeOnlyField($"{DayName(day)} · {L.T("settings.workingHours.start")}", WorkingHours.Minutes(range.Start));
                // Reads the day's current ranges when the edit fires instead of the captured
                // `range`. EmitQuiet does not redraw, so the captured value would go stale and an
                // edit to the start time would undo an earlier edit to the end time. The captured
                // range is used only when the day now has no ranges.
                start.Changed += m => EmitQuiet(hours.WithDay(day, [(hours.Ranges(day).FirstOrDefault() ?? range) with { Start = WorkingHours.Text(m) }, .. hours.Ranges(day).Skip(1)]));
                var end = new TimeOnlyField($"{DayName(day)} · {L.T("settings.workingHours.end")}", WorkingHours.Minutes(range.End));
                end.Changed += m => EmitQuiet(hours.WithDay(day, [(hours.Ranges(day).FirstOrDefault() ?? range) with { End = WorkingHours.Text(m) }, .. hours.Ranges(day).Skip(1)]));
                row.Children.Add(start);
                row.Children.Add(new TextBlock { Text = "–", Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(end);
            }
            else
            {
                row.Children.Add(new TextBlock { Text = L.T("settings.workingHours.dayOff"), FontSize = 13, Foreground = Pal.Gray400, VerticalAlignment = VerticalAlignment.Center });
            }
            return row;
        }

        // The first draw runs before returning, so the holder is never empty.
        Redraw();
        return holder;
    }
}
