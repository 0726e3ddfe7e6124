/*
 * Supplies resource values for the Fluent2 theme through 89 static methods on the nested class d,
 * each taking an IServiceProvider and returning object. Sixty-two of them build a
 * StaticResourceExtension with a fixed string key and return what its ProvideValue resolves
 * against the context that CreateContext builds from that provider. The other 27 ignore resources
 * and return a new SolidColorBrush whose Color comes from a numeric literal. The shown methods
 * read and write no fields, so none depends on another having run first, and they can be called in
 * any order and any number of times. A lookup runs only when its method is invoked, so its result
 * reflects the resources reachable through the given provider at that moment.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CompiledAvaloniaXaml;

namespace Avalonia.Themes.Fluent2
{
    /// <summary>
    /// A fluent2 theme.
    /// </summary>
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private partial class d
        {
            /// <summary>
            /// Resolves SubtleFillColorDisabledBrush, and sets the shape every lookup method below
            /// repeats: build a context, resolve one key, return the result; changing that shape in
            /// one method means mirroring it in the other 61.
            /// </summary>
            public static object Build_1231(System.IServiceProvider param)
            {
                // ProvideValue receives this context rather than param itself, so however
                // CreateContext wraps the provider decides what every lookup in the file can see.
                var __context = CreateContext(param);
                // A static lookup reads the resource once, when this line runs; replacing the
                // resource under this key afterwards does not alter the value already returned.
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorDisabledBrush",
                }.ProvideValue(__context);
                // No cast or type check happens here, so callers get the resource as plain object
                // with whatever type it was defined as.
                return __retVal;
            }

            /// <summary>
            /// First of six methods keyed on SubtleFillColorTransparentBrush; none of them caches
            /// its result, so each call repeats the search from a newly built context.
            /// </summary>
            public static object Build_1232(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Same key as Build_1232; keys are matched as exact strings, so a typo or case change
            /// in any one of the six copies makes only that copy look for a different resource.
            /// </summary>
            public static object Build_1233(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Third consecutive lookup of the same key; the methods share no field, so merging or
            /// reordering them changes nothing inside this file.
            /// </summary>
            public static object Build_1234(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fourth of the consecutive transparent-fill lookups; it resolves the same key as
            /// Build_1232 through Build_1234 but performs its own resolution.
            /// </summary>
            public static object Build_1235(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of nine lookups of TextFillColorPrimaryBrush in this file; no shared constant
            /// holds the key, so renaming that resource means editing all nine string literals.
            /// </summary>
            public static object Build_1236(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// The only key in this file with the SystemControlBackground prefix; as with every
            /// static lookup here, it must be defined somewhere the context can reach.
            /// </summary>
            public static object Build_1237(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemControlBackgroundChromeMediumLowBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of five TextFillColorDisabledBrush lookups, the others being Build_1254,
            /// Build_1259, Build_1263 and Build_1316.
            /// </summary>
            public static object Build_1238(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// SubtleFillColorSecondaryBrush is looked up here and again in Build_1248; both
            /// literals must change together if that resource is renamed.
            /// </summary>
            public static object Build_1239(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second TextFillColorPrimaryBrush lookup; it sits between the secondary and tertiary
            /// subtle-fill lookups, so the methods are not grouped by key.
            /// </summary>
            public static object Build_1240(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// SubtleFillColorTertiaryBrush, requested again by Build_1249; both copies must change
            /// together if the tertiary subtle fill is renamed.
            /// </summary>
            public static object Build_1241(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTertiaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Opens three consecutive SystemControlHighlightListAccent lookups whose keys differ
            /// only in the Low, Medium and High suffix; swapping two suffixes swaps the resources
            /// those methods return.
            /// </summary>
            public static object Build_1242(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemControlHighlightListAccentLowBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Middle of the Low, Medium, High trio; the suffix is part of the exact key string, so
            /// only a resource named with Medium matches.
            /// </summary>
            public static object Build_1243(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemControlHighlightListAccentMediumBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Last of the trio, the High variant; like the others it names a single key, with no
            /// fallback key written in this method.
            /// </summary>
            public static object Build_1244(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemControlHighlightListAccentHighBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// AccentFillColorDefaultBrush, looked up only here in this file and directly followed
            /// by the disabled accent fill.
            /// </summary>
            public static object Build_1245(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "AccentFillColorDefaultBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// AccentFillColorDisabledBrush, the only lookup of this key in the file, paired by
            /// position with the default accent fill before it.
            /// </summary>
            public static object Build_1246(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "AccentFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fifth SubtleFillColorTransparentBrush lookup, separated from the first four by the
            /// accent and list-highlight keys.
            /// </summary>
            public static object Build_1247(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second SubtleFillColorSecondaryBrush lookup, matching the key in Build_1239
            /// character for character.
            /// </summary>
            public static object Build_1248(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second SubtleFillColorTertiaryBrush lookup; with Build_1248 and Build_1250 it forms
            /// a secondary, tertiary, transparent run of subtle fills.
            /// </summary>
            public static object Build_1249(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTertiaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Sixth and last SubtleFillColorTransparentBrush lookup in this file.
            /// </summary>
            public static object Build_1250(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SubtleFillColorTransparentBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Third TextFillColorPrimaryBrush lookup, opening a run of three identical ones that
            /// ends at Build_1253.
            /// </summary>
            public static object Build_1251(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fourth primary text lookup; it performs its own resolution and does not reuse the
            /// result of Build_1251.
            /// </summary>
            public static object Build_1252(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fifth primary text lookup and the end of the run; the next method switches to the
            /// disabled text key.
            /// </summary>
            public static object Build_1253(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second TextFillColorDisabledBrush lookup, placed directly after three primary text
            /// lookups.
            /// </summary>
            public static object Build_1254(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of seven TextFillColorSecondaryBrush lookups; the others are Build_1256,
            /// Build_1258, Build_1260, Build_1261, Build_1262 and Build_1315.
            /// </summary>
            public static object Build_1255(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second secondary text lookup, identical to Build_1255 apart from the method name.
            /// </summary>
            public static object Build_1256(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// TextFillColorTertiaryBrush is requested here and nowhere else in this file, so this
            /// literal is the single place to change that key.
            /// </summary>
            public static object Build_1257(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorTertiaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Third secondary text lookup, placed between the tertiary and disabled text keys.
            /// </summary>
            public static object Build_1258(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Third TextFillColorDisabledBrush lookup; disabled text appears again in Build_1263
            /// and Build_1316.
            /// </summary>
            public static object Build_1259(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fourth secondary text lookup, beginning three in a row that run through Build_1262.
            /// </summary>
            public static object Build_1260(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fifth secondary text lookup; like its neighbours it builds a fresh context from
            /// param before resolving.
            /// </summary>
            public static object Build_1261(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Sixth secondary text lookup, the last before disabled text comes back in the next
            /// method.
            /// </summary>
            public static object Build_1262(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fourth TextFillColorDisabledBrush lookup, closing the mixed run of text keys that
            /// began at Build_1251.
            /// </summary>
            public static object Build_1263(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// AcrylicInAppFillColorDefaultBrush, the only acrylic key in this file; the returned
            /// object is whatever type that resource defines, since nothing here checks it.
            /// </summary>
            public static object Build_1264(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "AcrylicInAppFillColorDefaultBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// SurfaceStrokeColorFlyoutBrush, the only surface-stroke key here, placed directly
            /// after the acrylic fill lookup.
            /// </summary>
            public static object Build_1265(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SurfaceStrokeColorFlyoutBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of four background keys in the order Critical, Caution, Success, Attention;
            /// Build_1270 to Build_1273 repeat that order without the Background word, so each pair
            /// lines up at an offset of four methods.
            /// </summary>
            public static object Build_1266(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorCriticalBackgroundBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Caution background; its counterpart without Background is Build_1271, four methods
            /// further on.
            /// </summary>
            public static object Build_1267(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorCautionBackgroundBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Success background, paired by the same offset of four with Build_1272.
            /// </summary>
            public static object Build_1268(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorSuccessBackgroundBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Attention background, last of its group of four and paired with Build_1273.
            /// </summary>
            public static object Build_1269(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorAttentionBackgroundBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// SystemFillColorCriticalBrush, first of the four status keys without Background; a
            /// fifth status would need a new method in each group of four to keep the offset.
            /// </summary>
            public static object Build_1270(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorCriticalBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Caution status fill; its key differs from the one in Build_1267 only by the missing
            /// Background word.
            /// </summary>
            public static object Build_1271(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorCautionBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Success status fill, matching Build_1268 by position in its group.
            /// </summary>
            public static object Build_1272(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorSuccessBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Attention status fill, closing the second group of four.
            /// </summary>
            public static object Build_1273(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "SystemFillColorAttentionBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of four consecutive TextFillColorInverseBrush lookups, the only place that key
            /// appears in this file.
            /// </summary>
            public static object Build_1274(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorInverseBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second inverse text lookup; each of the four resolves the key separately.
            /// </summary>
            public static object Build_1275(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorInverseBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Third inverse text lookup, identical to its two neighbours apart from the method
            /// name.
            /// </summary>
            public static object Build_1276(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorInverseBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fourth and last inverse text lookup.
            /// </summary>
            public static object Build_1277(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorInverseBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Sixth TextFillColorPrimaryBrush lookup, starting a pair that ends at Build_1279.
            /// </summary>
            public static object Build_1278(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Seventh primary text lookup.
            /// </summary>
            public static object Build_1279(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// AccentTextFillColorPrimaryBrush; matching is on the whole string, so this key does
            /// not resolve to TextFillColorPrimaryBrush even though it contains that text.
            /// </summary>
            public static object Build_1280(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "AccentTextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// CardStrokeColorDefaultBrush, the last lookup before the run of fixed-colour brushes.
            /// </summary>
            public static object Build_1281(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "CardStrokeColorDefaultBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// From here to Build_1308 the methods build brushes from literals instead of resolving
            /// keys; Color.FromUInt32 reads the number as a packed 0xAARRGGBB value, so these
            /// colours follow no theme resource.
            /// </summary>
            public static object Build_1282(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                // A new SolidColorBrush is created on every call, so no two callers receive the
                // same instance, and changing the Color of one returned brush leaves every other
                // one as it was.
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Same literal as Build_1282, so the two Color values compare equal while the brushes
            /// remain separate objects.
            /// </summary>
            public static object Build_1283(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Third of ten consecutive brushes built from 16777215, a run that ends at Build_1291.
            /// </summary>
            public static object Build_1284(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// 16777215 is below int.MaxValue, so C# types the literal as int and converts it to
            /// uint implicitly because it is a non-negative constant.
            /// </summary>
            public static object Build_1285(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Fifth brush in the run built from 16777215.
            /// </summary>
            public static object Build_1286(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Sixth brush with that literal; changing the colour of all ten would take ten edits,
            /// as no constant is shared.
            /// </summary>
            public static object Build_1287(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Seventh brush built from 16777215.
            /// </summary>
            public static object Build_1288(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Eighth brush built from 16777215.
            /// </summary>
            public static object Build_1289(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Ninth brush built from 16777215.
            /// </summary>
            public static object Build_1290(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Tenth and last brush of this run built from 16777215.
            /// </summary>
            public static object Build_1291(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// 2348810239 exceeds int.MaxValue, 2147483647, so the literal is typed uint and passes
            /// to FromUInt32 with no conversion; it recurs in Build_1295 and Build_1305.
            /// </summary>
            public static object Build_1292(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(2348810239),
                };
                return __retVal;
            }

            /// <summary>
            /// 3321888767 also exceeds int.MaxValue and is typed uint; it appears four times, here
            /// and in Build_1294, Build_1306 and Build_1307.
            /// </summary>
            public static object Build_1293(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(3321888767),
                };
                return __retVal;
            }

            /// <summary>
            /// Repeats the literal of Build_1293, so Build_1292 to Build_1295 use two values in the
            /// order first, second, second, first.
            /// </summary>
            public static object Build_1294(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(3321888767),
                };
                return __retVal;
            }

            /// <summary>
            /// Back to 2348810239, closing that symmetric group of four.
            /// </summary>
            public static object Build_1295(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(2348810239),
                };
                return __retVal;
            }

            /// <summary>
            /// 1073741823 fits in int, so it converts to uint implicitly like 16777215; it is used
            /// here and in Build_1308.
            /// </summary>
            public static object Build_1296(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(1073741823),
                };
                return __retVal;
            }

            /// <summary>
            /// Starts a second run of eight brushes built from 16777215, ending at Build_1304.
            /// </summary>
            public static object Build_1297(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Second brush in the run of eight.
            /// </summary>
            public static object Build_1298(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Third brush in the run of eight.
            /// </summary>
            public static object Build_1299(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Fourth brush in the run of eight.
            /// </summary>
            public static object Build_1300(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Fifth brush in the run of eight.
            /// </summary>
            public static object Build_1301(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Sixth brush in the run of eight.
            /// </summary>
            public static object Build_1302(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Seventh brush in the run of eight.
            /// </summary>
            public static object Build_1303(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Eighth and last brush built from 16777215 in this file.
            /// </summary>
            public static object Build_1304(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(16777215),
                };
                return __retVal;
            }

            /// <summary>
            /// Third use of 2348810239; Build_1305 to Build_1308 repeat the literals of Build_1292,
            /// Build_1293, Build_1294 and Build_1296, leaving out the second 2348810239.
            /// </summary>
            public static object Build_1305(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(2348810239),
                };
                return __retVal;
            }

            /// <summary>
            /// Third use of 3321888767.
            /// </summary>
            public static object Build_1306(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(3321888767),
                };
                return __retVal;
            }

            /// <summary>
            /// Fourth and last use of 3321888767.
            /// </summary>
            public static object Build_1307(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(3321888767),
                };
                return __retVal;
            }

            /// <summary>
            /// Second use of 1073741823 and the last fixed-colour brush; the methods after it go
            /// back to key lookups.
            /// </summary>
            public static object Build_1308(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Media.SolidColorBrush()
                {
                    Color = Avalonia.Media.Color.FromUInt32(1073741823),
                };
                return __retVal;
            }

            /// <summary>
            /// Opens four ControlFillColor lookups in the order Default, Secondary, Tertiary,
            /// Disabled, the only control-fill keys in this file.
            /// </summary>
            public static object Build_1309(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlFillColorDefaultBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Secondary control fill, second of the four.
            /// </summary>
            public static object Build_1310(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Tertiary control fill, third of the four.
            /// </summary>
            public static object Build_1311(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlFillColorTertiaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Disabled control fill, last of the four.
            /// </summary>
            public static object Build_1312(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Eighth TextFillColorPrimaryBrush lookup, starting a pair with the next method.
            /// </summary>
            public static object Build_1313(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Ninth and last primary text lookup.
            /// </summary>
            public static object Build_1314(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorPrimaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Seventh and last TextFillColorSecondaryBrush lookup.
            /// </summary>
            public static object Build_1315(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorSecondaryBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Fifth and last TextFillColorDisabledBrush lookup; with the three methods before it,
            /// this gives primary, primary, secondary, disabled text in order.
            /// </summary>
            public static object Build_1316(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "TextFillColorDisabledBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// First of two ControlElevationBorderBrush lookups; no cast restricts the result to
            /// SolidColorBrush, so its type is whatever that resource defines.
            /// </summary>
            public static object Build_1317(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlElevationBorderBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// Second ControlElevationBorderBrush lookup, resolving separately from the first.
            /// </summary>
            public static object Build_1318(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlElevationBorderBrush",
                }.ProvideValue(__context);
                return __retVal;
            }

            /// <summary>
            /// ControlStrokeColorDefaultBrush, the final lookup; like every lookup method here it
            /// returns the resolved value unchanged as object.
            /// </summary>
            public static object Build_1319(System.IServiceProvider param)
            {
                var __context = CreateContext(param);
                var __retVal = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension()
                {
                    ResourceKey = "ControlStrokeColorDefaultBrush",
                }.ProvideValue(__context);
                return __retVal;
            }
        }
    }
}
