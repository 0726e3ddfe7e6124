/*
 * Builds two sections of a workspace admin page, one for adding and deleting custom emoji and one
 * for creating bots, each returned lazily as a sequence of controls. Each method keeps its form
 * state in locals that its closures and event handlers capture, so the picked file, the chosen
 * icon and the combo lists live as long as the controls do. Adding an emoji reads the picked file,
 * asks the server for an upload target with a POST, then PUTs the bytes to the returned url.
 * Creating a bot sends the chosen icon and name and, on success, shows the returned fields in a
 * highlighted panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nook.Core;
using System.Text.Json.Nodes;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    private sealed partial class Page
    {
        /// <summary>
        /// EmojiSection is an iterator, so its body runs only as the caller enumerates it: the
        /// handlers and the first listing are set up when the first control is requested.
        /// </summary>
        IEnumerable<Control> EmojiSection()
        {
            // --- Custom emoji, one at a time. Pick a picture, name it, Add. ---
            var note = Note();
            var grid = new WrapPanel();
            var countTitle = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray900,
            };
            // file is shared by SetPicked and the Add handler; null means nothing is picked, and
            // Add then reports that instead of uploading.
            string? file = null;                                   // the picked image

            var name = new TextBox
            {
                PlaceholderText = ":name:",
                FontSize = 14,
                Width = 180,
            };
            // The emoji grid is visible only while the name box holds text; null or empty text
            // hides it.
            name.TextChanged += (_, _) => grid.IsVisible = name.Text is not null && name.Text.Length > 0;

            var choose = Btn(L.T("app.workspace.choosePicture"), "secondary");
            var addButton = Btn(L.T("common.add"), "primary");

            // ListEmoji clears the grid before adding rows, sorted by name, so repeated calls do
            // not duplicate rows.
            void ListEmoji()
            {
                grid.Children.Clear();
                foreach (var e in store.Emoji.Values.OrderBy(e => e.Name))
                {
                    // Glyph in column 0 and tag in column 1; the star column 2 takes the spare
                    // width, which pushes the delete button in column 3 to the right edge.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
                    var glyph = new EmojiGlyph(e.S3Key);
                    glyph.EnsureLoading();
                    row.Children.Add(glyph);
                    var tag = new TextBlock
                    {
                        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                        FontSize = 13,
                        Foreground = Pal.AccentInk,
                        Padding = new Thickness(7, 2, 7, 2),
                        Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = $":{e.Name}:",
                    };
                    Grid.SetColumn(tag, 1);
                    row.Children.Add(tag);
                    var del = Btn(L.T("emoji.delete"), "red");
                    Grid.SetColumn(del, 3);
                    // The handler captures this row's emoji, so each delete button sends the id of
                    // its own emoji.
                    del.Click += async (_, _) => await Wire(A).EmojiDeleteAsync(e.Id);
                    row.Children.Add(del);
                    grid.Children.Add(row);
                }
                // With no emoji the loop adds nothing and a single note takes the grid's place.
                if (store.Emoji.Count == 0)
                    grid.Children.Add(Note(L.T("emoji.empty")));
            }

            // SetPicked keeps the picked path and the choose button's label in step; passing null
            // resets both.
            void SetPicked(string? path)
            {
                file = path;
                if (path is null)
                {
                    choose.Tag = L.T("app.workspace.choosePicture");
                }
                else
                {
                    choose.Tag = System.IO.Path.GetFileName(path);
                    // The name is filled only when the box is empty, so a typed name is kept; for
                    // example, picking "/x/Party.PNG" into an empty box gives "party".
                    if (name.Text is not { Length: > 0 })
                        name.Text = System.IO.Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                }
                // Requests a redraw so the changed Tag label shows.
                choose.InvalidateVisual();
            }

            choose.Click += async (_, _) =>
            {
                // The filter limits the dialog to these picture extensions; a cancel leaves the
                // current pick as it was, and an error goes to the note.
                var pick = await WorkspaceFilePicker.PickOneAsync(W, L.T("app.workspace.choosePicturePrompt"),
                    [new FilePickerFileType(L.T("app.workspace.pictures"))
                    {
                        Patterns = [".svg", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"],
                    }]);
                if (pick.Cancelled) return;
                if (pick.Error is not null) { note.Text = pick.Error; return; }
                SetPicked(pick.Path);
            };

            addButton.Click += async (_, _) =>
            {
                // Fail re-enables the Add button and restores its label so the user can try again;
                // the note is not changed.
                void Fail()
                {
                    addButton.Tag = L.T("common.add");
                    addButton.IsEnabled = true;
                }

                if (file is null) { note.Text = L.T("emoji.noFile"); return; }
                // The button stays disabled for the whole read and upload, so further clicks
                // cannot start another upload until it is re-enabled.
                addButton.IsEnabled = false;
                addButton.Tag = L.T("emoji.uploading");
                note.Text = null;
                // Takes the path into a local before the first await.
                var picked = file;

                byte[] bytes;
                string ext, content;
                // The file read and the derivation of extension and content type from the path
                // share one try, so any exception from them ends in Fail instead of leaving the
                // async handler.
                try
                {
                    bytes = await File.ReadAllBytesAsync(picked);
                    ext = AudioCodec.Extension(picked);
                    content = AudioCodec.ContentType(picked);
                }
                catch (Exception) { Fail(); return; }

                // The request carries the name as typed plus the extension and content type; the
                // reply must be a JSON object holding the "url" to upload to.
                var req = new JsonObject { ["name"] = name.Text, ["ext"] = ext, ["contentType"] = content }.ToJsonString();
                var res = await A.api("POST", $"t/{W.Id}/emoji", req);
                // Any reply that is not a JSON object, null included, counts as failure.
                if (res is not JsonObject upload) { Fail(); return; }

                // The bytes go to the returned url with the same content type the request
                // announced; only a success status counts.
                var put = await Wire(A).HttpPutAsync((string)upload["url"]!, bytes, content);
                if (put is not HttpResponseMessage { IsSuccessStatusCode: true })
                {
                    Fail();
                    return;
                }

                // On success the form resets: clearing the name also hides the grid through
                // TextChanged, the pick is cleared and the button restored.
                name.Text = "";
                SetPicked(null);
                note.Text = null;
                addButton.Tag = L.T("common.add");
                addButton.IsEnabled = true;
            };

            // The grid is filled once, before the first control is yielded.
            ListEmoji();
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            bar.Children.Add(choose);
            bar.Children.Add(name);
            bar.Children.Add(addButton);
            // The first yield is the add bar with its note inside a titled group; the second is
            // the count title above the emoji grid.
            yield return Group(L.T("emoji.addOne"), L.T("app.workspace.emojiHint"),
                new Control[]
                {
                    bar,
                    note,
                });

            var list = new StackPanel { Spacing = 10 };
            list.Children.Add(countTitle);
            list.Children.Add(grid);
            yield return list;
        }

        /// <summary>
        /// Like EmojiSection this runs lazily; everything before a yield is built when that control
        /// is requested.
        /// </summary>
        IEnumerable<Control> BotsSection()
        {
            // --- Bots ---
            var shown = new StackPanel { Spacing = 6, IsVisible = false };
            var rows = new StackPanel();
            var calendars = new List<CalendarInfo>();
            var shownBorder = new Border
            {
                Background = Pal.AccentSoft,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = shown,
            };
            // Binding the border's visibility to the inner panel lets ShowSecret toggle only shown
            // and have the frame follow.
            shownBorder.Bind(Visual.IsVisibleProperty, shown.GetObservable(Visual.IsVisibleProperty));

            // ShowSecret parses the server's JSON text as an object and prints six fixed keys; a
            // key that is missing prints with nothing after the colon.
            void ShowSecret(string js)
            {
                var obj = JsonNode.Parse(js)!.AsObject();
                shown.Children.Clear();
                shown.Children.Add(new TextBlock
                {
                    Text = L.T("bots.copyNow"),
                    Foreground = Pal.Gray900,
                    FontWeight = FontWeight.SemiBold,
                });
                foreach (var k in new[] { "id", "slug", "secret", "token", "url", "example" })
                    shown.Children.Add(new TextBlock
                    {
                        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                        FontSize = 12.5,
                        Foreground = Pal.Gray700,
                        TextWrapping = TextWrapping.Wrap,
                        Text = $"{k}: {(string?)obj[k]}",
                    });
                shown.Children.Add(new TextBlock
                {
                    Text = L.T("bots.exampleHint"),
                    Foreground = Pal.Gray500,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                });
                // The panel starts hidden and appears after a successful create; each later create
                // replaces its contents.
                shown.IsVisible = true;
            }

            ListBots();

            var adding = new StackPanel { Spacing = 10, IsVisible = false };
            var addButton = Btn(L.T("bots.add"), "primary");
            // The add button toggles the form: one click opens it, the next closes it.
            addButton.Click += (_, _) => adding.IsVisible = !adding.IsVisible;

            // icon holds the chosen glyph and starts as the first of the four offered.
            string icon = "🤖";
            var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            // PaintIcons rebuilds all four buttons on each pick, so only the chosen one gets the
            // accent background and 2-pixel border.
            void PaintIcons()
            {
                icons.Children.Clear();
                foreach (var glyph in new[] { "🤖", "👾", "⏰", "🧹" })
                {
                    var on = icon == glyph;
                    var pick = new Button
                    {
                        Content = new TextBlock { Text = glyph, FontSize = 16 },
                        Padding = new Thickness(8, 4, 8, 4),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Background = on ? Pal.AccentSoft : Pal.White,
                        BorderBrush = on ? Pal.Accent : Pal.Divider,
                        BorderThickness = new Thickness(on ? 2 : 1),
                        CornerRadius = new CornerRadius(6),
                    };
                    // A C# foreach gives each iteration its own glyph variable, so each button
                    // stores its own glyph before repainting.
                    pick.Click += (_, _) => { icon = glyph; PaintIcons(); };
                    icons.Children.Add(pick);
                }
            }

            PaintIcons();
            var name = Input("", L.T("bots.form.namePlaceholder"));

            // channels lists public channels by name; postsIn shows the same order shifted by one,
            // because index 0 is the "no channel" entry.
            var channels = store.Channels.Values.Where(c => c.Kind == ChannelKind.Public).OrderBy(c => c.Name).ToList();
            var names = new List<string> { L.T("bots.form.noChannel") };
            names.AddRange(channels.Select(c => $"#{c.Name}"));
            var postsIn = new ComboBox { ItemsSource = names, SelectedIndex = 0, Width = 420 };
            var addsTo = new ComboBox { SelectedIndex = 0, Width = 420 };
            void FillAddsTo()
            {
                var keep = addsTo.SelectedItem;
                // Example: with channels [a, b] and postsIn at index 2, on holds b's id, so addsTo
                // offers every-channel and #a; index 0 gives an empty array and lists all public
                // channels.
                var on = postsIn.SelectedIndex == 0 ? [] : new[] { channels[postsIn.SelectedIndex - 1].Id };
                var items = new List<string> { L.T("bots.form.everyChannel") };
                items.AddRange(store.Channels.Values
                    .Where(c => c.Kind == ChannelKind.Public && !on.Contains(c.Id)).OrderBy(c => c.Name)
                    .Select(c => $"#{c.Name}"));
                addsTo.ItemsSource = items;
                // The earlier selection is restored by its text when it is still in the new list;
                // otherwise it is left to the new items source.
                if (keep is not null && items.IndexOf((string)keep) is var k and >= 0) addsTo.SelectedIndex = k;
            }

            FillAddsTo();
            // Both fills run again each time the form is attached to the visual tree, so the icon
            // highlight and channel lists follow the store's current channels.
            adding.AttachedToVisualTree += (_, _) => { PaintIcons(); FillAddsTo(); };

            var error = Note();
            var create = Btn(L.T("bots.form.create"), "primary");

            // Create disables its button during the call; on success it shows the returned secret
            // and closes the form, on failure it shows the reason, and in both cases it restores
            // the button.
            async void Create()
            {
                create.IsEnabled = false;
                create.Tag = L.T("bots.form.creating");
                error.Text = null;
                if (await Wire(A).CreateBotAsync(icon, name.Text, out var secret, out var reason))
                {
                    ShowSecret(secret);
                    adding.IsVisible = false;
                }
                else
                    error.Text = reason;
                create.Tag = L.T("bots.form.create");
                create.IsEnabled = true;
            }

            var cancel = Btn(L.T("common.cancel"), "secondary");
            cancel.Click += (_, _) => adding.IsVisible = false;
            create.Click += (_, _) => Create();

            adding.Children.Add(new TextBlock
            {
                Text = L.T("bots.add"),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray900,
            });
            adding.Children.Add(icons);
            adding.Children.Add(Labelled(L.T("common.name"), name));
            adding.Children.Add(Labelled(L.T("bots.form.postsIn"), postsIn));
            adding.Children.Add(Labelled(L.T("bots.form.addsTo"), addsTo));
            adding.Children.Add(error);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(cancel);
            buttons.Children.Add(create);
            adding.Children.Add(buttons);
            // The group holds the secret panel, the bot rows and the toggle button; the form is
            // yielded separately after it.
            yield return Group(L.T("bots.title"), L.T("app.workspace.botsHint"),
                new Control[] { shownBorder, rows, addButton });
            yield return adding;
        }
    }
}
