/*
 * Opens settings as a modal dialog over the owner's window, with a profile tab (photo, name, time
 * zone, then the account's password, sessions, linked sign-ins, passkeys and two-step sign-in) and
 * a general tab of preferences. Preference rows send each change to store.SetPref through
 * InlineError.Run; buttons with their own notes show success or the exception's message beside
 * them. Both tabs are rebuilt from the store whenever the language or theme changes, and the
 * selected tab is kept. The account's sign-in sections and the mailbox rows load asynchronously
 * after the tab is built and fill in when their data arrives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Settings, in two tabs: "profile" (you, your time zone and your account's sign-in) and
/// "general" (language, appearance, notifications, working hours, mail). Every row writes through
/// the store as soon as it changes; the window is rebuilt in a new language or theme at once.
/// </summary>
public static class SettingsWindow
{
    public static async Task Show(Control owner, Store store, string tab)
    {
        // Without a Window above the owner there is no parent for the dialog, so nothing opens.
        if (TopLevel.GetTopLevel(owner) is not Window parent) return;
        var win = new Window { Width = 760, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface };
        var tabs = new TabControl { Margin = new Thickness(16, 8) };
        // Build replaces both tab items with freshly built pages, so every label is read again
        // through L.T; anything typed but not yet saved is rebuilt from the store.
        void Build()
        {
            win.Title = L.T("common.settings");
            tabs.Items.Clear();
            tabs.Items.Add(new TabItem { Header = L.T("settings.tab.profile"), Content = Page(Profile(win, store)) });
            tabs.Items.Add(new TabItem { Header = L.T("settings.tab.general"), Content = Page(General(win, store)) });
            // Only "general" selects the second tab; any other value opens the profile tab.
            tabs.SelectedIndex = tab == "general" ? 1 : 0;
        }
        // The current selection is written back to tab before rebuilding, so a language or theme
        // change keeps the person on the tab they were viewing.
        void Relabel() { tab = tabs.SelectedIndex == 1 ? "general" : "profile"; Build(); }
        // A new theme repaints it too, as it does the main window.
        void Repaint(object? sender, EventArgs e) { win.Background = Pal.Surface; Relabel(); }
        Build();
        win.Content = tabs;
        // Both handlers are added only after the first build and are removed in the finally once
        // the dialog closes, even if showing it throws, so the static events don't keep calling
        // into a closed window.
        L.Changed += Relabel;
        Application.Current!.ActualThemeVariantChanged += Repaint;
        try { await win.ShowDialog(parent); }
        finally { L.Changed -= Relabel; Application.Current!.ActualThemeVariantChanged -= Repaint; }
    }

    /// <summary>
    /// Every tab body scrolls, with padding around its content.
    /// </summary>
    static Control Page(Control body) => new ScrollViewer { Content = new Border { Padding = new Thickness(8, 12, 16, 24), Child = body } };

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900, Margin = new Thickness(0, 14, 0, 2) };

    static TextBlock Note(string text = "", IBrush? color = null) => new() { Text = text, FontSize = 12, Foreground = color ?? Pal.Gray500, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Labels take a fixed 220 px on the left so the fields line up; the field fills what is left.
    /// </summary>
    static Control Row(string label, Control field) => new DockPanel { Children =
    {
        new TextBlock { [DockPanel.DockProperty] = Dock.Left, Text = label, Width = 220, FontSize = 14, Foreground = Pal.Gray800, VerticalAlignment = VerticalAlignment.Center },
        field,
    } };

    static Button Btn(string text, bool primary = false)
    {
        // Buttons sit at the left of their row instead of stretching.
        var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 6) };
        // Only the primary button is coloured; a plain one keeps the theme's brushes.
        if (primary) { b.Background = Pal.Accent; b.Foreground = Brushes.White; }
        return b;
    }

    /// <summary>A pref as a checkbox; `on` reads it from me.prefs, `value` is what a tick writes.</summary>
    static CheckBox Toggle(Store store, string label, bool on, string key, Func<bool, object?> value)
    {
        // IsChecked is set in the initializer, before the handler is attached, so building the box
        // writes nothing.
        var box = new CheckBox { IsChecked = on, Content = label };
        // Each change writes value(ticked); for example, the message style toggle writes "bubbles"
        // or "compact".
        box.IsCheckedChanged += (_, _) => InlineError.Run(box, store, () => store.SetPref(key, value(box.IsChecked == true)));
        return box;
    }

    /// <summary>A pref as a choice of values; `labels` are shown in the same order.</summary>
    static ComboBox Choice<T>(Store store, string key, T[] values, string[] labels, T current)
    {
        // A current value not among values makes IndexOf return -1, which Math.Max turns into 0,
        // so the first option is shown, e.g. an unknown theme shows "system"; as with Toggle, this
        // initial selection is made before the handler exists.
        var pick = new ComboBox { ItemsSource = labels, SelectedIndex = Math.Max(0, Array.IndexOf(values, current)), MinWidth = 200 };
        pick.SelectionChanged += (_, _) =>
        {
            // A cleared selection (index -1) writes nothing.
            if (pick.SelectedIndex >= 0) InlineError.Run(pick, store, () => store.SetPref(key, values[pick.SelectedIndex]));
        };
        return pick;
    }

    static Control Profile(Window win, Store store)
    {
        var me = store.Me;
        var col = new StackPanel { Spacing = 10 };

        // Photo, name and title.
        var photoError = Note("", Pal.Red);
        // The photo sits in a ContentControl so Shown can swap in a new avatar without rebuilding
        // the row.
        var avatar = new ContentControl { Content = Avatar.Make(store, me, 64) };
        var upload = Btn(me?.AvatarUrl == null ? L.T("onboarding.welcome.profile.photo") : L.T("onboarding.welcome.profile.changePhoto"));
        var remove = Btn(L.T("settings.profile.removePhoto"));
        remove.IsVisible = me?.AvatarUrl != null;
        // Shown reads store.Me again after an upload or removal, updating the photo, the upload
        // button's label and whether remove is offered, and clearing any earlier error.
        void Shown()
        {
            avatar.Content = Avatar.Make(store, store.Me, 64);
            upload.Content = store.Me?.AvatarUrl == null ? L.T("onboarding.welcome.profile.photo") : L.T("onboarding.welcome.profile.changePhoto");
            remove.IsVisible = store.Me?.AvatarUrl != null; photoError.Text = "";
        }
        upload.Click += async (_, _) =>
        {
            var picks = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = [FilePickerFileTypes.ImageAll] });
            // A cancelled picker returns no files and nothing happens.
            if (picks.Count == 0) return;
            var name = picks[0].Name;
            // The content type comes from the lowercased extension, e.g. "Me.PNG" gives
            // "image/png"; any extension other than png, gif or webp is sent as "image/jpeg".
            var type = System.IO.Path.GetExtension(name).ToLowerInvariant() switch { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" };
            // The file stream is disposed when the upload finishes or fails; the view is refreshed
            // only on success.
            try { await using var input = await picks[0].OpenReadAsync(); await store.UploadAvatar(name, input, type); Shown(); }
            catch (Exception ex) { photoError.Text = ex.Message; }
        };
        remove.Click += async (_, _) =>
        {
            try { await store.RemoveAvatar(); Shown(); }
            catch (Exception ex) { photoError.Text = ex.Message; }
        };
        col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { avatar, upload, remove } });
        col.Children.Add(photoError);

        var name = new TextBox { Text = me?.Name ?? "", MinWidth = 300 };
        var title = new TextBox { Text = me?.Title ?? "", MinWidth = 300, PlaceholderText = L.T("sidebar.aboutPlaceholder") };
        var saved = Note();
        var save = Btn(L.T("settings.saveChanges"), true);
        // Name and title are not saved as they are typed, only when this button is pressed; a null
        // box text is sent as "".
        save.Click += async (_, _) =>
        {
            try { await store.UpdateProfile(name.Text ?? "", title.Text ?? ""); saved.Foreground = Pal.Emerald; saved.Text = L.T("settings.savedDot"); }
            catch (Exception ex) { saved.Foreground = Pal.Red; saved.Text = ex.Message; }
        };
        col.Children.Add(Row(L.T("settings.profile.name"), name));
        col.Children.Add(Row(L.T("settings.profile.title"), title));
        col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { save, saved } });

        // Time zone: the device's, or one chosen by hand.
        var zones = Store.TimeZones();
        // The time zone counts as chosen by hand only when the pref says "manual"; otherwise the
        // device's zone is ticked and the list is disabled.
        var manual = me?.Prefs?.TimeZoneMode == "manual";
        var auto = new CheckBox { IsChecked = !manual, Content = L.T("settings.profile.timeZoneAuto", ("zone", Store.DeviceTimeZone)) };
        // Without a saved zone, the list shows the device's zone.
        var zone = new ComboBox { ItemsSource = zones, SelectedItem = me?.TimeZone ?? Store.DeviceTimeZone, IsEnabled = manual, MinWidth = 260 };
        auto.IsCheckedChanged += (_, _) =>
        {
            // The list is disabled before its selection is reset to the device's zone, so the
            // SelectionChanged this causes fails the IsEnabled check below and saves nothing as
            // "manual"; unticking only enables the list, and nothing is saved until a zone is
            // picked.
            zone.IsEnabled = auto.IsChecked != true;
            if (auto.IsChecked == true) { zone.SelectedItem = Store.DeviceTimeZone; InlineError.Run(auto, store, () => store.SetTimeZone("auto", Store.DeviceTimeZone)); }
        };
        zone.SelectionChanged += (_, _) =>
        {
            if (zone.IsEnabled && zone.SelectedItem is string z) InlineError.Run(zone, store, () => store.SetTimeZone("manual", z));
        };
        col.Children.Add(Heading(L.T("settings.profile.timeZone")));
        col.Children.Add(auto);
        col.Children.Add(zone);

        col.Children.Add(Account(win, store));
        return col;
    }

    static Control Account(Window win, Store store)
    {
        var col = new StackPanel { Spacing = 10 };

        // Password.
        col.Children.Add(Heading(L.T("settings.account.password")));
        // Both password boxes mask what is typed.
        var current = new TextBox { PasswordChar = '•', MinWidth = 260 };
        var next = new TextBox { PasswordChar = '•', MinWidth = 260 };
        var pwNote = Note();
        var change = Btn(L.T("settings.account.changePassword"));
        change.Click += async (_, _) =>
        {
            try
            {
                await store.ChangePassword(current.Text ?? "", next.Text ?? "");
                // Both boxes are cleared only after the change succeeds; on failure they keep
                // their text and the note shows the error.
                current.Text = next.Text = "";
                pwNote.Foreground = Pal.Emerald; pwNote.Text = L.T("settings.savedDot");
            }
            catch (Exception ex) { pwNote.Foreground = Pal.Red; pwNote.Text = ex.Message; }
        };
        col.Children.Add(Row(L.T("settings.account.currentPassword"), current));
        col.Children.Add(Row(L.T("settings.account.newPassword"), next));
        col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { change, pwNote } });

        // Other devices.
        var othersNote = Note();
        var others = Btn(L.T("settings.account.signOutOthers"));
        others.Click += async (_, _) =>
        {
            // The note shows whatever text SignOutOthers returns.
            try { othersNote.Foreground = Pal.Gray500; othersNote.Text = await store.SignOutOthers(); }
            catch (Exception ex) { othersNote.Foreground = Pal.Red; othersNote.Text = ex.Message; }
        };
        col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { others, othersNote } });

        // Linked sign-in methods and passkeys, loaded once the tab is built.
        col.Children.Add(Heading(L.T("settings.account.identities")));
        var identities = new StackPanel { Spacing = 6 };
        col.Children.Add(identities);
        col.Children.Add(Heading(L.T("settings.account.passkeys")));
        var passkeys = new StackPanel { Spacing = 6 };
        col.Children.Add(passkeys);
        // A null result shows the can't-load note instead of the list; after an unlink the section
        // reloads itself from the store.
        async Task LoadIdentities()
        {
            identities.Children.Clear();
            if (await store.Identities() is not { } list) { identities.Children.Add(Note(L.T("settings.account.cantLoad"))); return; }
            if (list.Identities.Count == 0) identities.Children.Add(Note(L.T("settings.account.noIdentities")));
            foreach (var id in list.Identities)
            {
                var unlink = Btn(L.T("settings.account.unlink"));
                var provider = id.Provider;
                unlink.Click += (_, _) => InlineError.Run(unlink, store, async () => { await store.Unlink(provider); await LoadIdentities(); });
                identities.Children.Add(Row($"{id.Provider} · {id.Email}", unlink));
            }
        }
        // Each remove deletes that passkey by its id and then rebuilds the section from a fresh
        // list.
        async Task LoadPasskeys()
        {
            passkeys.Children.Clear();
            var list = await store.Passkeys();
            if (list.Count == 0) passkeys.Children.Add(Note(L.T("settings.account.noPasskeys")));
            foreach (var key in list)
            {
                var drop = Btn(L.T("common.remove"));
                var id = key.Id;
                drop.Click += (_, _) => InlineError.Run(drop, store, async () => { await store.RemovePasskey(id); await LoadPasskeys(); });
                passkeys.Children.Add(Row(key.Name, drop));
            }
        }
        // Both loads start without being awaited; the tab is returned at once and the sections
        // fill in when the data arrives.
        Dialogs.Safe(store, LoadIdentities);
        Dialogs.Safe(store, LoadPasskeys);

        // Two-step sign-in: set up and turn on, or turn off and make new backup codes.
        col.Children.Add(Heading(L.T("settings.twoStep.title")));
        var twoStep = new StackPanel { Spacing = 8 };
        col.Children.Add(twoStep);
        // The section has three states: on (code box with turn off and new backup codes), off
        // (setup button), and mid-setup, which inserts the scan hint, QR, secret and enable row.
        async Task LoadTwoStep()
        {
            twoStep.Children.Clear();
            var status = await store.TwoStepStatus();
            var code = new TextBox { Width = 160, PlaceholderText = L.T("settings.twoStep.code") };
            var note = Note();
            // Failures in any state are written to the same red note at the bottom of the section.
            void Failed(Exception ex) { note.Foreground = Pal.Red; note.Text = ex.Message; }
            // Codes replaces the whole section with the new backup codes; Done reloads it from the
            // server's status.
            void Codes(List<string> codes)
            {
                twoStep.Children.Clear();
                twoStep.Children.Add(Note(L.T("settings.twoStep.backupHint")));
                twoStep.Children.Add(new SelectableTextBlock { Text = string.Join("\n", codes), FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"), FontSize = 14 });
                var done = Btn(L.T("common.done"));
                done.Click += (_, _) => Dialogs.Safe(store, LoadTwoStep);
                twoStep.Children.Add(done);
            }
            // A null status is treated as off, so setup is offered.
            if (status?.Enabled == true)
            {
                twoStep.Children.Add(Note(L.T("settings.twoStep.on", ("count", status.BackupLeft))));
                var off = Btn(L.T("settings.twoStep.disable"));
                var fresh = Btn(L.T("settings.twoStep.newCodes"));
                // Both actions send the code typed in the box; turning off reloads the section,
                // new codes switch to the codes view.
                off.Click += async (_, _) => { try { await store.TwoStepDisable(code.Text ?? ""); await LoadTwoStep(); } catch (Exception ex) { Failed(ex); } };
                fresh.Click += async (_, _) => { try { Codes(await store.TwoStepNewBackupCodes(code.Text ?? "")); } catch (Exception ex) { Failed(ex); } };
                twoStep.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { code, off, fresh } });
                twoStep.Children.Add(note);
                return;
            }
            twoStep.Children.Add(Note(L.T("settings.twoStep.off")));
            var setup = Btn(L.T("settings.twoStep.setup"), true);
            setup.Click += async (_, _) =>
            {
                TwoStepSetup s;
                // If setup fails, the setup button stays so it can be tried again.
                try { s = await store.TwoStepSetup(); } catch (Exception ex) { Failed(ex); return; }
                // Before insertion the children are the off note, setup button and error note;
                // removing setup and inserting at 1 to 4 gives off note, scan hint, QR, secret,
                // code row, error note, so the error note stays last.
                twoStep.Children.Remove(setup);
                twoStep.Children.Insert(1, Note(L.T("settings.twoStep.scan")));
                twoStep.Children.Insert(2, Qr(s.Qr));
                twoStep.Children.Insert(3, new SelectableTextBlock { Text = s.Secret, FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace") });
                var on = Btn(L.T("settings.twoStep.enable"), true);
                on.Click += async (_, _) => { try { Codes(await store.TwoStepEnable(code.Text ?? "")); } catch (Exception ex) { Failed(ex); } };
                twoStep.Children.Insert(4, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { code, on } });
            };
            twoStep.Children.Add(setup);
            twoStep.Children.Add(note);
        }
        Dialogs.Safe(store, LoadTwoStep);
        return col;
    }

    /// <summary>The QR matrix ('1' = dark) with a two-cell quiet margin, on white.</summary>
    static Control Qr(QrCode qr)
    {
        // The side is split into Size + 4 cells to leave two blank cells on each side, e.g. Size
        // 21 gives 180 / 25 = 7.2 px per cell.
        const double side = 180;
        var cell = side / (qr.Size + 4);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
            for (int r = 0; r < qr.Rows.Count; r++)
                for (int c = 0; c < qr.Rows[r].Length; c++)
                    if (qr.Rows[r][c] == '1')
                    {
                        // Each dark cell is one closed square offset by the two-cell margin, e.g.
                        // row 0, column 0 runs from (14.4, 14.4) to (21.6, 21.6) at 7.2 px cells.
                        g.BeginFigure(new Point((c + 2) * cell, (r + 2) * cell), true);
                        g.LineTo(new Point((c + 3) * cell, (r + 2) * cell));
                        g.LineTo(new Point((c + 3) * cell, (r + 3) * cell));
                        g.LineTo(new Point((c + 2) * cell, (r + 3) * cell));
                        g.EndFigure(true);
                    }
        // The white background supplies the light cells and the quiet margin; only dark cells are
        // drawn.
        return new Border { Width = side, Height = side, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Avalonia.Controls.Shapes.Path { Data = geometry, Fill = Brushes.Black } };
    }

    static Control General(Window win, Store store)
    {
        // Prefs may be null, so each row below falls back to its own default.
        var p = store.Me?.Prefs;
        var col = new StackPanel { Spacing = 10 };

        // Language: switched here at once (and remembered on this computer), then saved with me.
        col.Children.Add(Row(L.T("settings.language.label"), LanguageMenu.Create(L.Pref, code =>
        {
            // The language switches locally first and is then saved to the store, so the window
            // relabels even if saving fails.
            L.SetPref(code);
            Dialogs.Safe(store, () => store.SetPref("language", code));
        })));

        col.Children.Add(Heading(L.T("settings.general.appearance")));
        col.Children.Add(Row(L.T("settings.general.theme"), Choice(store, "theme", ["system", "light", "dark"],
            [L.T("settings.general.themeSystem"), L.T("settings.general.themeLight"), L.T("settings.general.themeDark")], p?.Theme ?? "system")));
        col.Children.Add(Row(L.T("settings.general.clock"), Choice(store, "clock", ["24", "12"],
            [L.T("settings.general.clock24"), L.T("settings.general.clock12")], p?.Clock == "12" ? "12" : "24")));
        // With no saved style, bubbles count as on; unticking writes "compact".
        col.Children.Add(Toggle(store, L.T("settings.general.bubbles"), (p?.MessageStyle ?? "bubbles") == "bubbles", "messageStyle", on => on ? "bubbles" : "compact"));
        // Split alignment is on only when saved as "split"; unticking writes null.
        col.Children.Add(Toggle(store, L.T("settings.general.split"), p?.Alignment == "split", "alignment", on => on ? "split" : null));
        var days = L.Culture.DateTimeFormat.DayNames;
        // The values are DayNames indexes, where 0 is Sunday: 1 is Monday, 0 Sunday and 6
        // Saturday, with Monday when unset.
        col.Children.Add(Row(L.T("settings.general.weekStart"), Choice(store, "weekStart", [1, 0, 6], [days[1], days[0], days[6]], p?.WeekStart ?? 1)));

        col.Children.Add(Heading(L.T("settings.notify.title")));
        // Notify-all is off unless saved as true; the other notification toggles are on unless
        // saved as false.
        col.Children.Add(Toggle(store, L.T("settings.notify.all"), p?.NotifyAll == true, "notifyAll", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.dm"), p?.NotifyDm != false, "notifyDm", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.mention"), p?.NotifyMention != false, "notifyMention", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.channel"), p?.NotifyChannel != false, "notifyChannel", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.threads"), p?.NotifyThreads != false, "notifyThreads", on => on));
        // Banners are on unless the style is "badge"; the toggle writes "banner" or "badge".
        col.Children.Add(Toggle(store, L.T("settings.notify.banners"), p?.AlertStyle != "badge", "alertStyle", on => on ? "banner" : "badge"));
        col.Children.Add(Toggle(store, L.T("settings.notify.details"), p?.BannerDetails != false, "bannerDetails", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.sound"), p?.Sound != false, "sound", on => on));
        col.Children.Add(Toggle(store, L.T("settings.notify.muteInCalls"), p?.MuteInCalls != false, "muteInCalls", on => on));

        col.Children.Add(Heading(L.T("settings.workingHours.title")));
        // Without saved hours the editor starts from WorkingHours.Standard; week start matches the
        // choice above.
        col.Children.Add(WorkingHoursUi.Editor(store.MyWorkingHours ?? WorkingHours.Standard, store.SaveMyWorkingHours, store.Report,
            zone: store.MyZone, weekStart: p?.WeekStart ?? 1));

        col.Children.Add(Heading(L.T("settings.mail.title")));
        col.Children.Add(Toggle(store, L.T("settings.mail.light"), p?.EmailsLight != false, "emailsLight", on => on));
        // External images are on only when saved as "always"; unticking writes null.
        col.Children.Add(Toggle(store, L.T("settings.mail.images"), p?.ExternalImages == "always", "externalImages", on => on ? "always" : null));
        // A null value means off, which is the first label.
        col.Children.Add(Row(L.T("settings.mail.autoCopy"), Choice<string?>(store, "autoCopy", [null, "cc", "bcc"],
            [L.T("settings.mail.autoCopyOff"), "Cc", "Bcc"], p?.AutoCopy)));
        // A saved delay outside these five values falls back to the first option, off.
        col.Children.Add(Row(L.T("settings.mail.undoSend"), Choice<int?>(store, "undoSend", [0, 5, 10, 20, 30],
            [L.T("settings.mail.undoOff"), "5 s", "10 s", "20 s", "30 s"], p?.UndoSend ?? 0)));
        // A design starts the mailbox's signature, which its own settings then edit and save.
        var mailboxes = new StackPanel { Spacing = 6 };
        col.Children.Add(mailboxes);
        // If the mailboxes can't be loaded, the section stays empty and no error is shown.
        Dialogs.Safe(store, async () =>
        {
            List<MailAccount> accounts;
            try { accounts = await store.MailAccounts(); } catch { return; }
            foreach (var a in accounts)
            {
                var design = Btn(L.T("settings.email.startFromDesign"));
                design.Click += async (_, _) =>
                {
                    // A cancelled design gives null and nothing more opens; a chosen design's HTML
                    // is handed to that mailbox's settings.
                    if (await SignatureDesigns.Show(win, store, a.Email) is { } html) await Mailboxes.Settings(win, store, a, html);
                };
                mailboxes.Children.Add(Row(a.Email, design));
            }
            // Each mailbox's rules, under its address where there are several.
            foreach (var a in accounts) mailboxes.Children.Add(MailRules.Box(win, store, a, accounts.Count > 1));
        });

        col.Children.Add(Heading(L.T("settings.replies.title")));
        // Saved replies end the general tab.
        col.Children.Add(SavedReplies.Editor(store));
        return col;
    }
}
