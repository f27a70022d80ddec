/*
 * Checks start-up and asset loading. The App builds a MainWindow bound to a MainViewModel, and a
 * shown window loads the assets and opens a 50 by 50 map. A folder without tiles is refused
 * without overwriting the saved assets path.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using SelmeRex.ViewModels;
using SelmeRex.Views;

namespace SelmeRex.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void App_start_makes_the_main_window_with_its_view_model()
    {
        // The headless session has already set the App up without a lifetime; the desktop lifetime
        // that StartWithClassicDesktopLifetime would hand in is put in place, and App's start runs.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // Application keeps its lifetime in this private field. Setting it by reflection lets
        // OnFrameworkInitializationCompleted find a desktop lifetime to hand its main window to.
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(Application.Current, lifetime);
        Application.Current!.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.IsType<MainViewModel>(window.DataContext);
    }

    [AvaloniaFact]
    public void Shown_window_loads_the_assets_and_begins_a_map_of_the_welcome_size()
    {
        var (window, vm) = Harness.Start();
        Assert.True(vm.Assets.IsLoaded);
        Assert.Equal(1, vm.Assets.SheetCount);
        Assert.Equal((50, 50), (vm.Document.Map.Width, vm.Document.Map.Height));
        window.Close();
    }

    [AvaloniaFact]
    public void A_folder_without_tiles_is_refused_and_keeps_the_chosen_assets_in_settings()
    {
        var (window, vm) = Harness.Start();
        string good = vm.Settings.AssetsPath!;
        vm.LoadAssets(Path.Combine(Harness.Temp, "no-tiles-here"));
        Assert.False(vm.Assets.IsLoaded);
        Assert.StartsWith("No assets folder found", vm.AssetsStatus);
        // The settings file still holds the earlier good path after the failed load.
        Assert.Equal(good, Services.AppSettings.Load().AssetsPath);

        vm.LoadAssets(good);
        Assert.True(vm.Assets.IsLoaded);
        // The sheet list holds the one tile sheet followed by a Collision entry.
        Assert.Equal(["Sheet 1", "Collision"], vm.SheetItems.Select(s => s.Label));
        window.Close();
    }
}
