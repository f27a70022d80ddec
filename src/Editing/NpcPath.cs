/*
 * Converts wander-path text into a list of move and wait steps and back again, and turns steps
 * into the tiles an NPC visits. Parse accepts loose input and merges runs of the same kind. Format
 * writes the compact form that Parse reads back. Expand walks the steps from a start tile using
 * Delta, and StepsBetween builds the moves that link two tiles. No member keeps any state.
 */
using System.Globalization;
using System.Text;
using SelmeRex.Models;

namespace SelmeRex.Editing;

/// <summary>One step of an NPC's wander path. Either a move in a direction
/// for Count tiles, or a pause (wait) of Wait seconds.</summary>
public readonly record struct PathStep(Facing? Dir, int Count, double Wait)
{
    /// <summary>
    /// Dir is null exactly for waits, so a move must carry a direction; WaitFor sets Count to 0 and
    /// Move sets Wait to 0.
    /// </summary>
    public bool IsWait => Dir == null;
    public static PathStep Move(Facing dir, int count = 1) => new(dir, count, 0);
    public static PathStep WaitFor(double seconds) => new(null, 0, seconds);
}

/// <summary>Parse/format/walk the wander path mini-language:
///   D2 L1 U3 R1 W2.5   (Down two, Left one, Up three, right one, wait 2.5s)
/// Letters are just Left/Right/Up/Down, and W<seconds> is a wait.
/// A letter's default count is 1, so bare `L` means left once and `W` means
/// a one-second pause; spell the count out (`L1`, `W2`) to be explicit.</summary>
public static class NpcPath
{
    // ---- text <-> steps ----

    public static List<PathStep> Parse(string text)
    {
        var steps = new List<PathStep>();
        // Null, empty or blank text gives an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(text))
            return steps;

        // Spaces, commas, semicolons, tabs and line breaks all separate tokens, and repeated
        // separators leave no empty tokens, so "D2,,L1" gives two tokens.
        foreach (var raw in text.Split(new[] { ' ', ',', ';', '\n', '\r', '\t' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Upper-casing makes "d2" and "D2" equal; a token whose first letter is not L, R, U, D
            // or W falls through the switch and is ignored.
            var tok = raw.Trim().ToUpperInvariant();
            var rest = tok.Length > 1 ? tok[1..] : "";
            switch (tok[0])
            {
                case 'L' or 'R' or 'U' or 'D':
                {
                    // A missing count means 1, and so does an unreadable, zero or negative one, so
                    // "L0" and "Lx" both move one tile.
                    int count = rest.Length == 0 ? 1 :
                        int.TryParse(rest, out var c) ? Math.Max(1, c) : 1;
                    // Only the step just before is compared, so "D2 D1" becomes one Down 3 step
                    // while "D2 W1 D1" stays three steps.
                    var dir = tok[0] switch
                    {
                        'L' => Facing.Left,
                        'R' => Facing.Right,
                        'U' => Facing.Up,
                        _ => Facing.Down,
                    };
                    // Merge consecutive moves in the same direction.
                    if (steps.Count > 0 && steps[^1].Dir == dir)
                        steps[^1] = PathStep.Move(dir, steps[^1].Count + count);
                    else
                        steps.Add(PathStep.Move(dir, count));
                    break;
                }
                case 'W':
                {
                    // Seconds are read with the invariant culture, so the decimal point is always
                    // '.'; a missing or unreadable value becomes one second and a negative one is
                    // clamped to zero.
                    double secs = rest.Length == 0 ? 1 :
                        double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                            ? Math.Max(0, w) : 1;
                    // Merge consecutive waits.
                    if (steps.Count > 0 && steps[^1].IsWait)
                        steps[^1] = PathStep.WaitFor(steps[^1].Wait + secs);
                    else
                        steps.Add(PathStep.WaitFor(secs));
                    break;
                }
            }
        }
        return steps;
    }

    /// <summary>Render steps back to text.</summary>
    public static string Format(IEnumerable<PathStep> steps)
    {
        // Steps are joined by single spaces; nothing is merged here, so adjacent moves in the same
        // direction come back merged after Parse.
        var sb = new StringBuilder();
        foreach (var step in steps)
        {
            if (sb.Length > 0) sb.Append(' ');
            if (step.IsWait)
            {
                // "0.##" drops trailing zeros and rounds to two decimals, so 2.5 becomes "W2.5",
                // 1.234 becomes "W1.23" and 1 becomes "W1".
                sb.Append('W').Append(step.Wait.ToString("0.##", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(step.Dir switch
                {
                    Facing.Up => 'U',
                    Facing.Down => 'D',
                    Facing.Left => 'L',
                    _ => 'R',
                });
                // A count of 1 is written as the bare letter, which Parse reads back as 1.
                if (step.Count > 1) sb.Append(step.Count);
            }
        }
        return sb.ToString();
    }

    /// <summary>Unit tile delta for a direction (dev space: down is +y).</summary>
    public static (int dx, int dy) Delta(Facing f) => f switch
    {
        Facing.Up => (0, -1),
        Facing.Down => (0, 1),
        Facing.Left => (-1, 0),
        _ => (1, 0),
    };

    /// <summary>Every tile the path touches from the start, in order (start
    /// included), with the wait seconds that follow each tile.</summary>
    public static List<(int X, int Y, double Wait)> Expand(int startX, int startY,
        IEnumerable<PathStep> steps)
    {
        // The start tile is always the first point, so the list is never empty and a wait before
        // any move lands on the start.
        var points = new List<(int X, int Y, double Wait)> { (startX, startY, 0) };
        int x = startX, y = startY;
        foreach (var step in steps)
        {
            // Waits add no tile; their seconds add up on the latest point. From (5,5) with "R2 W1
            // D1" the result is (5,5,0), (6,5,0), (7,5,1), (7,6,0).
            if (step.IsWait)
            {
                var last = points[^1];
                points[^1] = (last.X, last.Y, last.Wait + step.Wait);
                continue;
            }
            // Each tile of a run becomes its own point, so a count of 3 adds three points.
            var (dx, dy) = Delta(step.Dir!.Value);
            for (int i = 0; i < step.Count; i++)
            {
                x += dx; y += dy;
                points.Add((x, y, 0));
            }
        }
        return points;
    }

    /// <summary>Steps that walk from (x0, y0) to (x1, y1): horizontal first,
    /// then vertical.</summary>
    public static IEnumerable<PathStep> StepsBetween(int x0, int y0, int x1, int y1)
    {
        // Equal coordinates give no step, so the same start and end yield nothing; from (2,3) to
        // (0,5) this gives Left 2, then Down 2.
        if (x1 != x0)
            yield return PathStep.Move(x1 > x0 ? Facing.Right : Facing.Left, Math.Abs(x1 - x0));
        if (y1 != y0)
            yield return PathStep.Move(y1 > y0 ? Facing.Down : Facing.Up, Math.Abs(y1 - y0));
    }
}
