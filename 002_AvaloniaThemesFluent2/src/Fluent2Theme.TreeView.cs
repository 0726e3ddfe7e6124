/*
 * Builds Avalonia control themes: one for TreeView with a bordered, scrollable items host, one for
 * ToggleButton that draws a chevron whose shape changes when checked, and one for TreeViewItem
 * that reuses an existing theme resource. Every Build method makes a context from its service
 * provider and returns one object. The theme builders do not create their visual trees; they pass
 * a function pointer and the context to a deferred factory, linking Build_2188 to Build_2189 and
 * Build_2192 to Build_2193. Setter values on the control reach the template through
 * TemplateBinding, and resource values come from StaticResourceExtension lookups run against the
 * context.
 */
using CompiledAvaloniaXaml;

namespace Avalonia.Themes.Fluent2
{
	public partial class Fluent2Theme : global::Avalonia.Styling.Styles, global::Avalonia.Controls.IResourceNode
	{
		private partial class d
		{
			/// <summary>
			/// Returns a ControlTheme for TreeView. Its setters give the control defaults that
			/// Build_2189's template reads back through TemplateBinding. The two brushes use the
			/// same packed color, both thicknesses are zero, and both scroll bars are Auto. A
			/// control or style that sets any of these properties overrides them, and the template
			/// follows the new value.
			/// </summary>
			public static unsafe object Build_2188(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme
				{
					TargetType = typeof(global::Avalonia.Controls.TreeView)
				};
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
					Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
					Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
					Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
					Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					// These ScrollViewer attached properties are set on the TreeView itself, not
					// on a ScrollViewer. The template's ScrollViewer binds to the TreeView's
					// values, so a TreeView can turn off a scroll bar without touching the
					// template.
					Property = global::Avalonia.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty,
					Value = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty,
					Value = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Controls.ScrollViewer.IsScrollChainingEnabledProperty,
					Value = true
				});
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					// The template is not built here. DeferredTransformationFactoryV3 receives
					// Build_2189's address and the current context, and it calls Build_2189 later
					// to create the Border/ScrollViewer/ItemsPresenter tree.
					Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
					Value = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
					{
						Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate* managed<global::System.IServiceProvider, object>)(&Build_2189), context)
					}
				});
				return theme;
			}

			/// <summary>
			/// Builds the TreeView's visual tree, a Border holding a ScrollViewer that holds an
			/// ItemsPresenter, and returns the Border. Each element is opened with BeginInit, and
			/// the EndInit calls run innermost first (presenter, scroll viewer, root). Each element
			/// therefore ends initialization after its children are attached and bound.
			/// </summary>
			public static object Build_2189(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				// Stored as IntermediateRoot on the context before any children are added, so the
				// context can reach the template root while the rest of the tree is still being
				// built.
				context.IntermediateRoot = new global::Avalonia.Controls.Border();
				object root = context.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
				global::Avalonia.Controls.Border border = (global::Avalonia.Controls.Border)root;
				((global::Avalonia.AvaloniaObject)border).Bind(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)border).Bind(global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)border).Bind(global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
				// The ScrollViewer binds to every scrolling property the theme can set, plus
				// deferred scrolling, auto-hide and bring-into-view. Changing any of these on the
				// TreeView therefore reaches the scroller. Background is applied here rather than
				// on the Border, so the Border only draws the border brush and thickness.
				global::Avalonia.Controls.ScrollViewer scrollViewer = new global::Avalonia.Controls.ScrollViewer();
				((global::System.ComponentModel.ISupportInitialize)scrollViewer).BeginInit();
				((global::Avalonia.Controls.Decorator)border).Child = (global::Avalonia.Controls.Control)scrollViewer;
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.IsScrollChainingEnabledProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.IsScrollChainingEnabledProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.IsDeferredScrollingEnabledProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.IsDeferredScrollingEnabledProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.AllowAutoHideProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.AllowAutoHideProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)scrollViewer).Bind(global::Avalonia.Controls.ScrollViewer.BringIntoViewOnFocusChangeProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.BringIntoViewOnFocusChangeProperty).ProvideValue());
				// The ItemsPresenter takes its panel from the TreeView's ItemsPanel, and the
				// TreeView's Padding becomes the presenter's Margin. With the zero padding set in
				// Build_2188, items sit flush with the scroll area.
				global::Avalonia.Controls.Presenters.ItemsPresenter itemsPresenter = new global::Avalonia.Controls.Presenters.ItemsPresenter();
				((global::System.ComponentModel.ISupportInitialize)itemsPresenter).BeginInit();
				((global::Avalonia.Controls.ContentControl)scrollViewer).Content = (object)itemsPresenter;
				((global::Avalonia.StyledElement)itemsPresenter).Name = "PART_ItemsPresenter";
				// The name is both set on the element and registered in the template's name scope,
				// so lookups by name return this presenter. Renaming one without the other leaves
				// the two out of step.
				context.AvaloniaNameScope.Register("PART_ItemsPresenter", itemsPresenter);
				((global::Avalonia.AvaloniaObject)itemsPresenter).Bind(global::Avalonia.Controls.Presenters.ItemsPresenter.ItemsPanelProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ItemsControl.ItemsPanelProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)itemsPresenter).Bind(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
				((global::System.ComponentModel.ISupportInitialize)itemsPresenter).EndInit();
				((global::System.ComponentModel.ISupportInitialize)scrollViewer).EndInit();
				((global::System.ComponentModel.ISupportInitialize)root).EndInit();
				return root;
			}

			/// <summary>
			/// Resolves the resource keyed "ChevronRightPathData" through the context and returns
			/// it unchanged; the type of the result depends on what the resource dictionary holds
			/// under that key.
			/// </summary>
			public static object Build_2190(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension
				{
					ResourceKey = "ChevronRightPathData"
				}.ProvideValue((global::System.IServiceProvider)context);
			}

			/// <summary>
			/// Same lookup as Build_2190, for the key "ChevronDownPathData".
			/// </summary>
			public static object Build_2191(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension
				{
					ResourceKey = "ChevronDownPathData"
				}.ProvideValue((global::System.IServiceProvider)context);
			}

			/// <summary>
			/// Returns a ControlTheme for ToggleButton that sizes the button from a resource, draws
			/// a chevron template, and swaps the chevron shape while the button is checked. Every
			/// PushParent has a matching PopParent in reverse order; the theme pushed first is
			/// popped just before returning. This keeps the context's parent stack matched to the
			/// object being built when each resource lookup runs.
			/// </summary>
			public static unsafe object Build_2192(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
				context.PushParent(theme);
				theme.TargetType = typeof(global::Avalonia.Controls.Primitives.ToggleButton);
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
				{
					Property = global::Avalonia.Layout.Layoutable.MarginProperty,
					Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
				});

				// Width and Height both read "TreeViewItemExpandCollapseChevronSize", so the
				// button is square. For example, a resource value of 12 gives a 12 by 12 button.
				global::Avalonia.Styling.Setter widthSetter = new global::Avalonia.Styling.Setter();
				context.PushParent(widthSetter);
				widthSetter.Property = global::Avalonia.Layout.Layoutable.WidthProperty;
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension widthResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TreeViewItemExpandCollapseChevronSize");
				// The target property is set only around the ProvideValue call, so the lookup sees
				// that its value goes into a Setter's Value. It is reset to null afterwards so the
				// next extension does not see a stale target.
				context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.SetterValuePropertyInfo();
				object width = widthResource.ProvideValue((global::System.IServiceProvider)context);
				context.ProvideTargetProperty = null;
				widthSetter.Value = width;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)widthSetter);

				global::Avalonia.Styling.Setter heightSetter = new global::Avalonia.Styling.Setter();
				context.PushParent(heightSetter);
				heightSetter.Property = global::Avalonia.Layout.Layoutable.HeightProperty;
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension heightResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TreeViewItemExpandCollapseChevronSize");
				context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.SetterValuePropertyInfo();
				object height = heightResource.ProvideValue((global::System.IServiceProvider)context);
				context.ProvideTargetProperty = null;
				heightSetter.Value = height;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)heightSetter);

				// The template setter pushes both itself and the ControlTemplate, then pops them
				// in reverse order. Build_2193's address and the context are handed to the
				// deferred factory exactly as in Build_2188.
				global::Avalonia.Styling.Setter templateSetter = new global::Avalonia.Styling.Setter();
				context.PushParent(templateSetter);
				templateSetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
				global::Avalonia.Markup.Xaml.Templates.ControlTemplate template = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
				context.PushParent(template);
				template.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate* managed<global::System.IServiceProvider, object>)(&Build_2193), context);
				context.PopParent();
				templateSetter.Value = template;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)templateSetter);

				global::Avalonia.Styling.Style checkedStyle = new global::Avalonia.Styling.Style();
				context.PushParent(checkedStyle);
				// The selector is built inside-out: Nesting gives the ToggleButton this theme
				// applies to, Class adds ":checked", Template steps into its template, OfType
				// narrows to Path, and Name requires "ChevronPath". So it matches only the path
				// created in Build_2193, and only while the button is checked.
				checkedStyle.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":checked")), typeof(global::Avalonia.Controls.Shapes.Path)), "ChevronPath");
				global::Avalonia.Styling.Setter dataSetter = new global::Avalonia.Styling.Setter();
				context.PushParent(dataSetter);
				dataSetter.Property = global::Avalonia.Controls.Shapes.Path.DataProperty;
				// While checked, the path's Data is replaced by the
				// "TreeViewItemExpandedChevronPathData" resource. When the button is unchecked the
				// style no longer applies and the collapsed data from Build_2193 shows again.
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension expandedData = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TreeViewItemExpandedChevronPathData");
				context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.SetterValuePropertyInfo();
				object data = expandedData.ProvideValue((global::System.IServiceProvider)context);
				context.ProvideTargetProperty = null;
				dataSetter.Value = data;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)checkedStyle).Add((global::Avalonia.Styling.SetterBase)dataSetter);
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)checkedStyle);
				context.PopParent();
				return theme;
			}

			/// <summary>
			/// Builds the ToggleButton's visual tree, a centered Border containing a named Path,
			/// and returns the Border. Fixed values are written with BindingPriority.Template, so
			/// the Border and Path keep them unless a higher-priority value replaces them.
			/// </summary>
			public static object Build_2193(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				context.IntermediateRoot = new global::Avalonia.Controls.Border();
				object root = context.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
				global::Avalonia.Controls.Border border = (global::Avalonia.Controls.Border)root;
				// The Border copies the button's Width and Height through TemplateBinding, so it
				// takes the square size set by Build_2192. Its background uses the same packed
				// color as the TreeView brushes.
				context.PushParent(border);
				((global::Avalonia.AvaloniaObject)border).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)border).Bind(global::Avalonia.Layout.Layoutable.WidthProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Layout.Layoutable.WidthProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)border).Bind(global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Layout.Layoutable.HeightProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)border).SetValue<global::Avalonia.Layout.HorizontalAlignment>(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)border).SetValue<global::Avalonia.Layout.VerticalAlignment>(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
				// The Path's Fill follows the button's Foreground, so a Foreground change recolors
				// the chevron. Stretch Uniform scales the geometry to fit the Border without
				// distorting its aspect ratio.
				global::Avalonia.Controls.Shapes.Path path = new global::Avalonia.Controls.Shapes.Path();
				((global::System.ComponentModel.ISupportInitialize)path).BeginInit();
				((global::Avalonia.Controls.Decorator)border).Child = (global::Avalonia.Controls.Control)path;
				context.PushParent(path);
				((global::Avalonia.StyledElement)path).Name = "ChevronPath";
				// The name "ChevronPath" must match the Name selector in Build_2192. If the two
				// differ, the checked style stops finding this path and the chevron never changes
				// shape.
				context.AvaloniaNameScope.Register("ChevronPath", path);
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension collapsedData = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TreeViewItemCollapsedChevronPathData");
				// Here the lookup targets Path.DataProperty directly, not a Setter's Value as in
				// Build_2192, because the value goes straight onto this element.
				context.ProvideTargetProperty = global::Avalonia.Controls.Shapes.Path.DataProperty;
				object data = collapsedData.ProvideValue((global::System.IServiceProvider)context);
				context.ProvideTargetProperty = null;
				// The collapsed shape is written at Template priority. This is the shape shown
				// whenever the :checked style from Build_2192 is not applying its own Data.
				global::CompiledAvaloniaXaml.XamlDynamicSetters.SetPathData(path, global::Avalonia.Data.BindingPriority.Template, data);
				((global::Avalonia.AvaloniaObject)path).Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty).ProvideValue());
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Media.Stretch>(global::Avalonia.Controls.Shapes.Shape.StretchProperty, global::Avalonia.Media.Stretch.Uniform, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Layout.HorizontalAlignment>(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Layout.VerticalAlignment>(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
				// The first pop removes the Path and the second removes the Border, mirroring the
				// two pushes.
				context.PopParent();
				((global::System.ComponentModel.ISupportInitialize)path).EndInit();
				context.PopParent();
				((global::System.ComponentModel.ISupportInitialize)root).EndInit();
				return root;
			}

			/// <summary>
			/// Returns a ControlTheme for TreeViewItem with no setters of its own; all of its look
			/// comes from the theme it is based on.
			/// </summary>
			public static object Build_2194(global::System.IServiceProvider e)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> context = CreateContext(e);
				global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
				context.PushParent(theme);
				theme.TargetType = typeof(global::Avalonia.Controls.TreeViewItem);
				// BasedOn is read from the "DefaultTreeViewItemTheme" resource with a target of
				// ControlTheme.BasedOn. The result is cast directly to ControlTheme, so a resource
				// of any other type causes an InvalidCastException.
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension baseTheme = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("DefaultTreeViewItemTheme");
				context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.ControlThemeBasedOnPropertyInfo();
				object basedOn = baseTheme.ProvideValue((global::System.IServiceProvider)context);
				context.ProvideTargetProperty = null;
				theme.BasedOn = (global::Avalonia.Styling.ControlTheme)basedOn;
				context.PopParent();
				return theme;
			}
		}
	}
}
