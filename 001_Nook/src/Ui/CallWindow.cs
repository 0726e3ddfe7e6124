/*
 * Opens the call page for a channel, either embedded in a panel or in a separate window, or in the
 * system browser when no embedded web view can be used. Attach connects this to the store's
 * CallRequested and CallWindowClose events. It reuses a window or panel that already shows the
 * requested channel; otherwise it closes the others before opening a new one. A single static
 * field tracks the one separate window that may be open. MakeWeb builds the web view that both the
 * window and the panel use. It sets the browser environment, grants media permissions, injects the
 * session cookie, and keeps navigation on the server's own origin, sending other links outside.
 */
using System;
using System.IO;
using System.Net;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Nook.Core;

namespace Nook.Ui;

/// The call page in its own window, hosted in an embedded WebView2. Without a
/// WebView2 runtime the page opens in the system browser instead.
public sealed class CallWindow : Window
{
    /// <summary>
    /// This is the only separate call window. It is cleared when that window closes.
    /// </summary>
    private static CallWindow? open;
    private readonly int channelId;
    private readonly NativeWebView web;

    public static void Attach(Window main, Store store)
    {
        store.CallRequested += (channelId, video) =>
        {
            // A request for the channel already shown just brings that surface to the front
            // instead of reloading the call.
            if (open is { } current && current.channelId == channelId)
            {
                current.Bring();
                return;
            }
            if (CallPanel.Bring(channelId)) return;
            // Any other call window and all panels are closed first, so only one call surface is
            // open at a time.
            open?.Close();
            CallPanel.CloseAll();
            if (!CanEmbed)
            {
                // The browser variant of the page is built with false as the third argument, where
                // the embedded web view passes true.
                _ = TopLevel.GetTopLevel(main)?.Launcher?.LaunchUriAsync(store.CallPage(channelId, video, false));
                store.CallOpenedElsewhere(channelId);
                // Report is given an exception that carries a localized message, which tells the
                // user the call opened in the browser.
                store.Report(new Exception(L.T("app.call.openedInBrowser")));
                return;
            }
            // A panel is tried first. A separate window is created only when CallPanel.Open
            // returns false.
            if (CallPanel.Open(main, store, channelId, video)) return;
            open = new CallWindow(store, channelId, video, main.Icon);
            open.Show();
        };
        store.CallWindowClose += channelId =>
        {
            if (open is { } current && current.channelId == channelId) current.Close();
            CallPanel.CloseFor(channelId);
        };
    }

    /// <summary>
    /// The registry is read again each time this property is accessed.
    /// </summary>
    internal static bool CanEmbed => WebView2Installed();

