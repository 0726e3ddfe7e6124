using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    /// <summary>
    /// Microsoft Fluent 2 design theme for Avalonia based controls.
    /// </summary>
    public class Fluent2Theme : Styles
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Fluent2Theme"/> class.
        /// </summary>
        /// <param name="serviceProvider">The XAML service provider.</param>
        public Fluent2Theme(IServiceProvider? serviceProvider = null)
        {
            // Fills this instance with the styles and resources from its paired XAML; a null
            // serviceProvider comes from code-only construction.
            AvaloniaXamlLoader.Load(serviceProvider, this);
        }
    }
}
