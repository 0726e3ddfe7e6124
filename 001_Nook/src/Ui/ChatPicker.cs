/*
 * A bordered picker lists chats the current user belongs to, filters them live through a search
 * box and reports the chosen chat id. Fill rebuilds the whole list at construction, on every
 * search edit and after every click. Each row is a button that sets Selected, rebuilds the list so
 * the checkmark and highlight move, then raises SelectionChanged. When a fixed set of channels is
 * passed in, only those are listed and direct messages are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public sealed class ChatPicker : Border {
  readonly Store store;
  /// <summary>
  /// When non-null, this replaces the member channel pool and turns off the direct message section.
  /// </summary>
  readonly List<Channel>? only;
  readonly StackPanel list = new() { Margin = new Thickness(4) };
  readonly TextBox search;
  public int? Selected { get; private set; }
  public event Action<int?>? SelectionChanged;

  public ChatPicker(Store store, IEnumerable<Channel>? only = null, int? selected = null,
    double height = 240) {
    this.store = store;
    // Materialized once because Fill enumerates it on every rebuild.
    this.only = only?.ToList();
    Selected = selected;
    search = new TextBox {
      PlaceholderText = L.T("forward.searchPlaceholder"),
      FontSize = 14,
      BorderThickness = new Thickness(0),
      Background = Brushes.Transparent,
      InnerLeftContent = new Border {
        Padding = new Thickness(10, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = Icons.Get("search", 15, Pal.Gray400)
      }
    };
    search.TextChanged += (_, _) => Fill();

    CornerRadius = new CornerRadius(10);
    BorderBrush = Pal.Gray200;
    BorderThickness = new Thickness(1);
    Background = Pal.Surface;
    ClipToBounds = true;
    var root = new DockPanel();
    root.Children.Add(Dock(search, Avalonia.Controls.Dock.Top));
    root.Children.Add(Dock(new Border { Height = 1, Background = Pal.Gray200 }, Avalonia.Controls.Dock.Top));
    root.Children.Add(new ScrollViewer { Height = height, Content = list });
    Child = root;

    // Focuses the search box once the picker is shown, so typing filters at once.
    AttachedToVisualTree += (_, _) => search.Focus();
    Fill();
  }

  static Control Dock(Control c, Avalonia.Controls.Dock d) {
    DockPanel.SetDock(c, d);
    return c;
  }

  /// <summary>
  /// Blank search text matches everything; otherwise the trimmed text is a case-insensitive
  /// substring match, so " gen " matches "General".
  /// </summary>
  bool Matches(string text) =>
    string.IsNullOrWhiteSpace(search.Text) ||
    text.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);

  void Fill() {
    list.Children.Clear();
    // When Me is null the membership test looks for id -1.
    var my = store.Sorted(_ => true).Where(c => c.MemberIds.Contains(store.Me?.Id ?? -1)).ToList();
    var pool = only ?? my.Where(c => !c.IsDM).ToList();
    var channels = pool.Where(c => Matches(c.Name ?? "")).ToList();
    // Direct messages are matched on their display title from store.Title, not on Name.
    var dms = only == null ? my.Where(c => c.IsDM).Where(c => Matches(store.Title(c))).ToList() : new List<Channel>();
    if (channels.Count > 0) {
      list.Children.Add(Header(L.T("sidebar.channels")));
      foreach (var c in channels) list.Children.Add(Row(c));
    }
    if (dms.Count > 0) {
      list.Children.Add(Header(L.T("sidebar.directMessages")));
      foreach (var c in dms) list.Children.Add(Row(c));
    }
    // The placeholder appears only when both sections are empty.
    if (channels.Count == 0 && dms.Count == 0) {
      list.Children.Add(new TextBlock {
        Text = L.T("forward.noMatches"), FontSize = 13, Foreground = Pal.Gray500,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24)
      });
    }
  }

  static Control Header(string text) => new TextBlock {
    Text = text.ToUpper(L.Culture), FontSize = 11, FontWeight = FontWeight.SemiBold,
    Foreground = Pal.Gray500, Margin = new Thickness(8, 8, 8, 4)
  };

  Control Row(Channel c) {
    bool sel = Selected == c.Id;
    // Picks the first member who isn't Me, falling back to Me's own id: members [5, 9] with Me 5
    // gives 9, and members [5] gives 5. With no Me the fallback is 0, and non-DM channels also get
    // 0.
    int otherId = c.IsDM ? c.MemberIds.FirstOrDefault(id => id != store.Me?.Id, store.Me?.Id ?? 0) : 0;
    Control icon;
    // An avatar is shown only if that user is found in store.Users; otherwise an icon: user for
    // DMs, lock for private channels, hash for the rest.
    if (c.IsDM && store.Users.GetValueOrDefault(otherId) is { } o) icon = Avatar.Make(store, o, 24);
    else icon = new Border {
      Width = 24, Height = 24,
      Child = new Border {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Child = Icons.Get(c.IsDM ? "user" : c.Kind == "private" ? "lock" : "hash", 14, Pal.Gray500)
      }
    };
    // The checkmark is docked right before the text is added, so the text, as last child, fills
    // the remaining width and trims with an ellipsis.
    var dock = new DockPanel { LastChildFill = true };
    DockPanel.SetDock(icon, Avalonia.Controls.Dock.Left);
    dock.Children.Add(icon);
    if (sel) {
      var check = Icons.Get("check", 13, Pal.Accent, 3);
      DockPanel.SetDock(check, Avalonia.Controls.Dock.Right);
      dock.Children.Add(check);
    }
    dock.Children.Add(new TextBlock {
      Text = c.IsDM ? store.Title(c) : c.Name ?? "", FontSize = 14,
      FontWeight = sel ? FontWeight.SemiBold : FontWeight.Normal, Foreground = Pal.Gray900,
      TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(10, 0, 6, 0)
    });
    var b = new Button {
      Content = dock, HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Stretch, Height = 34,
      Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(0),
      Background = sel ? Pal.AccentSoft : Brushes.Transparent
    };
    // Selected is set before Fill so the rebuilt rows show it, and listeners are told only after
    // the rebuild.
    b.Click += (_, _) => { Selected = c.Id; Fill(); SelectionChanged?.Invoke(Selected); };
    return b;
  }
}
