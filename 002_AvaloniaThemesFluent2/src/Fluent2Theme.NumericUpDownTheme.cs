/*
 * Builds code-defined control themes for NumericUpDown, resolving every resource through the
 * service provider supplied by the caller, so that provider must be able to resolve the named
 * resources when these methods run. NumericUpDownTheme only derives from the default NumericUpDown
 * theme resource. NumericUpDownControl sets text-box-like appearance properties from dynamic
 * resources and installs a template built by BuildNumericUpDownTemplate. Its nested styles then
 * reshape the inner PART_TextBox corners according to spinner placement and visibility, add a
 * clear button while editing, and recolor the spinner border on error. A static key list and a
 * helper resolve command bar button brushes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme
{
    /// <summary>
    /// Twelve keys in three groups (background, foreground, border brush), each giving the normal,
    /// pointer-over, pressed and disabled variants in that order.
    /// </summary>
    private static readonly string[] CommandBarButtonResourceKeys =
    {
        "CommandBarButtonBackground",
        "CommandBarButtonBackgroundPointerOver",
        "CommandBarButtonBackgroundPressed",
        "CommandBarButtonBackgroundDisabled",
        "CommandBarButtonForeground",
        "CommandBarButtonForegroundPointerOver",
        "CommandBarButtonForegroundPressed",
        "CommandBarButtonForegroundDisabled",
        "CommandBarButtonBorderBrush",
        "CommandBarButtonBorderBrushPointerOver",
        "CommandBarButtonBorderBrushPressed",
        "CommandBarButtonBorderBrushDisabled",
    };

    /// <summary>
    /// Resolves the key as a static resource, so the value is read once at call time and does not
    /// follow later resource changes, unlike the DynamicResourceExtension setters below.
    /// </summary>
    private static object CommandBarButtonResource(IServiceProvider serviceProvider, string key) =>
        new StaticResourceExtension(key).ProvideValue(serviceProvider);

    /// <summary>
    /// Adds no setters of its own and inherits everything from the resource keyed
    /// "DefaultNumericUpDownTheme", built with nameof. The explicit cast throws if that resource is
    /// not a ControlTheme.
    /// </summary>
    private static ControlTheme NumericUpDownTheme(IServiceProvider serviceProvider)
    {
        return new ControlTheme(typeof(NumericUpDown))
        {
            BasedOn = (ControlTheme)new StaticResourceExtension($"Default{nameof(NumericUpDown)}Theme")
                .ProvideValue(serviceProvider),
        };
    }

    /// <summary>
    /// A skin for <see cref='Avalonia.Controls.NumericUpDown'/>.
    /// </summary>
    private static ControlTheme NumericUpDownControl(IServiceProvider serviceProvider)
    {
        // Dynamic resources keep these setters tied to the resource keys, so theme-variant
        // switches restyle existing controls. The template is a factory delegate, so each control
        // gets its own tree. Among the Children styles, a later matching style wins for the same
        // property. With the spinner on its default side, only the first style applies. With
        // ButtonSpinnerLocation set to Left, the second overrides it. With ShowButtonSpinner
        // false, the third restores the unfiltered radius whatever the location.
        return
            new ControlTheme(typeof(NumericUpDown))
            {
                Setters =
                {
                    new Setter(
                        TemplatedControl.ForegroundProperty,
                        new DynamicResourceExtension("TextControlForeground").ProvideValue(serviceProvider)),
                    new Setter(
                        TemplatedControl.BackgroundProperty,
                        new DynamicResourceExtension("TextControlBackground").ProvideValue(serviceProvider)),
                    new Setter(
                        NumericUpDown.PlaceholderForegroundProperty,
                        new DynamicResourceExtension("TextControlPlaceholderForeground").ProvideValue(serviceProvider)),
                    new Setter(
                        TemplatedControl.BorderThicknessProperty,
                        new DynamicResourceExtension("TextControlThemeBorderThickness").ProvideValue(serviceProvider)),
                    new Setter(
                        TemplatedControl.BorderBrushProperty,
                        new DynamicResourceExtension("TextControlBorderBrush").ProvideValue(serviceProvider)),
                    new Setter(
                        Layoutable.MinHeightProperty,
                        new DynamicResourceExtension("TextControlThemeMinHeight").ProvideValue(serviceProvider)),
                    new Setter(
                        Layoutable.MinWidthProperty,
                        new DynamicResourceExtension("TextControlThemeMinWidth").ProvideValue(serviceProvider)),
                    new Setter(TemplatedControl.PaddingProperty,
                        new DynamicResourceExtension("TextControlThemePadding").ProvideValue(serviceProvider)),
                    new Setter(TemplatedControl.CornerRadiusProperty,
                        new DynamicResourceExtension("ControlCornerRadius").ProvideValue(serviceProvider)),
                    new Setter(NumericUpDown.VerticalContentAlignmentProperty,
                        VerticalAlignment.Center),

                    new Setter(
                        TemplatedControl.TemplateProperty,
                        new ControlTemplate
                        {
                            Content = new Func<IServiceProvider, object>(BuildNumericUpDownTemplate),
                        }),
                },
                Children =
                {
                    new Style(x => x.Nesting().Template().OfType<TextBox>()
                        .Name("PART_TextBox"))
                    {
                        // The template binding reads the NumericUpDown's own CornerRadius and
                        // passes it through the converter resource. This keeps the text box radius
                        // in step with the outer control instead of fixing it once.
                        Setters =
                        {
                            new Setter(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty)
                            {
                                Converter = (IValueConverter)new StaticResourceExtension("LeftCornerRadiusFilterConverter")
                                    .ProvideValue(serviceProvider)
                            }.ProvideValue()),
                        }
                    },

                    new Style(x => x.Nesting()
                        .PropertyEquals(NumericUpDown.ButtonSpinnerLocationProperty, Location.Left)
                        .Template().OfType<TextBox>().Name("PART_TextBox"))
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty)
                            {
                                Converter = (IValueConverter)new StaticResourceExtension("RightCornerRadiusFilterConverter")
                                    .ProvideValue(serviceProvider)
                            }.ProvideValue()),
                        }
                    },

                    new Style(x =>
                        x.Nesting()
                            .PropertyEquals(NumericUpDown.ShowButtonSpinnerProperty, false)
                            .Template().OfType<TextBox>().Name("PART_TextBox"))
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.CornerRadiusProperty,
                                new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue()),
                        }
                    },

                    new Style(x =>
                        x.Nesting().Class("clearButton").Class(":focus-within")
                            .PropertyEquals(NumericUpDown.IsReadOnlyProperty, false)
                            .Template().OfType<TextBox>().Name("PART_TextBox")
                            .Not(y => y.OfType<TextBox>().Class(":empty")))
                    {
                        // Applies only while the control has the clearButton class, focus is
                        // within it, it is not read-only, and the text box is not empty. A
                        // Template creates fresh content from BuildNumericUpDownClearButton each
                        // time the setter applies. When any of these conditions stops holding, the
                        // style no longer matches and the button goes away.
                        Setters =
                        {
                            new Setter(TextBox.InnerRightContentProperty, new Template()
                            {
                                Content = new Func<IServiceProvider, object>(BuildNumericUpDownClearButton),
                            })
                        }
                    },

                    new Style(x => x.Nesting()
                        .Class(":error").Template().OfType<ButtonSpinner>().Name("PART_Spinner"))
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.BorderBrushProperty,
                                new DynamicResourceExtension("SystemFillColorCritical").ProvideValue(serviceProvider))
                        }
                    },
                }
            };
    }
}
