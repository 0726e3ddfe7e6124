/*
 * Builds the bots and custom emoji tabs of the workspace admin page. Both tabs keep their form
 * controls in fields and reattach them on every visit. In the bots tab, AddBot checks the form and
 * posts it. Refresh loads the bot list and workspace calendars and redraws one row per bot, and
 * each row's menu rotates its address, turns it on or off, or deletes it. In the emoji tab, an
 * EmojiForm built for this page handles adding and removing, RefreshGrid draws one tile per emoji
 * from store.CustomEmojis, and onNameTyped limits what can be typed as a name.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using System.Linq;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Workspace admin views (Bots etc.).</summary>
public static partial class WorkspaceAdmin
{
    sealed partial class Page
    {
        /// <summary>
        /// Body of the create request sent by AddBot; addTo carries the chosen channel id and
        /// addToCalendar the calendar id, and either may be null but AddBot never sends both null.
        /// </summary>
        sealed class BotBody
        {
            public string name { get; } public string icon { get; } public int? addTo { get; } public int? addToCalendar { get; }
            public BotBody(string n, string i, int? a, int? c) { name = n; icon = i; addTo = a; addToCalendar = c; }
        }

        readonly TextBox botName = new() { Watermark = L.T("app.workspace.botNameWatermark"), MaxWidth = 400, HorizontalAlignment = HorizontalAlignment.Left };
        Button addButton;
        /// <summary>
        /// The add form's frame; it starts hidden and ShowAdding, HideAdding and a successful
        /// AddBot switch it.
        /// </summary>
        readonly Border adding = new() {
            BorderBrush = Pal.AccentSoft, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10),
            Background = Pal.Gray50, Padding = new Avalonia.Thickness(18, 16), Margin = new Avalonia.Thickness(0, 14, 0, 0), IsVisible = false };
        readonly Panel rows = new StackPanel { Spacing = 2 };
        readonly TextBlock error = new() { Foreground = Pal.Red, FontSize = 12, IsVisible = false };
        /// <summary>
        /// Workspace calendars in the order AddBot expects behind addsTo's first item, so addsTo
        /// index N + 1 is calendars[N]; Refresh replaces this list.
        /// </summary>
        List<CalendarInfo> calendars = new();
        readonly ComboBox addsTo = new() { Width = 400 };
        readonly ComboBox postsIn = new() { Width = 400 };
        List<Channel> channels = new();
        /// <summary>
        /// Icon sent with the next bot; IconChosen changes it, and it is not reset after a bot is
        /// created.
        /// </summary>
        string icon = "🤖";

        /// <summary>The bots tab: the address shown once, the bots, and the form that adds one.</summary>
        IEnumerable<Control> Bots()
        {
            // The field controls are reused on every visit, so they leave the last visit's page first.
            foreach (var c in new Control[] { rows, adding, botName, postsIn, addsTo, error, icons }) (c.Parent as Panel)?.Children.Remove(c);
            // Rebuilt on each visit; it starts hidden.
            shown = new StackPanel { Spacing = 6, IsVisible = false };
            addButton = Btn(L.T("bots.add"));
            addButton.Click += ShowAdding;
            // Calendars are filled again each time the form opens, so calendars loaded since the
            // last visit appear.
            addButton.Click += (_, _) => FillCalendars();
            var cancel = Btn(L.T("common.cancel"), "secondary");
            cancel.Click += HideAdding;
            var create = Btn(L.T("bots.form.create"));
            create.Click += AddBot;
            // Index 0 is "no channel", so channel N sits at index N + 1 (AddBot reads it so).
            channels = store.Channels.Values.Where(Joinable).OrderBy(c => c.Name).ToList();
            postsIn.ItemsSource = new[] { L.T("bots.form.noChannel") }.Concat(channels.Select(c => "#" + c.Name)).ToList();
            postsIn.SelectedIndex = 0;
            FillCalendars();
            IconPicker();
            adding.Child = new StackPanel { Spacing = 10, Children = { icons, Labelled(L.T("common.name"), botName),
                Labelled(L.T("bots.form.postsIn"), postsIn), Labelled(L.T("bots.form.addsTo"), addsTo), error,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, create } } } };
            // Refresh is async void, so the group below is returned before the bot rows arrive and
            // they fill in later.
            Refresh();
            yield return Group(L.T("bots.title"), L.T("app.workspace.botsHint"), shown, rows, addButton, adding);
        }

        /// <summary>
        /// Creates the bot. It needs a name and at least a channel it posts in or a
        /// calendar it is added to.
        /// </summary>
        async void AddBot(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // With channels sorted as a, b, c, index 2 gives channels[1], which is b; index 0 or
            // -1 (nothing chosen) gives null.
            int? channel = postsIn.SelectedIndex <= 0 ? null : channels[postsIn.SelectedIndex - 1].Id;
            // Also bounds-checked against calendars, because Refresh can replace that list after
            // the combo box was filled; an index past the end becomes null rather than throwing.
            int? calendar = addsTo.SelectedIndex <= 0 || addsTo.SelectedIndex - 1 >= calendars.Count ? null : calendars[addsTo.SelectedIndex - 1].Id;
            // A blank name or no target at all returns without any message; the error text is only
            // used for server failures.
            if ((botName.Text ?? "").Trim().Length == 0 || !channel.HasValue && !calendar.HasValue) { return; }
            try {
                var created = await store.Api.Post<BotCreated>("/bots", new BotBody(botName.Text.Trim(), icon, channel, calendar), Wid);
                // The new bot's address comes back in the create response and goes straight to
                // BotLink.
                BotLink(created.Bot.Name, created.Url);
                // The form is reset only after a successful create, so a failure keeps what was
                // typed.
                adding.IsVisible = false;
                addButton.IsVisible = true;
                botName.Text = "";
                error.IsVisible = false;
                Refresh();
            } catch (Exception ex) {
                // Any exception from the request, such as a server rejection, shows its message
                // under the form.
                Say(error, ex.Message, true);
            }
        }

        async void Refresh()
        {
            // A failed list request is shown as an empty list, so the page reads as having no bots
            // rather than as an error.
            List<BotInfo> bots;
            try {
                var list = await store.Api.Get<BotList>("/bots", Wid);
                bots = list.Bots;
            } catch {
                bots = new List<BotInfo>();
            }
            try {
                // On failure calendars keeps its previous value.
                var all = await store.Calendars();
                calendars = all.Where((CalendarInfo c) => c.Kind == "workspace").ToList();
            } catch {}
            rows.Children.Clear();
            if (bots.Count == 0) {
                rows.Children.Add(new TextBlock { Text = L.T("bots.empty"), FontSize = 14, Foreground = Pal.Gray500 });
            }
            foreach (var bot in bots)
            {
                // A missing Disabled flag counts as on.
                bool off = bot.Disabled.GetValueOrDefault();
                var menu = new MenuFlyout();
                var newAddress = new MenuItem { Header = L.T("app.workspace.newAddressMenu") };
                newAddress.Click += async (s, e) => {
                    try {
                        string botName = bot.Name;
                        // Rotating gives the bot a new address; the reply's URL is shown through
                        // BotLink, and errors go to store.Report instead of the form.
                        var res = await store.Api.Post<BotUrl>($"/bots/{bot.Id}/rotate", new { }, Wid);
                        BotLink(botName, res.Url);
                    } catch (Exception ex) {
                        store.Report(ex);
                    }
                };
                var toggle = new MenuItem { Header = off ? L.T("bots.turnOn") : L.T("bots.turnOff") };
                toggle.Click += async (s, e) => {
                    // off is the state from the last redraw, and Refresh redraws the row after
                    // each toggle, so the next click sends the opposite value. Request errors are
                    // swallowed, and the redraw then shows whatever the server holds.
                    try { await store.Api.Patch<JsonElement>($"/bots/{bot.Id}", new { disabled = !off }, Wid); } catch {}
                    Refresh();
                };
                var delete = new MenuItem { Header = L.T("common.delete"), Foreground = Pal.Red };
                delete.Click += async (s, e) => {
                    // As with the toggle, a failed delete is ignored and the list is simply
                    // redrawn.
                    try { await store.Api.Delete<bool>($"/bots/{bot.Id}", Wid); } catch {}
                    Refresh();
                };
                menu.Items.Add(newAddress);
                menu.Items.Add(toggle);
                menu.Items.Add(new Separator());
                menu.Items.Add(delete);

                var avatar = new Border {
                    Width = 36, Height = 36, CornerRadius = new Avalonia.CornerRadius(8), Background = Pal.Gray100,
                    Margin = new Avalonia.Thickness(0, 0, 10, 0),
                    Child = new TextBlock { Text = bot.Icon ?? "🤖", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                var line = new DockPanel();
                DockPanel.SetDock(avatar, Dock.Left);
                line.Children.Add(avatar);
                line.Children.Add(new StackPanel {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = {
                        new TextBlock { Text = bot.Name + (off ? " " + L.T("bots.offTag") : ""), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = off ? Pal.Gray400 : Pal.Gray900 },
                        new TextBlock { Text = BotLine(bot), FontSize = 12, Foreground = Pal.Gray500 }
                    }
                });
                // The whole row is a flat button, and clicking it opens the row's menu.
                rows.Children.Add(new Button {
                    Content = line,
                    Flyout = menu,
                    Background = Avalonia.Media.Brushes.Transparent,
                    BorderThickness = new Avalonia.Thickness(0),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(0, 6),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                });
            }
        }

        /// <summary>
        /// Stores the chosen icon, then calls IconPicker again so that it runs with the new value.
        /// </summary>
        void IconChosen(string ii)
        {
            icon = ii;
            IconPicker();
        }

        /// <summary>
        /// The punctuation a custom emoji name may contain besides lowercase letters and digits.
        /// </summary>
        static readonly char[] emojiChars = "_+-".ToCharArray();

        readonly TextBox emojiName = new() { PlaceholderText = ":name:", Width = 180 };
        EmojiForm emojiForm;

        /// <summary>The emoji tab: the add form, then every custom emoji with a way to remove it.</summary>
        IEnumerable<Control> Emoji()
        {
            foreach (var c in new Control[] { emojiName, countTitle, grid }) (c.Parent as Panel)?.Children.Remove(c);
            emojiForm = new EmojiForm(this);
            RefreshGrid();
            yield return Group(L.T("emoji.addOne"), L.T("app.workspace.emojiHint"), emojiForm.Bar(), emojiForm.note);
            yield return new StackPanel { Spacing = 10, Children = { countTitle, grid } };
        }
        Avalonia.Platform.Storage.IStorageFile file;
        Button choose;
        readonly TextBlock countTitle = new() { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 };
        readonly WrapPanel grid = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };

        /// <summary>
        /// Rewrites the name box as the user types: "Party_Parrot!" becomes "party_parrot". The
        /// space and "!" are dropped and the result is capped at 32 characters.
        /// </summary>
        void onNameTyped(object a, TextChangedEventArgs b)
        {
            string typed = emojiName.Text ?? "";
            string cleaned = new string(typed.ToLowerInvariant().Where(ch => {
                if (ch >= 'a' && ch <= 'z') { return true; }
                if (char.IsDigit(ch)) { return true; }
                return emojiChars.Contains(ch);
            }).Take(32).ToArray());
            // Writing Text raises TextChanged again; on that second pass the text is already
            // clean, so this check stops the loop.
            if (cleaned != typed) {
                emojiName.Text = cleaned;
            }
        }

        void RefreshGrid()
        {
            // The count covers every custom emoji in the store, the same set the tiles below show.
            countTitle.Text = L.T("app.workspace.emojiCount", ("count", store.CustomEmojis.Count));
            grid.Children.Clear();
            // Sorted by name, so tiles keep a stable order across redraws.
            foreach (var k in store.CustomEmojis.Keys.OrderBy(k => k))
            {
                var x = new Button {
                    Content = Icons.Get("x", 10, Pal.Gray400, 3),
                    Background = Avalonia.Media.Brushes.Transparent,
                    BorderThickness = new Avalonia.Thickness(0),
                    Padding = new Avalonia.Thickness(4)
                };
                ToolTip.SetTip(x, L.T("common.remove"));
                string nn = k;
                // The form's Remove deletes it on the server and redraws the tiles.
                x.Click += (c, d) => emojiForm.Remove(nn);
                var tile = new DockPanel { Width = 150 };
                DockPanel.SetDock(x, Dock.Right);
                tile.Children.Add(x);
                // When no image is available, a 24-wide empty border takes its place so the names
                // of all tiles still line up.
                Avalonia.Controls.Control thumbV = CustomEmoji.Image(store, ":" + k + ":", 24);
                if (!(thumbV != null)) {
                    var sp = new Border();
                    sp.Width = 24;
                    thumbV = sp;
                }
                Avalonia.Controls.Control thumb = thumbV;
                thumb.Margin = new Avalonia.Thickness(0, 0, 8, 0);
                DockPanel.SetDock(thumb, Dock.Left);
                tile.Children.Add(thumb);
                // Tiles are a fixed 150 wide, so long names are cut with an ellipsis.
                tile.Children.Add(new TextBlock { Text = ":" + k + ":", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
                grid.Children.Add(new Border {
                    BorderBrush = Pal.Gray200,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(10, 6),
                    Margin = new Avalonia.Thickness(0, 0, 8, 8),
                    Child = tile
                });
            }
        }
    }
}
