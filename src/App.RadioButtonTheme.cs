/*
 * Builds an Avalonia control theme for RadioButton in code. The theme sets base property values
 * and supplies a template through a FuncControlTemplate, which calls BuildRadioButtonTemplate for
 * each templated control. That template is an outer ring, two inner dots and a content presenter.
 * Nested styles then show or hide the dots according to the control's pseudo-classes. They find
 * those parts by the names the template registers in its name scope, so the names used in both
 * methods must match exactly.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace BrasaVia;

public partial class App : Application
{
    private partial class ControlThemeFactory
    {
        public static object BuildRadioButtonTheme(IServiceProvider serviceProvider)
        {
            var theme = new ControlTheme(typeof(RadioButton));

            // Alpha byte is zero, so the default background is transparent rather than null, and
            // the grid bound to it still takes pointer input over its whole area.
            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            // Dynamic resources resolve from the element's resource lookup at runtime and follow
            // later changes to those resources.
            theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderMidBrush")));
            theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new DynamicResourceExtension("ThemeBorderThickness")));
            // The factory runs once per templated control, so each RadioButton gets its own visual
            // tree and name scope.
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                new FuncControlTemplate<RadioButton>((_, scope) => BuildRadioButtonTemplate(scope))));

            // Base state: both dots are hidden, and the checked dot gets its opaque fill here
            // rather than in the template.
            var checkMarkStyle = new Style
            {
                Selector = Selectors.Nesting(null).Template().OfType<Ellipse>().Name("checkMark")
            };
            checkMarkStyle.Setters.Add(new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFF9A825u)));
            checkMarkStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            theme.Children.Add(checkMarkStyle);

            var indeterminateMarkStyle = new Style
            {
                Selector = Selectors.Nesting(null).Template().OfType<Ellipse>().Name("indeterminateMark")
            };
            indeterminateMarkStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            theme.Children.Add(indeterminateMarkStyle);

            // Declared after the base style and adds the :checked pseudo-class, so it overrides
            // the hidden value only while checked; unchecking reverts to hidden.
            var checkedStyle = new Style
            {
                Selector = Selectors.Nesting(null).Class(":checked").Template().OfType<Ellipse>().Name("checkMark")
            };
            checkedStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            theme.Children.Add(checkedStyle);

            // Same pattern for the indeterminate state, which has its own dot so the two states
            // can look different.
            var indeterminateStyle = new Style
            {
                Selector = Selectors.Nesting(null).Class(":indeterminate").Template().OfType<Ellipse>().Name("indeterminateMark")
            };
            indeterminateStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            theme.Children.Add(indeterminateStyle);

            // Only the outer ring is dimmed when disabled; the dots and the content keep full
            // opacity.
            var disabledStyle = new Style
            {
                Selector = Selectors.Nesting(null).Class(":disabled").Template().OfType<Ellipse>().Name("border")
            };
            disabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, new DynamicResourceExtension("ThemeDisabledOpacity")));
            theme.Children.Add(disabledStyle);

            return theme;
        }

        /// <summary>
        /// Builds a two-column grid: an Auto column for the ring and dots, and a star column for
        /// the content.
        /// </summary>
        public static Control BuildRadioButtonTemplate(INameScope scope)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            // The grid's background follows the control's Background, which is transparent by
            // default.
            ApplyBinding(grid, Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

            var border = new Ellipse
            {
                Name = "border",
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Stroke = new ImmutableSolidColorBrush(0xFF555555u),
                StrokeThickness = 2
            };
            // Registration lets the theme's nested styles reach this part through
            // Template().Name().
            scope.Register("border", border);
            grid.Children.Add(border);

            // Both 10x10 dots share column 0 with the 18x18 ring and are centered inside it.
            var checkMark = new Ellipse
            {
                Name = "checkMark",
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
                UseLayoutRounding = false
            };
            scope.Register("checkMark", checkMark);
            grid.Children.Add(checkMark);

            var indeterminateMark = new Ellipse
            {
                Name = "indeterminateMark",
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
                UseLayoutRounding = false
            };
            // Unlike checkMark, this dot's fill comes from a theme resource instead of a style
            // setter.
            indeterminateMark.Bind(Shape.FillProperty, new DynamicResourceExtension("ThemeAccentBrush"));
            scope.Register("indeterminateMark", indeterminateMark);
            grid.Children.Add(indeterminateMark);

            // The fixed white bold foreground is a local value, so it takes precedence over any
            // Foreground inherited from the RadioButton.
            var contentPresenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                RecognizesAccessKey = true,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            // Places the label in the star column, 4 units right of the ring because of the
            // margin.
            Grid.SetColumn(contentPresenter, 1);
            // Content and its template pass through from the RadioButton, so any content type
            // renders here.
            ApplyBinding(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            ApplyBinding(contentPresenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            scope.Register("PART_ContentPresenter", contentPresenter);
            grid.Children.Add(contentPresenter);

            return grid;
        }
    }
}
