/*
 * Hosts the play-test view: a view model titles the window after the map and attaches the view,
 * Escape closes the window, and closing detaches the view, stopping its timer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SelmeRex.ViewModels;

namespace SelmeRex.Views;

public partial class TestWindow : Window
{
    public TestWindow() : this(null) { }

    public TestWindow(MainViewModel? vm)
    {
        InitializeComponent();
        if (vm is not null)
        {
            Title = $"Test — {vm.Document.Map.Name}";
            View.Attach(vm);
        }
        // Focus goes to the view on open so arrow keys reach it without a click.
        Opened += (_, _) => View.Focus();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        View.Detach();
    }
}
