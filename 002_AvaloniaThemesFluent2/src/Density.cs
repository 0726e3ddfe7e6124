namespace Avalonia.Themes.Fluent2
{
    /// <summary>
    /// How tightly the theme lays out its controls.
    /// </summary>
    public enum Density
    {
        Standard,
        Compact,
    }
}
