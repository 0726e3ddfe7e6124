/*
 * Builds, in code, the NumericUpDown template and the clear button shown inside its text box. The
 * template nests a TextBox inside a ButtonSpinner inside a DataValidationErrors root. Template
 * bindings carry the NumericUpDown's appearance, spin and text properties down to these parts.
 * Both builders return a TemplateResult that pairs the root with its NameScope. The clear button
 * finds its NumericUpDown only when clicked, by walking up the visual tree.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;

namespace Avalonia.Themes.Fluent2;

public partial class Fluent2Theme
{
    /// <summary>
    /// The NumericUpDown template: a ButtonSpinner "PART_Spinner" holding the TextBox
    /// "PART_TextBox", both taking the control's values through template bindings.
    /// </summary>
    private static object BuildNumericUpDownTemplate(IServiceProvider? serviceProvider)
    {
        // A fresh scope on each build gives every templated control its own parts. Complete is
        // called once all of them are registered, just before the result is returned.
        var scope = new NameScope();
        // The validation control is the template's root, so data errors on the NumericUpDown are
        // shown around the whole spinner.
        var validation = new DataValidationErrors();

        var spinner = new ButtonSpinner { Name = "PART_Spinner" };
        scope.Register("PART_Spinner", spinner);
        validation.Content = spinner;
        spinner.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        spinner.Bind(TemplatedControl.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        spinner.Bind(TemplatedControl.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        spinner.Bind(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        // The spinner is not a tab stop, so tabbing lands in the inner text box. Its padding and
        // minimum width are zeroed because the control's padding is passed to the text box further
        // down.
        spinner.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
        spinner.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
        spinner.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
        spinner.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        spinner.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        spinner.Bind(Spinner.ValidSpinDirectionProperty, new TemplateBinding(Spinner.ValidSpinDirectionProperty));
        spinner.Bind(ButtonSpinner.AllowSpinProperty, new TemplateBinding(NumericUpDown.AllowSpinProperty));
        spinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));
        spinner.Bind(ButtonSpinner.ButtonSpinnerLocationProperty, new TemplateBinding(NumericUpDown.ButtonSpinnerLocationProperty));

        var textBox = new TextBox { Name = "PART_TextBox" };
        scope.Register("PART_TextBox", textBox);
        spinner.Content = textBox;
        // The text box's own background and border are transparent, and its margin is -1 on every
        // side. It therefore overlaps the spinner's edge by one unit, and the visible frame is the
        // spinner's, bound from the control.
        textBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        textBox.SetValue(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        textBox.SetValue(Layoutable.MarginProperty, new Thickness(-1), BindingPriority.Template);
        textBox.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
        // No Return and no wrapping keep the entry to a single line.
        textBox.SetValue(TextBox.AcceptsReturnProperty, false, BindingPriority.Template);
        textBox.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap, BindingPriority.Template);
        textBox.Bind(TemplatedControl.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        textBox.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        textBox.Bind(TextBox.PlaceholderTextProperty, new TemplateBinding(NumericUpDown.PlaceholderTextProperty));
        textBox.Bind(TextBox.PlaceholderForegroundProperty, new TemplateBinding(NumericUpDown.PlaceholderForegroundProperty));
        textBox.Bind(TextBox.IsReadOnlyProperty, new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
        textBox.Bind(TextBox.VerticalContentAlignmentProperty, new TemplateBinding(NumericUpDown.VerticalContentAlignmentProperty));
        textBox.Bind(TextBox.HorizontalContentAlignmentProperty, new TemplateBinding(NumericUpDown.HorizontalContentAlignmentProperty));
        textBox.Bind(TextBox.TextProperty, new TemplateBinding(NumericUpDown.TextProperty));
        textBox.Bind(TextBox.TextAlignmentProperty, new TemplateBinding(NumericUpDown.TextAlignmentProperty));
        textBox.Bind(TextBox.InnerLeftContentProperty, new TemplateBinding(NumericUpDown.InnerLeftContentProperty));
        textBox.Bind(TextBox.InnerRightContentProperty, new TemplateBinding(NumericUpDown.InnerRightContentProperty));

        scope.Complete();
        return new TemplateResult<Control>(validation, scope);
    }

    /// <summary>
    /// The clear button shown inside PART_TextBox: a click clears the value of the NumericUpDown
    /// that holds it.
    /// </summary>
    private static object BuildNumericUpDownClearButton(IServiceProvider? serviceProvider)
    {
        // The button is not focusable, so a click leaves keyboard focus where it was.
        var button = new Button { Focusable = false };
        button.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("FluentTextBoxButton"));
        var icon = new Path
        {
            Stretch = Stretch.Uniform,
            Width = 10,
            Height = 10,
        };
        icon.Bind(Path.DataProperty, new DynamicResourceExtension("TextBoxClearButtonData"));
        icon.Bind(Shape.FillProperty, new DynamicResourceExtension("TextControlButtonForeground"));
        button.Content = icon;
        // The NumericUpDown is looked up at click time because the button has no ancestors when it
        // is built. Outside a NumericUpDown the click does nothing; inside one, setting Value to
        // null clears it.
        button.Click += (_, _) =>
        {
            if (button.FindAncestorOfType<NumericUpDown>() is { } numericUpDown)
                numericUpDown.Value = null;
        };
        // The button has no named parts, so its name scope is empty.
        return new TemplateResult<Control>(button, new NameScope());
    }
}
