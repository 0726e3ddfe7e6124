#pragma warning disable CS0105
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using System.Runtime.Versioning;
using Avalonia.Metadata;
using Avalonia.Markup;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Animation.Animators;
using Avalonia.Layout;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Diagnostics;
using Avalonia.Diagnostics;
using Avalonia.Controls.Automation;
using Avalonia.Controls.Automation.Peers;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Utilities;
using Avalonia.Controls.Selection;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Metadata;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Controls.Generators;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Metadata;
using Avalonia.Rendering.Composition;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : global::Avalonia.Styling.Styles, global::Avalonia.Controls.IResourceNode
    {
        private partial class d
        {
            /// <summary>
            /// Returns ControlStrokeColorDefaultBrush as found from the context. A
            /// StaticResourceExtension resolves its key once, during this call, so the returned
            /// object does not follow later changes to that resource the way a dynamic reference
            /// would.
            /// </summary>
            public static object Build_1320(global::System.IServiceProvider e)
            {
                // CreateContext turns the plain IServiceProvider into sp, whose PushParent,
                // PopParent and ProvideTargetProperty members Build_1396 relies on;
                // IServiceProvider alone has none of these, which is why every method makes this
                // call before any lookup.
                var sp = CreateContext(e);
                // The key is set through an object initializer after the parameterless
                // constructor, while Build_1396 passes its key to the constructor; both forms feed
                // the same lookup. The result is returned as a plain object with no type check, so
                // a key that maps to something other than a brush reaches the caller unchanged.
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrokeColorDefaultBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1321 through Build_1325 all ask for SubtleFillColorTransparentBrush. Each
            /// keeps its own extension instance and its own lookup, so retargeting one of these
            /// entries means editing only that method and leaves its neighbours unchanged.
            /// </summary>
            public static object Build_1321(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Same key as Build_1321. Nothing here caches the first answer, so every call repeats
            /// the lookup from its own context.
            /// </summary>
            public static object Build_1322(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// The context is built fresh from this method's own e, so the result depends on where
            /// the caller's provider sits, not on any earlier call.
            /// </summary>
            public static object Build_1323(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1324(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1325(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Switches to SubtleFillColorSecondaryBrush and breaks the transparent run. Entries
            /// that are adjacent in number need not share a key, so one entry cannot be assumed to
            /// match its neighbours.
            /// </summary>
            public static object Build_1326(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// ControlStrongFillColorDefaultBrush also appears in Build_1332, Build_1336,
            /// Build_1337 and Build_1343. Changing the key here affects only this entry.
            /// </summary>
            public static object Build_1327(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDefaultBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1328 through Build_1331 return to SubtleFillColorTransparentBrush, the most
            /// repeated key in this range.
            /// </summary>
            public static object Build_1328(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1329(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1330(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1331(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Another ControlStrongFillColorDefaultBrush lookup, placed between transparent
            /// entries and secondary text entries.
            /// </summary>
            public static object Build_1332(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDefaultBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1333 and Build_1334 both resolve TextFillColorSecondaryBrush; the same key
            /// returns in Build_1356 and Build_1380.
            /// </summary>
            public static object Build_1333(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1334(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// ControlStrongFillColorDisabledBrush is used here and in Build_1338, each time right
            /// after Default entries of the same family.
            /// </summary>
            public static object Build_1335(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1336 and Build_1337 repeat the strong default fill, followed by its disabled
            /// form in Build_1338.
            /// </summary>
            public static object Build_1336(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1337(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1338(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1339 through Build_1342 resolve AcrylicInAppFillColorDefaultBrush four times,
            /// and this key appears only in these four methods.
            /// </summary>
            public static object Build_1339(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AcrylicInAppFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1340(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AcrylicInAppFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1341(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AcrylicInAppFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1342(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AcrylicInAppFillColorDefaultBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// The last ControlStrongFillColorDefaultBrush lookup in this range.
            /// </summary>
            public static object Build_1343(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrongFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1344(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Keys are matched as whole strings, so ControlFillColorTransparentBrush and
            /// SubtleFillColorTransparentBrush are looked up as separate resources.
            /// </summary>
            public static object Build_1345(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1346 to Build_1349 step through the ControlFillColor family in the order
            /// Default, Secondary, Tertiary, Disabled, one key per method.
            /// </summary>
            public static object Build_1346(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1347(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1348(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorTertiaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1349(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1350 to Build_1353 walk the AccentFillColor family in the same Default,
            /// Secondary, Tertiary, Disabled order as the control fills just above.
            /// </summary>
            public static object Build_1350(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1351(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1352(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorTertiaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1353(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1354 and Build_1355 both resolve TextFillColorPrimaryBrush, and Build_1356 and
            /// Build_1357 continue with the secondary and disabled text keys.
            /// </summary>
            public static object Build_1354(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1355(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1356(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1357(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1358 and Build_1359 return TextOnAccentFillColorPrimaryBrush, and Build_1360
            /// the secondary form; these are the only TextOnAccent keys in this range.
            /// </summary>
            public static object Build_1358(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1359(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1360(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextOnAccentFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Switches back from the on-accent text keys to the plain disabled text key.
            /// </summary>
            public static object Build_1361(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1362 to Build_1364 resolve ControlElevationBorderBrush three times in a row.
            /// </summary>
            public static object Build_1362(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlElevationBorderBrush"}.ProvideValue(sp);
            }

            public static object Build_1363(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlElevationBorderBrush"}.ProvideValue(sp);
            }

            public static object Build_1364(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlElevationBorderBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Returns to ControlStrokeColorDefaultBrush, the same key as Build_1320.
            /// </summary>
            public static object Build_1365(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlStrokeColorDefaultBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1366 and Build_1367 resolve AccentControlElevationBorderBrush, the accent form
            /// of the elevation border used just before.
            /// </summary>
            public static object Build_1366(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentControlElevationBorderBrush"}.ProvideValue(sp);
            }

            public static object Build_1367(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentControlElevationBorderBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1368 and Build_1369 repeat ControlFillColorTransparentBrush, which was first
            /// used in Build_1345.
            /// </summary>
            public static object Build_1368(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1369(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// SystemControlPageBackgroundMediumAltMediumBrush is requested only here. Its key
            /// comes from a different naming family than its neighbours, but the lookup works the
            /// same way.
            /// </summary>
            public static object Build_1370(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlPageBackgroundMediumAltMediumBrush"}.ProvideValue(sp);
            }

            public static object Build_1371(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1372 and Build_1373 pair AccentFillColorDefaultBrush with its disabled form,
            /// the same two keys as Build_1350 and Build_1353.
            /// </summary>
            public static object Build_1372(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorDefaultBrush"}.ProvideValue(sp);
            }

            public static object Build_1373(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "AccentFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1374 to Build_1378 request SystemControlTransparentBrush five times; this is a
            /// different key from both transparent fill keys above.
            /// </summary>
            public static object Build_1374(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1375(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1376(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1377(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1378(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1379 to Build_1383 cover the text keys Primary, Secondary, Primary, Tertiary
            /// and Disabled. TextFillColorTertiaryBrush appears only in Build_1382.
            /// </summary>
            public static object Build_1379(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1380(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1381(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1382(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorTertiaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1383(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1384 to Build_1388 repeat the five SystemControlTransparentBrush lookups of
            /// Build_1374 to Build_1378.
            /// </summary>
            public static object Build_1384(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1385(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1386(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1387(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1388(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SystemControlTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Build_1389 to Build_1395 alternate subtle fills: Transparent, then Secondary and
            /// Tertiary twice over, then Secondary, then Transparent again.
            /// </summary>
            public static object Build_1389(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            public static object Build_1390(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1391(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTertiaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1392(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1393(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTertiaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1394(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1395(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(sp);
            }

            /// <summary>
            /// Builds a new SolidColorBrush whose Color comes from the SystemAccentColor resource,
            /// rather than returning an existing brush. Each call yields a separate brush instance
            /// whose color is the value found while the call runs.
            /// </summary>
            public static object Build_1396(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                // The brush is created before the lookup so that it can be pushed as parent; its
                // Color stays unset until the setter below runs.
                var brush = new global::Avalonia.Media.SolidColorBrush();
                {
                    var parent = brush;
                    // Pushing the brush makes it the innermost parent seen through sp while the
                    // extension resolves, so the lookup starts from the object being built. This
                    // push is matched by the PopParent call after the value is set.
                    sp.PushParent(parent);
                    {
                        // target and parent refer to the same brush; the nested blocks only limit
                        // the scope of these locals.
                        var target = parent;
                        {
                            // The key is passed to the constructor here. It names a color rather
                            // than a brush, which is why the result is assigned to the brush's
                            // Color instead of being returned.
                            var extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("SystemAccentColor");
                            {
                                // provider is sp itself, so the ProvideTargetProperty set on the
                                // next line is visible to ProvideValue through it.
                                var provider = sp;
                                // Naming SolidColorBrush.ColorProperty as the target tells the
                                // extension which property the value is meant for; it has to be
                                // set before ProvideValue runs for it to be seen.
                                sp.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                                var value = extension.ProvideValue(provider);
                                // Clearing the target property right after the lookup keeps
                                // ColorProperty from lingering on the context for anything that
                                // uses sp afterward.
                                sp.ProvideTargetProperty = null;
                                // The value is passed as an untyped object with the brush as
                                // target; this method does no conversion of its own before handing
                                // it over.
                                global::CompiledAvaloniaXaml.XamlDynamicSetters.SetSolidColorBrushColor(target, value);
                            }
                        }
                    }
                    // Popping comes after the set, so the brush remains the parent for the whole
                    // resolution. Without this call the brush would stay pushed on the context.
                    sp.PopParent();
                }
                // Returns the brush once the context's parent and target property are back to how
                // they were before the push.
                return brush;
            }

            public static object Build_1397(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                // No resource lookup is needed here: the color is a constant in packed 0xAARRGGBB
                // form, alpha in the top byte followed by red, green and blue. As a result, this
                // entry gives the same color whatever theme or context is active.
                return new global::Avalonia.Media.SolidColorBrush() {Color = global::Avalonia.Media.Color.FromUInt32(1577058303u)};
            }

            /// <summary>
            /// Build_1398 to Build_1400 close the range with three TextFillColorPrimaryBrush
            /// lookups, each resolved independently like the others.
            /// </summary>
            public static object Build_1398(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1399(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }

            public static object Build_1400(global::System.IServiceProvider e)
            {
                var sp = CreateContext(e);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension() {ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(sp);
            }
        }
    }
}
