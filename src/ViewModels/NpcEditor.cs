/*
 * Copies an Npc into bindable properties for the editor dialog, turns the edited values back into
 * a new Npc, and keeps a sprite preview in step with the chosen sprite and facing. Load assigns
 * every field while IsLoading is true and then refreshes the preview explicitly; later changes to
 * Facing or Sprite refresh it through the generated change hooks. Pokémon ids and levels
 * round-trip as text: Load joins them with commas and ToNpc parses them back. Preview images come
 * from the AssetStore given at construction.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SelmeRex.Models;
using SelmeRex.Rendering;

namespace SelmeRex.ViewModels;

/// <summary>Property model backing the NPC editor dialog.
/// Pokémon ids and levels are edited as comma-separated lists.</summary>
public sealed partial class NpcEditor : ObservableObject
{
    private readonly AssetStore _assets;
    public Facing[] Facings { get; } = System.Enum.GetValues<Facing>();

    public NpcEditor(AssetStore assets) => _assets = assets;

    public Npc? Target { get; private set; }
    public bool IsLoading { get; private set; }

    public void Load(Npc npc)
    {
        // The finally block clears IsLoading even if a step throws.
        IsLoading = true;
        try
        {
            Target = npc;
            Id = npc.Id; Name = npc.Name; X = npc.X; Y = npc.Y;
            Facing = npc.Facing; LineOfSight = npc.LineOfSight;
            Sprite = npc.Sprite; Script = npc.Script; Path = npc.Path;
            // For example, ids [25, 4] become "25, 4".
            PokemonIds = string.Join(", ", npc.PokemonIds);
            PokemonLevels = string.Join(", ", npc.PokemonLevels);
            Battles = npc.Battles; Wait = npc.Wait; Rep = npc.Rep;
            Given = npc.Given;
            UpdatePreview();
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Builds a fresh Npc from the edited values and leaves Target unchanged.
    /// </summary>
    public Npc ToNpc() => new()
    {
        Id = Id, Name = Name, X = X, Y = Y, Facing = Facing, LineOfSight = LineOfSight,
        Sprite = Sprite, Script = Script, Path = Path,
        PokemonIds = ParseInts(PokemonIds), PokemonLevels = ParseInts(PokemonLevels),
        Battles = Battles, Wait = Wait, Rep = Rep, Given = Given,
    };

    /// <summary>
    /// Splits on commas, spaces and semicolons, skips empty parts, and drops any token int.TryParse
    /// rejects; "25, x;4" yields [25, 4], and an empty string yields an empty list.
    /// </summary>
    private static List<int> ParseInts(string s) =>
        s.Split([',', ' ', ';'], System.StringSplitOptions.RemoveEmptyEntries)
         .Select(t => int.TryParse(t, out var v) ? v : (int?)null)
         .Where(v => v is not null).Select(v => v!.Value).ToList();

    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private int _x;
    [ObservableProperty] private int _y;
    [ObservableProperty] private Facing _facing;
    [ObservableProperty] private int _lineOfSight;
    [ObservableProperty] private string _sprite = "";
    [ObservableProperty] private string _script = "";
    [ObservableProperty] private string _path = "";
    [ObservableProperty] private string _pokemonIds = "";
    [ObservableProperty] private string _pokemonLevels = "";
    [ObservableProperty] private int _battles;
    [ObservableProperty] private int _wait;
    [ObservableProperty] private int _rep;
    [ObservableProperty] private string _given = "";
    [ObservableProperty] private IImage? _preview;

    partial void OnFacingChanged(Facing value) => UpdatePreview();
    partial void OnSpriteChanged(string value) => UpdatePreview();

    private void UpdatePreview() => Preview = SpriteCell(_assets, Sprite, Facing);

    /// <summary>Re-extract the sprite preview.</summary>
    public void RefreshPreview() => UpdatePreview();

    /// <summary>Crop the cell a walking sheet shows for this facing.</summary>
    public static IImage? SpriteCell(AssetStore assets, string sprite, Facing facing)
    {
        var full = assets.GetSprite(sprite);
        // No image from the store means no preview; sheets that are not walking sheets are shown
        // whole.
        if (full == null) return null;
        if (!AssetStore.IsWalkingSheet(sprite)) return full;
        // Cells are a quarter of the sheet width, and the crop takes the second column in the row
        // RowFor picks: a 128-pixel-wide sheet with row 2 gives the rectangle (32, 64, 32, 32).
        int cell = full.PixelSize.Width / 4;
        var rect = new Avalonia.PixelRect(cell, cell * assets.RowFor(sprite, facing), cell, cell);
        // If the crop cannot be built, the whole sheet is shown instead.
        try { return new CroppedBitmap(full, rect); }
        catch { return full; }
    }
}
