/*
 * Builds in code the visual tree of a ComboBox control template: a bordered two-column grid
 * holding placeholder text, a selection view, an editable text box, a dropdown toggle with an
 * arrow, and a popup that hosts the item list. BuildComboBoxTemplate creates each element and
 * registers the named ones in the supplied name scope, so the ComboBox can find parts such as
 * PART_Popup, PART_EditableTextBox and PART_ItemsPresenter. It then returns the root border. Each
 * property is either template-bound to the templated ComboBox or set to a fixed value at Template
 * priority. ApplyBinding is the single wrapper used for every binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrasaVia
{
    public partial class App : Avalonia.Application
    {
        private partial class ControlThemeFactory
        {
            /// <summary>
            /// Creates a fresh tree on each call and expects a non-null nameScope, since every
            /// named element is registered in it. The placeholder, selection view, editable box and
            /// popup all land in column 0 and overlap there, so their visibility bindings decide
            /// which one shows.
            /// </summary>
            public static Control BuildComboBoxTemplate(INameScope nameScope)
            {
                var border = new Border();
                border.Name = "border";
                // The registered name is what the templated control uses to look this element up,
                // so it must match the Name set just above.
                nameScope.Register("border", border);
                ApplyBinding(border, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                // The border brush is a fixed grey rather than a binding, so a BorderBrush set on
                // the ComboBox does not reach this border.
                border.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF555555), BindingPriority.Template);
                ApplyBinding(border, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                ApplyBinding(border, Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

                var grid = new Grid();
                border.Child = grid;
                // The star column takes all width left over after the Auto column, which is sized
                // to the toggle button placed in column 1.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };

                var placeholder = new TextBlock();
                grid.Children.Add(placeholder);
                placeholder.Name = "PlaceholderTextBlock";
                nameScope.Register("PlaceholderTextBlock", placeholder);
                placeholder.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
                ApplyBinding(placeholder, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                ApplyBinding(placeholder, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ComboBox.HorizontalContentAlignmentProperty));
                ApplyBinding(placeholder, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ComboBox.VerticalContentAlignmentProperty));
                ApplyBinding(placeholder, TextBlock.ForegroundProperty, new TemplateBinding(ComboBox.PlaceholderForegroundProperty));
                // IsNull turns the selected item into a visibility flag: with nothing selected,
                // SelectionBoxItem is null and the placeholder shows; once any item is selected it
                // hides.
                ApplyBinding(placeholder, Visual.IsVisibleProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty) { Converter = ObjectConverters.IsNull });
                ApplyBinding(placeholder, TextBlock.TextProperty, new TemplateBinding(ComboBox.PlaceholderTextProperty));

                var selection = new ContentControl();
                grid.Children.Add(selection);
                ApplyBinding(selection, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                ApplyBinding(selection, ContentControl.HorizontalContentAlignmentProperty, new TemplateBinding(ComboBox.HorizontalContentAlignmentProperty));
                ApplyBinding(selection, ContentControl.VerticalContentAlignmentProperty, new TemplateBinding(ComboBox.VerticalContentAlignmentProperty));
                ApplyBinding(selection, ContentControl.ContentProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty));
                ApplyBinding(selection, ContentControl.ContentTemplateProperty, new TemplateBinding(ItemsControl.ItemTemplateProperty));
                // Not hides the selection view while IsEditable is true, and the editable box
                // below binds IsEditable directly, so exactly one of the two is visible at a time.
                ApplyBinding(selection, Visual.IsVisibleProperty, new TemplateBinding(ComboBox.IsEditableProperty) { Converter = BoolConverters.Not });

                // An editable box takes typed text here, in place of the selection view.
                var editable = new TextBox();
                grid.Children.Add(editable);
                editable.Name = "PART_EditableTextBox";
                nameScope.Register("PART_EditableTextBox", editable);
                // The alpha byte of this colour is zero, so the box is fully transparent. Together
                // with the zero border, this lets the outer border show through.
                editable.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);
                editable.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
                ApplyBinding(editable, TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                ApplyBinding(editable, Visual.IsVisibleProperty, new TemplateBinding(ComboBox.IsEditableProperty));
                // TwoWay carries typed text back into ComboBox.Text, not only from the ComboBox
                // into the box.
                ApplyBinding(editable, TextBox.TextProperty, new TemplateBinding(ComboBox.TextProperty) { Mode = BindingMode.TwoWay });

                var toggle = new ToggleButton();
                grid.Children.Add(toggle);
                toggle.Name = "toggle";
                nameScope.Register("toggle", toggle);
                toggle.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                toggle.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);
                toggle.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                // With Release, the toggle changes state when the pointer is released rather than
                // when it is pressed.
                toggle.SetValue(Button.ClickModeProperty, ClickMode.Release, BindingPriority.Template);
                toggle.SetValue(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 15), BindingPriority.Template);
                // Keeping the toggle out of focus leaves keyboard focus with the ComboBox or its
                // editable box.
                toggle.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                // Both this toggle and the popup bind IsDropDownOpen TwoWay, so all three stay in
                // step. Checking the toggle sets IsDropDownOpen to true and opens the popup; a
                // dismissed popup writes false back, which unchecks the toggle.
                ApplyBinding(toggle, ToggleButton.IsCheckedProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay });

                var arrow = new Avalonia.Controls.Shapes.Path();
                toggle.Content = arrow;
                arrow.SetValue(Layoutable.WidthProperty, 8d, BindingPriority.Template);
                arrow.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
                arrow.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                arrow.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // Stretch.Uniform scales this triangle into the 8 by 4 box, so its large
                // coordinate offsets do not matter. The shape is about 10.43 by 6.10, and the
                // smaller factor, 4 / 6.10 ≈ 0.66, gives roughly 6.8 by 4.
                arrow.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse("F1 M 301.14,-189.041L 311.57,-189.041L 306.355,-182.942L 301.14,-189.041 Z"), BindingPriority.Template);
                arrow.SetValue(Avalonia.Controls.Shapes.Shape.FillProperty, new ImmutableSolidColorBrush(0xFFF9A825), BindingPriority.Template);
                arrow.SetValue(Avalonia.Controls.Shapes.Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);

                var popup = new Popup();
                grid.Children.Add(popup);
                popup.Name = "PART_Popup";
                nameScope.Register("PART_Popup", popup);
                // A path Binding to the templated parent's Bounds.Width makes the list at least as
                // wide as the ComboBox. For example, a 200-wide ComboBox gives the popup a
                // MinWidth of 200.
                ApplyBinding(popup, Layoutable.MinWidthProperty, new Binding("Bounds.Width") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
                ApplyBinding(popup, Layoutable.MaxHeightProperty, new TemplateBinding(ComboBox.MaxDropDownHeightProperty));
                // Light dismiss closes the popup on a click outside it, and IsOpen then propagates
                // false back to IsDropDownOpen.
                popup.SetValue(Popup.IsLightDismissEnabledProperty, true, BindingPriority.Template);
                ApplyBinding(popup, Popup.IsOpenProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay });
                // A TemplateBinding with no property yields the templated parent itself, so the
                // popup is placed relative to the ComboBox.
                ApplyBinding(popup, Popup.PlacementTargetProperty, new TemplateBinding());

                var popupBorder = new Border();
                popup.Child = popupBorder;
                popupBorder.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF373737), BindingPriority.Template);
                popupBorder.SetValue(Decorator.PaddingProperty, new Thickness(4, 4, 4, 4), BindingPriority.Template);
                popupBorder.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF555555), BindingPriority.Template);
                popupBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(0, 0, 7, 7), BindingPriority.Template);
                // The zero top edge and the bottom-only rounding make the list read as a
                // continuation hanging from the box above.
                popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(2, 0, 2, 2), BindingPriority.Template);

                var scrollViewer = new ScrollViewer();
                popupBorder.Child = scrollViewer;
                // These bind the ScrollViewer attached properties as set on the ComboBox, so
                // scroll bar choices made there reach this inner viewer.
                ApplyBinding(scrollViewer, ScrollViewer.HorizontalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty));
                ApplyBinding(scrollViewer, ScrollViewer.VerticalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.VerticalScrollBarVisibilityProperty));

                var itemsPresenter = new ItemsPresenter();
                scrollViewer.Content = itemsPresenter;
                itemsPresenter.Name = "PART_ItemsPresenter";
                nameScope.Register("PART_ItemsPresenter", itemsPresenter);
                // The items panel comes from ItemsControl.ItemsPanel on the ComboBox, so changing
                // that panel changes how the dropdown lays out its items.
                ApplyBinding(itemsPresenter, ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

                // Only the root is returned; the other elements are reached through it or through
                // the name scope.
                return border;
            }

            /// <summary>
            /// Every template binding goes through here; the subscription that Bind returns is
            /// discarded, so each binding stays attached to its target.
            /// </summary>
            private static void ApplyBinding(AvaloniaObject target, AvaloniaProperty property, IBinding binding)
            {
                target.Bind(property, binding);
            }
        }
    }
}
