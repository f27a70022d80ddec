/*
 * Creates the main view model, loads theme state from its settings, then opens the main window
 * with that view model as its data context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SelmeRex.Services;
using SelmeRex.ViewModels;
using SelmeRex.Views;

namespace SelmeRex;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel();
            // Runs before the window is created, so the theme is loaded first.
            ThemeService.Instance.LoadFrom(vm.Settings);

            desktop.MainWindow = new MainWindow
            {
                DataContext = vm,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
