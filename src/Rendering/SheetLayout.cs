/*
 * The order of facings down a walking sheet's rows, top row first.
 */
namespace SelmeRex.Rendering;

public enum SheetLayout { UpRightDownLeft, DownLeftRightUp, UpLeftDownRight, DownLeftUpRight }
