/*
 * A map validation finding with a tile-grid area, plus display text for its location and a
 * severity icon.
 */
namespace SelmeRex.Editing;

/// <summary>
/// One finding about the map, located on the tile grid.
/// </summary>
public sealed record MapIssue(IssueSeverity Severity, string Rule, string Message,
                              int X, int Y, int Width = 1, int Height = 1)
{
    /// <summary>
    /// One tile shows just "(4, 7)"; a larger area appends its size, as "(4, 7) 3×2".
    /// </summary>
    public string Where => Width == 1 && Height == 1 ? $"({X}, {Y})" : $"({X}, {Y}) {Width}×{Height}";

    public string Icon => Severity switch
    {
        IssueSeverity.Error   => "✖",
        IssueSeverity.Warning => "⚠",
        _                     => "ⓘ",
    };
}
