namespace Nook.Ui;

using Nook.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

// The whole app: three columns - rail, sidebar, and the open conversation.
public partial class MainView : UserControl
{
	public MainView(Store store)
	{
		this.store = store;

		Grid main = new() { ColumnDefinitions = new ColumnDefinitions("72,280,*") };
		main.Children.Add(rail);
		Grid.SetColumn(sidebar, 1);
		main.Children.Add(sidebar);

		composer = new Composer(store, () => store.Selected, () => null);
		// The thread composer posts to the channel of the open thread's first message, with the
		// open thread as its parent.
		threadComposer = new Composer(store, () => store.OpenThreadId is int t ? store.Find(t)?.ChannelId : null,
				() => store.OpenThreadId);
		details = new DetailsPane(store, () => { detailsOpen = false; ((Visual)details).IsVisible = false; UpdateHeader(); });
		((Visual)details).IsVisible = false;
		// Right panel: chat (flexible) · thread · details · search.
		var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
		split.Children.Add(chat);
		Grid.SetColumn(threadPane, 1);
		split.Children.Add(threadPane);
		Grid.SetColumn(details, 2);
		split.Children.Add(details);
		details.Background = Pal.Surface;
		// Search lives inside the conversation, like the thread: right of the chat.
		Grid.SetColumn(searchPane, 3);
		split.Children.Add(searchPane);
		searchPane.Background = Pal.Surface;
		// Caps details text at the split width less 420, never below 120: a 1000-wide split gives
		// 580, a 500-wide one gives 120.
		split.SizeChanged += (_, _) => { if (detailsOpen) details.WrapMax = Math.Max(120, split.Bounds.Width - 420); };
		chatBox = new Border { Background = Pal.Surface, Child = split,
			BorderBrush = Pal.Line, BorderThickness = new Thickness(1, 0, 0, 0) };
		Grid.SetColumn(chatBox, 2);
		main.Children.Add(chatBox);

		// The page covers the sidebar and the chat area, over the conversation.
		Grid.SetColumn(pageHost, 1);
		Grid.SetColumnSpan(pageHost, 2);
		main.Children.Add(pageHost);

		rail.Width = 72; rail.ClipToBounds = true;
		sidebar.Width = 280; sidebar.ClipToBounds = true;

		// Poll: save the shown conversation's tabs, refresh the list only when something changed.
		DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(60) };
		// Read state is saved before the change check, so every 60-second tick records the shown
		// conversation even when nothing reloads.
		timer.Tick += (_, _) => { SaveRead(); if (store.MarkChanged()) store.Load(); };
		timer.Start();

#if MEET_NOTES // MeetPage and RemoteUi are in no source file, and no row is ever stored under these ids.
		// Meet-link notes: quiet poll, an answer shows up by itself.
		DispatcherTimer live = new() { Interval = TimeSpan.FromSeconds(15) };
		live.Tick += (_, _) =>
		{
			// Only acts when the meet row exists and holds a panel whose first child is a
			// StackPanel; otherwise the tick does nothing.
			if (rowsById.TryGetValue(-500001, out var w) && w is Border { Child: Panel cm }
					&& cm.Children != null && cm.Children.Count > 0 && cm.Children[0] is StackPanel sp)
				MeetPage.FillMeet(cm, sp);
		};
		live.Start();

		// Remote-desk cards: re-check their status now and then.
		DispatcherTimer remote = new() { Interval = TimeSpan.FromSeconds(90) };
		remote.Tick += (_, _) =>
		{
			if (rowsById.TryGetValue(-800001, out var w) && w is Border { Child: RemoteUi rd })
				_ = rd.Poll();
		};
		remote.Start();
#endif

		oops.Child = oopsText;

		DockPanel body = new();
		DockPanel.SetDock(topBar, Dock.Top);
		body.Children.Add(topBar);
		DockPanel.SetDock(offlineBar, Dock.Top);
		body.Children.Add(offlineBar);
		body.Children.Add(main);
		Panel root = new();
		root.Children.Add(body);
		root.Children.Add(ZoomUi.Card(this));
		root.Children.Add(CallUi.RingingCard(store));
		root.Children.Add(oops);
		root.Children.Add(panelLayer);

