using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nook.Core;
using static Nook.Ui.Dialogs;

namespace Nook.Ui;

// The channel and conversation dialogs, each a small focused window: a new message, browsing
// channels, creating one, and the people picker they share.
public static class ChannelModals
{
	// A centered, fixed-width sheet with one title: `height` null sizes it to its content;
	// the returned content column starts empty, as does the button row.
	static (Window, StackPanel, StackPanel) Sheet(string title, double width, double? height)
	{
		var w = new Window { Title = title, Width = width, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
		// A null height sizes the window to its content; a given height fixes it.
		if (height is { } t) w.Height = t; else w.SizeToContent = SizeToContent.Height;
		var c = new StackPanel { Spacing = 12, Margin = new Thickness(20) };
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 0, 20, 16) };
		var head = new Border { BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 16),
			Child = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 } };
		// The head and buttons docked, the body filling between.
		var layout = new DockPanel();
		DockPanel.SetDock(head, Dock.Top);
		DockPanel.SetDock(buttons, Dock.Bottom);
		layout.Children.Add(head);
		layout.Children.Add(buttons);
		// A DockPanel's last child fills the space left over. The body must therefore be added
		// after the docked head and buttons, or it would take a docked edge itself.
		layout.Children.Add(c);
		w.Content = layout;
		// Escape closes any sheet, the same as Cancel.
		w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
		return (w, c, buttons);
	}

	// The two kinds of the sheet's buttons: the filled action, and the plain one.
	static Button Primary(string text) => new()
	{
		Content = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
		Background = Pal.Accent,
		CornerRadius = new CornerRadius(6),
		Padding = new Thickness(12, 5)
	};
	static Button Plain(string text) => new()
	{
		Content = new TextBlock { Text = text, Foreground = Pal.Gray800 },
		Background = Pal.Surface,
		BorderBrush = Pal.Gray300,
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(6),
		Padding = new Thickness(12, 5)
	};
	// Disabled lets the background show through; this fades instead.
	static void On(Button b, bool on) { b.Opacity = on ? 1 : 0.45; b.IsHitTestVisible = on; }

	// A line for the dialog's errors, hidden until one is.
	static TextBlock Error() => new() { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
	/// <summary>
	/// An empty message hides the line again.
	/// </summary>
	static void Say(TextBlock t, string s) { t.Text = s; t.IsVisible = s.Length > 0; }

	static Control Label(string s) => new TextBlock { Text = s, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 };

	// Shown from a window or control — both are a Visual to the dialog's owner lookup.
	static async Task Show(Control owner, Window w)
	{
		// When the owner isn't inside a Window, nothing is shown and the task completes at once.
		if (TopLevel.GetTopLevel(owner) is Window o) await w.ShowDialog(o);
	}

	// A searchable, multi-select list of who to include, each row a picture and a name and the
	// circle beside it filled and checked when they're in. `picked` is edited in place;
	// `changed` is told after each toggle.
	public static Control PeoplePicker(Store store, HashSet<int> picked, Action changed,
		IEnumerable<int>? exclude = null, bool allowGuests = true, int limit = 50, double height = 260)
	{
		// A null `exclude` leaves nothing extra to skip.
		var skip = exclude?.ToHashSet() ?? [];
		var query = new TextBox { PlaceholderText = L.T("app.channelSettings.findPeople"), FontSize = 14 };
		var list = new StackPanel { Spacing = 1 };
		void Fill()
		{
			list.Children.Clear();
			var q = query.Text?.Trim() ?? "";
			// Excluded people, the signed-in user and deactivated accounts are never listed. A
			// null Deactivated counts as active. Guests are dropped unless allowed, and a blank
			// query matches everyone. The list is sorted by name, ignoring case.
			foreach (var u in store.Users.Values
				.Where(u => !skip.Contains(u.Id) && u.Id != store.Me?.Id && u.Deactivated != true && (allowGuests || !u.IsGuest) && (q.Length == 0 || u.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
				.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList())
			{
				// Whether someone is picked is read from `picked` on every rebuild, so the rows
				// always match the set.
				var on = picked.Contains(u.Id);
				// The circle is the selection itself — filled with its mark when they're in,
				// an empty ring when they're not.
				var ring = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
					Background = on ? Pal.Accent : Brushes.Transparent, BorderBrush = on ? Pal.Accent : Pal.Gray300,
					BorderThickness = new Thickness(1.5), Child = on ? Icons.Get("check", 11, Brushes.White, 3) : null,
					VerticalAlignment = VerticalAlignment.Center };
				var row = new DockPanel();
				DockPanel.SetDock(ring, Dock.Right);
				row.Children.Add(ring);
				var av = Avatar.Make(store, u, 26, store.Online.Contains(u.Id), null);
				av.Margin = new Thickness(0, 0, 10, 0);
				DockPanel.SetDock(av, Dock.Left);
				row.Children.Add(av);
				var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
				tags.Children.Add(new TextBlock { Text = u.Name, FontSize = 14, Foreground = StatusUi.IsOut(u) ? Pal.Gray500 : Pal.Gray900 });
				if (StatusUi.Mark(u, 13) is { } mark) tags.Children.Add(mark);
				if (u.IsGuest) tags.Children.Add(Tag(L.T("modals.guestBadge")));
				row.Children.Add(tags);
				var b = new Button { Content = row, Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
					Padding = new Thickness(8, 5), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
				if (StatusUi.Tip(u) is { Length: > 0 } tip) ToolTip.SetTip(b, tip);
				int id = u.Id;
				// A click removes the person if they were picked. Otherwise it adds them only
				// while fewer than `limit` are chosen, so at the cap an unpicked row does nothing.
				// The whole list is rebuilt and then `changed` runs, so callers see the updated
				// set.
				b.Click += (_, _) => { if (!picked.Remove(id) && picked.Count < limit) picked.Add(id); Fill(); changed(); };
				b.PointerEntered += (_, _) => b.Background = Pal.Gray50;
				b.PointerExited += (_, _) => b.Background = Brushes.Transparent;
				list.Children.Add(b);
			}
			// When there's nobody to add, say so.
			if (list.Children.Count == 0)
				list.Children.Add(new TextBlock { Text = L.T("app.channelSettings.nobodyToAdd"), FontSize = 13, Foreground = Pal.Gray500, Margin = new Thickness(12) });
		}
		// Every keystroke rebuilds the list from the store.
		query.TextChanged += (_, _) => Fill();
		Fill();
		var body = new StackPanel { Spacing = 8 };
		body.Children.Add(query);
		body.Children.Add(new ScrollViewer { Height = height, Content = list });
		return body;
	}

	// New message: a conversation with the chosen people, up to eight of them.
	public static async Task NewMessage(Control owner, Store store)
	{
		var (w, c, buttons) = Sheet(L.T("modals.newMessage.title"), 440, 500);
		var picked = new HashSet<int>();
		var open = Primary(L.T("common.open"));
		var close = Plain(L.T("common.cancel")); On(open, false);
		var error = Error();
		// Open stays faded until at least one person is picked, and at most eight can be.
		c.Children.Add(PeoplePicker(store, picked, () => On(open, picked.Count > 0), limit: 8, height: 330));
		c.Children.Add(error);
		close.Click += (_, _) => w.Close();
		open.Click += async (_, _) =>
		{
			// Clicks are blocked while the conversation opens. On failure the message is shown,
			// the button works again and the window stays open.
			open.IsEnabled = false;
			try { await store.OpenDm([.. picked]); w.Close(); }
			catch (Exception x) { Say(error, x.Message); open.IsEnabled = true; }
		};
		buttons.Children.Add(close); buttons.Children.Add(open);
		await Show(owner, w);
	}

	// Browse channels, with a search at the top. Members get an Open, everyone else a Join;
	// who isn't a guest can go on to Create from here.
	public static async Task Browse(Control owner, Store store)
	{
		var (w, c, buttons) = Sheet(L.T("modals.browse.title"), 520, 520);
		var query = new TextBox { PlaceholderText = L.T("modals.browse.search"), FontSize = 14 };
		var list = new StackPanel();
		var error = Error();
		// Null means the channels are still loading, and Fill shows a progress bar meanwhile.
		List<BrowseChannel>? all = null;
		void Fill()
		{
			list.Children.Clear();
			if (all is null)
				list.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 120, Margin = new Thickness(20) });
			else
			{
				var q = query.Text?.Trim() ?? "";
				// A channel with no name only shows when the search is blank.
				foreach (var x in all.Where(c => q.Length == 0 || (c.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)))
				{
					var row = new DockPanel { Margin = new Thickness(0, 8) };				// two lines, more room
					if (x.IsMember == true)
					{
						var open = Plain(L.T("common.open"));
						open.Click += async (_, _) =>
						{
							// The window closes only after the channel is selected; a failure
							// leaves it open with the message.
							try { await store.Select(x.Id); w.Close(); } catch (Exception rx) { Say(error, rx.Message); }
						};
						open.VerticalAlignment = VerticalAlignment.Center;
						DockPanel.SetDock(open, Dock.Right);
						row.Children.Add(open);
					}
					else
					{
						var join = Primary(L.T("modals.browse.join"));
						join.Click += async (_, _) =>
						{
							// As with Open, the window closes only if the join succeeds.
							try { await store.JoinChannel(x.Id); w.Close(); } catch (Exception jx) { Say(error, jx.Message); }
						};
						join.VerticalAlignment = VerticalAlignment.Center;
						DockPanel.SetDock(join, Dock.Right);
						row.Children.Add(join);
					}
					// The channel's kind rides with each row: a lock for private ones, a hash otherwise.
					var mark = Icons.Get(x.Kind == "private" ? "lock" : "hash", 16, Pal.Gray500, 2);
					mark.Margin = new Thickness(0, 0, 10, 0);
					DockPanel.SetDock(mark, Dock.Left);
					row.Children.Add(mark);
					// The line under the name: the member count and the topic, whichever there are.
					var meta = string.Join(" · ", new[] { x.MemberCount is { } n ? L.T("modals.browse.members", ("count", n)) : null, x.Topic }.Where(s => !string.IsNullOrEmpty(s)));
					// Hidden where there's nothing to say.
					var meta1 = new TextBlock { Text = meta, FontSize = 12, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = meta.Length > 0 };
					row.Children.Add(new StackPanel { Spacing = 1, Children = { new TextBlock { Text = x.Name ?? "", FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 }, meta1 } });
					list.Children.Add(new Border { BorderBrush = Pal.Gray100, BorderThickness = new Thickness(0, 0, 0, 1), Child = row });
				}
			}
		}
		async Task Load()
		{
			// Load is started after the first Fill and not awaited, so the window opens showing
			// progress and fills in when the channels arrive.
			try { all = await store.BrowseChannels(); }
			catch (Exception ex) { all = []; Say(error, ex.Message); }
			Fill();
		}
		query.TextChanged += (_, _) => Fill();
		c.Children.Add(query);
		list.Margin = new Thickness(0, 0, 14, 0);														// the gutter the scrollbar runs in
		c.Children.Add(new ScrollViewer { Height = 330, Content = list });
		c.Children.Add(error);
		// With no signed-in user, or a guest, there is no Create button.
		if (store.Me?.IsGuest == false)
		{
			var create = Plain(L.T("modals.createChannel.title"));
			// This window closes before the create form opens, so the two sheets are never shown
			// together.
			create.Click += (_, _) => { w.Close(); Safe(store, () => Create(owner, store)); };
			buttons.Children.Add(create);
		}
		var done = Primary(L.T("common.done"));
		done.Click += (_, _) => w.Close();
		buttons.Children.Add(done);
		Fill();
		// Not awaited, so loading runs alongside the open dialog.
		_ = Load();
		await Show(owner, w);
	}

	// The form, a window: name, topic, private, and the people to add at once.
	public static async Task Create(Control owner, Store store)
	{
		var (w, c, buttons) = Sheet(L.T("modals.createChannel.title"), 460, 580);
		var name = new TextBox { PlaceholderText = L.T("app.channel.namePlaceholder"), FontSize = 14 };
		var topic = new TextBox { PlaceholderText = L.T("modals.createChannel.topicPlaceholder"), FontSize = 14 };
		var priv = new CheckBox { Content = new TextBlock { Text = L.T("app.channel.privateToggle"), FontSize = 13 } };
		var picked = new HashSet<int>();
		var error = Error();
		var create = Primary(L.T("common.create"));
		var close = Plain(L.T("common.cancel"));
		On(create, false);
		// Create only works once the name has something besides whitespace.
		name.TextChanged += (_, _) => On(create, (name.Text ?? "").Trim().Length > 0);
		c.Children.Add(new StackPanel { Spacing = 4, Children = { Label(L.T("common.name")), name } });
		c.Children.Add(new StackPanel { Spacing = 4, Children = { Label(L.T("modals.createChannel.topic")), topic } });
		c.Children.Add(priv);
		c.Children.Add(Label(L.T("channel.addPeople")));
		// Guests are offered only when the store says this user can invite them. Nothing here
		// reacts to picks, since creating needs only a name.
		c.Children.Add(PeoplePicker(store, picked, () => { }, allowGuests: store.CanInvite, height: 180));
		c.Children.Add(error);
		close.Click += (_, _) => w.Close();
		create.Click += async (_, _) =>
		{
			// Faded while the request runs, and made usable again only if it fails.
			On(create, false);
			try
			{
				// The name is trimmed, but the topic is sent as typed. An empty topic is sent as
				// an empty string rather than null.
				await store.CreateChannel((name.Text ?? "").Trim(), priv.IsChecked == true, topic.Text ?? "", [.. picked]);
				w.Close();
			}
			catch (Exception ex) { Say(error, ex.Message); On(create, true); }
		};
		buttons.Children.Add(close); buttons.Children.Add(create);
		// Focus waits for Opened, since the box can't take focus before the window is shown.
		w.Opened += (_, _) => name.Focus();
		await Show(owner, w);
	}
}
