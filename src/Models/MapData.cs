/*
 * Holds one map as eight flat layer arrays indexed y * Width + x, together with its settings, NPCs
 * and links. Get and Set ignore coordinates outside the map, and Get returns -1 there. Clone,
 * Resized and Shifted build new maps that copy the settings, while CopyGeometryFrom overwrites the
 * size, layers, NPCs and links of an existing instance and leaves its settings as they are. NPCs
 * and links are cloned into each new map, so edits to one map do not reach another, and any that
 * fall outside new bounds are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeRex.Models;

/// <summary>Map model. The game renders eight layers: 7 tile layers + collision (id 8).</summary>
public sealed class MapData
{
    public const int TileLayerCount = 7;
    public const int LayerCount = 8;       // tile layers + collision
    /// <summary>
    /// Collision is stored as the last array, after the seven tile layers at 0–6.
    /// </summary>
    public const int CollisionLayer = 7;

    public string Name { get; set; } = "New Map";
    public string Weather { get; set; } = "";
    public string Region { get; set; } = "";
    public bool Outside { get; set; } = true;
    /// <summary>Whether the player may mount Acro Bike/Mach Bike on this map
    /// ("Yes"/"No" in mapData.txt). Meaningful for maps under Routes/ and pokemonLeague/.</summary>
    public bool CanMount { get; set; }
    public string Encounters { get; set; } = "";
    /// <summary>Draw index of the player: the player is drawn after every tile layer
    /// up to and including this one. 0–6; the original default is 3.</summary>
    public int PlayerLayer { get; set; } = 3;
    public int Width { get; private set; }
    public int Height { get; private set; }

    public int[][] Layers { get; private set; } // 0-6 = tiles, 7 = collision; -1 = empty

    public List<Npc> Npcs { get; set; } = new();
    public List<MapLink> Links { get; set; } = new();

    public MapData(int width, int height)
    {
        // Sizes below 1 are raised to 1, so every map has at least one cell.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        Layers = new int[LayerCount][];
        for (int i = 0; i < LayerCount; i++)
        {
            Layers[i] = new int[Width * Height];
            // New cells start empty (-1) on every layer, collision included.
            Array.Fill(Layers[i], TileId.Empty);
        }
    }

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    /// <summary>
    /// Only x and y are range-checked; layer must be 0–7.
    /// </summary>
    public int Get(int layer, int x, int y) => InBounds(x, y) ? Layers[layer][y * Width + x] : TileId.Empty;

    public void Set(int layer, int x, int y, int id)
    {
        if (!InBounds(x, y)) return;
        Layers[layer][y * Width + x] = id;
    }

    //  NPCs / Links ---------------------------------------------

    public int NextNpcId()
    {
        // Returns one more than the highest existing id, or 1 when there are no NPCs; gaps are not
        // reused, so ids 1 and 4 give 5.
        int id = 1;
        foreach (var n in Npcs) if (n.Id >= id) id = n.Id + 1;
        return id;
    }

    /// <summary>
    /// When several NPCs share a tile, the first one in the list is returned.
    /// </summary>
    public Npc? NpcAt(int x, int y) => Npcs.FirstOrDefault(n => n.X == x && n.Y == y);

    public MapLink? LinkAt(int x, int y) => Links.FirstOrDefault(l => l.X == x && l.Y == y);

    //  geometry ops ---------------------------------------------

    public MapData Clone()
    {
        var copy = new MapData(Width, Height)
        {
            Name = Name, Weather = Weather, Region = Region, Outside = Outside,
            CanMount = CanMount,
            Encounters = Encounters, PlayerLayer = PlayerLayer
        };
        // Layer arrays are copied element by element, so the clone's tiles are independent of this
        // map's.
        for (int i = 0; i < LayerCount; i++) Array.Copy(Layers[i], copy.Layers[i], Layers[i].Length);
        copy.Npcs = Npcs.Select(n => n.Clone()).ToList();
        copy.Links = Links.Select(l => l.Clone()).ToList();
        return copy;
    }

    /// <summary>Replaces this map's geometry and content (layers, NPCs, links)
    /// with `other`'s in place — the object identity, which loaded/undo states
    /// rely on, is preserved. Keeps the map name (content already on disk under
    /// that name must keep deriving its paths from it).</summary>
    public void CopyGeometryFrom(MapData other)
    {
        Width = other.Width;
        Height = other.Height;
        // New arrays are allocated because the incoming size may differ from the current one.
        Layers = new int[LayerCount][];
        for (int i = 0; i < LayerCount; i++)
        {
            Layers[i] = new int[Width * Height];
            Array.Copy(other.Layers[i], Layers[i], Layers[i].Length);
        }
        Npcs = other.Npcs.Select(n => n.Clone()).ToList();
        Links = other.Links.Select(l => l.Clone()).ToList();
    }

    /// <summary>Returns a copy resized to (newWidth,newHeight), preserving top-left content.</summary>
    public MapData Resized(int newWidth, int newHeight)
    {
        // Cloning first means the NPCs and links placed in the result are copies, not the
        // originals.
        var old = Clone();
        var result = new MapData(newWidth, newHeight)
        {
            Name = Name, Weather = Weather, Region = Region, Outside = Outside,
            CanMount = CanMount,
            Encounters = Encounters, PlayerLayer = PlayerLayer
        };
        // Only the overlapping rectangle is copied: a 10×8 map resized to 6×12 copies 6 columns of
        // 8 rows, and every other cell stays -1.
        int cw = Math.Min(Width, newWidth), ch = Math.Min(Height, newHeight);
        for (int l = 0; l < LayerCount; l++)
            for (int y = 0; y < ch; y++)
                Array.Copy(old.Layers[l], y * Width, result.Layers[l], y * newWidth, cw);
        // NPCs and links outside the new size are dropped, not moved inside.
        result.Npcs = old.Npcs.Where(n => result.InBounds(n.X, n.Y)).ToList();
        result.Links = old.Links.Where(k => result.InBounds(k.X, k.Y)).ToList();
        return result;
    }

    /// <summary>Returns a copy shifted by (dx,dy); content pushed off the map is dropped, holes become -1.</summary>
    public MapData Shifted(int dx, int dy)
    {
        var result = new MapData(Width, Height)
        {
            Name = Name, Weather = Weather, Region = Region, Outside = Outside,
            CanMount = CanMount,
            Encounters = Encounters, PlayerLayer = PlayerLayer
        };
        for (int l = 0; l < LayerCount; l++)
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    // Cells whose target falls outside the map are skipped, and cells nothing
                    // moves into keep -1; shifting a 5-wide map by dx = 2 moves column 0 to column
                    // 2 and drops columns 3 and 4.
                    int nx = x + dx, ny = y + dy;
                    if (result.InBounds(nx, ny)) result.Layers[l][ny * Width + nx] = Layers[l][y * Width + x];
                }
        // NPCs and links move by the same offset as the tiles and are kept only if they are still
        // on the map.
        foreach (var n in Npcs) { var c = n.Clone(); c.X += dx; c.Y += dy; if (result.InBounds(c.X, c.Y)) result.Npcs.Add(c); }
        foreach (var lk in Links) { var c = lk.Clone(); c.X += dx; c.Y += dy; if (result.InBounds(c.X, c.Y)) result.Links.Add(c); }
        return result;
    }

    // Display names by layer index (0-based), in game order: the tile layers, then collision.
    public static readonly string[] LayerNames = Enumerable.Range(1, TileLayerCount)
        .Select(i => $"Layer {i}").Append("Collision").ToArray();
}
