/*
 * Headless checks of how the shell draws: the sidebar's theme, text contrast in text boxes and a
 * popover's width. Each test signs in, changes a setting or opens a panel, and waits with Until.
 * It then reads brushes and bounds straight from the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Nook.Core;
using Nook.Ui;
using Xunit;
using static Nook.Views.Tests.Stub;
using static Nook.Views.Tests.ViewTests;

namespace Nook.Views.Tests;

public class ShellViewTests
{
    [AvaloniaFact]
    public async Task TheDarkSidebarStyleSavedInWorkspaceAdminDrawsTheSidebarDark()
    {
        var window = await SignedIn("ada@nook.test");
        // The task from Show is discarded so the modal stays open while the test drives it.
        _ = WorkspaceAdmin.Show((MainView)window.Content!, window.Store, "general");
        // This label shows that the admin modal has rendered.
        await Until(() => All<TextBlock>(window).Any(t => t.Text == L.T("modals.workspace.sidebarStyle")));
        Click(ButtonSaying(window, L.T("sidebar.menu.darkMode")));
        Click(ButtonSaying(window, L.T("settings.saveChanges")));

        // Saving should put a theme scope into Dark.
        await Until(() => All<ThemeVariantScope>(window).Any(s => s.ActualThemeVariant == ThemeVariant.Dark));
        // Single expects exactly one ThemeVariantScope in the window, and its parent Border is
        // taken as the sidebar.
        var sidebar = (Border)All<ThemeVariantScope>(window).Single().Parent!;
        Assert.Equal(Color.Parse("#121419"), ((ISolidColorBrush)sidebar.Background!).Color);
    }

    [AvaloniaFact]
    public async Task TypedTextStandsOutFromItsBoxInBothThemes()
    {
        var window = await SignedIn("ada@nook.test");
        foreach (var theme in new[] { "dark", "light" })
        {
            await window.Store.SetPref("theme", theme);
            // Waits for the application's theme to follow the saved preference.
            await Until(() => Application.Current!.ActualThemeVariant == (theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Light));
            var box = All<TextBox>(window).First();
            box.Text = "typed";
            await Until(() => box.Focus());
            var ink = ((ISolidColorBrush)box.GetVisualDescendants().OfType<TextPresenter>().Single().Foreground!).Color;
            // Only fully opaque backgrounds count, so transparent or tinted layers are skipped.
            // The first one found is the box's.
            var back = box.GetVisualDescendants().OfType<Border>().Select(b => b.Background).OfType<ISolidColorBrush>().First(b => b.Color.A == 255).Color;
            // Only requires the two colours to differ, not any contrast level.
            Assert.NotEqual(back, ink);
        }
    }

    [AvaloniaFact]
    public async Task TheStatusPanelFitsInTheAccountPopover()
    {
        var window = await SignedIn("ada@nook.test");
        // The account button is the one with a Flyout whose tooltip is the user's name.
        var me = All<Button>(window).First(b => b.Flyout is Flyout && ToolTip.GetTip(b) as string == window.Store.Me!.Name);
        me.Flyout!.ShowAt(me);
        var body = (Control)((Flyout)me.Flyout).Content!;
        Click(ButtonSaying(body, L.T("sidebar.status.add")));

        // Waits until the status panel's title is laid out with a width.
        await Until(() => body.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == L.T("status.panel.title") && t.Bounds.Width > 0));
        // The flyout's presenter must be at least as wide as its content, so the panel fits
        // without clipping.
        Assert.True(((FlyoutPresenter)body.Parent!).Bounds.Width >= body.Bounds.Width);
    }
}
