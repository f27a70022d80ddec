/*
 * Drives the editor window: holds the bindable editing state (tool, layer, sheet, brush, zoom,
 * selection, palette filters) and turns canvas clicks and panel actions into edits of the single
 * MapDocument. Edits go through Document.Execute as commands, or through
 * BeginStroke/StrokeSet/EndStroke for drags, so they enter the undo history. The document's
 * Changed and HistoryChanged events then refresh the title, the undo texts and any stale NPC or
 * link selection. Change handlers keep the tool paired with the palette and the layer paired with
 * the sheet. Preferences are saved through Settings.Save as soon as they change, and NPC route
 * editing builds its steps locally until finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.Rendering;
using SelmeRex.Services;

namespace SelmeRex.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Tags on tile ids, loaded from the assets folder in LoadAssets and read by walkability,
    /// collision generation and the map check.
    /// </summary>
    public TileTagStore TileTags { get; } = new();
    /// <summary>
    /// Tile area marked by FocusTile for a map-check finding; Cancel clears it before anything
    /// else.
    /// </summary>
    [ObservableProperty] private TileRect? _highlight;
    [ObservableProperty] private ToolKind _currentTool = ToolKind.Draw;
    /// <summary>
    /// Index 0–7 into Layers; 7 is the collision layer, and the change handler pairs it with sheet
    /// 0.
    /// </summary>
    [ObservableProperty] private int _currentLayer;
    [ObservableProperty] private bool _showGrid = true;
    [ObservableProperty] private bool _showNpcs = true;
    [ObservableProperty] private bool _showLinks = true;
    [ObservableProperty] private double _zoom = 1.0;
    /// <summary>
    /// Sheet 0 holds collision tiles; sheets 1 and up are asset tile sheets.
    /// </summary>
    [ObservableProperty] private int _currentSheet = 1;
    /// <summary>
    /// The brush; it is cleared whenever CurrentSheet moves to a sheet other than its own.
    /// </summary>
    [ObservableProperty] private TileStamp? _stamp;
    [ObservableProperty] private TileRect? _selection;
    [ObservableProperty] private ClipboardBlock? _clipboard;
    /// <summary>
    /// Set only after CurrentTool has been switched to Select, because any tool change resets it.
    /// </summary>
    [ObservableProperty] private bool _isPasting;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _cursorText = "";
    [ObservableProperty] private string _title = "PRO Editor";
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    [ObservableProperty] private string _undoText = "Undo";
    [ObservableProperty] private string _redoText = "Redo";
    [ObservableProperty] private bool _hasNpcSelection;
    [ObservableProperty] private bool _hasLinkSelection;
    [ObservableProperty] private string _assetsStatus = "";
    [ObservableProperty] private ObservableCollection<SheetItem> _sheetItems = [];
    [ObservableProperty] private SheetItem? _selectedSheetItem;
    [ObservableProperty] private string _mapInfo = "";
    [ObservableProperty] private bool _isMarkingCollision;
    [ObservableProperty] private bool _showFavorites;
    [ObservableProperty] private string _testSprite = "sprite1";
    [ObservableProperty] private PaletteMode _paletteMode;
    [ObservableProperty] private string _spriteFilter = "";
    [ObservableProperty] private IReadOnlyList<SpriteEntry> _gallerySprites = [];
    [ObservableProperty] private string _currentNpcSprite = "sprite1";
    [ObservableProperty] private bool _showHiddenSprites;
    [ObservableProperty] private bool _showSpriteFavorites;
    [ObservableProperty] private LayerItem? _selectedLayerItem;
    /// <summary>
    /// True while an NPC route is being built; the steps live in _pathSteps until PathFinish writes
    /// them or PathCancel drops them.
    /// </summary>
    [ObservableProperty] private bool _isPathEditing;
    [ObservableProperty] private double _pathWaitSeconds = 2.0;
    [ObservableProperty] private string _pathSummary = "";
    /// <summary>
    /// Shown after each added route point; while it is visible PathClick ignores clicks until
    /// PathContinue, PathUndo or PathClear hides it.
    /// </summary>
    [ObservableProperty] private bool _pathPromptVisible;

    /// <summary>
    /// Sprite lists cached by LoadAssets; RefreshGallery, the favourites count and PickTestSprite
    /// read these instead of asking the asset store again.
    /// </summary>
    private IReadOnlyList<SpriteEntry> _npcSprites = [];
    private IReadOnlyList<SpriteEntry> _pokemonSprites = [];
    /// <summary>
    /// Last asset sheet and tile layer used, so leaving sheet 0 or the collision layer returns to
    /// them; the sheet starts at 1 because 0 is never stored here.
    /// </summary>
    private int _lastTileSheet = 1;
    private int _lastTileLayer;

    /// <summary>
    /// Index 0 means no override; the entry at 1 + k names the SheetLayout whose value is k, so
    /// this order has to follow that enum's.
    /// </summary>
    public static readonly string[] SheetRowOrderNames =
        ["Auto", "Back, Right, Front, Left", "Front, Left, Right, Back", "Back, Left, Front, Right", "Front, Left, Back, Right"];

    public AppSettings Settings { get; }
    public AssetStore Assets { get; }
    public MapDocument Document { get; }
    public ObservableCollection<LayerItem> Layers { get; }

    public NpcEditor NpcEditor { get; }
    public LinkEditor LinkEditor { get; }
    public MapSettingsEditor MapSettings { get; }

    /// <summary>Raised when a layer's selected/visible flags change.</summary>
    public event EventHandler? LayersChanged;

    /// <summary>Raised when zoom resets and the view should fit again.</summary>
    public event EventHandler? ViewResetRequested;

    /// <summary>The canvas should scroll so this tile is in view.</summary>
    public event EventHandler<(int X, int Y)>? FocusRequested;

    /// <summary>The map to open at startup, if it still exists.</summary>
    public string? LastOpenFileIfExists =>
        string.IsNullOrEmpty(Settings.LastOpenFile) || !File.Exists(Settings.LastOpenFile) ? null : Settings.LastOpenFile;

    /// <summary>
    /// The order matters: Settings comes before anything that reads it, the document before
    /// MapSettings loads from it, and NpcEditor before the LayoutsChanged handler and LoadAssets
    /// use it. Row-order overrides are restored before the assets load, so the first previews
    /// already use them.
    /// </summary>
    public MainViewModel()
    {
        Settings = AppSettings.Load();
        Assets = new AssetStore();
        // Starts with a blank 50×50 map until a file is opened.
        Document = new MapDocument(new MapData(50, 50));
        Document.Changed += (_, e) => OnDocumentChanged(e);
        Document.HistoryChanged += (_, _) => RefreshHistoryState();

        // One LayerItem per map layer index 0–7; a property change on any of them raises
        // LayersChanged.
        Layers = new ObservableCollection<LayerItem>(Enumerable.Range(0, MapData.LayerCount).Select(i => new LayerItem(i, MapData.LayerNames[i])));
        foreach (var layer in Layers)
            layer.PropertyChanged += (_, _) => LayersChanged?.Invoke(this, EventArgs.Empty);
        Layers[0].IsCurrent = true;
        SelectedLayerItem = Layers[0];

        NpcEditor = new NpcEditor(Assets);
        NpcEditor.PropertyChanged += OnNpcEditorChanged;
        // Restore remembered row orders, and re-render the map whenever an override changes.
        foreach (var (name, order) in Settings.SheetRowOrders)
            if (Enum.TryParse<SheetLayout>(order, out var layout))
                Assets.LayoutOverrides[name] = layout;
        // Both the NPC panel preview and the NPCs drawn on the map depend on the row-order
        // overrides, so both are refreshed.
        Assets.LayoutsChanged += (_, _) =>
        {
            NpcEditor.RefreshPreview();
            Document.NotifyObjectsChanged();   // map NPCs redraw with their new poses
        };
        LinkEditor = new LinkEditor();
        MapSettings = new MapSettingsEditor();
        MapSettings.Load(Document.Map);

        // The backing field defaults to true, so OnShowGridChanged runs, and saves the settings
        // again, only when the stored value is false.
        ShowGrid = Settings.ShowGrid;
        var root = Settings.AssetsPath;
        // A stored assets path is kept only while it still contains tiles/1.png; otherwise
        // AssetStore looks for a default root.
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "tiles", "1.png")))
            root = AssetStore.FindDefaultRoot();
        // Runs last because it fills SheetItems, the sprite lists and the gallery, and refreshes
        // the NpcEditor preview.
        LoadAssets(root);

        RefreshHistoryState();
        UpdateTitle();
    }

    // --- Collision / walkability ------------------------------------------------

    /// <summary>A random appearance for the test character, from the NPC sprites if there are any.</summary>
    public void PickTestSprite()
    {
        // NPC sprites are preferred and Pokémon sprites are the fallback; with neither, TestSprite
        // keeps its value.
        var pool = _npcSprites.Count > 0 ? _npcSprites : _pokemonSprites;
        if (pool.Count > 0)
            TestSprite = pool[Random.Shared.Next(pool.Count)].Key;
    }

    /// <summary>The walkable tile nearest the map's centre, searched in growing squares.</summary>
    public (int X, int Y) FindStartTile()
    {
        // Searches squares of growing radius r around the centre, rows top to bottom and columns
        // left to right, so the first hit at the smallest radius wins. On a 50×50 map the centre
        // is (25, 25) and r = 1 tries (24, 24) first. Coordinates off the map fail IsWalkable
        // through its bounds check.
        var map = Document.Map;
        int cx = map.Width / 2, cy = map.Height / 2;
        for (int r = 0; r < Math.Max(map.Width, map.Height); r++)
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    if (IsWalkable(cx + dx, cy + dy))
                        return (cx + dx, cy + dy);
        // With no walkable tile anywhere, the centre is returned even though it is blocked.
        return (cx, cy);
    }

    /// <summary>A tile the player can step on: no solid or ledge collision tile, no tile tagged as
    /// blocking, and no NPC standing there.</summary>
    public bool IsWalkable(int x, int y) => IsWalkableTerrain(x, y) && Document.Map.NpcAt(x, y) == null;

    /// <summary>Walkability from terrain alone — the collision layer and tile tags.</summary>
    public bool IsWalkableTerrain(int x, int y)
    {
        var map = Document.Map;
        if (!map.InBounds(x, y)) return false;
        // Only layer 7 is read here, and only sheet 0 indices 1 and 5 block; any other collision
        // tile leaves the spot walkable.
        int collision = map.Get(MapData.CollisionLayer, x, y);
        if (!TileId.IsEmpty(collision) && TileId.Sheet(collision) == TileId.CollisionSheet && (TileId.Index(collision) == 1 || TileId.Index(collision) == 5))
            return false;
        // Skipped when nothing is tagged as blocking; otherwise a blocking tile on any of layers
        // 0–6 blocks the spot.
        if (TileTags.HasBlockingTags)
            for (int l = 0; l < MapData.TileLayerCount; l++)
                if (TileTags.Blocks(map.Get(l, x, y))) return false;
        return true;
    }

    /// <summary>
    /// Keys compare case-insensitively here and in the toggles, so "Sprite1" and "sprite1" count as
    /// one entry.
    /// </summary>
    public bool IsSpriteHidden(string key) =>
        Settings.HiddenSprites.Contains(key, StringComparer.OrdinalIgnoreCase);

    public bool IsSpriteFavorite(string key) =>
        Settings.FavoriteSprites.Contains(key, StringComparer.OrdinalIgnoreCase);

    public string SpriteFavoritesTitle
    {
        get
        {
            // Counts favourites only among the current palette's sprites; in Tiles mode the NPC
            // sprites are counted.
            int count = ((PaletteMode == PaletteMode.Pokemon ? _pokemonSprites : _npcSprites)
                ).Count(e => IsSpriteFavorite(e.Key));
            return count > 0 ? $"Favorites ({count})" : "Favorites";
        }
    }

    public void ToggleSpriteFavorite(string key)
    {
        // The match is case-insensitive, so removal deletes the stored spelling rather than the
        // passed key.
        var existing = Settings.FavoriteSprites.FirstOrDefault(h => string.Equals(h, key, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            Settings.FavoriteSprites.Remove(existing);
            StatusText = key + " removed from favorites";
        }
        else
        {
            Settings.FavoriteSprites.Add(key);
            StatusText = key + " added to favorites";
        }
        Settings.Save();
        OnPropertyChanged(nameof(SpriteFavoritesTitle));
        // With the favourites filter on, the gallery's contents change and are rebuilt; otherwise
        // the same list is announced again so that bound views re-read it.
        if (ShowSpriteFavorites)
            RefreshGallery();
        else
            OnPropertyChanged(nameof(GallerySprites));
    }

    /// <summary>Pin a sheet's row order (or clear the pin with <c>null</c>) and remember it.</summary>
    public void SetSpriteRowOrder(string key, SheetLayout? layout)
    {
        // Empty keys are ignored. The override goes to AssetStore for drawing and into
        // Settings.SheetRowOrders as the enum name, which the constructor parses back on the next
        // start.
        if (string.IsNullOrEmpty(key)) return;
        Assets.SetLayoutOverride(key, layout);
        if (layout != null) Settings.SheetRowOrders[key] = layout.Value.ToString();
        else Settings.SheetRowOrders.Remove(key);
        Settings.Save();
        OnPropertyChanged(nameof(SpriteRowOrder));
        // For example, the SheetLayout with value 2 is reported as SheetRowOrderNames[3], "Back,
        // Left, Front, Right".
        StatusText = layout == null
            ? $"Row order of {key}: detected automatically"
            : $"Row order of {key}: {SheetRowOrderNames[1 + (int)layout.Value]}";
    }

    /// <summary>Hide an appearance from the gallery, or show it again.</summary>
    public void ToggleSpriteHidden(string key)
    {
        var existing = Settings.HiddenSprites.FirstOrDefault(h => string.Equals(h, key, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            Settings.HiddenSprites.Remove(existing);
            StatusText = key + " is shown again";
        }
        else
        {
            Settings.HiddenSprites.Add(key);
            StatusText = key + " hidden from the gallery — View ▸ Show hidden sprites to bring it back";
        }
        Settings.Save();
        RefreshGallery();
    }

    /// <summary>
    /// Starts from the current palette's cached list and then applies the hidden filter, the
    /// favourites filter and the text filter in turn. Tiles mode yields an empty gallery.
    /// </summary>
    private void RefreshGallery()
    {
        IEnumerable<SpriteEntry> entries = PaletteMode switch
        {
            PaletteMode.Npcs => _npcSprites,
            PaletteMode.Pokemon => _pokemonSprites,
            _ => Array.Empty<SpriteEntry>()
        };
        // Hidden sprites are dropped unless ShowHiddenSprites is on, and the check is skipped when
        // nothing is hidden.
        if (!ShowHiddenSprites && Settings.HiddenSprites.Count > 0)
            entries = entries.Where(e => !IsSpriteHidden(e.Key));
        if (ShowSpriteFavorites)
            entries = entries.Where(e => IsSpriteFavorite(e.Key));
        // The trimmed filter matches the label or the key as a case-insensitive substring; "  ab "
        // matches any key containing "AB".
        string filter = SpriteFilter?.Trim() ?? "";
        if (filter.Length > 0)
            entries = entries.Where(e => e.Label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                                         e.Key.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // Materialised so the deferred filters run once, against the settings as they are now.
        GallerySprites = entries.ToList();
    }

    /// <summary>A gallery click: the appearance for new NPCs, and for the selected NPC if there is one.</summary>
    public void PickSprite(string key)
    {
        // The appearance for new NPCs changes even when no NPC is selected.
        CurrentNpcSprite = key;
        var npc = NpcEditor.Target;
        // The selected NPC is edited only while it is still on the map and its sprite differs, so
        // repeating a click adds no empty undo step.
        if (HasNpcSelection && npc != null && Document.Map.Npcs.Contains(npc) && npc.Sprite != key)
        {
            var after = npc.Clone();
            after.Sprite = key;
            Document.Execute(new NpcEditCommand(npc, after));
            // Reloads the panel from the NPC after the command, so its fields match the edit.
            NpcEditor.Load(npc);
            StatusText = $"Appearance of NPC #{npc.Id} set to {key}";
            return;
        }
        StatusText = "New NPCs will use " + key;
    }

    /// <summary>
    /// Reacts to edits in the NPC panel: Facing and Sprite changes become undoable commands at
    /// once, while other fields wait for ApplyNpc.
    /// </summary>
    private void OnNpcEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Raised before the guards, so the row-order box follows the sprite even while the panel
        // is loading or nothing is selected.
        if (e.PropertyName == "Sprite")
            OnPropertyChanged(nameof(SpriteRowOrder));
        // The IsLoading check keeps the filling of the panel through Load from turning into edit
        // commands.
        if (NpcEditor.IsLoading || !HasNpcSelection) return;
        var npc = NpcEditor.Target;
        if (npc == null || !Document.Map.Npcs.Contains(npc)) return;
        if (e.PropertyName == "Facing" && npc.Facing != NpcEditor.Facing)
        {
            var after = npc.Clone();
            after.Facing = NpcEditor.Facing;
            Document.Execute(new NpcEditCommand(npc, after));
            return;
        }
        // A blank sprite name is never written to the NPC.
        if (e.PropertyName == "Sprite" && !string.IsNullOrWhiteSpace(NpcEditor.Sprite) && npc.Sprite != NpcEditor.Sprite)
        {
            var after = npc.Clone();
            after.Sprite = NpcEditor.Sprite;
            Document.Execute(new NpcEditCommand(npc, after));
            CurrentNpcSprite = NpcEditor.Sprite;
        }
    }

    /// <summary>The editor's row-order comboboxes, in menu order.</summary>
    public string[] RowOrderNames => SheetRowOrderNames;

    /// <summary>Row order of the appearance being edited — <c>Auto</c>, or one of the four orders.</summary>
    public string SpriteRowOrder
    {
        get
        {
            // A missing sprite reads as the empty key, which has no override and therefore shows
            // "Auto".
            string key = NpcEditor.Sprite ?? "";
            return Assets.LayoutOverrides.TryGetValue(key, out var layout)
                ? SheetRowOrderNames[1 + (int)layout]
                : SheetRowOrderNames[0];
        }
        set
        {
            string key = NpcEditor.Sprite ?? "";
            if (string.IsNullOrEmpty(key)) return;
            // IndexOf returns -1 for text that is not in the list, so both "Auto" (0) and unknown
            // text clear the override; "Front, Left, Back, Right" (4) pins SheetLayout value 3.
            int i = Array.IndexOf(SheetRowOrderNames, value);
            SheetLayout? layout = i > 0 ? (SheetLayout)(i - 1) : null;
            Assets.SetLayoutOverride(key, layout);
            if (layout != null) Settings.SheetRowOrders[key] = layout.Value.ToString();
            else Settings.SheetRowOrders.Remove(key);
            Settings.Save();
            OnPropertyChanged(nameof(SpriteRowOrder));
            StatusText = layout == null
                ? $"Row order of {key}: detected automatically"
                : $"Row order of {key}: {value}";
        }
    }

    /// <summary>Show the gallery that holds the appearance being edited, with that appearance current.</summary>
    [RelayCommand]
    private void PickAppearance()
    {
        // Keys under "follow/" or "sprites/" belong to the Pokémon gallery and all others to the
        // NPC gallery; changing PaletteMode also rebuilds the gallery and may switch the tool.
        string key = NpcEditor.Sprite ?? "";
        PaletteMode = key.StartsWith("follow/", StringComparison.OrdinalIgnoreCase) ||
                      key.StartsWith("sprites/", StringComparison.OrdinalIgnoreCase)
            ? PaletteMode.Pokemon : PaletteMode.Npcs;
        if (!string.IsNullOrEmpty(key))
            CurrentNpcSprite = key;
        // Clearing the filter rebuilds the gallery so the current appearance is listed.
        SpriteFilter = "";
    }

    [RelayCommand]
    private void SelectPaletteMode(string mode)
    {
        // Unknown mode names are ignored.
        if (Enum.TryParse<PaletteMode>(mode, out var m)) PaletteMode = m;
    }

    // --- Bindable state --------------------------------------------------------

    public bool HasClipboard => Clipboard != null;
    public bool HasSelection => Selection != null;
    /// <summary>
    /// A zoom of 1.5625 shows as "156%".
    /// </summary>
    public string ZoomText => $"{Zoom * 100:0}%";

    public string FavoritesTitle => Settings.FavoriteTiles.Count > 0 ? $"Favorites ({Settings.FavoriteTiles.Count})" : "Favorites";
    public IReadOnlyList<FavoriteStamp> Favorites => Settings.FavoriteTiles;
    public event EventHandler? FavoritesChanged;

    /// <summary>Is this stamp pinned (to any layer — duplicates aren't allowed)?</summary>
    public bool IsFavorite(FavoriteStamp f) => Settings.FavoriteTiles.Any(x => x.SameAs(f));

    /// <summary>Pin the picked tile/brush, or un-pin it.</summary>
    public void ToggleFavorite(FavoriteStamp f)
    {
        // A stamp equal by SameAs is removed instead of a second copy being added.
        var existing = Settings.FavoriteTiles.FirstOrDefault(x => x.SameAs(f));
        if (existing != null)
        {
            Settings.FavoriteTiles.Remove(existing);
            StatusText = "Removed from favorites";
        }
        else
        {
            Settings.FavoriteTiles.Add(f);
            // A 3×2 brush reports "3×2 brush added to favorites".
            StatusText = (f.Width == 1 && f.Height == 1 ? "Tile" : $"{f.Width}×{f.Height} brush") + " added to favorites";
        }
        Settings.Save();
        OnPropertyChanged(nameof(FavoritesTitle));
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The tool and palette handlers set each other but settle after one round. Draw sets Tiles,
    /// and Tiles with a non-NPC tool leaves the tool alone; Npc with Tiles sets Npcs, and Npcs with
    /// the NPC tool leaves it alone.
    /// </summary>
    partial void OnCurrentToolChanged(ToolKind value)
    {
        // Every tool switch ends paste mode, which is why Paste switches to Select before it sets
        // IsPasting.
        IsPasting = false;
        // Each palette belongs to the tool that edits it: drawing tools ↔ tiles, NPC tool ↔ NPCs.
        if (value is ToolKind.Draw or ToolKind.Erase or ToolKind.Fill)
        {
            if (PaletteMode != PaletteMode.Tiles) PaletteMode = PaletteMode.Tiles;
        }
        else if (value == ToolKind.Npc && PaletteMode == PaletteMode.Tiles)
            PaletteMode = PaletteMode.Npcs;
        // The status line doubles as the usage hint for the chosen tool.
        StatusText = value switch
        {
            ToolKind.Select => "Select: drag to select tiles · Ctrl+C copy · Ctrl+V paste · Delete clears the current layer in the selection",
            ToolKind.Draw => "Draw: left-click/drag paints the brush · right-click picks the tile under the cursor",
            ToolKind.Erase => "Erase: left-click/drag clears tiles on the current layer",
            ToolKind.Fill => "Fill: left-click flood-fills the connected area on the current layer",
            ToolKind.Npc => "NPC: pick an appearance on the left, click an empty tile to place it · click an NPC to edit · drag to move",
            ToolKind.Link => "Link: click an empty tile to place a map link · click a link to edit it · drag to move",
            _ => ""
        };
    }

    /// <summary>
    /// The layer and sheet handlers keep layer 7 paired with sheet 0. Moving to layer 7 from sheet
    /// 2 sets sheet 0, whose handler sees layer 7 and stops; leaving layer 7 restores
    /// _lastTileSheet, whose handler sees a tile layer and stops.
    /// </summary>
    partial void OnCurrentLayerChanged(int value)
    {
        // Exactly one LayerItem ends up current, and each flag change raises LayersChanged.
        foreach (var layer in Layers)
            layer.IsCurrent = layer.Index == value;
        // Keeps the layer list's selection in step without looping, because its handler writes
        // CurrentLayer only when the index differs.
        if (value >= 0 && value < Layers.Count && SelectedLayerItem != Layers[value])
            SelectedLayerItem = Layers[value];
        // Recorded before the sheet switch, so the collision layer is never remembered as the last
        // tile layer.
        if (value != MapData.CollisionLayer)
            _lastTileLayer = value;
        // The collision layer stamps collision tiles; tile layers stamp assets.
        if (value == MapData.CollisionLayer && CurrentSheet != TileId.CollisionSheet)
            CurrentSheet = TileId.CollisionSheet;
        else if (value != MapData.CollisionLayer && CurrentSheet == TileId.CollisionSheet)
            CurrentSheet = Math.Max(1, _lastTileSheet);
    }

    /// <summary>
    /// Each toggle is saved at once.
    /// </summary>
    partial void OnShowGridChanged(bool value)
    {
        Settings.ShowGrid = value;
        Settings.Save();
    }

    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(ZoomText));

    /// <summary>
    /// Mirrors OnCurrentLayerChanged: sheet 0 moves to layer 7, and any other sheet moves off layer
    /// 7 to _lastTileLayer.
    /// </summary>
    partial void OnCurrentSheetChanged(int value)
    {
        // Recorded before the layer switch below, so returning from collision picks this sheet.
        if (value != TileId.CollisionSheet) _lastTileSheet = value;
        var item = SheetItems.FirstOrDefault(s => s.Sheet == value);
        if (item != null && item != SelectedSheetItem)
            SelectedSheetItem = item;
        // A brush from another sheet is dropped, which is why PickTile sets the sheet before the
        // stamp.
        if (Stamp != null && Stamp.Sheet != value)
            Stamp = null;
        if (value == TileId.CollisionSheet && CurrentLayer != MapData.CollisionLayer)
            CurrentLayer = MapData.CollisionLayer;
        else if (value != TileId.CollisionSheet && CurrentLayer == MapData.CollisionLayer)
            CurrentLayer = _lastTileLayer;
    }

    partial void OnSelectionChanged(TileRect? value) => OnPropertyChanged(nameof(HasSelection));

    partial void OnClipboardChanged(ClipboardBlock? value) => OnPropertyChanged(nameof(HasClipboard));

    /// <summary>
    /// Writes CurrentSheet only when it differs, which stops this handler and the sheet handler
    /// from calling each other again.
    /// </summary>
    partial void OnSelectedSheetItemChanged(SheetItem? value)
    {
        if (value != null && value.Sheet != CurrentSheet)
            CurrentSheet = value.Sheet;
    }

    partial void OnIsMarkingCollisionChanged(bool value)
    {
        StatusText = value
            ? "Marking: click or drag over tiles that must block the player (click a red tile to clear it). Saved to tile-tags.json in the assets folder."
            : "Marking finished";
    }

    /// <summary>
    /// A palette switch rebuilds the gallery and the favourites title, then pairs the tool. Tiles
    /// turns the NPC tool into Draw, while an NPC or Pokémon palette turns Draw, Erase or Fill into
    /// Npc; Select and Link stay with any palette.
    /// </summary>
    partial void OnPaletteModeChanged(PaletteMode value)
    {
        RefreshGallery();
        OnPropertyChanged(nameof(SpriteFavoritesTitle));
        if (value == PaletteMode.Tiles && CurrentTool == ToolKind.Npc)
            CurrentTool = ToolKind.Draw;
        else if (value != PaletteMode.Tiles && CurrentTool is not (ToolKind.Select or ToolKind.Npc or ToolKind.Link))
            CurrentTool = ToolKind.Npc;
    }

    partial void OnSpriteFilterChanged(string value) => RefreshGallery();

    partial void OnShowHiddenSpritesChanged(bool value) => RefreshGallery();

    partial void OnShowSpriteFavoritesChanged(bool value) => RefreshGallery();

    /// <summary>
    /// Writes CurrentLayer only when the index differs, so the layer handler's write back to
    /// SelectedLayerItem ends the exchange.
    /// </summary>
    partial void OnSelectedLayerItemChanged(LayerItem? value)
    {
        if (value != null && value.Index != CurrentLayer)
            CurrentLayer = value.Index;
    }

    // --- Assets ----------------------------------------------------------------

    public void LoadAssets(string path)
    {
        // Only a successful load stores the path in settings and reloads tile tags; after a failed
        // load the previous tags and path stay.
        if (Assets.TryLoad(path))
        {
            Settings.AssetsPath = path;
            Settings.Save();
            AssetsStatus = $"{Assets.SheetCount} tile sheets · {path}";
            TileTags.Load(path);
        }
        else
        {
            AssetsStatus = "No assets folder found — File ▸ Choose Assets Folder… (needs tiles/1.png …)";
        }

        // The sheet list is rebuilt in both cases from SheetCount; with 3 sheets it reads Sheet 1,
        // Sheet 2, Sheet 3, then Collision for sheet 0.
        var items = new ObservableCollection<SheetItem>();
        for (int i = 1; i <= Assets.SheetCount; i++) items.Add(new SheetItem(i, $"Sheet {i}"));
        items.Add(new SheetItem(TileId.CollisionSheet, "Collision"));
        SheetItems = items;
        // Keeps the current sheet when it is still listed, otherwise selects the first entry,
        // which then sets CurrentSheet through its handler.
        SelectedSheetItem = items.FirstOrDefault(s => s.Sheet == CurrentSheet) ?? items.FirstOrDefault();

        _npcSprites = Assets.ListNpcSprites();
        _pokemonSprites = Assets.ListPokemonSprites();
        // The new-NPC appearance falls back to the first NPC sprite only when the current one is
        // in neither list; without NPC sprites it is kept.
        if (_npcSprites.Count > 0 && !_npcSprites.Any(e => e.Key == CurrentNpcSprite) &&
            !_pokemonSprites.Any(e => e.Key == CurrentNpcSprite))
            CurrentNpcSprite = _npcSprites[0].Key;
        RefreshGallery();
        NpcEditor.RefreshPreview();
    }

    // --- Map I/O ---------------------------------------------------------------

    private void OnDocumentChanged(MapChangedEventArgs e)
    {
        // Whole-map changes reload the settings panel and shrink the selection to the new bounds.
        if (e.IsEverything)
        {
            MapSettings.Load(Document.Map);
            if (Selection is { } sel)
                Selection = sel.Clamp(Document.Map.Width, Document.Map.Height);
        }
        // An undo or redo can remove the selected NPC or link, so their panels are cleared once
        // the target is no longer on the map.
        if (HasNpcSelection && (NpcEditor.Target == null || !Document.Map.Npcs.Contains(NpcEditor.Target)))
            ClearNpcSelection();
        if (HasLinkSelection && (LinkEditor.Target == null || !Document.Map.Links.Contains(LinkEditor.Target)))
            ClearLinkSelection();
        UpdateTitle();
    }

    /// <summary>
    /// Copies the document's history state into bindable properties; NotifyCanExecuteChanged makes
    /// the Undo and Redo commands read CanUndo and CanRedo again.
    /// </summary>
    private void RefreshHistoryState()
    {
        CanUndo = Document.CanUndo;
        CanRedo = Document.CanRedo;
        UndoText = Document.UndoLabel is { } u ? "Undo " + u : "Undo";
        RedoText = Document.RedoLabel is { } r ? "Redo " + r : "Redo";
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        UpdateTitle();
    }

    /// <summary>
    /// For example, unsaved edits to a new map named N give the title "*Untitled — N — PRO Editor".
    /// </summary>
    private void UpdateTitle()
    {
        var map = Document.Map;
        string file = Document.FilePath == null ? "Untitled" : Path.GetFileName(Document.FilePath);
        Title = $"{(Document.IsDirty ? "*" : "")}{file} — {map.Name} — PRO Editor";
        MapInfo = $"{map.Width}×{map.Height} · {map.Npcs.Count} NPCs · {map.Links.Count} links";
    }

    /// <summary>
    /// Builds a blank map of the given size and runs the same reset as opening a file.
    /// </summary>
    public void NewMap(int width, int height)
    {
        Document.ReplaceMap(new MapData(width, height));
        Settings.LastOpenFile = null; // a fresh map isn't the one to resume next time
        Settings.Save();
        AfterMapLoaded();
    }

    public void OpenMap(string path)
    {
        // Loading comes first, so if MapIO.Load throws, the document and settings stay unchanged
        // and the exception reaches the caller.
        var map = MapIO.Load(path);
        Document.ReplaceMap(map, path);
        Settings.LastDirectory = Path.GetDirectoryName(path);
        Settings.LastOpenFile = path;
        Settings.AddRecent(path);
        Settings.Save();
        AfterMapLoaded();
        StatusText = "Opened " + Path.GetFileName(path);
    }

    public void OpenMapFromAutosave(string path)
    {
        // The map is read from the autosave file but registered under the real path, so the next
        // save writes the real file and removes the autosave; LastOpenFile is not changed here.
        var map = MapIO.Load(AutosavePath(path));
        Document.ReplaceMap(map, path);
        Document.MarkDirty(); // the autosave only exists while there are unsaved changes
        Settings.LastDirectory = Path.GetDirectoryName(path);
        Settings.AddRecent(path);
        Settings.Save();
        AfterMapLoaded();
        StatusText = "Recovered autosave of " + Path.GetFileName(path) + " — save to keep it";
    }

    /// <summary>
    /// Resets the view state tied to the old map: the selection, paste mode, the NPC and link
    /// selections (which also end route editing), the settings panel and the zoom fit.
    /// </summary>
    private void AfterMapLoaded()
    {
        Selection = null;
        IsPasting = false;
        ClearNpcSelection();
        ClearLinkSelection();
        MapSettings.Load(Document.Map);
        ViewResetRequested?.Invoke(this, EventArgs.Empty);
        UpdateTitle();
    }

    public void SaveMap(string path)
    {
        // Closes any stroke in progress, so the saved map and the undo history both include it.
        Document.EndStroke();
        // If saving throws, the path, the saved flag and the settings stay as they were.
        MapIO.Save(Document.Map, path);
        Document.FilePath = path;
        Document.MarkSaved();
        Settings.LastDirectory = Path.GetDirectoryName(path);
        Settings.LastOpenFile = path;
        Settings.AddRecent(path);
        Settings.Save();
        // The autosave is removed only after a successful save.
        TryDeleteAutosave(path);
        UpdateTitle();
        StatusText = "Saved " + Path.GetFileName(path);
    }

    /// <summary>
    /// "town.map" becomes "town.map.autosave" in the same folder.
    /// </summary>
    public static string AutosavePath(string mapPath) => mapPath + ".autosave";

    /// <summary>Timer tick: while there are unsaved changes and the map has a file, park the edits
    /// beside it.</summary>
    public void Autosave()
    {
        // Untitled maps and maps without unsaved changes are skipped, and a failure only shows in
        // the status line.
        if (!Document.IsDirty || Document.FilePath is not { } path) return;
        try
        {
            MapIO.Save(Document.Map, AutosavePath(path));
            StatusText = $"Autosaved at {DateTime.Now:HH:mm}";
        }
        catch (Exception ex)
        {
            StatusText = "Autosave failed: " + ex.Message;
        }
    }

    private static void TryDeleteAutosave(string path)
    {
        try
        {
            string p = AutosavePath(path);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { /* a leftover autosave only offers a recovery that still works */ }
    }

    // --- Commands --------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Document.Undo();

    /// <summary>
    /// CanExecute reads CanRedo here and CanUndo for Undo; RefreshHistoryState updates both before
    /// it notifies the commands.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Document.Redo();

    /// <summary>
    /// Tool names arrive as strings from the view, and names that are not ToolKind members are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void SelectTool(string? tool)
    {
        if (Enum.TryParse<ToolKind>(tool, out var t)) CurrentTool = t;
    }

    [RelayCommand]
    private void SelectLayer(object? index)
    {
        if (TryLayerIndex(index, out int layer))
            CurrentLayer = layer;
    }

    /// <summary>
    /// Indices outside 0–7 are ignored by TryLayerIndex.
    /// </summary>
    [RelayCommand]
    private void ToggleLayerVisibility(object? index)
    {
        if (TryLayerIndex(index, out int layer))
            Layers[layer].IsVisible = !Layers[layer].IsVisible;
    }

    /// <summary>Buttons pass their layer's index as a string; direct callers may pass an int.</summary>
    private static bool TryLayerIndex(object? value, out int index)
    {
        // Examples: 3 or "3" gives 3 and true; "8", "x" or null give false.
        index = -1;
        if (value is int i)
            index = i;
        else if (value is not null && int.TryParse(value.ToString(), out int parsed))
            index = parsed;
        return index >= 0 && index < MapData.LayerCount;
    }

    [RelayCommand]
    private void ToggleGrid() => ShowGrid = !ShowGrid;

    /// <summary>
    /// Each step multiplies by 1.25 up to 8×: 1 → 1.25 → 1.5625; ZoomOut divides down to a floor of
    /// 0.125.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(8.0, Zoom * 1.25);

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(0.125, Zoom / 1.25);

    [RelayCommand]
    private void ZoomReset()
    {
        Zoom = 1.0;
        ViewResetRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ShiftMap(string? direction)
    {
        // Unrecognised or null directions map to (0, 0) and return before the ! on direction is
        // reached.
        var (dx, dy) = direction switch
        {
            "Up" => (0, -1), "Down" => (0, 1), "Left" => (-1, 0), "Right" => (1, 0), _ => (0, 0)
        };
        if (dx == 0 && dy == 0) return;
        Document.EndStroke();
        // The map before the shift and the shifted result go into one GeometryCommand, so undo
        // restores the whole map in one step.
        var before = Document.Map.Clone();
        Document.Execute(new GeometryCommand("Shift " + direction, before, Document.Map.Shifted(dx, dy)));
        StatusText = "Shifted map " + direction!.ToLowerInvariant();
    }

    [RelayCommand]
    private void ResizeMap()
    {
        // Each side is clamped to 1–1000, so 0 × 2000 becomes 1 × 1000; an unchanged size adds no
        // history entry.
        int width = Math.Clamp(MapSettings.Width, 1, 1000), height = Math.Clamp(MapSettings.Height, 1, 1000);
        if (width == Document.Map.Width && height == Document.Map.Height) return;
        Document.EndStroke();
        var before = Document.Map.Clone();
        Document.Execute(new GeometryCommand("Resize", before, Document.Map.Resized(width, height)));
        StatusText = $"Resized map to {width}×{height}";
    }

    /// <summary>The full map check: findings for the Check map panel, each one clickable to the tile.</summary>
    public IReadOnlyList<MapIssue> RunMapCheck()
    {
        Document.EndStroke();
        // IsWalkable is passed in, so tiles occupied by NPCs count as blocked during the check.
        var issues = new MapChecker(Document.Map, Assets, TileTags, IsWalkable).Run();
        StatusText = issues.Count == 0 ? "Map check: no findings" : $"Map check: {issues.Count} finding{(issues.Count == 1 ? "" : "s")}";
        return issues;
    }

    /// <summary>Tag every tile under a rectangle with a category. A <c>null</c> category removes the tag.</summary>
    public void TagTiles(int sheet, int col, int row, int w, int h, TileCategory? category)
    {
        // Ids run row by row over the rectangle; a 2×3 area at column 4, row 0 gives six ids,
        // starting with column 4, row 0 and then column 5, row 0.
        var ids = new List<int>();
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
                ids.Add(TileId.Make(sheet, col + c, row + r));
        TileTags.Set(ids, category);
        StatusText = category is { } cat
            ? $"Tagged {ids.Count} tile{(ids.Count == 1 ? "" : "s")} as {TileCategoryInfo.Label(cat)}"
            : $"Cleared tags on {ids.Count} tile{(ids.Count == 1 ? "" : "s")}";
    }

    /// <summary>Highlight a tile area and ask the canvas to scroll to it.</summary>
    public void FocusTile(int x, int y, int w = 1, int h = 1)
    {
        // Zero or negative sizes count as 1, and the canvas is asked to centre on the middle tile:
        // x=10, y=4, w=3, h=2 focuses (11, 5).
        Highlight = new TileRect(x, y, Math.Max(1, w), Math.Max(1, h));
        FocusRequested?.Invoke(this, (x + Math.Max(1, w) / 2, y + Math.Max(1, h) / 2));
    }

    public void ClearHighlight() => Highlight = null;

    /// <summary>Paint a solid collision tile wherever a tile tagged as blocking sits and the collision
    /// layer is still empty.</summary>
    [RelayCommand]
    private void GenerateCollision()
    {
        if (!TileTags.HasBlockingTags)
        {
            StatusText = "No tiles are tagged as blocking yet — right-click tiles in the strip ▸ Tag as…";
            return;
        }
        Document.EndStroke();
        var map = Document.Map;
        var paint = new PaintCommand("Generate collision");
        // Sheet 0 index 1 is one of the two collision ids that IsWalkableTerrain treats as
        // blocking.
        int solid = TileId.Make(TileId.CollisionSheet, 1);
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                if (!TileId.IsEmpty(map.Get(MapData.CollisionLayer, x, y))) continue; // already marked
                bool blocked = false;
                // Layers 0–6 are checked, and the loop stops at the first blocking tile.
                for (int l = 0; l < MapData.TileLayerCount && !blocked; l++)
                    blocked = TileTags.Blocks(map.Get(l, x, y));
                if (blocked)
                    paint.Apply(map, MapData.CollisionLayer, x, y, solid);
            }
        if (paint.IsEmpty)
        {
            StatusText = "Collision is already complete for every tagged tile";
            return;
        }
        int count = paint.Changes.Count;
        paint.Undo(map); // Execute re-applies: the command must start from the pre-state
        Document.Execute(paint);
        StatusText = $"Painted {count} collision block{(count == 1 ? "" : "s")} under tagged tiles (Ctrl+Z undoes)";
    }

    [RelayCommand]
    private void ApplyMapSettings()
    {
        // The panel is compared with the map as record snapshots, and only a difference produces a
        // history entry.
        var before = SettingsCommand.Snapshot.Of(Document.Map);
        var after = new SettingsCommand.Snapshot(MapSettings.Name, MapSettings.Weather, MapSettings.Region,
            MapSettings.Outside, MapSettings.CanMount, MapSettings.Encounters, MapSettings.AboveLayerIndex);
        if (before == after) return;
        Document.Execute(new SettingsCommand(before, after));
        StatusText = "Map settings applied";
    }

    [RelayCommand]
    private void Copy()
    {
        if (Selection is not { } sel) return;
        var map = Document.Map;
        // Clamped to the map, so a selection hanging off the edge copies only its part on the map.
        sel = sel.Clamp(map.Width, map.Height);
        var block = new ClipboardBlock(sel.Width, sel.Height);
        // All 8 layers are stored row-major: tile (x, y) of the block sits at index y × width + x,
        // so (1, 2) in a 3-wide block is index 7.
        for (int l = 0; l < MapData.LayerCount; l++)
            for (int y = 0; y < sel.Height; y++)
                for (int x = 0; x < sel.Width; x++)
                    block.Layers[l][y * sel.Width + x] = map.Get(l, sel.X + x, sel.Y + y);
        Clipboard = block;
        StatusText = $"Copied {sel.Width}×{sel.Height} tiles (all layers)";
    }

    [RelayCommand]
    private void Paste()
    {
        if (Clipboard == null) return;
        // The tool switches first because any tool change clears IsPasting; after that, clicks
        // reach PasteAt until Cancel ends the mode.
        CurrentTool = ToolKind.Select;
        IsPasting = true;
        StatusText = "Paste: click to stamp the copied block · Esc to finish";
    }

    /// <summary>Stamp the pasted block with its top-left at (x, y) tile coordinates.</summary>
    public void PasteAt(int x, int y)
    {
        // Empty ids in the block are skipped, so a paste never clears tiles beneath it on any
        // layer.
        if (Clipboard == null) return;
        var paint = new PaintCommand("Paste");
        for (int l = 0; l < MapData.LayerCount; l++)
            for (int by = 0; by < Clipboard.Height; by++)
                for (int bx = 0; bx < Clipboard.Width; bx++)
                {
                    int id = Clipboard.Layers[l][by * Clipboard.Width + bx];
                    if (!TileId.IsEmpty(id))
                        paint.Apply(Document.Map, l, x + bx, y + by, id);
                }
        // A block holding only empty ids adds no history entry.
        if (!paint.IsEmpty)
        {
            paint.Undo(Document.Map);
            Document.Execute(paint);
        }
    }

    [RelayCommand]
    private void DeleteSelection()
    {
        // Only the current layer is cleared, with -1, the same value EraseAt writes.
        if (Selection is not { } sel) return;
        var paint = new PaintCommand("Clear");
        for (int y = sel.Y; y < sel.Bottom; y++)
            for (int x = sel.X; x < sel.Right; x++)
                paint.Apply(Document.Map, CurrentLayer, x, y, TileId.Empty);
        if (!paint.IsEmpty)
        {
            paint.Undo(Document.Map);
            Document.Execute(paint);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Esc undoes one level at a time: highlight first, then paste mode, route editing, the
        // selection, and last the NPC and link selections.
        if (Highlight != null)
        {
            Highlight = null;
            return;
        }
        if (IsPasting)
        {
            IsPasting = false;
            StatusText = "Paste finished";
        }
        else if (IsPathEditing)
        {
            PathCancel();
        }
        else if (Selection != null)
        {
            Selection = null;
        }
        else
        {
            ClearNpcSelection();
            ClearLinkSelection();
        }
    }

    public void BeginStroke(string label) => Document.BeginStroke(label);

    public void EndStroke() => Document.EndStroke();

    /// <summary>
    /// Called between BeginStroke and EndStroke; the stamp goes down with its top-left on (x, y),
    /// each cell through StrokeSet into the open stroke.
    /// </summary>
    public void PaintAt(int x, int y)
    {
        if (Stamp is not { } stamp) return;
        for (int dy = 0; dy < stamp.Height; dy++)
            for (int dx = 0; dx < stamp.Width; dx++)
                Document.StrokeSet(CurrentLayer, x + dx, y + dy, stamp[dx, dy]);
    }

    /// <summary>
    /// Without a brush, a single tile is erased.
    /// </summary>
    public void EraseAt(int x, int y)
    {
        // Clears the whole stamp footprint.
        int w = Stamp?.Width ?? 1, h = Stamp?.Height ?? 1;
        for (int dy = 0; dy < h; dy++)
            for (int dx = 0; dx < w; dx++)
                Document.StrokeSet(CurrentLayer, x + dx, y + dy, TileId.Empty);
    }

    public void FillAt(int x, int y)
    {
        // With a larger brush, the fill repeats it as a pattern anchored at the clicked tile.
        var map = Document.Map;
        if (Stamp is not { } stamp || !map.InBounds(x, y)) return;
        int layer = CurrentLayer;
        int target = map.Get(layer, x, y);
        int rectW = stamp.Width, rectH = stamp.Height;
        // A 1×1 fill onto a tile that already holds the brush's id would change nothing, so it
        // returns; a patterned fill still runs because the pattern can differ from the target.
        bool patterned = rectW > 1 || rectH > 1;
        if (target == stamp[0, 0] && !patterned) return;

        var paint = new PaintCommand("Fill");
        // Marks each tile once; where a pattern cell equals the target the tile still matches
        // after painting, and without this mark the fill would keep revisiting it.
        var visited = new bool[map.Width * map.Height];
        var stack = new Stack<(int X, int Y)>();
        void Push(int px, int py) => stack.Push((px, py));
        Push(x, y);
        while (stack.Count > 0)
        {
            var (cx, cy) = stack.Pop();
            if (!map.InBounds(cx, cy) || visited[cy * map.Width + cx])
                continue;
            // Compared against the live map, which already holds the tiles written earlier in this
            // fill.
            if (map.Get(layer, cx, cy) != target)
                continue;
            visited[cy * map.Width + cx] = true;
            // The double modulo keeps offsets left of or above the click positive: with rectW 3,
            // cx − x = −1 gives (−1 + 3) % 3 = 2, so that tile takes brush column 2.
            int column = ((cx - x) % rectW + rectW) % rectW;
            int rowOffset = ((cy - y) % rectH + rectH) % rectH;
            paint.Apply(map, layer, cx, cy, stamp[column, rowOffset]);
            Push(cx + 1, cy);
            Push(cx - 1, cy);
            Push(cx, cy + 1);
            Push(cx, cy - 1);
        }
        if (!paint.IsEmpty)
        {
            paint.Undo(map);
            Document.Execute(paint);
        }
    }

    /// <summary>
    /// Uses the current layer's tile, otherwise the topmost visible non-empty layer from 7 down,
    /// and switches to that layer.
    /// </summary>
    public void PickTile(int x, int y)
    {
        var map = Document.Map;
        if (!map.InBounds(x, y)) return;
        int id = map.Get(CurrentLayer, x, y);
        if (TileId.IsEmpty(id))
            for (int l = MapData.LayerCount - 1; l >= 0; l--)
                if (Layers[l].IsVisible && !TileId.IsEmpty(map.Get(l, x, y)))
                {
                    id = map.Get(l, x, y);
                    CurrentLayer = l;
                    break;
                }
        if (TileId.IsEmpty(id)) return;
        // The sheet is set before Stamp, since a sheet change clears a stamp from another sheet.
        CurrentSheet = TileId.Sheet(id);
        Stamp = TileStamp.FromId(id);
        StatusText = $"Picked sheet {TileId.Sheet(id)} tile {TileId.Index(id)}";
    }

    public void HoverTile(int x, int y)
    {
        var map = Document.Map;
        if (!map.InBounds(x, y))
        {
            CursorText = "";
            return;
        }
        // Shows only the current layer's tile.
        int id = map.Get(CurrentLayer, x, y);
        CursorText = TileId.IsEmpty(id)
            ? $"({x}, {y})"
            : $"({x}, {y})  sheet {TileId.Sheet(id)} #{TileId.Index(id)}";
    }

    // --- NPCs and map links ----------------------------------------------------

    private readonly List<PathStep> _pathSteps = new();
    /// <summary>Tiles spanned by the route being built, plus wait markers — empty outside path editing.</summary>
    public IReadOnlyList<(int X, int Y, double Wait)> PathPoints { get; private set; } = [];

    /// <summary>The NPC whose route is being edited (on the map and in the NPC panel).</summary>
    public Npc? PathNpc => IsPathEditing ? NpcEditor.Target : null;

    /// <summary>Raised whenever the in-progress route changes.</summary>
    public event EventHandler? PathChanged;

    /// <summary>
    /// PathPoints expands the steps from the NPC's present tile, so the first point is the start
    /// and the tile count is one less than the number of points; with no target the route is empty.
    /// </summary>
    private void RefreshPath()
    {
        var npc = NpcEditor.Target;
        PathPoints = npc == null ? [] : NpcPath.Expand(npc.X, npc.Y, _pathSteps);
        int steps = Math.Max(0, PathPoints.Count - 1);
        // All wait steps are summed for the summary.
        double waits = _pathSteps.Where(s => s.IsWait).Sum(s => s.Wait);
        PathSummary = steps == 0 ? "No steps yet — click a tile to walk there"
            : $"{steps} tile{(steps == 1 ? "" : "s")}" + (waits > 0 ? $", waits {waits:0.##} s in total" : "");
        PathChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void BeginPathEdit()
    {
        // Starts from the route as it stands in the NPC panel.
        var npc = NpcEditor.Target;
        if (npc == null || !Document.Map.Npcs.Contains(npc)) return;
        _pathSteps.Clear();
        _pathSteps.AddRange(NpcPath.Parse(NpcEditor.Path));
        PathPromptVisible = false;
        IsPathEditing = true;
        RefreshPath();
        StatusText = "Route: click the tiles the NPC should walk to (in order) · W or \"Add wait here\" to pause there · right-click undoes a step · Enter/Done applies · Esc cancels";
    }

    /// <summary>Left click on the map during path editing: walk there from the last point.</summary>
    public void PathClick(int x, int y)
    {
        // Ignored while the prompt is showing, before the route has a start point, or off the map.
        if (!IsPathEditing || PathPromptVisible || PathPoints.Count == 0 || !Document.Map.InBounds(x, y)) return;
        var last = PathPoints[^1];
        // Clicking the tile the route already ends on adds a wait there instead of a zero-length
        // walk.
        if (last.X == x && last.Y == y)
        {
            PathAddWait();
            return;
        }
        _pathSteps.AddRange(NpcPath.StepsBetween(last.X, last.Y, x, y));
        // Normalise the steps by formatting and parsing them again.
        var merged = NpcPath.Parse(NpcPath.Format(_pathSteps));
        _pathSteps.Clear();
        _pathSteps.AddRange(merged);
        RefreshPath();
        // The prompt blocks further map clicks until the user continues, undoes or clears.
        PathPromptVisible = true;
        StatusText = $"Point added at ({x}, {y}) — add another point, wait here, or Done";
    }

    [RelayCommand]
    private void PathContinue()
    {
        if (!IsPathEditing) return;
        PathPromptVisible = false;
        StatusText = "Click the next tile the NPC should walk to";
    }

    [RelayCommand]
    private void PathAddWait()
    {
        if (!IsPathEditing) return;
        // At least 0.1 s; waits in a row merge, so a 2 s wait added after a 2 s wait becomes one 4
        // s wait.
        double seconds = Math.Max(0.1, PathWaitSeconds);
        if (_pathSteps.Count > 0 && _pathSteps[^1].IsWait)
            _pathSteps[^1] = PathStep.WaitFor(_pathSteps[^1].Wait + seconds);
        else
            _pathSteps.Add(PathStep.WaitFor(seconds));
        RefreshPath();
        var last = PathPoints[^1];
        StatusText = $"Wait {last.Wait:0.##} s at ({last.X}, {last.Y})";
    }

    [RelayCommand]
    private void PathUndo()
    {
        // Removes the last entry of the step list, which can be a merged wait or a walk covering
        // several tiles.
        if (!IsPathEditing || _pathSteps.Count == 0) return;
        _pathSteps.RemoveAt(_pathSteps.Count - 1);
        PathPromptVisible = false;
        RefreshPath();
    }

    [RelayCommand]
    private void PathClear()
    {
        if (!IsPathEditing) return;
        _pathSteps.Clear();
        PathPromptVisible = false;
        RefreshPath();
    }

    [RelayCommand]
    private void PathFinish()
    {
        if (!IsPathEditing) return;
        var npc = NpcEditor.Target;
        // An empty step list gives the empty value that the status reports as no route.
        string value = NpcPath.Format(_pathSteps);
        IsPathEditing = false;
        PathPromptVisible = false;
        // Only a changed route on an NPC still on the map becomes an undoable edit.
        if (npc != null && Document.Map.Npcs.Contains(npc) && npc.Path != value)
        {
            var after = npc.Clone();
            after.Path = value;
            Document.Execute(new NpcEditCommand(npc, after));
            NpcEditor.Load(npc);
            StatusText = string.IsNullOrEmpty(value) ? $"NPC #{npc.Id} no longer walks a route" : $"Route of NPC #{npc.Id} saved: {value}";
        }
        else StatusText = "Route unchanged";
        PathPoints = [];
        PathChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void PathCancel()
    {
        // The working steps are left as they are; BeginPathEdit clears them the next time, and the
        // NPC keeps its stored route.
        if (!IsPathEditing) return;
        IsPathEditing = false;
        PathPromptVisible = false;
        PathPoints = [];
        PathChanged?.Invoke(this, EventArgs.Empty);
        StatusText = "Route editing cancelled";
    }

    /// <summary>Left click with the NPC tool: select an NPC under the cursor, otherwise place a new
    /// one with the remembered appearance and the next free ID.</summary>
    public void NpcToolClick(int x, int y)
    {
        var map = Document.Map;
        if (!map.InBounds(x, y)) return;
        // An NPC already on the tile is selected instead of a second one being placed on top.
        if (map.NpcAt(x, y) is { } existing)
        {
            SelectNpc(existing);
            return;
        }
        // CurrentNpcSprite decides the appearance, so the last gallery pick applies.
        var npc = new Npc { Id = map.NextNpcId(), X = x, Y = y, Name = "New NPC", Sprite = CurrentNpcSprite };
        Document.Execute(new NpcAddCommand(npc));
        SelectNpc(npc);
        StatusText = $"Placed NPC #{npc.Id} at ({x}, {y})";
    }

    public void SelectNpc(Npc npc)
    {
        // Selecting a different NPC abandons the route being edited; selecting the same one again
        // keeps it.
        if (IsPathEditing && NpcEditor.Target != npc)
            PathCancel();
        // NPC and link selections exclude each other; SelectLink clears the NPC selection in the
        // same way.
        ClearLinkSelection();
        NpcEditor.Load(npc);
        HasNpcSelection = true;
        if (!string.IsNullOrEmpty(npc.Sprite)) CurrentNpcSprite = npc.Sprite;
    }

    public void ClearNpcSelection()
    {
        if (!HasNpcSelection) return;
        if (IsPathEditing) PathCancel();
        // Loading an empty Npc blanks the panel.
        NpcEditor.Load(new Npc());
        HasNpcSelection = false;
    }

    /// <summary>Drag in NPC mode: moves an NPC to a tile.</summary>
    public void MoveNpc(Npc npc, int x, int y)
    {
        if (!Document.Map.InBounds(x, y) || (npc.X == x && npc.Y == y)) return;
        var after = npc.Clone();
        after.X = x;
        after.Y = y;
        Document.Execute(new NpcEditCommand(npc, after));
        // The route preview starts at the NPC's tile, so it is rebuilt after a move during route
        // editing.
        if (NpcEditor.Target == npc)
        {
            NpcEditor.Load(npc);
            if (IsPathEditing) RefreshPath();
        }
    }

    [RelayCommand]
    private void ApplyNpc()
    {
        var npc = NpcEditor.Target;
        if (npc == null || !Document.Map.Npcs.Contains(npc)) return;
        // Takes every field from the panel at once, including Facing and Sprite, which panel
        // changes may already have committed.
        var after = NpcEditor.ToNpc();
        Document.Execute(new NpcEditCommand(npc, after));
        StatusText = $"Saved NPC #{after.Id} {after.Name}";
    }

    [RelayCommand]
    private void DeleteNpc()
    {
        var npc = NpcEditor.Target;
        if (npc == null || !Document.Map.Npcs.Contains(npc)) return;
        Document.Execute(new NpcRemoveCommand(npc));
        ClearNpcSelection();
        StatusText = "NPC deleted";
    }

    /// <summary>Left click with the Link tool: select the link under the cursor, otherwise place a
    /// new one there.</summary>
    public void LinkToolClick(int x, int y)
    {
        // Clicks off the map are ignored.
        var map = Document.Map;
        if (!map.InBounds(x, y)) return;
        if (map.LinkAt(x, y) is { } existing)
        {
            SelectLink(existing);
            return;
        }
        // A new link starts with only its position set; the panel fills the rest.
        var link = new MapLink { X = x, Y = y };
        Document.Execute(new LinkAddCommand(link));
        SelectLink(link);
        StatusText = $"Placed link at ({x}, {y})";
    }

    public void SelectLink(MapLink link)
    {
        ClearNpcSelection();
        LinkEditor.Load(link);
        HasLinkSelection = true;
    }

    public void ClearLinkSelection()
    {
        if (!HasLinkSelection) return;
        // A blank MapLink empties the link panel.
        LinkEditor.Load(new MapLink());
        HasLinkSelection = false;
    }

    /// <summary>Drag in Link mode: moves a link to a tile.</summary>
    public void MoveLink(MapLink link, int x, int y)
    {
        if (!Document.Map.InBounds(x, y) || (link.X == x && link.Y == y)) return;
        var after = link.Clone();
        after.X = x;
        after.Y = y;
        Document.Execute(new LinkEditCommand(link, after));
        // The panel is reloaded only when the moved link is the one it shows.
        if (LinkEditor.Target == link)
            LinkEditor.Load(link);
    }

    [RelayCommand]
    private void ApplyLink()
    {
        var link = LinkEditor.Target;
        if (link == null || !Document.Map.Links.Contains(link)) return;
        Document.Execute(new LinkEditCommand(link, LinkEditor.ToLink()));
        StatusText = "Link saved";
    }

    [RelayCommand]
    private void DeleteLink()
    {
        var link = LinkEditor.Target;
        if (link == null || !Document.Map.Links.Contains(link)) return;
        Document.Execute(new LinkRemoveCommand(link));
        ClearLinkSelection();
        StatusText = "Link deleted";
    }

    /// <summary>
    /// One entry of the sheet picker; ToString returns the label the combo box shows.
    /// </summary>
    public sealed record SheetItem(int Sheet, string Label)
    {
        public override string ToString() => Label;
    }
}
