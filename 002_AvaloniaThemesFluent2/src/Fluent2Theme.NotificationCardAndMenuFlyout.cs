/*
 * Builds resource values for a Fluent-style theme: control themes for the menu flyout presenter,
 * the notification card and its close button, two quadratic easing objects, and vector icon
 * geometries parsed from path markup. Each builder receives the IServiceProvider it uses to
 * resolve resource keys at build time and returns a new object on every call. The control themes
 * start from default themes fetched by key and add setters on top, so those keys must be
 * resolvable from the provider's scope before a builder runs.
 */
using System;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private static partial class ResourceBuilders
        {
            public static object BuildHorizontalMenuFlyoutPresenterTheme(IServiceProvider serviceProvider)
            {
                // BasedOn keeps every setter and template of the default presenter theme, so this
                // theme only overrides minimum width and the items panel; the cast throws if the
                // resolved value is not a ControlTheme.
                var theme = new ControlTheme(typeof(MenuFlyoutPresenter))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension("DefaultMenuFlyoutPresenterTheme").ProvideValue(serviceProvider)
                };
                // A dynamic lookup, unlike the static lookups elsewhere here, lets later changes
                // to the minimum-width resource reach presenters already using this theme.
                theme.Setters.Add(new Setter(Layoutable.MinWidthProperty,
                    new DynamicResourceExtension("HorizontalMenuFlyoutThemeMinWidth").ProvideValue(serviceProvider)));
                // FuncTemplate calls the factory each time a panel is needed, so every presenter
                // gets its own StackPanel instead of sharing one control that can have only one
                // parent.
                theme.Setters.Add(new Setter(ItemsControl.ItemsPanelProperty,
                    new FuncTemplate<Panel?>(CreateHorizontalItemsPanel)));
                return theme;
            }

            private static Panel? CreateHorizontalItemsPanel()
            {
                var panel = new StackPanel();
                // Orientation is set inside the BeginInit/EndInit bracket, so the panel is fully
                // configured before it is handed out.
                panel.BeginInit();
                // Template priority lets a local value on the panel override the horizontal
                // orientation, while ordinary style setters cannot.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.EndInit();
                return panel;
            }

            /// <summary>
            /// Each call returns a fresh easing instance rather than a shared one.
            /// </summary>
            public static object BuildQuadraticEaseIn(IServiceProvider serviceProvider)
            {
                return new QuadraticEaseIn();
            }

            public static object BuildQuadraticEaseOut(IServiceProvider serviceProvider)
            {
                return new QuadraticEaseOut();
            }

            /// <summary>
            /// Each call parses the fixed path markup into a new StreamGeometry, so every consumer
            /// of the icon resource gets its own geometry object; the icon builders below follow
            /// the same pattern.
            /// </summary>
            public static object BuildInfoIcon(IServiceProvider serviceProvider)
            {
                return StreamGeometry.Parse("M12 1.999c5.524 0 10.002 4.478 10.002 10.002 0 5.523-4.478 10.001-10.002 10.001-5.524 0-10.002-4.478-10.002-10.001C1.998 6.477 6.476 1.999 12 1.999Zm-.004 8.25a1 1 0 0 0-.992.885l-.007.116.003 5.502.007.117a1 1 0 0 0 1.987-.002L13 16.75l-.003-5.501-.007-.117a1 1 0 0 0-.994-.882ZM12 6.5a1.251 1.251 0 1 0 0 2.503A1.251 1.251 0 0 0 12 6.5Z");
            }

            public static object BuildCheckmarkCircleIcon(IServiceProvider serviceProvider)
            {
                return StreamGeometry.Parse("M12 2c5.523 0 10 4.477 10 10s-4.477 10-10 10S2 17.523 2 12 6.477 2 12 2Zm3.22 6.97-4.47 4.47-1.97-1.97a.75.75 0 0 0-1.06 1.06l2.5 2.5a.75.75 0 0 0 1.06 0l5-5a.75.75 0 1 0-1.06-1.06Z");
            }

            public static object BuildErrorCircleIcon(IServiceProvider serviceProvider)
            {
                return StreamGeometry.Parse("M12 2c5.523 0 10 4.478 10 10s-4.477 10-10 10S2 17.522 2 12 6.477 2 12 2Zm.002 13.004a.999.999 0 1 0 0 1.997.999.999 0 0 0 0-1.997ZM12 7a1 1 0 0 0-.993.884L11 8l.002 5.001.007.117a1 1 0 0 0 1.986 0l.007-.117L13 8l-.007-.117A1 1 0 0 0 12 7Z");
            }

            public static object BuildDismissCircleIcon(IServiceProvider serviceProvider)
            {
                return StreamGeometry.Parse("M12 2c5.523 0 10 4.477 10 10s-4.477 10-10 10S2 17.523 2 12 6.477 2 12 2Zm3.53 6.47-.084-.073a.75.75 0 0 0-.882-.007l-.094.08L12 10.939l-2.47-2.47-.084-.072a.75.75 0 0 0-.882-.007l-.094.08-.073.084a.75.75 0 0 0-.007.882l.08.094L10.939 12l-2.47 2.47-.072.084a.75.75 0 0 0-.007.882l.08.094.084.073a.75.75 0 0 0 .882.007l.094-.08L12 13.061l2.47 2.47.084.072a.75.75 0 0 0 .882.007l.094-.08.073-.084a.75.75 0 0 0 .007-.882l-.08-.094L13.061 12l2.47-2.47.072-.084a.75.75 0 0 0 .007-.882l-.08-.094-.084-.073.084.073Z");
            }

            public static object BuildDismissIcon(IServiceProvider serviceProvider)
            {
                return StreamGeometry.Parse("m4.21 4.387.083-.094a1 1 0 0 1 1.32-.083l.094.083L12 10.585l6.293-6.292a1 1 0 1 1 1.414 1.414L13.415 12l6.292 6.293a1 1 0 0 1 .083 1.32l-.083.094a1 1 0 0 1-1.32.083l-.094-.083L12 13.415l-6.293 6.292a1 1 0 0 1-1.414-1.414L10.585 12 4.293 5.707a1 1 0 0 1-.083-1.32l.083-.094-.083.094Z");
            }

            public static object BuildNotificationCardCloseButtonTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(Button))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension("DefaultButtonTheme").ProvideValue(serviceProvider)
                };
                // Width and height read the same size key, so the close button stays square
                // whatever value that resource holds.
                theme.Setters.Add(new Setter(Layoutable.WidthProperty,
                    new StaticResourceExtension("NotificationCardCloseButtonSize").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(Layoutable.HeightProperty,
                    new StaticResourceExtension("NotificationCardCloseButtonSize").ProvideValue(serviceProvider)));
                // Top alignment keeps the button at the card's upper edge when the message content
                // makes the card taller than the button.
                theme.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top));
                // The 5-unit margin on all four sides keeps the button away from the card's edges.
                theme.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(5, 5, 5, 5)));
                return theme;
            }

            public static object BuildNotificationCardTheme(IServiceProvider serviceProvider)
            {
                // No setters are added, so this theme behaves exactly like the default
                // notification card theme while being registered under its own resource.
                var theme = new ControlTheme(typeof(NotificationCard))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension("DefaultNotificationCardTheme").ProvideValue(serviceProvider)
                };
                return theme;
            }
        }
    }
}
