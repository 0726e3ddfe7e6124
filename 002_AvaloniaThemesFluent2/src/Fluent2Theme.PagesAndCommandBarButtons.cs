/*
 * Builds Avalonia control themes, their code-built templates and two standalone resources for
 * carousel pages, content pages and command bar buttons. The page themes come in pairs: a default
 * theme that sets a background and a template, and a theme that only points at a default through
 * BasedOn. FindControlTheme resolves that link through the resource system, so each keyed theme
 * must already be reachable as a resource before the method that derives from it runs. The
 * templates register their named parts in the supplied name scope so the templated control can
 * find them by name.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles
    {
        /// <summary>
        /// Looks the key up with a null theme variant and throws if it is missing. A resource that
        /// is not a ControlTheme fails the cast with InvalidCastException, while a stored null
        /// passes through unchecked.
        /// </summary>
        private ControlTheme FindControlTheme(string key)
        {
            if (!TryGetResource(key, null, out var value))
            {
                throw new KeyNotFoundException($"Static resource '{key}' not found.");
            }

            return (ControlTheme)value!;
        }

        private ControlTheme BuildCommandBarButtonTheme()
        {
            // Adds no setters of its own, so this theme only inherits from the keyed overflow
            // style.
            return new ControlTheme(typeof(CommandBarButton))
            {
                BasedOn = FindControlTheme("CommandButtonOverflowStyle")
            };
        }

        private ControlTheme BuildCommandBarToggleButtonTheme()
        {
            return new ControlTheme(typeof(CommandBarToggleButton))
            {
                BasedOn = FindControlTheme("CommandToggleButtonOverflowStyle")
            };
        }

        /// <summary>
        /// Spacing is set at Template priority, so a style or a local value on the panel still
        /// overrides the 2-pixel gap.
        /// </summary>
        private static Control BuildSpacedStackPanel()
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        private ControlTheme BuildCarouselPageTheme()
        {
            return new ControlTheme(typeof(CarouselPage))
            {
                BasedOn = FindControlTheme("DefaultCarouselPageTheme")
            };
        }

        /// <summary>
        /// The background is a dynamic resource, so it is resolved when the control is in the tree
        /// and follows later changes to that resource.
        /// </summary>
        private static ControlTheme BuildDefaultCarouselPageTheme()
        {
            var theme = new ControlTheme(typeof(CarouselPage));
            theme.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CarouselPageBackground")));
            // FuncControlTemplate calls BuildCarouselPageTemplate once per templated page, so
            // every page gets its own carousel.
            theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CarouselPage>(BuildCarouselPageTemplate)));
            return theme;
        }

        private static Control BuildCarouselPageTemplate(CarouselPage page, INameScope scope)
        {
            var carousel = new Carousel { Name = "PART_Carousel" };
            // Registering the name in the scope is what lets the page locate this part; the Name
            // property alone does not add it to the scope.
            scope.Register("PART_Carousel", carousel);
            carousel.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            // The page's page template becomes the carousel's item template, so each item is shown
            // with it.
            carousel.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(MultiPage.PageTemplateProperty));
            carousel.Bind(Carousel.PageTransitionProperty, new TemplateBinding(CarouselPage.PageTransitionProperty));
            carousel.Bind(ItemsControl.ItemsPanelProperty, new TemplateBinding(CarouselPage.ItemsPanelProperty));
            // Template priority lets styles or local values replace the stretch alignment.
            carousel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            carousel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
            return carousel;
        }

        private ControlTheme BuildContentPageTheme()
        {
            return new ControlTheme(typeof(ContentPage))
            {
                BasedOn = FindControlTheme("DefaultContentPageTheme")
            };
        }

        private static ControlTheme BuildDefaultContentPageTheme()
        {
            var theme = new ControlTheme(typeof(ContentPage));
            // Uses an immutable brush built from a packed color value, and the same instance is
            // shared by every page this setter styles.
            theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            theme.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimary")));
            theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ContentPage>(BuildContentPageTemplate)));
            return theme;
        }

        private static Control BuildContentPageTemplate(ContentPage page, INameScope scope)
        {
            // Children are added top bar, bottom bar, then content, because with DockPanel's
            // default last-child fill the last child takes the space left after the two docked
            // bars.
            var dockPanel = new DockPanel();

            var topCommandBar = new ContentPresenter();
            dockPanel.Children.Add(topCommandBar);
            topCommandBar.Name = "PART_TopCommandBar";
            scope.Register("PART_TopCommandBar", topCommandBar);
            topCommandBar.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
            topCommandBar.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            // Both bars start hidden at Template priority, so showing one needs a value set at a
            // higher priority.
            topCommandBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            var bottomCommandBar = new ContentPresenter();
            dockPanel.Children.Add(bottomCommandBar);
            bottomCommandBar.Name = "PART_BottomCommandBar";
            scope.Register("PART_BottomCommandBar", bottomCommandBar);
            bottomCommandBar.SetValue(DockPanel.DockProperty, Dock.Bottom, BindingPriority.Template);
            bottomCommandBar.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            bottomCommandBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            var contentPresenter = new ContentPresenter();
            dockPanel.Children.Add(contentPresenter);
            contentPresenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", contentPresenter);
            // These bindings forward the page's layout, border, background and content properties
            // to the presenter, so changes on the page show up without rebuilding the template.
            contentPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentPage.HorizontalContentAlignmentProperty));
            contentPresenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentPage.VerticalContentAlignmentProperty));
            contentPresenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            contentPresenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            contentPresenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentPage.ContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentPage.ContentTemplateProperty));
            contentPresenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            return dockPanel;
        }

        private static object BuildMenuIconGeometry()
        {
            // The path is one string in StreamGeometry's path syntax, split into concatenated
            // pieces only for line length, and is parsed on every call.
            Geometry geometry = StreamGeometry.Parse("M3 17h18a1 1 0 0 1 .117 1.993L21 19H3a1 1 0 0 1-.117-1.993L3 17h18H3Zm0-6" +
                " 18-.002a1 1 0 0 1 .117 1.993l-.117.007L3 13a1 1 0 0 1-.117-1.993L3 11l18-.002L" +
                "3 11Zm0-6h18a1 1 0 0 1 .117 1.993L21 7H3a1 1 0 0 1-.117-1.993L3 5h18H3Z");
            return geometry;
        }

        /// <summary>
        /// Creates a new mutable brush on each call, unlike the single immutable brush shared by
        /// the content page theme.
        /// </summary>
        private static object BuildTransparentWhiteBrush()
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0x00FFFFFF)
            };
        }
    }
}
