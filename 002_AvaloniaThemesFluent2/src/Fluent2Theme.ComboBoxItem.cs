using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : global::Avalonia.Styling.Styles, global::Avalonia.Controls.IResourceNode
    {
        private partial class d
        {
            public static object Build_2217(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                return new ImmutableSolidColorBrush((uint)(16777215));
            }

            public static object Build_2218(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                return new ImmutableSolidColorBrush((uint)(16777215));
            }

            public static object Build_2219(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                return new ImmutableSolidColorBrush((uint)(16777215));
            }

            public static object Build_2220(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var theme = new ControlTheme();
                // Pushing the theme makes it the outermost parent for resource lookups made while
                // its setters are built. It is popped just before the return, so every push below
                // must be matched by a pop in the same order.
                context.PushParent(theme);
                theme.TargetType =
                    typeof(global::Avalonia.Controls.Shapes.Rectangle);
                // Fixed values such as this alignment need no parent or lookup, so the setter is
                // built inline without touching the context stack.
                theme.Add(new global::Avalonia.Styling.Setter()
                {
                    Property = global::Avalonia.Layout.Layoutable
                        .HorizontalAlignmentProperty,
                    Value = global::Avalonia.Layout
                        .HorizontalAlignment.Left,
                });

                var heightSetter = new global::Avalonia.Styling.Setter();
                // Each setter is pushed as the innermost parent before its resource is resolved,
                // then popped before it is added to the theme. This keeps the stack back to just
                // the theme between setters.
                context.PushParent(heightSetter);
                heightSetter.Property =
                    global::Avalonia.Layout.Layoutable.HeightProperty;
                var heightResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        (object)"ComboBoxItemPillHeight");
                // Setting ProvideTargetProperty tells the extension that its result goes into
                // Setter.Value. It is cleared right after, so the next lookup never sees a stale
                // target.
                context.ProvideTargetProperty = XamlIlHelpers
                    .SetterValuePropertyInfo();
                // A static resource is resolved once, here, while the theme is being built. Later
                // changes to the resource under this key are not reflected in the setter.
                var height = heightResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                heightSetter.Value =
                    (global::System.Object)height;
                context.PopParent();
                theme.Add(heightSetter);

                var widthSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(widthSetter);
                widthSetter.Property =
                    global::Avalonia.Layout.Layoutable.WidthProperty;
                var widthResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        (object)"ComboBoxItemPillWidth");
                context.ProvideTargetProperty = XamlIlHelpers
                    .SetterValuePropertyInfo();
                var width = widthResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                widthSetter.Value = (global::System
                    .Object)width;
                context.PopParent();
                theme.Add(widthSetter);

                var fillSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(fillSetter);
                fillSetter.Property =
                    global::Avalonia.Controls.Shapes.Shape.FillProperty;
                // Unlike the size and radius setters, the fill uses a dynamic resource. The value
                // it provides tracks the key, so the pill's Fill follows later changes to that
                // resource instead of being fixed at build time.
                var fillResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        (object)"ComboBoxItemPillFill");
                context.ProvideTargetProperty = XamlIlHelpers
                    .SetterValuePropertyInfo();
                var fill = fillResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                fillSetter.Value =
                    (global::System.Object)fill;
                context.PopParent();
                theme.Add(fillSetter);

                var radiusXSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(radiusXSetter);
                radiusXSetter.Property =
                    global::Avalonia.Controls.Shapes.Rectangle.RadiusXProperty;
                // RadiusX and RadiusY below read the same key, so both corner radii are always
                // equal.
                var radiusXResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        (object)"ComboBoxItemPillCornerRadius");
                context.ProvideTargetProperty = XamlIlHelpers
                    .SetterValuePropertyInfo();
                var radiusX = radiusXResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                radiusXSetter.Value = (global::System
                    .Object)radiusX;
                context.PopParent();
                theme.Add(radiusXSetter);

                var radiusYSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(radiusYSetter);
                radiusYSetter.Property =
                    global::Avalonia.Controls.Shapes.Rectangle.RadiusYProperty;
                var radiusYResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        (object)"ComboBoxItemPillCornerRadius");
                context.ProvideTargetProperty = XamlIlHelpers
                    .SetterValuePropertyInfo();
                var radiusY = radiusYResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                radiusYSetter.Value = (global::System
                    .Object)radiusY;
                context.PopParent();
                theme.Add(radiusYSetter);

                theme.Add(new global::Avalonia.Styling
                    .Setter()
                {
                    // With RelativeUnit.Absolute, the 0.5, 0.5 values are measured in units from
                    // the rectangle's top-left corner, not as fractions of its size.
                    Property =
                        global::Avalonia.Visual.RenderTransformOriginProperty,
                    Value = new global::Avalonia
                        .RelativePoint(0.5, 0.5, global::Avalonia
                            .RelativeUnit.Absolute),
                });
                // This pops the theme pushed at the start and leaves the context stack as it was
                // on entry.
                context.PopParent();
                return theme;
            }

            /// <summary>
            /// Builds a ComboBoxItem theme whose only content is its base theme, so it behaves
            /// exactly like the theme stored under DefaultComboBoxItemTheme.
            /// </summary>
            public static object Build_2221(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var theme = new ControlTheme();
                context.PushParent(theme);
                theme.TargetType =
                    typeof(global::Avalonia.Controls.ComboBoxItem);
                var baseThemeResource =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        (object)"DefaultComboBoxItemTheme");
                // The target here is ControlTheme.BasedOn rather than Setter.Value, so the lookup
                // knows the value is meant as a base theme.
                context.ProvideTargetProperty = XamlIlHelpers
                    .ControlThemeBasedOnPropertyInfo();
                var baseTheme = baseThemeResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // A resource that is not a ControlTheme makes this cast throw
                // InvalidCastException. A null result passes through and leaves the theme with no
                // base.
                theme.BasedOn = (global::Avalonia
                    .Styling.ControlTheme)baseTheme;
                context.PopParent();
                return theme;
            }
        }
    }
}
