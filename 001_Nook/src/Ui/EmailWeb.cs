using System;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Microsoft.Win32;

namespace Nook.Ui;

/// Sandboxed mail renderer backed by the OS browser engine (WebView2 on
/// Windows): meta-refresh stripped, no scripts, default CSP with remote
/// content off, links off the page handed to the system browser.
public static class EmailWeb
{
    /// Native control construction is gated on the WebView2 runtime being
    /// installed.
    public static bool CanEmbed => WebView2Installed();

    public static string Document(string html, bool showImages, bool darken)
    {
        // This removes every meta tag that carries http-equiv, refresh or otherwise, before the
        // policy meta tag is added ahead of the mail body.
        var clean = Regex.Replace(html, "<meta[^>]+http-equiv[^>]*>", "",
            RegexOptions.IgnoreCase);
        // Each resource family has its own CSP directive, so remote sources
        // are re-enabled for every family when the reader opts into them.
        var remote = showImages ? " https: http:" : "";
        var csp = $"default-src 'none'; img-src data:{remote}; style-src 'unsafe-inline'{remote}; " +
                  $"font-src data:{remote}; media-src 'none'";
        // Inverting the whole page and then inverting images a second time leaves pictures close
        // to their own colours while text and backgrounds go dark.
        var dark = darken ? "html{filter:invert(0.92) hue-rotate(180deg)} img{filter:invert(1) hue-rotate(180deg)}"
                          : "";
        return "<!doctype html><html><head><meta charset=\"utf-8\">"
             + "<meta http-equiv=\"Content-Security-Policy\" content=\"" + csp + "\">"
             + "<base target=\"_blank\">"
             + "<style>html{background:#fff;color-scheme:light}"
             + "body{margin:0;padding:12px 14px;font:14px/1.5 'Segoe UI',-apple-system,BlinkMacSystemFont,"
             + "Roboto,Helvetica,Arial,sans-serif;color:#111827;overflow-wrap:anywhere}"
             + "img{max-width:100%;height:auto} table{max-width:100%} "
             + "blockquote{margin:0 0 0 8px;padding-left:8px;border-left:3px solid #e5e7eb;color:#4b5563}"
             + dark + "</style></head><body>" + clean + "</body></html>";
    }

    public static NativeWebView View(string page)
    {
        var web = new NativeWebView { Background = Brushes.White };

        web.EnvironmentRequested += (_, e) =>
        {
            if (e is WindowsWebView2EnvironmentRequestedEventArgs w)
                w.UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Nook", "WebView2-Mail");
        };

        var ours = false;
        web.AdapterCreated += (_, _) => { ours = true; web.NavigateToString(page); };
        // The first navigation is the one NavigateToString starts; cancelling
        // it would leave the control blank.
        web.NavigationStarted += (_, e) =>
        {
            // The flag lets exactly one navigation through, the first one after the adapter loads
            // the page; every later one is checked against the scheme rules below.
            if (ours) { ours = false; return; }
            var u = e.Request;
            // Navigations with about: and data: schemes stay inside the view, so in-page anchors
            // and inline documents still work; every other scheme is cancelled and passed outward.
            if (u is not null && (u.Scheme == "about" || u.Scheme == "data")) return;
            e.Cancel = true;
            OpenOutside(web, u);
        };
        web.NewWindowRequested += (_, e) =>
        {
            // Handled is set first, so no popup window opens even when the target is not a usable
            // URI.
            e.Handled = true;
            if (e.Request is { } u) OpenOutside(web, u);
        };
        return web;
    }

    static void OpenOutside(Control from, Uri u)
    {
        // Only http, https and mailto links leave the view; every other scheme is dropped without
        // any action.
        switch (u.Scheme)
        {
            case "http":
            case "https":
            case "mailto":
                // The launch is not awaited, and nothing happens when the control is not yet
                // attached to a top-level window.
                TopLevel.GetTopLevel(from)?.Launcher.LaunchUriAsync(u);
                break;
        }
    }

    // The Evergreen runtime registers its version under EdgeUpdate's
    // WebView2 client GUID.
    static bool WebView2Installed()
    {
        foreach (var (root, path) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.CurrentUser, @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")
        })
        {
            try
            {
                using var key = root.OpenSubKey(path);
                if (key?.GetValue("pv") is string v && v.Length > 0 && v != "0.0.0.0")
                    return true;
            }
            catch { /* key unreadable: keep looking */ }
        }
        return false;
    }
}
