/*
 * Holds three static templates that build controls on demand. Each binding path resolves against
 * the item the control is created for, so items need Name, or ShortName, IsVisible and Name for
 * the checkbox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace SelmeRex.Views
{
    public partial class MainWindow : Window
    {
        private static readonly FuncDataTemplate<object> NameItemTemplate = new((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        });

        private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() =>
            new StackPanel { Orientation = Orientation.Horizontal });

        private static readonly FuncDataTemplate<object> VisibilityToggleTemplate = new((_, _) =>
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("ShortName"));
            // IsChecked binds two-way by default, so ticking the box writes back to the item's
            // IsVisible.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible"));
            checkBox.Bind(ToolTip.TipProperty, new Binding("Name"));
            checkBox.Margin = new Thickness(0, 0, 6, 0);
            return checkBox;
        });
    }
}
