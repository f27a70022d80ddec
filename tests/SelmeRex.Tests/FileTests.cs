/*
 * Headless tests of saving and reopening maps: drawing with undo and redo, saving to a path and
 * then in place, the new-map dialog's size check, reopening from the recent menu, and the autosave
 * recovery offered at start. Each test writes to its own file under Harness.Temp.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelmeRex.Editing;
using SelmeRex.Models;

namespace SelmeRex.Tests;

public class FileTests
{
    /// <summary>
    /// A fresh name on every call, so no test reads another test's map or autosave.
    /// </summary>
    private static string MapPath() => Path.Combine(Harness.Temp, Guid.NewGuid().ToString("N") + ".promap");

    [AvaloniaFact]
    public void Drawn_tiles_undo_redo_save_and_reopen_from_the_recent_menu()
    {
        var (window, vm) = Harness.Start();
        vm.Stamp = new TileStamp(1, 2, 0, 1, 1);
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        int id = TileId.Make(1, 2, 0);
        Assert.Equal(id, vm.Document.Map.Get(0, 25, 25));
        Assert.Equal("Undo Paint", vm.UndoText);
        Harness.Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(TileId.Empty, vm.Document.Map.Get(0, 25, 25));
        Harness.Key(window, PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal(id, vm.Document.Map.Get(0, 25, 25));

        string path = MapPath();
        vm.SaveMap(path);
        // This second tile is drawn after SaveMap, so finding it after the reopen shows that
        // Ctrl+S wrote to the same path.
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 1, 0));
        Harness.Key(window, PhysicalKey.S, RawInputModifiers.Control);   // saves in place
        Assert.False(vm.Document.IsDirty);

        Harness.Key(window, PhysicalKey.N, RawInputModifiers.Control);
        var dialog = Harness.Dialog(window);
        var boxes = dialog.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "0";
        Harness.Click(dialog, "Create");
        // A width of 0 is refused with a message naming the 1–1000 range, and the dialog stays
        // open for the next try.
        Assert.Contains("between 1 and 1000", Harness.Find<TextBlock>(dialog, t => t.IsVisible && t.Text?.Contains("1000") == true).Text);
        boxes[0].Text = "20";
        boxes[1].Text = "10";
        Harness.Click(dialog, "Create");
        Assert.Equal((20, 10), (vm.Document.Map.Width, vm.Document.Map.Height));

        var recent = window.FindControl<MenuItem>("RecentMenu")!;
        // Raising SubmenuOpened fills the recent menu before the item for the saved path is
        // clicked.
        recent.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent));
        recent.Items.OfType<MenuItem>().Single(m => Equals(m.Header, path)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The reopen runs as queued UI work, so the dispatcher is pumped before the document is
        // checked.
        Harness.Pump();
        Assert.Equal(path, vm.Document.FilePath);
        Assert.Equal(id, vm.Document.Map.Get(0, 25, 25));
        Assert.Equal(id, vm.Document.Map.Get(0, 26, 25));
        window.Close();
    }

    [AvaloniaFact]
    public void A_newer_autosave_is_offered_when_the_last_map_reopens()
    {
        var (window, vm) = Harness.Start();
        string path = MapPath();
        vm.SaveMap(path);
        vm.Stamp = new TileStamp(1, 3, 0, 1, 1);
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        // Writes the unsaved change to the map's path plus ".autosave".
        vm.Autosave();
        string sidecar = path + ".autosave";
        Assert.True(File.Exists(sidecar));
        // Stamps the sidecar one minute after the map file, so it counts as newer when the map
        // reopens.
        File.SetLastWriteTimeUtc(sidecar, File.GetLastWriteTimeUtc(path).AddMinutes(1));
        vm.Document.MarkSaved();
        window.Close();

        // Passing lastMap makes Start skip the welcome dialog, so the next dialog is the recovery
        // prompt.
        var (again, vm2) = Harness.Start(lastMap: path);
        Assert.Equal("Recover autosave?", Harness.Dialog(again).Title);
        Harness.Click(Harness.Dialog(again), "Load autosave");
        Assert.Equal(TileId.Make(1, 3, 0), vm2.Document.Map.Get(0, 25, 25));
        // The loaded autosave differs from the map file on disk, so the document starts out dirty.
        Assert.True(vm2.Document.IsDirty);
    }
}
