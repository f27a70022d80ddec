/*
 * Scans a MapData for layout problems and returns them as one sorted list of MapIssue records. Run
 * clears the shared _issues list and then calls each check in turn. Each check only appends
 * through Add, so no check reads another's results. Layers 0–6 are read as graphics and layer 7 as
 * collision, with sheet 0 as the collision sheet. Tag checks read the TileTagStore and object
 * checks read block shapes from the AssetStore. Reachability uses the walkable delegate passed in,
 * while the NPC and link checks read the collision layer alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeRex.Models;
using SelmeRex.Rendering;

namespace SelmeRex.Editing;

/// <summary>
/// Map checker: catches layout problems that the game itself won't complain about
/// (and some it will). Pure model logic.
/// </summary>
public sealed class MapChecker
{
    /// <summary>
    /// Graphic layers are indexes 0 to 6. Index 7 is both the exclusive bound of every
    /// graphic-layer loop and the collision layer.
    /// </summary>
    private const int GraphicLayerCount = 7;
    private const int CollisionLayer = 7;
    private const int CollisionSheet = 0;

    private readonly MapData _map;
    private readonly AssetStore _assets;
    private readonly TileTagStore _tags;
    private readonly List<MapIssue> _issues = new();
    /// <summary>
    /// Only CheckReachability uses _walkable; the NPC and link checks use WalkableIgnoringNpcs
    /// instead.
    /// </summary>
    private readonly Func<int, int, bool> _walkable;

    public MapChecker(MapData map, AssetStore assets, TileTagStore tags, Func<int, int, bool> walkable)
    {
        _map = map;
        _assets = assets;
        _tags = tags;
        _walkable = walkable;
    }

    public IReadOnlyList<MapIssue> Run()
    {
        // Clearing first means a second Run replaces the earlier results instead of adding to
        // them. ToList returns a new list, so a later run doesn't change a list returned earlier.
        _issues.Clear();
        CheckLayerUse();
        CheckTaggedLayers();
        CheckTaggedCollision();
        CheckObjects();
        CheckGround();
        CheckNpcsAndLinks();
        CheckReachability();
        // Ties are broken by rule name, then row, then column, so the issues of one rule read top
        // to bottom.
        return _issues
            .OrderBy(i => i.Severity)   // errors first
            .ThenBy(i => i.Rule)
            .ThenBy(i => i.Y)
            .ThenBy(i => i.X)
            .ToList();
    }

    private void Add(IssueSeverity s, string rule, string msg, int x, int y, int w = 1, int h = 1)
        => _issues.Add(new MapIssue(s, rule, msg, x, y, w, h));

    // Each layer has one job.
    private void CheckLayerUse()
    {
        // Each cell is checked both ways. Every graphic layer that holds a collision-sheet tile
        // adds its own issue, so one cell can yield several.
        for (int y = 0; y < _map.Height; y++)
            for (int x = 0; x < _map.Width; x++)
            {
                // Layers 1–7 are graphics, collision has its own layer.
                for (int layer = 0; layer < GraphicLayerCount; layer++)
                {
                    int t = _map.Get(layer, x, y);
                    if (!TileId.IsEmpty(t) && TileId.Sheet(t) == CollisionSheet)
                        Add(IssueSeverity.Error, "Collision",
                            $"Collision tile placed on Layer {layer + 1}; collision tiles belong on the Collision layer.", x, y);
                }

                int c = _map.Get(CollisionLayer, x, y);
                if (!TileId.IsEmpty(c) && TileId.Sheet(c) != CollisionSheet)
                    Add(IssueSeverity.Error, "Collision",
                        $"Graphic tile (sheet {TileId.Sheet(c)}) placed on the Collision layer; it will not be drawn in game.", x, y);
            }
    }

    // Checks tagged tiles against the guide's layer table. Only runs once tiles have tags;
    // untagged tiles are counted and reported once.
    private void CheckTaggedLayers()
    {
        // Without any tags nothing can be compared, so both the per-tile warnings and the untagged
        // summary are skipped.
        if (_tags.Count == 0) return;
        int untaggedUsed = 0, used = 0;
        // counted holds distinct tile ids. A tile painted 200 times therefore adds only 1 to
        // untaggedUsed.
        var counted = new HashSet<int>();
        for (int layer = 0; layer < GraphicLayerCount; layer++)
            for (int y = 0; y < _map.Height; y++)
                for (int x = 0; x < _map.Width; x++)
                {
                    int t = _map.Get(layer, x, y);
                    if (TileId.IsEmpty(t)) continue;
                    used++;
                    var cat = _tags.Get(t);
                    if (cat is null)
                    {
                        if (counted.Add(t)) untaggedUsed++;
                        continue;
                    }
                    // Categories with no entry in AllowedLayers are not checked. The label is cut
                    // at its first " (", so "Name (note)" is shown as "Name".
                    if (TileCategoryInfo.AllowedLayers.TryGetValue(cat.Value, out var allowed) && Array.IndexOf(allowed, layer) < 0)
                        Add(IssueSeverity.Warning, "Layer table",
                            $"{TileCategoryInfo.Label(cat.Value).Split(" (")[0]} tile is on Layer {layer + 1}; the guide puts it on {TileCategoryInfo.LayerList(cat.Value)}.", x, y);
                }

        // A single map-wide Info is added, placed at (0, 0).
        if (untaggedUsed > 0)
            Add(IssueSeverity.Info, "Tags", $"{untaggedUsed} different tiles used on this map have no tag yet, so the layer table could not be checked for them (right-click a tile in the strip ▸ Tag as…).", 0, 0);
    }

    // A tile tagged "blocking" with no collision tile under it: in game the player walks
    // through the wall. Capped so a badly tagged library can't bury the problems list.
    private const int MaxCollisionIssues = 60;

    private void CheckTaggedCollision()
    {
        if (!_tags.HasBlockingTags) return;
        int n = 0;
        for (int y = 0; y < _map.Height; y++)
            for (int x = 0; x < _map.Width; x++)
            {
                bool blocking = false;
                // A cell counts as blocking if any graphic layer holds a blocking-tagged tile; the
                // loop stops at the first one. Any non-empty collision-sheet tile then counts as
                // collision, whatever its index.
                for (int l = 0; l < GraphicLayerCount && !blocking; l++)
                    blocking = _tags.Blocks(_map.Get(l, x, y));
                if (!blocking) continue;
                int c = _map.Get(CollisionLayer, x, y);
                if (TileId.IsEmpty(c) || TileId.Sheet(c) != CollisionSheet)
                {
                    // n counts every offending cell, but only the first MaxCollisionIssues add a
                    // warning. For example, 75 cells give 60 warnings plus "… and 15 more" below.
                    if (n++ >= MaxCollisionIssues)
                        continue;
                    Add(IssueSeverity.Warning, "Collision", "A tile tagged as blocking has no collision tile under it; in game the player walks through it. Edit ▸ Generate collision from tags fixes these.", x, y);
                }
            }
        if (n > MaxCollisionIssues)
            Add(IssueSeverity.Info, "Collision", $"… and {n - MaxCollisionIssues} more blocking tiles without collision.", 0, 0);
    }

    // Big decorations are tile grids; a missing part means another tile overwrote it on the
    // same layer. Each placed block is checked once, not once per part.
    private void CheckObjects()
    {
        // The key is the sheet, the object index and the map position of the object's anchor cell.
        // Two separate copies of the same object are therefore still checked separately.
        var seenBlocks = new HashSet<(int Sheet, int Obj, int OX, int OY)>();
        for (int layer = 0; layer < GraphicLayerCount; layer++)
            for (int y = 0; y < _map.Height; y++)
                for (int x = 0; x < _map.Width; x++)
                {
                    int t = _map.Get(layer, x, y);
                    if (TileId.IsEmpty(t) || TileId.Sheet(t) == CollisionSheet) continue;
                    int sheet = TileId.Sheet(t);
                    var objs = _assets.GetObjects(sheet);
                    // CellObject maps a tile's index within its sheet to the object it belongs to;
                    // a negative value means a standalone tile.
                    int o = objs.CellObject[TileId.Index(t)];
                    if (o < 0) continue;
                    var obj = objs.Objects[o];
                    int tc = TileId.Col(t), tr = TileId.Row(t);
                    // This finds the map cell where the object's anchor (obj.Col, obj.Row) would
                    // sit. For example, an object anchored at col 4, row 2 whose col 5, row 3 part
                    // lies at (10, 7) gives an origin of (9, 6).
                    int ox = x - (tc - obj.Col), oy = y - (tr - obj.Row);
                    if (!seenBlocks.Add((sheet, o, ox, oy))) continue; // this block was checked via another of its parts

                    var missing = new List<(int, int)>();
                    bool offMap = false;
                    var rowLayers = new Dictionary<int, int>(); // part row → first layer it was found on
                    // Each expected part is searched for on every graphic layer, not only the one
                    // being scanned, so a part on another layer still counts as present. The first
                    // matching layer in index order wins.
                    foreach (var (dc, dr) in obj.Cells)
                    {
                        int px = ox + (dc - obj.Col), py = oy + (dr - obj.Row);
                        if (!_map.InBounds(px, py)) { offMap = true; continue; }
                        int id = TileId.Make(sheet, dc, dr);
                        int foundL = -1;
                        for (int l = 0; l < GraphicLayerCount; l++)
                            if (_map.Get(l, px, py) == id) { foundL = l; break; }
                        if (foundL < 0) missing.Add((dc, dr));
                        else
                        {
                            int row = dr - obj.Row;
                            // TryAdd keeps the layer of the first part found in each row. Later
                            // parts of a row split across layers don't affect the order checks.
                            rowLayers.TryAdd(row, foundL);
                        }
                    }

                    // Trees are recognised by shape alone: 3 rows tall, 2 or 3 wide, with at least
                    // 5 cells.
                    bool isTree = obj.H == 3 && obj.W is (2 or 3) && obj.Cells.Count >= 5;
                    string desc = isTree ? "tree" : $"{obj.W}×{obj.H} object";
                    // When any part falls off the map edge, completeness can't be judged, so such
                    // objects skip this branch and go to the layer-order check.
                    if (missing.Count > 0 && !offMap)
                    {
                        // Only flagged while at least half of the object is still there.
                        if ((obj.Cells.Count - missing.Count) * 2 >= obj.Cells.Count)
                        {
                            // With 6 cells and 3 missing, (6-3)*2 = 6 >= 6, so the object is
                            // flagged; with 4 missing, 4 < 6 and nothing is reported. At most four
                            // missing parts are named, by their offset within the object.
                            string names = string.Join(", ", missing.Take(4).Select(m => PartName(m.Item1 - obj.Col, m.Item2 - obj.Row, obj.W, obj.H)));
                            Add(IssueSeverity.Warning, "Incomplete object",
                                $"This {desc} (sheet {sheet}) is missing its {names}{(missing.Count > 4 ? ", …" : "")} — probably overwritten by another tile on the same layer.",
                                ox, oy, obj.W, obj.H);
                        }
                    }
                    else if (rowLayers.Count >= 2)
                    {
                        // Rows are sorted top to bottom. A warning fires when a row sits on a
                        // higher layer than the row above it, and only the first such pair is
                        // reported.
                        var byRow = rowLayers.OrderBy(k => k.Key).ToList();
                        for (int i = 1; i < byRow.Count; i++)
                            if (byRow[i].Value > byRow[i - 1].Value)
                            {
                                Add(IssueSeverity.Warning, "Layer order",
                                    $"This {desc} (sheet {sheet}) has a lower part on Layer {byRow[i].Value + 1} above an upper part on Layer {byRow[i - 1].Value + 1}; the player would walk in front of the top and behind the bottom.",
                                    ox, oy, obj.W, obj.H);
                                break;
                            }
                        // Tree special case: the guide's split is L4 top / L3 middle / L2 bottom.
                        if (isTree && rowLayers.Count == 3)
                        {
                            (int r, int l)[] order = { (0, 3), (1, 2), (2, 1) }; // part row → expected layer
                            // The stored layers are zero-based, so the expected 3, 2, 1 are L4,
                            // L3, L2. With H == 3 and three entries, keys 0, 1 and 2 all exist, so
                            // the lookups can't throw.
                            if (!order.Select(p => rowLayers[p.r]).SequenceEqual(order.Select(p => p.l)))
                                Add(IssueSeverity.Warning, "Tree layers",
                                    $"Tree (sheet {sheet}) parts are on L{rowLayers[0]+1}/L{rowLayers[1]+1}/L{rowLayers[2]+1}; the guide uses L4 top, L3 middle, L2 bottom.",
                                    ox, oy, obj.W, obj.H);
                        }
                    }
                }
    }

    /// <summary>
    /// cx and cy are offsets within the object. In a 3×3 object, (0, 0) gives "top-left corner" and
    /// (1, 2) gives "bottom-centre part"; a 1×1 object gives just "part".
    /// </summary>
    private static string PartName(int cx, int cy, int w, int h)
    {
        string v = h == 1 ? "" : cy == 0 ? "top" : cy == h - 1 ? "bottom" : "middle";
        string side = w == 1 ? "" : cx == 0 ? "left" : cx == w - 1 ? "right" : "centre";
        string s = v + (v.Length > 0 && side.Length > 0 ? "-" : "") + side;
        return (s.Length == 0 ? "part" : s + (h > 1 && w > 1 && (cy == 0 || cy == h - 1) && (cx == 0 || cx == w - 1) ? " corner" : " part"));
    }

    // The ground must cover the whole map; a gap that no other layer covers shows the
    // background. Capped so many gaps can't bury everything else — the first few are
    // listed, the rest is a count.
    private void CheckGround()
    {
        // Only layer 0 counts as ground. If it is wholly empty, one Info replaces the per-row gap
        // reports.
        bool any = _map.Layers[0].Any(t => !TileId.IsEmpty(t));
        if (!any)
        {
            Add(IssueSeverity.Info, "Ground", "Layer 1 is empty; the guide puts full ground tiles on Layer 1.", 0, 0);
            return;
        }
        int count = 0;
        for (int y = 0; y < _map.Height; y++)
        {
            int x = 0;
            while (x < _map.Width)
            {
                // Each row is split into maximal runs of empty layer-0 cells; x ends one past the
                // run.
                if (!TileId.IsEmpty(_map.Get(0, x, y))) { x++; continue; }
                int x0 = x;
                while (x < _map.Width && TileId.IsEmpty(_map.Get(0, x, y))) x++;
                // A run is a gap only if some cell in it has nothing on indexes 1–6 (Layers 2–7),
                // and the collision layer never counts as cover. The whole run is then reported,
                // including its covered cells.
                bool covered = true;
                for (int cx = x0; cx < x && covered; cx++)
                {
                    bool anyTile = false;
                    for (int l = 1; l < GraphicLayerCount && !anyTile; l++) anyTile = !TileId.IsEmpty(_map.Get(l, cx, y));
                    covered = anyTile;
                }
                // count++ < MaxGroundGaps lists the first 40 gaps. For example, 45 gaps give 40
                // warnings plus "… and 5 more".
                if (!covered && count++ < MaxGroundGaps)
                    Add(IssueSeverity.Warning, "Ground", $"No ground tile on Layer 1 here ({x - x0} tile{(x - x0 == 1 ? "" : "s")}); the player would see the background.", x0, y, x - x0, 1);
            }
        }
        if (count > MaxGroundGaps)
            Add(IssueSeverity.Info, "Ground", $"… and {count - MaxGroundGaps} more gaps on Layer 1.", 0, 0);
    }

    private const int MaxGroundGaps = 40;

    private void CheckNpcsAndLinks()
    {
        // Counts NPCs per id while they are visited; the duplicate check after the loop reads the
        // totals.
        var ids = new Dictionary<int, int>();
        foreach (var n in _map.Npcs)
        {
            // An out-of-map position is clamped so the issue still points at a map cell; x = -3 is
            // reported at column 0. The blocked test reads collision only, so an NPC never blocks
            // itself.
            if (!_map.InBounds(n.X, n.Y))
                Add(IssueSeverity.Error, "NPC", $"NPC #{n.Id} {n.Name} is outside the map.", Math.Clamp(n.X, 0, _map.Width - 1), Math.Clamp(n.Y, 0, _map.Height - 1));
            else if (!WalkableIgnoringNpcs(n.X, n.Y))
                Add(IssueSeverity.Warning, "NPC", $"NPC #{n.Id} {n.Name} stands on a blocked tile.", n.X, n.Y);

            if (string.IsNullOrWhiteSpace(n.Name) || n.Name == "New NPC")
                Add(IssueSeverity.Info, "NPC", $"NPC #{n.Id} still has the default name.", n.X, n.Y);

            if (!string.IsNullOrWhiteSpace(n.Path))
            {
                var steps = NpcPath.Expand(n.X, n.Y, NpcPath.Parse(n.Path));
                // The first expanded point is skipped. blockedPoint is the first later point that is
                // blocked or off the map, and it is only read when such a point exists. Off-map
                // points fail WalkableIgnoringNpcs, which is why the message switches to "leaves
                // the map".
                var blockedPoint = steps.Skip(1).FirstOrDefault(p => !WalkableIgnoringNpcs(p.X, p.Y));
                if (steps.Skip(1).Any(p => !WalkableIgnoringNpcs(p.X, p.Y)))
                    Add(IssueSeverity.Warning, "NPC", _map.InBounds(blockedPoint.X, blockedPoint.Y)
                        ? $"The route of NPC #{n.Id} {n.Name} crosses a blocked tile at ({blockedPoint.X}, {blockedPoint.Y})."
                        : $"The route of NPC #{n.Id} {n.Name} leaves the map.", Math.Clamp(blockedPoint.X, 0, _map.Width - 1), Math.Clamp(blockedPoint.Y, 0, _map.Height - 1));
                // Only the first other NPC found along the route is reported, placed at that NPC's
                // tile.
                var occupiedBy = steps.Skip(1).Select(p => _map.NpcAt(p.X, p.Y)).FirstOrDefault(o => o != null && o != n);
                if (occupiedBy != null)
                    Add(IssueSeverity.Info, "NPC", $"The route of NPC #{n.Id} {n.Name} passes through NPC #{occupiedBy.Id} {occupiedBy.Name}'s tile; they will block each other.", occupiedBy.X, occupiedBy.Y);
            }

            ids[n.Id] = ids.TryGetValue(n.Id, out int c) ? c + 1 : 1;
        }
        // Adds one Error per duplicated id, placed at the first NPC with that id and giving the
        // total. Three NPCs with id 4 give one issue saying 3.
        foreach (var dup in _map.Npcs.Where(n => ids[n.Id] > 1).GroupBy(n => n.Id).Select(g => g.First()))
            Add(IssueSeverity.Error, "NPC", $"NPC id {dup.Id} is used by {ids[dup.Id]} NPCs; ids must be unique.", dup.X, dup.Y);

        foreach (var l in _map.Links)
        {
            if (string.IsNullOrWhiteSpace(l.ToMap))
                Add(IssueSeverity.Error, "Link", "Map link has no target map.", l.X, l.Y);
            if (!WalkableIgnoringNpcs(l.X, l.Y))
                Add(IssueSeverity.Warning, "Link", "Map link is on a blocked tile, so it can't be stepped on.", l.X, l.Y);
        }
        // No links at all usually means an oversight, but it is legal.
        if (_map.Links.Count == 0)
            Add(IssueSeverity.Info, "Link", "The map has no links to other maps.", 0, 0);
    }

    /// <summary>Walkability from the collision layer alone (collision tiles 1 and 5 block); NPCs don't count.</summary>
    private bool WalkableIgnoringNpcs(int x, int y)
    {
        // Out-of-bounds cells count as blocked, which also catches routes that leave the map. Only
        // sheet-0 tiles with index 1 or 5 block. Empty cells, other collision indexes and graphic
        // tiles on the collision layer are all walkable.
        if (!_map.InBounds(x, y)) return false;
        int c = _map.Get(CollisionLayer, x, y);
        bool collisionBlocks = !TileId.IsEmpty(c) && TileId.Sheet(c) == CollisionSheet;
        if (collisionBlocks)
        {
            int idx = TileId.Index(c);
            collisionBlocks = idx == 1 || idx == 5;
        }
        return !collisionBlocks;
    }

    private const int MinRegionSize = 3;

    /// <summary>Flood-fills the walkable tiles and flags areas that can't be reached from the biggest one.</summary>
    private void CheckReachability()
    {
        // region stores a region id per cell in row-major order (y * w + x), with -1 meaning
        // unvisited. Cells are marked when pushed, so no cell is pushed twice, and sizes are
        // counted on pop. starts keeps each region's first cell in scan order, which serves as the
        // issue position. The fill uses four-neighbour adjacency.
        int w = _map.Width, h = _map.Height;
        var region = new int[w * h];
        Array.Fill(region, -1);
        var sizes = new List<int>();
        var starts = new List<(int X, int Y)>();
        var stack = new Stack<(int X, int Y)>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (region[y * w + x] >= 0 || !_walkable(x, y)) continue;
                int id = sizes.Count;
                sizes.Add(0);
                starts.Add((x, y));
                stack.Push((x, y));
                region[y * w + x] = id;
                while (stack.Count > 0)
                {
                    var (cx, cy) = stack.Pop();
                    sizes[id]++;
                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int nx = cx + dx, ny = cy + dy;
                        // Bounds are tested before region is indexed, so the lookup never goes out
                        // of range.
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h || region[ny * w + nx] >= 0 || !_walkable(nx, ny)) continue;
                        region[ny * w + nx] = id;
                        stack.Push((nx, ny));
                    }
                }
            }
        // With zero or one region, no area is unreachable.
        if (sizes.Count <= 1) return;
        // IndexOf returns the first region of maximal size, so on a tie the one met earlier in the
        // scan becomes the main area.
        int main = sizes.IndexOf(sizes.Max());
        for (int id = 0; id < sizes.Count; id++)
        {
            // Sizes [120, 2, 7] give main = 0. Region 1 is skipped because 2 < 3, and region 2 is
            // reported at its start cell.
            if (id == main || sizes[id] < MinRegionSize) continue;
            // A region holding an in-bounds link still gets the warning, with a softer note.
            bool linked = _map.Links.Any(l => _map.InBounds(l.X, l.Y) && region[l.Y * w + l.X] == id);
            Add(IssueSeverity.Warning, "Reachability", $"A walkable area of {sizes[id]} tiles can't be reached from the main area{(linked ? " (it has its own map link, so this may be intended)" : "")}.", starts[id].X, starts[id].Y);
        }
    }
}
