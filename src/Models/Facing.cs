/*
 * The four directions an NPC or the player can face; maps store the name.
 */
namespace SelmeRex.Models;

public enum Facing { Up, Right, Down, Left }
