using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Setters for values that a markup extension produced: a binding is bound, an unset value is
/// left alone, anything else is set.
/// </summary>
public static class XamlDynamicSetters
{
    /// <summary>SolidColorBrush.Color.</summary>
    public static void SetSolidColorBrushColor(SolidColorBrush target, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(SolidColorBrush.ColorProperty, binding);
        else if (value != AvaloniaProperty.UnsetValue)
            target.Color = (Color)value!;
    }

    /// <summary>Path.Data at the given priority.</summary>
    public static void SetPathData(Path target, BindingPriority priority, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(Path.DataProperty, binding);
        else if (value != AvaloniaProperty.UnsetValue)
            target.SetValue(Path.DataProperty, (Geometry?)value, priority);
    }
}
