/*
 * Converts a MapData to and from .promap JSON text and reads or writes it on disk. Serialize
 * copies the map's settings, NPCs and links into FileDto and run-length encodes each tile layer
 * with Encode, one string per layer. Deserialize reverses this: it checks the size, clamps the
 * player layer and fills the layers with Decode. Save and Load wrap the two with UTF-8 file
 * access.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeRex.Models;

public static class MapIO
{
    public const string Extension = ".promap";

    public const int CurrentVersion = 2;

    internal sealed class FileDto
    {
        public int Version { get; set; } = CurrentVersion;
        public string Name { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public string Weather { get; set; } = "";
        public string Region { get; set; } = "";
        public bool Outside { get; set; }
        public bool CanMount { get; set; }
        public string Encounters { get; set; } = "";
        public int PlayerLayer { get; set; } = 3;
        public string[] Layers { get; set; } = [];
        public List<Npc> Npcs { get; set; } = new();
        public List<MapLink> Links { get; set; } = new();
    }

    /// <summary>
    /// Property names become camelCase, enums such as Facing are written as their names rather than
    /// numbers, and null values are still written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static string Serialize(MapData map)
    {
        var dto = new FileDto
        {
            Name = map.Name,
            Width = map.Width,
            Height = map.Height,
            Weather = map.Weather,
            Region = map.Region,
            Outside = map.Outside,
            CanMount = map.CanMount,
            Encounters = map.Encounters,
            PlayerLayer = map.PlayerLayer,
            Layers = map.Layers.Select(Encode).ToArray(),
            Npcs = map.Npcs,
            Links = map.Links
        };
        return JsonSerializer.Serialize(dto, Options);
    }

    public static MapData Deserialize(string json)
    {
        FileDto dto = JsonSerializer.Deserialize<FileDto>(json, Options)
            ?? throw new InvalidDataException("Empty map file.");
        // A width or height missing from the JSON reads as 0, so it is rejected here before any
        // MapData is built.
        if (dto.Width <= 0 || dto.Height <= 0)
            throw new InvalidDataException("Map has no size.");

        // A JSON null for npcs or links becomes an empty list. PlayerLayer is clamped to 0..6, so
        // a stored 9 loads as 6 and a stored -2 loads as 0.
        var map = new MapData(dto.Width, dto.Height)
        {
            Name = dto.Name,
            Weather = dto.Weather,
            Region = dto.Region,
            Outside = dto.Outside,
            CanMount = dto.CanMount,
            Encounters = dto.Encounters,
            Npcs = dto.Npcs ?? new List<Npc>(),
            Links = dto.Links ?? new List<MapLink>(),
            PlayerLayer = System.Math.Clamp(dto.PlayerLayer, 0, 6)
        };

        // the leading rows are tile layers; the last row always goes to layer 7
        int count = dto.Layers.Length;
        if (count > 0)
        {
            // With eight rows, rows is 7: rows 0-6 fill layers 0-6 and row 7 fills layer 7. With
            // three rows, rows is 2: layers 0 and 1 are filled and the third row goes to layer 7.
            // With ten rows, rows 7 and 8 are dropped. A single row gives rows 0, so only layer 7
            // is filled.
            int rows = System.Math.Min(count - 1, MapData.TileLayerCount);
            for (int i = 0; i < rows; i++)
                Decode(dto.Layers[i], map.Layers[i]);
            Decode(dto.Layers[count - 1], map.Layers[MapData.CollisionLayer]);
        }
        return map;
    }

    public static void Save(MapData map, string path)
    {
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(path, Serialize(map), new UTF8Encoding(false));
    }

    public static MapData Load(string path)
    {
        return Deserialize(File.ReadAllText(path, Encoding.UTF8));
    }

    // run-length: "3,3,3,7" -> "3*3,7" — most layers are mostly empty (-1)
    public static string Encode(int[] tiles)
    {
        var sb = new StringBuilder();
        int i = 0;
        // Each pass takes the value at i, counts how many equal values follow, and writes "id" or
        // "id*run". For example, [-1,-1,-1,5,5] gives "-1*3,5*2", and an empty array gives an
        // empty string.
        while (i < tiles.Length)
        {
            int id = tiles[i];
            int run = 1;
            while (i + run < tiles.Length && tiles[i + run] == id) run++;

            if (sb.Length > 0) sb.Append(',');
            sb.Append(id);
            if (run > 1) { sb.Append('*'); sb.Append(run); }
            i += run;
        }
        return sb.ToString();
    }

    public static void Decode(string text, int[] target)
    {
        // unlisted cells are empty (-1), not 0 (which is a real tile)
        System.Array.Fill(target, TileId.Empty);
        if (string.IsNullOrWhiteSpace(text)) return;

        int pos = 0;
        // Each part is a plain id or id*run. int.Parse throws FormatException on anything else.
        foreach (string part in text.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            int star = part.IndexOf('*');
            int id;
            int run;
            if (star < 0) { id = int.Parse(part); run = 1; }
            else
            {
                id = int.Parse(part.AsSpan(0, star));
                run = int.Parse(part.AsSpan(star + 1));
            }
            // Writing stops at the end of target. Surplus cells in the text are ignored, a short
            // text leaves the tail at -1, and a run of zero or less writes nothing.
            for (int i = 0; i < run && pos < target.Length; i++)
                target[pos++] = id;
        }
    }
}