		Content = root;
		// Extras and the top bar are set up before the first Redraw at the end, which builds the
		// rail, sidebar and messages.
		SetUpExtras();
		BuildTopBar();
		BuildChat();
		CheckMeet();

		// Esc steps back a level: search, then zoom, then details.

		AttachedToVisualTree += (_, _) => TopLevel.GetTopLevel(this)!.KeyDown += (_, e) =>
		{
			if (e.Key != Key.Escape) return;
			// Esc first clears a non-empty search and stops there; zoom and details close only
			// when search was already empty.
			bool searching = search.Text?.Length > 0;
			search.Text = "";
			if (searching) return;
			if (ZoomNative.State == ZoomNative.Phase.Connecting) { ZoomNative.Cancel(); return; }
			if (detailsOpen) CloseDetails();
		};

		// Minute tick: refresh relative times ("a minute ago").
		DispatcherTimer minute = new() { Interval = TimeSpan.FromSeconds(60) };
		// Does nothing until a conversation has been shown.
		minute.Tick += (_, _) => { if (shown != null) ShowMessages(store.Selected == shown); };
		minute.Start();

		scroller.ScrollChanged += (_, _) =>
		{
			Border? btn = jumpPill?.Parent as Border;
			// Shows the jump-down button once the view is more than 60 above the bottom.
			bool show = scroller.Offset.Y < scroller.Extent.Height - scroller.Viewport.Height - 60;
			// hidden, not Collapsed: its space stays, so the bar below never rises.
			if (btn != null) btn.Opacity = show ? 1 : 0;
			if (btn != null) btn.IsHitTestVisible = show;
		};
		scroller.ScrollChanged += OnChatScrolled;
		StartPolls();

		store.OlderLoaded += OnOlder;
		store.Changed += OnChanged;
		store.Oops += ShowOops;
		Updater.Shared.Changed += BuildRail;
		// Clear the subscriptions if the view ever leaves the tree.
		DetachedFromVisualTree += (_, _) => Updater.Shared.Changed -= BuildRail;
		DetachedFromVisualTree += UnhookStore;
		Redraw();
	}

	// Why an action refused, in plain words - toast over the composer, hides after a few seconds.
	void ShowOops(string text)
	{
		oopsText.Text = text;
		oops.IsVisible = true;
		// Replaces any running timer so a new toast gets its full 6 seconds and an old timer can't
		// hide it early.
		oopsTimer?.Stop();
		oopsTimer = new() { Interval = TimeSpan.FromSeconds(6) };
		oopsTimer.Tick += (_, _) => { oops.IsVisible = false; oopsTimer?.Stop(); };
		oopsTimer.Start();
	}

	public void Open(string to) => Go(to);

	// Open the details panel of the selected conversation.
	public void OpenDetails()
	{
		if (store.Selected == null) return;
		detailsOpen = true;
		((Visual)details).IsVisible = true;
		details.Show(store.Selected.Value);
	}

	void OnChanged(int? channelId)
	{
		if (channelId == null) { Redraw(); return; }
		if (channelId == store.Selected) { ShowMessages(true); return; }
		// A thread's own messages refresh the open thread.
		if ((channelId ?? 0) < 0 && -(channelId ?? 0) == store.OpenThreadId) ShowThread(true);
	}

	void Redraw()
	{
		MaybeWelcome();
		if (detailsOpen) details.Redraw();

		BuildRail();
		BuildSidebar();
		// Re-skin when appearance prefs change too - cheap, once per change - and when reminders
		// change, since their chips sit on the rows.
		string look = $"{store.Me?.Prefs?.MessageStyle}|{store.Me?.Prefs?.Alignment}|{StatusUi.Signature(store)}|{string.Join(",", store.Reminders.Select(r => r.Id))}";
		// No restyle on the first pass, because shownLook starts null; after that, any change in
		// style, alignment or status signature forces both panes to rebuild.
		bool restyle = shownLook != null && look != shownLook;
		shownLook = look;
		// The argument is true only when the same conversation is redrawn in place, as opposed to
		// newly opened.
		if (store.Selected != shown || restyle) ShowMessages(store.Selected == shown);
		if (store.OpenThreadId != shownThread || restyle) ShowThread(store.OpenThreadId == shownThread);
		UpdateHeader();
	}
}
