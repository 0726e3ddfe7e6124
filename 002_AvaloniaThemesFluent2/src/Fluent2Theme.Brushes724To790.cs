/*
 * Produces the values for a run of theme brush resources, with each numbered Build method taking a
 * service provider and returning an object. Most forward a key to StaticResource, which hands back
 * whatever the existing resource resolves to. The rest create a new SolidColorBrush, coloured from
 * a fixed ARGB value, from a colour resource looked up once, or, in Build_786, bound to a colour
 * resource that stays live. Every lookup first wraps the incoming provider with CreateContext, and
 * nothing is cached, so each call resolves or builds again.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private partial class d
        {
            /// <summary>
            /// Resolves a resource key through StaticResourceExtension and returns the result
            /// unchanged, with no target property set on the context. A static resource is looked
            /// up once when this runs, so the caller gets that value rather than a link that
            /// follows later changes to the resource.
            /// </summary>
            private static object StaticResource(IServiceProvider e, string key)
            {
                var context = CreateContext(e);
                return new StaticResourceExtension() { ResourceKey = key }.ProvideValue((IServiceProvider)context);
            }

            /// <summary>
            /// Color.FromUInt32 reads the number as ARGB with alpha in the top byte, so a value
            /// such as 0x80RRGGBB would give a half-transparent colour. A new brush is made on
            /// every call, so callers never share one instance.
            /// </summary>
            private static object FixedColorBrush(uint color)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(color) };
            }

            /// <summary>
            /// Builds a new brush whose Color is taken once from a colour resource named by
            /// colorKey, unlike StaticResource, which returns an existing resource as it is.
            /// </summary>
            private static object StaticColorBrush(IServiceProvider e, string colorKey)
            {
                var context = CreateContext(e);
                var brush = new SolidColorBrush();
                // Names the brush's Color property as the target before the lookup, so the
                // extension resolves the key for a Color value rather than for an unknown target.
                context.ProvideTargetProperty = SolidColorBrush.ColorProperty;
                var value = new StaticResourceExtension((object)colorKey).ProvideValue((IServiceProvider)context);
                // Clears the target again straight after the lookup, so the context no longer
                // names the brush's Color property once this value has been obtained.
                context.ProvideTargetProperty = null;
                // SetValue stores the resolved colour as a plain value, so the brush keeps that
                // colour even if the resource changes later. Build_786 uses Bind where the colour
                // must keep following the resource.
                brush.SetValue(SolidColorBrush.ColorProperty, value);
                return brush;
            }

            /// <summary>
            /// Each Build method resolves its key again on every call. Several methods pass the
            /// same key, for example ControlStrokeColorDefaultBrush, and each of those does its own
            /// lookup.
            /// </summary>
            public static object Build_724(IServiceProvider e) => StaticResource(e, "DividerStrokeColorDefaultBrush");
            public static object Build_725(IServiceProvider e) => StaticResource(e, "AccentFillColorDefaultBrush");
            public static object Build_726(IServiceProvider e) => StaticResource(e, "TextOnAccentFillColorPrimaryBrush");
            public static object Build_727(IServiceProvider e) => StaticResource(e, "SubtleFillColorTransparentBrush");
            public static object Build_728(IServiceProvider e) => StaticResource(e, "SubtleFillColorSecondaryBrush");
            public static object Build_729(IServiceProvider e) => StaticResource(e, "SubtleFillColorTertiaryBrush");
            public static object Build_730(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_731(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_732(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_733(IServiceProvider e) => StaticResource(e, "TextFillColorPrimaryBrush");
            public static object Build_734(IServiceProvider e) => StaticResource(e, "TextFillColorPrimaryBrush");
            public static object Build_735(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_736(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_737(IServiceProvider e) => StaticResource(e, "ControlElevationBorderBrush");
            public static object Build_738(IServiceProvider e) => StaticResource(e, "ControlElevationBorderBrush");
            public static object Build_739(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_740(IServiceProvider e) => StaticResource(e, "ControlStrokeColorDefaultBrush");
            public static object Build_741(IServiceProvider e) => StaticResource(e, "ControlFillColorDefaultBrush");
            public static object Build_742(IServiceProvider e) => StaticResource(e, "ControlFillColorSecondaryBrush");
            public static object Build_743(IServiceProvider e) => StaticResource(e, "ControlFillColorTertiaryBrush");
            public static object Build_744(IServiceProvider e) => StaticResource(e, "ControlFillColorDisabledBrush");
            public static object Build_745(IServiceProvider e) => StaticResource(e, "TextFillColorPrimaryBrush");
            public static object Build_746(IServiceProvider e) => StaticResource(e, "TextFillColorPrimaryBrush");
            public static object Build_747(IServiceProvider e) => StaticResource(e, "TextFillColorSecondaryBrush");
            public static object Build_748(IServiceProvider e) => StaticResource(e, "TextFillColorDisabledBrush");
            public static object Build_749(IServiceProvider e) => StaticResource(e, "AcrylicBackgroundFillColorDefaultBrush");
            public static object Build_750(IServiceProvider e) => StaticResource(e, "SurfaceStrokeColorFlyoutBrush");
            public static object Build_751(IServiceProvider e) => StaticResource(e, "DividerStrokeColorDefaultBrush");
            public static object Build_752(IServiceProvider e) => StaticResource(e, "AccentFillColorDefaultBrush");
            public static object Build_753(IServiceProvider e) => StaticResource(e, "TextFillColorSecondaryBrush");
            public static object Build_754(IServiceProvider e) => StaticResource(e, "TextFillColorTertiaryBrush");
            public static object Build_755(IServiceProvider e) => StaticResource(e, "TextFillColorTertiaryBrush");
            public static object Build_756(IServiceProvider e) => StaticResource(e, "SystemControlTransparentBrush");
            public static object Build_757(IServiceProvider e) => StaticResource(e, "ControlFillColorTransparentBrush");
            public static object Build_758(IServiceProvider e) => StaticResource(e, "ControlFillColorTransparentBrush");
            public static object Build_759(IServiceProvider e) => StaticResource(e, "ControlFillColorTransparentBrush");
            public static object Build_760(IServiceProvider e) => StaticResource(e, "AccentFillColorDefaultBrush");
            public static object Build_761(IServiceProvider e) => StaticResource(e, "AccentFillColorSecondaryBrush");
            public static object Build_762(IServiceProvider e) => StaticResource(e, "AccentFillColorTertiaryBrush");
            public static object Build_763(IServiceProvider e) => StaticResource(e, "AccentFillColorDisabledBrush");
            public static object Build_764(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDefaultBrush");
            public static object Build_765(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDefaultBrush");
            public static object Build_766(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDefaultBrush");
            public static object Build_767(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDisabledBrush");
            public static object Build_768(IServiceProvider e) => StaticResource(e, "AccentFillColorDefaultBrush");
            public static object Build_769(IServiceProvider e) => StaticResource(e, "AccentFillColorSecondaryBrush");
            public static object Build_770(IServiceProvider e) => StaticResource(e, "AccentFillColorTertiaryBrush");
            public static object Build_771(IServiceProvider e) => StaticResource(e, "AccentFillColorDisabledBrush");
            public static object Build_772(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDefaultBrush");
            public static object Build_773(IServiceProvider e) => StaticResource(e, "ControlStrongFillColorDisabledBrush");
            public static object Build_774(IServiceProvider e) => StaticResource(e, "ControlFillColorInputActiveBrush");
            public static object Build_775(IServiceProvider e) => StaticResource(e, "ControlSolidFillColorDefaultBrush");
            public static object Build_776(IServiceProvider e) => StaticResource(e, "ControlElevationBorderBrush");
            public static object Build_777(IServiceProvider e) => StaticResource(e, "SystemFillColorCriticalBrush");
            /// <summary>
            /// These three ignore the provider and return a fresh brush from a constant colour, so
            /// they work without resource lookup.
            /// </summary>
            public static object Build_778(IServiceProvider e) => FixedColorBrush(0xFF000000u);
            public static object Build_779(IServiceProvider e) => FixedColorBrush(0x00FFFFFFu);
            public static object Build_780(IServiceProvider e) => FixedColorBrush(0xFFFFFFFFu);
            public static object Build_781(IServiceProvider e) => StaticResource(e, "AccentFillColorSelectedTextBackgroundBrush");
            /// <summary>
            /// From here, several entries wrap a colour resource in a new brush instead of reusing
            /// a brush resource, because these keys name colours and a brush is what is returned.
            /// </summary>
            public static object Build_782(IServiceProvider e) => StaticColorBrush(e, "SystemAltHighColor");
            public static object Build_783(IServiceProvider e) => StaticColorBrush(e, "SystemChromeMediumLowColor");
            public static object Build_784(IServiceProvider e) => StaticColorBrush(e, "FocusStrokeColorOuter");
            public static object Build_785(IServiceProvider e) => StaticColorBrush(e, "FocusStrokeColorInner");

            /// <summary>
            /// Follows the same steps as StaticColorBrush, but goes through
            /// DynamicResourceExtension and Bind. The brush therefore tracks SystemAccentColor for
            /// as long as the binding holds, instead of keeping the colour found at build time.
            /// </summary>
            public static object Build_786(IServiceProvider e)
            {
                var context = CreateContext(e);
                var brush = new SolidColorBrush();
                context.ProvideTargetProperty = SolidColorBrush.ColorProperty;
                // With the target set to the Color property, the dynamic extension returns a
                // binding source rather than a finished colour, which is why the result is passed
                // to Bind instead of SetValue.
                var binding = new DynamicResourceExtension((object)"SystemAccentColor").ProvideValue((IServiceProvider)context);
                context.ProvideTargetProperty = null;
                // Bind attaches the brush's Color property to that source, so a later change to
                // SystemAccentColor updates this brush's colour.
                brush.Bind(SolidColorBrush.ColorProperty, binding);
                return brush;
            }

            public static object Build_787(IServiceProvider e) => StaticColorBrush(e, "SystemBaseHighColor");
            public static object Build_788(IServiceProvider e) => StaticColorBrush(e, "SystemBaseMediumColor");
            /// <summary>
            /// Same constant as Build_779, but it comes from a separate call, so the two entries
            /// get distinct brush objects.
            /// </summary>
            public static object Build_789(IServiceProvider e) => FixedColorBrush(0x00FFFFFFu);
            public static object Build_790(IServiceProvider e) => StaticColorBrush(e, "SystemBaseMediumHighColor");
        }
    }
}
