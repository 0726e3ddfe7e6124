/*
 * Builds Fluent2 calendar resources in code: brush factories that look up text-control button
 * resources, and control themes for Calendar and CalendarButton. Each public builder takes the
 * service provider of the current resource lookup and either resolves a keyed static resource or
 * assembles a ControlTheme. CalendarTheme and CalendarButtonTheme take their setters from other
 * keyed themes through BasedOn, so those keys must be resolvable through the same provider when
 * the builders run. DefaultCalendarTheme installs DefaultCalendarTemplate as a function template,
 * so each templated Calendar gets its own root panel and CalendarItem.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Avalonia.Styling.Styles, Avalonia.Controls.IResourceNode
    {
        /// <summary>
        /// Nested static-style holder whose methods act as resource factories, each taking an
        /// IServiceProvider and returning a plain object for the caller to use as the resource
        /// value.
        /// </summary>
        private class Builders
        {
            /// <summary>
            /// Resolves a key once, at call time, with the given provider, so later changes to that
            /// resource do not reach the returned value, unlike the DynamicResourceExtension
            /// setters further down.
            /// </summary>
            private static object StaticResource(IServiceProvider serviceProvider, string key)
            {
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }

            /// <summary>
            /// The First* factories map one to one onto TextControlButton* keys for background,
            /// foreground and border brush in normal, pointer-over and pressed states.
            /// </summary>
            public static object FirstButtonBackground(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackground");
            }

            public static object FirstButtonBackgroundPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackgroundPointerOver");
            }

            public static object FirstButtonBackgroundPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackgroundPressed");
            }

            public static object FirstButtonForeground(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForeground");
            }

            public static object FirstButtonForegroundPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForegroundPointerOver");
            }

            public static object FirstButtonForegroundPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForegroundPressed");
            }

            public static object FirstButtonBorderBrush(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrush");
            }

            public static object FirstButtonBorderBrushPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrushPointerOver");
            }

            public static object FirstButtonBorderBrushPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrushPressed");
            }

            /// <summary>
            /// Resolves the same key as FirstButtonBorderBrush, so both return the resource stored
            /// under TextControlButtonBorderBrush.
            /// </summary>
            public static object FirstButtonBorderBrushOther(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrush");
            }

            /// <summary>
            /// The Second* factories repeat the First* key mapping exactly, including the Other
            /// variant that reuses TextControlButtonBorderBrush.
            /// </summary>
            public static object SecondButtonBackground(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackground");
            }

            public static object SecondButtonBackgroundPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackgroundPointerOver");
            }

            public static object SecondButtonBackgroundPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBackgroundPressed");
            }

            public static object SecondButtonForeground(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForeground");
            }

            public static object SecondButtonForegroundPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForegroundPointerOver");
            }

            public static object SecondButtonForegroundPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonForegroundPressed");
            }

            public static object SecondButtonBorderBrush(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrush");
            }

            public static object SecondButtonBorderBrushPointerOver(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrushPointerOver");
            }

            public static object SecondButtonBorderBrushPressed(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrushPressed");
            }

            public static object SecondButtonBorderBrushOther(IServiceProvider serviceProvider)
            {
                return StaticResource(serviceProvider, "TextControlButtonBorderBrush");
            }

            /// <summary>
            /// Returns an empty Calendar theme that inherits every setter from the
            /// DefaultCalendarTheme resource; the cast throws InvalidCastException if that key
            /// resolves to something other than a ControlTheme.
            /// </summary>
            public static object CalendarTheme(IServiceProvider serviceProvider)
            {
                return new ControlTheme(typeof(Calendar))
                {
                    BasedOn = (ControlTheme)StaticResource(serviceProvider, "DefaultCalendarTheme")
                };
            }

            /// <summary>
            /// Assembles the full Calendar theme, where most values are dynamic resource references
            /// and the template is produced by DefaultCalendarTemplate.
            /// </summary>
            public static object DefaultCalendarTheme(IServiceProvider serviceProvider)
            {
                ControlTheme theme = new ControlTheme(typeof(Calendar));
                // Dynamic references keep colors, corner radius and font size tied to the current
                // resource dictionaries, so a theme variant switch updates a live Calendar.
                theme.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CalendarForeground")));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CalendarBackground")));
                theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("CalendarBorderBrush")));
                // Border thickness is a fixed value of 1 on all four sides, not a resource, so it
                // does not follow theme changes.
                theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));
                theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("OverlayCornerRadius")));
                theme.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
                theme.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
                theme.Add(new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("CalendarFontSize")));
                // FuncControlTemplate calls DefaultCalendarTemplate once for each Calendar the
                // theme is applied to, with that control's name scope.
                theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Calendar>(DefaultCalendarTemplate)));
                return theme;
            }

            /// <summary>
            /// Builds the visual tree of a Calendar: a StackPanel root holding a single
            /// CalendarItem, with both registered under their PART_ names in the template scope.
            /// </summary>
            private static Control DefaultCalendarTemplate(Calendar calendar, INameScope scope)
            {
                StackPanel root = new StackPanel { Name = "PART_Root" };
                // Calendar finds its template parts by these names when the template is applied,
                // so the registered names must not change.
                scope.Register("PART_Root", root);
                root.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                // Template priority lets these values take part in normal property precedence
                // instead of being set as local values; clipping keeps the month view inside the
                // root's bounds.
                root.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                // The item is added to the root before it is named and registered; every visible
                // calendar surface sits inside it.
                CalendarItem calendarItem = new CalendarItem();
                root.Children.Add(calendarItem);
                calendarItem.Name = "PART_CalendarItem";
                scope.Register("PART_CalendarItem", calendarItem);
                // Template bindings forward the Calendar's own brushes, thickness and radius, set
                // by the theme's setters above, to the CalendarItem that draws them.
                calendarItem.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                calendarItem.Bind(TemplatedControl.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                calendarItem.Bind(TemplatedControl.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                calendarItem.Bind(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                // The header brush goes from Calendar.HeaderBackgroundProperty to the separate
                // CalendarItem.HeaderBackgroundProperty, so the Calendar's value reaches the
                // item's header.
                calendarItem.Bind(CalendarItem.HeaderBackgroundProperty, new TemplateBinding(Calendar.HeaderBackgroundProperty));
                return root;
            }

            /// <summary>
            /// Same pattern as CalendarTheme: a CalendarButton theme that inherits from the
            /// DefaultCalendarButton resource and fails the cast if that key is not a ControlTheme.
            /// </summary>
            public static object CalendarButtonTheme(IServiceProvider serviceProvider)
            {
                return new ControlTheme(typeof(CalendarButton))
                {
                    BasedOn = (ControlTheme)StaticResource(serviceProvider, "DefaultCalendarButton")
                };
            }
        }
    }
}
