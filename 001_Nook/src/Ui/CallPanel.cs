/*
 * Shows one call at a time as a floating panel in the main window's overlay layer, hosting the
 * call page in a web view. Open replaces any existing panel, and the constructor builds the frame,
 * sizes the panel to the layer and starts a one-second clock and a store subscription. Layout
 * switches between three states: a compact bar, a docked 480×420 panel, or a stretched panel.
 * While compact, the bar is rebuilt from the store on each tick and on store changes. Close
 * unhooks the clock and store and tells the store the call ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

// A call that fits beside the app instead of a window. An OverlayLayer is a canvas over the whole window with no layout of
// its own: the app behind stays put and this sits on top.
public sealed class CallPanel : Panel
{
	private static readonly IBrush Dark = new SolidColorBrush(Color.FromRgb(20, 22, 31));
	private static readonly IBrush Faint = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255));
	private static readonly IBrush Ghost = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));

	/// <summary>
	/// current holds the single live panel; the static entry points act on it only when its
	/// channelId matches.
	/// </summary>
	static CallPanel? current; readonly Store store; readonly int channelId;
	readonly NativeWebView web; readonly Border frame, miniBar; readonly Grid inside; readonly StackPanel head;
	/// <summary>
	/// mini takes priority over big in Layout, so big is kept while compact and comes back when the
	/// panel is restored.
	/// </summary>
	bool mini, big; readonly DispatcherTimer clock;

	/// <summary>
	/// Returns false when the window has no overlay layer; in that case any panel already open
	/// stays open, because CloseAll runs only after the check.
	/// </summary>
	public static bool Open(Window main, Store store, int channelId, bool video)
	{
		var layer = OverlayLayer.GetOverlayLayer(main);
		if (layer is null)
			return false;
		CloseAll();
		current = new(store, channelId, video, layer);
		return true;
	}
	/// <summary>
	/// Restores a compact panel without touching big; returns false when there is no panel or it
	/// belongs to another channel.
	/// </summary>
	public static bool Bring(int channelId) { if (current?.channelId != channelId) return false; current.SetMini(false); return true; }
	public static void CloseFor(int channelId) { if (current?.channelId == channelId) current.Close(); }
	public static void CloseAll() => current?.Close();

	CallPanel(Store store, int channelId, bool video, OverlayLayer layer)
	{
		this.store = store;
		this.channelId = channelId;
		// Close is passed along as a callback; because Close checks current first, calling it
		// again after the panel is gone does nothing.
		web = CallWindow.MakeWeb(store, channelId, video, Close, Dark);
		frame = new() { Background = Dark, CornerRadius = new(16), BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255), 1), BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(12), BoxShadow = BoxShadows.Parse("0 10 24 0 #59000000") };
		inside = new() { RowDefinitions = new("Auto,*") };
		head = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(8, 6, 8, 0), Spacing = 2 };
		Button Head(string icon, string tip, Action click)
		{
			var b = new Button { Content = Icons.Get(icon, 16, new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), 2), Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(4), CornerRadius = new(6) };
			ToolTip.SetTip(b, tip);
			b.Click += (_, _) => click();
			return b;
		}
		// Built with an empty action, then given its own handler below, so a single button can
		// toggle big and swap its icon and tip.
		var size = Head("maximize-2", L.T("callPanel.fullSize"), () => { });
		size.Click += (_, _) =>
		{
			big = !big;
			size.Content = Icons.Get(big ? "minimize-2" : "maximize-2", 16, new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), 2);
			ToolTip.SetTip(size, big ? L.T("callPanel.smaller") : L.T("callPanel.fullSize"));
			Layout();
		};
		head.Children.Add(Head("picture-in-picture-2", L.T("callPanel.minimise"), () => SetMini(true)));
		head.Children.Add(size);
		inside.Children.Add(head);
		Grid.SetRow(web, 1);
		miniBar = new Border { IsVisible = false };
		Grid.SetRowSpan(miniBar, 2);
		inside.Children.Add(web);
		inside.Children.Add(miniBar);
		frame.Child = inside;
		Children.Add(frame);
		// Cover whatever is below, and keep doing so whenever the layer is resized.
		void Resize()
		{
			Width = layer.Bounds.Width;
			Height = layer.Bounds.Height;
		}

		layer.PropertyChanged += (_, e) =>
		{
			if (e.Property == BoundsProperty)
				Resize();
		};
		Resize();
		layer.Children.Add(this);
		clock = new() { Interval = System.TimeSpan.FromSeconds(1) };
		// Ticks every second but redraws only while compact, which keeps the elapsed time in the
		// bar current.
		clock.Tick += (_, _) => { if (mini) DrawMini(); };
		clock.Start();
		store.Changed += OnChanged;
		Layout();
	}

	void OnChanged(int? id)
	{
		// Redraws only for changes reported with a null id, and only while the bar is visible.
		if (id is null && mini)
			DrawMini();
	}

	void SetMini(bool on) { mini = on; Layout(); }

	void Layout()
	{
		head.IsVisible = !mini;
		miniBar.IsVisible = mini;
		if (mini)
		{
			frame.Width = 320;
			// NaN height lets the bar's content decide the frame height.
			frame.Height = double.NaN;
			frame.Margin = new(12);
			frame.HorizontalAlignment = HorizontalAlignment.Right;
			frame.VerticalAlignment = VerticalAlignment.Bottom;
			// The call page stays loaded, shrunk to a single pixel in the top left corner behind the bar.
			Grid.SetRow(web, 0);
			web.Width = web.Height = 1;
			web.Margin = new(14, 14, 0, 0);
			web.HorizontalAlignment = HorizontalAlignment.Left;
			web.VerticalAlignment = VerticalAlignment.Top;
			DrawMini();
		}
		else
		{
			Grid.SetRow(web, 1);
			web.Width = web.Height = double.NaN;
			web.HorizontalAlignment = HorizontalAlignment.Stretch;
			web.VerticalAlignment = VerticalAlignment.Stretch;
			web.Margin = new(6, 0, 6, 6);
			// Docked is 480×420 at the bottom right with a 12 margin; big drops the fixed size and
			// stretches with a 36 margin.
			frame.Width = big ? double.NaN : 480;
			frame.Height = big ? double.NaN : 420;
			frame.Margin = new(big ? 36 : 12);
			frame.HorizontalAlignment = big ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
			frame.VerticalAlignment = big ? VerticalAlignment.Stretch : VerticalAlignment.Bottom;
		}
	}

	string Elapsed()
	{
		// Returns an empty string when the channel has no call or no start time; StartedAt is read
		// as Unix milliseconds.
		if (store.Calls.GetValueOrDefault(channelId)?.StartedAt is not { } at)
			return "";
		// Clamped at zero so a start time ahead of the local clock does not show negative. For
		// example, 75 s gives "1:15" and 3725 s gives "1:02:05".
		var sec = System.Math.Max(0L, (long)(System.DateTimeOffset.UtcNow - System.DateTimeOffset.FromUnixTimeMilliseconds(at)).TotalSeconds);
		return sec < 3600 ? $"{sec / 60}:{sec % 60:00}" : $"{sec / 3600}:{sec / 60 % 60:00}:{sec % 60:00}";
	}

	void DrawMini()
	{
		var call = store.Calls.GetValueOrDefault(channelId);
		// Collects every participant entry belonging to the current user, or an empty list when
		// there is no call or no known user.
		var mine = (call?.Participants.Where(p => p.UserId == store.Me?.Id).ToList()) ?? new();
		// Counts as muted only when at least one own entry exists and each has Audio explicitly
		// false; a null Media or Audio counts as unmuted.
		bool muted = mine.Count > 0 && mine.All(p => p.Media?.Audio == false);
		bool sharing = mine.Any(p => p.Media?.Screen is true);
		string title;
		// DMs use the store's title and other channels use "#name"; an unknown channel falls back
		// to a generic label.
		title = store.Channels.TryGetValue(channelId, out var channel) ? channel.IsDM ? store.Title(channel) : "#" + channel.Name : L.T("callPanel.call");
		// Mic, stop sharing, open the full panel, leave.
		var bar = new DockPanel { Margin = new(12, 8, 8, 8) };
		var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(8, 0, 0, 0) };
		// The class list is appended after "svg." in Click, so this becomes "svg.lucide-mic,
		// svg.lucide-mic-off" and matches whichever icon the page shows.
		controls.Children.Add(Control(muted ? "mic-off" : "mic", muted ? L.T("callPanel.unmute") : L.T("callPanel.mute"), muted, () => Click("lucide-mic, svg.lucide-mic-off")));
		if (sharing)
			controls.Children.Add(Control("monitor-x", L.T("callPanel.stopSharing"), true, () => Click("lucide-monitor-x")));
		controls.Children.Add(Control("maximize-2", L.T("callPanel.openWindow"), false, () => SetMini(false)));
		controls.Children.Add(Control("phone-off", L.T("callPanel.leave"), false, () => Click("lucide-phone-off"), true));
		DockPanel.SetDock(controls, Dock.Right);
		bar.Children.Add(controls);
		// The status line shows either sharing or the participant count (1 when there is no call),
		// with the elapsed time appended only when it is known.
		bar.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				new Border { Width = 8, Height = 8, CornerRadius = new(4), Background = new SolidColorBrush(Color.FromRgb(52, 211, 153)), VerticalAlignment = VerticalAlignment.Center },
				new StackPanel
				{
					Spacing = 0,
					Children =
					{
						new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis },
						new TextBlock { Text = (sharing ? L.T("callPanel.youAreSharing") : L.T("callPanel.inCall", ("count", call?.Participants.Count ?? 1))) + (Elapsed() is { Length: > 0 } t ? " · " + t : ""), FontSize = 11, Foreground = Faint, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis }
					}
				}
			}
		});
		// Replaces the whole bar on every redraw rather than updating its parts.
		miniBar.Child = bar;
	}

	// Click a control inside the hosted call page, by the icon it carries.
	void Click(string iconClass) => web.InvokeScript("(function(){var i=document.querySelector('svg." + iconClass + "');var b=i&&i.closest('button');if(b)b.click();})()");

	void Close()
	{
		// Ignores calls from a panel that is no longer current, so a closed panel cannot clear a
		// newer one, and a repeated Close does nothing.
		if (!ReferenceEquals(current, this))
			return;
		current = null;
		clock.Stop();
		store.Changed -= OnChanged;
		(Parent as Panel)?.Children.Remove(this);
		// The store is told only after the panel has left the layer and stopped listening to store
		// changes.
		store.CallClosed(channelId);
	}

	/// <summary>
	/// Builds a 32px round button. danger sets a red background that overrides active, while the
	/// icon colour still follows active.
	/// </summary>
	internal static Button Control(string icon, string tip, bool active, Action click, bool danger = false)
	{
		var b = new Button
		{
			Width = 32,
			Height = 32,
			Padding = new(0),
			CornerRadius = new(16),
			BorderThickness = new(0),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			Background = danger ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : (active ? Brushes.White : Ghost),
			Content = Icons.Get(icon, 15, active ? new SolidColorBrush(Color.FromRgb(17, 24, 39)) : Brushes.White, 2)
		};
		ToolTip.SetTip(b, tip);
		b.Click += (_, _) => click();
		return b;
	}

	/// <summary>
	/// Builds the same transparent 16px header button style as the constructor's Head helper.
	/// </summary>
	internal static Button WindowButton(string icon, string tip, Action click)
	{
		var b = new Button { Content = Icons.Get(icon, 16, new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), 2), Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(4), CornerRadius = new(6) };
		ToolTip.SetTip(b, tip);
		b.Click += (_, _) => click();
		return b;
	}
}
