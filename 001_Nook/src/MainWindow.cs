using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Nook.Core;
using Nook.Ui;

namespace Nook;

public partial class MainWindow : Window
{
    // The one place Nook's UI attaches to Core. Everything below goes
    // through it; nothing touches the protocol.
    private readonly Store store = new();

    /// <summary>
    /// This is assigned in the constructor, after the handlers it may depend on are in place.
    /// </summary>
    private readonly Notifier notifier;

    // What the content area is currently showing.
    private Phase? showing;

    public MainWindow()
    {
        InitializeComponent();
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        Title = "Nook";
        Width = 1240;
        Height = 800;
        MinWidth = 820;
        MinHeight = 520;
        // ShowPhase ignores the exit kind and returns early when the phase is unchanged, so
        // raising Changed repeatedly does not rebuild the view.
        store.Changed += exitKind => ShowPhase();

        // Changing the language repaints everything that is showing, the
        // same way Changed does: each view is rebuilt in the new language.
        L.Changed += () =>
        {
            // This clears the cached phase so ShowPhase rebuilds the view even though the phase
            // has not changed.
            showing = null;
            ShowPhase();
        };
        store.ThemeChanged += theme =>
        {
            if (Application.Current is not { } app)
                return;
            // Anything other than "dark" or "system", including null, falls back to Light. For
            // example, "dark" gives Dark and "system" gives Default.
            var variant = theme switch
            {
                "dark" => ThemeVariant.Dark,
                "system" => ThemeVariant.Default,
                _ => ThemeVariant.Light,
            };
            // Assigning only on a real change avoids raising ActualThemeVariantChanged and
            // rebuilding every view for nothing.
            if (app.RequestedThemeVariant != variant)
                app.RequestedThemeVariant = variant;
        };
        // When the actual theme changes, every view is rebuilt so that it
        // picks up the new appearance.
        if (Application.Current is { } appForTheme)
            appForTheme.ActualThemeVariantChanged += (_, _) =>
            {
                showing = null;
                ShowPhase();
            };
        // No crash box: the window is simply still there the next frame.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Program.Crash("(kept running) " + e.Exception);
            // Marking the exception handled keeps the dispatcher running. It is logged first, then
            // handed to the store.
            e.Handled = true;
            store.Report(e.Exception);
        };
        notifier = new Notifier(this, store);

        CallWindow.Attach(this, store);

        // Whether the window is active is passed on to the store.
        Activated += (_, _) => store.SetWindowActive(true);
        Deactivated += (_, _) => store.SetWindowActive(false);

        Updater.Shared.Start();

        // The first view is drawn before the store starts, so a window appears straight away.
        // Start is not awaited here, so the constructor does not block.
        ShowPhase();
        _ = Begin();
    }

    private async Task Begin()
    {
        await store.Start();
    }

    public Store Store => store;

    // ---- Phases -------------------------------------------------

    private void ShowPhase()
    {
        if (showing == store.Phase)
            return;
        showing = store.Phase;

        // Any phase not named here shows an indeterminate progress bar.
        Content = store.Phase switch
        {
            Phase.SignedOut => new SignInView(store),
            Phase.Ready => new Ui.MainView(store),
            Phase.NoWorkspace => RootStates.NoWorkspace(store),
            Phase.Failed => RootStates.Failed(store),
            _ => new ProgressBar { IsIndeterminate = true, Width = 160,
                                   HorizontalAlignment = HorizontalAlignment.Center,
                                   VerticalAlignment = VerticalAlignment.Center },
        };
    }
}
