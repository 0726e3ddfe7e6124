/*
 * Builds a ComboBox control theme that inherits from the "DefaultComboBoxTheme" resource when it
 * is found, and parses fixed path data into a new StreamGeometry on each call.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme : Styles, IResourceNode
    {
        private static StreamGeometry CreateNavigationChevronDown()
        {
            return StreamGeometry.Parse("M4.293 8.293a1 1 0 0 1 1.414 0L12 14.586l6.293-6.293a1 1 0 1 1 1.414 1.414l-7 7a1 1 0 0 1-1.414 0l-7-7a1 1 0 0 1 0-1.414Z");
        }

        private ControlTheme CreateComboBoxTheme()
        {
            var theme = new ControlTheme
            {
                TargetType = typeof(ComboBox)
            };

            // If the lookup fails, the theme is returned with no base.
            if (TryGetResource("DefaultComboBoxTheme", null, out var baseTheme))
            {
                // The "as" cast leaves BasedOn null when the resource is not a ControlTheme.
                theme.BasedOn = baseTheme as ControlTheme;
            }

            return theme;
        }
    }
}
