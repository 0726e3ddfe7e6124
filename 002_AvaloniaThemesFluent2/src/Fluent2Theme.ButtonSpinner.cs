/*
 * Builds ControlTheme objects for the repeat buttons, the flyout button and the ButtonSpinner
 * itself. Each builder sets a target type and bases the theme on a default theme looked up once
 * through the service provider, then layers setters on top. Static lookups resolve at build time,
 * while dynamic ones keep tracking later resource changes. The provider must be able to resolve
 * every named resource when a builder runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private partial class ThemeBuilders
        {
            /// <summary>
            /// Popup variant: a fixed 36 by 36 button that is neither a tab stop nor focusable, so
            /// Tab and keyboard focus pass it by.
            /// </summary>
            public static object BuildSpinnerPopupRepeatButtonTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                theme.TargetType = typeof(RepeatButton);
                // The cast throws InvalidCastException if the resolved value is not a
                // ControlTheme.
                theme.BasedOn = (ControlTheme)new StaticResourceExtension("DefaultRepeatButtonTheme").ProvideValue(serviceProvider);
                theme.Add(new Setter(InputElement.IsTabStopProperty, false));
                theme.Add(new Setter(InputElement.FocusableProperty, false));
                theme.Add(new Setter(Layoutable.WidthProperty, 36d));
                theme.Add(new Setter(Layoutable.HeightProperty, 36d));
                theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));
                // A dynamic resource keeps the setter following the thickness resource when it
                // changes. The inline builder uses the same key.
                theme.Add(new Setter(TemplatedControl.BorderThicknessProperty,
                    new DynamicResourceExtension("SpinnerPopupSpinButtonBorderThickness").ProvideValue(serviceProvider)));
                theme.Add(new Setter(TemplatedControl.FontSizeProperty, 16d));
                theme.Add(new Setter(TemplatedControl.CornerRadiusProperty,
                    new DynamicResourceExtension("ControlCornerRadius").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// Inline variant: unlike the popup one, it sets only a minimum width of 32 and
            /// stretches vertically, so its height follows the space its parent gives it.
            /// </summary>
            public static object BuildSpinnerInlineRepeatButtonTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                theme.TargetType = typeof(RepeatButton);
                theme.BasedOn = (ControlTheme)new StaticResourceExtension("DefaultRepeatButtonTheme").ProvideValue(serviceProvider);
                theme.Add(new Setter(InputElement.IsTabStopProperty, false));
                theme.Add(new Setter(InputElement.FocusableProperty, false));
                theme.Add(new Setter(Layoutable.MinWidthProperty, 32d));
                theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));
                theme.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
                theme.Add(new Setter(TemplatedControl.BorderThicknessProperty,
                    new DynamicResourceExtension("SpinnerPopupSpinButtonBorderThickness").ProvideValue(serviceProvider)));
                theme.Add(new Setter(TemplatedControl.FontSizeProperty, 16d));
                theme.Add(new Setter(TemplatedControl.CornerRadiusProperty,
                    new DynamicResourceExtension("ControlCornerRadius").ProvideValue(serviceProvider)));
                return theme;
            }

            public static object BuildSpinnerFlyoutButtonTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                theme.TargetType = typeof(Button);
                theme.BasedOn = (ControlTheme)new StaticResourceExtension("DefaultButtonTheme").ProvideValue(serviceProvider);

                // Keys added here belong to this theme, so controls using it find them before any
                // entry of the same name further up the resource tree.
                var resources = (ResourceDictionary)theme.Resources;
                resources.Add("FlyoutThemeMinWidth", 0d);
                resources.Add("FlyoutThemeMinHeight", 0d);
                // AddDeferred runs the factory only on first lookup. The pointer-over, pressed and
                // disabled keys all get the same color value as the Background and BorderBrush
                // setters below.
                resources.AddDeferred("ButtonBackgroundPointerOver", _ => new ImmutableSolidColorBrush(16777215u));
                resources.AddDeferred("ButtonBackgroundPressed", _ => new ImmutableSolidColorBrush(16777215u));
                resources.AddDeferred("ButtonBackgroundDisabled", _ => new ImmutableSolidColorBrush(16777215u));
                resources.AddDeferred("ButtonBorderBrushPointerOver", _ => new ImmutableSolidColorBrush(16777215u));
                resources.AddDeferred("ButtonBorderBrushPressed", _ => new ImmutableSolidColorBrush(16777215u));
                resources.AddDeferred("ButtonBorderBrushDisabled", _ => new ImmutableSolidColorBrush(16777215u));

                theme.Add(new Setter(InputElement.IsTabStopProperty, false));
                theme.Add(new Setter(InputElement.FocusableProperty, false));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
                theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u)));
                // Padding of 4 on every side; the zeroed flyout minimum sizes above leave the size
                // to this content.
                theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4d, 4d, 4d, 4d)));
                return theme;
            }

            /// <summary>
            /// Adds no setters of its own and only re-exposes the default ButtonSpinner theme
            /// through this builder.
            /// </summary>
            public static object BuildButtonSpinnerTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                theme.TargetType = typeof(ButtonSpinner);
                theme.BasedOn = (ControlTheme)new StaticResourceExtension("DefaultButtonSpinnerTheme").ProvideValue(serviceProvider);
                return theme;
            }
        }
    }
}
