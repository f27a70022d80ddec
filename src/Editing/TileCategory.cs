/*
 * What a tile is, as tagged in the tile strip; TileCategoryInfo gives each one its layer rule.
 */
namespace SelmeRex.Editing;

public enum TileCategory
{
    Ground, Path, Cliff, Water, TreeTop, TreeMiddle, TreeBottom,
    HouseBody, HouseTop, Decor, Waterfall, Blocked, Walkable,
}
