/*
 * Builds a rectangular brush of tile ids cut from one sheet, stored row by row and read back with
 * the x,y indexer.
 */
using SelmeRex.Models;

namespace SelmeRex.Editing;

/// <summary>
/// A multi-tile brush footprint: a 2D grid of tile ids, pinned by its
/// top-left tile.
/// </summary>
public sealed class TileStamp
{
    public TileStamp(int sheet, int col, int row, int width, int height)
    {
        Sheet = sheet;
        Col = col;
        Row = row;
        Width = width;
        Height = height;
        Ids = new int[width * height];
        // Ids follow the sheet's layout: sheet 0, col 4, row 2, size 2 by 2 gives 68, 69, 100 and
        // 101.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Ids[y * width + x] = TileId.Make(sheet, col + x, row + y);
    }

    public int Sheet { get; }
    public int Col { get; }
    public int Row { get; }
    public int Width { get; }
    public int Height { get; }
    public int[] Ids { get; }
    public int this[int x, int y] => Ids[y * Width + x];

    /// <summary>
    /// A single tile becomes a 1 by 1 stamp.
    /// </summary>
    public static TileStamp FromId(int id) =>
        new(TileId.Sheet(id), TileId.Col(id), TileId.Row(id), 1, 1);
}
