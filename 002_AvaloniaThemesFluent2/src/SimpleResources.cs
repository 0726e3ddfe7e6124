using Avalonia.Controls;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    /// <summary>
    /// A style that adds nothing but a resource dictionary, so resources can be appended to a
    /// <see cref="Styles"/> collection.
    /// </summary>
    public class SimpleResources : Styles
    {
        public SimpleResources(ResourceDictionary resources)
        {
            Resources = resources;
        }
    }
}
