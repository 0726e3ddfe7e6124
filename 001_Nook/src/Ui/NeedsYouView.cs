/*
 * Shows the user's pending decisions from the store as a scrolling list under a bold title. The
 * constructor builds the layout, then starts an asynchronous load without awaiting it. The load
 * fills the body panel with an empty-state message, the list built by Decisions.List (which is
 * handed the open callback), or the error text.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Needs you — pending decisions.</summary>
public class NeedsYouView : UserControl
{
    private readonly Store store;
    private readonly StackPanel body;

    public NeedsYouView(Store store, System.Action<Message> open)
    {
        this.store = store;
        body = new StackPanel { Margin = new Avalonia.Thickness(28, 0, 28, 28), Spacing = 12, MaxWidth = 860 };
        var title = new TextBlock { Text = L.T("lists.needs.title"), FontSize = 22, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Pal.Gray900, Margin = new Avalonia.Thickness(28, 20, 28, 12) };
        var lt = new DockPanel { Background = Pal.Surface };
        lt.Children.Add(title);
        // The scroll viewer, added last, fills the space left below the docked title.
        DockPanel.SetDock(title, Dock.Top);
        var scroll = new ScrollViewer { Content = body };
        lt.Children.Add(scroll);
        Content = lt;
        // Discarding the task is tolerable because Load catches its own exceptions and shows them.
        _ = Load(open);
    }

    private async System.Threading.Tasks.Task Load(System.Action<Message> open)
    {
        // Clearing first means a repeated load replaces the panel's contents instead of appending
        // to them.
        body.Children.Clear();
        try
        {
            var needs = await store.NeedsYou();
            if (needs.Count == 0)
            {
                body.Children.Add(new TextBlock { Text = L.T("lists.needs.empty"), Foreground = Pal.Gray500, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                return;
            }
            body.Children.Add(Decisions.List(store, needs, true, open));
        }
        catch (System.Exception ex) { body.Children.Add(new TextBlock { Text = ex.Message, Foreground = Pal.Red }); }
    }
}
