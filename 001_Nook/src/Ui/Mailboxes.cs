/*
 * Builds the Avalonia windows for managing mail accounts kept by a Store: a dialog listing
 * connected mailboxes, a per-account settings dialog, a disconnect confirmation and a picker for
 * adding a mailbox. Show keeps one list panel that its local Reload refills from
 * store.MailAccounts, and Reload runs again after every action taken from a row or the connect
 * button, followed by the caller's changed callback. Connect loads the provider presets once, then
 * swaps the contents of a single window between Pick (the provider grid) and Configure (the
 * sign-in and/or password form). Badge and SignInButton supply the provider marks used by both the
 * list and the picker. SignatureText turns an HTML signature into plain text.
 */
namespace Nook.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Nook.Core;

// The mailbox-provider picker and the small "connected mailboxes" / "mailbox settings"
// windows it is reached from.
public static class Mailboxes {
  /// <summary>
  /// Letter tiles for providers without artwork. Badge checks this table only after its artwork
  /// list, so an id in both would get the image. Lookups use the dictionary's default comparer, so
  /// they are case-sensitive.
  /// </summary>
  static readonly Dictionary<string, (string Color, string Letter)> Letters = new() {
    ["fastmail"] = ("#0067B9", "F"),
    ["migadu"] = ("#1F2937", "M"),
    ["yahoo"] = ("#6001D2", "Y"),
  };

