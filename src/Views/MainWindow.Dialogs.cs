/*
 * Builds two modal dialogs in code, owned by this window, and wraps each in a task: a message box
 * returning the clicked button's label, and a map-size prompt returning a validated width and
 * height or null. Button handlers and the window's Closed event both complete one
 * TaskCompletionSource, and because TrySetResult keeps only the first result, a clicked button's
 * value wins over the close fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Layout;
using SelmeRex.ViewModels;
using SelmeRex.Services;

namespace SelmeRex.Views;

public partial class MainWindow : Window
{
    // --- Modal dialog helpers (message + colored buttons) ---

    private async Task<string?> ShowDialogAsync(string title, string message, params string[] buttons)
    {
        var tcs = new TaskCompletionSource<string?>();
        var win = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, ShowInTaskbar = false,
        };
        ThemeService.Instance.StyleWindow(win);
        win.Icon = Icon;
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            var label = buttons[i];
            var b = new Button { Content = label, MinWidth = 90 };
            // The first label is the primary choice and gets the accent style.
            if (i == 0) b.Classes.Add("accent");
            // The result is set before Close, so the Closed fallback finds the task already
            // completed.
            b.Click += (_, _) => { tcs.TrySetResult(label); win.Close(); };
            row.Children.Add(b);
        }
        panel.Children.Add(row);
        win.Content = panel;
        // Any other close, such as the title bar, reports the last label, so callers should list
        // the dismissing choice last; e.g. ("Save", "Cancel") yields "Cancel".
        win.Closed += (_, _) => tcs.TrySetResult(buttons[^1]);
        await win.ShowDialog(this);
        // ShowDialog returns only after closing, when the task already holds a result, so this
        // await does not wait.
        return await tcs.Task;
    }

    private async Task<(int width, int height)?> AskMapSizeAsync(bool welcome)
    {
        var tcs = new TaskCompletionSource<(int, int)?>();
        var win = new Window
        {
            Title = welcome ? "PRO Editor" : "New map",
            Width = 340, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, ShowInTaskbar = false,
        };
        ThemeService.Instance.StyleWindow(win);
        win.Icon = Icon;
        var wBox = new TextBox { Text = "50", Width = 80 };
        var hBox = new TextBox { Text = "50", Width = 80 };
        var error = new TextBlock { Foreground = Brushes.OrangeRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var sizes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sizes.Children.Add(new TextBlock { Text = "Width", VerticalAlignment = VerticalAlignment.Center });
        sizes.Children.Add(wBox);
        sizes.Children.Add(new TextBlock { Text = "Height", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        sizes.Children.Add(hBox);
        var create = new Button { Content = welcome ? "Begin" : "Create", MinWidth = 90, IsDefault = true };
        create.Classes.Add("accent");
        // In the welcome variant this button is not bound to Escape and acts as an open request.
        var cancel = new Button { Content = welcome ? "Open map…" : "Cancel", MinWidth = 90, IsCancel = !welcome };
        // The dialog still returns null after this, so the caller must read the flag to tell
        // opening from cancelling.
        if (welcome) cancel.Click += (_, _) => _openRequestedFromWelcome = true;
        create.Click += (_, _) =>
        {
            // Both sizes must parse and lie in 1 to 1000 inclusive; e.g. 1000 passes, while 0,
            // 1001 or "abc" shows the error and keeps the dialog open.
            if (int.TryParse(wBox.Text, out var w) && int.TryParse(hBox.Text, out var h) && w is >= 1 and <= 1000 && h is >= 1 and <= 1000)
            { tcs.TrySetResult((w, h)); win.Close(); }
            else { error.Text = "Enter a width and height between 1 and 1000."; error.IsVisible = true; }
        };
        cancel.Click += (_, _) => win.Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(cancel);
        actions.Children.Add(create);
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        if (welcome) panel.Children.Add(new TextBlock { Text = "Start a new map", FontSize = 18, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = welcome ? "Choose the map size in tiles, then press Begin. You can also open an existing map." : "Map size in tiles" });
        panel.Children.Add(sizes);
        panel.Children.Add(error);
        panel.Children.Add(actions);
        win.Content = panel;
        // Any close without a valid Create yields null.
        win.Closed += (_, _) => tcs.TrySetResult(null);
        await win.ShowDialog(this);
        return await tcs.Task;
    }

    private void RunStartup()
    {
        // StartupAsync is not awaited, so this method returns before it finishes.
        StartupAsync();
    }
}
