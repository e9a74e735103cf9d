/*
 * Builds one input editor whose controls read and write their data by property name through
 * reflection bindings, against whatever DataContext the editor inherits or is given. Boolean
 * inputs use a check box; every other input goes through a panel with a labelled header, a combo
 * box, a multi-line box and a single-line box, each shown by its own flag. All three value editors
 * bind two-way to the same Value, so whichever is visible decides how that value is edited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    /// <summary>
    /// Each call builds a new, separate control tree and keeps no state on the panel.
    /// </summary>
    private static Control BuildInputEditor()
    {
        var root = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Hiding the root through IsVisible hides the check box and the value panel alike.
        root.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsVisible"));

        var checkBox = new CheckBox();
        root.Children.Add(checkBox);
        checkBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBool"));
        // Ticking writes to BoolValue rather than Value, so boolean inputs keep their state apart
        // from the text and choice editors.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("BoolValue") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new ReflectionBinding("Label"));
        checkBox.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

        var valuePanel = new StackPanel
        {
            Spacing = 3,
        };
        root.Children.Add(valuePanel);
        // The leading "!" negates IsBool, so for any IsBool value exactly one of the check box and
        // the value panel is shown.
        valuePanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsBool"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        valuePanel.Children.Add(header);

        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
        };
        header.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

        var requiredMark = new TextBlock
        {
            Text = "*",
        };
        header.Children.Add(requiredMark);
        // The brush comes from a resource observable, so the star's colour follows later resource
        // changes once the mark sits in the visual tree.
        requiredMark.Bind(TextBlock.ForegroundProperty, requiredMark.GetResourceObservable("QuestionBrush"));
        requiredMark.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsRequired"));

        var choices = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        valuePanel.Children.Add(choices);
        choices.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsChoice"));
        choices.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Choices"));
        choices.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("Value") { Mode = BindingMode.TwoWay });
        choices.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

        var multiline = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 68,
            MaxHeight = 160,
            FontSize = 12,
        };
        valuePanel.Children.Add(multiline);
        multiline.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsMultiline"));
        multiline.Bind(TextBox.TextProperty, new ReflectionBinding("Value") { Mode = BindingMode.TwoWay });
        // The mono font is looked up once at build time; if it is missing or not a FontFamily, the
        // box keeps its default font.
        if (Application.Current?.TryFindResource("MonoFont", out var monoFont) == true && monoFont is FontFamily fontFamily)
        {
            multiline.FontFamily = fontFamily;
        }
        multiline.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

        var singleLine = new TextBox
        {
            FontSize = 12,
        };
        valuePanel.Children.Add(singleLine);
        singleLine.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsText"));
        singleLine.Bind(TextBox.TextProperty, new ReflectionBinding("Value") { Mode = BindingMode.TwoWay });
        // A PasswordChar of '\0' shows the text plainly, while any other character masks each
        // typed character.
        singleLine.Bind(TextBox.PasswordCharProperty, new ReflectionBinding("PasswordChar"));
        singleLine.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Classes.Add("muted");
        valuePanel.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
        // Visibility follows HasDescription rather than the text itself, so a description stays
        // hidden unless that flag is set.
        description.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasDescription"));

        return root;
    }
}
