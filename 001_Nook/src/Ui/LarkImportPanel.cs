/*
 * Shows a panel that runs and follows a chat import that happens on the server, all through the
 * Store. Page owns the panel state. Load polls store.LarkStatus every three seconds and whenever
 * the window is activated, and it redraws only when the status has changed since it was last
 * drawn. Draw picks one of three screens: Running, Done or Intro. Each screen rebuilds the body
 * and the button row from nothing, and all three embed the keep-in-step card, which is cached
 * between redraws. SignIn saves the groups choice, gets a URL from store.LarkStart and opens it in
 * the browser. The static helpers at the end supply the colours, buttons, checkboxes and a small
 * bold-only markup renderer.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

public static partial class LarkImportPanel {
  /// <summary>
  /// Holds "1" or "0" for the groups checkbox, in the per-user application data folder. The
  /// constructor reads it once and every SignIn writes it.
  /// </summary>
  static readonly string GroupsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "lark-groups");

  public static void Show(Control from, Store store) {
    // ShowPanel can return null when no MainView is found from the control, and then nothing
    // opens. The Page is not stored; its handlers on win and the timer refer to it.
    var win = MainView.Of(from)?.ShowPanel(false, 600, 660);
    if (win == null) return;
    _ = new Page(store, win);
  }

  sealed class Page {
    readonly Store store;
    readonly Sheet win;
    readonly StackPanel body = new() { Spacing = 14 };
    readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Null until the first successful Load. While it is null, Draw shows only the loading screen.
    /// </summary>
    LarkDmStatus? status;
    /// <summary>
    /// JSON of the last status that Load drew. Load compares against it to skip redraws that would
    /// change nothing.
    /// </summary>
    string? shown;
    /// <summary>
    /// The cached keep-in-step control, and the key it was built from, reused by KeepInStep.
    /// </summary>
    Control? keep;
    string? keepKey;
    /// <summary>
    /// Message from the last failed Call or SignIn. Both clear it when they start; Load never
    /// touches it, so it stays until the next action.
    /// </summary>
    string? error;
    /// <summary>
    /// Set once SignIn has opened the browser. Intro shows a waiting row while it is set, and Load
    /// clears it.
    /// </summary>
    bool waiting;
    // What the next import does. Groups come along by default; reactions are off.
    bool groups, reactions;
    // Keep in step after the import too.
    bool syncOn;
    /// <summary>
    /// Defaults to two weeks from today. It is sent to the server only when a sign-in asks to keep
    /// in step.
    /// </summary>
    DateTime syncUntil = DateTime.Today.AddDays(14);
    /// <summary>
    /// Must be one of LarkEvery.All for the picker to preselect it. Otherwise IndexOf gives -1 and
    /// nothing is selected.
    /// </summary>
    string every = "daily";

    public Page(Store store, Sheet win) {
      this.store = store;
      this.win = win;
      // Groups is the default; only an explicit "no" turns it off.
      try { groups = File.ReadAllText(GroupsFile).Trim() != "0"; } catch { groups = true; }

      var title = new TextBlock { Text = L.T("import.myLark.title"), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, Margin = new Thickness(20, 16) };
      var close = new Button { Content = Icons.Get("x", 14, Pal.Gray500, 2), Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Pal.Gray100, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
      ToolTip.SetTip(close, L.T("common.close"));
      close.Click += (_, _) => win.Close();

      var head = new Panel { Children = { title, close } };
      var line = new Border { Height = 1, Background = Pal.Gray100 };
      var scroll = new ScrollViewer { Content = new Border { Padding = new Thickness(20), Child = body } };
      var foot = new Border { Padding = new Thickness(20, 0, 20, 16), Child = actions };

      // The docked parts are added before the scroll view. As the last child, the scroll view
      // fills the space left between the header and the footer.
      var dock = new DockPanel();
      DockPanel.SetDock(head, Dock.Top);
      dock.Children.Add(head);
      DockPanel.SetDock(line, Dock.Top);
      dock.Children.Add(line);
      DockPanel.SetDock(foot, Dock.Bottom);
      dock.Children.Add(foot);
      dock.Children.Add(scroll);

      win.Content = dock;
      win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
      timer.Tick += (_, _) => _ = Load(); // catch a sign-in that finished elsewhere
      timer.Start();
      void OnActivated(object? s, EventArgs e) => _ = Load();
      win.Activated += OnActivated;
      // Stopping the timer and unhooking Activated ends the polling, so no Load or redraw runs
      // against a closed window.
      win.Closed += () => { timer.Stop(); win.Activated -= OnActivated; };

      Draw(); // a loading screen until Lark answers
      _ = Load();
    }

    async Task Load() {
      try {
        var next = await store.LarkStatus();
        // The running server only comes back after a few seconds of starting up, and a wait for
        // the browser can lose the race against it — so a server that's up, or one that has
        // already produced the result its call is waiting for, counts as them arriving.
        if (waiting && (next.IsRunning || ((next.Connected ?? false) && next.Phase != null))) waiting = false;
        // Serialising the whole status gives a value comparison that covers nested objects as
        // well, without needing equality on each type.
        var seen = JsonSerializer.Serialize(next, Json.Options);
        if (seen == shown) return; // nothing new at Lark, and nothing here changed either
        shown = seen;
        status = next;
        Draw();
      } catch { /* try again in a moment */ }
    }

    /// <summary>
    /// Runs one store action that returns a fresh status. On success that status replaces the drawn
    /// one at once. On failure the old status stays and the message shows under it. shown is not
    /// updated here, so the next poll redraws if its JSON differs.
    /// </summary>
    async Task Call(Func<Task<LarkDmStatus>> f) {
      error = null;
      try { status = await f(); } catch (Exception e) { error = e.Message; }
      Draw();
    }

    /// <summary>
    /// keep decides whether syncUntil is sent at all; false sends null, so no syncing is set up.
    /// </summary>
    async Task SignIn(bool keep) {
      error = null;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(GroupsFile)!);
        // Saved before starting, so the choice sticks even if the start call fails.
        File.WriteAllText(GroupsFile, groups ? "1" : "0");
      } catch { /* not saved — this time's choice still applies */ }
      try {
        // waiting is set only after LarkStart returns a URL, so a failed start leaves it as it
        // was. If the browser launch throws instead, waiting is already true and the error also
        // shows.
        var url = await store.LarkStart(groups, reactions, keep ? syncUntil : null, every);
        waiting = true; // The import is running now, and this window says so — safe to open the browser.
        await win.Launcher.LaunchUriAsync(new Uri(url));
      } catch (Exception e) { error = e.Message; }
      Draw();
    }

    void Draw() {
      // Both containers are cleared first. This also detaches a cached keep-in-step control before
      // KeepInStep hands the same instance back to be added again.
      body.Children.Clear();
      actions.Children.Clear();
      if (status == null) {
        body.Children.Add(new TextBlock { Text = L.T("common.loading"), FontSize = 14, Foreground = Pal.Gray500 });
        Add(L.T("common.cancel"), "secondary", () => win.Close());
        return;
      }
      var st = status;
      // Running takes precedence over done. A finished import with a pending error falls through
      // to Intro, for example IsDone with error "timeout", so the user gets the retry buttons
      // along with the error box.
      if (st.IsRunning) Running(st);
      else if (st.IsDone && error == null) Done(st);
      else Intro(st); // first try, retrying, or a failure with something to retry
      // The error box goes below whichever screen was drawn, on a red tint with alpha 20.
      if (error != null) body.Children.Add(Box(new TextBlock { Text = error, FontSize = 13, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap }, new SolidColorBrush(Color.FromArgb(20, 220, 38, 38))));
    }

    // ────────────────────────────────────────────────────────────────── buttons

    void Add(string title, string kind, Action click) {
      // The row is right-aligned, so the buttons read left to right in the order they are added,
      // and the last one sits rightmost.
      var b = Btn(title, kind);
      b.Click += (_, _) => click();
      actions.Children.Add(b);
    }

    void Running(LarkDmStatus st) {
      // A bar with no number. How far along it is depends on how many chats were picked,
      // and "about halfway" would be a lie half the time.
      var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Max(0.02, st.Value), Height = 10, CornerRadius = new CornerRadius(5), Foreground = Pal.Accent, Background = Pal.Gray100 };
      body.Children.Add(bar);
      body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
        new ProgressBar { IsIndeterminate = true, Width = 40, MinWidth = 0, Height = 4, VerticalAlignment = VerticalAlignment.Center, Foreground = Pal.Accent },
        new TextBlock { Text = st.PhaseText, FontSize = 14, Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap },
      } });
      body.Children.Add(Box(Rich(L.T("import.myLark.runsOnServer"), 13, GreenText), GreenBg));
      body.Children.Add(KeepInStep(st));
      Add(L.T("common.close"), "primary", () => win.Close());
    }

    // ───────────────────────────────────────────────────────────────────── done

    void Done(LarkDmStatus st) {
      // A missing Counts is replaced by an all-null record, so the checks below treat each missing
      // count as absent.
      var c = st.Counts ?? new LarkCounts(null, null, null, null, null, null, null);
      body.Children.Add(new Border { Background = GreenBg, CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12), Child = Rich(st.DoneText, 14, GreenText) });
      // Shown only for a positive count; null or 0 adds nothing.
      if (c.Expired is int expired and > 0) {
        body.Children.Add(Box(new TextBlock { Text = L.T("import.myLark.expired", ("count", expired)), FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap }, Pal.Gray50));
      }
      if (c.Skipped is { Count: > 0 } s) {
        var list = new StackPanel { Spacing = 3, Children = { new TextBlock { Text = L.T("import.myLark.notAllowed"), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = AmberText } } };
        foreach (var name in s) list.Children.Add(new TextBlock { Text = "• " + name, FontSize = 12, Foreground = AmberText, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(Box(list, AmberBg));
      }
      body.Children.Add(KeepInStep(st));
      // The hint is shown only when no sync is set up. The button below it restarts without asking
      // for sync.
      if (st.Sync == null) body.Children.Add(new TextBlock { Text = L.T("import.myLark.signInAgainHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });
      Add(L.T("import.myLark.signInAgain"), "secondary", () => _ = SignIn(false));
      Add(L.T("common.close"), "primary", () => win.Close());
    }

    // ──────────────────────────────────────────────────────────────────── intro

    void Intro(LarkDmStatus st) {
      body.Children.Add(Rich(L.T("import.myLark.intro"), 14, Pal.Gray700));
      var g = Check(L.T("import.myLark.groups"), L.T("import.myLark.groupsHint"), groups);
      // The checkboxes write straight into the fields. Intro is rebuilt on each redraw from those
      // fields, so the choices survive the timer's redraws.
      g.IsCheckedChanged += (_, _) => groups = g.IsChecked ?? false;
      body.Children.Add(g);
      var r = Check(L.T("import.myLark.reactions"), L.T("import.myLark.reactionsHint"), reactions);
      r.IsCheckedChanged += (_, _) => reactions = r.IsChecked ?? false;
      body.Children.Add(r);

      var notes = new StackPanel { Spacing = 4 };
      foreach (var k in new[] { "import.myLark.note1", "import.myLark.note2", "import.myLark.note3" })
        notes.Children.Add(new TextBlock { Text = "• " + L.T(k), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });
      body.Children.Add(notes);
      body.Children.Add(KeepInStep(st));

      // Carrying on is only worth offering where it means something: the last attempt
      // stopped unfinished without an error. On the very first try there's nowhere to
      // carry on from, so it would just be a second way of starting.
      if (st.Unfinished) {
        body.Children.Add(Box(new TextBlock { Text = st.UnfinishedText, FontSize = 13, Foreground = AmberText, TextWrapping = TextWrapping.Wrap }, AmberBg));
      }
      if (waiting) body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
        new ProgressBar { IsIndeterminate = true, Width = 40, MinWidth = 0, Height = 4, VerticalAlignment = VerticalAlignment.Center, Foreground = Pal.Accent },
        new TextBlock { Text = L.T("import.myLark.waitingBrowser"), FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
      } });

      // Carrying on is offered only when the last run is unfinished and reported no error. It then
      // becomes the primary button, and signing in again becomes secondary.
      var carry = st.Unfinished && st.Error == null;
      Add(L.T("common.cancel"), "secondary", () => win.Close());
      if (carry) Add(L.T("import.myLark.carryOnBackground"), "primary", () => _ = Call(() => store.LarkCarryOn(groups, reactions)));
      // SignIn(syncOn) asks for syncing only when the keep-copying box below is ticked.
      Add(st.Unfinished ? L.T("import.myLark.signInLarkAgain") : L.T("import.myLark.signInLark"), carry ? "secondary" : "primary", () => _ = SignIn(syncOn));
    }

    /// The "keep in step" part — the import's payoff, or its offer.
    Control KeepInStep(LarkDmStatus st) {
      // The panel keeps its place between redraws: the timer redraws on every change,
      // and rebuilding then would lose what was open and what was typed.
      var key = JsonSerializer.Serialize(new { sync = st.Sync, syncing = st.Syncing, connected = st.Connected, phase = st.Phase, can = st.CanSync, syncOn }, Json.Options);
      if (keep != null && key == keepKey) return keep;
      keepKey = key;
      return keep = BuildKeepInStep(st);
    }

    /// <summary>
    /// Builds one of three cards: an active sync with a stop button; an unticked offer; or a ticked
    /// offer with a date, a frequency and at most one action button.
    /// </summary>
    Control BuildKeepInStep(LarkDmStatus st) {
      var panel = new StackPanel { Spacing = 10 };
      var cardBox = new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12), Child = panel };

      // With a sync already set up, the card shows only its description and the stop button, and
      // returns early.
      if (st.Sync is { } sy) {
        var stop = Btn(L.T("import.sync.stop"), "secondary");
        stop.Click += (_, _) => _ = Call(store.LarkStopSync);
        var row = new DockPanel();
        DockPanel.SetDock(stop, Dock.Right);
        row.Children.Add(stop);
        row.Children.Add(new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 12, 0), Children = {
          Rich(sy.KeepingText, 14, Pal.Gray800),
          new TextBlock { Text = sy.WhenText(st.Syncing ?? false), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
        } });
        panel.Children.Add(row);
        return cardBox;
      }

      var on = Check(L.T("import.sync.keepCopying"), L.T("import.sync.keepCopyingHint"), syncOn);
      // Clearing keep makes the next KeepInStep rebuild; Draw then shows or hides the details at
      // once.
      on.IsCheckedChanged += (_, _) => { syncOn = on.IsChecked ?? false; keep = null; Draw(); };
      panel.Children.Add(on);
      if (!syncOn) return cardBox;

      var detail = new StackPanel { Spacing = 10, Margin = new Thickness(26, 0, 0, 0) };
      var until = new DateField(L.T("import.sync.until"), syncUntil, false, DateTime.Today) { Width = 260 };
      // A null date is ignored, so syncUntil keeps its last valid value.
      until.Changed += d => { if (d is { } dd) syncUntil = dd; };
      var pick = new ComboBox { ItemsSource = Array.ConvertAll(LarkEvery.All, LarkEvery.Label), SelectedIndex = Array.IndexOf(LarkEvery.All, every), MinWidth = 160, VerticalAlignment = VerticalAlignment.Center };
      // An index of -1, meaning nothing is selected, leaves every unchanged.
      pick.SelectionChanged += (_, _) => { if (pick.SelectedIndex >= 0) every = LarkEvery.All[pick.SelectedIndex]; };
      detail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { until, pick } });
      detail.Children.Add(new TextBlock { Text = L.T("import.sync.costHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap });

      // When the server reports a connection, a phase and CanSync, the settings are saved directly
      // without a new sign-in.
      if ((st.Connected ?? false) && st.Phase != null && (st.CanSync ?? false)) {
        var go = Btn(L.T("import.sync.keepInStep"), "primary");
        go.HorizontalAlignment = HorizontalAlignment.Right;
        go.Click += (_, _) => _ = Call(() => store.LarkSaveSync(syncUntil, every));
        detail.Children.Add(go);
      }
      // When syncing is not possible and the import is done, the button signs in again with keep
      // set to true. These two conditions disagree on CanSync, so both buttons never show
      // together.
      if (!(st.CanSync ?? false) && st.IsDone) {
        var go = Btn(L.T("import.sync.signInKeep"), "primary");
        go.HorizontalAlignment = HorizontalAlignment.Right;
        go.Click += (_, _) => _ = SignIn(true);
        detail.Children.Add(go);
      }
      panel.Children.Add(detail);
      return cardBox;
    }

  }

  // ───────────────────────────────────────────────────────────────── bits

  static IBrush C(uint light, uint dark) => new SolidColorBrush(Color.FromUInt32(0xFF000000 | (Pal.Dark ? dark : light)));
  static IBrush GreenBg => C(0xECFDF5, 0x12302A);
  static IBrush GreenText => C(0x065F46, 0x6EE7B7);
  static IBrush AmberBg => C(0xFFFBEB, 0x332611);
  static IBrush AmberText => C(0x92400E, 0xFCD34D);

  // AOT-safe: the whole expression is [GeneratedRegex]'d at build time
  [GeneratedRegex(@"<(/?)(\w+)>")]
  private static partial Regex Tag();

  /// Bold the server can mark up — `<b>this</b>` or `<strong>…</strong>` —
  /// without handing it control of the markup.
  static TextBlock Rich(string text, double size, IBrush fg) {
    // Each span of text between tags becomes a Run at the current weight. Every matched tag is
    // dropped, but only b and strong switch bold. For example, "a <b>b</b> c" gives "a " normal,
    // "b" bold and " c" normal. An unclosed <b> leaves the rest of the text bold.
    var block = new TextBlock { FontSize = size, Foreground = fg, TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
    var bold = false;
    var at = 0;
    foreach (Match m in Tag().Matches(text)) {
      if (m.Index > at) block.Inlines!.Add(new Run(text[at..m.Index]) { FontWeight = bold ? FontWeight.Bold : FontWeight.Normal });
      var name = m.Groups[2].Value;
      if (name is "b" or "strong") bold = m.Groups[1].Value != "/";
      at = m.Index + m.Length;
    }
    if (at < text.Length) block.Inlines!.Add(new Run(text[at..]) { FontWeight = bold ? FontWeight.Bold : FontWeight.Normal });
    return block;
  }

  /// <summary>
  /// Every tinted note on the panel uses this padded, rounded container.
  /// </summary>
  static Border Box(Control child, IBrush bg, double radius = 8) => new() { Background = bg, CornerRadius = new CornerRadius(radius), Padding = new Thickness(12, 8), Child = child };

  static Button Btn(string title, string kind = "primary") {
    // "primary" gets the accent fill and white text, and "danger" gets red text. Any other kind,
    // such as "secondary", gets the surface fill with a grey border.
    var primary = kind == "primary";
    return new Button {
      Content = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = primary ? Brushes.White : kind == "danger" ? Pal.Red : Pal.Gray800 },
      Background = primary ? Pal.Accent : Pal.Surface, BorderBrush = primary ? Brushes.Transparent : Pal.Gray300,
      BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7),
      VerticalAlignment = VerticalAlignment.Center,
    };
  }

  /// <summary>
  /// The title and hint are stacked inside the checkbox, so clicking either one toggles it.
  /// </summary>
  static CheckBox Check(string title, string hint, bool on) => new() {
    IsChecked = on,
    Content = new StackPanel { Spacing = 2, Children = {
      new TextBlock { Text = title, FontSize = 14, Foreground = Pal.Gray800, TextWrapping = TextWrapping.Wrap },
      new TextBlock { Text = hint, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
    } },
  };
}
