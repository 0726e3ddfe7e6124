/*
 * Builds the objects behind a set of theme resources: a visual tree for a text selection handle, a
 * font family, an easing curve, a brush, four path geometries, two transform lists and four
 * corner-radius converters. Each static builder takes an IServiceProvider, wraps it with
 * CreateContext and returns the object it builds. Only the handle builder uses the context's
 * parent stack, name scope and target-property slot. The other builders work from literal values,
 * and the font builder also reads the base URI.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CompiledAvaloniaXaml;
namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme : global::Avalonia.Styling.Styles, global::Avalonia.Controls.IResourceNode
{
    private partial class d
    {
        /// <summary>
        /// Builds a Grid with two children in the same cell: a padded Border holding the handle
        /// Image, and a thin Border named PART_Indicator at the top centre. Every fixed value is
        /// set at BindingPriority.Template, so a local value on the same property overrides it.
        /// </summary>
        public static object Build_2311(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // The Grid becomes the context's intermediate root before any child exists, and
            // BeginInit holds back its initialization until the EndInit at the very end.
            __context.IntermediateRoot = new global::Avalonia.Controls.Grid();
            var __root = __context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)__root).BeginInit();
            var __grid = (global::Avalonia.Controls.Grid)__root;
            // Each PushParent is matched by a PopParent in reverse order. Markup extensions
            // resolved in between see the current parent, so an unbalanced push would give later
            // extensions the wrong object.
            __context.PushParent(__grid);

            var __handleBorder = new global::Avalonia.Controls.Border();
            ((global::System.ComponentModel.ISupportInitialize)__handleBorder).BeginInit();
            __grid.Children.Add(__handleBorder);
            __context.PushParent(__handleBorder);
            // Only the bottom edge gets padding, 10 units, which leaves a strip of bare Border
            // under the image. Because IsHitTestVisible is true and a background brush is set,
            // that strip still takes pointer input.
            __handleBorder.SetValue(global::Avalonia.Controls.Decorator.PaddingProperty, new global::Avalonia.Thickness(0d, 0d, 0d, 10d), BindingPriority.Template);
            __handleBorder.SetValue(global::Avalonia.Input.InputElement.IsHitTestVisibleProperty, true, BindingPriority.Template);
            __handleBorder.SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), BindingPriority.Template);

            var __handleImage = new global::Avalonia.Controls.Image();
            ((global::System.ComponentModel.ISupportInitialize)__handleImage).BeginInit();
            __handleBorder.Child = __handleImage;
            __context.PushParent(__handleImage);
            // Uniform stretch keeps the drawing's aspect ratio, so once Height is set from the
            // resource below, the width follows from the drawing's proportions.
            __handleImage.SetValue(global::Avalonia.Controls.Image.StretchProperty, global::Avalonia.Media.Stretch.Uniform, BindingPriority.Template);
            __handleImage.SetValue(global::Avalonia.Input.InputElement.CursorProperty, new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Arrow), BindingPriority.Template);
            // The name is set on the control and also registered in the name scope, so the
            // templated control can find the part by this exact string.
            __handleImage.Name = "PART_HandlePathIcon";
            __context.AvaloniaNameScope.Register("PART_HandlePathIcon", __handleImage);

            // Height comes from the TextSelectionHandleSize resource instead of a literal, so
            // redefining that key resizes the handle.
            var __heightExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextSelectionHandleSize");
            // ProvideTargetProperty must be set before ProvideValue so the extension knows its
            // target property. It is reset to null afterwards so the next extension does not see a
            // stale target.
            __context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.HeightProperty;
            var __heightBinding = __heightExtension.ProvideValue(__context);
            __context.ProvideTargetProperty = null;
            __handleImage.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, __heightBinding);

            // The image source is looked up the same way, from TextCaretHandleDrawing. Because it
            // is a dynamic resource, the image follows the key if it is replaced while running.
            var __sourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextCaretHandleDrawing");
            __context.ProvideTargetProperty = global::Avalonia.Controls.Image.SourceProperty;
            var __sourceBinding = __sourceExtension.ProvideValue(__context);
            __context.ProvideTargetProperty = null;
            __handleImage.Bind(global::Avalonia.Controls.Image.SourceProperty, __sourceBinding);

            // Pops run innermost first, image and then border. Each pop is followed by that
            // control's EndInit, so a child finishes initializing before its parent does.
            __context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__handleImage).EndInit();
            __context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__handleBorder).EndInit();

            // The indicator is added after the handle border, so within the shared cell it draws
            // on top of it. It needs no PushParent because no markup extension is applied to it.
            var __indicator = new global::Avalonia.Controls.Border();
            ((global::System.ComponentModel.ISupportInitialize)__indicator).BeginInit();
            __grid.Children.Add(__indicator);
            __indicator.SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
            __indicator.Name = "PART_Indicator";
            __context.AvaloniaNameScope.Register("PART_Indicator", __indicator);
            __indicator.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, BindingPriority.Template);
            // At 1 unit wide and 5 high, centred horizontally and aligned to the top, it forms a
            // short vertical tick over the top middle of the handle.
            __indicator.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 1d, BindingPriority.Template);
            __indicator.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Top, BindingPriority.Template);
            __indicator.SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 5d, BindingPriority.Template);
            ((global::System.ComponentModel.ISupportInitialize)__indicator).EndInit();

            // Balances the PushParent of the Grid made at the start, before the root's EndInit.
            __context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__root).EndInit();
            return __root;
        }
        /// <summary>
        /// Returns a font family list with Inter, loaded through the fonts: scheme, first and
        /// $Default as the fallback. The context's base URI is passed in so a relative source can
        /// be resolved.
        /// </summary>
        public static object Build_2312(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            return new global::Avalonia.Media.FontFamily((global::System.Uri)((global::Avalonia.Markup.Xaml.IUriContext)__context).BaseUri, (string)"fonts:Inter#Inter, $Default");
        }
        public static object Build_2313(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // The control points (0,0) and (0,1) give x(s)=s³ and y(s)=3s²−2s³, a strong ease-out.
            // For example, at 12.5% of the time s=0.5 and y=0.5, so half the change is already
            // done.
            return new global::Avalonia.Animation.Easings.SplineEasing{X1=(double)0d,Y1=(double)0d,X2=(double)0d,Y2=(double)1d};
        }
        public static object Build_2314(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // Creates a new mutable SolidColorBrush on each call, unlike the immutable brushes in
            // the handle tree, so changing its Color affects only this instance.
            return new global::Avalonia.Media.SolidColorBrush{Color = global::Avalonia.Media.Color.FromUInt32((uint)16777215)};
        }
        /// <summary>
        /// This builder and the next three each parse a fixed path-markup string into a
        /// StreamGeometry when called. They differ only in their coordinates.
        /// </summary>
        public static object Build_2315(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            return global::Avalonia.Media.StreamGeometry.Parse("M4.29289 15.7071C4.68342 16.0976 5.31658 16.0976 5.70711 15.7071L12 9.41421L18.2929 15.7071C18.6834 16.0976 19.3166 16.0976 19.7071 15.7071C20.0976 15.3166 20.0976 14.6834 19.7071 14.2929L12.7071 7.29289C12.3166 6.90237 11.6834 6.90237 11.2929 7.29289L4.29289 14.2929C3.90237 14.6834 3.90237 15.3166 4.29289 15.7071Z");
        }
        public static object Build_2316(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            return global::Avalonia.Media.StreamGeometry.Parse("M4.29289 8.29289C4.68342 7.90237 5.31658 7.90237 5.70711 8.29289L12 14.5858L18.2929 8.29289C18.6834 7.90237 19.3166 7.90237 19.7071 8.29289C20.0976 8.68342 20.0976 9.31658 19.7071 9.70711L12.7071 16.7071C12.3166 17.0976 11.6834 17.0976 11.2929 16.7071L4.29289 9.70711C3.90237 9.31658 3.90237 8.68342 4.29289 8.29289Z");
        }
        public static object Build_2317(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            return global::Avalonia.Media.StreamGeometry.Parse("M15.7071 4.29289C16.0976 4.68342 16.0976 5.31658 15.7071 5.70711L9.41421 12L15.7071 18.2929C16.0976 18.6834 16.0976 19.3166 15.7071 19.7071C15.3166 20.0976 14.6834 20.0976 14.2929 19.7071L7.29289 12.7071C6.90237 12.3166 6.90237 11.6834 7.29289 11.2929L14.2929 4.29289C14.6834 3.90237 15.3166 3.90237 15.7071 4.29289Z");
        }
        public static object Build_2318(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            return global::Avalonia.Media.StreamGeometry.Parse("M8.29289 4.29289C7.90237 4.68342 7.90237 5.31658 8.29289 5.70711L14.5858 12L8.29289 18.2929C7.90237 18.6834 7.90237 19.3166 8.29289 19.7071C8.68342 20.0976 9.31658 20.0976 9.70711 19.7071L16.7071 12.7071C17.0976 12.3166 17.0976 11.6834 16.7071 11.2929L9.70711 4.29289C9.31658 3.90237 8.68342 3.90237 8.29289 4.29289Z");
        }
        public static object Build_2319(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // The 0.125 scale shrinks the element to an eighth along X, so 16 px becomes 2 px, and
            // the translate then moves it by 2 px toward negative X.
            return global::Avalonia.Media.Transformation.TransformOperations.Parse("scaleX(0.125) translateX(-2px)");
        }
        public static object Build_2320(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // The vertical counterpart of the previous transform: the same eighth scale and 2 px
            // negative shift, applied along Y.
            return global::Avalonia.Media.Transformation.TransformOperations.Parse("scaleY(0.125) translateY(-2px)");
        }
        public static object Build_2321(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // The converter keeps only the corners named in Filter and sets the others to zero.
            // For example, a uniform CornerRadius of 4 comes out as 4,4,0,0 here, rounding the top
            // edge only.
            return new global::Avalonia.Controls.Converters.CornerRadiusFilterConverter{Filter = global::Avalonia.Controls.Converters.Corners.TopLeft | global::Avalonia.Controls.Converters.Corners.TopRight};
        }
        public static object Build_2322(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // Keeps the right-hand pair, so CornerRadius 4 becomes 0,4,4,0.
            return new global::Avalonia.Controls.Converters.CornerRadiusFilterConverter{Filter = global::Avalonia.Controls.Converters.Corners.TopRight | global::Avalonia.Controls.Converters.Corners.BottomRight};
        }
        public static object Build_2323(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // Keeps the bottom pair, so CornerRadius 4 becomes 0,0,4,4.
            return new global::Avalonia.Controls.Converters.CornerRadiusFilterConverter{Filter = global::Avalonia.Controls.Converters.Corners.BottomLeft | global::Avalonia.Controls.Converters.Corners.BottomRight};
        }
        public static object Build_2324(IServiceProvider serviceProvider)
        {
            var __context = CreateContext(serviceProvider);
            // Keeps the left-hand pair, so CornerRadius 4 becomes 4,0,0,4.
            return new global::Avalonia.Controls.Converters.CornerRadiusFilterConverter{Filter = global::Avalonia.Controls.Converters.Corners.TopLeft | global::Avalonia.Controls.Converters.Corners.BottomLeft};
        }
    }
}
