/*
 * Builds brush objects for the theme's resources, each from a static method that receives the
 * IServiceProvider of the resource lookup in progress. Accent brushes bind their color through a
 * dynamic resource reference, so they keep following the referenced color. Most others resolve
 * their colors through static resource references and gradient stops. A few build fixed colors
 * that don't depend on any resource. The private helpers at the end do the shared work: creating
 * the bound solid brush, resolving a static color into a brush or stop, and building the
 * vertically mirrored gradient used by several elevation borders.
 */
using System;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Avalonia.Styling.Styles, IResourceNode
    {
        private partial class ResourceBuilders
        {
            public static object AccentLight2BrushA(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorLight2");
            }

            public static object AccentBrush(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColor");
            }

            public static object AccentLight2BrushB(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorLight2");
            }

            public static object AccentLight2Brush90(IServiceProvider serviceProvider)
            {
                // DynamicBrush returns a SolidColorBrush rather than object, so Opacity can be set
                // here. Opacity scales the alpha of the bound color, so the dynamic binding still
                // decides the color itself.
                var brush = DynamicBrush(serviceProvider, "SystemAccentColorLight2");
                brush.Opacity = 0.9;
                return brush;
            }

            public static object AccentLight2Brush80(IServiceProvider serviceProvider)
            {
                var brush = DynamicBrush(serviceProvider, "SystemAccentColorLight2");
                brush.Opacity = 0.8;
                return brush;
            }

            public static object AccentLight2BrushC(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorLight2");
            }

            public static object SolidBackgroundBaseBrush(IServiceProvider serviceProvider)
            {
                return StaticBrush(serviceProvider, "SolidBackgroundFillColorBase");
            }

            /// <summary>
            /// Absolute coordinates make the gradient span a fixed 3-unit band from the top edge.
            /// For example, the 0.33 stop falls at about y = 1, and the stop at 1 falls at y = 3.
            /// Below y = 3, the default Pad spread fills the rest of the border with the last
            /// stop's color.
            /// </summary>
            public static object ControlElevationBorderBrush(IServiceProvider serviceProvider)
            {
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(0, 3, RelativeUnit.Absolute)
                };
                brush.GradientStops.Add(StaticStop(serviceProvider, 0.33, "ControlStrokeColorSecondary"));
                brush.GradientStops.Add(StaticStop(serviceProvider, 1, "ControlStrokeColorDefault"));
                return brush;
            }

            /// <summary>
            /// Relative coordinates stretch this gradient over the full height of whatever it
            /// paints. The top half is the default stroke color, from 50% to 70% it blends into the
            /// secondary color, and past 70% it stays secondary.
            /// </summary>
            public static object ControlStrokeGradientBrush(IServiceProvider serviceProvider)
            {
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
                };
                brush.GradientStops.Add(StaticStop(serviceProvider, 0.5, "ControlStrokeColorDefault"));
                brush.GradientStops.Add(StaticStop(serviceProvider, 0.7, "ControlStrokeColorSecondary"));
                return brush;
            }

            /// <summary>
            /// This is the same 3-unit band as ControlElevationBorderBrush, but mirrored by
            /// FlippedGradientBrush so the band sits at the bottom edge of the painted area instead
            /// of the top.
            /// </summary>
            public static object AccentControlElevationBorderBrush(IServiceProvider serviceProvider)
            {
                var brush = FlippedGradientBrush(3);
                brush.GradientStops.Add(StaticStop(serviceProvider, 0.33, "ControlStrokeColorOnAccentSecondary"));
                brush.GradientStops.Add(StaticStop(serviceProvider, 1, "ControlStrokeColorOnAccentDefault"));
                return brush;
            }

            public static object StrongStrokeElevationBorderBrush(IServiceProvider serviceProvider)
            {
                var brush = FlippedGradientBrush(2);
                brush.GradientStops.Add(StaticStop(serviceProvider, 0.5, "ControlStrongStrokeColorDefault"));
                brush.GradientStops.Add(StaticStop(serviceProvider, 1, "ControlStrokeColorDefault"));
                return brush;
            }

            public static object AccentStrokeElevationBorderBrush(IServiceProvider serviceProvider)
            {
                var brush = FlippedGradientBrush(2);
                var accentStop = new GradientStop { Offset = 1 };
                // The accent color comes from a dynamic resource, so this stop is bound directly
                // rather than going through SetColor. The other stop is resolved through
                // StaticStop.
                accentStop.Bind(GradientStop.ColorProperty, new DynamicResourceExtension("SystemAccentColorLight2").ProvideValue(serviceProvider));
                brush.GradientStops.Add(accentStop);
                brush.GradientStops.Add(StaticStop(serviceProvider, 1, "ControlStrokeColorDefault"));
                return brush;
            }

            /// <summary>
            /// These fixed-color brushes ignore serviceProvider. Each call returns a new,
            /// independent brush instance.
            /// </summary>
            public static object Gray2CBrushA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF2C2C2C) };
            }

            public static object Gray2CBrushB(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF2C2C2C) };
            }

            public static object GrayF9BrushA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFF9F9F9) };
            }

            public static object GrayF9BrushB(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFF9F9F9) };
            }

            public static object Gray1CBrushA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF1C1C1C) };
            }

            public static object Gray1CBrushB(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF1C1C1C) };
            }

            public static object AccentDark1BrushA(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorDark1");
            }

            public static object AccentDark1BrushB(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorDark1");
            }

            public static object AccentDark2BrushA(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorDark2");
            }

            public static object AccentDark2BrushB(IServiceProvider serviceProvider)
            {
                return DynamicBrush(serviceProvider, "SystemAccentColorDark2");
            }

            public static object TextPrimaryBrush(IServiceProvider serviceProvider)
            {
                return StaticBrush(serviceProvider, "TextFillColorPrimary");
            }

            /// <summary>
            /// The DynamicResourceExtension result is passed straight to Bind. The brush's Color
            /// therefore updates whenever the resource under colorKey changes in the scope the
            /// provider describes.
            /// </summary>
            private static SolidColorBrush DynamicBrush(IServiceProvider serviceProvider, string colorKey)
            {
                var brush = new SolidColorBrush();
                brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension(colorKey).ProvideValue(serviceProvider));
                return brush;
            }

            /// <summary>
            /// The StaticResourceExtension result may be either a ready value or a binding, so
            /// assigning it is left to SetColor.
            /// </summary>
            private static SolidColorBrush StaticBrush(IServiceProvider serviceProvider, string colorKey)
            {
                var brush = new SolidColorBrush();
                SetColor(brush, SolidColorBrush.ColorProperty, new StaticResourceExtension(colorKey).ProvideValue(serviceProvider));
                return brush;
            }

            /// <summary>
            /// The offset is a fraction of the brush's start-to-end line, not a pixel position.
            /// </summary>
            private static GradientStop StaticStop(IServiceProvider serviceProvider, double offset, string colorKey)
            {
                var stop = new GradientStop { Offset = offset };
                SetColor(stop, GradientStop.ColorProperty, new StaticResourceExtension(colorKey).ProvideValue(serviceProvider));
                return stop;
            }

            /// <summary>
            /// Start and end are absolute, so endY is a distance in device-independent units from
            /// the top. The ScaleY = -1 transform around the relative center (0.5, 0.5) mirrors the
            /// gradient vertically within the painted bounds. With endY = 2, the stops land in the
            /// bottom 2 units, and offset 0 sits at the very bottom edge.
            /// </summary>
            private static LinearGradientBrush FlippedGradientBrush(double endY)
            {
                return new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(0, endY, RelativeUnit.Absolute),
                    TransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    Transform = new ScaleTransform { ScaleY = -1 }
                };
            }

            /// <summary>
            /// StaticResourceExtension.ProvideValue can return a BindingBase instead of the value
            /// itself, so this helper branches on the type. A binding is attached with Bind.
            /// Anything else is assigned directly with SetValue to the Color property.
            /// </summary>
            private static void SetColor(AvaloniaObject target, StyledProperty<Color> property, object value)
            {
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
