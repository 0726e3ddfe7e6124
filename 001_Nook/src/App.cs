using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Nook.Core;

namespace Nook;

/// <summary>
/// Keeps the agent alive in the tray after its window is closed, and gives the tray menu the same
/// show and quit paths as the other ways in.
/// </summary>
public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            // The window dies; the agent does not.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            bool quitting = false;
            // A close from the user only hides the window. It is let through only when quit() has
            // set quitting or the system is shutting down; otherwise Shutdown() would be cancelled
            // too.
            window.Closing += (_, e) =>
            {
                if (quitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
                    return;
                e.Cancel = true;
                window.Hide();
            };

            // Show() alone leaves a minimized window minimized, so the state is restored before
            // Activate brings it forward.
            void show()
            {
                window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }

            void quit()
            {
                // This must be set before Shutdown so that the Closing handler lets the window
                // close.
                quitting = true;
                desktop.Shutdown();
            }

            var open = new NativeMenuItem(L.T("app.window.open"));
            open.Click += (_, _) => show();
            var quitItem = new NativeMenuItem(L.T("app.window.quit"));

            // The tray menu is built once, at launch. Without this it would
            // stay in the language that was current then until the next launch.
            L.Changed += () =>
            {
                open.Header = L.T("app.window.open");
                quitItem.Header = L.T("app.window.quit");
            };
            quitItem.Click += (_, _) => quit();

            var tray = new TrayIcon
            {
                Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                    new Uri("avares://Nook/Assets/nook.ico"))),
                ToolTipText = "Nook",
                Menu = new NativeMenu
                {
                    Items =
                    {
                        open,
                        new NativeMenuItemSeparator(),
                        quitItem,
                    }
                },
                IsVisible = true,
            };
            tray.Clicked += (_, _) => show();

            // Launching Nook from the Start menu while it is already running
            // should bring up the window the user is looking for, not spawn a
            // second copy. Program.Main set this up.
            var signal = Program.ShowSignal;
            if (signal is not null)
            {
                // The auto-reset event wakes one wait per Set, so each later launch brings the
                // window up once. The wait blocks, so it runs on its own thread and hands the work
                // to the UI thread.
                new Thread(() =>
                {
                    while (signal.WaitOne())
                        Avalonia.Threading.Dispatcher.UIThread.Post(show);
                })
                { IsBackground = true, Name = "show-signal" }.Start();
            }

            // Another process asking the running copy to quit. Setting
            // `quitting` from here is safe (no await between the set and the
            // Closing event firing), and `desktop.Shutdown()` ends an
            // OnExplicitShutdown app.
            var quitSignal = Program.QuitSignal;
            if (quitSignal is not null)
                new Thread(() =>
                {
                    // This waits only once, because after quit there is nothing left to wait for.
                    if (quitSignal.WaitOne())
                        Avalonia.Threading.Dispatcher.UIThread.Post(quit);
                })
                { IsBackground = true, Name = "quit-signal" }.Start();

            // The tray icon is registered only after its menu and handlers exist.
            TrayIcon.SetIcons(this, new TrayIcons { tray });

            // A frozen zoom window must never outlive the process.
            desktop.Exit += (_, _) => ZoomNative.Shutdown();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
