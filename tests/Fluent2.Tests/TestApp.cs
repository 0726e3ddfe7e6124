/*
 * Registers a headless Avalonia application, styled with the Fluent2 theme, as the app that the
 * Avalonia xUnit test attributes run tests in.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent2;

[assembly: AvaloniaTestApplication(typeof(Fluent2.Tests.TestApp))]

namespace Fluent2.Tests;

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new Fluent2Theme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
