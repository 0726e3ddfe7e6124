using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Reports a failure next to the control that caused it, instead of only
/// through the shared error channel.
/// </summary>
public static class InlineError
{
    /// <summary>
    /// Runs the action and shows any failure under the given control.
    /// </summary>
    public static async void Run(Control near, Store store, Func<Task> f)
    {
        // async void means nothing awaits this method, so every failure from f must be caught
        // here; an exception escaping past this point would reach the dispatcher instead of the
        // user.
        try { await f(); }
        catch (Exception ex) { Show(near, store, ex.Message); }
    }

    /// <summary>
    /// Under the control, red, closing itself after a few seconds. Where there
    /// is no visual to hang it off, or the flyout cannot be shown, the channel
    /// still gets it.
    /// </summary>
    public static void Show(Control near, Store store, string text)
    {
        // A control that is not attached to a window has no top level, so no flyout can open over
        // it; the message goes to the shared channel instead of being dropped.
        if (TopLevel.GetTopLevel(near) == null) { store.Report(new Exception(text)); return; }

        var card = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FEF2F2")), // red-50
            BorderBrush = new SolidColorBrush(Color.Parse("#FECACA")),
            Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            MaxWidth = 360,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    new TextBlock // a red badge
                    {
                        Text = "!", FontWeight = FontWeight.Bold, FontSize = 12,
                        Foreground = Brushes.White, Width = 16, Height = 16,
                        TextAlignment = TextAlignment.Center,
                        Background = new SolidColorBrush(Color.Parse("#DC2626")),
                        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0)
                    },
                    new TextBlock
                    {
                        Text = text, FontSize = 13, MaxWidth = 310, TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.Parse("#B91C1C")) // red-700
                    }
                }
            }
        };
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft, ShowMode = FlyoutShowMode.Transient,
            Content = card
        };
        // Marks the presenter so styles can select it by the "inlineError" class.
        flyout.FlyoutPresenterClasses.Add("inlineError");
        // ShowAt can throw, for example when the control is detached after the check above; the
        // channel then still receives the message.
        try { flyout.ShowAt(near); }
        catch { store.Report(new Exception(text)); return; }
        // One timer per card, stopped on its first tick, so each card closes six seconds after it
        // opens and is hidden only once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) => { timer.Stop(); flyout.Hide(); };
        timer.Start();
    }
}
