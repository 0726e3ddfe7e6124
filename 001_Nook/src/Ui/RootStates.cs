/*
 * Builds the two full-screen placeholder views shown in place of the normal UI: one for an account
 * with no workspace, and one for when starting the store failed. Each method passes an icon, a
 * localized title, a body text and its action buttons to the shared View layout, and every
 * button's handler acts on the Store it was given.
 */
namespace Nook.Ui;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

public static class RootStates
{
    /// <summary>
    /// Path data passed to SignInView.Glyph as the icon of the Failed view.
    /// </summary>
    private const string wifiOff = "M 12 20 h .01 M 8.5 16.429 a 5 5 0 0 1 7 0 M 5 12.859 a 10 10 0 0 1 5.17 -2.69 M 19 12.859 a 10 10 0 0 0 -2.007 -1.523 M 2 8.82 a 15 15 0 0 1 4.177 -2.643 M 22 8.82 a 15 15 0 0 0 -11.288 -3.764 M 2 2 l 20 20";

    public static Control NoWorkspace(Store store)
    {
        var web = new Button
        {
            Content = L.T("app.root.openInBrowser"),
            Foreground = Pal.AccentText,
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            FontWeight = FontWeight.SemiBold
        };
        // GetTopLevel yields null when the button is not attached to a window, and the
        // null-conditional then skips the launch; the returned task is not awaited.
        web.Click += (_, _) => TopLevel.GetTopLevel(web)?.Launcher.LaunchUriAsync(store.Api.Base);

        var signOut = new Button { Content = L.T("app.auth.signOut"), Padding = new Avalonia.Thickness(14, 6), CornerRadius = new Avalonia.CornerRadius(8) };
        signOut.Click += (_, _) => Dialogs.Safe(store, store.SignOut);

        var add = new Button
        {
            Content = L.T("auth.createWorkspace.title"),
            Background = Pal.Accent,
            Foreground = Brushes.White,
            Padding = new Avalonia.Thickness(14, 6),
            CornerRadius = new Avalonia.CornerRadius(8)
        };
        add.Click += (_, _) => Dialogs.Safe(store, () => AddWorkspace.Show(add, store));

        // The StackPanel in View stacks actions vertically, so the buttons appear top to bottom as
        // create, open in browser, then sign out.
        return View(Icons.Get("users", 44, Pal.Gray400, 1.5), L.T("app.root.noWorkspace"), L.T("app.root.noWorkspaceHint"), add, web, signOut);
    }

    public static Control Failed(Store store)
    {
        var again = new Button { Content = L.T("common.tryAgain"), Padding = new Avalonia.Thickness(14, 6), CornerRadius = new Avalonia.CornerRadius(8) };
        again.Click += async (_, _) =>
        {
            // Disabling the button while Start runs stops a second click from starting another
            // attempt, and the finally block re-enables it even when Start throws.
            again.IsEnabled = false;
            try { await store.Start(); } finally { again.IsEnabled = true; }
        };
        // A null Problem gives an empty body text.
        return View(SignInView.Glyph(wifiOff, 44, Pal.Gray400, null, false), L.T("app.root.cantOpen"), store.Problem ?? "", again);
    }

    /// <summary>
    /// Sets the alignment and margin on the icon and actions it receives, so callers should pass
    /// controls that are not already placed elsewhere.
    /// </summary>
    private static Control View(Control icon, string title, string text, params Control[] actions)
    {
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Avalonia.Thickness(0, 0, 0, 6);
        var row = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        foreach (var action in actions) { action.HorizontalAlignment = HorizontalAlignment.Center; row.Children.Add(action); }
        return new Border
        {
            Background = Pal.Surface,
            Child = new StackPanel
            {
                Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420,
                Children =
                {
                    icon,
                    new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = text, FontSize = 14, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center },
                    row
                }
            }
        };
    }
}
