/*
 * Builds a modal window and an embeddable editor for saved mail templates kept in a Store. The
 * editor keeps a local list that it replaces with whatever the store returns after each load, save
 * or delete, and then redraws every row from that list. Show wraps the editor in a scrollable
 * dialog centred on the owner and waits until it closes. One inline form serves both adding and
 * editing: opening it hides the add button and closing it brings the button back. Store failures
 * show as message text under the controls and are not thrown on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Settings → Saved replies: a list you can edit, delete or add to.
/// Each entry shows its name and body; the inline form holds both as two
/// separate fields and sits right below the saved entries.</summary>
public static class SavedReplies
{
    public static async Task Show(Window owner, Store store)
    {
        var dlg = new Window { Title = L.T("settings.replies.title"), Width = 560, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        dlg.Content = new ScrollViewer { Content = new Border { Padding = new Thickness(20), Child = Editor(store) } };
        await dlg.ShowDialog(owner);
    }

    public static Control Editor(Store store)
    {
        var box = new StackPanel { Spacing = 10 };
        var list = new StackPanel { Spacing = 8 };
        var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var formHolder = new StackPanel();
        var add = new Button { Content = "+ " + L.T("settings.replies.add"), HorizontalAlignment = HorizontalAlignment.Left };
        // Starts empty and is only ever replaced by a store result, never changed in place, so the
        // rows always mirror the store's last answer.
        List<MailTemplate> items = new();

        void ShowErr(Exception e) { err.Text = e.Message; err.IsVisible = true; }

        void Render()
        {
            // Every row is rebuilt from scratch, so the click handlers of old rows are dropped
            // along with them.
            list.Children.Clear();
            if (items.Count == 0) list.Children.Add(new TextBlock { Text = L.T("settings.replies.empty"), Foreground = Pal.Gray500, FontSize = 13 });
            foreach (var t in items)
            {
                var edit = new Button { Content = new TextBlock { Text = L.T("common.edit"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText }, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                var del = new Button { Content = new TextBlock { Text = L.T("common.delete"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Red }, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                var tpl = t;
                edit.Click += (_, _) => OpenForm(tpl);
                del.Click += async (_, _) =>
                {
                    // Deletion goes ahead only once the user confirms; cancelling leaves the list
                    // untouched.
                    if (!await Dialogs.Confirm(box, L.T("settings.replies.deleteConfirm", ("name", tpl.Name)), L.T("common.delete"), true)) return;
                    // If the store call fails, items and the rows stay as they were and only the
                    // error text appears.
                    try { items = await store.DeleteMailTemplate(tpl.Id); Render(); } catch (Exception e) { ShowErr(e); }
                };

                var row = new DockPanel();
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { edit, del }, VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);
                row.Children.Add(new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = tpl.Name, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = tpl.Body, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                });
                list.Children.Add(new Border { BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), Child = row });
            }
        }

        // A null template means a new entry: the fields start empty and a null id is passed to the
        // store on save.
        void OpenForm(MailTemplate? t)
        {
            // Edit buttons stay visible, so opening another row while a form is open replaces that
            // form, because the holder is cleared first; unsaved input is lost.
            add.IsVisible = false;
            var name = new TextBox { Text = t?.Name ?? "", PlaceholderText = L.T("settings.replies.namePlaceholder") };
            var body = new TextBox { Text = t?.Body ?? "", PlaceholderText = L.T("settings.replies.bodyPlaceholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110 };
            var save = new Button { Content = L.T("settings.replies.save"), Background = Pal.Accent, Foreground = Brushes.White };
            var cancel = new Button { Content = L.T("common.cancel") };
            cancel.Click += (_, _) => CloseForm();
            save.Click += async (_, _) =>
            {
                // The name is trimmed but the body is saved as typed. The error text is hidden
                // only on success; on failure the form stays open with its input kept.
                try { items = await store.SaveMailTemplate(t?.Id, name.Text?.Trim() ?? "", body.Text ?? ""); err.IsVisible = false; CloseForm(); Render(); }
                catch (Exception e) { ShowErr(e); }
            };

            formHolder.Children.Clear();
            formHolder.Children.Add(new Border
            {
                BorderBrush = Pal.Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = L.T("common.name"), FontWeight = FontWeight.SemiBold },
                        name, body,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } },
                    },
                },
            });
            name.Focus();
        }

        // The error text is left as it is, so a message from an earlier failure stays visible
        // after cancelling.
        void CloseForm()
        {
            formHolder.Children.Clear();
            add.IsVisible = true;
        }

        add.Click += (_, _) => OpenForm(null);

        box.Children.Add(list);
        box.Children.Add(formHolder);
        box.Children.Add(add);
        box.Children.Add(err);

        // It is async void, so Editor returns the panel at once; the list area stays blank until
        // the store answers and Render runs. Exceptions are caught here because none can reach a
        // caller.
        async void Load()
        {
            try { items = await store.MailTemplates(); Render(); } catch (Exception e) { ShowErr(e); }
        }
        Load();
        return box;
    }
}
