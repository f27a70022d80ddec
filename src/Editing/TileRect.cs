/*
 * A tile-grid rectangle, built from two corners or explicitly, that tests whether a tile lies
 * inside it and clamps itself to a map's width and height.
 */
namespace SelmeRex.Editing;

/// <summary>
/// A tile-space rectangle (inclusive of origin, exclusive of far edge).
/// </summary>
public readonly record struct TileRect(int X, int Y, int Width, int Height)
{
    public static TileRect FromCorners(int x0, int y0, int x1, int y1)
    {
        var minX = Math.Min(x0, x1); var minY = Math.Min(y0, y1);
        // Both corners are included, so corners (5, 2) and (3, 4) give X=3, Y=2, Width=3,
        // Height=3.
        return new TileRect(minX, minY, Math.Abs(x1 - x0) + 1, Math.Abs(y1 - y0) + 1);
    }
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool Contains(int x, int y) => x >= X && y >= Y && x < Right && y < Bottom;

    /// <summary>Clamp this rect to the map bounds.</summary>
    public TileRect Clamp(int w, int h)
    {
        var x = Math.Clamp(X, 0, w - 1); var y = Math.Clamp(Y, 0, h - 1);
        var r = Math.Clamp(Right, 1, w); var b = Math.Clamp(Bottom, 1, h);
        // The result is always at least 1×1, even when the rect lies fully outside the map: X=10,
        // Width=2 on an 8-wide map gives X=7, Width=1.
        return new TileRect(x, y, Math.Max(1, r - x), Math.Max(1, b - y));
    }
}
