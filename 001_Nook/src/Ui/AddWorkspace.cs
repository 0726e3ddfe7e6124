/*
 * Shows a modal dialog over the caller's window where the user either creates a workspace by name
 * or joins one from an invite link, both through the given Store. Every text change runs Gate,
 * which enables each button from the field contents and one shared busy flag. Clicks and Enter go
 * through Do or DoOpen into Go, which marks the dialog busy, awaits the Store call, and closes the
 * window on success or shows the exception message on failure. The returned task completes only
 * when the dialog is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;
using System;
using System.Threading.Tasks;

namespace Nook.Ui;

// Create a new workspace, or open an invite link from inside the app.
public static class AddWorkspace
{
	/// <summary>
	/// Returns at once, showing nothing, when from is not hosted in a Window, because ShowDialog
	/// and CenterOwner both need an owner window.
	/// </summary>
	public static async Task Show(Control from, Store store)
	{
		if (TopLevel.GetTopLevel(from) is not Window owner) return;
		var w = new Window
		{
			Title = "Nook",
			Width = 460,
			SizeToContent = SizeToContent.Height,
			CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Background = Pal.Surface
		};

		var name = new TextBox { PlaceholderText = L.T("auth.createWorkspace.placeholder") };
		var link = new TextBox { PlaceholderText = L.T("auth.noWorkspace.paste") };
		var open = new Button { Content = L.T("common.open"), Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center };
		var error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
		var cancel = new Button { Content = L.T("common.cancel"), Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8) };
		var create = new Button { Content = L.T("auth.createWorkspace.submit"), Background = Pal.Accent, Foreground = Brushes.White, Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8) };
		// One flag covers both actions, so while a create is running Open is disabled too, and the
		// reverse.
		bool busy = false;

		// Create needs a name, Open needs a link that parses; both wait out the other's request.
		void Gate()
		{
			create.IsEnabled = !busy && (name.Text ?? "").Trim().Length > 0;
			open.IsEnabled = !busy && Store.Invite(link.Text ?? "") is not null;
		}
		name.TextChanged += (_, _) => Gate();
		link.TextChanged += (_, _) => Gate();
		// Runs once before any typing, so the buttons start out matching the initial empty fields.
		Gate();

		// Runs the chosen action, and if it succeeds closes the dialog.
		async void Go(Func<Task> work, Button b, string busyText)
		{
			// Enter key handlers bypass IsEnabled, so this early return is what blocks a second
			// request while one is still running.
			if (busy) return;
			// Keeps the original label so it can be restored after a failure, when the dialog
			// stays open for a retry.
			var was = b.Content;
			busy = true; b.Content = busyText; Gate(); error.IsVisible = false;
			// The window closes only after the task completes; a thrown exception leaves it open
			// and puts its message in the error line.
			try { await work(); w.Close(); }
			catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
			busy = false; b.Content = was; Gate();
		}
		// Re-checks the fields because Enter reaches here even while a button is disabled; the
		// name is passed untrimmed, since trimming is only used for the emptiness check.
		void Do() { if ((name.Text ?? "").Trim().Length > 0) Go(() => store.CreateWorkspace(name.Text!), create, L.T("auth.createWorkspace.creating")); }
		void DoOpen() { if (Store.Invite(link.Text ?? "") is not null) Go(() => store.JoinWorkspace(link.Text!), open, L.T("auth.invite.joining")); }

		create.Click += (_, _) => Do();
		open.Click += (_, _) => DoOpen();
		// Enter in the Create field creates; in the link field it opens the invite.
		name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Do(); };
		link.KeyDown += (_, e) => { if (e.Key == Key.Enter) DoOpen(); };
		cancel.Click += (_, _) => w.Close();
		// Escape closes the dialog.
		w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };

		// The open button sits inside the invite box, to the right of its field.
		var linkRow = new DockPanel();
		// The button is docked right and added before the field, so the field, as the last child,
		// fills the rest of the row.
		DockPanel.SetDock(open, Dock.Right);
		open.Margin = new Thickness(8, 0, 0, 0);
		linkRow.Children.Add(open);
		linkRow.Children.Add(link);

		// Null when there is no signed-in account or it has no e-mail, which selects the generic
		// subtitle.
		var email = store.Account?.Email;

		w.Content = new StackPanel
		{
			Children =
			{
				new TextBlock { Text = L.T("auth.createWorkspace.title"), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, Margin = new Thickness(20, 16) },
				new Border { Height = 1, Background = Pal.Gray100 },
				new StackPanel
				{
					Spacing = 12, Margin = new Thickness(20),
					Children =
					{
						// Wording names the account's e-mail when it is known.
						new TextBlock { Text = email != null ? L.T("auth.createWorkspace.subtitleEmail", ("email", email)) : L.T("auth.createWorkspace.subtitle"), FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap },
						new StackPanel { Spacing = 5, Children =
							{
								new TextBlock { Text = L.T("auth.createWorkspace.name"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 },
								name
							} },
						new Border { BorderBrush = Pal.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 4, 0, 0), Child = new StackPanel
							{
								Spacing = 8,
								Children =
								{
									new TextBlock { Text = L.T("auth.noWorkspace.gotInvite"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
									linkRow
								}
							} },
						error
					}
				},
				new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 0, 20, 16),
					Children = { cancel, create } },
			}
		};

		// Focus is requested once the field is in the visual tree, so typing can begin as soon as
		// the dialog appears.
		name.AttachedToVisualTree += (_, _) => name.Focus();

		// Awaiting the dialog means the caller resumes only after a successful create or join,
		// Cancel, or Escape.
		await w.ShowDialog(owner);
	}
}
