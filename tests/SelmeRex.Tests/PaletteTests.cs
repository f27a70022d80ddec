/*
 * Headless UI tests of the tile palette. Dragging over a sheet builds a rectangular brush, and
 * collision marking tags tiles without changing the brush. The right-click menu tags, pins, hides
 * and favours entries and changes their row order. Points are computed in palette pixels and
 * turned into window points with Harness.At, so the tests depend on the palette's layout. MenuAt
 * plays the right-click, opens the context menu from code, walks it by header text and raises the
 * click event on the final item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.ViewModels;
using SelmeRex.Views;

namespace SelmeRex.Tests;

public class PaletteTests
{
    /// <summary>The middle of tile (col, row) of sheet 1, the first card in the strip.</summary>
    private static Point TilePoint(MainWindow window, int col, int row) =>
        Harness.At(window.FindControl<TilePalette>("Palette")!, window, col * 32 + 16, 22 + row * 32 + 16);

    /// <summary>Right-clicks the palette at p and clicks the item under the menu path given.</summary>
    private static void MenuAt(MainWindow window, Point p, params string[] path)
    {
        // The right button press and release put the pointer at p, so the menu acts on the entry
        // under it. The menu is then opened from code and the dispatcher pumped so its items exist
        // before they are searched.
        window.MouseDown(p, MouseButton.Right);
        window.MouseUp(p, MouseButton.Right);
        var palette = window.FindControl<TilePalette>("Palette")!;
        palette.ContextMenu!.Open(palette);
        Harness.Pump();
        IEnumerable<MenuItem> items = palette.ContextMenu.Items.OfType<MenuItem>();
        MenuItem item = null!;
        foreach (var header in path)
        {
            // Headers are matched after leading ✓ marks and spaces are trimmed, so checked items
            // match their plain label. path needs at least one entry, since item is only set
            // inside the loop.
            item = items.First(m => (m.Header as string)!.TrimStart('✓', ' ') == header);
            items = item.Items.OfType<MenuItem>();
        }
        // Raising ClickEvent runs the item's handler without a pointer click on the open popup.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        palette.ContextMenu.Close();
        Harness.Pump();
    }

    [AvaloniaFact]
    public void Dragging_over_the_sheet_makes_a_rectangular_brush_that_paints_its_ids()
    {
        var (window, vm) = Harness.Start();
        // Dragging up-left from tile (3, 2), palette pixel (112, 102), to tile (1, 1) still gives
        // a brush anchored at its top-left corner. Columns 1 to 3 make width 3 and rows 1 to 2
        // make height 2.
        Harness.Drag(window, TilePoint(window, 3, 2), TilePoint(window, 1, 1));
        var stamp = Assert.IsType<TileStamp>(vm.Stamp);
        Assert.Equal((1, 1, 1, 3, 2), (stamp.Sheet, stamp.Col, stamp.Row, stamp.Width, stamp.Height));

        Harness.ClickAt(window, Harness.MapPoint(window, vm, 0, 0));
        // The brush's top-left tile lands on map tile (25, 25) of layer 0, and its bottom-right
        // tile (3, 2) lands on (27, 26).
        Assert.Equal(TileId.Make(1, 1, 1), vm.Document.Map.Get(0, 25, 25));
        Assert.Equal(TileId.Make(1, 3, 2), vm.Document.Map.Get(0, 27, 26));
        window.Close();
    }

    [AvaloniaFact]
    public void Marking_collision_tags_a_dragged_area_as_blocking_and_a_click_clears_a_tile()
    {
        var (window, vm) = Harness.Start();
        Harness.ClickAt(window, TilePoint(window, 0, 0));
        vm.IsMarkingCollision = true;
        Harness.Drag(window, TilePoint(window, 2, 0), TilePoint(window, 3, 0));
        Assert.True(vm.TileTags.Blocks(TileId.Make(1, 2, 0)));
        Assert.True(vm.TileTags.Blocks(TileId.Make(1, 3, 0)));
        Assert.Equal(0, vm.Stamp!.Col);   // marking leaves the brush alone

        // Clicking a tagged tile while marking clears only that tile, so its neighbour stays
        // tagged.
        Harness.ClickAt(window, TilePoint(window, 2, 0));
        Assert.False(vm.TileTags.Blocks(TileId.Make(1, 2, 0)));
        Assert.True(vm.TileTags.Blocks(TileId.Make(1, 3, 0)));
        window.Close();
    }

    [AvaloniaFact]
    public void Right_click_tags_the_brush_and_pins_it_to_the_favorites_list()
    {
        var (window, vm) = Harness.Start();
        Harness.Drag(window, TilePoint(window, 4, 1), TilePoint(window, 5, 1));
        MenuAt(window, TilePoint(window, 5, 1), "Tag as…", TileCategoryInfo.Label(TileCategory.Water));
        // The Water tag covers both brush tiles, columns 4 and 5 of row 1 on sheet 1, so
        // GetUniform over that 2 by 1 area reports it.
        Assert.Equal(TileCategory.Water, vm.TileTags.GetUniform(1, 4, 1, 2, 1));

        MenuAt(window, TilePoint(window, 4, 1), "Pin to favorites");
        Assert.Equal("Favorites (1)", vm.FavoritesTitle);
        // Picking tile (0, 3) replaces the brush, so the later assert can only pass through the
        // favourite.
        Harness.ClickAt(window, TilePoint(window, 0, 3));
        vm.ShowFavorites = true;
        Harness.Pump();
        // Palette point (12, 12) is taken as the first favourite card; clicking it restores the
        // pinned 2-wide brush at (4, 1).
        Harness.ClickAt(window, Harness.At(window.FindControl<TilePalette>("Palette")!, window, 12, 12));
        Assert.Equal((4, 1, 2), (vm.Stamp!.Col, vm.Stamp.Row, vm.Stamp.Width));
        window.Close();
    }

    [AvaloniaFact]
    public void Sprite_gallery_filters_hides_and_picks_the_appearance_for_new_npcs()
    {
        var (window, vm) = Harness.Start();
        var palette = window.FindControl<TilePalette>("Palette")!;
        vm.PaletteMode = PaletteMode.Npcs;
        Assert.Equal(3, vm.GallerySprites.Count);
        // Surrounding spaces don't stop the filter from matching sprite12 alone.
        vm.SpriteFilter = " 12 ";
        Assert.Equal("sprite12", Assert.Single(vm.GallerySprites).Key);
        vm.SpriteFilter = "";
        // Pump lets the palette lay out the full list again before cells are clicked by position.
        Harness.Pump();

        string second = vm.GallerySprites[1].Key;
        // Palette point (108, 44) is taken as the second gallery cell, the one whose key was read
        // above.
        MenuAt(window, Harness.At(palette, window, 72 + 36, 44), "Hide from the gallery");
        Assert.DoesNotContain(vm.GallerySprites, s => s.Key == second);
        vm.ShowHiddenSprites = true;
        Assert.Contains(vm.GallerySprites, s => s.Key == second);

        Harness.Pump();
        var cell = Harness.At(palette, window, 72 + 36, 44);
        MenuAt(window, cell, "Add to favorites");
        // The third row-order choice stores a layout override under the sprite's key.
        MenuAt(window, cell, "Row order", MainViewModel.SheetRowOrderNames[2]);
        Assert.Equal((SelmeRex.Rendering.SheetLayout)1, vm.Assets.LayoutOverrides[second]);
        vm.ShowSpriteFavorites = true;
        Assert.Equal(second, Assert.Single(vm.GallerySprites).Key);

        Harness.Pump();
        // With only favourites shown, the sprite sits in the first cell at palette point (36, 44),
        // and clicking it sets the sprite for new NPCs.
        Harness.ClickAt(window, Harness.At(palette, window, 36, 44));
        Assert.Equal(second, vm.CurrentNpcSprite);
        window.Close();
    }
}
