/*
 * Builds a self-contained Avalonia card for a forwarded email, with a header showing an envelope
 * icon, the subject and a sender and time line. Below it sits a body that is clipped under a fade
 * when long, an optional show-all toggle with a truncation note, and optional attachment chips.
 * The card's open flag and the controls assigned later are captured by the local Sync function,
 * which applies the collapsed or expanded look. Passing a store enables the open button and the
 * chips, and both also need an email id.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui {
    /// <summary>A forwarded email rendered as a self-contained card.</summary>
    public static class ForwardEmail {
        /// <summary>
        /// Returns an empty string for a missing timestamp. Otherwise it converts Unix milliseconds
        /// to local time and shows only the time when the date is today, or "d MMM yyyy, time" for
        /// any other day.
        /// </summary>
        private static string When(long? at) {
            if (at is not long a) return "";
            DateTime d = DateTimeOffset.FromUnixTimeMilliseconds(a).LocalDateTime;
            return d.Date == DateTime.Today ? L.Time(d) : L.Date(d, "d MMM yyyy") + ", " + L.Time(d);
        }

        /// <summary>
        /// Reads name and email only when From is a JSON object and each property is a string. A
        /// name gives "name &lt;email&gt;", while no name gives the bare email, which may be empty.
        /// Any non-object value falls back to the localized unknown label.
        /// </summary>
        private static string From(Forward f) {
            if (f.From is JsonElement el && el.ValueKind == JsonValueKind.Object) {
                string name = el.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() ?? "" : "";
                string email = el.TryGetProperty("email", out JsonElement e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "" : "";
                return name.Length > 0 ? name + " <" + email + ">" : email;
            }
            return L.T("forward.unknown");
        }

        /// <param name="store">When given, the OPEN HERE affordance and attachment chips are shown.</param>
        public static Control Card(Forward f, Store? store = null) {
            string body = f.Text ?? "";
            // Splitting on newlines counts lines, so 10 newlines give 11 parts and the body counts
            // as long even when it is short in characters.
            bool isLong = body.Length > 600 || body.Split('\n').Length > 10;
            bool open = false;
            // These start as null placeholders and are assigned further down. Sync captures them,
            // so calling it before they are set would throw.
            Border clip = null!, fade = null!;
            TextBlock toggleText = null!;
            LayoutTransformControl chevron = null!;
            TextBlock truncated = null!;

            // The body collapses only when it is long and not open. The clip is limited to 176 px
            // with the fade shown, and the chevron turns 180 degrees when open. The truncation
            // note appears only when expanded and Truncated is true.
            void Sync() {
                bool collapsed = !open && isLong;
                clip.MaxHeight = collapsed ? 176 : double.PositiveInfinity;
                fade.IsVisible = collapsed;
                toggleText.Text = open ? L.T("forward.showLess") : L.T("forward.showAll");
                chevron.LayoutTransform = new RotateTransform(open ? 180 : 0);
                truncated.IsVisible = open && f.Truncated == true;
            }

            // envelope icon
            var avatar = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Background = Pal.AccentSoft,
                VerticalAlignment = VerticalAlignment.Top,
                Child = Icons.Get("mail", 15, Pal.AccentText) };
            // Centres the icon inside the 32 by 32 rounded box.
            avatar.Child.HorizontalAlignment = HorizontalAlignment.Center;
            ((Control)avatar.Child).VerticalAlignment = VerticalAlignment.Center;

            var meta = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 0, 0) };
            meta.Children.Add(new TextBlock {
                Text = f.Subject ?? L.T("mail.view.noSubject"), FontSize = 14, FontWeight = FontWeight.Bold,
                Foreground = Pal.Gray900, TextTrimming = TextTrimming.CharacterEllipsis
            });
            meta.Children.Add(new TextBlock {
                Text = L.T("forward.emailFrom", ("from", From(f)))
                    + (f.At is null ? "" : " · " + When(f.At)),
                FontSize = 12, Foreground = Pal.Gray500, TextTrimming = TextTrimming.CharacterEllipsis
            });

            // header strip
            var header = new DockPanel { Background = Pal.Gray50 };
            var headerContent = new DockPanel { Margin = new Thickness(16, 10) };
            DockPanel.SetDock(avatar, Dock.Left);
            headerContent.Children.Add(avatar);
            if (store != null && f.EmailId != null) {
                Control openBtn = SharedEmailUi.OpenButton(store, f.EmailId);
                openBtn.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(openBtn, Dock.Right);
                headerContent.Children.Add(openBtn);
            }
            // Meta is added after the docked avatar and open button, so as the last DockPanel
            // child it fills the space left between them.
            headerContent.Children.Add(meta);
            header.Children.Add(headerContent);

            // body
            Control content = body.Length > 0
                ? SharedEmailUi.CardText(body, 14)
                : new TextBlock { Text = L.T("forward.noText"), FontSize = 14, Foreground = Pal.Gray400 };

            // MaxHeight set by Sync together with ClipToBounds cuts off the body when collapsed.
            clip = new Border { Padding = new Thickness(16, 12), ClipToBounds = true, Child = content };
            // The gradient runs from transparent to the surface colour over the bottom 48 px.
            // Because it is not hit-test visible, pointer input reaches the text beneath.
            fade = new Border {
                Height = 48, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
                Background = new LinearGradientBrush {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Colors.Transparent, 0), new GradientStop(((ISolidColorBrush)Pal.Surface).Color, 1) }
                }
            };
            // A Panel stacks its children in the same cell, so the fade, added second, draws over
            // the bottom of the clip.
            var bodyWrap = new Panel { Children = { clip, fade } };

            var stack = new StackPanel { Children = {
                header,
                new Border { Height = 1, Background = Pal.Line },
                bodyWrap,
            }};

            // expand/collapse affordance
            toggleText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText, VerticalAlignment = VerticalAlignment.Center };
            chevron = new LayoutTransformControl {
                Child = Icons.Get("chevron-down", 12, Pal.AccentText),
                VerticalAlignment = VerticalAlignment.Center
            };
            truncated = new TextBlock {
                Text = L.T("forward.truncated"), FontSize = 12, Foreground = Pal.Gray500,
                Margin = new Thickness(16, 0, 16, 8), TextWrapping = TextWrapping.Wrap
            };

            // The toggle also appears for a short but truncated body. There it only switches the
            // label, the chevron and the truncation note, because collapsed stays false.
            if (isLong || f.Truncated == true) {
                var btn = new Button {
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(0, 7),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    CornerRadius = new CornerRadius(0),
                    Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { toggleText, chevron } }
                };
                // Flips the shared open flag and reapplies every dependent property through Sync.
                btn.Click += (_, _) => { open = !open; Sync(); };
                stack.Children.Add(new Border { Height = 1, Background = Pal.Line });
                stack.Children.Add(btn);
                stack.Children.Add(truncated);
            }

            // structured attachment chips (clickable)
            if (store != null && f.EmailId != null && f.Attachments is { Count: > 0 } atts) {
                stack.Children.Add(new Border { Height = 1, Background = Pal.Line });
                Control chips = SharedEmailUi.Chips(store, f.EmailId, atts);
                chips.Margin = new Thickness(12, 10, 4, 2);
                stack.Children.Add(chips);
            }

            // Applies the initial state once every captured control exists, so a long body starts
            // collapsed.
            Sync();

            // The outer border clips content to its 12 px rounded corners and caps the card at 640
            // px, aligned left.
            return new Border {
                Background = Pal.Surface, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), ClipToBounds = true,
                MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0),
                Child = stack
            };
        }
    }
}
