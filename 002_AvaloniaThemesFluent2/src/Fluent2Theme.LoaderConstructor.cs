using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme : Styles, IResourceNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Fluent2Theme"/> class.
    /// </summary>
    public Fluent2Theme()
    {
        // Populates this Styles and its resource dictionary from the paired XAML before any
        // resource lookup.
        AvaloniaXamlLoader.Load(this);
    }
}
