/*
 * Holds a link from cell X,Y to cell ToX,ToY on the map ToMap. Clone makes a detached copy, and
 * CopyFrom overwrites this instance in place.
 */
namespace SelmeRex.Models;

public sealed class MapLink
{
    public int X { get; set; }
    public int Y { get; set; }
    public int ToX { get; set; }
    public int ToY { get; set; }
    public string ToMap { get; set; } = "";

    public MapLink Clone() => (MapLink)MemberwiseClone();

    public void CopyFrom(MapLink other)
    {
        X = other.X; Y = other.Y; ToX = other.ToX; ToY = other.ToY;
        ToMap = other.ToMap;
    }
}
