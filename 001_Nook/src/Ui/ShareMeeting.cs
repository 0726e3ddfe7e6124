/*
 * Shows a modal dialog where the user enters a meeting link and an optional note, then posts both
 * as a single message to a channel through the store. Show builds the window and routes the post
 * button and Enter in either text box to one local Post routine, then awaits the dialog until it
 * closes. Post checks the link, composes the message, and either closes the window or shows the
 * failure in the error line. Field stacks a small label above an input.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

public static class ShareMeeting
{
    public static async Task Show(Control from, Store store, int channelId, string provider)
    {
        // ShowDialog needs an owning Window, so when the control has no Window as its top level
        // the method returns without showing anything.
        if (TopLevel.GetTopLevel(from) is not Window owner) return;
        var w = new Window
        {
            Title = "Nook",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.Surface
        };
        w.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) w.Close(); };

        var link = new TextBox { PlaceholderText = "https://…" };
        var note = new TextBox { PlaceholderText = L.T("channel.share.notePlaceholder") };
        var error = new TextBlock { FontSize = 12, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var post = new Button
        {
            Content = L.T("channel.share.post"),
            Background = Pal.Accent,
            Foreground = Brushes.White,
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(8)
        };

        // Declared async void because it runs from event handlers; the exception from Send is
        // caught inside, so the dialog stays usable after a failed send.
        async void Post()
        {
            var url = (link.Text ?? "").Trim();
            if (!Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase))
            {
                error.Text = L.T("channel.share.badLink");
                error.IsVisible = true;
                return;
            }
            var n = (note.Text ?? "").Trim();
            // With note "Daily sync" and an empty provider, the body is "Daily sync", a newline,
            // then the camera emoji, the localized meeting label, ": " and the URL; an empty note
            // drops the first line entirely.
            var body = (n.Length == 0 ? "" : n + "\n") + "📹 " +
                       (provider.Length == 0 ? L.T("channel.share.meeting") : provider) + ": " + url;
            // The button stays disabled while the send is pending, so clicking it cannot post a
            // second copy.
            post.IsEnabled = false;
            try
            {
                await store.Send(channelId, body);
                w.Close();
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                error.IsVisible = true;
                // Re-enabling lets the user correct the input and try again.
                post.IsEnabled = true;
            }
        }

        post.Click += (_, _) => Post();
        link.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Post(); };
        note.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Post(); };

        var cancel = new Button
        {
            Content = L.T("common.cancel"),
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(8)
        };
        cancel.Click += (_, _) => w.Close();

        var body = new StackPanel { Spacing = 12, Margin = new Thickness(20) };
        // The explanatory hint naming the provider is added only when a provider is given.
        if (provider.Length > 0)
            body.Children.Add(new TextBlock
            {
                Text = L.T("channel.share.opened", ("provider", provider)),
                FontSize = 13,
                Foreground = Pal.Gray600,
                TextWrapping = TextWrapping.Wrap
            });
        body.Children.Add(Field(L.T("channel.share.link"), link));
        body.Children.Add(Field(L.T("channel.share.note"), note));
        body.Children.Add(error);

        w.Content = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = provider.Length == 0
                        ? L.T("channel.share.title")
                        : L.T("channel.share.titleProvider", ("provider", provider)),
                    FontSize = 17,
                    FontWeight = FontWeight.Bold,
                    Foreground = Pal.Gray900,
                    Margin = new Thickness(20, 16)
                },
                new Border { Height = 1, Background = Pal.Gray100 },
                body,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(20, 0, 20, 16),
                    Children = { cancel, post }
                }
            }
        };
        // Focus waits until the link box is attached to the visual tree, so the user can type the
        // link as soon as the dialog opens.
        link.AttachedToVisualTree += (_, _) => link.Focus();
        // Show's task stays pending until the window closes, whether by a successful post, Cancel
        // or Escape.
        await w.ShowDialog(owner);
    }

    /// <summary>
    /// Puts the label 5 units above the given box; the caller keeps its own reference to the box
    /// and handles its events.
    /// </summary>
    internal static Control Field(string label, Control box) =>
        new StackPanel
        {
            Spacing = 5,
            Children =
            {
                new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray600 },
                box
            }
        };
}
