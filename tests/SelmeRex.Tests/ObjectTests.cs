/*
 * Headless UI tests that drive the map editor's NPC and link tools through real clicks, drags,
 * buttons and keys, then read the results back from the view model's document map. Each test
 * starts a fresh window with Harness.Start and sets editor fields directly on the view model. It
 * commits those fields with the matching command button and closes the window at the end. Map
 * points are given as tile offsets from MapPoint(0, 0), which the asserts show is tile (25, 25).
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SelmeRex.Models;
using SelmeRex.ViewModels;

namespace SelmeRex.Tests;

public class ObjectTests
{
    /// <summary>
    /// Finds the button bound to this exact command instance, so a test can press it without
    /// relying on its label.
    /// </summary>
    private static Button ButtonFor(Window window, System.Windows.Input.ICommand command) =>
        Harness.Find<Button>(window, b => b.Command == command);

    [AvaloniaFact]
    public void Npc_is_placed_edited_applied_dragged_and_deleted()
    {
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        vm.CurrentNpcSprite = "sprite2";
        vm.CurrentTool = ToolKind.Npc;
        // Offset (0, 0) lands on tile (25, 25), where the new NPC takes the sprite chosen above.
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        var npc = Assert.Single(map.Npcs);
        Assert.Equal((25, 25, "sprite2"), (npc.X, npc.Y, npc.Sprite));
        Assert.True(vm.HasNpcSelection);
        Assert.NotNull(vm.NpcEditor.Preview);

        vm.NpcEditor.Name = "Guard";
        vm.NpcEditor.LineOfSight = 4;
        vm.NpcEditor.Facing = Facing.Left;
        Harness.Click(ButtonFor(window, vm.ApplyNpcCommand));
        npc = Assert.Single(map.Npcs);
        Assert.Equal(("Guard", 4, Facing.Left), (npc.Name, npc.LineOfSight, npc.Facing));

        // Dragging from offset (0, 0) to (-2, 1) moves the NPC by the same tile delta: 25 - 2 = 23
        // and 25 + 1 = 26.
        Harness.Drag(window, Harness.MapPoint(window, vm, 0, 0), Harness.MapPoint(window, vm, -2, 1));
        npc = Assert.Single(map.Npcs);
        Assert.Equal((23, 26), (npc.X, npc.Y));

        Harness.Click(ButtonFor(window, vm.DeleteNpcCommand));
        Assert.Empty(map.Npcs);
        Assert.False(vm.HasNpcSelection);
        // Ctrl+Z brings back the deleted NPC with the name applied earlier, not the blank one
        // first placed.
        Harness.Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("Guard", Assert.Single(map.Npcs).Name);
        window.Close();
    }

    [AvaloniaFact]
    public void Npc_route_is_clicked_through_the_path_prompt_and_saved()
    {
        var (window, vm) = Harness.Start();
        vm.CurrentTool = ToolKind.Npc;
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        Harness.Click(window, "Edit route");
        Assert.True(vm.IsPathEditing);

        Harness.ClickAt(window, Harness.MapPoint(window, vm, 2, 0));
        Assert.True(vm.PathPromptVisible);
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 2, 3));   // blocked by the prompt
        vm.PathWaitSeconds = 1.5;
        Harness.Click(window, "Wait here");
        Harness.Click(window, "Add another point");
        Harness.ClickAt(window, Harness.MapPoint(window, vm, 2, -2));
        // The point clicked at offset (2, -2) is tile (27, 23). Undo then drops only this last
        // point and leaves the 1.5-second wait on (27, 25).
        Assert.Equal((27, 23), (vm.PathPoints[^1].X, vm.PathPoints[^1].Y));
        Harness.Click(window, "Undo");
        Assert.Equal((27, 25, 1.5), vm.PathPoints[^1]);

        Harness.Click(ButtonFor(window, vm.PathFinishCommand));
        Assert.False(vm.IsPathEditing);
        // Two tiles right of the start at (25, 25), plus the wait, give "R2 W1.5".
        Assert.Equal("R2 W1.5", Assert.Single(vm.Document.Map.Npcs).Path);
        window.Close();
    }

    [AvaloniaFact]
    public void Link_is_placed_edited_applied_dragged_and_deleted()
    {
        var (window, vm) = Harness.Start();
        var map = vm.Document.Map;
        vm.CurrentTool = ToolKind.Link;
        Harness.ClickAt(window, Harness.MapPoint(window, vm, -1, 0));
        var link = Assert.Single(map.Links);
        Assert.Equal((24, 25), (link.X, link.Y));
        Assert.True(vm.HasLinkSelection);

        vm.LinkEditor.ToMap = "town";
        vm.LinkEditor.ToX = 3;
        vm.LinkEditor.ToY = 7;
        Harness.Click(ButtonFor(window, vm.ApplyLinkCommand));
        link = Assert.Single(map.Links);
        Assert.Equal(("town", 3, 7), (link.ToMap, link.ToX, link.ToY));

        // The link at (24, 25) dragged by (+2, +1) lands on (26, 26) and keeps its applied target
        // map.
        Harness.Drag(window, Harness.MapPoint(window, vm, -1, 0), Harness.MapPoint(window, vm, 1, 1));
        link = Assert.Single(map.Links);
        Assert.Equal((26, 26, "town"), (link.X, link.Y, link.ToMap));

        Harness.Click(ButtonFor(window, vm.DeleteLinkCommand));
        Assert.Empty(map.Links);
        Assert.False(vm.HasLinkSelection);
        window.Close();
    }
}
