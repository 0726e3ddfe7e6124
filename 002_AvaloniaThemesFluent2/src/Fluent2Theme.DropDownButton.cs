/*
 * Builds two resources: a parsed path geometry, and a ControlTheme for DropDownButton whose
 * BasedOn is resolved from the "DefaultDropDownButtonTheme" static resource through a shared
 * service-provider context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
namespace Avalonia.Themes.Fluent2;
public partial class Fluent2Theme : Styles, IResourceNode
{
    private partial class d
    {
        public static object? Build_2261(IServiceProvider? e)
        {
            var context = CreateContext(e);
            // Parses the path data into a new StreamGeometry on each call.
            return StreamGeometry.Parse("M4.293 8.293a1 1 0 0 1 1.414 0L12 14.586l6.293-6.293a1 1 0 1 1 1.414 1.414l-7 7a1 1 0 0 1-1.414 0l-7-7a1 1 0 0 1 0-1.414Z");
        }
        public static object? Build_2262(IServiceProvider? e)
        {
            var context = CreateContext(e);
            var theme = new ControlTheme();
            var parent = theme;
            // The theme stays pushed as parent while the static resource resolves, and is popped
            // before returning.
            context.PushParent(parent);
            parent.TargetType = typeof(DropDownButton);
            var basedOnTarget = parent;
            var resourceExtension = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"DefaultDropDownButtonTheme");
            var serviceProvider = context;
            // Tells the extension it is supplying ControlTheme.BasedOn, then is cleared so later
            // lookups on this context don't see it.
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.ControlThemeBasedOnPropertyInfo();
            var resource = resourceExtension.ProvideValue((IServiceProvider?)serviceProvider);
            context.ProvideTargetProperty = null;
            // A resolved value that is not a ControlTheme makes this cast throw.
            basedOnTarget.BasedOn = (ControlTheme)resource;
            context.PopParent();
            return theme;
        }
    }
}
