/*
 * Builds two onboarding surfaces from the shared `Store`: a sidebar checklist card and a modal
 * welcome dialog. The card is drawn from the store's onboarding checklist and returns null when
 * there is nothing to show. Row clicks hand the item id to the caller's callback. The welcome
 * dialog walks a single `step` counter through three pages (profile, notifications, apps), and
 * every navigation rebuilds the page, progress bar and buttons. Edits made on those pages go
 * straight to the store. Once the dialog closes, by any route, the store is told the welcome is
 * finished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nook;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Client onboarding: the sidebar checklist plus the welcome window.
/// </summary>
public static class Onboarding
{
    /// <summary>
    /// Returns null when there is no onboarding state, the checklist is empty, or the user
    /// dismissed it, so callers must treat null as "show nothing". `act` receives the clicked
    /// item's id.
    /// </summary>
    public static Control? Checklist(Store store, Action<string> act)
    {
        OnboardingState? o = store.Onboarding;
        List<ChecklistItem>? items = o?.Checklist;
        // A non-null `items` can only come from a non-null `o`, so the null-forgiving `o!` holds
        // here.
        if (items == null || items.Count == 0 || o!.Dismissed)
        {
            return null;
        }
        // This single count feeds both the "done of total" text and the progress bar weights.
        int done = items.Count((i) => i.Done);
        StackPanel rows = new StackPanel { Spacing = 0 };
        foreach (ChecklistItem item in items)
        {
            Border mark = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = item.Done ? Pal.Emerald : Pal.Gray300, Background = item.Done ? Pal.Emerald : Brushes.Transparent, Child = item.Done ? Icons.Get("check", 10, Brushes.White, 2) : null, VerticalAlignment = VerticalAlignment.Center };
            TextBlock label = new TextBlock { Text = L.T($"onboarding.checklist.{item.Id}"), FontSize = 13, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = item.Done ? Pal.Gray400 : Pal.Gray800, TextDecorations = item.Done ? TextDecorations.Strikethrough : null };
            // Completed rows are disabled, so their click handlers below never fire.
            Button row = new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { mark, label } }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2, 4), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, IsEnabled = !item.Done };
            rows.Children.Add(row);
            // The mobile row does not call `act`; it reveals a hidden note placed right under it,
            // and further clicks leave the note visible.
            if (item.Id == "mobile")
            {
                TextBlock soon = new TextBlock { Text = L.T("onboarding.checklist.mobileSoon"), FontSize = 11, Foreground = Pal.Gray500, Margin = new Thickness(26, 0, 0, 4), TextWrapping = TextWrapping.Wrap, IsVisible = false };
                rows.Children.Add(soon);
                row.Click += (_, _) => soon.IsVisible = true;
            }
            else
            {
                // `foreach` gives each iteration its own `item`, so each handler reports its own
                // row's id rather than the last one.
                row.Click += (_, _) => act(item.Id);
            }
        }
        Button hide = new Button { Content = L.T("onboarding.checklist.hide"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2, 4) };
        // This only asks the store to hide the checklist; the card already built here is not
        // removed by this method.
        hide.Click += async (_, _) => await store.HideChecklist();
        // The two star columns split the bar by done versus remaining, e.g. 2 of 5 done gives
        // "2*,3*" and a 40% fill. `Math.Max` keeps each weight above zero: 0 of 5 gives
        // "0.001*,5*", a near-empty bar. Invariant formatting keeps the decimal point a '.' under
        // comma-decimal cultures.
        Grid bar = new Grid { Height = 4, Margin = new Thickness(0, 6, 0, 4), ColumnDefinitions = new ColumnDefinitions(FormattableString.Invariant($"{Math.Max(done, 0.001)}*,{Math.Max(items.Count - done, 0.001)}*")) };
        Border fill = new Border { Background = Pal.Accent, CornerRadius = new CornerRadius(2) };
        Border rest = new Border { Background = Pal.Gray200, CornerRadius = new CornerRadius(2) };
        // `fill` stays in the default column 0.
        Grid.SetColumn(rest, 1);
        bar.Children.Add(fill);
        bar.Children.Add(rest);
        return new Border { Margin = new Thickness(0, 8, 0, 4), Padding = new Thickness(12), CornerRadius = new CornerRadius(12), BorderBrush = Pal.Line, BorderThickness = new Thickness(1), Background = Pal.Surface, Child = new StackPanel { Children = { new TextBlock { Text = L.T("onboarding.checklist.title"), FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 }, new TextBlock { Text = L.T("onboarding.checklist.progress", ("done", done.ToString()), ("total", items.Count.ToString())), FontSize = 11, Foreground = Pal.Gray500 }, bar, rows, hide } } };
    }

    /// <summary>The macOS / Windows / iPhone / Android list. Only the macOS row is clickable; it opens the
    /// download page.</summary>
    private static Control Apps(Store store, Control owner)
    {
        StackPanel stack = new StackPanel { Spacing = 8 };
        // Only this row carries a URL, so it is the only enabled button; the other rows are labels
        // with a status note.
        stack.Children.Add(AppRow("message-square", L.T("onboarding.apps.mac"), L.T("common.download"), "/download/mac"));
        stack.Children.Add(AppRow("message-square", L.T("onboarding.apps.windows"), L.T("onboarding.apps.current"), null));
        stack.Children.Add(AppRow("user", L.T("onboarding.apps.iphone"), L.T("onboarding.apps.comingSoon"), null));
        stack.Children.Add(AppRow("user", L.T("onboarding.apps.android"), L.T("onboarding.apps.comingSoon"), null));
        return stack;

        // A null `url` disables the button and grays the note. A non-null `url` colors the note as
        // a link and wires up launching.
        Control AppRow(string icon, string title, string? note, string? url)
        {
            DockPanel body = new DockPanel();
            TextBlock noteText = new TextBlock { Text = note ?? "", FontSize = 12, Foreground = url != null ? Pal.AccentText : Pal.Gray500, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(noteText, Dock.Right);
            body.Children.Add(noteText);
            body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Icons.Get(icon, 16, Pal.Gray700), new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 } } });
            Button app = new Button { Content = body, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(10), Background = Brushes.Transparent, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), IsEnabled = url != null };
            if (url != null)
            {
                app.Click += (_, _) => TopLevel.GetTopLevel(owner)?.Launcher.LaunchUriAsync(new Uri(store.Api.Base, url));
            }

            return app;
        }
    }

    /// <summary>Shows the welcome window; waits for it to close, then marks the welcome as finished.</summary>
    public static async Task ShowWelcome(Control owner, Store store)
    {
        // Without a parent `Window` the dialog is never shown, and `FinishWelcome` is not called
        // either.
        if (TopLevel.GetTopLevel(owner) is not Window parent)
        {
            return;
        }

        Window win = new Window { Title = "Nook", Width = 460, Height = 520, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        // `step` is shared by every closure below and stays within 0..2: Back is hidden at 0, and
        // Next closes the window at 2 instead of advancing.
        int step = 0;
        ContentControl body = new ContentControl();
        StackPanel progress = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        TextBlock counter = new TextBlock { FontSize = 12, Foreground = Pal.Gray500, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Button back = new Button { Content = L.T("common.back"), Background = Brushes.Transparent };
        Button skip = new Button { Content = L.T("onboarding.skip"), Background = Brushes.Transparent };
        Button next = new Button { Background = Pal.Accent, Foreground = Brushes.White, Padding = new Thickness(16, 8), CornerRadius = new CornerRadius(8) };
        // Rebuilt on every `Render`, so leaving and returning to this page re-reads `store.Me` and
        // drops unsaved typing.
        StackPanel Profile()
        {
            TextBlock error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap };
            ContentControl avatar = new ContentControl { Content = Avatar.Make(store, store.Me, 64) };
            Button photo = new Button { Content = store.Me?.AvatarUrl == null ? L.T("onboarding.welcome.profile.photo") : L.T("onboarding.welcome.profile.changePhoto"), VerticalAlignment = VerticalAlignment.Center };
            // The MIME type comes from the file extension, and anything not png/gif/webp
            // (including .jpg or no extension) is sent as image/jpeg. The stream is disposed after
            // upload, the avatar is redrawn from the updated `store.Me`, and any failure message
            // is shown in `error`.
            photo.Click += async (_, _) => { IReadOnlyList<IStorageFile> picks = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = [FilePickerFileTypes.ImageAll] }); if (picks.Count == 0) { return; } try { string name = picks[0].Name; string type = Path.GetExtension(name).ToLowerInvariant() switch { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" }; Stream input = await picks[0].OpenReadAsync(); await using (input) { await store.UploadAvatar(name, input, type); avatar.Content = Avatar.Make(store, store.Me, 64); error.Text = ""; } } catch (Exception ex) { error.Text = ex.Message; } };
            TextBox emoji = new TextBox { Text = string.IsNullOrEmpty(store.Me?.Status?.Emoji) ? "💬" : store.Me!.Status!.Emoji, Width = 48, MaxLength = 2, HorizontalContentAlignment = HorizontalAlignment.Center };
            TextBox text = new TextBox { Text = store.Me?.Status?.Text ?? "", Watermark = L.T("onboarding.welcome.profile.statusPlaceholder"), MaxLength = 100 };
            Button save = new Button { Content = L.T("common.save") };
            // Blank status text is ignored without feedback. Otherwise the emoji is sent as typed
            // and the text is trimmed. The button keeps its "saved" label afterwards.
            save.Click += async (_, _) => { if (string.IsNullOrWhiteSpace(text.Text)) { return; } try { await store.SetStatus(emoji.Text ?? "", text.Text.Trim()); save.Content = L.T("common.saved"); error.Text = ""; } catch (Exception ex) { error.Text = ex.Message; } };
            DockPanel row = new DockPanel();
            DockPanel.SetDock(emoji, Dock.Left);
            DockPanel.SetDock(save, Dock.Right);
            row.Children.Add(emoji);
            row.Children.Add(save);
            row.Children.Add(new Border { Margin = new Thickness(8, 0), Child = text });
            return new StackPanel { Spacing = 14, Children = { Heading(L.T("onboarding.welcome.profile.title"), L.T("onboarding.welcome.profile.subtitle")), new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { avatar, photo } }, new TextBlock { Text = L.T("onboarding.welcome.profile.status"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 }, row, error } };
        }

        Control Notifications()
        {
            ContentControl state = new ContentControl { Margin = new Thickness(0, 4, 0, 0) };
            // Recomputes the view from the current toast permission and stored preference,
            // replacing `state.Content`. It is called again after the preference change so the
            // page reflects the store.
            void ShowState()
            {
                bool? allowed = Notifier.ToastsAllowed();
                // Only an explicit false counts as blocked; an unknown (null) permission falls
                // through to the preference check.
                if (allowed == false)
                {
                    state.Content = new TextBlock { Text = L.T("onboarding.welcome.notify.blocked"), FontSize = 13, Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap };
                    return;
                }

                // A "badge" alert style is treated as notifications off. Any other value,
                // including a missing preference, shows the "on" confirmation.
                if (store.Me?.Prefs?.AlertStyle == "badge")
                {
                    Button on = new Button { Content = new TextBlock { Text = L.T("onboarding.welcome.notify.turnOn"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }, Background = Pal.Accent, Padding = new Thickness(16, 9), CornerRadius = new CornerRadius(9) };
                    // Failures from `SetPref` are swallowed. `ShowState` then re-reads `store.Me`,
                    // so the page shows whatever the store holds afterward.
                    on.Click += async (_, _) => { try { await store.SetPref("alertStyle", "banner"); } catch { } ShowState(); };
                    state.Content = on;
                }
                else
                {
                    state.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Get("circle-check", 16, Pal.Emerald), new TextBlock { Text = L.T("onboarding.welcome.notify.on"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.Emerald } } };
                }
            }

            ShowState();
            return new StackPanel { Spacing = 14, Children = { Heading(L.T("onboarding.welcome.notify.title"), L.T("onboarding.welcome.notify.subtitle")), state } };
        }

        Control AppsStep() => new StackPanel { Spacing = 14, Children = { Heading(L.T("onboarding.welcome.apps.title"), L.T("onboarding.welcome.apps.subtitle")), Apps(store, win) } };
        void Render()
        {
            // 0 maps to profile and 1 to notifications; any other value shows the apps page.
            body.Content = step switch { 0 => Profile(), 1 => Notifications(), _ => AppsStep() };
            progress.Children.Clear();
            // Segments up to and including the current step are filled, e.g. step 1 fills the
            // first two of three.
            for (int i = 0; i < 3; i++)
            {
                progress.Children.Add(new Border { Width = 92, Height = 5, CornerRadius = new CornerRadius(3), Background = i <= step ? Pal.Accent : Pal.Gray200 });
            }

            // The counter is 1-based: internal step 1 displays as "2" of "3".
            counter.Text = L.T("onboarding.step", ("step", (step + 1).ToString()), ("total", "3"));
            back.IsVisible = step > 0;
            // Skip and Next both advance on the first two pages. On the last page Skip is hidden
            // and Next becomes the start button.
            skip.IsVisible = step < 2;
            next.Content = step == 2 ? L.T("onboarding.welcome.start") : L.T("common.next");
        }

        back.Click += (_, _) => { step--; Render(); };
        skip.Click += (_, _) => { step++; Render(); };
        // Closing the window is what lets `ShowDialog` below complete.
        next.Click += (_, _) => { if (step == 2) { win.Close(); } else { step++; Render(); } };
        // The first render runs before the layout is assembled, so page one and the button states
        // are ready when the window opens.
        Render();
        DockPanel.SetDock(back, Dock.Left);
        // In the outer `DockPanel` the undocked last child (`body`) fills the space between the
        // header (title and progress) and the footer buttons. The title falls back to "Nook" when
        // no workspace name is known.
        win.Content = new DockPanel { Margin = new Thickness(24), Children = { new StackPanel { [DockPanel.DockProperty] = Dock.Top, Spacing = 14, Margin = new Thickness(0, 0, 0, 18), Children = { new TextBlock { Text = L.T("onboarding.welcome.title", ("workspace", store.Workspace?.Name ?? "Nook")), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis }, new StackPanel { Orientation = Orientation.Horizontal, Children = { progress, counter } } } }, new DockPanel { [DockPanel.DockProperty] = Dock.Bottom, Children = { back, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { skip, next } } } }, body } };
        await win.ShowDialog(parent);
        // Runs after any close, including the window's own close button, so skipping out still
        // marks the welcome as finished.
        await store.FinishWelcome();
    }

    /// <summary>
    /// Shared title-and-subtitle block that opens each welcome page.
    /// </summary>
    internal static Control Heading(string title, string subtitle) => new StackPanel { Spacing = 6, Children = { new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = subtitle, FontSize = 14, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap } } };
}
