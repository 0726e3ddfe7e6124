using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nook.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Nook.Ui;

/// <summary>
/// The whole app: icon rail · sidebar · Chats/Calendar/Tasks · activity.
/// </summary>
public partial class MainView : UserControl
{
	List<Control> WorkspaceMenuItems()
	{
		var items = new List<Control>();
		foreach (var w in store.Workspaces)
		{
			var here = w.Id == store.WorkspaceId;
			var s = store.Summaries.GetValueOrDefault(w.Id);
			var row = new DockPanel { MinWidth = 240 };
			if (here)
			{
				var check = Icons.Get("check", 14, Pal.AccentText, 2);
				DockPanel.SetDock(check, Dock.Right);
				row.Children.Add(check);
			}
			else if (s is { Mentions: > 0 })
			{
				var badge = new Border
				{
					Background = new SolidColorBrush(Color.Parse("#EF4444")), CornerRadius = new(9), Padding = new(6, 0), Height = 18,
					Child = new TextBlock { Text = s.Mentions.ToString(), FontSize = 11, FontWeight = FontWeight.Bold,
						Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
				};
				DockPanel.SetDock(badge, Dock.Right);
				row.Children.Add(badge);
			}
			var body = new StackPanel();
			body.Children.Add(new TextBlock { Text = s?.Name ?? w.Name, FontSize = 14, Foreground = Pal.Gray800 });
			if (!here && s is { } sm && (sm.Unread > 0 || sm.Mentions > 0))
				body.Children.Add(new TextBlock
				{
					Text = sm.Mentions > 0 ? L.T("rail.mentionCount", ("count", sm.Mentions)) : L.T("rail.newMessages"),
					FontSize = 12, Foreground = Pal.Gray500,
				});
			row.Children.Add(body);
			var item = new MenuItem { Header = row };
			var id = w.Id;
			// Choosing the current workspace does nothing. `id` copies w.Id so each item's handler
			// keeps its own workspace.
			item.Click += (_, _) => { if (!here) Dialogs.Safe(store, () => store.SwitchWorkspace(id)); };
			items.Add(item);
		}
		var create = new MenuItem { Header = L.T("rail.createWorkspace") };
		create.Click += (_, _) => Dialogs.Safe(store, () => AddWorkspace.Show(this, store));
		MenuItem Admin(string title, string tab)
		{
			var m = new MenuItem { Header = title };
			m.Click += (_, _) => Dialogs.Safe(store, () => WorkspaceAdmin.Show(this, store, tab));
			return m;
		}
		items.Add(create);
		items.Add(new Separator());
		// Owners get no leave entry; every other member does.
		var owner = store.Me?.Role == "owner";
		if (store.IsAdmin) items.Add(Admin(L.T("sidebar.menu.workspaceSettings"), "general"));
		if (store.CanInvite) { var inv = new MenuItem { Header = L.T("sidebar.invitePeople") }; inv.Click += (_, _) => Dialogs.Safe(store, () => InvitePeople.Show(this, store)); items.Add(inv); }
		if (store.IsAdmin) items.Add(Admin(L.T("sidebar.menu.managePeople"), "people"));
		items.Add(Admin(L.T("sidebar.menu.userGroups"), "groups"));
		if (store.CanInvite) items.Add(Admin(L.T("sidebar.menu.bots"), "bots"));
		// IsGuest == false also leaves the entry out when Me is null.
		if (store.Me?.IsGuest == false) items.Add(Admin(L.T("emoji.custom.title"), "emoji"));
		if (!owner) items.Add(Admin(L.T("app.sidebar.leaveWorkspaceMenu"), "leave"));
		items.Add(new Separator());
		var web = new MenuItem { Header = L.T("app.sidebar.openInBrowser") };
		web.Click += (_, _) => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(store.Api.Base);
		items.Add(web);
		return items;
	}
	Control WorkspaceLogo(double size)
	{
		var w = store.Workspace;
		IBrush accent;
		// An accent that won't parse falls back to the palette accent instead of throwing.
		try { accent = w?.Accent is { } hex ? new SolidColorBrush(Color.Parse(hex)) : Pal.Accent; }
		catch { accent = Pal.Accent; }
		// With no workspace the letter is "N", and an empty name also falls back to "N".
		var initial = w?.Name ?? "N";
		var box = new Border
		{
			Width = size, Height = size, CornerRadius = new(size * 0.25), ClipToBounds = true,
			Background = accent,
			Child = new TextBlock
			{
				Text = initial.Length > 0 ? initial[..1].ToUpperInvariant() : "N",
				FontSize = size * 0.5, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			},
		};
		var logo = w?.LogoUrl;
		if (logo != null)
			store.Api.Bytes(logo).ContinueWith(t =>
			{
				if (!t.IsCompletedSuccessfully) return;
				Avalonia.Threading.Dispatcher.UIThread.Post(() =>
				{
					try
					{
						box.Child = new Image { Source = new Bitmap(new MemoryStream(t.Result)), Stretch = Stretch.UniformToFill };
						box.Background = Brushes.Transparent;
					}
					catch { }
				});
			});
		return box;
	}

	// Jump a Calendar/Tasks row to its chat message and flash it; a thread
	// reply opens its thread without a flash.
	void GoToMessage(Nook.Core.Message m)
	{
		Go("chats");
		// Only top-level messages flash. A reply has a ParentId and opens its thread instead, so
		// flash is cleared.
		flash = m.ParentId == null ? m.Id : null;
		Dialogs.Safe(store, async () =>
		{
			await store.GoTo(m);
			chatTab = "messages";
			ShowTab();
			ShowMessages(false);
		});
	}

	/// <summary>An activity notice → its target: the tasks, the reminder's or
	/// missed call's channel, the import panel, or the calendar.</summary>
	internal void OpenNotification(AppNotification n)
	{
		switch (n.Kind)
		{
			case "task": Go("tasks"); break;
			// A reminder or missed call with no channel link matches none of these cases and falls
			// through to the calendar.
			case "reminder" when n.Link?.ChannelId is { } ch:
				Go("chats");
				// Opens the reminded message's thread, or flashes the message.
				Dialogs.Safe(store, () => OpenNotification(n, ch));
				break;
			case "import":
				LarkImportPanel.Show(this, store);
				break;
			case "missed_call" when n.Link?.ChannelId is { } cid:
				Go("chats");
				Dialogs.Safe(store, () => store.Select(cid));
				break;
			default: Go("calendar"); break;   // event_invite
		}
	}

	/// <summary>Search the workspace: a pane of matches on the Chats rail;
	/// opening one closes the pane and jumps to its message.</summary>
	void ShowSearch(string? q)
	{
		// A null query closes the pane and drops its content. Any other query opens it on the
		// Chats tab.
		searchPane.IsVisible = q != null;
		if (q == null) { searchPane.Child = null; return; }
		Go("chats");
		searchPane.Child = Pages.SearchPane(
			store, q,
			m => MessageRow(m, false, false, false),
			m =>
			{
				// Choosing a result closes the pane before jumping to the message.
				ShowSearch(null);
				GoToMessage(m);
			},
			() => ShowSearch(null));
	}

	/// <summary>Once older messages of the open channel have landed, re-render
	/// and restore the viewport from the saved anchor, so lazy-loading doesn't
	/// jolt the reader.</summary>
	void OnOlder(int channelId)
	{
		// Does nothing unless the loaded channel is still the open one and an anchor was saved;
		// the old offset and extent are needed to put the same messages back under the reader.
		if (channelId != store.Selected || olderAnchor is not { } anchor) return;
		ShowMessages(true, true);
		// The new rows have no size until layout runs, so the view is restored once they have.
		KeepAnchorAfterOlder(anchor);
	}

	/// <summary>Scroll to and briefly highlight a flash target, once its row
	/// exists.</summary>
	void FlashIfAsked()
	{
		// Runs on every render and waits until the target row exists. The target stays until the
		// highlight fades, so a row rebuilt meanwhile (the channel's load landing after a go-to,
		// say) is highlighted again.
		if (flash is not { } id || !rowsById.TryGetValue(id, out var row)) return;
		// Posting at Loaded priority lets the row be laid out before BringIntoView. The highlight
		// fades after two seconds.
		Dispatcher.UIThread.Post(() =>
		{
			row.BringIntoView();
			DispatcherTimer.RunOnce(() => { if (flash == id) flash = null; }, TimeSpan.FromSeconds(2));
			if (row is not Panel p) return;
			p.Background = Pal.MentionBg;
			DispatcherTimer.RunOnce(() => p.Background = Brushes.Transparent, TimeSpan.FromSeconds(2));
		}, DispatcherPriority.Loaded);
	}

	internal static Button HeaderButton(string icon, string tip, Action click)
	{
		var b = new Button
		{
			Content = Icons.Get(icon, 18, Pal.Gray500),
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(7),
			CornerRadius = new(8),
			VerticalAlignment = VerticalAlignment.Center,
		};
		ToolTip.SetTip(b, tip);
		b.Click += (_, _) => click();
		return b;
	}

	/// <summary>Show, or toggle, the details panel for the selected channel,
	/// closing any open thread.</summary>
	void ShowDetails(bool toggle)
	{
		// When toggle is false the panel is always opened. When toggle is true it flips the
		// current state.
		detailsOpen = !toggle || !detailsOpen;
		details.IsVisible = detailsOpen;
		// Opening the panel with a channel selected closes any open thread, so the two never show
		// together.
		if (detailsOpen && store.Selected is { } id)
		{
			details.Show(id);
			store.OpenThread(null);
		}
	}
}