  // The brand mark tile, shared by the wizard and the connected list. Providers with artwork
  // come as PNGs on a white tile; a few get a coloured letter tile; anything else an envelope.
  public static Control Badge(string id, double size = 32) {
    // Ids with a bundled PNG. Contains is an exact, case-sensitive match, so "Google" would fall
    // through to the letter or envelope tile.
    string[] marked = ["google", "icloud", "zoho", "microsoft"];
    if (marked.Contains(id)) {
      // The glyph is a share of the tile. At the default size 32, most marks are 32 × 0.58 ≈ 18.6
      // px, while "zoho" gets 32 × 0.86 ≈ 27.5 px.
      var glyph = size * (id == "zoho" ? 0.86 : 0.58);
      // A new Bitmap is decoded from the app's resources on every call; nothing is cached between
      // badges.
      return new Border {
        Width = size, Height = size,
        CornerRadius = new CornerRadius(size * 0.22),
        Background = Brushes.White,
        BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
        Child = new Image {
          Width = glyph, Height = glyph,
          Source = new Bitmap(AssetLoader.Open(new Uri($"avares://Nook/Assets/Providers/{id}.png"))),
        },
      };
    }

    // Letter tile: the colour string from Letters is parsed, and the white letter is 45% of the
    // tile, e.g. 14.4 at size 32.
    if (Letters.TryGetValue(id, out var b)) {
      return new Border {
        Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.22),
        Background = new SolidColorBrush(Color.Parse(b.Color)),
        Child = new TextBlock {
          Text = b.Letter, Foreground = Brushes.White, FontWeight = FontWeight.Bold,
          FontSize = size * 0.45,
          HorizontalAlignment = HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center,
        },
      };
    }
    // Fallback for every other id, including an empty one: no background, just the envelope
    // character in gray at half the tile size.
    return new Border {
      Width = size, Height = size,
      Child = new TextBlock {
        Text = "✉", FontSize = size * 0.5, Foreground = Pal.Gray500,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
      },
    };
  }

  // A branded sign-in button: the provider's mark, then the caption; light or dark to suit the
  // theme. The caption's TextBlock is handed back so later steps can swap just the words.
  public static Button SignInButton(string id, string text, out TextBlock label) {
    // The theme is read once, when the button is built, so the colours don't follow a later theme
    // switch.
    var dark = Pal.Dark;
    label = new TextBlock {
      Text = text, FontSize = 15, FontWeight = FontWeight.Medium,
      Foreground = new SolidColorBrush(Color.Parse(dark ? "#E3E3E3" : "#1F1F1F")),
      VerticalAlignment = VerticalAlignment.Center,
    };
    // As in Badge, "zoho" gets a larger mark, here in fixed pixels: 24 instead of 18.
    var glyph = id == "zoho" ? 24 : 18;
    var mark = new Image {
      Width = glyph, Height = glyph,
      VerticalAlignment = VerticalAlignment.Center,
      Source = new Bitmap(AssetLoader.Open(new Uri($"avares://Nook/Assets/Providers/{id}.png"))),
    };
    // Height is fixed at 42 px; width is left to the caller, and Configure stretches it across the
    // form.
    return new Button {
      Height = 42, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 0),
      Background = new SolidColorBrush(Color.Parse(dark ? "#131314" : "#FFFFFF")),
      BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#8E918F" : "#747775")),
      BorderThickness = new Thickness(1),
      HorizontalContentAlignment = HorizontalAlignment.Center,
      VerticalContentAlignment = VerticalAlignment.Center,
      Content = new StackPanel {
        Orientation = Orientation.Horizontal, Spacing = 10,
        Children = { mark, label },
      },
    };
  }

  /// <summary>
  /// Opens the connected-mailboxes dialog over the owner's window and completes when it closes.
  /// changed is invoked after each flow that may have altered the accounts.
  /// </summary>
  public static async Task Show(Control owner, Store store, Action changed) {
    var win = new Window {
      Title = L.T("mail.mailboxes.title"), Width = 580, Height = 560,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
    };
    // list holds one card per account and is rebuilt wholesale by Reload; err is shared by the
    // load and by every row action.
    StackPanel list = new() { Spacing = 10 };
    var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
    // Reload clears the list before awaiting, so the list is empty while the request runs. On
    // failure it stays empty, and the message shows in err instead of the no-mailboxes line.
    async Task Reload() {
      list.Children.Clear();
      List<MailAccount> accounts;
      try { accounts = await store.MailAccounts(); err.IsVisible = false; }
      catch (Exception e) { err.Text = e.Message; err.IsVisible = true; return; }
      // With zero accounts only the placeholder line is added, because the loop below adds
      // nothing.
      if (accounts.Count == 0)
        list.Children.Add(new TextBlock { Text = L.T("mail.mailboxes.none"), Foreground = Pal.Gray600 });
      foreach (var a in accounts) list.Children.Add(Row(a));
    }
    // One connected mailbox: its mark, address and sign-in kind, with settings, password
    // replacement (password accounts only) and disconnect.
    Control Row(MailAccount a) {
      // Right-docked children stack from the right edge inward in the order added (trash,
      // settings, then new password). The badge docks left, and the text stack, added last, fills
      // what remains.
      var head = new DockPanel();
      var remove = new Button {
        Content = new TextBlock { Text = "🗑", FontSize = 14 },
        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
      };
      ToolTip.SetTip(remove, L.T("mail.mailboxes.disconnect"));
      DockPanel.SetDock(remove, Dock.Right);
      head.Children.Add(remove);
      // The password row starts hidden and only the newPw button toggles it, so for oauth accounts
      // it never appears.
      var pwBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
      var pw = new TextBox { PasswordChar = '•', PlaceholderText = L.T("mail.mailboxes.newAppPassword"), Width = 260 };
      var savePw = new Button { Content = L.T("common.save") };
      pwBox.Children.Add(pw);
      pwBox.Children.Add(savePw);
      var settings = new Button {
        Content = new TextBlock {
          Text = L.T("common.settings"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText,
        },
        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
      };
      // The list is reloaded and changed fires once the settings dialog closes, whether it was
      // saved or cancelled.
      settings.Click += async (_, _) => { await Settings(win, store, a); await Reload(); changed(); };
      DockPanel.SetDock(settings, Dock.Right);
      head.Children.Add(settings);
      // Any Auth value other than exactly "oauth", null included, is treated as a password
      // account.
      if (a.Auth != "oauth") {
        var newPw = new Button {
          Content = new TextBlock {
            Text = L.T("mail.mailboxes.newPassword"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText,
          },
          Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        newPw.Click += (_, _) => pwBox.IsVisible = !pwBox.IsVisible;
        DockPanel.SetDock(newPw, Dock.Right);
        head.Children.Add(newPw);
      }
      // Providers with neither artwork nor a letter entry get the envelope tile.
      var badge = Badge(a.Provider);
      badge.Margin = new Thickness(0, 0, 12, 0);
      DockPanel.SetDock(badge, Dock.Left);
      head.Children.Add(badge);
      // A null Name contributes nothing to the concatenation, so the second line then starts with
      // " · ".
      head.Children.Add(new StackPanel {
        VerticalAlignment = VerticalAlignment.Center,
        Children = {
          new TextBlock { Text = a.Email, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis },
          new TextBlock {
            Text = a.Name + " · " + (a.Auth == "oauth" ? L.T("mail.mailboxes.authOauth") : L.T("mail.mailboxes.authPassword")),
            FontSize = 12, Foreground = Pal.Gray500,
          },
        },
      });
      var card = new StackPanel { Spacing = 8, Children = { head } };
      // A non-null LastError adds a red, wrapping line under the header.
      if (a.LastError != null)
        card.Children.Add(new TextBlock {
          Text = L.T("mail.mailboxes.lastProblem", ("error", a.LastError)),
          FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap,
        });
      // The password row sits at the bottom of the card, below any error line.
      card.Children.Add(pwBox);
      // Sends the typed text, or "" when Text is null. Success rebuilds the whole list, which
      // discards this row and the typed password; failures show in the shared err above the list.
      savePw.Click += async (_, _) => {
        try {
          await store.SetMailPassword(a.Id, pw.Text ?? "");
          await Reload();
          changed();
        } catch (Exception e) { err.Text = e.Message; err.IsVisible = true; }
      };
      // Disconnect asks first. Confirm returns false for Cancel and for closing the window, so
      // only the confirm button reaches the removal.
      remove.Click += async (_, _) => {
        if (!await Confirm(win, L.T("app.mailSettings.disconnectTitle", ("email", a.Email)), L.T("app.mailSettings.disconnectBody")))
          return;
        try {
          await store.RemoveMailAccount(a.Id);
          await Reload();
          changed();
        } catch (Exception e) { err.Text = e.Message; err.IsVisible = true; }
      };
      return new Border {
        BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12), Child = card,
      };
    }
    var connect = new Button {
      Content = $"✉  {L.T("mail.mailboxes.connectAnother")}",
      Background = Pal.Accent, Foreground = Brushes.White,
      HorizontalAlignment = HorizontalAlignment.Left,
    };
    // Connect is modal over this dialog. Reload and changed run after it closes, whether or not a
    // mailbox was added.
    connect.Click += async (_, _) => { await Connect(win, store); await Reload(); changed(); };
    var done = new Button {
      Content = L.T("common.done"), HorizontalAlignment = HorizontalAlignment.Right,
    };
    done.Click += (_, _) => win.Close();
    // foot is docked to the bottom and added before the ScrollViewer, so the scroll area, as the
    // last child, fills the rest and Done stays visible.
    var root = new DockPanel { Margin = new Thickness(20) };
    var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0), Children = { done } };
    DockPanel.SetDock(foot, Dock.Bottom);
    root.Children.Add(foot);
    root.Children.Add(new ScrollViewer {
      Content = new StackPanel { Spacing = 12, Children = { err, list, connect } },
    });
    win.Content = root;

    // Reload is started without awaiting, so the dialog opens at once and fills in when the
    // accounts arrive; Reload catches its own load errors.
    _ = Reload();
    // The dialog is shown only when owner sits inside a Window. Otherwise the method returns right
    // after starting Reload.
    if (TopLevel.GetTopLevel(owner) is Window w) await win.ShowDialog(w);
  }

  // Per-account settings: sender name, signature (optionally started from a design) and the
  // server-saves-sent override.
  public static async Task Settings(Window owner, Store store, MailAccount a, string? designHtml = null) {
    var win = new Window {
      Title = a.Email, Width = 620, SizeToContent = SizeToContent.Height, CanResize = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
    };
    // A null Name shows as an empty box.
    var name = new TextBox { Text = a.Name ?? "", PlaceholderText = L.T("mail.mailboxes.senderName") };
    // original is the stored signature, or "" when there is none. Save compares the editor's HTML
    // against it to decide whether to send a signature at all.
    var original = a.Signature ?? "";
    // sig is reassigned by ApplyDesign, so Save reads whichever editor is current.
    var sig = new SignatureEditor(original);
    var sigHost = new ContentControl { Content = sig };
    var designNote = new TextBlock {
      IsVisible = false, Text = L.T("settings.email.designAdded"),
      FontSize = 12, Foreground = Pal.Emerald, TextWrapping = TextWrapping.Wrap,
    };
    // Replaces the editor with a fresh one seeded from the design, discarding any edits made so
    // far, and reveals the note.
    void ApplyDesign(string html) {
      sig = new SignatureEditor(html);
      sigHost.Content = sig;
      designNote.IsVisible = true;
    }
    // A design passed in by the caller is applied before the window opens, just as if it had been
    // picked from the list.
    if (designHtml != null) ApplyDesign(designHtml);
    var designBtn = new Button {
      HorizontalAlignment = HorizontalAlignment.Right,
      Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
      Content = new TextBlock {
        Text = L.T("settings.email.startFromDesign"),
        FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText,
      },
    };
    DockPanel.SetDock(designBtn, Dock.Right);
    // A null result from the design picker leaves the current editor untouched.
    designBtn.Click += async (_, _) => {
      if (await SignatureDesigns.Show(win, store, a.Email) is { } picked) ApplyDesign(picked);
    };
    // A null ServerSavesSent starts the box unchecked.
    var saves = new CheckBox {
      Content = L.T("app.mailboxes.serverSavesSent"),
      IsChecked = a.ServerSavesSent ?? false,
    };
    var err = new TextBlock { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    var save = new Button { Content = L.T("common.save"), Background = Pal.Accent, Foreground = Brushes.White };
    var cancel = new Button { Content = L.T("common.cancel") };
    cancel.Click += (_, _) => win.Close();
    // The payload always carries the trimmed name and the checkbox; the signature is added only
    // when the HTML differs from what was loaded, so an untouched signature isn't sent. The window
    // closes only on success; otherwise the error shows and the dialog stays open.
    save.Click += async (_, _) => {
      try {
        object p = sig.Html != original
          ? new { name = name.Text?.Trim() ?? "", serverSavesSent = saves.IsChecked ?? false, signature = sig.Html }
          : (object)new { name = name.Text?.Trim() ?? "", serverSavesSent = saves.IsChecked ?? false };
        await store.UpdateMailAccount(a.Id, p);
        win.Close();
      } catch (Exception e) { err.Text = e.Message; err.IsVisible = true; }
    };
    win.Content = new StackPanel {
      Margin = new Thickness(20), Spacing = 10,
      Children = {
        new TextBlock { Text = L.T("common.name"), FontWeight = FontWeight.SemiBold },
        name,
        new DockPanel {
          Margin = new Thickness(0, 6, 0, 0), Children = {
            designBtn,
            new TextBlock { Text = L.T("mail.compose.signature"), FontWeight = FontWeight.SemiBold },
          },
        },
        sigHost, designNote, saves, err,
        new StackPanel {
          Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
          Children = { cancel, save },
        },
      },
    };
    // Completes when the window closes, whether by Save, Cancel or the title bar.
    await win.ShowDialog(owner);
  }

  // Turns an HTML signature into plain text; text without markup passes through unchanged.
  public static string SignatureText(string s) {
    // Any string without '<' is returned as is, so entities such as "&amp;" in it are not decoded.
    // Example: "<p>Hi</p><p>A &amp; B</p>" becomes "Hi\nA & B\n" and then, trimmed, "Hi\nA & B".
    if (!s.Contains('<')) return s;
    // Line breaks and block ends become newlines, the remaining tags are dropped and entities
    // decoded, then runs of blank lines are collapsed.
    var flattened = Regex.Replace(s, "<br\\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase);
    // Tags are stripped before decoding, so an encoded "&lt;b&gt;" survives as the literal "<b>";
    // three or more newlines shrink to two, keeping at most one blank line.
    return Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(flattened, "<[^>]+>", "")), "\\n{3,}", "\n\n")
      .Trim();
  }

  /// <summary>
  /// Modal yes/no prompt. The confirm button's caption is fixed to the disconnect text, so the
  /// prompt suits only that use.
  /// </summary>
  static async Task<bool> Confirm(Window owner, string title, string text) {
    // ok is set by the confirm handler and read only after ShowDialog completes. Any other way of
    // closing leaves it false.
    var ok = false;
    var win = new Window {
      Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
    };
    var confirm = new Button { Content = L.T("mail.mailboxes.disconnect"), Background = Pal.Red, Foreground = Brushes.White };
    var cancel = new Button { Content = L.T("common.cancel") };
    confirm.Click += (_, _) => { ok = true; win.Close(); };
    cancel.Click += (_, _) => win.Close();
    win.Content = new StackPanel {
      Margin = new Thickness(20), Spacing = 12,
      Children = {
        new TextBlock { Text = title, FontWeight = FontWeight.Bold },
        new TextBlock { Text = text, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap },
        new StackPanel {
          Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
          Children = { cancel, confirm },
        },
      },
    };
    await win.ShowDialog(owner);
    return ok;
  }

  // The mailbox picker: every provider the server offers, each with its mark. Picking one
  // shows its browser sign-in and/or app-password form.
  public static async Task Connect(Window owner, Store store) {
    var win = new Window {
      Title = L.T("app.mail.addMailbox"), Width = 520, SizeToContent = SizeToContent.Height, CanResize = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
    };
    StackPanel body = new() { Margin = new Thickness(20), Spacing = 10 };
    win.Content = body;
    // The presets are fetched once per window; Pick and Configure both reuse this list.
    List<MailPreset> presets;
    try {
      // A preset whose only route is an unready OAuth sign-in is dropped. A preset with both
      // routes but an unready OAuth stays, and Configure, using the same test, shows it only the
      // password form.
      var served = await store.MailPresets();
      // Keep providers that can be added: by password, or by OAuth once it is ready.
      presets = served
        .Where(p => p.Auth.Contains("password") || (p.Auth.Contains("oauth") && p.OauthReady == true))
        .ToList();
    } catch (Exception e) {
      // On a load failure the window is still shown, holding just the error, and the method
      // returns after it closes.
      body.Children.Add(new TextBlock { Text = e.Message, Foreground = Pal.Red });
      await win.ShowDialog(owner); return;
    }

    // Pick rebuilds body from scratch, so going back from Configure discards anything typed there.
    void Pick() {
      body.Children.Clear();
      body.Children.Add(new TextBlock {
        Text = L.T("mail.mailboxes.pickProvider", ("workspace", "Nook")),
        TextWrapping = TextWrapping.Wrap, Foreground = Pal.Gray600,
      });
      var grid = new WrapPanel();
      foreach (var p in presets) {
        var btn = new Button {
          Width = 228, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10),
          HorizontalContentAlignment = HorizontalAlignment.Left,
          Content = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = {
              Badge(p.Id),
              new TextBlock { Text = p.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
            },
          },
        };
        // Each handler captures its own p, because a C# foreach variable is fresh per iteration.
        btn.Click += (_, _) => Configure(p);
        grid.Children.Add(btn);
      }
      body.Children.Add(grid);
    }

    // Clears body, then adds the back link, the header, the browser sign-in section and/or the
    // password section, and finally the shared err line.
    void Configure(MailPreset p) {
      body.Children.Clear();
      var back = new Button {
        Content = $"‹ {L.T("mail.mailboxes.allProviders")}", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
      };
      back.Click += (_, _) => Pick();
      body.Children.Add(back);
      body.Children.Add(new StackPanel {
        Orientation = Orientation.Horizontal, Spacing = 10,
        Children = { Badge(p.Id, 36), new TextBlock { Text = p.Name, FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center } },
      });
      var err = new TextBlock { Foreground = Pal.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap };
      // Browser sign-in: open the provider's OAuth page, then poll until a new mailbox shows up.
      if (p.Auth.Contains("oauth") && p.OauthReady == true) {
        // Display name for the sign-in caption; ids outside the map use the preset's Name.
        var name = new Dictionary<string, string> { ["google"] = "Google", ["microsoft"] = "Microsoft", ["zoho"] = "Zoho" }
          .GetValueOrDefault(p.Id, p.Name);
        TextBlock? signText = null;
        // Only these three ids get the branded button with artwork. Others get a plain accent
        // button, and signText stays null, so SetSign writes the button's Content instead.
        Button sign = p.Id is "google" or "zoho" or "microsoft"
          ? SignInButton(p.Id, L.T("mail.mailboxes.signInWith", ("provider", name)), out signText)
          : new Button {
            Content = L.T("mail.mailboxes.signInWith", ("provider", name)),
            Background = Pal.Accent, Foreground = Brushes.White,
            HorizontalContentAlignment = HorizontalAlignment.Center,
          };
        void SetSign(string t) { if (signText != null) signText.Text = t; else sign.Content = t; }
        sign.HorizontalAlignment = HorizontalAlignment.Stretch;
        sign.Click += async (_, _) => {
          try {
            // Snapshot of the existing account ids. A mailbox counts as arrived when any id
            // outside this set appears, including one added by some other route during the wait.
            var before = (await store.MailAccounts()).Select(h => h.Id).ToHashSet();
            // With no TopLevel the sign-in URL is neither fetched nor opened, yet the polling
            // below still runs.
            if (TopLevel.GetTopLevel(win) is { } top) await top.Launcher.LaunchUriAsync(new Uri(await store.MailOAuthUrl(p.Id)));
            sign.IsEnabled = false;
            SetSign(L.T("app.mailSettings.waitingBrowser"));
            // Polls every 2 seconds for 90 rounds, about three minutes. It then throws, so the
            // catch shows the not-arrived message and re-enables the button.
            for (int i = 0; i < 90; i++) {
              await Task.Delay(TimeSpan.FromSeconds(2));
              // On arrival the picker closes, and Connect's await ShowDialog returns to its
              // caller.
              if ((await store.MailAccounts()).Any(k => !before.Contains(k.Id))) { win.Close(); return; }
            }
            throw new Exception(L.T("app.mailSettings.notArrived"));
          } catch (Exception e) { err.Text = e.Message; err.IsVisible = true; sign.IsEnabled = true;
            SetSign(L.T("mail.mailboxes.signInWith", ("provider", name))); }
        };
        body.Children.Add(sign);
        // The "or app password" hint appears only when the password form follows.
        if (p.Auth.Contains("password"))
          body.Children.Add(new TextBlock { Text = L.T("app.mailboxes.orAppPassword"), FontSize = 12, Foreground = Pal.Gray500 });
      }
      // The app-password route; for Zoho the data centre and business/personal choice pick the servers.
      if (p.Auth.Contains("password")) {
        ComboBox? region = null;
        CheckBox? business = null;
        // Region and business controls appear only when the preset carries Zoho data; otherwise
        // both stay null.
        if (p.Zoho is { } zoho) {
          region = new ComboBox();
          region.ItemsSource = zoho.Regions.Select(r => r.Label).ToList();
          // Preselects the region whose Id is "eu". FindIndex returns -1 when there is none, so
          // Math.Max falls back to the first entry.
          region.SelectedIndex = Math.Max(0, zoho.Regions.FindIndex(r => r.Id == "eu"));
          region.HorizontalAlignment = HorizontalAlignment.Stretch;
          business = new CheckBox { Content = L.T("mail.mailboxes.zohoBusiness"), IsChecked = true };
          body.Children.Add(new StackPanel {
            Spacing = 5,
            Children = {
              new TextBlock { Text = L.T("mail.mailboxes.zohoDataCentre"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 },
              region,
            },
          });
          body.Children.Add(business);
        }
        var email = new TextBox { PlaceholderText = L.T("mail.mailboxes.emailAddress") };
        var password = new TextBox { PlaceholderText = L.T("mail.mailboxes.appPassword"), PasswordChar = '•' };
        var yourName = new TextBox { PlaceholderText = L.T("mail.mailboxes.senderName") };
        var add = new Button {
          Content = L.T("common.add"), Background = Pal.Accent, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right,
        };
        add.Click += async (_, _) => {
          // Disabled while the server checks the credentials, so a second click can't send the
          // account again; only a failure re-enables it.
          add.IsEnabled = false; add.Content = L.T("mail.mailboxes.checking");
          try {
            // host is null when the preset has no Zoho data or the index is out of range, and then
            // both hosts are sent as null. With a Domain D and business checked, the hosts are
            // "imappro.D" and "smtppro.D"; unchecked, they are "imap.D" and "smtp.D".
            var host = p.Zoho?.Regions.ElementAtOrDefault(region?.SelectedIndex ?? 0)?.Domain;
            var zohoBusiness = business?.IsChecked == true;
            // The email is trimmed and the password sent as typed, while a blank sender name goes
            // as null.
            await store.AddMailAccount(new {
              provider = p.Id, email = email.Text?.Trim(), password = password.Text,
              name = string.IsNullOrWhiteSpace(yourName.Text) ? null : yourName.Text,
              imapHost = host is null ? null : (zohoBusiness ? "imappro." : "imap.") + host,
              smtpHost = host is null ? null : (zohoBusiness ? "smtppro." : "smtp.") + host,
            });
            win.Close();
          } catch (Exception e) { err.Text = e.Message; err.IsVisible = true; add.IsEnabled = true; add.Content = L.T("common.add"); }
        };
        body.Children.Add(email); body.Children.Add(password); body.Children.Add(yourName);
        // The preset's help text is shown only when it is non-empty.
        if (!string.IsNullOrEmpty(p.Help))
          body.Children.Add(new TextBlock { Text = p.Help, FontSize = 12, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(add);
      }
      // err is added last, so it sits below whichever sections are present.
      body.Children.Add(err);
    }

    // body is filled before the window opens. ShowDialog returns once the window closes by any
    // path, including a successful add or sign-in.
    Pick();
    await win.ShowDialog(owner);
  }

}
