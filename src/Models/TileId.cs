/*
 * Packs a sheet number and a cell on that sheet into one int and unpacks it again.
 */
namespace SelmeRex.Models;

/// <summary>
/// Tile ids are absolute: sheet*TilesPerSheet+index. Zero is a real tile on
/// every sheet, so it cannot double as "no tile": EMPTY is -1.
/// 32-wide sheets make index/32 => row.
/// </summary>
public static class TileId
{
    public const int Empty = -1;
    public const int TileSize = 32;
    public const int SheetColumns = 32;
    public const int TilesPerSheet = 1024;
    public const int CollisionSheet = 0;

    public static int Make(int sheet, int index) => sheet * TilesPerSheet + index;
    /// <summary>
    /// Make(1, 3, 2) is 1024 + 2*32 + 3 = 1091. Going back, Sheet(1091) is 1, Index is 67, Col is 3
    /// and Row is 2.
    /// </summary>
    public static int Make(int sheet, int col, int row) => Make(sheet, row * SheetColumns + col);

    public static int Sheet(int id) => id / TilesPerSheet;
    public static int Index(int id) => id % TilesPerSheet;
    public static int Col(int id) => Index(id) % SheetColumns;
    public static int Row(int id) => Index(id) / SheetColumns;
    /// <summary>
    /// Any negative id counts as empty, not only -1.
    /// </summary>
    public static bool IsEmpty(int id) => id < 0;
}
