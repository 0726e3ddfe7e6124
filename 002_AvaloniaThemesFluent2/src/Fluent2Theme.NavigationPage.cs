/*
 * Builds the NavigationPage control template in code and returns its root Panel. The page content
 * sits in a DockPanel. The navigation bar, its shadow strip and the two modal presenters are
 * further children of the same Panel, stacked above the dock by ZIndex rather than given layout
 * space. Each part's PART_ name is registered in the context's name scope so the control can look
 * the part up. The context keeps this root pushed as parent while the template's resource lookups
 * run.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme
{
    private partial class d
    {
        /// <summary>
        /// Builds the NavigationPage template that Build_1838 hands out: the page presenters under
        /// a navigation bar holding the back button, the header and the top command bar, with the
        /// bottom command bar below and the modal presenters above everything.
        /// </summary>
        public static object Build_1839(IServiceProvider serviceProvider)
        {
            // The context's parent stack sits on the caller's provider. Pushing the root below
            // makes it the innermost parent while the parts are made, and the matching PopParent
            // comes just before the return.
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Panel();
            var root = (Panel)context.IntermediateRoot;
            context.PushParent(root);
            root.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

            // Names a part and registers it in the context's name scope, which is how the
            // templated control finds it. The null-forgiving operator takes for granted that the
            // context has a scope.
            T Part<T>(string name, T control) where T : Control
            {
                control.Name = name;
                context.AvaloniaNameScope!.Register(name, control);
                return control;
            }

            // The extension reads the target property from the context while it provides its
            // value. The property is therefore set only for this call and cleared afterwards, so
            // the next lookup sees no stale target.
            BindingBase NavigationBarForeground(AvaloniaProperty property)
            {
                context.ProvideTargetProperty = property;
                var binding = new DynamicResourceExtension("NavigationBarForeground").ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            var dock = new DockPanel();
            root.Children.Add(dock);
            // A hidden control takes no room in a DockPanel, so while this spacer is hidden the
            // content runs up under the overlaid bar. Once shown, it reserves EffectiveBarHeight
            // at the top and pushes the content below the bar.
            var spacer = Part("PART_NavBarSpacer", new Border());
            dock.Children.Add(spacer);
            spacer.Bind(Layoutable.HeightProperty, new TemplateBinding(NavigationPage.EffectiveBarHeightProperty));
            spacer.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            spacer.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
            // Docking order matters here. The top spacer and the bottom bar are added first, so
            // the content host, added last, fills whatever remains as the DockPanel's last child.
            var bottomCommandBar = Part("PART_BottomCommandBar", new ContentPresenter());
            dock.Children.Add(bottomCommandBar);
            bottomCommandBar.SetValue(DockPanel.DockProperty, Dock.Bottom, BindingPriority.Template);
            bottomCommandBar.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            bottomCommandBar.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            var contentHost = Part("PART_ContentHost", new Grid());
            dock.Children.Add(contentHost);
            contentHost.Bind(Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            contentHost.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
            // Both presenters share the grid's single cell, and PART_PagePresenter, added second,
            // draws over PART_PageBackPresenter.
            contentHost.Children.Add(Part("PART_PageBackPresenter", new ContentPresenter()));
            contentHost.Children.Add(Part("PART_PagePresenter", new ContentPresenter()));

            // The bar is a child of the root Panel, not of the dock, so it overlays the top of the
            // content. ZIndex 1 keeps it above the dock, which was added earlier.
            var navigationBar = Part("PART_NavigationBar", new Border());
            root.Children.Add(navigationBar);
            navigationBar.SetValue(Visual.ZIndexProperty, 1, BindingPriority.Template);
            navigationBar.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            navigationBar.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
            navigationBar.Bind(Layoutable.HeightProperty, new TemplateBinding(NavigationPage.EffectiveBarHeightProperty));
            // The back button sits in the first Auto column, the header takes the remaining width,
            // and the top command bar sits in the last Auto column.
            var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            navigationBar.Child = bar;
            bar.SetValue(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0), BindingPriority.Template);

            var backButton = Part("PART_BackButton", new Button());
            bar.Children.Add(backButton);
            backButton.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            backButton.Bind(TemplatedControl.ForegroundProperty, NavigationBarForeground(TemplatedControl.ForegroundProperty));
            backButton.Bind(Visual.IsVisibleProperty, new TemplateBinding(NavigationPage.IsBackButtonEffectivelyVisibleProperty));
            backButton.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
            backButton.SetValue(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0), BindingPriority.Template);
            // The default icon and the content presenter overlap in one Panel, both centred in the
            // button.
            var backContent = new Panel();
            backButton.Content = backContent;
            var backIcon = Part("PART_BackButtonDefaultIcon", new Path());
            backContent.Children.Add(backIcon);
            backIcon.Bind(Path.DataProperty, new DynamicResourceExtension("NavigationPageBackIcon"));
            backIcon.Bind(Shape.FillProperty, NavigationBarForeground(Shape.FillProperty));
            backIcon.SetValue(Layoutable.WidthProperty, 24d, BindingPriority.Template);
            backIcon.SetValue(Layoutable.HeightProperty, 24d, BindingPriority.Template);
            backIcon.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);
            backIcon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            backIcon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            var backPresenter = Part("PART_BackButtonContentPresenter", new ContentPresenter());
            backContent.Children.Add(backPresenter);
            backPresenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            backPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var header = Part("PART_Header", new ContentPresenter());
            bar.Children.Add(header);
            header.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            header.SetValue(ContentPresenter.FontSizeProperty, 20d, BindingPriority.Template);
            header.Bind(ContentPresenter.ForegroundProperty, NavigationBarForeground(ContentPresenter.ForegroundProperty));
            // Reads CurrentPage.Header from the templated NavigationPage. With FallbackValue null,
            // the header is empty when the path can't be resolved, for example when there is no
            // current page.
            header.Bind(ContentPresenter.ContentProperty, new ReflectionBinding("CurrentPage.Header")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                FallbackValue = null,
            });
            header.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            header.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 12, 0), BindingPriority.Template);

            var topCommandBar = Part("PART_TopCommandBar", new ContentPresenter());
            bar.Children.Add(topCommandBar);
            topCommandBar.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
            topCommandBar.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            topCommandBar.Bind(ContentPresenter.ForegroundProperty, NavigationBarForeground(ContentPresenter.ForegroundProperty));

            // A 4-unit strip along the top that is hidden here. It is never hit-testable, so it
            // can't take clicks from the page beneath it.
            var shadow = Part("PART_NavBarShadow", new Border());
            root.Children.Add(shadow);
            shadow.SetValue(Visual.ZIndexProperty, 1, BindingPriority.Template);
            shadow.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            shadow.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            shadow.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
            shadow.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

            // ZIndex 99 and 100 put the modal presenters above the bar and shadow (ZIndex 1) and
            // above the dock, with PART_ModalPresenter over PART_ModalBackPresenter.
            var modalBack = Part("PART_ModalBackPresenter", new ContentPresenter());
            root.Children.Add(modalBack);
            modalBack.SetValue(Visual.ZIndexProperty, 99, BindingPriority.Template);
            var modal = Part("PART_ModalPresenter", new ContentPresenter());
            root.Children.Add(modal);
            modal.SetValue(Visual.ZIndexProperty, 100, BindingPriority.Template);

            context.PopParent();
            return root;
        }
    }
}
