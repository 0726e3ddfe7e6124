/*
 * Runs a modal signature designer: a form on the left edits one shared details dictionary, and the
 * right side shows a chip per design with a live preview of the chosen one. Each edit writes the
 * dictionary to a JSON file under the application data folder and restarts a 350 ms timer. When
 * the timer fires, the details go to the store, which returns the designs, the option lists and
 * the defaults. The first successful preview fills blank fields from those defaults and rebuilds
 * the form before fetching again. Show returns the HTML of the design taken with the use button,
 * or null when the window is closed any other way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// Signature designs: Nook generates a handful of signature layouts from one
/// set of details and shows each live in the built-in email renderer, so
/// people see working designs rather than raw HTML.
/// </summary>
public static class SignatureDesigns
{
    // Details and every option are remembered, so reopening the dialog picks
    // up where it was left rather than starting from scratch.
    private static readonly string SavedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook",
        "signature-details.json");

    /// <summary>
    /// Completes only when the dialog closes, because it awaits ShowDialog. The email argument
    /// always replaces any saved email, and Save never writes that key.
    /// </summary>
    public static async Task<string?> Show(Window owner, Store store, string email)
    {
        // Stays null unless the use button sets it just before closing.
        string? result = null;
        var win = new Window
        {
            Title = L.T("mail.templates.title"),
            Width = 1040,
            Height = 700,
            MinWidth = 760,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface,
        };
        // Debounce timer: each edit restarts it, so the store is asked only after 350 ms with no
        // further edits. For example, five keystrokes 100 ms apart give one request, 350 ms after
        // the last.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // f is the state shared by every closure below. It holds strings from text boxes, bools
        // from checkboxes and a nested map for socials, plus JsonElement values for keys restored
        // from disk until an edit overwrites them.
        var f = Load();
        f["email"] = email;
        // True until the first preview has been used to fill blanks from its defaults.
        bool first = true;
        // Latest preview from the store; null until a fetch succeeds, and the form and design list
        // fall back to placeholders while it is null.
        SignaturePreview? data = null;
        // Index into data.Templates; a refresh does not reset it, so every read goes through
        // ElementAtOrDefault in case the new list is shorter.
        int picked = 0;

        // -- Editor (left) ------------------------------------------------
        var form = new StackPanel { Spacing = 10, Margin = new Thickness(20) };

        // -- Output (right) -----------------------------------------------
        var designs = new WrapPanel();
        var previewHolder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(20, 0, 20, 20),
        };
        var error = new TextBlock
        {
            Foreground = Pal.Red,
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(20, 0),
        };
        var designName = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Pal.Gray500,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var use = new Button
        {
            Content = L.T("mail.templates.useDesign"),
            Background = Pal.Accent,
            Foreground = Brushes.White,
            IsEnabled = false,
        };
        // Does nothing when picked no longer names a design; otherwise records that design's HTML
        // and closes the window.
        use.Click += (_, _) =>
        {
            var d = data?.Templates.ElementAtOrDefault(picked);
            if (d is not null) { result = d.Html; win.Close(); }
        };
        // DispatcherTimer ticks on the UI thread, so Refresh can touch controls directly.
        timer.Tick += (_, _) => Refresh();

        // Rebuilds all chips from scratch and highlights the one at picked. A chip click sets
        // picked and calls this again, which also swaps the preview.
        void RenderDesigns()
        {
            designs.Children.Clear();
            if (data is null)
            {
                return;
            }
            for (int i = 0; i < data.Templates.Count; i++)
            {
                // Copies the loop variable so each chip's handler keeps its own index rather than
                // the value the loop ends on.
                int idx = i;
                bool on = i == picked;
                var chip = new Button
                {
                    Content = data.Templates[i].Name,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 5),
                    CornerRadius = new CornerRadius(14),
                    Background = on ? Pal.AccentSoft : Brushes.Transparent,
                    BorderBrush = on ? Pal.Accent : Pal.Gray200,
                    BorderThickness = new Thickness(1),
                    Foreground = on ? Pal.AccentText : Pal.Gray700,
                    FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
                };
                chip.Click += (_, _) => { picked = idx; RenderDesigns(); };
                designs.Children.Add(chip);
            }

            // If picked is past the end, for example 3 when two designs came back, the name, use
            // button and preview keep their previous state.
            var d = data.Templates.ElementAtOrDefault(picked);
            if (d is null)
            {
                return;
            }
            designName.Text = d.Name;
            use.IsEnabled = true;

            Control inner;
            // Without an embeddable web view, the preview falls back to plain text from
            // Mailboxes.SignatureText in a selectable block, drawn dark on the white holder.
            if (!EmailWeb.CanEmbed)
            {
                inner = new ScrollViewer
                {
                    Content = new SelectableTextBlock
                    {
                        Text = Mailboxes.SignatureText(d.Html),
                        Foreground = new SolidColorBrush(Color.Parse("#111827")),
                        Margin = new Thickness(14),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                };
            }
            else
            {
                inner = EmailWeb.View(EmailWeb.Document(d.Html, true, false));
            }
            previewHolder.Child = inner;
        }

        // Called both from the timer and directly. Any exception from the store is caught and
        // shown in the error line rather than escaping the async void. The timer is stopped first
        // so a pending tick cannot start a second request.
        async void Refresh()
        {
            timer.Stop();
            try
            {
                // Sends the whole dictionary, including email and any values still held as
                // JsonElement.
                var preview = await store.SignaturePreview(f);
                data = preview;
                error.IsVisible = false;

                // First load pre-fills blanks from the preview's defaults.
                if (first)
                {
                    first = false;
                    // Only blank text keys take defaults. Txt counts a missing, non-string or
                    // empty value as blank, so saved or typed values win.
                    if (Txt("name").Length == 0) f["name"] = preview.Defaults.Name;
                    if (Txt("jobTitle").Length == 0) f["jobTitle"] = preview.Defaults.JobTitle;
                    if (Txt("company").Length == 0) f["company"] = preview.Defaults.Company;
                    if (Txt("accent").Length == 0) f["accent"] = preview.Defaults.Accent;
                    // Turns the photo off whenever the preview reports none, even if true was
                    // saved.
                    if (!preview.Defaults.HasPhoto) f["usePhoto"] = false;
                    // The form is rebuilt now that pronoun and social options and the defaults are
                    // known, then a second fetch runs with the filled values and, with first now
                    // false, renders the designs. These filled values reach the file only on the
                    // next edit, since Save is not called here.
                    RenderForm();
                    Refresh();
                    return;
                }
                RenderDesigns();
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                error.IsVisible = true;
            }
        }

        // Saves on every edit, then stops and starts the timer, which resets the 350 ms wait.
        void RequestRefresh()
        {
            Save(f);
            timer.Stop();
            timer.Start();
        }

        // Reads text whether it came from the form as a string or from disk as a JSON string;
        // numbers, null and anything else read as empty.
        string Txt(string k) => f.TryGetValue(k, out var v)
            ? v switch
            {
                string s => s,
                JsonElement { ValueKind: JsonValueKind.String } j => j.GetString() ?? "",
                _ => "",
            }
            : "";

        /// <summary>Reads a checkbox the way the form saves it: a real
        /// boolean, or whatever JSON turned it back into on reload.</summary>
        bool Flag(string k, bool d) =>
            !f.TryGetValue(k, out var v) ? d : v switch
            {
                bool b => b,
                JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } j => j.GetBoolean(),
                _ => d,
            };

        /// <summary>The social map, normalised so a reloaded one (which
        /// round-trips through JSON as an element) can be read and written
        /// like the first.</summary>
        Dictionary<string, object?> Socials()
        {
            // Once converted, the map stored in f is the live one: the social text boxes mutate it
            // in place and Save serialises it.
            if (f.TryGetValue("socials", out var v) && v is Dictionary<string, object?> d)
            {
                return d;
            }

            var fresh = new Dictionary<string, object?>();
            // A missing key or a value that is not a JSON object yields an empty map, which is
            // then stored in f.
            if (v is JsonElement el && el.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in el.EnumerateObject())
                {
                    fresh[p.Name] = p.Value.GetString();
                }
            }
            f["socials"] = fresh;
            return fresh;
        }

        // Text is set in the initializer before the handler is attached, so filling the box does
        // not save or refresh. Each keystroke stores the raw text, or empty when null.
        Control Field(string label, string key, string placeholder = "")
        {
            var t = new TextBox { Text = Txt(key), PlaceholderText = placeholder };
            t.TextChanged += (_, _) => { f[key] = t.Text ?? ""; RequestRefresh(); };
            return new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
                    t,
                },
            };
        }

        // With no value function the key stores a plain bool; otherwise the function maps the
        // checked state. As with text fields, the initial state is set before the handler exists.
        Control Check(string label, string key, bool d, bool enabled = true, Func<bool, object?>? value = null)
        {
            var c = new CheckBox { Content = label, IsChecked = Flag(key, d), IsEnabled = enabled };
            c.IsCheckedChanged += (_, _) =>
            {
                f[key] = value is null ? c.IsChecked == true : value(c.IsChecked == true);
                RequestRefresh();
            };
            return c;
        }

        // Discards and recreates every form control from f. Before the first preview the pronoun
        // list is one empty entry and no social boxes appear.
        void RenderForm()
        {
            form.Children.Clear();
            form.Children.Add(Field(L.T("mail.templates.fullName"), "name"));

            // "(don't show)" rather than a bare empty entry.
            var pronouns = data?.Options.Pronouns ?? [""];
            // A saved pronoun not in the list gives IndexOf -1, which Math.Max turns into the
            // first entry. The list shows the don't-show label for empty entries, but f stores the
            // underlying value.
            var pr = new ComboBox
            {
                ItemsSource = pronouns.Select(p => p.Length == 0 ? L.T("mail.templates.dontShow") : p).ToList(),
                SelectedIndex = Math.Max(0, pronouns.IndexOf(Txt("pronouns"))),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            };
            pr.SelectionChanged += (_, _) =>
            {
                // A cleared selection gives index -1, which ElementAtOrDefault turns into null and
                // so an empty pronoun.
                f["pronouns"] = pronouns.ElementAtOrDefault(pr.SelectedIndex) ?? "";
                RequestRefresh();
            };
            form.Children.Add(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = L.T("mail.templates.pronouns"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
                    pr,
                },
            });

            form.Children.Add(Field(L.T("mail.templates.jobTitle"), "jobTitle", L.T("mail.templates.jobTitlePlaceholder")));
            form.Children.Add(Field(L.T("mail.templates.company"), "company"));
            form.Children.Add(Field(L.T("common.email"), "email"));
            form.Children.Add(Field(L.T("mail.templates.phone"), "phone", "+44 20 7946 0000"));
            form.Children.Add(Field(L.T("mail.templates.mobile"), "mobile"));
            form.Children.Add(Field(L.T("mail.templates.website"), "website", "yourbrand.example"));
            form.Children.Add(Field(L.T("mail.templates.shop"), "shop", "shop.yourbrand.example"));
            form.Children.Add(Field(L.T("mail.templates.address"), "address"));

            form.Children.Add(new TextBlock
            {
                Text = L.T("mail.templates.socialProfiles"),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = Pal.Gray800,
                Margin = new Thickness(0, 4, 0, 0),
            });
            form.Children.Add(new TextBlock
            {
                Text = L.T("mail.templates.socialHint"),
                FontSize = 12,
                Foreground = Pal.Gray500,
                TextWrapping = TextWrapping.Wrap,
            });
            // Fetched once so every social text box closes over the same map object that f holds.
            var socials = Socials();
            foreach (var s in data?.Options.Socials ?? [])
            {
                var t = new TextBox
                {
                    Text = socials.GetValueOrDefault(s.Id) as string ?? "",
                    PlaceholderText = s.Name,
                };
                // Keyed by the option's Id, while its Name serves only as label and placeholder.
                t.TextChanged += (_, _) => { socials[s.Id] = t.Text ?? ""; RequestRefresh(); };
                form.Children.Add(new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = s.Name, FontSize = 12, Foreground = Pal.Gray600 },
                        t,
                    },
                });
            }

            // True while data is null, so before the first preview the box is enabled with the
            // normal label; only a preview reporting no photo disables it and switches to the
            // missing-photo label.
            bool?     hasPhoto = data?.Defaults.HasPhoto ?? true;
            form.Children.Add(Check(data is not null && hasPhoto == false ? L.T("mail.templates.profilePhotoMissing") : L.T("mail.templates.profilePhoto"),
                "usePhoto", d: true, enabled: hasPhoto ?? true));
            // Unchecked by default, and disabled only when the preview reports no logo.
            form.Children.Add(Check(L.T("mail.templates.workspaceLogo"), "useLogo", false, data?.Defaults.HasLogo ?? true));

            // Social icons are brand colours by default; turning this on
            // renders every one in grey instead.
            var grey = new CheckBox
        {
            Content = L.T("mail.templates.greyIcons"),
            IsChecked = Txt("iconStyle") == "mono",
        };
            // Stores "mono" or "brand"; Load starts from "brand", and only "mono" ticks the box on
            // reload.
            grey.IsCheckedChanged += (_, _) => { f["iconStyle"] = grey.IsChecked == true ? "mono" : "brand"; RequestRefresh(); };
            form.Children.Add(grey);

            // Accent: a hex plus a few one-click swatches.
            var hex = new TextBox { Text = Txt("accent"), Width = 100, PlaceholderText = "#5b4bdb" };
            hex.TextChanged += (_, _) =>
            {
                // Only a full six-digit hex is stored, so a partial entry such as "#5b4" keeps the
                // previous accent in f and starts no refresh.
                if (Regex.IsMatch(hex.Text ?? "", @"^#[0-9a-fA-F]{6}$"))
                {
                    f["accent"] = hex.Text;
                    RequestRefresh();
                }
            };
            var swatches = new WrapPanel();
            foreach (var c in new[] { "#5b4bdb", "#2563eb", "#0891b2", "#059669", "#65a30d",
                                      "#d97706", "#dc2626", "#db2777", "#7c3aed", "#475569", "#111827" })
            {
                var sw = new Button
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = new SolidColorBrush(Color.Parse(c)),
                    Margin = new Thickness(0, 0, 6, 6),
                    BorderThickness = new Thickness(0),
                };
                ToolTip.SetTip(sw, L.T("calendar.colourValue", ("colour", c)));
                // Sets the text box rather than f, so a swatch goes through the same validation
                // and save as typed input.
                sw.Click += (_, _) => hex.Text = c;
                swatches.Children.Add(sw);
            }
            form.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { new TextBlock { Text = L.T("mail.templates.colour"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = Pal.Gray800 }, hex },
                    },
                    swatches,
                },
            });
        }

        // -- Layout -------------------------------------------------------

        var save = new Button { Content = L.T("common.close"), IsCancel = true };
        // IsCancel lets Escape trigger this too; closing this way leaves result null.
        save.Click += (_, _) => win.Close();

        var toolbar = new DockPanel { Margin = new Thickness(20, 14) };
        DockPanel.SetDock(save, Dock.Right);
        toolbar.Children.Add(save);
        toolbar.Children.Add(new TextBlock
        {
            Text = L.T("mail.templates.title"),
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Pal.Gray900,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var picker = new DockPanel { Margin = new Thickness(20, 0, 20, 10) };
        DockPanel.SetDock(use, Dock.Right);
        picker.Children.Add(use);
        picker.Children.Add(designName);

        var singleRight = new DockPanel();
        var rightHead = new StackPanel
        {
            Children =
        {
            new Border { Padding = new Thickness(20, 16, 20, 4), Child = designs },
            error,
            picker,
        },
        };
        DockPanel.SetDock(rightHead, Dock.Top);
        singleRight.Children.Add(rightHead);
        // Placeholder until the first RenderDesigns replaces the holder's child with a preview.
        previewHolder.Child = new TextBlock
        {
            Text = L.T("mail.templates.loading"),
            Foreground = Pal.Gray400,
            Margin = new Thickness(14),
        };
        singleRight.Children.Add(previewHolder);

        // The form column is fixed at 300 pixels; the preview side takes the remaining width.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*") };
        split.Children.Add(new Border
        {
            Background = Pal.Gray50,
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = form },
        });
        Grid.SetColumn(singleRight, 1);
        split.Children.Add(singleRight);

        var root = new DockPanel();
        // Docked to the top with a bottom border, holding the title and the close button.
        var footer = new Border
        {
            BorderBrush = Pal.Gray200,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = toolbar,
        };
        DockPanel.SetDock(footer, Dock.Top);
        root.Children.Add(footer);
        root.Children.Add(split);
        win.Content = root;

        // The form is first built from saved values and fallbacks. Refresh then starts the first
        // fetch, and its await lets the dialog open while the request runs.
        RenderForm();
        Refresh();
        await win.ShowDialog(owner);
        // Stops any pending tick so no fetch starts after the dialog has closed.
        timer.Stop();
        return result;
    }

    /// <summary>
    /// Starts from built-in defaults, then overlays every key from the saved file as a JsonElement.
    /// A missing, unreadable or malformed file leaves the defaults. A saved socials object replaces
    /// the empty map until Socials() converts it back.
    /// </summary>
    private static Dictionary<string, object?> Load()
    {
        var d = new Dictionary<string, object?>
        {
            ["socials"] = new Dictionary<string, object?>(),
            ["usePhoto"] = true,
            ["useLogo"] = false,
            ["iconStyle"] = "brand",
        };
        try
        {
            if (File.Exists(SavedFile) &&
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SavedFile)) is { } saved)
            {
                foreach (var (k, v) in saved)
                {
                    d[k] = v;
                }
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Overwrites the whole file with every key except email; any failure is ignored so editing
    /// carries on.
    /// </summary>
    private static void Save(Dictionary<string, object?> f)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedFile)!);
            File.WriteAllText(SavedFile, JsonSerializer.Serialize(
                f.Where(kv => kv.Key != "email").ToDictionary(kv => kv.Key, kv => kv.Value)));
        }
        catch { }
    }
}
