/*
 * Supplies brush values for the control themes lazily, as a static array of factory delegates that
 * each take an IServiceProvider and return the value only when invoked, with position in the array
 * significant. Most entries come from Ref, which defers a StaticResourceExtension lookup of a
 * named resource until a provider is supplied. Two entries build a new SolidColorBrush with a
 * fixed ARGB value on every call. One entry goes through CreateBrushFromColorResource, which
 * builds a new brush whose Color comes from a color resource resolved at call time.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2;

/// <summary>
/// Defines the Fluent2 theme.
/// </summary>
public partial class Fluent2Theme : Styles, IResourceNode
{
    /// <summary>
    /// Deferred brush values used by the control themes, in declaration order.
    /// </summary>
    private static readonly Func<IServiceProvider, object?>[] DeferredBrushFactories =
    {
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorDisabledBrush"),
        Ref("SubtleFillColorSecondaryBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("ControlStrokeColorDefaultBrush"),
        Ref("SubtleFillColorSecondaryBrush"),
        Ref("SubtleFillColorTertiaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("LayerFillColorDefaultBrush"),
        Ref("TextFillColorPrimaryBrush"),
        _ => new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) },
        _ => new SolidColorBrush { Color = Color.FromUInt32(0x29FFFFFF) },
        serviceProvider => CreateBrushFromColorResource(serviceProvider, "SystemBaseLowColor"),
        Ref("AccentFillColorDefaultBrush"),
        Ref("AccentFillColorDefaultBrush"),
        Ref("AccentFillColorDisabledBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorTertiaryBrush"),
        Ref("TextFillColorDisabledBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("SystemControlTransparentBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorDisabledBrush"),
        Ref("ControlFillColorDefaultBrush"),
        Ref("ControlFillColorSecondaryBrush"),
        Ref("ControlFillColorDisabledBrush"),
        Ref("TextControlElevationBorderBrushFocused"),
        Ref("ControlStrokeColorDefaultBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorDisabledBrush"),
        Ref("AccentFillColorSelectedTextBackgroundBrush"),
        Ref("ControlFillColorTransparentBrush"),
        Ref("SubtleFillColorSecondaryBrush"),
        Ref("SubtleFillColorTertiaryBrush"),
        Ref("ControlFillColorTransparentBrush"),
        Ref("ControlFillColorTransparentBrush"),
        Ref("ControlFillColorTransparentBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorTertiaryBrush"),
        Ref("ControlFillColorInputActiveBrush"),
        Ref("TextControlElevationBorderBrush"),
        Ref("TextControlElevationBorderBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("ControlFillColorDefaultBrush"),
        Ref("ControlFillColorSecondaryBrush"),
        Ref("ControlFillColorTertiaryBrush"),
        Ref("ControlFillColorDisabledBrush"),
        Ref("AccentFillColorDefaultBrush"),
        Ref("AccentFillColorSecondaryBrush"),
        Ref("AccentFillColorTertiaryBrush"),
        Ref("AccentFillColorDisabledBrush"),
        Ref("ControlFillColorDefaultBrush"),
        Ref("ControlFillColorSecondaryBrush"),
        Ref("ControlFillColorTertiaryBrush"),
        Ref("ControlFillColorDisabledBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorSecondaryBrush"),
        Ref("TextFillColorDisabledBrush"),
        Ref("TextOnAccentFillColorPrimaryBrush"),
        Ref("TextOnAccentFillColorPrimaryBrush"),
        Ref("TextOnAccentFillColorSecondaryBrush"),
        Ref("TextOnAccentFillColorDisabledBrush"),
        Ref("TextFillColorPrimaryBrush"),
        Ref("TextFillColorPrimaryBrush"),
    };

    /// <summary>
    /// Each call returns a fresh closure over resourceKey, so entries that repeat a key are still
    /// separate delegates. A new StaticResourceExtension is constructed on every invocation, and
    /// its ProvideValue result is returned as object without any type check or conversion, so the
    /// caller receives whatever the resolved resource is.
    /// </summary>
    private static Func<IServiceProvider, object?> Ref(string resourceKey) =>
        serviceProvider => new StaticResourceExtension(resourceKey).ProvideValue(serviceProvider);

    /// <summary>
    /// Used where a brush must be derived from a color resource rather than taken from an existing
    /// brush resource. Unlike the Ref entries, every call allocates a new brush instance.
    /// </summary>
    private static object CreateBrushFromColorResource(IServiceProvider serviceProvider, string colorKey)
    {
        // The brush is created empty, and its Color is assigned afterwards from the resolved
        // resource.
        var brush = new SolidColorBrush();
        // The lookup uses the same provider that was passed to the factory, so the color is
        // resolved in the caller's resource context at the moment the factory runs.
        var color = new StaticResourceExtension(colorKey).ProvideValue(serviceProvider);
        // ProvideValue returns object, and setting through the property system takes that untyped
        // value directly, so no cast to Color appears here.
        brush.SetValue(SolidColorBrush.ColorProperty, color);
        // Returned as object to match the factory delegate signature used by the array.
        return brush;
    }
}
