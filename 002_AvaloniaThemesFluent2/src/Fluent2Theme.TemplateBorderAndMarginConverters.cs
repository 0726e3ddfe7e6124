/*
 * Factory methods build pieces of a Fluent2 theme when each is called with a service provider. One
 * builds a Border whose size, alignment, border and background follow the control it is templated
 * into. One parses a fixed path string into a geometry. Three return MarginMultiplierConverter
 * instances that differ only in which sides they keep. Each call creates a new object, so callers
 * never share an instance.
 */
#nullable disable
using System;
using System.ComponentModel;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : global::Avalonia.Styling.Styles, global::Avalonia.Controls.IResourceNode
    {
        private partial class d
        {
            /// <summary>
            /// Builds a Border that mirrors its templated parent through one-way template bindings,
            /// so changes on the parent flow into the Border after creation.
            /// </summary>
            public static object Build_2112(global::System.IServiceProvider e)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> o = CreateContext(e);
                o.IntermediateRoot = new global::Avalonia.Controls.Border();
                // r, v and x all refer to the same Border. BeginInit before the seven bindings and
                // EndInit after them lets the control treat the whole setup as one initialization
                // step.
                object r = o.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)r).BeginInit();
                object v = r;
                object x = v;
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)x).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                ((global::System.ComponentModel.ISupportInitialize)v).EndInit();
                // The returned object is the newly built Border, not a shared instance.
                return r;
            }
            public static object Build_2113(global::System.IServiceProvider e)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> o = CreateContext(e);
                // The path markup is parsed again on every call, so each caller gets its own
                // StreamGeometry.
                return global::Avalonia.Media.StreamGeometry.Parse("M4.293 8.293a1 1 0 0 1 1.414 0L12 14.586l6.293-6.293a1 1 0 1 1 1.414 1.414l-7 7a1 1 0 0 1-1.414 0l-7-7a1 1 0 0 1 0-1.414Z");
            }
            public static object Build_2114(global::System.IServiceProvider e)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> o = CreateContext(e);
                // Keeps left, top and bottom and zeroes the right side. With Indent 1 the kept
                // sides pass through unscaled, so an input Thickness of 2 gives left 2, top 2,
                // right 0, bottom 2.
                return new global::Avalonia.Controls.Converters.MarginMultiplierConverter()
                {
                    Left = true,
                    Top = true,
                    Bottom = true,
                    Indent = 1
                };
            }
            public static object Build_2115(global::System.IServiceProvider e)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> o = CreateContext(e);
                // This is the mirror of the previous converter: right, top and bottom are kept and
                // left is zeroed. With Indent 1, an input of 4 yields left 0 and 4 on the other
                // three sides.
                return new global::Avalonia.Controls.Converters.MarginMultiplierConverter()
                {
                    Right = true,
                    Top = true,
                    Bottom = true,
                    Indent = 1
                };
            }
            public static object Build_2116(global::System.IServiceProvider e)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<Fluent2Theme> o = CreateContext(e);
                // Only the vertical sides survive here. With Indent 1, an input of 3 yields top 3,
                // bottom 3, and left and right 0.
                return new global::Avalonia.Controls.Converters.MarginMultiplierConverter()
                {
                    Top = true,
                    Bottom = true,
                    Indent = 1
                };
            }
        }
    }
}
