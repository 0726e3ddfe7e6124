/*
 * Shows one calendar window in three layouts: one day, one Monday-first week, or a six-week month
 * grid, with a left rail for ticking calendars on and off and a small month for picking days.
 * Instance state is shared by every method: `view` and `anchor` choose the range, `calendars` and
 * `events` hold the last fetched data, and `shownMonth` pages the small month on its own.
 * Navigation changes that state and calls Load, which computes Range, fetches events from the
 * store, drops stale replies by sequence number and then calls Draw to rebuild the body. Reload
 * first fetches the calendar list and rebuilds the rail, then runs Load. Clicking an event opens
 * Details in a popover, and Edit opens a modal form that saves through the store and reloads. The
 * chosen layout and the calendar last used for a new event are kept in small files under the
 * user's application-data folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nook.Ui;

/// <summary>
/// Calendar view: day, week or month. The left rail is the legend: tick a
/// calendar to draw it.
/// </summary>
public class CalendarView : UserControl
{
  /// <summary>
  /// Source of calendars and events, and of every change made from this view; none of it is cached
  /// here except the copies in `calendars` and `events`.
  /// </summary>
  private readonly Store store;

  /// <summary>
  /// Read from disk once per instance; LoadView falls back to month, so the value is always one of
  /// the three strings the switch expressions below test.
  /// </summary>
  private string view = LoadView();            // day | week | month
  private DateTime anchor = DateTime.Today;    // the day shown, or any day of the visible week or month
  /// <summary>
  /// Month shown in the small calendar in the rail. Its own arrows page it without touching
  /// `anchor`, while Today and the main arrows move both together.
  /// </summary>
  private DateTime shownMonth = DateTime.Today;
  /// <summary>
  /// Last calendar list from the store. Visibility, colour, editability and grouping are all read
  /// from it, and CalendarRow updates it in place when a box is ticked.
  /// </summary>
  private List<CalendarInfo> calendars = new();
  private static readonly string ViewFile = System.IO.Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "calendar-view");

  /// <summary>
  /// Holder for the current grid; Draw replaces its content wholesale on every redraw.
  /// </summary>
  private readonly ContentControl body = new();
  private readonly TextBlock title = new() { FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
  /// <summary>
  /// Error line under the toolbar: Fail fills and shows it, and a successful event fetch or sync
  /// hides it again.
  /// </summary>
  private readonly TextBlock status = new() { Foreground = Pal.Red, FontSize = 12, IsVisible = false, Margin = new Thickness(6), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
  /// <summary>
  /// Left rail content, cleared and rebuilt by BuildSide; it always begins with the small month.
  /// </summary>
  private readonly StackPanel side = new() { Spacing = 18, Margin = new Thickness(16) };
  private readonly StackPanel mini = new() { Spacing = 6 };
  /// <summary>
  /// Holds the three layout buttons, which DrawViews clears and recreates.
  /// </summary>
  private readonly StackPanel views = new() { Orientation = Orientation.Horizontal };

  public CalendarView(Store store)
  {
    this.store = store;

    var today = new Button { Content = L.T("common.today"), Padding = new Thickness(12, 5), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    today.Click += (_, _) =>
    {
      // Both the main range and the small month jump back to today.
      anchor = DateTime.Today;
      shownMonth = anchor;
      _ = Load();
    };
    var create = new Button { Background = Pal.Accent, Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(6), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    create.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.With(
      Icons.Get("plus", 14, Brushes.White, 2.5),
      new TextBlock { Text = L.T("calendar.createEvent"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
    // A new event starts at DefaultStart, the next full hour on the selected day.
    create.Click += async (_, _) => await Edit(null, DefaultStart());

    var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }.With(
      today,
      NavIcon("chevron-left", () => Step(-1)),
      NavIcon("chevron-right", () => Step(1)),
      title);
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }.With(
      new Border
      {
        BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
        Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, Child = views,
      },
      create);
    // Fills the layout switch before the toolbar is shown, with the button for the saved layout
    // highlighted.
    DrawViews();
    var top = new DockPanel { Height = 56, Margin = new Thickness(16, 0) };
    // In a DockPanel the last child fills the remaining space, so the docked-right actions are
    // added first and the header takes the rest.
    DockPanel.SetDock(actions, Dock.Right);
    top.Children.Add(actions);
    top.Children.Add(header);

    // The border bar and the status line dock to the top; `body`, added last, fills the rest of
    // the column.
    var toolbar = new DockPanel { Background = Pal.Surface };
    var bar = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = top };
    DockPanel.SetDock(bar, Dock.Top);
    toolbar.Children.Add(bar);
    DockPanel.SetDock(status, Dock.Top);
    toolbar.Children.Add(status);
    toolbar.Children.Add(body);

    Content = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("240,*"),
      Children =
      {
        new Border { Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = side } },
        toolbar.Grid(0, 1),
      },
    };

    // First fetch of calendars and then events; not awaited, because a constructor cannot await.
    _ = Reload();

    // Calendars changed elsewhere: reload, debounced so a burst of changes reloads once.
    DispatcherTimer? soon = null;
    // Debounce: each call stops any timer already waiting and starts a fresh 400 ms one, so five
    // changes in quick succession lead to a single Reload, 400 ms after the last.
    void LeftRail()
    {
      soon?.Stop();
      soon = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
      // The timer stops itself on its first tick, so each burst reloads exactly once instead of
      // every 400 ms.
      soon.Tick += (_, _) => { soon!.Stop(); _ = Reload(); };
      soon.Start();
    }
    // Coming back to the window reloads too.
    Window? host = null;
    EventHandler activated = (_, _) => { _ = Reload(); };
    // Subscriptions are made on attach and undone on detach, so a view taken out of the window no
    // longer reloads on window activation or on store changes.
    AttachedToVisualTree += (_, _) =>
    {
      // The host window is kept so the same handler instance can be removed on detach.
      host = TopLevel.GetTopLevel(this) as Window;
      if (host != null) host.Activated += activated;
      store.CalendarChanged += LeftRail;
    };
    DetachedFromVisualTree += (_, _) =>
    {
      if (host != null) host.Activated -= activated;
      host = null;
      store.CalendarChanged -= LeftRail;
      // Stops a pending debounce so no Reload fires after the view has left the tree.
      soon?.Stop();
    };
  }

  /// <summary>
  /// Any read error, or content other than the three known layouts, gives the month layout.
  /// </summary>
  private static string LoadView()
  {
    try
    {
      var v = System.IO.File.ReadAllText(ViewFile).Trim();
      // Trimmed before comparing, so a trailing newline in the file still matches.
      if (v == "day" || v == "week" || v == "month") return v;
    }
    catch { }
    return "month";
  }

  /// <summary>
  /// Errors are swallowed: failing to remember the layout only means the default is used next time.
  /// </summary>
  private static void SaveView(string v)
  {
    try
    {
      // Creates the folder on first use, because WriteAllText will not create missing directories.
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ViewFile)!);
      System.IO.File.WriteAllText(ViewFile, v);
    }
    catch { }
  }

  private static readonly string LastCalendarFile = System.IO.Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "calendar-last");

  /// <summary>
  /// Which calendar to put a new meeting on. The one used last time if it's still
  /// there, then the one the person marked primary, then a workspace one, then
  /// anything writable.
  /// </summary>
  private static int? DefaultCalendarId(List<CalendarInfo> writable)
  {
    // No file, unreadable text or a non-number leaves `last` null, which then matches no calendar,
    // so the search falls through to the next rule.
    int? last = null;
    try { if (int.TryParse(System.IO.File.ReadAllText(LastCalendarFile).Trim(), out var v)) last = v; }
    catch { }
    // Fallback order, first match wins: last used, then Primary, then a workspace calendar, then
    // the first writable one. An empty list gives null, which leaves nothing selected in the form.
    var pick = writable.FirstOrDefault(c => c.Id == last)
      ?? writable.FirstOrDefault(c => c.Primary == true)
      ?? writable.FirstOrDefault(c => c.Kind == "workspace")
      ?? writable.FirstOrDefault();
    return pick?.Id;
  }

  private static void RememberCalendar(int id)
  {
    try
    {
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LastCalendarFile)!);
      // Written with invariant culture so DefaultCalendarId's int.TryParse reads it back the same
      // way.
      System.IO.File.WriteAllText(LastCalendarFile, id.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    catch { }
  }

  /// <summary>
  /// Who or what the calendar is, for the picker. A calendar's name is what its
  /// owner called it — it doesn't say whose mailbox it is, or that you can't edit it.
  /// </summary>
  private static string CalendarDetail(CalendarInfo c)
  {
    // Editable calendars show their account; known providers fall back to a fixed provider name
    // when there is no account, while an unknown kind without an account gives an empty string,
    // which CalendarChoiceRow then leaves out.
    if (c.CanEdit == true)
    {
      var story = c.Kind switch
      {
        "workspace" => L.T("calendar.group.workspace"),
        "google" => c.Account ?? "Google",
        "microsoft" => c.Account ?? "Outlook",
        "zoho" => c.Account ?? "Zoho",
        _ => c.Account ?? "",
      };

      return story;
    }
    // Says why, not just that it is: most are read-only because they are a
    // colleague's or a subscription.
    var why = c.ReadOnlyReason ?? (c.Kind == "ics" ? "subscription" : c.Kind == "person" ? "colleague" : "readOnly");
    // Reasons with no text of their own, including the derived `readOnly`, fall to the generic
    // message.
    return why switch
    {
      "subscription" => L.T("calendar.form.readOnly.subscription"),
      "colleague"    => L.T("calendar.form.readOnly.colleague"),
      "google"       => L.T("calendar.form.readOnly.google"),
      "microsoft"    => L.T("calendar.form.readOnly.microsoft"),
      _              => L.T("calendar.form.readOnly.generic"),
    };
  }

  /// <summary>
  /// A calendar as one line of the picker: name, then who it's for underneath,
  /// beside the colour dot the grid uses.
  /// </summary>
  private static Control CalendarChoiceRow(CalendarInfo c)
  {
    var stack = new StackPanel { Spacing = 0 }.With(
      new TextBlock { Text = c.Name, FontWeight = FontWeight.Medium, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
    var detail = CalendarDetail(c);
    // The second line is added only when there is something to show, so plain calendars take one
    // line.
    if (detail.Length > 0) stack.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Pal.Gray500, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });

    // Uses the same Brush fallback as the grid, so the dot always matches the colour the
    // calendar's events are drawn in.
    var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Brush(c.Color), VerticalAlignment = VerticalAlignment.Center };
    return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }.With(dot, stack);
  }

  /// <summary>
  /// Flat icon button that runs the given action on click; used for the prev/next arrows.
  /// </summary>
  private static Button NavIcon(string icon, Action a)
  {
    var b = new Button
    {
      Content = Icons.Get(icon, 15, Pal.Gray600, 2),
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      Padding = new Thickness(6),
      CornerRadius = new CornerRadius(6),
      VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };
    b.Click += (_, _) => a();
    return b;
  }

  // ---- range ------------------------------------------------------------

  /// <summary>Monday of that week — calendars start there.</summary>
  private static DateTime Monday(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

  /// <summary>
  /// A fresh event's start: the selected day at the next full hour. The person
  /// can change it in the form; it just shouldn't start at one in the morning.
  /// </summary>
  private DateTime DefaultStart()
  {
    // On today the base is the current time; on any other day it is 09:00, so that day's default
    // becomes 10:00 after the hour is added.
    var n = anchor.Date == DateTime.Today ? DateTime.Now : anchor.Date.AddHours(9);
    var next = n.AddHours(1);
    // Drops minutes and seconds. At 14:20 today, 15:20 becomes 15:00; at 23:30, the next hour
    // falls on tomorrow and `next.Date` carries the date over to 00:00.
    return next.Date.AddHours(next.Hour);
  }

  /// <summary>
  /// Rebuilds all three buttons rather than restyling them, so the highlight always matches `view`.
  /// </summary>
  private void DrawViews()
  {
    views.Children.Clear();
    foreach (var (v, label) in new[] { ("day", L.T("app.calendar.viewDay")), ("week", L.T("app.calendar.viewWeek")), ("month", L.T("app.calendar.viewMonth")) })
    {
      var on = view == v;
      var b = new Button
      {
        Content = new TextBlock { Text = label, FontSize = 13, FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal, Foreground = on ? Pal.Gray900 : Pal.Gray600 },
        Background = on ? Pal.Gray100 : Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(12, 4),
        CornerRadius = new CornerRadius(5),
      };
      // Saves the layout, redraws the switch to move the highlight, then refetches, since each
      // layout covers a different date range.
      b.Click += (_, _) => { view = v; SaveView(v); DrawViews(); _ = Load(); };
      views.Children.Add(b);
    }
  }

  /// <summary>
  /// Moves by one unit of the current layout. AddMonths clamps to the last valid day, so 31 January
  /// plus one month is the end of February.
  /// </summary>
  private void Step(int n)
  {
    anchor = view switch
    {
      "day"   => anchor.AddDays(n),
      "week"  => anchor.AddDays(7 * n),
      _       => anchor.AddMonths(n),
    };
    // The small month follows the main view after every step.
    shownMonth = anchor;
    _ = Load();
  }

  // ---- load -------------------------------------------------------------

  private (DateTime from, DateTime to) Range()
  {
    // Each range is half-open, from inclusive to exclusive. A month runs 42 days from the Monday
    // on or before the 1st, six full rows, so a month starting on a Wednesday begins two days
    // early in the previous month.
    return view switch
    {
      "month" => (Monday(new DateTime(anchor.Year, anchor.Month, 1)), Monday(new DateTime(anchor.Year, anchor.Month, 1)).AddDays(42)),
      "week"  => (Monday(anchor), Monday(anchor).AddDays(7)),
      _       => (anchor.Date, anchor.Date.AddDays(1)),
    };
  }

  private List<CalEvent> events = new();
  /// <summary>
  /// Counts Load calls; each Load keeps its own number and draws only if no newer call has started.
  /// </summary>
  private int loadSeq;
  /// <summary>
  /// Pixels per hour in the week and day grids; 24 hours come to 1152 px of scrollable height.
  /// </summary>
  private const double HourHeight = 48;

  private async System.Threading.Tasks.Task Load()
  {
    // Range and title are taken from the state at the time of the call. Two Loads close together
    // can finish in either order; only the result of the latest call is drawn.
    var seq = ++loadSeq;
    var (from, to) = Range();
    // The title changes at once, before the fetch finishes; a week is named after the month of its
    // Monday.
    title.Text = view switch
    {
      "day"  => L.Date(anchor, "dddd d MMMM yyyy"),
      "week" => L.Date(Monday(anchor), "MMMM yyyy"),
      _      => L.Date(anchor, "MMMM yyyy"),
    };
    // Redrawn here so the selected-day highlight follows `anchor` straight away.
    DrawMini();
    try
    {
      var got = await store.Events(from, to);
      // A newer Load has started, so this result is dropped and the newer call draws.
      if (seq != loadSeq) return;
      events = got;
      status.IsVisible = false;
    }
    catch (Exception e) { if (seq != loadSeq) return; Fail(e); }
    // Runs after a failure as well, redrawing with the events from the previous successful fetch.
    Draw();
  }

  private async System.Threading.Tasks.Task Reload()
  {
    // If the calendar list fails, the old list and rail stay and Load still runs.
    try { calendars = await store.Calendars(); BuildSide(); }
    catch (Exception e) { Fail(e); }
    await Load();
  }

  /// <summary>
  /// Shows the exception's message as is in the red status line.
  /// </summary>
  private void Fail(Exception e)
  {
    status.Text = e.Message;
    status.IsVisible = true;
  }

  // ---- sidebar ----------------------------------------------------------

  private void BuildSide()
  {
    // Clears and rebuilds the whole rail, so the small month is added back first.
    side.Children.Clear();
    side.Children.Add(mini);
    DrawMini();

    Group(L.T("calendar.group.workspace"), calendars.Where(c => c.Kind == "workspace"));
    // Kind and IsPerson are separate fields, and this group excludes workspace and person kinds
    // while the colleagues group below selects on IsPerson.
    Group(L.T("calendar.group.mine"), calendars.Where(c => c.Kind != "workspace" && c.Kind != "person"));
    // Other people's calendars.
    Group(L.T("calendar.group.colleagues"), calendars.Where(c => c.IsPerson));

    var add = new Button
    {
      Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
      Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.With(
        Icons.Get("plus", 14, Pal.AccentText, 2),
        new TextBlock { Text = L.T("calendar.add.title"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText }),
    };
    // The add dialog gets a callback that reloads the rail once a calendar has been added.
    add.Click += async (_, _) => await AddCalendar.Show(this, store, () => _ = Reload());
    side.Children.Add(add);

    // With no calendars only the add button and a hint remain.
    if (calendars.Count == 0)
      side.Children.Add(new TextBlock
      {
        Text = L.T("app.calendarView.empty"),
        FontSize = 12, Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
      });
  }

  /// <summary>The small month in the rail, Monday first; its arrows page it without moving the main view.</summary>
  private void DrawMini()
  {
    // The arrows change only `shownMonth` and redraw the small month; `anchor` and the main view
    // stay put.
    Button Arrow(string icon, int months)
    {
      var b = new Button
      {
        Content = Icons.Get(icon, 12, Pal.Gray600, 2),
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4),
      };
      b.Click += (_, _) => { shownMonth = shownMonth.AddMonths(months); DrawMini(); };
      return b;
    }

    mini.Children.Clear();
    var head = new DockPanel();
    var arrows = new StackPanel { Orientation = Orientation.Horizontal }.With(Arrow("chevron-left", -1), Arrow("chevron-right", 1));
    DockPanel.SetDock(arrows, Dock.Right);
    head.Children.Add(arrows);
    head.Children.Add(new TextBlock { Text = L.Date(shownMonth, "MMM yyyy"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, VerticalAlignment = VerticalAlignment.Center });
    mini.Children.Add(head);

    var g = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7 };
    // Starts at the Monday on or before the shown month's 1st, the same 42-day layout as the month
    // grid.
    var first = Monday(new DateTime(shownMonth.Year, shownMonth.Month, 1));
    for (var i = 0; i < 7; i++)
      g.Children.Add(new TextBlock
      {
        Text = L.Date(first.AddDays(i), "ddd").Substring(0, 1).ToUpper(L.Culture),
        FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray400,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 2),
      });

    for (var i = 0; i < 42; i++)
    {
      var day = first.AddDays(i);
      // Today's fill wins over the selected day's when both fall on the same date.
      var isToday = day == DateTime.Today;
      var isSelected = day == anchor.Date;
      var b = new Button
      {
        Width = 26, Height = 26,
        Padding = new Thickness(0),
        CornerRadius = new CornerRadius(13),
        BorderThickness = new Thickness(0),
        HorizontalAlignment = HorizontalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Background = isToday ? Pal.Accent : isSelected ? Pal.AccentSoft : Brushes.Transparent,
        Content = new TextBlock
        {
          Text = day.Day.ToString(),
          FontSize = 12,
          FontWeight = isToday ? FontWeight.Bold : FontWeight.Normal,
          Foreground = isToday ? Brushes.White : day.Month == shownMonth.Month ? Pal.Gray800 : Pal.Gray300,
        },
      };
      // Selecting a day moves `anchor` but keeps the current layout; Load then redraws this small
      // month with the new selection.
      b.Click += (_, _) => { anchor = day; _ = Load(); };
      g.Children.Add(b);
    }
    mini.Children.Add(g);
  }

  /// <summary>
  /// My calendar and a colleague's, told apart before opening one: each
  /// calendar under its group, not a flat column.
  /// </summary>
  private void Group(string heading, IEnumerable<CalendarInfo> list)
  {
    var rows = list.ToList();
    // Groups with no calendars add nothing, not even a heading.
    if (rows.Count == 0) return;
    var stack = new StackPanel { Spacing = 6 };
    stack.Children.Add(new TextBlock { Text = heading, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Pal.Gray500 });
    foreach (var c in rows) stack.Children.Add(CalendarRow(c));
    side.Children.Add(stack);
  }

  // Who may rename, refresh or remove a calendar — the row's menu button and
  // its right-click menu agree on it.
  private static bool CanRename(CalendarInfo c) => c.CanManage == true && !c.IsPerson;
  /// <summary>
  /// Refresh is offered only for calendars that are neither a person's nor a workspace's.
  /// </summary>
  private static bool CanRefresh(CalendarInfo c) => c.CanManage == true && c.Kind is not "person" and not "workspace";
  private static bool CanRemove(CalendarInfo c) => c.CanManage == true;

  private Control CalendarRow(CalendarInfo c)
  {
    var color = Brush(c.Color);
    // The tick is the calendar's visibility, saved as it changes.
    var box = new CheckBox { IsChecked = c.Visible != false, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MinWidth = 0, Padding = new Thickness(6, 0, 0, 0) };
    box.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 }.With(
      new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = color, VerticalAlignment = VerticalAlignment.Center },
      new TextBlock { Text = c.Name, FontSize = 14, Foreground = Pal.Gray800, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 140, VerticalAlignment = VerticalAlignment.Center });
    // Why the calendar last failed to sync.
    if (c.SyncError != null) ToolTip.SetTip(box, c.SyncError);
    // The store is updated first; only on success is the local copy changed and the grid redrawn,
    // and a failure goes to the status line.
    box.IsCheckedChanged += async (_, _) =>
    {
      var on = box.IsChecked == true;
      try
      {
        await store.SetCalendarVisible(c.Id, on);
        var idx = calendars.FindIndex(x => x.Id == c.Id);
        // Records are immutable, so the list entry is replaced with a copy carrying the new
        // Visible, which Shown reads when drawing.
        if (idx >= 0) calendars[idx] = calendars[idx] with { Visible = on };
        // A colleague's events come with the feed, so ticking one refetches;
        // any other calendar only needs a redraw.
        if (c.IsPerson) await Load();
        else Draw();
      }
      catch (Exception e) { Fail(e); }
    };

    // A transparent background makes the whole row, blank space included, respond to the
    // right-click menu.
    var row = new DockPanel { Background = Brushes.Transparent };
    // The menu button appears only if at least one of the three actions is allowed.
    if (CanRename(c) || CanRefresh(c) || CanRemove(c))
    {
      var more = new Button
      {
        Content = Icons.Get("ellipsis", 14, Pal.Gray400, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        Padding = new Thickness(4, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        Flyout = Menu(),
      };
      ToolTip.SetTip(more, L.T("calendar.options"));
      DockPanel.SetDock(more, Dock.Right);
      row.Children.Add(more);
      (row as Control).ContextFlyout = Menu();
    }

    MenuFlyout Menu()
    {
      var m = new MenuFlyout();
      // Each item appears only if its rule above allows it, so both menus list the same items.
      if (CanRename(c))
      {
        var ren = new MenuItem { Header = L.T("calendar.renameMenu") };
        // The rail is reloaded only if the rename dialog reports a saved change.
        ren.Click += async (_, _) => { if (await Rename(c)) await Reload(); };
        m.Items.Add(ren);
      }
      if (CanRefresh(c))
      {
        var sync = new MenuItem { Header = L.T("calendar.refreshNow") };
        sync.Click += async (_, _) =>
        {
          try
          {
            // Reload runs whether or not the sync succeeded, refetching the calendar list,
            // including the SyncError shown as a row tooltip.
            await store.SyncCalendar(c.Id);
            status.IsVisible = false;
          }
          catch (Exception e) { Fail(e); }
          await Reload();
        };
        m.Items.Add(sync);
      }

      // A workspace calendar is deleted; any other is only removed from the list.
      if (CanRemove(c))
      {
        var workspace = c.Kind == "workspace";
        var remove = new MenuItem
        {
          Header = workspace ? L.T("calendar.delete") : L.T("common.remove"),
          Foreground = Pal.Red,
        };
        // Remove returns true only after a confirmed and successful removal, and only then is the
        // rail reloaded.
        remove.Click += async (_, _) => { if (await Remove(c, workspace)) await Reload(); };
        m.Items.Add(remove);
      }
      return m;
    }

    // The checkbox is added last, so it fills the row to the left of the docked menu button.
    return row.With(box);
  }

  /// <summary>
  /// Remove a calendar from the list — or, for a workspace one, delete it.
  /// Asks first.
  /// </summary>
  private async System.Threading.Tasks.Task<bool> Remove(CalendarInfo c, bool workspace)
  {
    // Says which of the cases it is: a workspace calendar, a colleague's, or another one shown here.
    var text = workspace ? L.T("calendar.deleteConfirm", ("name", c.Name))
             : c.IsPerson ? L.T("calendar.removePersonConfirm", ("name", c.Name))
                          : L.T("calendar.removeConfirm", ("name", c.Name));
    // Declining the confirmation returns false without touching the store.
    if (!await Dialogs.Confirm(this, text, workspace ? L.T("common.delete") : L.T("common.remove"), danger: true))
      return false;
    // A store failure is shown in the status line and reported as false, so the caller skips the
    // reload.
    try { await store.RemoveCalendar(c.Id); return true; } catch (Exception e) { Fail(e); return false; }
  }

  private async System.Threading.Tasks.Task<bool> Rename(CalendarInfo c)
  {
    // Without a Window to own the dialog, nothing opens and the rename counts as not done.
    if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window host) return false;
    var done = false;
    var win = new Window { Title = L.T("calendar.rename.title"), Width = 380, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
    var name = new TextBox { Text = c.Name, MaxLength = 80 };
    var err = new TextBlock { Foreground = Pal.Red, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
    var save = new Button { Content = L.T("common.save"), Background = Pal.Accent, Foreground = Brushes.White, IsDefault = true };
    var cancel = new Button { Content = L.T("common.cancel"), IsCancel = true };
    // Save is disabled whenever the field is blank or only whitespace.
    name.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
    cancel.Click += (_, _) => win.Close();
    save.Click += async (_, _) =>
    {
      // Save is disabled during the call so a second click can't send the rename twice; a failure
      // re-enables it and shows the message in the dialog.
      save.IsEnabled = false; err.IsVisible = false;
      // `done` is set only after the store accepts the name, so cancel or closing the window
      // returns false.
      try { await store.RenameCalendar(c.Id, name.Text ?? ""); done = true; win.Close(); }
      catch (Exception e) { err.Text = e.Message; err.IsVisible = true; save.IsEnabled = true; }
    };
    win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12 }.With(
      new TextBlock { Text = L.T("common.name"), FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
      name, err,
      new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right }.With(cancel, save));
    win.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
    // Awaits the dialog's closing, so `done` holds the final outcome when it is returned.
    await win.ShowDialog(host);
    return done;
  }

  /// <summary>Visible events that aren't cancelled — shared by the month and time grids.</summary>
  private List<CalEvent> Shown() =>
    events.Where(e => e.Status != "cancelled" && calendars.FirstOrDefault(c => c.Id == e.CalendarId)?.Visible != false).ToList();

  private static Avalonia.Media.IBrush Brush(string? c)
  {
    // Anything Color.Parse rejects, including null, falls back to the accent brush instead of
    // throwing.
    try { return new SolidColorBrush(Color.Parse(c ?? "")); }
    catch { return Pal.Accent; }
  }

  /// <summary>Which calendar OWNS an event — colour tells the person at a glance.</summary>
  private Avalonia.Media.IBrush ColorOf(CalEvent e) =>
    Brush(calendars.FirstOrDefault(x => x.Id == e.CalendarId)?.Color);

  // ---- month grid -------------------------------------------------------

  private static long Ms(DateTime d) => new DateTimeOffset(d).ToUnixTimeMilliseconds();
  /// <summary>
  /// Reverse of Ms: Unix milliseconds to local time, for placing and labelling events.
  /// </summary>
  private static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

  private void Draw()
  {
    // Month has its own grid; day and week share TimeGrid with one column or seven.
    if (view == "month") { body.Content = MonthGrid(); return; }
    // Week columns run Monday to Sunday of the anchor's week.
    var days = view == "day" ? new List<DateTime> { anchor.Date } : Enumerable.Range(0, 7).Select(i => Monday(anchor).AddDays(i)).ToList();
    body.Content = TimeGrid(days);
  }

  private Control MonthGrid()
  {
    var shown = Shown();
    // Same Monday start as Range's month case, so the 42 cells cover exactly the fetched events.
    var first = Monday(new DateTime(anchor.Year, anchor.Month, 1));
    var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7 };

    for (var i = 0; i < 7; i++)
      grid.Children.Add(new TextBlock { Text = L.Date(first.AddDays(i), "ddd"), FontSize = 13, Foreground = Pal.Gray600, Margin = new Thickness(8, 6) });

    var board = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7, Rows = 6 };
    for (var i = 0; i < 42; i++)
    {
      var day = first.AddDays(i);
      var isToday = day == DateTime.Today;
      var day0 = day;
      // All-day events first, then by start.
      var dayEvents = shown.Where(e => e.Start < Ms(day.AddDays(1)) && e.End > Ms(day))
                           .OrderBy(e => !e.AllDay).ThenBy(e => e.Start).ToList();

      var stack = new StackPanel { Spacing = 2 };
      stack.Children.Add(new Border
      {
        HorizontalAlignment = HorizontalAlignment.Left,
        MinWidth = 22, Height = 22, CornerRadius = new CornerRadius(11),
        Background = isToday ? Pal.Accent : Brushes.Transparent,
        Padding = isToday ? new Thickness(6, 0) : new Thickness(0),
        Child = new TextBlock
        {
          Text = day.Day == 1 ? L.Date(day, "d MMM") : day.Day.ToString(),
          FontSize = 13, FontWeight = isToday ? FontWeight.Bold : FontWeight.Normal,
          Foreground = isToday ? Brushes.White : day.Month == anchor.Month ? Pal.Gray800 : Pal.Gray400,
          VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        },
      });

      // At most four chips per cell; seven events show four plus a button for the remaining three.
      foreach (var e in dayEvents.Take(4)) stack.Children.Add(Chip(e));
      if (dayEvents.Count > 4)
      {
        var more = new Button
        {
          Content = new TextBlock { Text = L.T("calendar.month.more", ("count", dayEvents.Count - 4)), FontSize = 11, Foreground = Pal.Gray500 },
          Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
        };
        // The overflow button switches to the day layout for that day and saves it as the chosen
        // layout.
        more.Click += (_, _) => { anchor = day0; view = "day"; SaveView(view); DrawViews(); _ = Load(); };
        stack.Children.Add(more);
      }

      var cell = new Border
      {
        Padding = new Thickness(6),
        BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 1, 1),
        Background = isToday ? new SolidColorBrush(Color.FromArgb(102, 238, 236, 253)) : Brushes.Transparent,
        ClipToBounds = true,
        Child = stack,
      };
      // A darker tint replaces the light one for today's cell when the dark palette is on.
      if (isToday && Pal.Dark) { cell.Background = new SolidColorBrush(Color.FromArgb(102, 38, 36, 72)); }
      // Double-click a day to create there.
      var at = day0.AddHours(9);
      // Double-clicking a cell opens a new event on that day at 09:00.
      cell.DoubleTapped += async (_, _) => await Edit(null, at);
      board.Children.Add(cell);
    }

    var month = new DockPanel();
    var heading = new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
    DockPanel.SetDock(heading, Dock.Top);
    month.Children.Add(heading);

    month.Children.Add(board);
    return month;
  }

  /// <summary>One event as it appears on the month grid.</summary>
  private Control Chip(CalEvent e)
  {
    var color = ColorOf(e);
    Control face;
    // Timed events get a colour dot with start time and title; all-day ones a block filled in the
    // calendar's colour with white text.
    if (!e.AllDay)
      face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }.With(
        new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = color, VerticalAlignment = VerticalAlignment.Center },
        new TextBlock { Text = $"{L.Time(Local(e.Start))} {e.Title}", FontSize = 12, Foreground = Pal.Gray700, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
    else
      face = new Border
      {
        Background = color, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1),
        Child = new TextBlock { Text = e.Title, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Brushes.White, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
      };
    return Opens(new Button
    {
      Content = face, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
      HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
    }, e);
  }

  /// <summary>
  /// Click opens the event as a popover anchored to its tile — not a modal window
  /// in the middle of the screen, so the calendar stays in view behind it.
  /// </summary>
  private Button Opens(Button b, CalEvent e)
  {
    // The popover is built anew on each click, so Details reads the current calendar list and
    // event.
    b.Click += (_, _) =>
    {
      // Gets the flyout passed in so its buttons can close the popover before acting.
      var flyout = new Flyout { Placement = PlacementMode.RightEdgeAlignedTop };
      flyout.Content = Details(e, flyout);
      flyout.ShowAt(b);
    };
    return b;
  }

  // ---- week / day time grid ----------------------------------------------

  private Control TimeGrid(List<DateTime> days)
  {
    var shown = Shown();

    // A 56px hour column, then the days sharing the rest.
    var cols = "56," + string.Join(",", days.Select(_ => "*"));

    var head = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(cols) };
    for (var i = 0; i < days.Count; i++)
    {
      var d = days[i];
      var isToday = d == DateTime.Today;
      head.Children.Add(new StackPanel { Spacing = 2, Margin = new Thickness(0, 6), HorizontalAlignment = HorizontalAlignment.Center }.With(
        new TextBlock { Text = L.Date(d, "ddd"), FontSize = 12, Foreground = Pal.Gray500, HorizontalAlignment = HorizontalAlignment.Center },
        new Border
        {
          Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
          Background = isToday ? Pal.Accent : Brushes.Transparent,
          Child = new TextBlock { Text = d.Day.ToString(), FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = isToday ? Brushes.White : Pal.Gray900, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        }).Grid(0, i + 1));
    }

    var top = new StackPanel();
    top.Children.Add(new Border
    {
      BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1),
      Child = head,
    });

    // ---- all-day strip ----------------------------------------------------
    var allday = days.Select(d => shown.Where(e => e.AllDay && e.Start < Ms(d.AddDays(1)) && e.End > Ms(d)).ToList()).ToList();
    // The strip is left out entirely when no column has an all-day event.
    if (allday.Any(l => l.Count > 0))
    {
      var strip = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(cols) };
      strip.Children.Add(new TextBlock { Text = L.T("calendar.allDay"), FontSize = 10, Foreground = Pal.Gray400, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4) }.Grid(0, 0));
      for (var i = 0; i < days.Count; i++)
      {
        var col = new StackPanel { Spacing = 2, Margin = new Thickness(2) };
        foreach (var e in allday[i]) col.Children.Add(Chip(e));
        strip.Children.Add(col.Grid(0, i + 1));
      }
      top.Children.Add(new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = strip });
    }

    // A line every hour.
    var lines = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(cols), Height = 24 * HourHeight };
    for (var h = 0; h < 24; h++)
    {
      lines.Children.Add(new TextBlock
      {
        Text = h == 0 ? "" : L.Time(DateTime.Today.AddHours(h)),
        FontSize = 10, Foreground = Pal.Gray400, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, h * HourHeight - 7, 6, 0),
      });
      lines.Children.Add(new Border { Height = 1, Background = Pal.Gray100, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, h * HourHeight, 0, 0) }
        .Grid(0, 1, columnSpan: days.Count));
    }

    for (var i = 0; i < days.Count; i++)
    {
      var d = days[i];
      var col = new Panel { Background = Brushes.Transparent };
      col.Children.Add(new Border { Width = 1, Background = Pal.Gray100, HorizontalAlignment = HorizontalAlignment.Left });
      // Double-click an empty slot: create at that half hour. The time is the
      // y position, so there's no coordinate math to get wrong.
      col.DoubleTapped += async (_, de) =>
      {
        // Y position to half-hour slot: at y = 100, 2 × 100 / 48 ≈ 4.17, truncated to 4, times 30
        // gives 120 minutes, which is 02:00.
        var m = (int)(2 * de.GetPosition(col).Y / HourHeight) * 30;
        // Clamped so a click at the very bottom edge can't go past 23:30.
        await Edit(null, d.AddMinutes(Math.Clamp(m, 0, 23 * 60 + 30)));
      };
      // Timed events go in the column of the local day they start on; their top is minutes since
      // midnight scaled by HourHeight.
      foreach (var e in shown.Where(e => !e.AllDay && Local(e.Start).Date == d))
      {
        var s = Local(e.Start);
        var y = (s.Hour * 60 + s.Minute) / 60.0 * HourHeight;
        // Duration from milliseconds to hours: 30 minutes is 24 px, while 15 minutes would be 12
        // px and is raised to the 22 px minimum so the title stays readable.
        var h = Math.Max(22, (e.End - e.Start) / 3600000.0 * HourHeight);
        col.Children.Add(TimedEvent(e, y, h));
      }
      // The current-time line is placed when the grid is built and moves only on the next redraw.
      if (d == DateTime.Today) // the now line
        col.Children.Add(new Border { Height = 2, Background = Brushes.Red, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, (DateTime.Now.Hour * 60 + DateTime.Now.Minute) / 60.0 * HourHeight, 0, 0) });
      lines.Children.Add(col.Grid(0, i + 1));
    }

    // The grid has a fixed height, 24 hours at HourHeight each, and scrolls.
    var scroll = new ScrollViewer { Content = lines };
    // Opens at 08:00, not at midnight.
    scroll.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => scroll.Offset = new Vector(0, 8 * HourHeight), Avalonia.Threading.DispatcherPriority.Background);

    var page = new DockPanel();
    DockPanel.SetDock(top, Dock.Top);
    page.Children.Add(top);
    page.Children.Add(scroll);

    return page;
  }

  private Control TimedEvent(CalEvent e, double y, double h)
  {
    var color = ColorOf(e);
    // The event's own calendar colour, so two calendars overlapping in a day
    // stay apart.
    var accent = color is ISolidColorBrush sc ? sc.Color : Colors.SlateBlue;
    var content = new StackPanel { Spacing = 1 }.With(
      new TextBlock { Text = e.Title, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = color, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLines = 2 },
      new TextBlock { Text = L.Time(Local(e.Start)), FontSize = 11, Foreground = color, Opacity = 0.8 });

    return Opens(new Button
    {
      VerticalAlignment = VerticalAlignment.Top,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Left,
      VerticalContentAlignment = VerticalAlignment.Top,
      Margin = new Thickness(3, y, 3, 0),
      Height = h,
      Padding = new Thickness(7, 4, 4, 4),
      CornerRadius = new CornerRadius(6),
      ClipToBounds = true,
      Background = new SolidColorBrush(Color.FromArgb(36, accent.R, accent.G, accent.B)),
      BorderBrush = color,
      BorderThickness = new Thickness(3, 0, 0, 0),
      Content = content,
    }, e);
  }

  /// <summary>"someone@example.com" → "example.com" — the part that decides whether different people are the same company.</summary>
  private static string Domain(string? email)
  {
    // No '@' gives an empty string, which External treats as unknown rather than as a different
    // domain.
    if (email == null || !email.Contains('@')) return "";
    return email[(email.LastIndexOf('@') + 1)..].Trim().ToLowerInvariant();
  }

  // ---------------------------------------------------------------------
  // Details — the popover for one event: title, when, its calendar's colour,
  // meeting link, place, organiser, guests with their RSVP, notes, and edit
  // and delete where the calendar allows it.
  // ---------------------------------------------------------------------

  private static Control Row(string icon, Control content)
  {
    // Icon docked left and the content filling the rest; every section of the popover uses it.
    var d = new DockPanel();
    var ic = Icons.Get(icon, 16, Pal.Gray500, 2);
    ic.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
    ic.Margin = new Thickness(0, 2, 12, 0);
    DockPanel.SetDock(ic, Dock.Left);
    d.Children.Add(ic);
    d.Children.Add(content);
    return d;
  }

  /// <summary>A person's initial on a coloured dot — email-client style.</summary>
  private static Control Initial(EventPerson p, double size)
  {
    var s = p.Display;
    // An empty Display gives "?" rather than indexing past the end.
    var letter = s.Length > 0 ? char.ToUpperInvariant(s[0]).ToString() : "?";
    var dot = new Border
    {
      Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
      Background = Pal.AvatarColor(Math.Abs((p.Email ?? s).GetHashCode() % 997))
    };
    dot.Child = new TextBlock
    {
      Text = letter, Foreground = Brushes.White, FontSize = size * 0.45, FontWeight = FontWeight.SemiBold,
      HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    // RSVP as a badge on the person.
    Control avatar = dot;
    // Only yes and no get a badge; maybe or no answer show the plain dot.
    if (p.Status is "yes" or "no")
    {
      var accepted = p.Status == "yes";
      var badge = new Border
      {
        Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
        Background = accepted ? Pal.Emerald : Pal.Red,
        BorderBrush = Pal.Surface, BorderThickness = new Thickness(1.5),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, -3, -3)
      };
      badge.Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = Icons.Get(accepted ? "check" : "x", 8, Brushes.White, 4) };
      avatar = new Panel { Width = size, Height = size }.With(dot, badge);
    }
    return avatar;
  }

  private Control Details(CalEvent e, Flyout flyout)
  {
    // May be null if the event's calendar is not in the list; the swatch then falls back to the
    // accent colour and the edit actions are hidden.
    var cal = calendars.FirstOrDefault(c => c.Id == e.CalendarId);

    // ---- when ------------------------------------------------------------
    // An all-day event's stored end is exclusive, so the last day shown is
    // the one before it. Only the label moves; the stored value is untouched.
    var start = DateTimeOffset.FromUnixTimeMilliseconds(e.Start).LocalDateTime;
    var end = DateTimeOffset.FromUnixTimeMilliseconds(e.End).LocalDateTime;
    string when;
    if (e.AllDay == true)
    {
      // Stepping back one millisecond from the exclusive end gives the last day: an end of 5 March
      // 00:00 means the event runs through 4 March.
      var last = end.AddMilliseconds(-1).Date;
      // The range part appears only for multi-day all-day events; a one-day event shows just its
      // date.
      when = L.Date(start, "dddd d MMMM") + (last > start.Date ? " – " + L.Date(last, "d MMMM") : "") + " · " + L.T("calendar.allDay");
    }
    else
      when = start.Date == end.Date
        ? $"{L.Date(start, "dddd d MMMM")} · {L.Time(start)}–{L.Time(end)}"
        : $"{L.Date(start, "dddd d MMMM")} · {L.Time(start)} – {L.Date(end, "d MMMM")} {L.Time(end)}";

    // ---- body: an event-detail pane wants breathing room, not density ----
    var body = new StackPanel { Spacing = 14, Width = 360, Margin = new Thickness(4) };

    var head = new StackPanel { Spacing = 3 }.With(
      new SelectableTextBlock { Text = e.Title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
      new TextBlock { Text = when, FontSize = 13, Foreground = Pal.Gray600, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
    // Which calendar a read-only event comes from, in words.
    if ((e.ReadOnly == true) && cal != null)
      head.Children.Add(new TextBlock { Text = L.T("calendar.event.fromCalendar", ("name", cal.Name)), FontSize = 12, Foreground = Pal.Gray500 });

    // The calendar's colour beside the title.
    var swatch = new Border
    {
      Width = 14, Height = 14, CornerRadius = new CornerRadius(4),
      Background = Brush(cal?.Color),
      VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 12, 0),
    };
    var headRow = new DockPanel();
    DockPanel.SetDock(swatch, Dock.Left);
    headRow.Children.Add(swatch);
    headRow.Children.Add(head);
    body.Children.Add(headRow);

    // ---- meeting link, named for the service and joinable --------------------
    // The link is named for its service, opens from here, and can be copied.
    if (!string.IsNullOrEmpty(e.JoinUrl))
    {
      var url = e.JoinUrl!;
      var join = new Button
      {
        Background = Brushes.Transparent, BorderBrush = Pal.Accent, BorderThickness = new Thickness(1.5),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7), HorizontalAlignment = HorizontalAlignment.Left,
        Content = new TextBlock { Text = string.IsNullOrEmpty(e.JoinService) ? L.T("calendar.event.join") : L.T("calendar.event.joinService", ("service", e.JoinService!)), FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
      };
      // The popover closes before joining so it doesn't stay over the window.
      join.Click += (_, _) => { flyout.Hide(); ZoomUi.Join(this, store, url, e.JoinService, e.Title); };
      // Zoom's own app beside the browser choice, offered only where the link
      // can be handed to it.
      Control joinRow = join;
      // A non-null reply from ZoomJoinInNook means the link can go to the Zoom app, so that button
      // sits beside the join button.
      if (store.ZoomJoinInNook(url, e.JoinService, e.Title) != null)
      {
        joinRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.With(
          join,
          ZoomUi.OpenInZoomApp(this, url, () => flyout.Hide()));
      }
      var copyText = new TextBlock { Text = L.T("calendar.event.copyLink"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 };
      var copyIcon = new Border { Child = Icons.Get("copy", 13, Pal.Gray600, 2) };
      var copy = new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 }.With(copyIcon, copyText), Padding = new Thickness(8, 4), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
      // The label reads as copied for 1.5 seconds, then goes back to the copy label.
      copy.Click += async (_, _) =>
      {
        await Dialogs.Copy(this, url);
        copyText.Text = L.T("common.copied");
        copyIcon.Child = Icons.Get("check", 13, Pal.Emerald, 2);
        await System.Threading.Tasks.Task.Delay(1500);
        copyText.Text = L.T("calendar.event.copyLink");
        copyIcon.Child = Icons.Get("copy", 13, Pal.Gray600, 2);
      };
      var linkRow = new DockPanel();
      DockPanel.SetDock(copy, Dock.Right);
      linkRow.Children.Add(copy);
      linkRow.Children.Add(new StackPanel { Spacing = 4 }.With(
        joinRow,
        new TextBlock { Text = url, FontSize = 11, Foreground = Pal.Gray500, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) }));
      body.Children.Add(Row("video", linkRow));
    }

    // ---- place -------------------------------------------------------------
    var place = e.Place ?? e.Location;
    if (!string.IsNullOrWhiteSpace(place))
      body.Children.Add(Row("map-pin", Dialogs.LinkText(place.Trim(), 13, null)));

    // ---- who ---------------------------------------------------------------
    // Compared by DOMAIN, not by organiser-vs-guest: an event someone else
    // organised inviting a colleague is internal, and one organised by a
    // client is external no matter which way round the attendee sits.
    var myDomain = Domain(store.Me?.Email ?? store.Account?.Email);
    bool External(EventPerson p)
      => myDomain.Length > 0 && Domain(p.Email) is { Length: > 0 } d && d != myDomain;

    // A trailing tag, passed in by the caller; the external tag is added here for anyone outside.
    Control Person(EventPerson p, double size, string? tag = null)
    {
      var names = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.With(
        new TextBlock { Text = p.Display, FontSize = 13, Foreground = Pal.Gray900, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 200, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
      if (tag != null) names.Children.Add(Dialogs.Tag(tag));
      if (External(p)) names.Children.Add(Dialogs.Tag(L.T("calendar.event.external")));
      var text = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }.With(names);
      // The email goes on a second line only when a separate name is shown above it.
      if (!string.IsNullOrWhiteSpace(p.Name) && !string.IsNullOrWhiteSpace(p.Email))
        text.Children.Add(new TextBlock { Text = p.Email, FontSize = 11, Foreground = Pal.Gray500, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
      return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }.With(Initial(p, size), text);
    }

    var org = e.Organizer;
    if (org != null && !string.IsNullOrWhiteSpace(org.Display))
      body.Children.Add(Row("user", Person(org with { Status = null }, 24, L.T("calendar.event.organiser"))));

    var guests = e.Attendees ?? new List<EventPerson>();
    // RSVP counts by status; no answer counts as awaiting.
    int count(string st) => guests.Count(g => (g.Status ?? "awaiting") == st);
    if (guests.Count > 0)
    {
      // Zero counts are left out: 3 yes and 2 with no answer gives two entries, yes first.
      var summary = new[] { (count("yes"), "yes"), (count("no"), "no"), (count("maybe"), "maybe"), (count("awaiting"), "awaiting") }
        .Where(x => x.Item1 > 0).Select(x => L.T("calendar.rsvp." + x.Item2, ("count", x.Item1)));
      var block = new StackPanel { Spacing = 8 }.With(
        new StackPanel { Spacing = 1 }.With(
          new TextBlock { Text = L.T("calendar.event.guests", ("count", guests.Count)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
          new TextBlock { Text = string.Join(", ", summary), FontSize = 12, Foreground = Pal.Gray500 }));
      // Six at first; the rest on request.
      var list = new StackPanel { Spacing = 8 };
      // Draws the first six guests plus a show-all button, or everyone once it is clicked; the
      // button appears only above six.
      void Draw100(bool all)
      {
        list.Children.Clear();
        foreach (var p in all ? (IEnumerable<EventPerson>)guests : guests.Take(6)) list.Children.Add(Person(p, 28));
        if (!all && guests.Count > 6)
        {
          var more = new Button
          {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 2),
            Content = new TextBlock { Text = L.T("calendar.event.showAll", ("count", guests.Count)), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
          };
          more.Click += (_, _) => Draw100(true);
          list.Children.Add(more);
        }
      }
      Draw100(false);
      block.Children.Add(list);
      body.Children.Add(Row("users", block));
    }

    // Notes win over Description; whitespace-only text counts as none.
    var notes = (e.Notes ?? e.Description ?? "").Trim();
    if (notes.Length > 0)
      body.Children.Add(Row("align-left", new ScrollViewer { MaxHeight = 200, Content = Dialogs.LinkText(notes, 13, Pal.Gray700) }));

    // ---- actions ---------------------------------------------------------
    // Only where the calendar is editable and the event isn't read-only.
    if (cal is { CanEdit: true } && e.ReadOnly != true)
    {
      var edit = new Button
      {
        Content = new TextBlock { Text = L.T("common.edit"), FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
        Background = Pal.Accent, Padding = new Thickness(14, 6),
      };
      // The popover closes first; the form starts from the event's own local start time.
      edit.Click += async (_, _) => { flyout.Hide(); await Edit(e, DateTimeOffset.FromUnixTimeMilliseconds(e.Start).LocalDateTime); };

      var del = new Button
      {
        Content = new TextBlock { Text = L.T("common.delete"), Foreground = Pal.Red },
        Padding = new Thickness(14, 6),
      };
      del.Click += async (_, _) =>
      {
        flyout.Hide();
        // Deletes only after confirmation, then refetches; a failure goes to the status line.
        if (await Dialogs.Confirm(this, L.T("calendar.event.deleteConfirm"), L.T("common.delete"), danger: true))
        {
          try { await store.DeleteEvent(e.Id); await Load(); }
          catch (Exception ex) { Fail(ex); }
        }
      };

      body.Children.Add(new Border
      {
        BorderBrush = Pal.Line, BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(0, 10, 0, 0),
        Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right }.With(
          del,
          edit),
      });
    }

    // Capped, so a long event scrolls inside the popover.
    return new ScrollViewer { MaxHeight = 600, Content = body };
  }

  /// <summary>A label, a date and a time on one line of the event form.</summary>
  private static Grid TimeRow(string label, CalendarDatePicker day, TimePicker time)
  {
    // 64 px for the label, the date picker filling the middle, and the time picker at a fixed 150
    // px.
    var g = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*,Auto"), ColumnSpacing = 8 };
    var text = new TextBlock { Text = label, FontSize = 13, Foreground = Pal.Gray700, VerticalAlignment = VerticalAlignment.Center };
    Grid.SetColumn(day, 1);
    Grid.SetColumn(time, 2);
    time.MinWidth = 0;
    time.Width = 150;
    g.Children.Add(text);
    g.Children.Add(day);
    g.Children.Add(time);
    return g;
  }

  /// <summary>
  /// Create or change an event. `e` null = new. A dialog window of its own.
  /// </summary>
  private async System.Threading.Tasks.Task Edit(CalEvent? e, DateTime at)
  {
    // The calendars an event can go on, and the ones it can't.
    var writable = calendars.Where(c => c.CanEdit == true).ToList();
    var readOnly = calendars.Where(c => c.CanEdit != true).ToList();

    var start = e != null ? Local(e.Start) : at;
    // A new event lasts 30 minutes by default.
    var end = e != null ? Local(e.End) : at.AddMinutes(30);

    var win = new Window
    {
      Title = e == null ? L.T("calendar.form.new") : L.T("calendar.form.edit"),
      Width = 440, SizeToContent = SizeToContent.Height, CanResize = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = Pal.Surface,
    };

    var name = new TextBox { Text = e?.Title ?? "", PlaceholderText = L.T("calendar.form.title") };

    var cal = new ComboBox
    {
      HorizontalAlignment = HorizontalAlignment.Stretch,
      PlaceholderText = L.T("app.fields.choose"),
    };
    // Writable calendars are added first, so their item indexes match their places in `writable`.
    foreach (var c in writable)
      cal.Items.Add(new ComboBoxItem { Content = CalendarChoiceRow(c), Tag = c });

    // Read-only calendars are listed too, disabled, with why they can't be chosen.
    if (readOnly.Count > 0)
    {
      // A disabled header item separates the read-only calendars.
      cal.Items.Add(new ComboBoxItem
      {
        Content = new TextBlock { Text = L.T("calendar.form.readOnlyGroup"), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 },
        IsEnabled = false,
      });
      foreach (var c in readOnly)
      {
        var row = CalendarChoiceRow(c);
        row.Opacity = 0.5;
        cal.Items.Add(new ComboBoxItem { Content = row, Tag = c, IsEnabled = false });
        // The tooltip repeats the read-only reason in case the second line is cut off.
        ToolTip.SetTip(row, CalendarDetail(c));
      }
    }

    // A new event goes on the calendar used last time.
    var startId = e?.CalendarId ?? DefaultCalendarId(writable);
    // Works because item i is writable[i]; an id that is null or not writable gives -1, which
    // leaves nothing selected.
    cal.SelectedIndex = writable.FindIndex(c => c.Id == startId);
    ComboBoxItem? Selected() => cal.SelectedItem as ComboBoxItem;
    CalendarInfo? Chosen() => Selected()?.Tag as CalendarInfo;
    var calHint = new TextBlock { Text = L.T("calendar.form.calendar"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 };
    var specify = new TextBlock { FontSize = 12, Foreground = Pal.Gray600, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
    void RefreshCalHint()
    {
      // No writable calendars shows the no-editable note; for an existing event, picking another
      // calendar shows the move note; otherwise the line is hidden.
      specify.Text =
        writable.Count == 0 ? L.T("calendar.noEditable") :
        e != null && Chosen() is CalendarInfo c && c.Id != e.CalendarId ? L.T("calendar.form.moveHint") :
        "";
      specify.IsVisible = specify.Text.Length > 0;
    }

    var date = new CalendarDatePicker { SelectedDate = start.Date, HorizontalAlignment = HorizontalAlignment.Stretch };
    // An all-day event stores the next midnight as its end, so the end picker starts on the start
    // date instead.
    var endDate = new CalendarDatePicker { SelectedDate = ((e?.AllDay ?? false) ? start : end).Date, HorizontalAlignment = HorizontalAlignment.Stretch };
    var from = new TimePicker { SelectedTime = start.TimeOfDay, ClockIdentifier = L.Hour24 ? "24HourClock" : "12HourClock", MinuteIncrement = 5 };
    var to = new TimePicker { SelectedTime = end.TimeOfDay, ClockIdentifier = L.Hour24 ? "24HourClock" : "12HourClock", MinuteIncrement = 5 };
    var allDay = new CheckBox { Content = L.T("calendar.allDay"), IsChecked = e?.AllDay ?? false };
    var where = new TextBox { Text = e?.Location ?? "", PlaceholderText = L.T("calendar.form.location") };
    var notes = new TextBox { Text = e?.Description ?? "", PlaceholderText = L.T("calendar.form.notes"), AcceptsReturn = true, MinHeight = 60, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    // --- video meeting ---------------------------------------------------
    var meet = new ToggleSwitch { Content = L.T("calendar.form.addMeet"), IsChecked = false };
    // The Meet switch appears only for a new event on a calendar of kind google.
    void RefreshMeetButton() => meet.IsVisible = e == null && Chosen()?.Kind == "google";

    // --- add a Zoom meeting here -----------------------------------------
    // Offered where Zoom is available; until it is connected the button says
    // so and leads to the connection settings. It waits for the Zoom status
    // to load before deciding.
    var zoomText = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    var zoom = new Button
    {
      IsVisible = false,
      Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.With(
        Icons.Get("video", 14, Pal.Gray700, 2),
        zoomText),
    };
    void RefreshZoomButton()
    {
      var z = store.Zoom;
      // Connected Zoom offers to add a meeting; otherwise the label points to connecting it.
      zoomText.Text = z?.Connected == true ? L.T("calendar.form.zoomAdd") : L.T("app.calendar.zoomConnectWeb");
      // Not needed beside a Meet link, or when a Zoom link is already in the details.
      zoom.IsVisible = z?.Available == true
        && !(meet.IsVisible && meet.IsChecked == true)
        && !(where.Text + " " + notes.Text).Contains("zoom.us/");
    }

    // These three triggers, plus calendar changes, re-evaluate the Zoom button as the form is
    // filled in.
    meet.IsCheckedChanged += (_, _) => RefreshZoomButton();
    where.TextChanged += (_, _) => RefreshZoomButton();
    notes.TextChanged += (_, _) => RefreshZoomButton();
    // The status is loaded in the background; the button stays hidden until it arrives and
    // RefreshZoomButton decides.
    async void LoadZoom()
    {
      await store.LoadZoomStatus();
      RefreshZoomButton();
    }
    LoadZoom();

    var errText = new TextBlock { Foreground = Pal.Red, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    var err = new Border { Background = new SolidColorBrush(Color.FromArgb(24, 220, 38, 38)), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8), IsVisible = false, Child = errText };

    var save = new Button
    {
      Content = L.T("common.save"),
      Background = Pal.Accent, Foreground = Brushes.White,
      IsEnabled = Chosen() != null,
    };
    void Show(string m)
    {
      errText.Text = m;
      err.IsVisible = true;
    }
    cal.SelectionChanged += (_, _) =>
    {
      RefreshMeetButton();
      RefreshCalHint();
      RefreshZoomButton();
      // Save is enabled only while an editable calendar is chosen.
      save.IsEnabled = Chosen()?.CanEdit == true;
    };
    RefreshMeetButton();
    RefreshCalHint();

    var cancel = new Button { Content = L.T("common.cancel") };

    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    buttons.Children.Add(cancel);
    buttons.Children.Add(save);

    // Only an existing event gets a delete button, inserted at the left of cancel and save.
    if (e != null)
    {
      var delete = new Button
      {
        Content = new TextBlock { Text = L.T("common.delete"), Foreground = Pal.Red }
      };
      delete.Click += async (_, _) =>
      {
        // Closes the form and refetches after a successful delete; a failure shows inside the
        // form.
        try { await store.DeleteEvent(e.Id); win.Close(); await Load(); }
        catch (Exception ex) { Show(ex.Message); }
      };
      buttons.Children.Insert(0, delete);
    }

    cancel.Click += (_, _) => win.Close();

    zoom.Click += async (_, _) =>
    {
      if (store.Zoom?.Connected != true)
      {
        // Not connected: opens the web settings for connections and creates nothing.
        _ = TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(store.Web("/?settings=connections"));
        return;
      }
      // Disabled while the meeting is created, so a second click can't create another.
      zoom.IsEnabled = false;
      zoomText.Text = L.T("calendar.form.zoomCreating");
      try
      {
        var d0 = date.SelectedDate?.Date ?? start.Date;
        // Same time rules as save: all-day means whole days, and an empty picker means 09:00 to
        // 10:00.
        var sdt = allDay.IsChecked == true ? d0 : d0 + (from.SelectedTime ?? TimeSpan.FromHours(9));
        var edt = allDay.IsChecked == true ? d0.AddDays(1) : (endDate.SelectedDate?.Date ?? d0) + (to.SelectedTime ?? TimeSpan.FromHours(10));
        var m = await store.CreateZoomMeeting(string.IsNullOrWhiteSpace(name.Text) ? L.T("calendar.form.defaultTopic") : name.Text!.Trim(), sdt,
                                              Math.Max(15, (int)(edt - sdt).TotalMinutes));
        where.Text = m.JoinUrl;
        if (string.IsNullOrWhiteSpace(notes.Text))
          notes.Text = L.T("calendar.form.zoomJoin", ("url", m.JoinUrl)) + (string.IsNullOrEmpty(m.Password) ? "" : "\n" + L.T("calendar.form.zoomPasscode", ("code", m.Password!)));
      }
      catch (Exception ex) { Show(ex.Message); }
      zoom.IsEnabled = true;
      // Re-evaluated after the link is written, and the zoom.us text now in the location then
      // hides the button.
      RefreshZoomButton();
    };

    save.Click += async (_, _) =>
    {
      try
      {
        var d = date.SelectedDate?.Date ?? start.Date;
        // All-day events start at midnight of the chosen date; the time pickers are ignored.
        var s = allDay.IsChecked == true ? d : d + (from.SelectedTime ?? TimeSpan.FromHours(9));
        // An all-day event runs to the following midnight.
        var en = allDay.IsChecked == true ? d.AddDays(1) : (endDate.SelectedDate?.Date ?? d) + (to.SelectedTime ?? TimeSpan.FromHours(10));
        // Checked in order: end after start, then a title, then an editable calendar; the first
        // failing check's message is shown in the form.
        if (en <= s)
          throw new Exception(L.T("app.calendarView.endAfterStart"));
        if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception(L.T("app.calendarView.needTitle"));
        var which = Chosen();
        if (which == null || which.CanEdit != true)
          throw new Exception(writable.Count == 0 ? L.T("calendar.noEditable") : L.T("app.fields.choose"));
        // Save is disabled while the request runs and re-enabled in the catch for another try.
        err.IsVisible = false; save.IsEnabled = false;
        await store.SaveEvent(e?.Id, new
        {
          calendarId = which.Id,
          title = name.Text!.Trim(),
          start = new DateTimeOffset(s).ToUnixTimeMilliseconds(),
          end = new DateTimeOffset(en).ToUnixTimeMilliseconds(),
          allDay = allDay.IsChecked == true,
          location = where.Text ?? "",
          description = notes.Text ?? "",
          // Only asked for on a NEW event, and only meaningful for Google.
          addMeet = meet.IsVisible && meet.IsChecked == true ? (bool?)true : null,
        });
        // Only a new event updates the remembered calendar; editing an existing one leaves it
        // unchanged.
        if (e == null) RememberCalendar(which.Id);
        win.Close();
        // Closes the form before refetching, so the grid shows the saved event.
        await Load();
      }
      catch (Exception ex)
      {
        Show(ex.Message);
        save.IsEnabled = Chosen()?.CanEdit == true;
      }
    };

    var startsRow = TimeRow(L.T("calendar.form.starts"), date, from);
    var endsRow = TimeRow(L.T("calendar.form.ends"), endDate, to);

    // Moving the start keeps the length: the end moves with it.
    var lastStart = start;
    void ShiftEnd()
    {
      // Missing pickers count as midnight here; the end's date falls back to the original start
      // date.
      var s = (date.SelectedDate?.Date ?? start.Date) + (from.SelectedTime ?? TimeSpan.Zero);
      var en = (endDate.SelectedDate?.Date ?? start.Date) + (to.SelectedTime ?? TimeSpan.Zero);
      // Keeps the current length: start 10:00, end 11:00, start moved to 13:00 gives 13:00 + 1 h =
      // 14:00.
      var next = s + (en - lastStart);
      lastStart = s;
      // If the new end would not be after the start, the event becomes 30 minutes long.
      if (next <= s) next = s.AddMinutes(30);
      // Only `date` and `from` are subscribed, so setting the end pickers here does not call
      // ShiftEnd again.
      endDate.SelectedDate = next.Date;
      to.SelectedTime = next.TimeOfDay;
    }
    // An all-day event has no start time and no end row.
    void RefreshEndRow()
    {
      var timed = allDay.IsChecked != true;
      // All-day hides the end row and the start time, leaving only the start date.
      endsRow.IsVisible = timed;
      from.IsVisible = timed;
    }
    date.SelectedDateChanged += (_, _) => ShiftEnd();
    from.SelectedTimeChanged += (_, _) => ShiftEnd();
    allDay.IsCheckedChanged += (_, _) => RefreshEndRow();
    // Runs once so an existing all-day event opens with those controls hidden.
    RefreshEndRow();

    win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 10 }.With(
      name,
      new StackPanel { Spacing = 4 }.With(calHint, cal, specify),
      allDay,
      startsRow,
      endsRow,
      where, meet, zoom, notes, err,
      buttons);

    // With no Window to own it, the form is not shown.
    if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window host) return;
    await win.ShowDialog(host);
  }
}

static class Ext
{
  /// <summary>
  /// Adds the children only when the target is a Panel; for any other control they are ignored and
  /// the control is returned unchanged, which allows chained building.
  /// </summary>
  public static T With<T>(this T c, params Control[] kids) where T : Control
  {
    if (c is Panel p) foreach (var k in kids) p.Children.Add(k);
    return c;
  }
  /// <summary>
  /// Sets the grid row and column and returns the same control, so it can be used inline; the span
  /// is set only when wider than one column.
  /// </summary>
  public static T Grid<T>(this T c, int row, int col, int columnSpan = 1) where T : Control
  {
    Avalonia.Controls.Grid.SetRow(c, row);
    Avalonia.Controls.Grid.SetColumn(c, col);
    if (columnSpan > 1) Avalonia.Controls.Grid.SetColumnSpan(c, columnSpan);
    return c;
  }
}
