/*
 * Shows a modal that lets the user merge one person into another candidate returned by the store,
 * and reports whether a merge actually happened. The window offers a combo box of candidates, an
 * intro line with the person's name in bold, a warning naming both people, and an error line.
 * Refresh keeps the warning and the merge button in step with the selection. The merge click
 * awaits the store call, then sets the captured merged flag and closes the window. The flag is
 * read only after ShowDialog returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Merge-person modal - applies immediately.</summary>
public static class MergePerson
{
    public static async Task<bool> Show(Window owner, Store store, User person)
    {
        var options = store.MergeCandidates(person);
        var merged = false;
        var w = new Window
        {
            Title = "Nook", Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
        };
        // Escape closes the window without merging, so merged stays false.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };

        var intro = new TextBlock { FontSize = 13, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, Inlines = new Avalonia.Controls.Documents.InlineCollection() };
        // The name is passed as a NUL character so the translated sentence can be split around it
        // and the name inserted as its own bold run; "Merge {name} now" splits into "Merge " and "
        // now", giving "Merge ", bold name, " now".
        var parts = L.T("modals.merge.intro", ("name", "\0")).Split('\0');
        for (var i = 0; i < parts.Length; i++)
        {
            // A name run goes before every part after the first, so a template that uses the name
            // twice gets it twice.
            if (i > 0) intro.Inlines!.Add(new Avalonia.Controls.Documents.Run(person.Name)
                { FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 });
            intro.Inlines!.Add(new Avalonia.Controls.Documents.Run(parts[i]));
        }

        // With no candidates the index is -1, so Refresh hides the warning and disables the merge
        // button.
        var pick = new ComboBox { ItemsSource = options.Select(Store.MergeLabel).ToList(), SelectedIndex = options.Count > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
        var warning = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F97316"), 0.12), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Child = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#784A05")), TextWrapping = TextWrapping.Wrap },
        };
        var error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var cancel = new Button { Content = L.T("common.cancel"), Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8) };
        var go = new Button { Content = L.T("modals.merge.merge"), Background = Pal.Accent, Foreground = Brushes.White,
            Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(8), IsDefault = true };

        void Refresh()
        {
            // The combo box index lines up with options because ItemsSource was built from options
            // in the same order.
            var target = pick.SelectedIndex >= 0 ? options[pick.SelectedIndex] : null;
            warning.IsVisible = target != null;
            if (target != null)
                ((TextBlock)warning.Child!).Text = L.T("modals.merge.warning", ("from", person.Name), ("to", target.Name));
            go.IsEnabled = target != null;
        }

        pick.SelectionChanged += (_, _) => Refresh();
        // Called once here so the first candidate's warning and the button state are correct
        // before any selection change.
        Refresh();
        cancel.Click += (_, _) => w.Close();
        go.Click += async (_, _) =>
        {
            // Returns without doing anything when nothing is selected.
            if (pick.SelectedIndex < 0) return;
            // Disabling the button while the store call runs blocks a second merge from a repeated
            // click.
            go.IsEnabled = false;
            go.Content = L.T("modals.merge.merging");
            error.IsVisible = false;
            try
            {
                await store.MergePerson(person.Id, options[pick.SelectedIndex].Id);
                merged = true;
                w.Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the exception message shown, and the
                // button label and enabled state are restored so the user can retry; merged stays
                // false.
                error.Text = ex.Message;
                error.IsVisible = true;
                go.Content = L.T("modals.merge.merge");
                go.IsEnabled = true;
            }
        };

        w.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = L.T("modals.merge.title", ("name", person.Name)), FontSize = 17, FontWeight = FontWeight.Bold,
                    Foreground = Pal.Gray900, Margin = new Thickness(20, 16), TextWrapping = TextWrapping.Wrap },
                new Border { Height = 1, Background = Pal.Gray100 },
                new StackPanel { Spacing = 12, Margin = new Thickness(20), Children =
                {
                    intro,
                    new StackPanel { Spacing = 6, Children =
                    {
                        new TextBlock { Text = L.T("modals.merge.samePerson"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                        pick,
                    } },
                    warning,
                    error,
                } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(20, 0, 20, 16), Children = { cancel, go } },
            },
        };
        await w.ShowDialog(owner);
        // True only if the store merge finished without throwing before the window closed.
        return merged;
    }
}
