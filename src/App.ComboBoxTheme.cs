/*
 * Builds in code an Avalonia ControlTheme for ComboBox, returned as object. Base setters give
 * colours, padding, sizing and a template that BuildComboBoxTemplate creates for each control.
 * Nested styles then adjust corners, borders, padding and margin for the "threshold" class and the
 * :dropdownopen pseudo-class, and reach into the template's named Border and ToggleButton parts.
 * Those part styles depend on the template containing a Border named "border" and a ToggleButton
 * named "toggle".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls.Templates;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace BrasaVia;

public partial class App : Application {
    private partial class ControlThemeFactory {
        public static object BuildComboBoxTheme(IServiceProvider serviceProvider) {
            var theme = new ControlTheme { TargetType = typeof(ComboBox) };
            // The alpha byte is 00, so this background is fully transparent.
            theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            // This opaque brush is the same colour that the open-state toggle background uses
            // further down.
            theme.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFF9A825u)));
            // The brush is resolved from application resources at runtime, so a change to that
            // resource updates the border.
            theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderMidBrush")));
            // The nested style below sets the thickness again for every ComboBox this theme
            // applies to.
            theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            theme.Add(new Setter(ComboBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            theme.Add(new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // Thickness arguments run left, top, right, bottom: 10 px on each side and 2 px above
            // and below.
            theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)));
            theme.Add(new Setter(Layoutable.MinHeightProperty, 20d));
            theme.Add(new Setter(ComboBox.PlaceholderForegroundProperty, new ImmutableSolidColorBrush(0xFF373737u)));
            theme.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
            // The template content is built per control through BuildComboBoxTemplate with the
            // template's name scope.
            theme.Add(new Setter(TemplatedControl.TemplateProperty,
                new FuncControlTemplate<ComboBox>((_, scope) => BuildComboBoxTemplate(scope))));

            // A bare nesting selector matches the ComboBox itself with no condition.
            // CornerRadius(0,0,7,7) rounds only the bottom-right and bottom-left corners, and the
            // top edge gets no border.
            var nested = new Style { Selector = Selectors.Nesting(null) };
            nested.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 7, 7)));
            nested.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 0, 2, 2)));
            theme.Add(nested);

            // With the "threshold" class, only the bottom-left corner stays rounded and the side
            // padding shrinks from 10 to 7.
            var threshold = new Style { Selector = Selectors.Class(Selectors.Nesting(null), "threshold") };
            threshold.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 7)));
            threshold.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 2, 7, 2)));
            theme.Add(threshold);

            // The leading colon makes this a pseudo-class match. While the list is open, the
            // bottom border and all rounding are removed, and a 2 px bottom margin takes their
            // place.
            var dropDownOpen = new Style { Selector = Selectors.Class(Selectors.Nesting(null), ":dropdownopen") };
            dropDownOpen.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0)));
            dropDownOpen.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 0, 2, 0)));
            dropDownOpen.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)));
            theme.Add(dropDownOpen);

            // Repeats the open-state values for threshold combos, so the threshold radius and the
            // plain open style end up with the same result.
            var thresholdDropDownOpen = new Style {
                Selector = Selectors.Class(Selectors.Class(Selectors.Nesting(null), "threshold"), ":dropdownopen")
            };
            thresholdDropDownOpen.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0)));
            thresholdDropDownOpen.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 0, 2, 0)));
            thresholdDropDownOpen.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)));
            theme.Add(thresholdDropDownOpen);

            // Fades only the template part named "border" while disabled, using the resource
            // opacity.
            var disabledBorder = new Style {
                Selector = Selectors.Name(
                    Selectors.OfType(
                        Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":disabled")),
                        typeof(Border)),
                    "border")
            };
            disabledBorder.Add(new Setter(Visual.OpacityProperty, new DynamicResourceExtension("ThemeDisabledOpacity")));
            theme.Add(disabledBorder);

            // Fills the "toggle" part with the foreground colour while the drop-down is open.
            var openToggle = new Style {
                Selector = Selectors.Name(
                    Selectors.OfType(
                        Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":dropdownopen")),
                        typeof(ToggleButton)),
                    "toggle")
            };
            openToggle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF9A825u)));
            theme.Add(openToggle);

            // With no name filter, this hides every ToggleButton in the template of a threshold
            // combo.
            var thresholdToggle = new Style {
                Selector = Selectors.OfType(
                    Selectors.Template(Selectors.Class(Selectors.Nesting(null), "threshold")),
                    typeof(ToggleButton))
            };
            thresholdToggle.Add(new Setter(Visual.IsVisibleProperty, false));
            theme.Add(thresholdToggle);

            return theme;
        }
    }
}
