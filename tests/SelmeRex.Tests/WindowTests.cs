/*
 * Headless tests of the editor's secondary windows and view keys: the map check dialog, the
 * play-test window, the appearance dialog, zoom and grid toggles, full screen and the shortcuts
 * dialog. Each test opens its window through a key or menu item and finds it with Harness.Dialog.
 * It then checks both the controls and the state they write, on the view model or in the settings
 * file reread with AppSettings.Load.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.Services;
using SelmeRex.Views;

namespace SelmeRex.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Map_check_lists_findings_focuses_one_and_runs_again_after_a_fix()
    {
        var (window, vm) = Harness.Start();
        // A link placed at (10, 12) without a target map is expected to show up as a Link error in
        // the check.
        vm.LinkToolClick(10, 12);
        Harness.Key(window, PhysicalKey.F6);
        var check = Assert.IsType<MapCheckWindow>(Harness.Dialog(window));
        var findings = check.FindControl<ListBox>("Findings")!;
        var linkError = ((IEnumerable<MapIssue>)findings.ItemsSource!).Single(i => i.Rule == "Link" && i.Severity == IssueSeverity.Error);
        Assert.StartsWith("1 error", check.FindControl<TextBlock>("Summary")!.Text);

        // Selecting a finding highlights the 1 by 1 tile area of the link at (10, 12).
        findings.SelectedItem = linkError;
        Assert.Equal(new TileRect(10, 12, 1, 1), vm.Highlight);

        vm.LinkEditor.ToMap = "town";
        vm.ApplyLinkCommand.Execute(null);
        // Run again rebuilds the findings after the link has been given its target map.
        Harness.Click(check, "Run again");
        Assert.DoesNotContain((IEnumerable<MapIssue>)findings.ItemsSource!, i => i.Rule == "Link" && i.Severity == IssueSeverity.Error);
        Harness.Click(check, "Close");
        // Closing the dialog clears the highlight it set.
        Assert.Null(vm.Highlight);
        window.Close();
    }

    /// <summary>
    /// Reads the player's tile from TestView's private _tile field by reflection.
    /// </summary>
    private static (int X, int Y) PlayerTile(TestWindow test)
    {
        var view = Harness.Find<TestView>(test, _ => true);
        return ((int, int))typeof(TestView).GetField("_tile", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
    }

    [AvaloniaFact]
    public void Play_test_walks_the_player_until_collision_blocks_and_escape_closes()
    {
        var (window, vm) = Harness.Start();
        vm.Document.Map.Set(7, 28, 25, TileId.Make(0, 1));   // solid collision three tiles right
        Harness.Key(window, PhysicalKey.F5);
        var test = Assert.IsType<TestWindow>(Harness.Dialog(window));
        Assert.Equal((25, 25), PlayerTile(test));

        test.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        // The view walks on its own timer: let the dispatcher run for 1.5 s of real time.
        Dispatcher.UIThread.MainLoop(new CancellationTokenSource(TimeSpan.FromSeconds(1.5)).Token);
        test.KeyReleaseQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        // From (25, 25) the walk passes 26 and stops at 27, the tile before the blocked (28, 25).
        // A shorter wait could leave the player short of the wall.
        Assert.Equal((27, 25), PlayerTile(test));

        test.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Harness.Pump();
        // Escape hides the play-test window.
        Assert.False(test.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Appearance_preset_and_colour_edits_are_kept_in_the_settings_file()
    {
        var (window, vm) = Harness.Start();
        Harness.Menu(window, "Appearance…");
        var appearance = Harness.Dialog(window);
        // Choosing the Light preset writes every spec's colour into the settings file, one entry
        // per ThemeService.Specs item.
        Harness.Click(appearance, "Light");
        var saved = AppSettings.Load();
        Assert.Equal(ThemeService.Specs.Length, saved.ThemeColors!.Count);
        Assert.All(ThemeService.Specs, s => Assert.Equal(ThemeService.Instance.GetHex(s.Key), saved.ThemeColors[s.Key]));

        // Takes the first colour row's text box and maps its label back to the spec key, so the
        // saved entry can be looked up.
        var row = Harness.Find<TextBox>(appearance, t => t.DataContext is ColorRow);
        var key = ThemeService.Specs.First(s => s.Label == ((ColorRow)row.DataContext!).Label).Key;
        row.Text = "#123456";
        // Pump lets the edit reach the settings file before it is reread.
        Harness.Pump();
        Assert.Equal("#123456", AppSettings.Load().ThemeColors![key]);
        Harness.Click(appearance, "Reset everything");
        window.Close();
    }

    [AvaloniaFact]
    public void View_keys_zoom_toggle_the_grid_and_full_screen_is_remembered()
    {
        var (window, vm) = Harness.Start();
        double fitted = vm.Zoom;
        Harness.Key(window, PhysicalKey.Equal, RawInputModifiers.Control);
        // Ctrl+= multiplies the fitted zoom by 1.25, and two Ctrl+- steps then divide twice,
        // ending at fitted / 1.25. Values are compared to six decimal places.
        Assert.Equal(fitted * 1.25, vm.Zoom, 6);
        Harness.Key(window, PhysicalKey.Minus, RawInputModifiers.Control);
        Harness.Key(window, PhysicalKey.Minus, RawInputModifiers.Control);
        Assert.Equal(fitted / 1.25, vm.Zoom, 6);
        // The wheel zooms about the cursor; a sideways scroll leaves the zoom alone.
        var mid = Harness.MapPoint(window, vm, 0, 0);
        window.MouseWheel(mid, new Avalonia.Vector(1, 0));
        Assert.Equal(fitted / 1.25, vm.Zoom, 6);
        // One wheel notch up zooms in by the same 1.25 factor, returning to the fitted value.
        window.MouseWheel(mid, new Avalonia.Vector(0, 1));
        Assert.Equal(fitted, vm.Zoom, 6);
        // G turns the grid off, so the grid starts on; the NPCs menu item turns NPC drawing off
        // the same way.
        Harness.Key(window, PhysicalKey.G);
        Assert.False(vm.ShowGrid);
        Harness.Menu(window, "NPCs");
        Assert.False(vm.ShowNpcs);

        Harness.Key(window, PhysicalKey.F11);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        // Full screen is saved to the settings file on each toggle, and a second F11 turns it back
        // off.
        Assert.True(AppSettings.Load().FullScreen);
        Harness.Key(window, PhysicalKey.F11);
        Assert.False(AppSettings.Load().FullScreen);

        Harness.Menu(window, "Keyboard shortcuts");
        Assert.Equal("Keyboard shortcuts", Harness.Dialog(window).Title);
        Harness.Click(Harness.Dialog(window), "OK");
        // OK closes the shortcuts dialog, leaving the main window with no owned windows.
        Assert.Empty(window.OwnedWindows);
        window.Close();
    }
}
