/*
 * Resolves theme resources by key for a numbered range of builder methods, each taking an
 * IServiceProvider and returning an object. Most builders pass a brush key to Resource, which
 * evaluates a StaticResourceExtension against the given provider. A few call ColorBrush instead,
 * which resolves a color key the same way and wraps it in a fresh SolidColorBrush, optionally with
 * reduced opacity. The builders share no state: each call does its own lookup, so the result
 * depends only on the key and on what the provider can resolve at that moment.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme : Styles, IResourceNode
{
    private static partial class ResourceBuilders
    {
        /// <summary>
        /// Every builder below goes through this lookup. A new StaticResourceExtension is created
        /// for the key and evaluated once against the caller's provider, so the value is whatever
        /// the lookup yields at that call and is not re-evaluated later. The return type is object
        /// because the lookup may yield a brush, a color or anything else stored under the key.
        /// </summary>
        private static object Resource(IServiceProvider serviceProvider, string key) =>
            new StaticResourceExtension(key).ProvideValue(serviceProvider);

        /// <summary>
        /// Builds a brush from a color resource rather than a brush resource. Opacity is optional:
        /// when it is null the brush keeps its default opacity, and when it is set it applies to
        /// the whole brush, so 0.9 renders the color at ninety percent.
        /// </summary>
        private static SolidColorBrush ColorBrush(IServiceProvider serviceProvider, string colorKey, double? opacity = null)
        {
            // A new brush is allocated on every call, so two builders using the same color key
            // never share an instance, and neither do two calls to one builder.
            var brush = new SolidColorBrush();
            // SetValue on the Color property takes the untyped lookup result directly, so no cast
            // to Color happens here.
            brush.SetValue(SolidColorBrush.ColorProperty, Resource(serviceProvider, colorKey));
            // Opacity changes only when a value is passed explicitly; null skips this step and the
            // default stays in place.
            if (opacity.HasValue)
                brush.Opacity = opacity.Value;
            // The caller receives a concrete SolidColorBrush, which the builders widen to object.
            return brush;
        }

        /// <summary>
        /// From here on, each builder is a one-line mapping from its number to a resource key, and
        /// nothing in this class ties the number to the key beyond the method name. Builder 1155
        /// returns the disabled text fill brush.
        /// </summary>
        public static object Build_1155(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextFillColorDisabledBrush");
        /// <summary>
        /// Builders 1156 through 1179, 24 methods in all, resolve the same transparent subtle fill
        /// brush. Because Resource does a fresh lookup per call, each method is independent and can
        /// be pointed at a different key without affecting the others.
        /// </summary>
        public static object Build_1156(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1157(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1158(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1159(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1160(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1161(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1162(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1163(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1164(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1165(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1166(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1167(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1168(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1169(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1170(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1171(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1172(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1173(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1174(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1175(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1176(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1177(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1178(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1179(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        /// <summary>
        /// Builders 1180 to 1191 mix strong stroke keys, default and disabled, with the default,
        /// secondary and tertiary accent fills; 1187 and 1191 use the disabled strong stroke key.
        /// </summary>
        public static object Build_1180(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDefaultBrush");
        public static object Build_1181(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDefaultBrush");
        public static object Build_1182(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDisabledBrush");
        public static object Build_1183(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDisabledBrush");
        public static object Build_1184(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDefaultBrush");
        public static object Build_1185(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorSecondaryBrush");
        public static object Build_1186(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorTertiaryBrush");
        public static object Build_1187(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDisabledBrush");
        public static object Build_1188(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDefaultBrush");
        public static object Build_1189(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorSecondaryBrush");
        public static object Build_1190(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorTertiaryBrush");
        public static object Build_1191(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlStrongStrokeColorDisabledBrush");
        /// <summary>
        /// Builders 1192 to 1195 step through the alternate control fill keys from secondary to
        /// disabled. Keys are matched as exact strings, so renaming an entry in the dictionary
        /// means changing it here too.
        /// </summary>
        public static object Build_1192(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlAltFillColorSecondaryBrush");
        public static object Build_1193(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlAltFillColorTertiaryBrush");
        public static object Build_1194(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlAltFillColorQuarternaryBrush");
        public static object Build_1195(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlAltFillColorDisabledBrush");
        /// <summary>
        /// Builders 1196 to 1203 are two identical groups of four, each running through the
        /// default, secondary, tertiary and disabled accent fills.
        /// </summary>
        public static object Build_1196(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDefaultBrush");
        public static object Build_1197(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorSecondaryBrush");
        public static object Build_1198(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorTertiaryBrush");
        public static object Build_1199(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDisabledBrush");
        public static object Build_1200(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDefaultBrush");
        public static object Build_1201(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorSecondaryBrush");
        public static object Build_1202(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorTertiaryBrush");
        public static object Build_1203(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentFillColorDisabledBrush");
        /// <summary>
        /// Builders 1204 to 1215 cover text drawn on accent fills in three groups of four: the
        /// first is primary three times, then disabled. The second and third are primary, primary,
        /// secondary and disabled.
        /// </summary>
        public static object Build_1204(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1205(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1206(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1207(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorDisabledBrush");
        public static object Build_1208(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1209(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1210(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorSecondaryBrush");
        public static object Build_1211(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorDisabledBrush");
        public static object Build_1212(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1213(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorPrimaryBrush");
        public static object Build_1214(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorSecondaryBrush");
        public static object Build_1215(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextOnAccentFillColorDisabledBrush");
        /// <summary>
        /// Builders 1216 to 1219 resolve an in-app acrylic fill, a flyout surface stroke, a card
        /// background and the control elevation border.
        /// </summary>
        public static object Build_1216(IServiceProvider serviceProvider) => Resource(serviceProvider, "AcrylicInAppFillColorDefaultBrush");
        public static object Build_1217(IServiceProvider serviceProvider) => Resource(serviceProvider, "SurfaceStrokeColorFlyoutBrush");
        public static object Build_1218(IServiceProvider serviceProvider) => Resource(serviceProvider, "CardBackgroundFillColorDefaultBrush");
        public static object Build_1219(IServiceProvider serviceProvider) => Resource(serviceProvider, "ControlElevationBorderBrush");
        /// <summary>
        /// Builder 1220 resolves the primary text fill, and 1221 to 1224 resolve the accent text
        /// fills from primary to disabled.
        /// </summary>
        public static object Build_1220(IServiceProvider serviceProvider) => Resource(serviceProvider, "TextFillColorPrimaryBrush");
        public static object Build_1221(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentTextFillColorPrimaryBrush");
        public static object Build_1222(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentTextFillColorSecondaryBrush");
        public static object Build_1223(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentTextFillColorTertiaryBrush");
        public static object Build_1224(IServiceProvider serviceProvider) => Resource(serviceProvider, "AccentTextFillColorDisabledBrush");
        /// <summary>
        /// Builders 1225 to 1227 are the only ones here that construct a brush instead of resolving
        /// one. They read a color key rather than a brush key, and each call returns a new
        /// SolidColorBrush.
        /// </summary>
        public static object Build_1225(IServiceProvider serviceProvider) => ColorBrush(serviceProvider, "HyperlinkVisitedColor");
        public static object Build_1226(IServiceProvider serviceProvider) => ColorBrush(serviceProvider, "HyperlinkVisitedColor");
        /// <summary>
        /// This uses the same color as the two builders above, but ColorBrush sets Opacity to 0.9
        /// here, while 1225 and 1226 keep the default.
        /// </summary>
        public static object Build_1227(IServiceProvider serviceProvider) => ColorBrush(serviceProvider, "HyperlinkVisitedColor", 0.9);
        /// <summary>
        /// The last three builders resolve the transparent, secondary and tertiary subtle fills
        /// directly as brush resources.
        /// </summary>
        public static object Build_1228(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTransparentBrush");
        public static object Build_1229(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorSecondaryBrush");
        public static object Build_1230(IServiceProvider serviceProvider) => Resource(serviceProvider, "SubtleFillColorTertiaryBrush");
    }
}
