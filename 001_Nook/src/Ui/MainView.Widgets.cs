namespace Nook.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Nook.Core;

public partial class MainView : UserControl
{
	static readonly (string Name, System.Text.RegularExpressions.Regex Pattern)[] MeetingPatterns = [
		("Google Meet", new(@"^https://meet\.google\.com/[a-z]{3}-[a-z]{4}-[a-z]{3}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
		("Zoom", new(@"^https://([\w-]+\.)?zoom\.us/(j|my|w)/", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
		("Microsoft Teams", new(@"^https://teams\.(microsoft|live)\.com/(l/meetup-join|meet)/", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
	];

	/// <summary>
	/// The heart carries U+FE0F so it shows in emoji style rather than as a text glyph.
	/// </summary>
	static readonly string[] Quick = ["👍", "❤\uFE0F", "😂", "🎉", "👀", "✅"];

	/// <summary>
	/// One shared client is reused across all requests.
	/// </summary>
	static readonly HttpClient Http = new();

	/// A plain menu row: the title, running the action when clicked.
	internal static Control MenuRow(string title, Action act, string? icon = null)
	{
		StackPanel body = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
		body.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Pal.Gray800 });
		Button b = new()
		{
			Content = body,
			Background = Brushes.Transparent,
			BorderThickness = new(0),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Left,
			Padding = new(8, 7),
			CornerRadius = new(8),
		};
		b.Click += (_, _) => act();
		return b;
	}

	internal static Button ToolButton(Control content, string tip)
	{
		Button b = new()
		{
			Content = content,
			Background = Brushes.Transparent,
			BorderThickness = new(0),
			Padding = new(6, 4),
			CornerRadius = new(6),
		};
		ToolTip.SetTip(b, tip);
		return b;
	}
	internal static Button IconButton(string icon, string tip, bool active = false) => ToolButton(Icons.Get(icon, 16, active ? Pal.Accent : Pal.Gray600), tip);

	/// Lays out a name, a middle part and the items on the right; optional
	/// right-hand items are hidden when the row runs out of space.
	sealed class HeaderRow(List<Control> optional) : Panel
	{
		readonly List<Control> optional = optional;
		readonly HashSet<Control> dropped = [];
		double nameWidth;
		double middleWidth;

		protected override Size MeasureOverride(Size available)
		{
			foreach (Control c in Children) c.Measure(Avalonia.Size.Infinity);
			// Children are fixed by position: index 0 is the name, index 1 the middle part, and
			// everything from index 2 on is right-hand items.
			double height = Children.Max(c => c.DesiredSize.Height);
			Control name = Children[0];
			List<Control> right = [.. Children.Skip(2)];
			double Right() => right.Where(c => !dropped.Contains(c)).Sum(c => c.DesiredSize.Width);
			dropped.Clear();
			// The name is reserved at most 120 px when deciding what to hide, so a long name
			// cannot push every optional item out.
			const double minName = 120;
			double nameW = Math.Min(name.DesiredSize.Width, minName);
			// Optional items are dropped in list order while the visible right items plus the
			// reserved name still overflow. For example, with 350 px available, right items of
			// 100, 80 and 90 px, and a 200 px name, 270 + 120 = 390 > 350, so the first optional
			// item goes. If it was 90 px wide, 180 + 120 fits and nothing else is dropped.
			foreach (Control c in optional)
				if (Right() + nameW > available.Width) dropped.Add(c);
			// Name gets the space; the middle one gets the leftover.
			double space = Math.Max(0, available.Width - Right());
			// The name takes its full width if the space allows; the middle part only gets what is
			// left and may get zero.
			nameWidth = Math.Min(name.DesiredSize.Width, space);
			middleWidth = Math.Max(0, space - nameWidth);
			name.Measure(new(nameWidth, available.Height));
			Children[1].Measure(new(middleWidth, available.Height));
			// With unbounded width there is nothing to fill, so the row reports the sum of the
			// parts instead.
			return new(double.IsInfinity(available.Width) ? nameWidth + middleWidth + Right() : available.Width, height);
		}

		protected override Size ArrangeOverride(Size final)
		{
			// Centres each child vertically and never makes it taller than the row.
			Rect Take(double x, double w, Control c) => new(x, Math.Max(0, (final.Height - c.DesiredSize.Height) / 2), w, Math.Min(final.Height, c.DesiredSize.Height));

			Children[0].Arrange(Take(0, nameWidth, Children[0]));
			Children[1].Arrange(Take(nameWidth, middleWidth, Children[1]));

			List<Control> right = [.. Children.Skip(2)];
			// The visible right items are packed flush against the right edge.
			double x = final.Width - right.Where(c => !dropped.Contains(c)).Sum(c => c.DesiredSize.Width);
			foreach (Control c in right)
			{
				bool drop = dropped.Contains(c);
				// Dropped items stay in the tree but are made invisible, unclickable and moved far
				// off-screen, so their measured width is still known for the next layout pass.
				c.IsHitTestVisible = !drop;
				c.Opacity = drop ? 0 : 1;
				if (drop)
					c.Arrange(new(-10000, 0, c.DesiredSize.Width, c.DesiredSize.Height));
				else
				{
					c.Arrange(Take(x, c.DesiredSize.Width, c));
					x += c.DesiredSize.Width;
				}
			}
			return final;
		}
	}

#if UPDATER_APPLY_ROW // A repeat of MainView.AccountMenu's UpdateRow, written against an Updater API (Apply, LaunchApply) that doesn't exist; MainView.AccountMenu's copy is built.
	/// The update row; shows download progress while applying.
	Control? UpdateRow(Flyout? menu)
	{
		Updater.Latest? v = Updater.Shared.Available;
		if (v == null) return null;
		TextBlock status = new() { Text = L.T("app.settings.restart"), FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center };
		DockPanel head = new();
		DockPanel.SetDock(status, Dock.Right);
		head.Children.Add(status);
		head.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
			new Border { Width = 8, Height = 8, CornerRadius = new(4), Background = new SolidColorBrush(Color.Parse("#EF4444")), VerticalAlignment = VerticalAlignment.Center },
			new TextBlock { Text = L.T("app.settings.updateTo", ("version", v.Version)), FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, TextTrimming = TextTrimming.CharacterEllipsis },
		} });
		ProgressBar bar = new() { Minimum = 0, Maximum = 1, Height = 4, IsVisible = false, Margin = new(0, 6, 0, 0) };
		Button b = new() { Content = new StackPanel { Children = { head, bar } }, Background = Pal.AccentSoft, BorderThickness = new(0), CornerRadius = new(8), Padding = new(8, 7), Margin = new(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
		b.Click += async (_, _) =>
		{
			b.IsEnabled = false;
			status.Text = L.T("app.settings.installing");
			bar.IsVisible = true;
			bool ok = await Updater.Shared.Apply(v, (done, total) =>
			{
				// The progress callback may run off the UI thread, so the update is posted. A
				// total of zero or less means the size is unknown and the bar spins instead. For
				// example, 512 of 2048 gives 0.25.
				Dispatcher.UIThread.Post(() => { bar.IsIndeterminate = total <= 0; if (total > 0) bar.Value = (double)done / total; });
			});
			if (!ok)
			{
				status.Text = L.T("app.settings.updateFailed");
				status.Foreground = Pal.Red500;
				// Re-enabling the button after a failure lets the user retry.
				b.IsEnabled = true;
				return;
			}
			// The script is waiting on us to exit; start it now, then really leave.
			Updater.LaunchApply();
			(TopLevel.GetTopLevel(this) as Window)?.Close();
		};
		return b;
	}

#endif
	/// Settings -> Check for updates: swaps in the update row, or shows the status, in place.
	Control? CheckUpdatesRow(Flyout menu)
	{
		TextBlock text = new() { Text = L.T("app.settings.checkForUpdates"), FontSize = 15, Foreground = Pal.Gray800 };
		Button b = new() { Content = text, Background = Brushes.Transparent, BorderThickness = new(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new(8, 7), CornerRadius = new(8) };
		b.Click += async (_, _) =>
		{
			b.IsEnabled = false;
			text.Text = L.T("common.loading");
			await Updater.Shared.Check();
			// The update row replaces this button at the top of its panel only when an update
			// exists and the button sits in a Panel. Otherwise the button just reports that the
			// app is up to date.
			if (UpdateRow(menu) is { } row && b.Parent is Panel host)
			{
				host.Children.Remove(b);
				host.Children.Insert(0, row);
			}
			else
			{
				text.Text = L.T("app.settings.upToDate");
				text.Foreground = Pal.Gray500;
			}
		};
		return b;
	}

	/// A thin wavy line in the accent colour, spanning its bounds.
	sealed class WaveLine : Control
	{
		public override void Render(DrawingContext ctx)
		{
			Rect r = Bounds;
			StreamGeometry g = new();
			using (StreamGeometryContext s = g.Open())
			{
				s.BeginFigure(new(0, r.Height / 2), false);
				bool up = true;
				// Each step is one half-cycle, alternating up and down. The last step is cut short
				// at the right edge.
				const double period = 8; // px per half-cycle
				for (double x = 0; x < r.Width; x += period)
				{
					double end = Math.Min(x + period, r.Width);
					// `..QuadraticBezierTo(mid, end)` makes a half-sine bump.
					s.QuadraticBezierTo(new((x + end) / 2, up ? 0 : r.Height), new(end, r.Height / 2));
					up = !up;
				}
				s.EndFigure(false);
			}
			ctx.DrawGeometry(null, new Pen(Pal.Accent, 1.5, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter), g);
		}
	}
}
