/*
 * A date field, or a date-and-time field, whose face shows the current value and opens a
 * light-dismiss popup on click or Enter. The popup holds a calendar that switches between day,
 * month and year grids, quick-pick chips and, in timed mode, an all-day switch and a scrolling
 * list of times in 15-minute steps. The chosen result lives in Value and AllDay. The month and
 * cursor fields decide what Draw renders, and Open seeds them each time the popup opens. User
 * picks go through Pick, Set, SetDay, SetTime or SetAllDay; these update Value, rebuild the face
 * and raise Changed, while SetValue updates from outside without raising it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Date input (Radix Calendar + Nook tokens): a control that reads like a
/// field and opens a calendar popover on click or Enter. Arrow keys move the
/// date, PageUp/PageDown move months, Escape closes, Enter picks. The month
/// grid animates its cells plus quick picks like due-date pills.
/// </summary>
public class DateField : UserControl
{
    // 7 columns in 266 px, justified like the web `justify-content:
    // space-around` grid — item centres land on 38 px steps from the edge.
    private const double Cell = 38;

    /// <summary>
    /// Chooses which grid the body shows. Clicking the header cycles Days, then Months, then Years,
    /// then back to Days.
    /// </summary>
    private enum Mode { Days, Months, Years }

    /// <summary>
    /// label is the caption on the face and its automation name; optional adds a clear button and a
    /// clearing chip.
    /// </summary>
    private readonly string label;
    private readonly bool optional;
    /// <summary>
    /// Holds only the date part, so every comparison in Disabled is between midnight dates; days
    /// before it cannot be picked.
    /// </summary>
    private readonly System.DateTime? minDay;
    /// <summary>
    /// Chooses the due-style chip set and placeholder texts; the constructor forces it on in timed
    /// mode.
    /// </summary>
    private readonly bool due;

    /// <summary>
    /// The always-visible face; DrawField replaces its child on every value change.
    /// </summary>
    private readonly Border field = new();
    private readonly Popup popup;
    private readonly Border root;
    /// <summary>
    /// Hosts the current grid. During an animated swap it briefly holds the old and new grids
    /// stacked, and ClipToBounds hides the parts that slide outside it.
    /// </summary>
    private readonly Panel body = new() { Height = 252, ClipToBounds = true };
    private readonly TextBlock title = new() { FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Paint rotates this 180 degrees whenever the mode is not Days.
    /// </summary>
    private readonly Control chevron = Icons.Get("chevron-down", 11, Pal.Gray400, 3);
    private readonly WrapPanel chips = new();

    /// <summary>
    /// open mirrors the popup state and hover tracks the pointer over the face; Paint reads both.
    /// </summary>
    private bool open, hover;
    private Mode mode = Mode.Days;
    /// <summary>
    /// month is always the first day of the shown month; cursor is the keyboard-highlighted day,
    /// kept as a date without time.
    /// </summary>
    private System.DateTime month, cursor;

    /// <summary>
    /// In date-only mode this is always at midnight; in timed mode it carries the chosen time of
    /// day.
    /// </summary>
    public System.DateTime? Value { get; private set; }
    /// <summary>
    /// Raised by user picks and clears, but not by SetValue.
    /// </summary>
    public event System.Action<System.DateTime?>? Changed;

    /// <summary>
    /// 17 * 60 = 1020 minutes, 17:00. It is used when a day is picked with no time yet and when
    /// all-day is switched on.
    /// </summary>
    public const int DefaultMinutes = 17 * 60;
    /// <summary>
    /// 18:00. The "this evening" chip appears only while the current time is before this.
    /// </summary>
    private const int Evening = 18 * 60;
    /// <summary>
    /// TimedWidth replaces the popup width in timed mode. RowHeight is one time row. ListPad pads
    /// the top and bottom of the list and is also the height of the quick time chips.
    /// </summary>
    private const double TimedWidth = 489;
    private const double RowHeight = 32;
    private const double ListPad = 40;

    private readonly bool withTime;
    /// <summary>
    /// The ListPad margin puts empty space above the first row; ScrollTo adds the same ListPad when
    /// it works out a row's offset.
    /// </summary>
    private readonly StackPanel timeRows = new() { Spacing = 2, Margin = new Thickness(0, ListPad) };
    private readonly ScrollViewer timeScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
    /// <summary>
    /// DrawTime gives this an accent border only while the list has keyboard focus.
    /// </summary>
    private readonly Border timeFrame = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5) };
    /// <summary>
    /// Shown in place of the time list while AllDay is on.
    /// </summary>
    private readonly StackPanel allDayNote = new() { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// The knob is 14 wide with a margin of 2 on each side inside a 32-wide track, so its travel is
    /// 32 - 14 - 2 - 2 = 14 px, the offset that DrawTime and TimedBody use.
    /// </summary>
    private readonly Border knob = new() { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2) };
    private readonly Border track = new() { Width = 32, Height = 18, CornerRadius = new CornerRadius(9), Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Five columns, one for each entry in Quick.
    /// </summary>
    private readonly UniformGrid timeChips = new() { Columns = 5 };
    /// <summary>
    /// Shows the characters typed so far. It is not hit-testable, so clicks pass through to the
    /// list beneath it.
    /// </summary>
    private readonly Border typedPill = new() { CornerRadius = new CornerRadius(13), Padding = new Thickness(10, 4), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsVisible = false, IsHitTestVisible = false };
    /// <summary>
    /// DrawTime greys this out while there is no value to clear.
    /// </summary>
    private readonly TextBlock clear = new() { Text = L.T("common.clear"), FontSize = 13, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// While true, Up and Down step the time instead of the calendar cursor. Tab toggles it, and
    /// horizontal or page keys clear it.
    /// </summary>
    private bool listFocused;
    /// <summary>
    /// Buffer of typed time characters; Type clears it 1.6 s after the last keystroke.
    /// </summary>
    private string typed = "";
    /// <summary>
    /// Disposed on each keystroke, so only the most recent clear is still pending.
    /// </summary>
    private System.IDisposable? typedTimer;
    /// <summary>Single easing timer for the frame scroll — at 96 rows,
    /// animating every row's offset at once is heavier than one timer.</summary>
    private DispatcherTimer? scrollTimer;

    /// <summary>
    /// In timed mode this forces the time to DefaultMinutes and makes Minutes return null.
    /// </summary>
    public bool AllDay { get; private set; }

    public DateField(string label, System.DateTime? value, bool optional, System.DateTime? min, bool due = false, bool withTime = false, bool allDay = false)
    {
        this.label = label;
        this.optional = optional;
        this.due = due || withTime;
        this.withTime = withTime;
        AllDay = allDay;
        // Any time of day on min is dropped, so a minimum of 10:30 on the 5th still allows the 5th
        // itself.
        minDay = min?.Date;
        // Date-only mode drops the time part, so comparisons such as Value?.Date == d and Value ==
        // day in the chips hold.
        Value = withTime ? value : value?.Date;

        field.Height = 44;
        field.CornerRadius = new CornerRadius(12);
        field.Padding = new Thickness(8, 0, 10, 0);
        field.Focusable = true;
        field.Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(field, label);
        field.PointerEntered += (_, _) => { hover = true; Paint(); };
        field.PointerExited += (_, _) => { hover = false; Paint(); };
        // Only the left button toggles; the clear button marks its release handled, so clearing
        // does not also open the popup.
        field.PointerReleased += (_, e) => { if (e.InitialPressMouseButton != MouseButton.Left) return; if (open) Close(); else Open(); };
        field.KeyDown += (_, e) =>
        {
            // While open, keys reach the popup root and its Keys handler; this handler only opens
            // the popup.
            if (open) return;
            if (e.Key is Key.Enter or Key.Space or Key.Down)
            {
                Open();
                e.Handled = true;
            }
        };
        // Paint casts this transform back to RotateTransform to set the angle, so it must be
        // assigned before the first Paint.
        chevron.RenderTransform = new RotateTransform();
        chevron.VerticalAlignment = VerticalAlignment.Center;

        // Fixed 336 px is web `w-[21rem]`; timed one tab is this + the list
        Border panel = new()
        {
            Width = 336,
            Background = Pal.Surface,
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Margin = new Thickness(14, 0, 14, 20),
            BoxShadow = BoxShadows.Parse("0 12 32 0 #2E000000"),
            Focusable = true,
        };
        // Timed mode gets the two-column layout from TimedBody; otherwise header, grid, a divider
        // line and the chips are stacked.
        panel.Child = withTime
            ? TimedBody()
            : new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Header(),
                    body,
                    new Border { Height = 1, Background = Pal.Gray100, Margin = new Thickness(0, 2, 0, 0) },
                    chips,
                },
            };
        root = panel;
        // Wider than natural so the grid spreads columns like web `space-around`
        if (withTime) root.Width = TimedWidth;
        // Calendar keys are handled on the popup card, which takes focus in Open.
        root.KeyDown += Keys;
        // Typed times are read from text input bubbling up to the card, only in timed mode.
        if (withTime) root.AddHandler(InputElement.TextInputEvent, Typed, RoutingStrategies.Bubble);
        // HorizontalOffset -14 cancels the card's 14 px left margin, so the card lines up with the
        // face's left edge; the rest of the margin leaves room for the shadow.
        popup = new Popup
        {
            PlacementTarget = field,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 6,
            HorizontalOffset = -14,
            IsLightDismissEnabled = true,
            Child = root,
        };
        // Light dismiss closes the popup without going through Close; this keeps open in sync and
        // repaints, but does not move focus back to the face.
        popup.Closed += (_, _) => { if (open) { open = false; Paint(); } };

        DrawField();
        Paint();
        // The popup sits in the same panel as the face so it belongs to this control's tree.
        var stack = new Panel();
        stack.Children.Add(field);
        stack.Children.Add(popup);
        Content = stack;
    }

    // MARK: - Field face

    private void DrawField()
    {
        // Rebuilds the whole face from the current Value, AllDay and flags: an icon well, the
        // label above the value text, and trailing items. Timed values that are not all-day show a
        // short date, with the year only when it differs from the current one, plus the time. All
        // others use Long, and a null value shows a grey placeholder.
        Border well = new()
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
            Background = Pal.AccentSoft, VerticalAlignment = VerticalAlignment.Center,
            Child = Center(Icons.Get("calendar", 14, Pal.AccentText, 2.3)),
        };

        StackPanel texts = new()
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 6, 0),
            Children =
            {
                new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock
                {
                    Text = Value is { } d
                        ? withTime && !AllDay
                            ? L.Date(d, d.Year == System.DateTime.Today.Year ? "ddd d MMM" : "ddd d MMM yyyy") + " · " + L.Time(d)
                            : Long(d)
                        : L.T(due ? "tasks.form.noDue" : "dateField.noEndDate"),
                    FontSize = 14, FontWeight = Value is null ? FontWeight.Normal : FontWeight.SemiBold, Foreground = Value is null ? Pal.Gray400 : Pal.Gray900,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };

        // Only shown when there is a value: a relative-date pill in date-only mode and, for
        // optional fields, a clear button.
        StackPanel trail = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (Value is { } v)
        {
            if (!withTime) trail.Children.Add(new Border
            {
                Background = Pal.Gray100, CornerRadius = new CornerRadius(99),
                Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = Relative(v), FontSize = 11, FontWeight = FontWeight.Medium, Foreground = Pal.Gray600 },
            });
            if (optional)
            {
                Border x = new()
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = Pal.Gray100, Cursor = new Cursor(StandardCursorType.Hand),
                    Child = Center(Icons.Get("x", 10, Pal.Gray500, 3.2)),
                };
                ToolTip.SetTip(x, L.T("common.clear"));
                AutomationProperties.SetName(x, L.T("common.clear"));
                // Marking the press and the release handled keeps the face's own PointerReleased
                // handler from toggling the popup when the clear button is used.
                x.PointerPressed += (_, e) => e.Handled = true;
                x.PointerReleased += (_, e) => { e.Handled = true; Set(null); };
                trail.Children.Add(x);
            }
        }

        // Auto, star, Auto: the well and the trailing items keep their natural width, and the
        // texts take the rest and trim with an ellipsis.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(texts, 1);
        Grid.SetColumn(trail, 2);
        row.Children.Add(well);
        row.Children.Add(texts);
        row.Children.Add(trail);
        field.Child = row;
    }

    /// <summary>
    /// Applies hover and open state to the face. Hover tint shows only while closed, and the open
    /// state gets a 2 px accent border and glow. The chevron points up outside Days mode.
    /// </summary>
    private void Paint()
    {
        field.Background = hover && !open ? Pal.Gray50 : Pal.Surface;
        field.BorderBrush = open ? Pal.Accent : Pal.Gray200;
        field.BorderThickness = new Thickness(open ? 2 : 1);
        field.BoxShadow = open ? new BoxShadows(new BoxShadow { Blur = 12, Color = AccentColor(0.18) }) : default;
        ((RotateTransform)chevron.RenderTransform!).Angle = mode == Mode.Days ? 0 : 180;
    }

    /// <summary>
    /// The user path: normalise as in the constructor, rebuild the face, then notify. The popup
    /// contents are not redrawn here.
    /// </summary>
    private void Set(System.DateTime? d)
    {
        Value = withTime ? d : d?.Date;
        DrawField();
        Changed?.Invoke(Value);
    }

    /// <summary>
    /// The external path. It does not raise Changed; a null allDay leaves AllDay as it was. Only
    /// the face is rebuilt, and the popup grid is rebuilt on the next Open.
    /// </summary>
    public void SetValue(System.DateTime? d, bool? allDay = null)
    {
        Value = withTime ? d : d?.Date;
        if (allDay is { } a) AllDay = a;
        DrawField();
    }

    // MARK: - Open / close / draw

    private void Open()
    {
        // Seeds from Value, else from minDay when it is after today, else from today. For example,
        // with no value and a minimum three days ahead, the popup opens on that day's month with
        // the cursor on it.
        System.DateTime seed = Value ?? (minDay is { } e && e > System.DateTime.Today ? e : System.DateTime.Today);
        month = new System.DateTime(seed.Year, seed.Month, 1);
        cursor = seed.Date;
        mode = Mode.Days;
        // Clearing first drops any grid left over from the last open or from an unfinished
        // animation, and Draw(0, false) then swaps in the new one without animating.
        body.Children.Clear();
        Draw(0, false);
        DrawChips();
        if (withTime)
        {
            // List focus and the typed buffer start fresh on every open; scroll: true makes
            // ScrollTo jump to the current time rather than animate.
            listFocused = false;
            typed = "";
            DrawTime(scroll: true);
        }
        open = true;
        popup.IsOpen = true;
        Paint();
        // Focus is posted at Input priority so it runs after the popup has opened and the card can
        // take focus, which routes keys to Keys.
        Dispatcher.UIThread.Post(() => root.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Returning focus to the face keeps keyboard users on the field after the popup goes away.
    /// </summary>
    private void Close()
    {
        open = false;
        popup.IsOpen = false;
        Paint();
        field.Focus();
    }

    /// <summary>
    /// Disabled days are ignored. In timed mode the popup stays open and SetDay keeps the current
    /// time; in date-only mode the value is set and the popup closes.
    /// </summary>
    private void Pick(System.DateTime d)
    {
        if (Disabled(d)) return;
        cursor = d;
        if (withTime)
        {
            SetDay(d);
            return;
        }
        Set(d);
        Close();
    }

    /// <summary>
    /// Compares date parts only. With a minimum on the 10th, the 9th is disabled and the 10th is
    /// allowed; with no minimum nothing is.
    /// </summary>
    private bool Disabled(System.DateTime d) => minDay is { } m && d.Date < m;

    // MARK: - Header: [Label ▾] ... [‹ date ›]

    private Control Header()
    {
        // The negative left margin lines the title text up with the grid while keeping padding for
        // the hover shape. A left click cycles the mode and redraws with the scale animation
        // (direction 0).
        Border header = new()
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 4),
            Margin = new Thickness(-6, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { title, chevron } },
        };
        header.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            mode = mode == Mode.Days ? Mode.Months : mode == Mode.Months ? Mode.Years : Mode.Days;
            Draw(0, animate: true);
            Paint();
        };
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // These arrows call Step, so they move by a month, a year or twelve years depending on the
        // mode.
        Control previous = RoundIcon("chevron-left", L.T("calendar.previousMonth"), () => Step(-1));
        Control next = RoundIcon("chevron-right", L.T("calendar.nextMonth"), () => Step(1));
        Grid.SetColumn(previous, 1);
        Grid.SetColumn(next, 2);
        g.Children.Add(header);
        g.Children.Add(previous);
        g.Children.Add(next);
        return g;
    }

    /// <summary>
    /// Builds a 30 px round button with tooltip, automation name, hover tint and a left-click
    /// action.
    /// </summary>
    private static Control RoundIcon(string icon, string tip, System.Action click)
    {
        Border b = new()
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(4, 0, 0, 0),
            Child = Center(Icons.Get(icon, 14, Pal.Gray600, 2.6)),
        };
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.PointerEntered += (_, _) => b.Background = Pal.Gray100;
        b.PointerExited += (_, _) => b.Background = Brushes.Transparent;
        b.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) click(); };
        return b;
    }

    /// <summary>
    /// Moves month by one unit of the current mode, in the direction of n's sign: months in Days,
    /// years in Months, blocks of 12 years in Years. month stays on day 1, because AddMonths and
    /// AddYears of a first-of-month date keep the day.
    /// </summary>
    private void Step(int n)
    {
        month = mode switch
        {
            Mode.Days => month.AddMonths(n),
            Mode.Months => month.AddYears(n),
            _ => month.AddYears(12 * n),
        };
        // The cursor follows into the new month on the same day number where that exists.
        if (mode == Mode.Days) cursor = Clamp(cursor, month);
        Draw(n, animate: true);
    }

    /// <summary>
    /// Keeps the day number but caps it at the month's length: a cursor on 31 March clamped to
    /// April gives 30 April.
    /// </summary>
    private static System.DateTime Clamp(System.DateTime d, System.DateTime monthStart)
        => new(monthStart.Year, monthStart.Month, System.Math.Min(d.Day, System.DateTime.DaysInMonth(monthStart.Year, monthStart.Month)));

    /// <summary>.NET gives month names lower case, Swift doesn't.</summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], L.Culture) + s[1..];

    /// <summary>
    /// Rebuilds the body for the current mode and swaps it in. The Years title shows the 12-year
    /// block holding month.Year: 2027 / 12 * 12 = 2016, so it reads "2016 – 2027".
    /// </summary>
    private void Draw(int direction, bool animate)
    {
        title.Foreground = Pal.Gray900;
        title.Text = mode switch
        {
            Mode.Days => Cap(month.ToString("MMMM yyyy", L.Culture)),
            Mode.Months => $"{month.Year}",
            _ => $"{month.Year / 12 * 12} – {month.Year / 12 * 12 + 11}",
        };

        // A new grid is built on every call; nothing from the previous grid is reused.
        Control next = mode switch { Mode.Days => Days(), Mode.Months => Months(), _ => Years() };
        if (!animate)
        {
            body.Children.Clear();
            body.Children.Add(next);
            return;
        }

        // Mode changes (direction 0) scale in over 180 ms; month steps slide over 260 ms.
        var duration = System.TimeSpan.FromMilliseconds(direction == 0 ? 180 : 260);
        // Moving forward, the new grid enters from the right (+56 px) while the old one leaves to
        // the left, and the reverse for moving back.
        string enter = direction > 0 ? "translateX(56px)" : direction < 0 ? "translateX(-56px)" : "scale(0.96)";
        string leave = direction > 0 ? "translateX(-56px)" : direction < 0 ? "translateX(56px)" : "scale(0.96)";
        string rest = direction == 0 ? "scale(1)" : "translateX(0px)";

        // ToList copies the children, so removing them later does not change the collection being
        // looped over. Old grids stop taking clicks, fade and move out, and are removed once the
        // duration has passed.
        foreach (Control old in body.Children.ToList())
        {
            old.IsHitTestVisible = false;
            // ??= keeps transitions that a grid already has from an earlier animated swap; a grid
            // added without animation gets them here, before its values change.
            old.Transitions ??= Moves(duration);
            old.Opacity = 0;
            old.RenderTransform = TransformOperations.Parse(leave);
            DispatcherTimer.RunOnce(() => body.Children.Remove(old), duration);
        }
        // The new grid starts at the entering state with transitions attached. Moving it to the
        // rest state is posted at Background priority, after it has been added, so the transitions
        // run from the entering values rather than jumping.
        next.Opacity = 0;
        next.RenderTransform = TransformOperations.Parse(enter);
        next.Transitions = Moves(duration);
        body.Children.Add(next);
        Dispatcher.UIThread.Post(() =>
        {
            next.Opacity = 1;
            next.RenderTransform = TransformOperations.Parse(rest);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Render transform and opacity animate together with the same duration and a cubic ease-out.
    /// </summary>
    private static Transitions Moves(System.TimeSpan d) => new()
    {
        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = d, Easing = new CubicEaseOut() },
        new DoubleTransition { Property = Visual.OpacityProperty, Duration = d, Easing = new CubicEaseOut() },
    };

    // MARK: - Grids

    private Control Days()
    {
        // Weekday headers start at L.Culture's first day of the week; names are cut to two
        // characters and upper-cased.
        System.Globalization.DateTimeFormatInfo f = L.Culture.DateTimeFormat;
        int first = (int)f.FirstDayOfWeek;
        UniformGrid weekdays = new() { Columns = 7, Height = 18 };
        for (int i = 0; i < 7; i++)
        {
            string n = f.AbbreviatedDayNames[(first + i) % 7];
            weekdays.Children.Add(new TextBlock
            {
                Text = (n.Length > 2 ? n[..2] : n).ToUpper(L.Culture),
                FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray400,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // Number of leading days taken from the previous month. With Monday first (1) and a month
        // starting on Sunday (0): (0 - 1 + 7) % 7 = 6.
        int offset = ((int)month.DayOfWeek - first + 7) % 7;
        var start = month.AddDays(-offset);
        // 6 rows of 7 always gives 42 cells, enough for the largest case of 6 leading days plus 31
        // days.
        UniformGrid g = new() { Columns = 7, Rows = 6 };
        for (int i = 0; i < 42; i++) g.Children.Add(Day(start.AddDays(i)));
        return new StackPanel { Spacing = 6, Children = { weekdays, g } };
    }

    private Control Day(System.DateTime d)
    {
        // All dates here are at midnight, because start comes from month, so plain equality with
        // DateTime.Today and cursor works.
        bool inMonth = d.Month == month.Month && d.Year == month.Year;
        bool disabled = Disabled(d);
        bool selected = Value?.Date == d;
        bool today = d == System.DateTime.Today;

        // A corner radius of Cell (38) is more than half of 36, so the shape is a full circle.
        Border circle = new()
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(Cell),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // The selected day gets an accent fill and shadow and starts at half scale with a
        // back-ease transition.
        if (selected)
        {
            circle.Background = Pal.Accent;
            circle.BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 2, Blur = 12, Color = AccentColor(0.35) });
            // Fresh selections bounce in, cells between just repaint
            circle.RenderTransform = TransformOperations.Parse("scale(0.5)");
            circle.Transitions = new Transitions
            {
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = System.TimeSpan.FromMilliseconds(320), Easing = new BackEaseOut() },
            };
            // Scale 1 is posted after the circle joins the visual tree, so the transition has the
            // 0.5 start value to animate from.
            circle.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => circle.RenderTransform = TransformOperations.Parse("scale(1)"), DispatcherPriority.Background);
        }

        // The keyboard cursor ring is hidden on the selected day, whose fill already marks it.
        Border cursorRing = new()
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(Cell),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(AccentColor(0.6), 1),
            IsVisible = d == cursor && !selected,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        // Colour precedence: white when selected, then light grey for disabled or other-month
        // days, then accent for today, else dark. Disabled days are also struck through.
        TextBlock label = new()
        {
            Text = d.Day.ToString(L.Culture),
            FontSize = 13, FontWeight = selected || today ? FontWeight.SemiBold : FontWeight.Regular,
            Foreground = selected ? Brushes.White : disabled || !inMonth ? Pal.Gray300 : today ? Pal.AccentText : Pal.Gray800,
            TextDecorations = disabled ? TextDecorations.Strikethrough : null,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        // The transparent background makes the whole 38 px square hit-testable, not just the
        // digits.
        Panel cell = new()
        {
            Width = Cell, Height = Cell,
            Background = Brushes.Transparent, // hit area = cell, like Swift contentShape
            Children = { circle, cursorRing, label },
        };
        // Today also gets a small dot below the number, white when today is the selected day.
        if (today) cell.Children.Add(new Border
        {
            Width = 4, Height = 4, CornerRadius = new CornerRadius(2),
            Background = selected ? Brushes.White : Pal.Accent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform(0, 10.26),
        });
        AutomationProperties.SetName(cell, d.ToString("D", L.Culture));
        // Disabled cells get no cursor or handlers, so they cannot be hovered or picked.
        if (!disabled)
        {
            cell.Cursor = new Cursor(StandardCursorType.Hand);
            // Hover fills only unselected circles, and leaving clears the fill back to none.
            cell.PointerEntered += (_, _) => { if (!selected) circle.Background = Pal.Gray100; };
            cell.PointerExited += (_, _) => { if (!selected) circle.Background = null; };
            cell.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Pick(d); };
        }
        return cell;
    }

    /// <summary>
    /// Twelve pills for month.Year. A month is dead when all of it lies before minDay: with a
    /// minimum of 15 March, February ends at 1 March &lt;= 15 March and is dead, while March is
    /// not.
    /// </summary>
    private Control Months()
    {
        string[] names = L.Culture.DateTimeFormat.AbbreviatedMonthNames;
        var items = Enumerable.Range(0, 12).Select(m =>
        {
            System.DateTime first = new(month.Year, m + 1, 1);
            bool on = Value is { } v && v.Year == first.Year && v.Month == first.Month;
            bool now = System.DateTime.Today.Year == first.Year && System.DateTime.Today.Month == first.Month;
            bool dead = minDay is { } day && first.AddMonths(1) <= day;
            // Picking a month shows that month's days, with the cursor clamped into it.
            return (Cap(names[m]), on, now, dead, new System.Action(() => { month = first; cursor = Clamp(cursor, first); mode = Mode.Days; Draw(0, true); Paint(); }));
        }).ToList();
        return Grid3x4(items);
    }

    /// <summary>
    /// The block starts at a multiple of 12, for example 2016 to 2027. A year is dead only when it
    /// is wholly before minDay's year.
    /// </summary>
    private Control Years()
    {
        int start = month.Year / 12 * 12;
        var items = Enumerable.Range(0, 12).Select(i =>
        {
            int y = start + i;
            bool on = Value is { } v && v.Year == y;
            bool now = System.DateTime.Today.Year == y;
            bool dead = minDay is { } day && day.Year > y;
            // Picking a year keeps the current month number and moves on to the Months grid rather
            // than straight to days.
            return (y.ToString(), on, now, dead, new System.Action(() => { month = new System.DateTime(y, month.Month, 1); mode = Mode.Months; Draw(0, true); Paint(); }));
        }).ToList();
        return Grid3x4(items);
    }

    /// <summary>
    /// Lays out twelve pills in 3 columns by 4 rows. The -4 side margins cancel the pills' 4 px
    /// margins so the outer pills line up with the panel edges.
    /// </summary>
    private static Control Grid3x4(System.Collections.Generic.List<(string label, bool on, bool now, bool dead, System.Action click)> items)
    {
        UniformGrid g = new() { Columns = 3, Rows = 4, Margin = new Thickness(-4, 2, -4, 0) };
        foreach ((string text, bool on, bool now, bool dead, System.Action click) it in items)
        {
            // Resting fill: accent for the chosen item, soft accent for the current one, otherwise
            // transparent. Leaving the hover always restores it.
            IBrush rest = it.on ? Pal.Accent : it.now ? Pal.AccentSoft : Brushes.Transparent;
            Border pill = new()
            {
                Height = Cell, CornerRadius = new CornerRadius(19),
                Margin = new Thickness(4), Background = rest,
                Child = new TextBlock
                {
                    Text = it.text, FontSize = 14,
                    FontWeight = it.on || it.now ? FontWeight.SemiBold : FontWeight.Regular,
                    Foreground = it.on ? Brushes.White : it.dead ? Pal.Gray300 : it.now ? Pal.AccentText : Pal.Gray800,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Dead pills get no handlers, so they only show in grey.
            if (!it.dead)
            {
                pill.Cursor = new Cursor(StandardCursorType.Hand);
                pill.PointerEntered += (_, _) => { if (!it.on) pill.Background = Pal.Gray100; };
                pill.PointerExited += (_, _) => pill.Background = rest;
                pill.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) it.click(); };
            }
            g.Children.Add(pill);
        }
        return g;
    }

    // MARK: - Quick due picks

    private void DrawChips()
    {
        // Rebuilds the quick picks. Timed mode has its own set; otherwise non-due fields offer
        // today, +1 month, +3 months and +1 year, and due fields offer today, tomorrow, +1 week
        // and +1 month.
        chips.Children.Clear();
        if (withTime) { DrawDateChips(); return; }
        System.DateTime today = System.DateTime.Today;
        var list = !due
            ? new System.Collections.Generic.List<(string, System.DateTime?)>
                { (L.T("common.today"), today), (L.T("dateField.inOneMonth"), today.AddMonths(1)), (L.T("dateField.inThreeMonths"), today.AddMonths(3)), (L.T("dateField.inOneYear"), today.AddYears(1)) }
            : new System.Collections.Generic.List<(string, System.DateTime?)>
                { (L.T("common.today"), today), (L.T("common.tomorrow"), today.AddDays(1)), (L.T("dateField.inOneWeek"), today.AddDays(7)), (L.T("dateField.inOneMonth"), today.AddMonths(1)) };
        // An optional field adds a chip whose null day clears the value.
        if (optional) list.Add((L.T(due ? "tasks.form.noDue" : "dateField.noEnd"), null));
        // Chips whose day is disabled are dropped; the null chip is always kept.
        foreach ((string text, System.DateTime? day) in list.Where(c => c.Item2 is not { } day || !Disabled(day)))
        {
            // An exact match works because date-only values are at midnight; the null chip is
            // highlighted while there is no value.
            bool on = Value == day;
            IBrush rest = on ? Pal.Accent : Pal.Gray100;
            Border chip = new()
            {
                Height = 26, CornerRadius = new CornerRadius(13),
                Padding = new Thickness(9, 0), Margin = new Thickness(0, 0, 6, 6),
                Background = rest, Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = text, FontSize = 12, FontWeight = FontWeight.Medium,
                    Foreground = on ? Brushes.White : Pal.Gray700, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            chip.PointerEntered += (_, _) => { if (!on) chip.Background = Pal.Gray200; };
            chip.PointerExited += (_, _) => chip.Background = rest;
            chip.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // Day chips go through Pick, which closes the popup; the null chip clears and
                // closes directly.
                if (day is { } ok) Pick(ok);
                else { Set(null); Close(); }
            };
            chips.Children.Add(chip);
        }
    }

    /// <summary>
    /// Calendar keys while the popup has focus. Arrow keys move the cursor by a day or a week, page
    /// keys by a month, Enter picks and Escape closes.
    /// </summary>
    private void Keys(object? _, KeyEventArgs e)
    {
        // Moves the cursor and redraws. From Months or Years it returns to Days with the scale
        // animation. Crossing into another month slides in that direction, and a move within the
        // month redraws without animation just to move the ring.
        void Move(System.DateTime next)
        {
            System.DateTime nm = new(next.Year, next.Month, 1);
            cursor = next;
            if (mode != Mode.Days)
            {
                mode = Mode.Days;
                month = nm;
                Draw(0, animate: true);
                Paint();
            }
            else if (nm != month)
            {
                int d = nm > month ? 1 : -1;
                month = nm;
                Draw(d, animate: true);
            }
            else Draw(0, animate: false);
        }

        // In timed mode the time keys get first chance; anything TimeKeys consumes stops here.
        if (withTime && TimeKeys(e)) { e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.Left: Move(cursor.AddDays(-1)); break;
            case Key.Right: Move(cursor.AddDays(1)); break;
            case Key.Up: Move(cursor.AddDays(-7)); break;
            case Key.Down: Move(cursor.AddDays(7)); break;
            // AddMonths keeps the day number where it can and otherwise uses the month's last day,
            // so 31 January moves to the end of February. The cursor may land on a disabled day,
            // and Pick then ignores Enter there.
            case Key.PageUp: Move(cursor.AddMonths(-1)); break;
            case Key.PageDown: Move(cursor.AddMonths(1)); break;
            case Key.Enter:
                // In timed mode Enter on the already chosen day closes the popup; otherwise Pick
                // sets the cursor day, and that closes the popup only in date-only mode.
                if (withTime && Value?.Date == cursor) Close(); else Pick(cursor);
                break;
            case Key.Escape: Close(); break;
            // Other keys are left unhandled so they keep their usual routing.
            default: return;
        }
        e.Handled = true;
    }

    // MARK: - Time tab (Notion style date + time picker)

    public static string Long(System.DateTime d) => d.ToString("ddd, d MMM yyyy", L.Culture);

    /// <summary>
    /// Builds a relative label. A difference of 0 or ±1 day gets today, tomorrow or yesterday, and
    /// under 31 days it counts days. After that it counts calendar months, reduced by one when the
    /// day of the month has not yet been reached: from 20 January, 10 March gives 2 - 1 = 1 month.
    /// </summary>
    public static string Relative(System.DateTime d)
    {
        System.DateTime today = System.DateTime.Today;
        int days = (int)System.Math.Round((d.Date - today).TotalDays);
        switch (days)
        {
            case 0: return L.T("common.today");
            case 1: return L.T("common.tomorrow");
            case -1: return L.T("common.yesterday");
        }
        if (System.Math.Abs(days) < 31)
            return days > 0 ? L.T("app.dateField.inDays", ("count", days)) : L.T("app.dateField.daysAgo", ("count", -days));
        int months = (d.Year - today.Year) * 12 + d.Month - today.Month;
        if (months > 0 && d.Day < today.Day) months--;
        if (months < 0 && d.Day > today.Day) months++;
        // Under 24 months the months count is used; beyond that whole years, with integer division
        // truncating, so 30 months gives 2 years.
        if (System.Math.Abs(months) < 24)
            return months < 0 ? L.T("app.dateField.monthsAgo", ("count", -months)) : L.T("app.dateField.inMonths", ("count", months));
        int years = months / 12;
        return years < 0 ? L.T("app.dateField.yearsAgo", ("count", -years)) : L.T("app.dateField.inYears", ("count", years));
    }

    /// <summary>
    /// Takes the accent brush's RGB with a new alpha: 0.18 * 255 = 45.9, stored as 45. A non-solid
    /// accent gives transparent.
    /// </summary>
    private static Color AccentColor(double opacity) => Pal.Accent is ISolidColorBrush s
        ? Color.FromArgb((byte)(opacity * 255), s.Color.R, s.Color.G, s.Color.B)
        : Colors.Transparent;

    /// <summary>
    /// Changes the control in place and returns it, so it can be used inside object initialisers.
    /// </summary>
    private static Control Center(Control c)
    {
        c.HorizontalAlignment = HorizontalAlignment.Center;
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    /// <summary>
    /// Minutes since midnight, for example 14:30 gives 870; null when all-day or when there is no
    /// value.
    /// </summary>
    private int? Minutes => AllDay || Value is not { } v ? null : v.Hour * 60 + v.Minute;
    private static System.DateTime At(System.DateTime day, int m) => day.Date.AddMinutes(m);
    /// <summary>
    /// Formats a minute count with L.Time by adding it to today's date.
    /// </summary>
    private static string TimeText(int m) => L.Time(System.DateTime.Today.AddMinutes(m));

    /// <summary>
    /// Builds the timed layout: quick date chips, then a row with the 300-wide calendar, a divider
    /// and a 128-wide time column, then the quick time chips, a line and the clear and done
    /// actions.
    /// </summary>
    private Control TimedBody()
    {
        // Header spans the dates column; divider is between date and time
        StackPanel dates = new()
        {
            Spacing = 10, Width = 300,
            Children = { Header(), body },
        };
        Border divider = new() { Width = 1, Background = Pal.Gray100, Margin = new Thickness(14, 0) };

        // Web track is h-4.5 w-8: scale the knob travel to match
        track.Child = knob;
        knob.BoxShadow = BoxShadows.Parse("0 1 3 0 #40000000");
        // The knob starts at the position matching AllDay; the transition animates later flips
        // made by DrawTime.
        knob.RenderTransform = TransformOperationsFromX(AllDay ? 14 : 0);
        knob.Transitions = new Transitions
        {
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = System.TimeSpan.FromMilliseconds(220), Easing = new BackEaseOut() },
        };
        DockPanel toggle = new()
        {
            Height = 28,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        DockPanel.SetDock(track, Dock.Right);
        toggle.Children.Add(track);
        toggle.Children.Add(new TextBlock { Text = L.T("dateField.allDay"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(toggle, L.T("dateField.allDay"));
        // Clicking anywhere on the toggle row flips all-day through SetAllDay.
        toggle.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) SetAllDay(!AllDay); };
        DockPanel.SetDock(toggle, Dock.Top);

        timeScroll.Content = timeRows;
        // Fades the top and bottom 16% of the list to transparent.
        timeScroll.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Colors.Black, 0.16),
                new GradientStop(Colors.Black, 0.84),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        timeFrame.Child = timeScroll;
        // The tooltip's example is 14 * 60 + 30 = 870 minutes, 14:30, formatted with TimeText.
        ToolTip.SetTip(timeFrame, L.T("dateField.typeTime", ("example", TimeText(14 * 60 + 30))));
        AutomationProperties.SetName(timeFrame, L.T("dateField.time"));

        allDayNote.Children.Add(new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = Pal.AccentSoft, HorizontalAlignment = HorizontalAlignment.Center,
            Child = Center(Icons.Get("sun", 18, Pal.AccentText, 2.3)),
        });
        allDayNote.Children.Add(new TextBlock
        {
            Text = L.T("dateField.allDayHint", ("time", TimeText(DefaultMinutes))),
            FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, MaxWidth = 128,
        });

        typedPill.Background = new SolidColorBrush(Color.FromArgb(217, 17, 24, 39), 1); // gray900 at 0.85
        // The toggle docks at the top and the body fills the rest. The body stacks the list, the
        // all-day note and the typed pill on top of each other, and DrawTime and Type decide which
        // are visible.
        DockPanel timeColumn = new() { Width = 128, Children = { toggle } };
        Panel timeBody = new() { Margin = new Thickness(0, 8, 0, 0) };
        timeBody.Children.Add(timeFrame);
        timeBody.Children.Add(allDayNote);
        timeBody.Children.Add(typedPill);
        timeColumn.Children.Add(timeBody);
        Grid columns = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"), Height = 292 };
        Grid.SetColumn(dates, 0);
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(timeColumn, 2);
        columns.Children.Add(dates);
        columns.Children.Add(divider);
        columns.Children.Add(timeColumn);

        // The -12 margin lines the text up with the left edge while keeping hover padding. With no
        // value it neither tints on hover nor acts.
        Border remove = new()
        {
            Height = 30, Padding = new Thickness(12, 0), Margin = new Thickness(-12, 0, 0, 0),
            CornerRadius = new CornerRadius(15), Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Child = clear,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        remove.PointerEntered += (_, _) => { if (Value is not null) remove.Background = Pal.Gray100; };
        remove.PointerExited += (_, _) => remove.Background = Brushes.Transparent;
        remove.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left || Value is null) return;
            Set(null);
            Close();
        };
        // Done only closes, because every pick has already been committed to Value.
        Border done = new()
        {
            Height = 30, Padding = new Thickness(16, 0), CornerRadius = new CornerRadius(15),
            Background = Pal.Accent, Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBlock { Text = L.T("common.done"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
        };
        done.PointerEntered += (_, _) => done.Background = Pal.AccentDark;
        done.PointerExited += (_, _) => done.Background = Pal.Accent;
        done.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Close(); };
        Panel actions = new() { Children = { remove, done } };

        // The shared chips panel is reused here as the top row.
        return new StackPanel { Spacing = 12, Children = { chips, columns, timeChips, new Border { Height = 1, Background = Pal.Gray100 }, actions } };
    }

    /// <summary>
    /// Timed quick picks: today, tomorrow, +1 week, +1 month, plus a today-at-18:00 chip while it
    /// is still before 18:00.
    /// </summary>
    private void DrawDateChips()
    {
        System.DateTime today = System.DateTime.Today;
        var list = new System.Collections.Generic.List<(string Text, System.DateTime Day, int? Time)>
        {
            (L.T("common.today"), today, null), (L.T("common.tomorrow"), today.AddDays(1), null),
            (L.T("dateField.inOneWeek"), today.AddDays(7), null), (L.T("dateField.inOneMonth"), today.AddMonths(1), null),
        };
        if (System.DateTime.Now.Hour * 60 + System.DateTime.Now.Minute < Evening)
            list.Add((L.T("dateField.thisEvening"), today, Evening));
        // Chips on disabled days are dropped.
        foreach ((string it, System.DateTime day, int? at) in list.Where(c => !Disabled(c.Day)))
        {
            // Day chips ignore the time, while the evening chip also needs 1080 minutes, so
            // "today" and "this evening" can both show as chosen.
            bool on = Value?.Date == day && (at is null || Minutes == at);
            IBrush rest = on ? Pal.Accent : Pal.Gray100;
            Border chip = new()
            {
                Height = 26, CornerRadius = new CornerRadius(13),
                Padding = new Thickness(9, 0), Margin = new Thickness(0, 0, 6, 0),
                Background = rest, Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = it, FontSize = 12, FontWeight = FontWeight.Medium,
                    Foreground = on ? Brushes.White : Pal.Gray700, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            chip.PointerEntered += (_, _) => { if (!on) chip.Background = Pal.Gray200; };
            chip.PointerExited += (_, _) => chip.Background = rest;
            chip.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // The evening chip sets both day and time; the others change only the day and keep
                // the current time.
                if (at is { } a) SetTime(a, day);
                else SetDay(day);
            };
            chips.Children.Add(chip);
        }
    }

    /// <summary>
    /// Refreshes the whole time column from AllDay, Value and listFocused: switch look, which
    /// panels are visible, the list, the quick chips and the scroll position.
    /// </summary>
    private void DrawTime(bool scroll)
    {
        int? current = Minutes;
        knob.RenderTransform = TransformOperationsFromX(AllDay ? 14 : 0);
        track.Background = AllDay ? Pal.Accent : Pal.Gray300;
        timeFrame.IsVisible = !AllDay;
        allDayNote.IsVisible = AllDay;
        timeChips.IsVisible = !AllDay;
        timeFrame.BorderBrush = listFocused && !AllDay ? new SolidColorBrush(AccentColor(0.4), 1) : Brushes.Transparent;
        clear.Foreground = Value is null ? Pal.Gray300 : Pal.Gray600;

        // 96 rows from 0 to 1425 minutes. An off-grid time is inserted in order: 14:07 (847) goes
        // between 840 and 855, making 97 rows.
        var rows = Enumerable.Range(0, 96).Select(i => i * 15).ToList();
        if (current is { } c && c % 15 != 0) { rows.Add(c); rows.Sort(); }

        timeRows.Children.Clear();
        foreach (int m in rows)
        {
            int v = m;
            bool on = current == v;
            Border row = new()
            {
                Height = RowHeight, CornerRadius = new CornerRadius(9),
                Background = on ? Pal.Accent : Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                BoxShadow = on ? new BoxShadows(new BoxShadow { OffsetY = 2, Blur = 8, Color = AccentColor(0.3) }) : default,
                Child = new TextBlock
                {
                    Text = TimeText(m), FontSize = 13, FontWeight = on ? FontWeight.SemiBold : FontWeight.Regular,
                    Foreground = on ? Brushes.White : Pal.Gray800,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // The chosen row gets no hover handlers, so its accent fill stays.
            if (!on)
            {
                row.PointerEntered += (_, _) => row.Background = Pal.Gray100;
                row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
            }
            row.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // Clicking a row gives the list keyboard focus, so Up and Down then step the time.
                listFocused = true;
                SetTime(v, null);
            };
            timeRows.Children.Add(row);
        }

        timeChips.Children.Clear();
        // Quick chips are highlighted only on an exact minute match.
        foreach ((string label, int m) in Quick)
        {
            int v = m;
            bool on = current == v;
            IBrush rest = on ? Pal.Accent : Pal.Gray100;
            Border chip = new()
            {
                Height = ListPad, CornerRadius = new CornerRadius(10), Margin = new Thickness(3, 0),
                Background = rest, Cursor = new Cursor(StandardCursorType.Hand),
                BoxShadow = on ? new BoxShadows(new BoxShadow { OffsetY = 2, Blur = 8, Color = AccentColor(0.3) }) : default,
                Child = new StackPanel
                {
                    Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = L.T(label), FontSize = 10, FontWeight = FontWeight.Medium, Foreground = on ? new SolidColorBrush(Color.FromArgb(217, 255, 255, 255), 1) : Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = TimeText(m), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = on ? Brushes.White : Pal.Gray800, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            };
            chip.PointerEntered += (_, _) => { if (!on) chip.Background = Pal.Gray200; };
            chip.PointerExited += (_, _) => chip.Background = rest;
            chip.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) SetTime(v, null); };
            timeChips.Children.Add(chip);
        }
        // The -3 side margins cancel the chips' own 3 px margins so the row lines up with the
        // panel edges.
        timeChips.Margin = new Thickness(-3, 0);

        if (!AllDay)
        {
            // Centres on the chosen time or, with none, the current time floored to 15 minutes:
            // 10:52 is 652, which becomes 645 (10:45). Both values are always in rows, so the
            // index is found.
            int rounded = current ?? ((System.DateTime.Now.Hour * 60 + System.DateTime.Now.Minute) / 15) * 15;
            int index = rows.IndexOf(rounded);
            // Posted at Loaded priority so the viewport has been measured. The scroll jumps when
            // the popup opens and animates on later changes.
            Dispatcher.UIThread.Post(() => ScrollTo(index, animate: !scroll), DispatcherPriority.Loaded);
        }
    }

    private static ITransform TransformOperationsFromX(double x) => TransformOperations.Parse($"translateX({x}px)");

    /// <summary>
    /// Scrolls the list so the row at index sits in the middle of the viewport, clamped to the
    /// scrollable range, either at once or with an eased animation.
    /// </summary>
    private void ScrollTo(int index, bool animate)
    {
        if (index < 0) return;
        double viewport = timeScroll.Viewport.Height;
        // Before the first layout the viewport is 0, so 256 is used in its place.
        if (viewport <= 0) viewport = 256;
        // Each row takes 34 px, a 32 px row plus 2 px spacing, after ListPad; adding half a row
        // centres it. Index 36 (09:00) with a 256 viewport gives 40 + 1224 - 128 + 16 = 1152.
        double top = ListPad + index * 34 - viewport / 2 + 16;
        top = System.Math.Max(0, System.Math.Min(top, timeScroll.Extent.Height - viewport));
        // Stopping the previous timer keeps two animations from fighting over the offset.
        scrollTimer?.Stop();
        if (!animate)
        {
            timeScroll.Offset = new Vector(0, top);
            return;
        }
        // Scroller.animateOffset runs a fixed 0.26 s ease out
        double from = timeScroll.Offset.Y;
        // Ticks every 15 ms over 260 ms with a cubic ease-out, e = 1 - (1 - p)^3; at half time p =
        // 0.5 gives 0.875 of the distance.
        System.DateTime start = System.DateTime.Now;
        scrollTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(15) };
        scrollTimer.Tick += (_, _) =>
        {
            double p = System.Math.Min(1, (System.DateTime.Now - start).TotalMilliseconds / 260);
            double e = 1 - System.Math.Pow(1 - p, 3);
            timeScroll.Offset = new Vector(0, from + (top - from) * e);
            // At p = 1 the easing gives exactly 1, so the last tick lands on the target before the
            // timer stops.
            if (p >= 1) scrollTimer?.Stop();
        };
        scrollTimer.Start();
    }

    /// <summary>
    /// Shared refresh after any timed edit: rebuild the face, notify, redraw the grid without
    /// animation, rebuild the date chips and redraw the time column with an animated scroll.
    /// </summary>
    private void Changed2()
    {
        DrawField();
        Changed?.Invoke(Value);
        Draw(0, false);
        chips.Children.Clear();
        DrawDateChips();
        DrawTime(scroll: false);
    }

    /// <summary>
    /// Keeps the current time, or uses 17:00 when there is none or all-day is on, so all-day values
    /// stay at DefaultMinutes. The shown month follows the picked day.
    /// </summary>
    private void SetDay(System.DateTime d)
    {
        Value = At(d, Minutes ?? DefaultMinutes);
        cursor = d.Date;
        System.DateTime nm = new(d.Year, d.Month, 1);
        if (nm != month) { int dir = nm > month ? 1 : -1; month = nm; Draw(dir, animate: true); }
        Changed2();
    }

    /// <summary>
    /// The day comes from the argument, else from Value's date, else today if the time is still
    /// ahead, else tomorrow. With no value at 10:30, picking 08:00 gives tomorrow at 08:00. Setting
    /// a time always turns all-day off.
    /// </summary>
    private void SetTime(int m, System.DateTime? day = null)
    {
        System.DateTime d = day ?? Value?.Date ?? (At(System.DateTime.Today, m) > System.DateTime.Now ? System.DateTime.Today : System.DateTime.Today.AddDays(1));
        AllDay = false;
        Value = At(d, m);
        Changed2();
    }

    /// <summary>
    /// Turning all-day on moves the time to 17:00; turning it off keeps the time as it is.
    /// </summary>
    private void SetAllDay(bool on)
    {
        AllDay = on;
        if (Value is { } v) Value = At(v, on ? DefaultMinutes : v.Hour * 60 + v.Minute);
        Changed2();
    }

    /// <summary>
    /// Timed-mode keys that take priority over calendar navigation; returning true marks the key
    /// handled in Keys.
    /// </summary>
    private bool TimeKeys(KeyEventArgs e)
    {
        // Tab toggles list focus and is consumed, so it does not move focus out of the popup. It
        // does nothing while all-day is on.
        if (e.Key == Key.Tab && !AllDay)
        {
            listFocused = !listFocused;
            DrawTime(false);
            return true;
        }
        if (listFocused && !AllDay && e.Key is Key.Up or Key.Down)
        {
            // Steps to the next 15-minute mark. From 14:07 (847), Down gives 840 + 15 = 855
            // (14:15), and Up gives 840 + 15 - 15 = 840 (14:00). With no value it steps from
            // 17:00.
            int current = Minutes ?? DefaultMinutes;
            int sign = e.Key == Key.Up ? -15 : 15;
            int snapped = (current / 15) * 15 + (current % 15 != 0 && sign < 0 ? 15 : 0);
            // Wraps within the day, with no change of date: 23:45 Down gives 1440 % 1440 = 0, and
            // 00:00 Up gives (-15 % 1440 + 1440) % 1440 = 1425.
            SetTime(((snapped + sign) % 1440 + 1440) % 1440);
            return true;
        }
        // Backspace drops the last typed character and parses the rest again.
        if (e.Key == Key.Back && typed.Length > 0)
        {
            Type(typed[..^1]);
            return true;
        }
        // These keys hand control back to the calendar but return false, so Keys still moves the
        // cursor.
        if (e.Key is Key.Left or Key.Right or Key.PageUp or Key.PageDown)
        {
            if (listFocused)
            {
                listFocused = false;
                DrawTime(false);
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts one character at a time from digits, ':', '.', 'a', 'p' and 'm', and the first one
    /// must be a digit. Accepted characters are marked handled even past the 8-character limit,
    /// where they are then dropped.
    /// </summary>
    private void Typed(object? _, TextInputEventArgs e)
    {
        string c = (e.Text ?? "").ToLowerInvariant();
        if (c.Length != 1 || !"0123456789:.apm".Contains(c) || (typed.Length == 0 && !char.IsDigit(c[0]))) return;
        e.Handled = true;
        if (typed.Length >= 8) return;
        Type(typed + c);
    }

    /// <summary>
    /// Shows the buffer in the pill and applies any parse result at once, so typing "1" then "4"
    /// sets 01:00 and then 14:00. After 1.6 s with no input the buffer and pill clear, but the
    /// value stays.
    /// </summary>
    private void Type(string next)
    {
        typed = next;
        typedPill.Child = new TextBlock { Text = typed, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        typedPill.IsVisible = typed.Length > 0;
        if (ParseTime(typed) is { } m) SetTime(m);
        typedTimer?.Dispose();
        typedTimer = DispatcherTimer.RunOnce(() => { typed = ""; typedPill.IsVisible = false; }, System.TimeSpan.FromMilliseconds(1600));
    }

    // MARK: - Parsing

    public static int? ParseTime(string raw)
    {
        // Parses a typed time into minutes since midnight, or null. Spaces are removed and at most
        // one trailing am, pm, a or p suffix is stripped.
        string s = raw.ToLowerInvariant().Replace(" ", "");
        bool? pm = null;
        foreach ((string suffix, bool flag) in new[] { ("pm", true), ("am", false), ("p", true), ("a", false) })
            if (s.EndsWith(suffix)) { pm = flag; s = s[..^suffix.Length]; break; }
        if (s.Length == 0) return null;

        int h, min = 0;
        // With a separator (':', '.' or 'h'), hours need one or two digits and minutes up to two.
        // A single minute digit counts as tens, so "9:3" is 9:30 (570), and "9:" is 9:00.
        int sep = s.IndexOfAny(new[] { ':', '.', 'h' });
        if (sep >= 0)
        {
            string hh = s[..sep], mm = s[(sep + 1)..];
            if (hh.Length == 0 || hh.Length > 2 || mm.Length > 2 || !hh.All(char.IsDigit) || !mm.All(char.IsDigit)) return null;
            h = int.Parse(hh);
            if (mm.Length > 0) min = int.Parse(mm) * (mm.Length == 1 ? 10 : 1);
        }
        else
        {
            // Without a separator, up to four digits: one or two are hours, three or four are
            // hhmm, so "930" is 570 and "1415" is 855.
            if (s.Length > 4 || !s.All(char.IsDigit)) return null;
            int n = int.Parse(s);
            if (s.Length <= 2) h = n;
            else { h = n / 100; min = n % 100; }
        }
        if (pm is { } isPm)
        {
            // With a suffix, hours must be 1 to 12: 12am becomes 0, 12pm becomes 12 and 3pm
            // becomes 15.
            if (h is < 1 or > 12) return null;
            h = h % 12 + (isPm ? 12 : 0);
        }
        // Out-of-range results are rejected: "2460" and "7:75" both give null.
        if (h >= 24 || min >= 60) return null;
        return h * 60 + min;
    }

    /// <summary>
    /// Label keys and minute values for the five quick time chips; the last is 23 * 60 + 59 = 1439,
    /// 23:59.
    /// </summary>
    private static readonly (string, int)[] Quick =
    {
        ("dateField.timeMorning", 9 * 60), ("dateField.timeMidday", 12 * 60), ("dateField.timeAfternoon", 15 * 60),
        ("dateField.timeEndOfWork", 17 * 60), ("dateField.timeEndOfDay", 23 * 60 + 59),
    };
}
