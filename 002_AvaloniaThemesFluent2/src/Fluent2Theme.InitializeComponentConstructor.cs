using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Themes.Fluent2.Accents;

namespace Avalonia.Themes.Fluent2;

/// <summary>
/// Defines the Fluent2 theme for Avalonia.
/// </summary>
public partial class Fluent2Theme : Styles
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Fluent2Theme"/> class.
    /// </summary>
    public Fluent2Theme() => InitializeComponent();
}
