/*
 * Builds NavigationPage resources: two icon geometries parsed from path data, a theme that only
 * derives from the resource keyed DefaultNavigationPageTheme, and a full theme with a background,
 * slide transitions, a deferred control template and nested styles for the navigation bar. The
 * theme builders push the object being built onto the context before resolving a resource or
 * template and pop it afterwards. Pushes and pops nest like a stack, so each push needs its
 * matching pop in reverse order.
 */
using System;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme : Avalonia.Styling.Styles, Avalonia.Controls.IResourceNode
{
    private partial class d
    {
        public static object Build_1835(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            // The path string is parsed on every call, so each caller gets a new geometry
            // instance.
            return Media.StreamGeometry.Parse("M3 17h18a1 1 0 0 1 .117 1.993L21 19H3a1 1 0 0 1-.117-1.993L3 17h18H3Zm0-6 18-.002a1 1 0 0 1 .117 1.993l-.117.007L3 13a1 1 0 0 1-.117-1.993L3 11l18-.002L3 11Zm0-6h18a1 1 0 0 1 .117 1.993L21 7H3a1 1 0 0 1-.117-1.993L3 5h18H3Z");
        }
        public static object Build_1836(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            // Parsed the same way as the geometry above; each call returns a fresh instance.
            return Media.StreamGeometry.Parse("M10.295 19.716a1 1 0 0 0 1.404-1.425l-5.37-5.29h13.67a1 1 0 1 0 0-2H6.336L11.7 5.714a1 1 0 0 0-1.404-1.424l-6.924 6.822a1.25 1.25 0 0 0 0 1.78l6.924 6.823Z");
        }
        public static object Build_1837(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var theme = new Styling.ControlTheme();
            context.PushParent(theme);
            theme.TargetType = typeof(Controls.NavigationPage);
            // A static resource is resolved once here, while the theme is built, so later changes
            // to that key do not reach this theme.
            var basedOnResource = new Markup.Xaml.MarkupExtensions.StaticResourceExtension("DefaultNavigationPageTheme");
            // Tells the extension it is supplying ControlTheme.BasedOn so it can resolve with that
            // target in mind; it is cleared right after so the next extension does not see a stale
            // target.
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.ControlThemeBasedOnPropertyInfo();
            var basedOn = basedOnResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The cast throws if the resource under that key is not a ControlTheme.
            theme.BasedOn = (Styling.ControlTheme)basedOn;
            context.PopParent();
            return theme;
        }
        /// <summary>
        /// Marked unsafe because the template content is handed over as a function pointer to
        /// Build_1839.
        /// </summary>
        public static unsafe object Build_1838(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var theme = new Styling.ControlTheme();
            context.PushParent(theme);
            theme.TargetType = typeof(Controls.NavigationPage);
            theme.Add(new Styling.Setter
            {
                Property = Controls.Primitives.TemplatedControl.BackgroundProperty,
                Value = new Media.Immutable.ImmutableSolidColorBrush(16777215u),
            });
            var pageTransitionSetter = new Styling.Setter();
            pageTransitionSetter.Property = Controls.NavigationPage.PageTransitionProperty;
            var pageTransition = new Animation.PageSlide();
            // TimeSpan ticks are 100 ns, so 3,000,000 ticks is 300 ms.
            pageTransition.Duration = System.TimeSpan.FromTicks(3000000L);
            pageTransition.Orientation = Animation.PageSlide.SlideAxis.Horizontal;
            // Forward fill keeps the final slide position once the animation ends instead of
            // snapping back.
            pageTransition.FillMode = Animation.FillMode.Forward;
            // Cubic Bezier control points (0.16, 1) and (0.3, 1) reach the end value early and
            // then settle, giving an ease-out entry.
            pageTransition.SlideInEasing = new Animation.Easings.SplineEasing
            {
                X1 = 0.16,
                Y1 = 1.0,
                X2 = 0.3,
                Y2 = 1.0,
            };

            pageTransition.SlideOutEasing = new Animation.Easings.SplineEasing
            {
                X1 = 0.2,
                Y1 = 0.85,
                X2 = 0.3,
                Y2 = 1.0,
            };
            pageTransitionSetter.Value = pageTransition;
            theme.Add(pageTransitionSetter);
            var modalTransitionSetter = new Styling.Setter();
            modalTransitionSetter.Property = Controls.NavigationPage.ModalTransitionProperty;
            var modalTransition = new Animation.PageSlide();
            // 2,500,000 ticks is 250 ms, slightly shorter than the 300 ms horizontal page slide.
            modalTransition.Duration = System.TimeSpan.FromTicks(2500000L);
            // Modal pages slide vertically, which separates them from the horizontal push
            // transition above.
            modalTransition.Orientation = Animation.PageSlide.SlideAxis.Vertical;
            modalTransition.FillMode = Animation.FillMode.Forward;
            modalTransition.SlideInEasing = new Animation.Easings.SplineEasing
            {
                X1 = 0.16,
                Y1 = 1.0,
                X2 = 0.3,
                Y2 = 1.0,
            };

            modalTransition.SlideOutEasing = new Animation.Easings.SplineEasing
            {
                X1 = 0.2,
                Y1 = 0.85,
                X2 = 0.3,
                Y2 = 1.0,
            };
            modalTransitionSetter.Value = modalTransition;
            theme.Add(modalTransitionSetter);
            var templateSetter = new Styling.Setter();
            // The setter and then the template are pushed in turn so the nested parent chain is
            // visible while the template is created; they are popped in reverse order.
            context.PushParent(templateSetter);
            templateSetter.Property = Controls.Primitives.TemplatedControl.TemplateProperty;
            var template = new Markup.Xaml.Templates.ControlTemplate();
            context.PushParent(template);
            // Build_1839 is not run here; the factory calls it later to create the template
            // content, so each templated NavigationPage gets its own visual tree.
            template.Content = Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Controls.Control>(
                (nint)(delegate*<IServiceProvider, object>)&Build_1839, context);
            context.PopParent();
            templateSetter.Value = template;
            context.PopParent();
            theme.Add(templateSetter);
            var navigationBarStyle = new Styling.Style();
            context.PushParent(navigationBarStyle);
            // Equivalent to the selector ^ /template/ Border#PART_NavigationBar, reaching the
            // named border inside this control's template.
            navigationBarStyle.Selector =
                Styling.Selectors.Name(
                    Styling.Selectors.OfType(
                        Styling.Selectors.Template(
                            Styling.Selectors.Nesting(
                                (Styling.Selector)null)),
                        typeof(Controls.Border)),
                    "PART_NavigationBar");
            var backgroundSetter = new Styling.Setter();
            context.PushParent(backgroundSetter);
            backgroundSetter.Property = Controls.Border.BackgroundProperty;
            // A dynamic resource yields a binding, so the bar background follows later changes to
            // NavigationBarBackground, such as a theme variant switch.
            var backgroundResource = new Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NavigationBarBackground");
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.SetterValuePropertyInfo();
            var background = (Data.BindingBase)backgroundResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            backgroundSetter.Value = background;
            context.PopParent();
            navigationBarStyle.Add(backgroundSetter);
            context.PopParent();
            theme.Add(navigationBarStyle);
            // Matches the PART_NavBarSpacer border in the template only while the control has the
            // :nav-bar-inset pseudo-class.
            var insetStyle =
                new Styling.Style
                {
                    Selector =
                        Styling.Selectors.Name(
                            Styling.Selectors.OfType(
                                Styling.Selectors.Template(
                                    Styling.Selectors.Class(
                                        Styling.Selectors.Nesting(
                                            (Styling.Selector)null),
                                        ":nav-bar-inset")),
                                typeof(Controls.Border)),
                            "PART_NavBarSpacer"),
                };
            // Forces the spacer visible; when the pseudo-class is removed this setter no longer
            // applies and the spacer falls back to its template value.
            insetStyle.Add(new Styling.Setter
            {
                Property = Visual.IsVisibleProperty,
                Value = true,
            });
            theme.Add(insetStyle);
            // Equivalent to ^:nav-bar-compact /template/ ContentPresenter#PART_TopCommandBar
            // CommandBar, so it reaches any CommandBar nested at any depth under that presenter.
            var compactStyle =
                new Styling.Style
                {
                    Selector =
                        Styling.Selectors.OfType(
                            Styling.Selectors.Descendant(
                                Styling.Selectors.Name(
                                    Styling.Selectors.OfType(
                                        Styling.Selectors.Template(
                                            Styling.Selectors.Class(
                                                Styling.Selectors.Nesting(
                                                    (Styling.Selector)null),
                                                ":nav-bar-compact")),
                                        typeof(Controls.Presenters.ContentPresenter)),
                                    "PART_TopCommandBar")),
                            typeof(Controls.CommandBar)),
                };
            // With the compact pseudo-class active, the top command bar uses a collapsed default
            // label position.
            compactStyle.Add(new Styling.Setter
            {
                Property = Controls.CommandBar.DefaultLabelPositionProperty,
                Value = Controls.CommandBarDefaultLabelPosition.Collapsed,
            });
            theme.Add(compactStyle);
            context.PopParent();
            return theme;
        }
    }
}
