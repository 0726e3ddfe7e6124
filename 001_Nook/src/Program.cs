using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Nook;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Diagnostic only, and exits before a second instance is checked
        // for, so it can run while a real Nook is open.
        var selfTest = Environment.GetEnvironmentVariable("NOOK_ZOOM_SELFTEST");
        // Any non-empty value runs the self-test and uses its result as the exit code.
        if (!string.IsNullOrEmpty(selfTest))
        {
            Environment.ExitCode = Nook.Core.ZoomNative.SelfTest(selfTest);
            return;
        }

        // One instance. Opening Nook while it is already running brings the
        // window forward instead of asking the person to choose a message:
        // they opened it because they wanted Nook, and Nook was already there.
        if (OperatingSystem.IsWindows())
        {
            // The named event is created before anything else starts. "first" is false only when a
            // running copy already owns it.
            ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
                "ObsaNex.Nook.Show", out bool first);
            if (!first)
            {
                // This wakes the running copy's show-signal thread, after which this launch exits
                // without starting the UI.
                ShowSignal.Set();
                return;
            }

            // Lets another process ask the running copy to quit.
            QuitSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
                "ObsaNex.Nook.Quit");
        }

        // Past this line there is no console and nobody at Terminal, so a
        // failure that reaches this handler would otherwise vanish without
        // a trace. Catching it here is the last chance to leave one.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Crash(e.ExceptionObject);
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            Crash(e);
            // The exception is rethrown after logging so the process still fails in the normal
            // way.
            throw;
        }
    }

    // What launching finds once a copy is already running. Created in Main.
    public static EventWaitHandle ShowSignal;

    // Signalled to make the copy that is actually running quit.
    // See App.OnFrameworkInitializationCompleted.
    public static EventWaitHandle QuitSignal;

    // A native crash is a different matter: the runtime terminates the
    // process without invoking this handler, so one that reaches Crash has
    // been caught by managed code.
    internal static void Crash(object e)
    {
        try
        {
            // The folder is created if it is missing, and each crash is appended, so earlier
            // entries are kept.
            var dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Nook");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"{DateTime.Now:u} {typeof(Program).Assembly.GetName().Version}\n{e}\n\n");
        }
        catch { /* nowhere to write; the process is ending anyway */ }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
