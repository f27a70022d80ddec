/*
 * Holds a copied rectangle of map cells as eight arrays, one per layer, each width*height long.
 */
using SelmeRex.Models;

namespace SelmeRex.Editing;

/// <summary>
/// Rectangular block of all eight layers, empty cells filled with -1.
/// </summary>
public sealed class ClipboardBlock
{
    public ClipboardBlock(int width, int height)
    {
        Width = width;
        Height = height;
        Layers = new int[MapData.LayerCount][];
        // Every array starts at -1, so any cell that is never written reads as empty.
        for (int l = 0; l < MapData.LayerCount; l++)
        {
            Layers[l] = new int[width * height];
            System.Array.Fill(Layers[l], TileId.Empty);
        }
    }

    public int Width { get; }
    public int Height { get; }
    public int[][] Layers { get; }
}
