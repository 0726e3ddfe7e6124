/*
 * Builds theme resource values on demand. Each Build_ method turns its service provider into a
 * context with CreateContext and returns one of four things: an existing brush looked up by key, a
 * new SolidColorBrush from a packed color literal, a new brush colored from a color resource
 * through SetColor, or a new brush whose color is bound to a dynamic resource. Static lookups read
 * their key once, when the method runs. Dynamic bindings keep following their resource after the
 * brush is built.
 */
using System;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using CompiledAvaloniaXaml;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private partial class d
        {
            /// <summary>
            /// Applies a resolved resource value to a brush's color. It accepts the two shapes a
            /// lookup may hand back: a binding, which is attached to ColorProperty, or a Color,
            /// which is assigned directly. It returns the same brush it was given, so callers can
            /// create and fill the brush in a single expression.
            /// </summary>
            private static SolidColorBrush SetColor(SolidColorBrush brush, object value)
            {
                // A binding is attached rather than read, so the brush color goes on tracking the
                // binding's source instead of freezing its current value.
                if (value is BindingBase binding)
                    brush.Bind(SolidColorBrush.ColorProperty, binding);
                else if (value is Color color)
                    brush.Color = color;
                // Any other value, including null, falls through both tests and leaves the brush
                // with whatever color it was constructed with.
                return brush;
            }

            /// <summary>
            /// Build_1647 through Build_1673, and Build_1677, create no brush. They return whatever
            /// object is stored under a brush key, resolved once through the context. That is why
            /// the return type is object rather than SolidColorBrush.
            /// </summary>
            public static object Build_1647(IServiceProvider e)
            {
                // The lookup below is resolved against this context object o, not against the raw
                // provider e.
                var o = CreateContext(e);
                // StaticResourceExtension reads the key a single time. Replacing the resource
                // later does not update a value this method has already returned.
                return new StaticResourceExtension { ResourceKey = "DividerStrokeColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1648(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1649(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "TextFillColorSecondaryBrush" }.ProvideValue(o);
            }

            public static object Build_1650(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "TextFillColorTertiaryBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// Uses the same key as Build_1650, so changing that one resource changes both results.
            /// </summary>
            public static object Build_1651(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "TextFillColorTertiaryBrush" }.ProvideValue(o);
            }

            public static object Build_1652(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "SystemControlTransparentBrush" }.ProvideValue(o);
            }

            public static object Build_1653(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlFillColorTransparentBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// Repeats the key of Build_1653. Build_1655 repeats it as well, so the three callers
            /// stay in step through that single resource.
            /// </summary>
            public static object Build_1654(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlFillColorTransparentBrush" }.ProvideValue(o);
            }

            public static object Build_1655(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlFillColorTransparentBrush" }.ProvideValue(o);
            }

            public static object Build_1656(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1657(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorSecondaryBrush" }.ProvideValue(o);
            }

            public static object Build_1658(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorTertiaryBrush" }.ProvideValue(o);
            }

            public static object Build_1659(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorDisabledBrush" }.ProvideValue(o);
            }

            public static object Build_1660(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDefaultBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// Repeats the key of Build_1660. Build_1662 does the same.
            /// </summary>
            public static object Build_1661(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1662(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1663(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDisabledBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// Build_1664 to Build_1669 repeat the key order of Build_1656 to Build_1663: accent
            /// default, secondary, tertiary and disabled, then strong default and strong disabled.
            /// The only difference is one strong-default lookup here instead of three.
            /// </summary>
            public static object Build_1664(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1665(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorSecondaryBrush" }.ProvideValue(o);
            }

            public static object Build_1666(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorTertiaryBrush" }.ProvideValue(o);
            }

            public static object Build_1667(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorDisabledBrush" }.ProvideValue(o);
            }

            public static object Build_1668(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1669(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlStrongFillColorDisabledBrush" }.ProvideValue(o);
            }

            public static object Build_1670(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlFillColorInputActiveBrush" }.ProvideValue(o);
            }

            public static object Build_1671(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlSolidFillColorDefaultBrush" }.ProvideValue(o);
            }

            public static object Build_1672(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "ControlElevationBorderBrush" }.ProvideValue(o);
            }

            public static object Build_1673(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "SystemFillColorCriticalBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// The literal builders create a fresh SolidColorBrush on every call, so no two callers
            /// share an instance. Color.FromUInt32 reads its argument as packed ARGB, with alpha in
            /// the highest byte.
            /// </summary>
            public static object Build_1674(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
            }

            /// <summary>
            /// Differs from Build_1674 only in the highest byte, which FromUInt32 takes as the
            /// alpha channel. Here that byte is 00 instead of FF.
            /// </summary>
            public static object Build_1675(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
            }

            /// <summary>
            /// Same literal as Build_1674, but it is still a separate brush object, so changing one
            /// brush does not affect the other.
            /// </summary>
            public static object Build_1676(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
            }

            public static object Build_1677(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new StaticResourceExtension { ResourceKey = "AccentFillColorSelectedTextBackgroundBrush" }.ProvideValue(o);
            }

            /// <summary>
            /// Resolves a color key rather than a brush key and wraps the result in a new brush
            /// through SetColor. If the lookup yields neither a Color nor a binding, the brush
            /// keeps its constructor color.
            /// </summary>
            public static object Build_1678(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemAltHighColor").ProvideValue(o));
            }

            public static object Build_1679(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemChromeMediumLowColor").ProvideValue(o));
            }

            public static object Build_1680(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("FocusStrokeColorOuter").ProvideValue(o));
            }

            public static object Build_1681(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("FocusStrokeColorInner").ProvideValue(o));
            }

            /// <summary>
            /// The indexer with ! binds ColorProperty to the DynamicResourceExtension result. The
            /// brush therefore picks up SystemAccentColor again whenever that resource changes,
            /// unlike the static lookups, which capture one value.
            /// </summary>
            public static object Build_1682(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColor").ProvideValue(o)
                };
            }

            /// <summary>
            /// Resolves SystemBaseHighColor statically through SetColor. Unlike the accent brushes,
            /// this brush does not follow later changes to that resource.
            /// </summary>
            public static object Build_1683(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemBaseHighColor").ProvideValue(o));
            }

            public static object Build_1684(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemBaseMediumColor").ProvideValue(o));
            }

            /// <summary>
            /// Same literal as Build_1675, built as its own brush.
            /// </summary>
            public static object Build_1685(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
            }

            public static object Build_1686(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemBaseMediumHighColor").ProvideValue(o));
            }

            /// <summary>
            /// Opacity scales the brush on top of the bound color's own alpha. An opaque accent
            /// color at 0.9 paints at about 230 of 255. Build_1688 and Build_1689 follow the same
            /// pattern at 0.6 and 0.8.
            /// </summary>
            public static object Build_1687(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColor").ProvideValue(o),
                    Opacity = 0.9
                };
            }

            public static object Build_1688(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColor").ProvideValue(o),
                    Opacity = 0.6
                };
            }

            public static object Build_1689(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColor").ProvideValue(o),
                    Opacity = 0.8
                };
            }

            /// <summary>
            /// Like Build_1678, this wraps a color resource read once. Later changes to
            /// SystemAltMediumColor do not reach the brush.
            /// </summary>
            public static object Build_1690(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemAltMediumColor").ProvideValue(o));
            }

            public static object Build_1691(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemChromeLowColor").ProvideValue(o));
            }

            /// <summary>
            /// Resolves the color key SystemFillColorCritical, while Build_1673 resolves the brush
            /// key SystemFillColorCriticalBrush. The two are separate resources and can differ.
            /// </summary>
            public static object Build_1692(IServiceProvider e)
            {
                var o = CreateContext(e);
                return SetColor(new SolidColorBrush(), new StaticResourceExtension("SystemFillColorCritical").ProvideValue(o));
            }

            /// <summary>
            /// The literal keeps FF in its alpha byte, and the 0.36 factor is applied as brush
            /// opacity instead. Rendering then works out to roughly 255 × 0.36 ≈ 92, and the
            /// opacity can be changed without touching the color.
            /// </summary>
            public static object Build_1693(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF000000), Opacity = 0.36 };
            }

            /// <summary>
            /// Same literal as Build_1675. The extra parentheses around the expression have no
            /// effect on the result.
            /// </summary>
            public static object Build_1694(IServiceProvider e)
            {
                var o = CreateContext(e);
                return (new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) });
            }

            /// <summary>
            /// Again the Build_1675 literal, produced as a separate instance.
            /// </summary>
            public static object Build_1695(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
            }

            /// <summary>
            /// Binds to SystemAccentColorLight3 rather than SystemAccentColor, so this brush
            /// follows that lighter accent resource when it changes.
            /// </summary>
            public static object Build_1696(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColorLight3").ProvideValue(o)
                };
            }

            /// <summary>
            /// Identical to Build_1696, but every call creates its own brush and its own dynamic
            /// binding, so the two results are never the same object.
            /// </summary>
            public static object Build_1697(IServiceProvider e)
            {
                var o = CreateContext(e);
                return new SolidColorBrush
                {
                    [!SolidColorBrush.ColorProperty] = new DynamicResourceExtension("SystemAccentColorLight3").ProvideValue(o)
                };
            }
        }
    }
}
