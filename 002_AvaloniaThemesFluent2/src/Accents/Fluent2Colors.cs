/*
 * Builds a resource dictionary holding a Light and a Dark colour for each token, plus brushes for
 * a subset of those tokens. The colours go into separate Light and Dark theme dictionaries, so
 * which one a lookup finds depends on the active theme variant. Each brush's Color is bound
 * through a dynamic resource lookup of the token whose key is the brush key without its Brush
 * suffix. A theme switch therefore recolours the existing brush objects in place.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using CompiledAvaloniaXaml;

namespace Avalonia.Themes.Fluent2.Accents
{
    /// <summary>
    /// The Fluent 2 colour tokens, a colour each for the Light and the Dark variant, and the brushes
    /// named after them whose colour follows the token, as Fluent2Theme.axaml defines its own.
    /// </summary>
    public class Fluent2Colors : ResourceDictionary
    {
        /// <summary>
        /// Each entry pairs a resource key with its Light and Dark colour as a uint that
        /// Color.FromUInt32 reads with the alpha byte first (0xAARRGGBB). Keys must stay unique,
        /// because both theme dictionaries are filled with Add.
        /// </summary>
        private static readonly (string Key, uint Light, uint Dark)[] s_tokens =
        {
            ("TextFillColorPrimary", 0xE4000000, 0xFFFFFFFF),
            ("TextFillColorSecondary", 0x9E000000, 0xC5FFFFFF),
            ("TextFillColorTertiary", 0x72000000, 0x87FFFFFF),
            ("TextFillColorDisabled", 0x5C000000, 0x5DFFFFFF),
            ("TextFillColorInverse", 0xFFFFFFFF, 0xE4000000),
            ("AccentTextFillColorPrimary", 0xFF003E92, 0xFF99EBFF),
            ("AccentTextFillColorSecondary", 0xFF001A68, 0xFF99EBFF),
            ("AccentTextFillColorTertiary", 0xFF005FB8, 0xFF60CDFF),
            ("AccentTextFillColorDisabled", 0x5C000000, 0x5DFFFFFF),
            ("TextOnAccentFillColorPrimary", 0xFFFFFFFF, 0xFF000000),
            ("TextOnAccentFillColorSecondary", 0xB3FFFFFF, 0x80000000),
            ("TextOnAccentFillColorDisabled", 0xFFFFFFFF, 0x87FFFFFF),
            ("ControlFillColorDefault", 0xB3FFFFFF, 0x0FFFFFFF),
            ("ControlFillColorSecondary", 0x80F9F9F9, 0x15FFFFFF),
            ("ControlFillColorTertiary", 0x4DF9F9F9, 0x08FFFFFF),
            ("ControlFillColorDisabled", 0x4DF9F9F9, 0x0BFFFFFF),
            ("ControlFillColorTransparent", 0x00FFFFFF, 0x00FFFFFF),
            ("ControlFillColorInputActive", 0xFFFFFFFF, 0xB31E1E1E),
            ("ControlStrongFillColorDefault", 0x72000000, 0x8BFFFFFF),
            ("ControlStrongFillColorDisabled", 0x51000000, 0x3FFFFFFF),
            ("ControlSolidFillColorDefault", 0xFFFFFFFF, 0xFF454545),
            ("SubtleFillColorTransparent", 0x00FFFFFF, 0x00FFFFFF),
            ("SubtleFillColorSecondary", 0x09000000, 0x0FFFFFFF),
            ("SubtleFillColorTertiary", 0x06000000, 0x0AFFFFFF),
            ("SubtleFillColorDisabled", 0x00FFFFFF, 0x00FFFFFF),
            ("ControlAltFillColorSecondary", 0x06000000, 0x19000000),
            ("ControlAltFillColorTertiary", 0x0F000000, 0x0BFFFFFF),
            ("ControlAltFillColorQuarternary", 0x18000000, 0x12FFFFFF),
            ("ControlAltFillColorDisabled", 0x00FFFFFF, 0x00FFFFFF),
            ("AccentFillColorDefault", 0xFF005FB8, 0xFF60CDFF),
            ("AccentFillColorSecondary", 0xE6005FB8, 0xE660CDFF),
            ("AccentFillColorTertiary", 0xCC005FB8, 0xCC60CDFF),
            ("AccentFillColorDisabled", 0x37000000, 0x28FFFFFF),
            ("AccentFillColorSelectedTextBackground", 0xFF0078D4, 0xFF0078D4),
            ("ControlStrokeColorDefault", 0x0F000000, 0x12FFFFFF),
            ("ControlStrokeColorSecondary", 0x29000000, 0x18FFFFFF),
            ("ControlStrokeColorOnAccentDefault", 0x14FFFFFF, 0x14FFFFFF),
            ("ControlStrokeColorOnAccentSecondary", 0x66000000, 0x23000000),
            ("ControlStrongStrokeColorDefault", 0x72000000, 0x8BFFFFFF),
            ("ControlStrongStrokeColorDisabled", 0x37000000, 0x28FFFFFF),
            ("ControlElevationBorder", 0x29000000, 0x18FFFFFF),
            ("AccentControlElevationBorder", 0x66000000, 0x23000000),
            ("CircleElevationBorder", 0x29000000, 0x18FFFFFF),
            ("TextControlElevationBorder", 0x72000000, 0x8BFFFFFF),
            ("TextControlElevationBorderBrushFocused", 0xFF005FB8, 0xFF60CDFF),
            ("CardStrokeColorDefault", 0x0F000000, 0x19000000),
            ("CardBackgroundFillColorDefault", 0xB3FFFFFF, 0x0DFFFFFF),
            ("DividerStrokeColorDefault", 0x0F000000, 0x15FFFFFF),
            ("SurfaceStrokeColorFlyout", 0x0F000000, 0x33000000),
            ("FocusStrokeColorOuter", 0xE4000000, 0xFFFFFFFF),
            ("FocusStrokeColorInner", 0xB3FFFFFF, 0xB3000000),
            ("LayerFillColorDefault", 0x80FFFFFF, 0x4C3A3A3A),
            ("SolidBackgroundFillColorBase", 0xFFF3F3F3, 0xFF202020),
            ("SolidBackgroundFillColorTransparent", 0x00F3F3F3, 0x00202020),
            ("AcrylicInAppFillColorDefault", 0xFFFFFFFF, 0xFF2C2C2C),
            ("AcrylicBackgroundFillColorDefault", 0xFFFCFCFC, 0xFF2C2C2C),
            ("SystemControlHighlightAltBaseMediumHighColor", 0xCC000000, 0xCCFFFFFF),
            ("SystemFillColorCritical", 0xFFC42B1C, 0xFFFF99A4),
            ("SystemFillColorCriticalBackground", 0xFFFDE7E9, 0xFF442726),
            ("SystemFillColorSuccess", 0xFF0F7B0F, 0xFF6CCB5F),
            ("SystemFillColorSuccessBackground", 0xFFDFF6DD, 0xFF393D1B),
            ("SystemFillColorCaution", 0xFF9D5D00, 0xFFFCE100),
            ("SystemFillColorCautionBackground", 0xFFFFF4CE, 0xFF433519),
            ("SystemFillColorAttention", 0xFF005FB8, 0xFF60CDFF),
            ("SystemFillColorAttentionBackground", 0x80F6F6F6, 0x08FFFFFF),
        };

        /// <summary>
        /// Brush keys the constructor creates. Each must end in Brush and, with that suffix cut
        /// off, match a key in s_tokens; otherwise its colour binding finds no resource. Tokens
        /// missing from this list get no brush from this class.
        /// </summary>
        private static readonly string[] s_brushes =
        {
            "TextFillColorTertiaryBrush",
            "TextFillColorInverseBrush",
            "AccentTextFillColorPrimaryBrush",
            "AccentTextFillColorSecondaryBrush",
            "AccentTextFillColorTertiaryBrush",
            "AccentTextFillColorDisabledBrush",
            "TextOnAccentFillColorPrimaryBrush",
            "TextOnAccentFillColorSecondaryBrush",
            "TextOnAccentFillColorDisabledBrush",
            "ControlFillColorTransparentBrush",
            "ControlFillColorInputActiveBrush",
            "ControlStrongFillColorDefaultBrush",
            "ControlStrongFillColorDisabledBrush",
            "ControlSolidFillColorDefaultBrush",
            "ControlAltFillColorSecondaryBrush",
            "ControlAltFillColorTertiaryBrush",
            "ControlAltFillColorQuarternaryBrush",
            "ControlAltFillColorDisabledBrush",
            "AccentFillColorSecondaryBrush",
            "AccentFillColorTertiaryBrush",
            "AccentFillColorDisabledBrush",
            "AccentFillColorSelectedTextBackgroundBrush",
            "ControlStrongStrokeColorDefaultBrush",
            "ControlStrongStrokeColorDisabledBrush",
            "AccentControlElevationBorderBrush",
            "CircleElevationBorderBrush",
            "TextControlElevationBorderBrush",
            "CardStrokeColorDefaultBrush",
            "CardBackgroundFillColorDefaultBrush",
            "DividerStrokeColorDefaultBrush",
            "LayerFillColorDefaultBrush",
            "SolidBackgroundFillColorTransparentBrush",
            "SystemFillColorCriticalBrush",
            "SystemFillColorCriticalBackgroundBrush",
            "SystemFillColorSuccessBrush",
            "SystemFillColorSuccessBackgroundBrush",
            "SystemFillColorCautionBrush",
            "SystemFillColorCautionBackgroundBrush",
            "SystemFillColorAttentionBrush",
            "SystemFillColorAttentionBackgroundBrush",
        };

        /// <summary>
        /// Fills the theme dictionaries first, then creates the brushes. The brushes hold only
        /// dynamic bindings, so the colour each one shows is resolved from whichever variant is
        /// active, not fixed here.
        /// </summary>
        public Fluent2Colors()
        {
            // Two separate dictionaries, one per variant, so the same key can hold a different
            // colour in each.
            var light = new ResourceDictionary();
            var dark = new ResourceDictionary();
            // The tuple is deconstructed in declaration order, so the second value always goes to
            // the Light dictionary and the third to the Dark one.
            foreach (var (key, lightColor, darkColor) in s_tokens)
            {
                light.Add(key, Color.FromUInt32(lightColor));
                dark.Add(key, Color.FromUInt32(darkColor));
            }
            // Registered under ThemeVariant.Light and ThemeVariant.Dark, so a lookup of a token
            // key through this dictionary resolves to the entry for the current variant.
            ThemeDictionaries.Add(ThemeVariant.Light, light);
            ThemeDictionaries.Add(ThemeVariant.Dark, dark);

            // With null parent services the context has no parent provider: its root object, base
            // URI and name scope stay null, and the extension sees only the context's own parent
            // stack.
            var context = new XamlIlContext.Context<Fluent2Colors>(null);
            // Puts this dictionary on top of the parent stack, which the context reports as
            // IProvideValueTarget.TargetObject, so each extension gets it as the object to resolve
            // against. It must be pushed before the loop. It is never popped, because the context
            // is a local that is not used once the constructor ends.
            context.PushParent(this);
            foreach (var key in s_brushes)
            {
                var brush = new SolidColorBrush();
                // The extension receives the token key. For example, CardStrokeColorDefaultBrush
                // loses its last five characters, the length of Brush, giving
                // CardStrokeColorDefault. ProvideValue returns a binding to that resource, and
                // binding it to ColorProperty makes the brush's colour follow the key's current
                // value.
                brush.Bind(SolidColorBrush.ColorProperty,
                    new DynamicResourceExtension(key[..^"Brush".Length]).ProvideValue(context));
                // Brushes go into this dictionary itself, not into the theme dictionaries, so one
                // brush instance serves both variants and only its bound colour changes.
                Add(key, brush);
            }
        }
    }
}
