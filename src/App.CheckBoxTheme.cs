/*
 * Builds an Avalonia control theme for CheckBox in code instead of XAML. BuildCheckBoxTheme sets
 * base look values, installs a template built by BuildCheckBoxTemplate, and adds nested styles
 * keyed on the pseudo-classes :pointerover, :checked, :indeterminate and :disabled. Those styles
 * reach into the template by part name ("border", "checkMark", "indeterminateMark"), so the names
 * registered in the template must match the selector strings exactly. Both marks start hidden, and
 * the later state styles make one visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVia;

public partial class App : Application
{
    private partial class ControlThemeFactory
    {
        public static object BuildCheckBoxTheme(IServiceProvider serviceProvider)
        {
            // Setters here are base values for every CheckBox using this theme. Local values set
            // on a particular checkbox take precedence over them.
            ControlTheme theme = new ControlTheme(typeof(CheckBox));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
            theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 11.0));
            // The alpha byte is 00, so the box interior is fully transparent and only the border
            // and mark are drawn.
            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF555555u)));
            theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2.0, 2.0, 2.0, 2.0)));
            theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5.0, 5.0, 5.0, 5.0)));
            // Padding is not used inside the box. The template binds it to the content presenter's
            // margin, so this gives a 4-pixel gap between the box and the label.
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4.0, 0.0, 0.0, 0.0)));
            theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            // A fresh visual tree is built for each templated CheckBox. The lambda passes only the
            // name scope, because the parts are found later by name rather than through the
            // control.
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                new FuncControlTemplate<CheckBox>((control, scope) => BuildCheckBoxTemplate(scope))));

            // The selector starts at the checkbox itself (Nesting), requires :pointerover, then
            // looks inside its template for a Border named "border". This lightens the outline
            // from 555555 to 646464 while hovered.
            Style pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("border"));
            pointerOverStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF646464u)));
            theme.Children.Add(pointerOverStyle);

            // Both marks are hidden by default. The checked and indeterminate styles are added
            // after these, so when both match the same part, the later style's true wins.
            Style checkMarkStyle = new Style(x => x.Nesting().Template().OfType<Path>().Name("checkMark"));
            checkMarkStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            theme.Children.Add(checkMarkStyle);

            Style indeterminateMarkStyle = new Style(x => x.Nesting().Template().OfType<Rectangle>().Name("indeterminateMark"));
            indeterminateMarkStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            theme.Children.Add(indeterminateMarkStyle);

            // The checkmark shows only while the checkbox has the :checked pseudo-class.
            Style checkedStyle = new Style(x => x.Nesting().Class(":checked").Template().OfType<Path>().Name("checkMark"));
            checkedStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            theme.Children.Add(checkedStyle);

            // The indeterminate square shows only while the checkbox has the :indeterminate
            // pseudo-class.
            Style indeterminateStyle = new Style(x => x.Nesting().Class(":indeterminate").Template().OfType<Rectangle>().Name("indeterminateMark"));
            indeterminateStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            theme.Children.Add(indeterminateStyle);

            // Only the box is dimmed. The label lives in a sibling ContentPresenter, so it keeps
            // full opacity. The value is looked up from the ThemeDisabledOpacity resource at
            // runtime.
            Style disabledStyle = new Style(x => x.Nesting().Class(":disabled").Template().OfType<Border>().Name("border"));
            disabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, new DynamicResourceExtension("ThemeDisabledOpacity")));
            theme.Children.Add(disabledStyle);

            return theme;
        }

        /// <summary>
        /// Lays out a two-column Grid: the 19x19 box goes in the Auto column and the content fills
        /// the Star column. For a 200-wide checkbox, column 0 takes 19 and column 1 takes 181, with
        /// the label offset 4 by the padding margin.
        /// </summary>
        public static Control BuildCheckBoxTemplate(INameScope scope)
        {
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                }
            };

            // Each part is added to the tree and registered in the scope under the same string as
            // its Name, so both the theme's name selectors and scope lookups resolve to it.
            Border border = new Border { Name = "border" };
            grid.Children.Add(border);
            scope.Register("border", border);
            border.SetValue(Layoutable.WidthProperty, 19.0, BindingPriority.Template);
            border.SetValue(Layoutable.HeightProperty, 19.0, BindingPriority.Template);
            border.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // The box's fill, outline, thickness and corners follow the checkbox's own properties,
            // so the theme setters above reach the box through these bindings.
            ApplyBinding(border, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            ApplyBinding(border, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            ApplyBinding(border, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            ApplyBinding(border, Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            Panel panel = new Panel();
            border.Child = panel;

            // The checkmark and the indeterminate square share one Panel, so they overlap at the
            // box centre. The styles keep them apart by showing only the one for the current
            // state.
            Path checkMark = new Path { Name = "checkMark" };
            panel.Children.Add(checkMark);
            scope.Register("checkMark", checkMark);
            checkMark.SetValue(Layoutable.WidthProperty, 11.0, BindingPriority.Template);
            checkMark.SetValue(Layoutable.HeightProperty, 10.0, BindingPriority.Template);
            checkMark.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            checkMark.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // With Stretch.Uniform the geometry is scaled to fit 11x10, so its large absolute
            // coordinates only fix the shape's proportions.
            checkMark.SetValue(Path.DataProperty, Geometry.Parse("M 1145.607177734375,430 C1145.607177734375,430 1141.449951171875,435.0772705078125 1141.449951171875,435.0772705078125 1141.449951171875,435.0772705078125 1139.232177734375,433.0999755859375 1139.232177734375,433.0999755859375 1139.232177734375,433.0999755859375 1138,434.5538330078125 1138,434.5538330078125 1138,434.5538330078125 1141.482177734375,438 1141.482177734375,438 1141.482177734375,438 1141.96875,437.9375 1141.96875,437.9375 1141.96875,437.9375 1147,431.34619140625 1147,431.34619140625 1147,431.34619140625 1145.607177734375,430 1145.607177734375,430 z"), BindingPriority.Template);
            checkMark.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFF9A825u), BindingPriority.Template);
            // Pinning LeftToRight keeps the mark from being mirrored when the checkbox sits in a
            // right-to-left layout.
            checkMark.SetValue(Visual.FlowDirectionProperty, FlowDirection.LeftToRight, BindingPriority.Template);
            checkMark.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);

            Rectangle indeterminateMark = new Rectangle { Name = "indeterminateMark" };
            panel.Children.Add(indeterminateMark);
            scope.Register("indeterminateMark", indeterminateMark);
            indeterminateMark.SetValue(Layoutable.WidthProperty, 10.0, BindingPriority.Template);
            indeterminateMark.SetValue(Layoutable.HeightProperty, 10.0, BindingPriority.Template);
            indeterminateMark.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            indeterminateMark.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // The fill is bound to the HighlightBrush resource instead of being set once, so it
            // follows changes to that resource.
            indeterminateMark.Bind(Shape.FillProperty, new DynamicResourceExtension("HighlightBrush"));
            indeterminateMark.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);

            // PART_ContentPresenter is the part name the content control expects for its
            // presenter.
            ContentPresenter contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            grid.Children.Add(contentPresenter);
            scope.Register("PART_ContentPresenter", contentPresenter);
            contentPresenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            ApplyBinding(contentPresenter, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            ApplyBinding(contentPresenter, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            ApplyBinding(contentPresenter, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            ApplyBinding(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            ApplyBinding(contentPresenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // The IsNotNull converter hides the presenter when Content is null, so a checkbox
            // without a label shows only the box.
            ApplyBinding(contentPresenter, Visual.IsVisibleProperty, new TemplateBinding(ContentControl.ContentProperty) { Converter = ObjectConverters.IsNotNull });
            // This lets an underscore-prefixed letter in text content act as an access key.
            contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true, BindingPriority.Template);
            // Binding TextElement.Foreground makes text content inherit the checkbox's white
            // foreground.
            ApplyBinding(contentPresenter, TextElement.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

            // The Grid is the template root, and its name scope holds the three registered parts
            // plus the presenter.
            return grid;
        }
    }
}
