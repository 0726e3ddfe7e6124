using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using NookServer;

[assembly: AvaloniaTestApplication(typeof(Nook.Views.Tests.TestApp))]

namespace Nook.Views.Tests;

public static class TestApp
{
    // Skia draws the text, so a click lands on what it would land on on screen.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Nook.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>The stub server, started once, with the client's settings in a folder of this run's own.</summary>
static class Stub
{
    [ModuleInitializer]
    internal static void Home()
    {
        var home = Directory.CreateTempSubdirectory("nook-views-").FullName;
        foreach (var v in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(v, home);
    }

    static readonly Lazy<WebApplication> server = new(() =>
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("NOOK_SERVER", app.Urls.First());
        return app;
    });

    public static State State => server.Value.State();

    /// <summary>Waits up to ten seconds, running the UI's queued work and frames meanwhile.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (DateTime.Now > end) throw new TimeoutException("The view never got there.");
        }
    }

    public static IEnumerable<T> All<T>(Visual v) => v.GetVisualDescendants().OfType<T>();
}
