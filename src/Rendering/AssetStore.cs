/*
 * Finds an asset folder, counts its numbered tile sheets and loads sheet and sprite bitmaps on
 * first use into caches that share one lock. TryLoad disposes and clears every cache, sets Root
 * and SheetCount, and raises Reloaded. It then starts a background pass that measures each sheet's
 * used rows and raises Reloaded again on the UI thread. Tile masks come from a sheet's alpha
 * channel, and GetObjects builds on those masks to group artwork tiles into connected objects, so
 * both need Root to be set. Sprite listing reads the npc, follow and sprites folders, merges
 * duplicate numbers and sorts labels numerically, while facings map to sheet rows through a
 * per-sprite layout that the picker can override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelmeRex.Models;

namespace SelmeRex.Rendering;

/// <summary>
/// Loads (natural, 32 px) tile sheets + character sprites. Cache keyed on the sprite path;
/// batch draw uses DrawImage(src = sprite region), so Avalonia only needs the base bitmap here.
/// </summary>
public sealed class AssetStore
{
    /// <summary>
    /// Null until TryLoad accepts a folder that contains tiles/; while it is null, the bitmap
    /// getters return null and the sprite lists are empty.
    /// </summary>
    public string? Root { get; private set; }
    /// <summary>
    /// Counts only the consecutive sheets 1.png, 2.png and so on; sheet 0 (collision.png) is not
    /// included.
    /// </summary>
    public int SheetCount { get; private set; }

    public bool IsLoaded => Root != null && SheetCount > 0;
    /// <summary>
    /// Raised synchronously by every TryLoad, whether it succeeds or fails, and raised again from
    /// the UI thread once the background row measurement for that same root has finished.
    /// </summary>
    public event EventHandler? Reloaded;

    /// <summary>Points the store at a package root (containing tiles/ and sprites/).</summary>
    public bool TryLoad(string? root)
    {
        // Cached bitmaps are disposed before the dictionaries are cleared, so a reload releases
        // the previous root's images; null entries stand for files that failed to load.
        lock (_lock)
        {
            foreach (var b in _sheets.Values) b?.Dispose();
            foreach (var b in _sprites.Values) b?.Dispose();
            _sheets.Clear();
            _sprites.Clear();
            _layouts.Clear();
            _usedRows.Clear();
            _masks.Clear();
            _objects.Clear();
            // Reset under the lock, before validating the new folder, so a background pass of the
            // previous root stops before its next sheet and a rejected folder leaves IsLoaded false.
            SheetCount = 0;
            Root = null;
        }
        if (string.IsNullOrEmpty(root) || !Directory.Exists(Path.Combine(root, "tiles")))
        {
            Reloaded?.Invoke(this, EventArgs.Empty);
            return false;
        }
        Root = root;
        // Probes 1.png, 2.png and so on until the first missing number; with 1, 2 and 4 present, n
        // stops at 2.
        int n = 0;
        while (File.Exists(Path.Combine(root, "tiles", (n + 1) + ".png"))) n++;
        SheetCount = n;
        Reloaded?.Invoke(this, EventArgs.Empty);
        MeasureSheetsInBackground(root);
        // Returns false when tiles/ has no 1.png, even though Root stays set to the folder.
        return n > 0;
    }

    /// <summary>
    /// Searches the executable's folder and up to five of its parents, then the working directory,
    /// for a Materials or assets folder holding tiles/1.png; at each level Materials is tried
    /// before assets, and the first match is returned.
    /// </summary>
    public static string? FindDefaultRoot()
    {
        // "Materials" is the repo's source asset pack; "assets" is kept for the official pack.
        string[] candidates = { "Materials", "assets" };
        var starts = new List<string>();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent) starts.Add(dir.FullName);
        starts.Add(Environment.CurrentDirectory);
        foreach (var s in starts)
            foreach (var c in candidates)
            {
                var p = Path.Combine(s, c);
                if (File.Exists(Path.Combine(p, "tiles", "1.png"))) return p;
            }
        return null;
    }

    /// <summary>
    /// Sheet 0 maps to collision.png and sheet n to n.png; a missing or unreadable file is cached
    /// as null, so it is not retried until the next TryLoad.
    /// </summary>
    public Bitmap? GetSheet(int sheet)
    {
        if (Root == null) return null;
        lock (_lock)
        {
            if (_sheets.TryGetValue(sheet, out var cached)) return cached;
            string file = sheet == 0 ? "collision.png" : sheet + ".png";
            var bmp = LoadBitmap(Path.Combine(Root, "tiles", file));
            _sheets[sheet] = bmp;
            return bmp;
        }
    }

    /// <summary>
    /// Guards every cache dictionary, because the background measurement reads sheets and writes
    /// row counts from another thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<int, Bitmap?> _sheets = new();
    private readonly Dictionary<string, Bitmap?> _sprites = new();
    /// <summary>
    /// Cleared on reload, and cleared for a single sprite when its override changes.
    /// </summary>
    private readonly Dictionary<string, SheetLayout> _layouts = new();
    /// <summary>Session overrides chosen via the follow/static sprite picker.</summary>
    public Dictionary<string, SheetLayout> LayoutOverrides { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rows (1–32) that contain any artwork on the sheet. The palette sizes its viewport
    /// to this so a sheet only uses the height it actually needs; 32 until measured.</summary>
    public int SheetUsedRows(int sheet)
    {
        lock (_lock) return _usedRows.TryGetValue(sheet, out int r) ? r : 32;
    }

    private readonly Dictionary<int, int> _usedRows = new();
    /// <summary>
    /// Each mask is 32×32 flattened row-major: index = row * 32 + column.
    /// </summary>
    private readonly Dictionary<int, bool[]> _masks = new();
    private readonly Dictionary<int, SheetObjects> _objects = new();

    /// <summary>Per-sheet connected objects (2–30 tiles, span ≤ 6),
    /// in top-left→bottom-right reading order.</summary>
    public sealed class SheetObjects
    {
        public const int MaxObjectTiles = 30;
        public const int MaxObjectSpan = 6;
        /// <summary>Sprite id per 32² cell (-1 = not part of an object).</summary>
        public int[] CellObject { get; } = new int[TileId.TilesPerSheet];
        /// <summary>members (cell coords), anchor column and row (minX, minY), width, height.</summary>
        public List<(List<(int c, int r)> Cells, int Col, int Row, int W, int H)> Objects { get; } = new();
        /// <summary>
        /// Every cell starts at -1, so only cells of accepted objects carry an id, and each id is
        /// that object's index in Objects.
        /// </summary>
        public SheetObjects() => Array.Fill(CellObject, -1);
    }

    /// <summary>True when any artwork alpha exceeds 16.</summary>
    public bool[] GetTileMask(int sheet)
    {
        // The lock is released while the mask is computed, so two threads can compute the same
        // sheet; the later write replaces the earlier one with an equal mask.
        lock (_lock) if (_masks.TryGetValue(sheet, out var c)) return c;
        var bmp = GetSheet(sheet);
        bool[] m;
        // A missing sheet, or a failure while reading its pixels, yields an all-false mask that is
        // cached like a real one.
        try { m = bmp == null ? new bool[TileId.TilesPerSheet] : ComputeMask(bmp); }
        catch { m = new bool[TileId.TilesPerSheet]; }
        lock (_lock) _masks[sheet] = m;
        return m;
    }

    private static bool[] ComputeMask(Bitmap bmp)
    {
        int pw = bmp.PixelSize.Width, ph = bmp.PixelSize.Height;
        // Reads 4 bytes per pixel and treats byte 3 of each pixel as alpha.
        int stride = pw * 4, size = stride * ph;
        var mask = new bool[TileId.TilesPerSheet];
        var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
        try
        {
            bmp.CopyPixels(new Avalonia.PixelRect(0, 0, pw, ph), buf, size, stride);
            var p = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(buf, p, 0, size);
            const int T = TileId.TileSize;
            // Only whole 32 px tiles within the first 32 columns and rows are tested; a 500 px
            // wide sheet gives tw = 15, and its last 20 px are ignored.
            int tw = Math.Min(TileId.SheetColumns, pw / T), th = Math.Min(TileId.SheetColumns, ph / T);
            for (int tr = 0; tr < th; tr++)
                for (int tc = 0; tc < tw; tc++)
                {
                    bool any = false;
                    // The row loop stops as soon as any pixel of the tile has alpha above 16.
                    for (int y = tr * T; y < (tr + 1) * T && !any; y++)
                    {
                        // o starts at the alpha byte of the tile's first pixel on row y; for tc =
                        // 2, y = 5 and pw = 1024, that is 5*4096 + 256 + 3 = 20739.
                        int o = y * stride + tc * T * 4 + 3;
                        for (int x = 0; x < T; x++, o += 4)
                            if (p[o] > 16) { any = true; break; }
                    }
                    mask[tr * TileId.SheetColumns + tc] = any;
                }
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
        return mask;
    }

    /// <summary>Groups the sheet's artwork tiles into 4-connected objects; cached per sheet.</summary>
    public SheetObjects GetObjects(int sheet)
    {
        // Uses the same cache-then-compute pattern as GetTileMask; the mask is built or fetched
        // first.
        lock (_lock) if (_objects.TryGetValue(sheet, out var cached)) return cached;
        var mask = GetTileMask(sheet);
        var result = new SheetObjects();
        const int N = TileId.SheetColumns;
        var seen = new bool[N * N];
        var stack = new Stack<int>();
        (int dx, int dy)[] steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };
        // Cells are scanned in row-major order, so objects are numbered by the top-left-most cell
        // each one reaches first.
        for (int start = 0; start < N * N; start++)
        {
            if (!mask[start] || seen[start]) continue;
            var cells = new List<(int c, int r)>();
            // Iterative flood fill over the four orthogonal neighbours; tiles that only touch
            // diagonally are not joined.
            stack.Push(start);
            // Cells are marked seen when pushed rather than when popped, so no cell enters the
            // stack twice.
            seen[start] = true;
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                int c = idx % N, r = idx / N;
                cells.Add((c, r));
                foreach (var (dx, dy) in steps)
                {
                    int nc = c + dx, nr = r + dy;
                    if (nc < 0 || nr < 0 || nc >= N || nr >= N) continue;
                    int ni = nr * N + nc;
                    if (mask[ni] && !seen[ni]) { seen[ni] = true; stack.Push(ni); }
                }
            }
            int minX = cells.Min(p => p.c), maxX = cells.Max(p => p.c);
            int minY = cells.Min(p => p.r), maxY = cells.Max(p => p.r);
            int w = maxX - minX + 1, h = maxY - minY + 1;
            // Single tiles, groups above 30 tiles and groups wider or taller than 6 tiles stay at
            // -1, although their cells remain marked seen; an L of 3 tiles spanning 2×2 passes,
            // while a 7-tile horizontal strip fails the span test.
            if (cells.Count >= 2 && cells.Count <= SheetObjects.MaxObjectTiles
                && w <= SheetObjects.MaxObjectSpan && h <= SheetObjects.MaxObjectSpan)
            {
                int id = result.Objects.Count;
                result.Objects.Add((cells, minX, minY, w, h));
                foreach (var (cx, cy) in cells) result.CellObject[cy * N + cx] = id;
            }
        }
        lock (_lock) _objects[sheet] = result;
        return result;
    }

    private void MeasureSheetsInBackground(string root)
    {
        // Collision sheet 0 is measured first, then sheets 1 to SheetCount as counted when the
        // pass started.
        int[] sheets = Enumerable.Range(1, SheetCount).Prepend(0).ToArray();
        _ = Task.Run(() =>
        {
            foreach (int s in sheets)
            // Each sheet is measured under the lock, so TryLoad cannot dispose its bitmap or clear
            // the caches until the row count is stored.
            lock (_lock)
            {
                // Root is compared by reference, not by text, so any later TryLoad that assigns a
                // different string instance stops this pass.
                if (!ReferenceEquals(Root, root)) return; // a new root loaded — abandon
                int rows = 32;
                try
                {
                    // GetSheet also fills the bitmap cache, so the palette later finds these
                    // sheets already loaded.
                    var bmp = GetSheet(s);
                    if (bmp != null) rows = CountUsedRows(bmp);
                }
                catch { /* corrupt sheet */ }
                // A sheet that throws while being read records 32, the same value an unmeasured
                // sheet reports.
                _usedRows[s] = rows;
            }
            // Posted to the UI thread so listeners can resize the palette to the measured rows,
            // and skipped if another root has been loaded in the meantime.
            Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(Root, root)) Reloaded?.Invoke(this, EventArgs.Empty);
            });
        });
    }

    /// <summary>Rows of 32 px tiles down to the last one that holds any artwork (at least 1).</summary>
    private static int CountUsedRows(Bitmap bmp)
    {
        // Scans from the bottom row upward and stops at the first row with artwork; if row 9 is
        // the lowest with art, the result is 10, and an empty sheet still reports 1.
        var m = ComputeMask(bmp);
        for (int tr = 31; tr >= 0; tr--)
            for (int tc = 0; tc < TileId.SheetColumns; tc++)
                if (m[tr * TileId.SheetColumns + tc]) return tr + 1; // 32 tall = exactly one 1024-slot sheet
        return 1;
    }

    /// <summary>Everything but the sprites/ statics is a walking sheet.</summary>
    public static bool IsWalkingSheet(string sprite) =>
        !sprite.StartsWith("sprites/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Row for a facing under an explicit layout convention.</summary>
    public static int RowFor(SheetLayout layout, Facing facing) => layout switch
    {
        SheetLayout.DownLeftRightUp => facing switch { Facing.Down => 0, Facing.Left => 1, Facing.Right => 2, _ => 3 },
        SheetLayout.UpLeftDownRight => facing switch { Facing.Up => 0, Facing.Left => 1, Facing.Down => 2, _ => 3 },
        SheetLayout.DownLeftUpRight => facing switch { Facing.Down => 0, Facing.Left => 1, Facing.Up => 2, _ => 3 },
        _ => SpriteSheet.Row(facing),            // UpRightDownLeft (editor default)
    };

    /// <summary>
    /// Resolves the sprite's layout, either its override or the folder rule, before picking the
    /// row.
    /// </summary>
    public int RowFor(string sprite, Facing facing) => RowFor(GetLayout(sprite), facing);

    public SheetLayout GetLayout(string sprite)
    {
        // The lookup ignores case because LayoutOverrides was built with an ordinal ignore-case
        // comparer.
        if (LayoutOverrides.TryGetValue(sprite, out var ov)) return ov;
        // follow/ NPC sheets are Down,Left,Right,Up. Everything else — draglaur1,
        // rayquaza, all NPC sprites, the sprites/ statics — is Up,Right,Down,Left,
        // empirically: the other two orders animate a row's frames running sideways
        // (draglaur1.png) or melt adjacent sheet rows into it (Kyogre/Deoxys).
        return sprite.StartsWith("follow/", StringComparison.OrdinalIgnoreCase)
            ? SheetLayout.DownLeftRightUp
            : SheetLayout.UpRightDownLeft;
    }

    public event EventHandler? LayoutsChanged;

    /// <summary>Sets (or clears, when null) an explicit layout for a sprite — overrides
    /// the layout detection. For the follow/static sprite picker, where the player wants
    /// to choose the convention and preview every facing.</summary>
    public void SetLayoutOverride(string sprite, SheetLayout? layout)
    {
        // Passing null removes the override, so GetLayout falls back to the folder rule.
        if (layout is { } l) LayoutOverrides[sprite] = l; else LayoutOverrides.Remove(sprite);
        lock (_lock) _layouts.Remove(sprite);          // the REAL layout resolves on the next GetLayout
        // Raised after both the override and the cache entry are updated, so a listener that calls
        // GetLayout sees the new layout.
        LayoutsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>NPC sprites: npc/spriteN.png, labelled N.</summary>
    public IReadOnlyList<SpriteEntry> ListNpcSprites()
    {
        var list = new List<SpriteEntry>();
        if (Root == null) return list;
        string npc = Path.Combine(Root, "npc");
        if (!Directory.Exists(npc)) return list;
        // Only files matching sprite*.png are listed, and their names become the Key used by
        // GetSprite.
        foreach (var f in Directory.GetFiles(npc, "sprite*.png"))
        {
            string name = Path.GetFileNameWithoutExtension(f); // sprite185
            // The label drops the 6-character prefix, so sprite185 is labelled 185; a bare sprite
            // keeps its whole name.
            list.Add(new SpriteEntry(key: name, label: name.Length > 6 ? name[6..] : name, group: "NPC"));
        }
        // Sorting by NaturalKey puts 9 before 10 and 100.
        return list.OrderBy(e => NaturalKey(e.Label), StringComparer.Ordinal).ToList();
    }

    /// <summary>Walking NPCs (follow/) and the few named static ones (sprites/).</summary>
    public IReadOnlyList<SpriteEntry> ListPokemonSprites()
    {
        var list = new List<SpriteEntry>();
        if (Root == null) return list;
        // De-dup by normalized number: the package ships follow/006.png and
        // sprites/6.png as the *same* Charizard (plus 004/111/394/425/490 pairs),
        // and they stack on the same map tile.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The follow files are processed before the statics, so when both folders hold the same
        // number the walking sheet is listed and the static one is skipped.
        string follow = Path.Combine(Root, "follow");
        if (Directory.Exists(follow))
        {
            // Shortest number wins (006.png over 0006.png).
            foreach (var f in Directory.GetFiles(follow, "*.png").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(f);      // 006
                var (num, st) = SplitName(name);
                // The key is the number without leading zeros plus any trailing text: 006 gives 6,
                // and 025s gives 25s.
                string key = Normalize(num) + st;
                // HashSet.Add returns false for a key already seen, so only the first file in
                // shortest-name order is kept.
                if (!seen.Add(key)) continue;
                list.Add(new SpriteEntry(Key: "follow/" + name, Label: key, Group: "Walking",
                    Thumb: "follow/" + name));
            }
        }
        // Named statics
        string statics = Path.Combine(Root, "sprites");
        if (Directory.Exists(statics))
        {
            // The statics are not length-sorted, so if two of them normalize to the same key,
            // whichever the directory listing returns first is kept.
            foreach (var f in Directory.GetFiles(statics, "*.png"))
            {
                string name = Path.GetFileNameWithoutExtension(f);
                var (num, st) = SplitName(name);
                string key = Normalize(num) + st;
                if (seen.Contains(key)) continue;              // static Charizard = follow/006
                seen.Add(key);
                list.Add(new SpriteEntry(Key: "sprites/" + name, Label: key, Group: "Static",
                    Thumb: "sprites/" + name));
            }
        }
        // The merged list is re-sorted, so walking and static entries interleave by number.
        return list.OrderBy(e => NaturalKey(e.Label), StringComparer.Ordinal).ToList();
    }

    /// <summary>Strip leading zeros ("006" → "6") so the dex number reads the same either way.</summary>
    private static string Normalize(string number)
    {
        string n = number.TrimStart('0');
        // An all-zero number becomes 0 rather than vanishing: 000 gives 0.
        return n.Length > 0 ? n : (number.Length > 0 ? "0" : "");
    }

    private static (string number, string status) SplitName(string name)
    {
        // Splits at the first non-digit: 025s gives (025, s), and a name that starts with a letter
        // gives no number and the whole name as status.
        int i = 0;
        while (i < name.Length && char.IsDigit(name[i])) i++;
        return (name[..i], name[i..]);
    }

    private static string NaturalKey(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // Leading digits lose their zeros and are padded to 8 so ordinal comparison sorts them
        // numerically (6 becomes 00000006, 25s becomes 00000025s); labels with no leading digits
        // get a zz prefix and sort after every numbered label.
        return i == 0 ? "zz" + s : s[..i].TrimStart('0').PadLeft(8, '0') + s[i..];
    }

    public Bitmap? GetSprite(string sprite)
    {
        // Blank names are rejected before the lock and are never cached.
        if (Root == null || string.IsNullOrWhiteSpace(sprite)) return null;
        lock (_lock)
        {
            if (_sprites.TryGetValue(sprite, out var c)) return c;
            string rel;
            // Bare names such as sprite185 load from npc/, while the follow/ and sprites/ prefixes
            // are stripped and mapped to their folders; sprites/ is excluded from the first test
            // because it also begins with sprite. Anything else is a path under Root, with .png
            // appended if it is missing.
            if (sprite.StartsWith("sprite", StringComparison.OrdinalIgnoreCase) && !sprite.StartsWith("sprites/", StringComparison.OrdinalIgnoreCase))
                rel = Path.Combine("npc", sprite + ".png");
            else if (sprite.StartsWith("follow/", StringComparison.OrdinalIgnoreCase))
                rel = Path.Combine("follow", sprite[7..] + ".png");
            else if (sprite.StartsWith("sprites/", StringComparison.OrdinalIgnoreCase))
                rel = Path.Combine("sprites", sprite[8..] + ".png");
            else if (sprite.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                rel = sprite;
            else rel = sprite + ".png";
            var bmp = LoadBitmap(Path.Combine(Root, rel));
            // Failed loads are cached as null, like sheets, until the next TryLoad clears the
            // cache.
            _sprites[sprite] = bmp;
            return bmp;
        }
    }

    private static Bitmap? LoadBitmap(string path)
    {
        // Any exception while decoding returns null, so callers treat a corrupt file the same as a
        // missing one.
        try { return File.Exists(path) ? new Bitmap(path) : null; }
        catch { return null; }
    }
}
