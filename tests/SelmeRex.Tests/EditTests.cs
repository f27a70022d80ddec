/*
 * Headless UI tests of map editing through the real main window: each test starts a fresh window
 * and model with Harness, seeds tiles with map.Set(layer, x, y, id), then drives mouse and key
 * input at tiles measured from the map's centre. They assert map contents, selection, paste state
 * and the undo label, and close the window at the end.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.ViewModels;

namespace SelmeRex.Tests;

public class EditTests
{
    /// <summary>
    /// Two tiles of sheet 1: column 2 of row 0 and column 3 of row 1.
    /// </summary>
    private static readonly int Red = TileId.Make(1, 2, 0), Blue = TileId.Make(1, 3, 1);

    [AvaloniaFact]
    public void Selected_area_copies_pastes_on_click_and_clears_on_delete()
    {
        // In the fresh 50×50 map, MapPoint(…, 0, 0) lands on tile (25, 25), which is why the tests
        // seed their tiles there.
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        map.Set(0, 25, 25, Red);
        map.Set(2, 26, 25, Blue);
        vm.CurrentTool = ToolKind.Select;
        // Dragging from the centre tile to the one on its right selects the 2×1 area at (25, 25).
        Harness.Drag(window, Harness.MapPoint(window, vm, 0, 0), Harness.MapPoint(window, vm, 1, 0));
        Assert.Equal(new TileRect(25, 25, 2, 1), vm.Selection);

        Harness.Key(window, PhysicalKey.C, RawInputModifiers.Control);
        Harness.Key(window, PhysicalKey.V, RawInputModifiers.Control);
        Assert.True(vm.IsPasting);
        // Pasting two rows down puts both tiles at row 27, so the copy carries layer 2 as well as
        // layer 0.
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 2));
        Assert.Equal((Red, Blue), (map.Get(0, 25, 27), map.Get(2, 26, 27)));
        Harness.Key(window, PhysicalKey.Escape);
        Assert.False(vm.IsPasting);

        // Delete clears only the current layer of the selection.
        Harness.Key(window, PhysicalKey.Delete);
        // Layer 0 is the current layer here, so only its tile is cleared and Blue on layer 2
        // stays.
        Assert.Equal((TileId.Empty, Blue), (map.Get(0, 25, 25), map.Get(2, 26, 25)));
        window.Close();
    }

    [AvaloniaFact]
    public void Fill_spreads_over_the_matching_area_with_the_brush_pattern()
    {
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        // The wall on row 27 bounds the fill to rows 0–26 of layer 0.
        for (int x = 0; x < map.Width; x++) map.Set(0, x, 27, Blue);   // a wall across the map
        vm.Stamp = new TileStamp(1, 2, 0, 2, 1);                          // two tiles side by side
        vm.CurrentTool = ToolKind.Fill;
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));

        Assert.Equal(TileId.Make(1, 2, 0), map.Get(0, 25, 0));
        // The two-tile brush repeats along x from the clicked column 25: x 25 gets column 2 and x
        // 24 and 26 get column 3, checked both at the top and at row 26.
        Assert.Equal(TileId.Make(1, 3, 0), map.Get(0, 26, 26));
        Assert.Equal(TileId.Make(1, 3, 0), map.Get(0, 24, 26));
        Assert.Equal(Blue, map.Get(0, 25, 27));
        // Row 28 lies beyond the wall, so the fill does not reach it.
        Assert.Equal(TileId.Empty, map.Get(0, 25, 28));
        Assert.Equal("Undo Fill", vm.UndoText);
        window.Close();
    }

    [AvaloniaFact]
    public void Map_shifts_with_ctrl_arrows_resizes_and_applies_settings_each_undoable()
    {
        var (window, vm) = Harness.Start();
        vm.Document.Map.Set(0, 0, 0, Red);
        // Each Ctrl+arrow shifts the whole map one tile, moving the tile at (0, 0) to (1, 1).
        Harness.Key(window, PhysicalKey.ArrowRight, RawInputModifiers.Control);
        Harness.Key(window, PhysicalKey.ArrowDown, RawInputModifiers.Control);
        Assert.Equal(Red, vm.Document.Map.Get(0, 1, 1));
        Assert.Equal(TileId.Empty, vm.Document.Map.Get(0, 0, 0));

        // A width of 0 is asked for, and the resize yields width 1.
        vm.MapSettings.Width = 0;
        vm.MapSettings.Height = 30;
        Harness.Click(window, "Resize");
        Assert.Equal((1, 30), (vm.Document.Map.Width, vm.Document.Map.Height));
        Harness.Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        // Ctrl+Z restores the 50×50 size in one step, so the resize is a single undoable edit.
        Assert.Equal((50, 50), (vm.Document.Map.Width, vm.Document.Map.Height));

        vm.MapSettings.Name = "Harbour";
        vm.MapSettings.AboveLayer = vm.MapSettings.AboveLayerOptions[2];
        Harness.Click(window, "Apply settings");
        Assert.Equal("Harbour", vm.Document.Map.Name);
        Assert.Equal("Undo Map Settings", vm.UndoText);
        window.Close();
    }

    [AvaloniaFact]
    public void Collision_is_generated_only_under_tiles_tagged_as_blocking()
    {
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        map.Set(3, 4, 4, Red);
        map.Set(0, 5, 4, Blue);
        vm.GenerateCollisionCommand.Execute(null);
        // With no tags yet, nothing blocks and layer 7 stays empty.
        Assert.Equal(TileId.Empty, map.Get(7, 4, 4));

        vm.TagTiles(1, 2, 0, 1, 1, TileCategory.Water);
        vm.TagTiles(1, 3, 1, 1, 1, TileCategory.Path);
        vm.GenerateCollisionCommand.Execute(null);
        // Red, tagged Water, gets a collision tile on layer 7 and Blue, tagged Path, does not;
        // IsWalkable agrees for both cells.
        Assert.Equal(TileId.Make(0, 1), map.Get(7, 4, 4));
        Assert.Equal(TileId.Empty, map.Get(7, 5, 4));
        Assert.False(vm.IsWalkable(4, 4));
        Assert.True(vm.IsWalkable(5, 4));
        window.Close();
    }

    [AvaloniaFact]
    public void Right_click_picks_the_top_visible_tile_and_erase_clears_only_the_current_layer()
    {
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        map.Set(0, 25, 25, Red);
        map.Set(4, 25, 25, Blue);
        vm.Layers[4].IsVisible = false;
        // With layer 4 hidden, the right-click takes Red from layer 0 and makes layer 0 current.
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0), MouseButton.Right);
        Assert.Equal((0, Red), (vm.CurrentLayer, vm.Stamp![0, 0]));

        vm.Layers[4].IsVisible = true;
        Harness.Key(window, PhysicalKey.Digit3);   // layer 2, empty here
        // With layer 4 visible again, the pick jumps from layer 2 to layer 4, the top layer with a
        // tile there.
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0), MouseButton.Right);
        Assert.Equal(4, vm.CurrentLayer);
        Harness.Key(window, PhysicalKey.E);
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        // Erase removes only the layer 4 tile, since layer 4 is now current.
        Assert.Equal((Red, TileId.Empty), (map.Get(0, 25, 25), map.Get(4, 25, 25)));
        Assert.Equal("Undo Erase", vm.UndoText);
        window.Close();
    }
}
