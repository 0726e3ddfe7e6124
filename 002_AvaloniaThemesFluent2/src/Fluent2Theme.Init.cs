/*
 * Sets up the theme's resources when it is constructed. It loads the compiled XAML, merges the
 * Fluent 2 colours, adds Avalonia's Fluent theme as a nested style with Normal or Compact density,
 * and fills the resource dictionary with deferred entries. The deferred entries are built on first
 * lookup and share one context rooted at this theme. The "Default…" keys give the base theme's
 * control theme for a type, or null if it has none.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Themes.Fluent2.Accents;
using CompiledAvaloniaXaml;

namespace Avalonia.Themes.Fluent2
{
    public partial class Fluent2Theme
    {
        /// <summary>
        /// Creates a <see cref="Fluent2Theme"/> of Standard density, or of the density set on the
        /// application under <see cref="FluentDensityKey"/>. XAML (<c>&lt;f2:Fluent2Theme /&gt;</c>)
        /// needs a constructor without parameters.
        /// </summary>
        public Fluent2Theme() : this(Density.Standard)
        {
        }

        /// <summary>
        /// Loads the compiled Fluent2Theme.axaml, adds the Fluent 2 colours and Avalonia's Fluent
        /// theme beneath it, and registers the theme's control-theme builders.
        /// </summary>
        /// <param name="standardDensity">False gives the base theme its compact density.</param>
        private void InitializeComponent(bool standardDensity)
        {
            AvaloniaXamlLoader.Load(this);
            Resources.MergedDictionaries.Add(new Fluent2Colors());

            var fluent = new FluentTheme
            {
                DensityStyle = standardDensity ? DensityStyle.Normal : DensityStyle.Compact
            };
            Add(fluent);

            var context = CreateContext(null);
            context.RootObject = this;
            context.BaseUri = _baseUri;
            context.PushParent(this);
            var resources = (ResourceDictionary)Resources;

            void Register(object key, Func<IServiceProvider, object> builder) =>
                resources.AddDeferred(key, _ => builder(context));

            // The base-theme keys the builders are based on name the base theme's control themes.
            void RegisterDefault(string key, Type type) =>
                resources.AddDeferred(key, _ => fluent.TryGetResource(type, null, out var theme) ? theme : null);

            RegisterDefault("DefaultButtonTheme", typeof(Button));
            RegisterDefault("DefaultRepeatButtonTheme", typeof(RepeatButton));
            RegisterDefault("DefaultButtonSpinnerTheme", typeof(ButtonSpinner));
            RegisterDefault("DefaultComboBoxTheme", typeof(ComboBox));
            RegisterDefault("DefaultComboBoxItemTheme", typeof(ComboBoxItem));
            RegisterDefault("DefaultDropDownButtonTheme", typeof(DropDownButton));
            RegisterDefault("DefaultMenuFlyoutPresenterTheme", typeof(MenuFlyoutPresenter));
            RegisterDefault("DefaultNotificationCardTheme", typeof(NotificationCard));
            RegisterDefault("DefaultTreeViewItemTheme", typeof(TreeViewItem));
            RegisterDefault("DefaultCalendarButton", typeof(CalendarButton));
            RegisterDefault("CommandButtonOverflowStyle", typeof(CommandBarButton));
            RegisterDefault("CommandToggleButtonOverflowStyle", typeof(CommandBarToggleButton));

            Register(typeof(NavigationPage), d.Build_1837);
            Register("DefaultNavigationPageTheme", d.Build_1838);
            Register(typeof(TreeView), d.Build_2188);
            Register("ChevronDownPathData", d.Build_2316);
            Register("ChevronRightPathData", d.Build_2318);
            Register("TreeViewExpandCollapseChevron", d.Build_2192);
            Register(typeof(TreeViewItem), d.Build_2194);
            Register("ComboBoxItemSelectionMarker", d.Build_2220);
            Register(typeof(ComboBoxItem), d.Build_2221);
            Register(typeof(DropDownButton), d.Build_2262);
            Register("HorizontalMenuFlyoutPresenterTheme", ResourceBuilders.BuildHorizontalMenuFlyoutPresenterTheme);
            Register("NotificationCardCloseButtonTheme", ResourceBuilders.BuildNotificationCardCloseButtonTheme);
            Register(typeof(NotificationCard), ResourceBuilders.BuildNotificationCardTheme);
            Register("SpinnerPopupRepeatButtonTheme", ThemeBuilders.BuildSpinnerPopupRepeatButtonTheme);
            Register("SpinnerInlineRepeatButtonTheme", ThemeBuilders.BuildSpinnerInlineRepeatButtonTheme);
            Register("SpinnerFlyoutButtonTheme", ThemeBuilders.BuildSpinnerFlyoutButtonTheme);
            Register(typeof(ButtonSpinner), ThemeBuilders.BuildButtonSpinnerTheme);
            Register(typeof(Calendar), Builders.CalendarTheme);
            Register("DefaultCalendarTheme", Builders.DefaultCalendarTheme);
            Register(typeof(CalendarButton), Builders.CalendarButtonTheme);
            Register(typeof(NumericUpDown), NumericUpDownTheme);
            Register("DefaultNumericUpDownTheme", NumericUpDownControl);
            Register(typeof(ComboBox), _ => CreateComboBoxTheme());
            Register(typeof(CommandBarButton), _ => BuildCommandBarButtonTheme());
            Register(typeof(CommandBarToggleButton), _ => BuildCommandBarToggleButtonTheme());
            Register(typeof(CarouselPage), _ => BuildCarouselPageTheme());
            Register("DefaultCarouselPageTheme", _ => BuildDefaultCarouselPageTheme());
            Register(typeof(ContentPage), _ => BuildContentPageTheme());
            Register("DefaultContentPageTheme", _ => BuildDefaultContentPageTheme());
        }

        /// <summary>
        /// A builder's context: its parent stack sits on the given provider's, which ends at this
        /// theme, so resource lookups reach the theme's resources.
        /// </summary>
        private static XamlIlContext.Context<Fluent2Theme> CreateContext(IServiceProvider? serviceProvider) =>
            new(serviceProvider);

        /// <summary>
        /// Compact maps to 12, and any other density, Standard included, maps to 14.
        /// </summary>
        private static double GetDensityDefaultTextSize(Density density) => density switch
        {
            Density.Compact => 12d,
            _ => 14d,
        };
    }
}
