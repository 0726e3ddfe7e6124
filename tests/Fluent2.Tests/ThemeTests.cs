/*
 * Checks the Fluent2 theme inside the headless test app. It confirms that common templated
 * controls get templates holding their named parts, and that every resource key named in the
 * theme's axaml and C# sources resolves under both the light and dark variants. It also checks
 * that a density setting on the application changes the content font size.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Themes.Fluent2;
using Avalonia.VisualTree;
using Xunit;

namespace Fluent2.Tests;

public class ThemeTests
{
    /// <summary>
    /// Puts the control in a shown window so it joins a visual tree and picks up the theme's
    /// styles, then applies its template so the parts exist before the caller looks for them.
    /// </summary>
    private static T Show<T>(T control) where T : Control
    {
        var window = new Window { Content = control };
        window.Show();
        control.ApplyTemplate();
        return control;
    }

    [AvaloniaTheory]
    [InlineData(typeof(Button), "PART_ContentPresenter")]
    [InlineData(typeof(TextBox), "PART_TextPresenter")]
    [InlineData(typeof(ComboBox), "PART_Popup")]
    [InlineData(typeof(NumericUpDown), "PART_TextBox")]
    public void Controls_get_templates_with_their_parts(Type type, string part)
    {
        var control = Show((TemplatedControl)Activator.CreateInstance(type)!);

        Assert.NotNull(control.Template);
        // Searches the whole visual tree below the control, so a part nested deep inside other
        // template children still counts.
        Assert.Contains(control.GetVisualDescendants(), v => v is Control { Name: var name } && name == part);
    }

    [AvaloniaFact]
    public void Every_key_the_axaml_and_the_builders_reference_resolves_in_light_and_dark()
    {
        // Reads the theme's axaml and C# sources, which are copied beside the test assembly. Keys
        // come from x:Key, ResourceKey and DynamicResource in the axaml, and from the quoted
        // string arguments of the resource-building calls in the code.
        var axaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Fluent2Theme.axaml"));
        var code = string.Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "src"), "*.cs")
            .Select(File.ReadAllText));
        var keys = Regex.Matches(axaml, "(?:x:Key=\"|ResourceKey=\"|DynamicResource )(\\w+)")
            .Concat(Regex.Matches(code,
                "(?:ResourceExtension\\(\\s*(?:\\(object\\))?|ResourceKey\\s*=\\s*|FindControlTheme\\(|(?:Resource|Brush|Stop)\\(\\w+,\\s*(?:[\\d.]+d?,\\s*)?)@?\"(\\w+)\""))
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        var theme = new Fluent2Theme();

        // Each unresolved key is reported with its variant, as in Dark:Key, so a key defined for
        // only one variant still fails the test.
        var missing = new[] { ThemeVariant.Light, ThemeVariant.Dark }
            .SelectMany(v => keys.Where(k => !theme.TryGetResource(k, v, out _)).Select(k => $"{v}:{k}"))
            .ToList();

        Assert.Empty(missing);
    }

    [AvaloniaFact]
    public void Density_key_on_the_application_sets_the_font_size()
    {
        // The density key is set before the new theme is created. It is removed in finally so that
        // later tests in the same application get the default density.
        Application.Current!.Resources[Fluent2Theme.FluentDensityKey] = "Compact";
        try
        {
            var theme = new Fluent2Theme();

            Assert.True(theme.TryGetResource("ControlContentThemeFontSize", null, out var size));
            // Compact density is expected to give a content font size of 12, compared as a double.
            Assert.Equal(12d, size);
        }
        finally
        {
            Application.Current.Resources.Remove(Fluent2Theme.FluentDensityKey);
        }
    }
}
