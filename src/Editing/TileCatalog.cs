/*
 * Holds the fixed rules for each tile category and the editable map from tile ids to categories.
 * TileCategoryInfo gives the zero-based layers a category may be painted into, whether it blocks
 * walking, and one-based layer labels for messages. TileTagStore loads the map from a JSON file
 * under the assets root, saves it after every Set, recomputes HasBlockingTags on each load or
 * change and raises Changed. Load must run first, because it fixes the file path that Save writes
 * to.
 */
namespace SelmeRex.Editing;

/// <summary>
/// Layer indexes here are zero-based while Label and LayerList show them one-based, so index 1
/// reads as "L2". Path lists 1 before 0, the same order its label gives as L2 then L1. Blocked and
/// Walkable have no layer entry, so LayerList reports "any layer" for them. Seven categories block
/// walking; Ground, Path, TreeTop, HouseTop, Decor and Walkable do not.
/// </summary>
public static class TileCategoryInfo
{
    /// <summary>The layer(s) a tile of each category may be painted into
    /// (zero-based). A path may also sit on L1.</summary>
    public static readonly IReadOnlyDictionary<TileCategory, int[]> AllowedLayers =
        new Dictionary<TileCategory, int[]>
        {
            [TileCategory.Ground] = new[] { 0 },
            [TileCategory.Path] = new[] { 1, 0 },
            [TileCategory.Cliff] = new[] { 1 },
            [TileCategory.Water] = new[] { 2 },
            [TileCategory.TreeTop] = new[] { 3 },
            [TileCategory.TreeMiddle] = new[] { 2 },
            [TileCategory.TreeBottom] = new[] { 1 },
            [TileCategory.HouseBody] = new[] { 2 },
            [TileCategory.HouseTop] = new[] { 3 },
            [TileCategory.Decor] = new[] { 1 },
            [TileCategory.Waterfall] = new[] { 3 },
        };

    /// <summary>Does walking onto a tile of this category get stopped?</summary>
    public static bool Blocks(TileCategory c) => c is TileCategory.Cliff or TileCategory.Water
        or TileCategory.TreeMiddle or TileCategory.TreeBottom or TileCategory.HouseBody
        or TileCategory.Waterfall or TileCategory.Blocked;

    /// <summary>What a category is, as far as a tooltip cares — layer
    /// included.</summary>
    public static string Label(TileCategory c) => c switch
    {
        TileCategory.Ground => "Ground (L1)",
        TileCategory.Path => "Path (L2, or L1 if full)",
        TileCategory.Cliff => "Cliff edge (L2)",
        TileCategory.Water => "Water / water edge (L3)",
        TileCategory.TreeTop => "Tree top (L4)",
        TileCategory.TreeMiddle => "Tree middle (L3)",
        TileCategory.TreeBottom => "Tree bottom (L2)",
        TileCategory.HouseBody => "House body (L3)",
        TileCategory.HouseTop => "House top (L4)",
        TileCategory.Decor => "Decor (L2)",
        TileCategory.Waterfall => "Waterfall (L4)",
        // Flag-only: no layer rule applies.
        TileCategory.Blocked => "Blocks walking (any layer)",
        TileCategory.Walkable => "Walkable (any layer)",
        _ => c.ToString(),
    };

    /// <summary>The same thing as a list of layers, for messages. "L2" for a
    /// single-layer tile, "L2 or L1" when it has the fallback.</summary>
    public static string LayerList(TileCategory c) =>
        AllowedLayers.TryGetValue(c, out var ls)
            ? string.Join(" or ", ls.Select(x => "L" + (x + 1)))
            : "any layer";
}

/// <summary>Every tile's category, editable in the tile picker and saved as
/// JSON next to the assets.</summary>
public sealed class TileTagStore
{
    /// <summary>
    /// Keyed by tile id; a tile with no entry is untagged, which Get reports as null and Blocks as
    /// not blocking.
    /// </summary>
    private readonly Dictionary<int, TileCategory> _tags = new();
    /// <summary>
    /// Set by Load from the assets root; null before that or when no root is given, and Save does
    /// nothing while it is null.
    /// </summary>
    private string? _path;
    public int Count => _tags.Count;
    public event EventHandler? Changed;

    public void Load(string? assetsRoot)
    {
        // Tags are cleared first, so a missing file, a null root or a read failure all leave the
        // store empty.
        _tags.Clear();
        _path = assetsRoot == null ? null : Path.Combine(assetsRoot, "tile-tags.json");
        try
        {
            if (_path != null && File.Exists(_path))
            {
                var raw = System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
                if (raw != null)
                    foreach (var (k, v) in raw)
                        if (int.TryParse(k, out var id) && Enum.TryParse<TileCategory>(v, out var c))
                            _tags[id] = c;
            }
        }
        catch { /* a corrupt tag file just means empty tags */ }
        // Recount and Changed run even when nothing was loaded, so listeners also see a reset to
        // empty.
        Recount();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        if (_path == null) return;
        try
        {
            // Entries are ordered by tile id and turned into string keys and enum-name values, the
            // same shape Load reads back.
            var raw = _tags.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString());
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(raw,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* unwritable asset folder: tags stay in memory for the session */ }
    }

    public TileCategory? Get(int tileId) =>
        _tags.TryGetValue(tileId, out var c) ? c : null;

    public bool Blocks(int tileId) =>
        _tags.TryGetValue(tileId, out var c) && TileCategoryInfo.Blocks(c);

    /// <summary>Any definition that can block, so callers gate map-wide scans
    /// without a per-cell loop on every change.</summary>
    public bool HasBlockingTags { get; private set; }

    /// <summary>
    /// Scans every value, once per Load or Set rather than on each query.
    /// </summary>
    private void Recount() =>
        HasBlockingTags = _tags.Values.Any(TileCategoryInfo.Blocks);

    public void Set(IEnumerable<int> tileIds, TileCategory? category)
    {
        foreach (var id in tileIds)
        {
            // A null category removes the tags of the given ids instead of storing one.
            if (category is { } c) _tags[id] = c;
            else _tags.Remove(id);
        }
        Recount();
        // Every call rewrites the whole file and raises Changed, even for an empty id list.
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The category shared by every selected cell, or null if mixed.</summary>
    public TileCategory? GetUniform(int sheet, int col, int row, int w, int h)
    {
        TileCategory? first = null;
        bool any = false;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = Get(Models.TileId.Make(sheet, col + x, row + y));
                // The first cell sets the value to match, and the first cell that differs ends the
                // scan. Untagged cells count as null, so a mix of tagged and untagged cells
                // returns null. An all-untagged selection or a zero width or height also returns
                // null, so null does not tell mixed from untagged.
                if (!any) { first = c; any = true; }
                else if (c != first) return null;
            }
        return first;
    }
}
