/*
 * Maps an NPC's facing to its sprite-sheet row; any value outside the four named facings uses the
 * Down row.
 */
namespace SelmeRex.Models;

public static class SpriteSheet
{
    /// <summary>the frame an NPC stands on</summary>
    public const int StandingColumn = 1;

    public static int Row(Facing facing) => facing switch
    {
        Facing.Up => 0,
        Facing.Right => 1,
        Facing.Down => 2,
        Facing.Left => 3,
        _ => 2
    };
}
