using System;
using System.Runtime.InteropServices.JavaScript;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Dialogs;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
    /// <summary>
    /// Fluent2 theme based on the Fluent Design System https://www.microsoft.com/design/fluent/
    /// </summary>
    public partial class Fluent2Theme : Styles
    {
        private readonly Uri _baseUri;
        public const string FluentDensityKey = "SylaLorKey.Avalonia.Theme.Fluent2Theme.Density";

        private static readonly Uri s_defaultBaseUri = new("avares://Avalonia.Themes.Fluent2/");

        /// <summary>
        /// Creates a <see cref="Fluent2Theme"/> instance.
        /// </summary>
        /// <param name="baseUri">The base URL for the theme's XAML resources.</param>
        [Obsolete("Use Fluent2Theme(Density density, Uri? baseUri) instead")]
        public Fluent2Theme(Uri? baseUri)
        {
            _baseUri = baseUri ?? s_defaultBaseUri;
            InitializeComponent(false);
        }

        /// <summary>
        /// Creates a <see cref="Fluent2Theme"/> instance.
        /// </summary>
        /// <param name="density">The density style for the theme; defaults to Standard.</param>
        /// <param name="baseUri">The base URL for the theme's XAML resources.</param>
        public Fluent2Theme(Density density = Density.Standard, Uri? baseUri = null)
        {
            _baseUri = baseUri ?? s_defaultBaseUri;

            // Application.Current can be null when the theme is constructed before an application
            // exists; the app-wide density setting is then ignored.
            var app = Application.Current;
            if (app is not null)
            {
                if (app.Resources.ContainsKey(FluentDensityKey))
                {
                    // A non-null resource value that parses as a Density name (or number)
                    // overrides the density passed in; a missing, null or unparsable value leaves
                    // the argument in effect.
                    if (Enum.TryParse<Density>(app.Resources[FluentDensityKey]?.ToString(),
                            out var densityResource))
                        density = densityResource;
                }
            }
            
            var isStandard = density is Density.Standard;
            // Only the Standard density is passed as true here; other densities get their text
            // size from the dictionary added below.
            InitializeComponent(isStandard);

            if (isStandard)
                return;

            var defaultTextSize = GetDensityDefaultTextSize(density);
            var resources = new ResourceDictionary
            {
                { "ControlContentThemeFontSize", defaultTextSize }
            };
            
            // The override is added after InitializeComponent so its ControlContentThemeFontSize
            // entry is appended to the theme's styles and resources, not replaced by them.
            Add(new SimpleResources(resources));
        }
    }
}