    private CallWindow(Store store, int channelId, bool video, WindowIcon? icon)
    {
        this.channelId = channelId;
        Title = store.Channels.TryGetValue(channelId, out var c)
            ? (c.IsDM ? store.Title(c) : "# " + store.Title(c)) + " · Nook"
            : "Nook";
        if (icon != null) Icon = icon;
        Width = 960;
        Height = 640;
        MinWidth = 420;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(20, 22, 31));
        // Close is passed as the "ended" callback, so the page reaching its end path closes this
        // window.
        web = MakeWeb(store, channelId, video, Close, Background);
        Content = web;
        Closed += (_, _) =>
        {
            // The static field is cleared only if it still points to this window, so a late Closed
            // event cannot clear a newer window.
            if (open == this) open = null;
            store.CallClosed(channelId);
        };
    }

    internal static NativeWebView MakeWeb(Store store, int channelId, bool video, Action ended, IBrush background)
    {
        var web = new NativeWebView { Background = background };
        var page = store.CallPage(channelId, video, true);

        // Two URIs count as the same origin only when scheme, host and port all match the API
        // base. A different port is treated as foreign.
        bool SameOrigin(Uri u) =>
            u.Scheme == store.Api.Base.Scheme && u.Host == store.Api.Base.Host && u.Port == store.Api.Base.Port;

        void OpenOutside(Uri u)
        {
            // Only http, https and mailto links are handed to the system launcher. Links with any
            // other scheme are dropped.
            if (u.Scheme is "http" or "https" or "mailto")
                _ = TopLevel.GetTopLevel(web)?.Launcher.LaunchUriAsync(u);
        }

        web.EnvironmentRequested += (_, e) =>
        {
            if (e is WindowsWebView2EnvironmentRequestedEventArgs w)
            {
                // The browser profile is kept under the local application data folder, in
                // Nook\WebView2.
                w.UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nook", "WebView2");
                w.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
            }
        };
        web.AdapterCreated += (_, e) =>
        {
            // Held on the control so the permission handler stays alive with it.
            web.Tag = AllowMicrophoneAndCamera(e, SameOrigin);
            // The cookie is added before Navigate so that the first request to the call page
            // already carries the session. If adding the cookie throws, the failure is ignored and
            // the page still loads.
            var session = store.Api.SessionCookie;
            if (session != null)
            {
                try
                {
                    web.TryGetCookieManager()?.AddOrUpdateCookie(new Cookie("nook_session", session, "/", store.Api.Base.Host)
                    {
                        HttpOnly = true,
                        Secure = store.Api.Base.Scheme == "https"
                    });
                }
                catch
                {
                }
            }
            web.Navigate(page);
        };
        web.NavigationStarted += (_, e) =>
        {
            var u = e.Request;
            if (u == null) return;
            // Trailing slashes are trimmed, so "/call/ended" and "/call/ended/" both cancel
            // navigation and run the ended callback.
            if (SameOrigin(u) && u.AbsolutePath.TrimEnd('/') == "/call/ended")
            {
                e.Cancel = true;
                ended();
                return;
            }
            // Same-origin and about: navigations go ahead. Anything else is cancelled in the view
            // and offered to OpenOutside.
            if (SameOrigin(u) || u.Scheme == "about") return;
            e.Cancel = true;
            OpenOutside(u);
        };
        web.NewWindowRequested += (_, e) =>
        {
            // Every new-window request is marked handled, so the web view never opens its own
            // popup windows.
            e.Handled = true;
            if (e.Request is { } u) OpenOutside(u);
        };
        return web;
    }

    private void Bring()
    {
        Show();
        // Show does not undo minimizing, so a minimized window is restored before it is activated.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// Grants microphone, camera and autoplay to pages of the server's own origin.
    private static CoreWebView2? AllowMicrophoneAndCamera(WebViewAdapterEventArgs e, Func<Uri, bool> sameOrigin)
    {
        try
        {
            // Without a Windows WebView2 handle, or with a null COM pointer, no handler is
            // attached and null is returned.
            if (e.TryGetPlatformHandle() is not IWindowsWebView2PlatformHandle handle || handle.CoreWebView2 == IntPtr.Zero)
                return null;
            var core = CoreWebView2.CreateFromComICoreWebView2(handle.CoreWebView2);
            core.PermissionRequested += (_, a) =>
            {
                // Requests from other origins, or with a URI that cannot be parsed, are left
                // untouched and get the web view's default handling.
                if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out var uri) || !sameOrigin(uri)) return;
                if (a.PermissionKind is CoreWebView2PermissionKind.Microphone
                    or CoreWebView2PermissionKind.Camera
                    or CoreWebView2PermissionKind.Autoplay)
                {
                    a.State = CoreWebView2PermissionState.Allow;
                }
            };
            return core;
        }
        catch
        {
            // Any failure while wrapping the handle returns null. The page still loads, but
            // without the permission handler.
            return null;
        }
    }

    internal static bool WebView2Installed()
    {
        var places = new (RegistryKey Root, string Path)[]
        {
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.CurrentUser, @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")
        };
        foreach (var (root, path) in places)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                if (key?.GetValue("pv") is string version && version.Length > 0 && version != "0.0.0.0")
                    return true;
            }
            catch
            {
            }
        }
        return false;
    }
}
