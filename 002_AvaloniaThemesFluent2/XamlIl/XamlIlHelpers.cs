using Avalonia.Data.Core;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Property infos the builders hand to markup extensions as their target property.
/// </summary>
public static class XamlIlHelpers
{
    private static IPropertyInfo? s_setterValue;
    private static IPropertyInfo? s_controlThemeBasedOn;

    /// <summary>Setter.Value.</summary>
    public static IPropertyInfo SetterValuePropertyInfo() => s_setterValue ??= new ClrPropertyInfo("Value",
        o => ((Setter)o).Value, (o, v) => ((Setter)o).Value = v, typeof(object));

    /// <summary>ControlTheme.BasedOn.</summary>
    public static IPropertyInfo ControlThemeBasedOnPropertyInfo() => s_controlThemeBasedOn ??= new ClrPropertyInfo("BasedOn",
        o => ((ControlTheme)o).BasedOn, (o, v) => ((ControlTheme)o).BasedOn = (ControlTheme?)v, typeof(ControlTheme));
}
