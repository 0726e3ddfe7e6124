/*
 * Deletes a workspace behind a two-step confirmation sheet. The first step offers cancel or
 * continue. Continue swaps the button row for a second step where the workspace name must be typed
 * exactly. Only the confirm button there calls the delete API. On success the sheet closes, a
 * notice is shown and the admin view reloads. On failure the error text appears in the sheet and
 * the confirm button is restored so the user can retry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

internal static class AdminDelete
{
    public static async Task Show(AdminWindow admin, Window owner, AdminWorkspace w)
    {
        var win = AdminUi.Sheet(owner, L.T("admin.delete.title", ("name", w.Name)), 480);
        // The buttons live in this border. Replacing its Child is how the dialog moves from the
        // first step to the second without rebuilding the sheet.
        var steps = new Border();
        var error = new TextBlock { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var cancel = AdminUi.Secondary(L.T("common.cancel"));
        cancel.Click += (_, _) => win.Close();
        var go = AdminUi.Primary(L.T("admin.delete.continue")).With(b => b.HorizontalAlignment = HorizontalAlignment.Stretch);

        void ShowSecond()
        {
            var typed = new TextBox { PlaceholderText = w.Name };
            var confirm = AdminUi.Primary(L.T("admin.delete.confirm")).With(b => b.HorizontalAlignment = HorizontalAlignment.Stretch);
            confirm.IsEnabled = false;
            // The trimmed text must equal the name exactly, case included. For the name "Acme", "
            // Acme " enables the button but "acme" does not.
            typed.TextChanged += (_, _) => confirm.IsEnabled = (typed.Text ?? "").Trim() == w.Name;
            confirm.Click += async (_, _) => {
                // Disabling the button first stops a second click from sending a duplicate delete
                // while the request is running.
                confirm.IsEnabled = false;
                confirm.Content = L.T("admin.delete.deleting");
                error.IsVisible = false;
                try {
                    var stripe = await AdminApi.DeleteWorkspace(admin.Api, w.Id, typed.Text ?? "");
                    win.Close();
                    // The boolean from the API picks between the two done messages. The sheet is
                    // closed before the notice is shown and the list is reloaded.
                    admin.ShowNotice(stripe
                        ? L.T("admin.delete.doneStripe", ("name", w.Name))
                        : L.T("admin.delete.done", ("name", w.Name)));
                    await admin.Load();
                } catch (Exception ex) {
                    // On failure the user stays on this step with the error shown, and the button
                    // gets back its label and enabled state for another try.
                    error.Text = ex.Message;
                    error.IsVisible = true;
                    confirm.Content = L.T("admin.delete.confirm");
                    confirm.IsEnabled = true;
                }
            };
            // The same cancel button is reused in the second-step row. It is detached from the
            // first-step row first, because an Avalonia control can have only one parent.
            AdminUi.Detach(cancel);
            steps.Child = new StackPanel {
                Spacing = 8,
                Children = { AdminUi.Text(L.T("modals.delete.typeToConfirm", ("name", w.Name)), 13, FontWeight.SemiBold, Pal.Gray800, wrap: true),
                    typed,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
                        Children = { cancel, confirm } } }
            };
            typed.Focus();
        }

        go.Click += (_, _) => ShowSecond();
        steps.Child = new StackPanel {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Children = { cancel, go }
        };
        win.Content = new StackPanel {
            Margin = new Thickness(22, 20), Spacing = 14,
            Children = {
                AdminUi.Text(L.T("admin.delete.title", ("name", w.Name)), 16, FontWeight.Bold, Pal.Gray900, wrap: true),
                AdminUi.Text(L.T("admin.delete.intro"), 13, FontWeight.Normal, Pal.Gray700, wrap: true),
                error,
                steps
            }
        };
        await win.ShowDialog(owner);
    }
}
