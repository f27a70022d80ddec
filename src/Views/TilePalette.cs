/*
 * The strip left of the map. In Tiles mode it draws every loaded sheet (1..n, then Collision as
 * sheet 0) at 32 px a tile under a header card, each only as tall as its used rows, and turns a
 * click or drag into the view model's brush (CurrentSheet, then Stamp). A right-click tags the
 * brush's tiles or pins it as a favorite; while IsMarkingCollision a click or drag tags tiles as
 * blocking (tinted red), and a click on a blocking tile clears it. With ShowFavorites it lists
 * the pinned stamps instead. In the NPC and Pokémon modes it draws the sprite gallery: a click
 * picks the appearance, a right-click toggles favorite or hidden and sets the row order. The
 * layout is worked out in MeasureOverride and read back by Render and the hit tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.Rendering;
using SelmeRex.Services;
using SelmeRex.ViewModels;

namespace SelmeRex.Views;

/// <summary>
/// The layout lists (_sheets, _favorites) are rebuilt only in MeasureOverride and then read by
/// Render, TileAt and the drag code, so anything that changes a section's size must call
/// InvalidateMeasure and not just InvalidateVisual.
/// </summary>
public sealed class TilePalette : Control
{
    /// <summary>
    /// Used both as a tile's pixel size inside a sheet bitmap and as its on-screen cell size, so
    /// sheets and favorites are drawn unscaled.
    /// </summary>
    private const int Tile = TileId.TileSize;
    /// <summary>
    /// Each sheet section is HeaderHeight of header above its first tile row and Gap below its
    /// last; favorites are inset by Gap from the left and from the one above.
    /// </summary>
    private const double HeaderHeight = 22, Gap = 8;
    private const int GalleryColumns = 4;
    /// <summary>
    /// A gallery cell is deflated by 2 px on each side to 68×84 before drawing, leaving room for a
    /// 64-px thumbnail square with the label under it.
    /// </summary>
    private const double CellWidth = 72, CellHeight = 88, ThumbSize = 64;

    /// <summary>
    /// Alpha 110 keeps the tile visible under the red tint that marks blocking tiles while
    /// IsMarkingCollision is on.
    /// </summary>
    private static readonly IBrush BlockingBrush = new SolidColorBrush(Color.FromArgb(110, 255, 0, 0));
    private static readonly IPen MarkPen = new Pen(Brushes.Red, 2);

    /// <summary>
    /// Set only by Attach; while it is null the control measures to zero, paints just the
    /// background and ignores input.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>Tiles mode: each shown sheet with the y of its first tile row.</summary>
    private readonly List<(int Sheet, double Top, int Cols, int Rows)> _sheets = new();
    /// <summary>
    /// Favorite boxes in control coordinates; filled only when Tiles mode shows favorites, and
    /// hit-tested by containment.
    /// </summary>
    private readonly List<(Rect Box, FavoriteStamp Stamp)> _favorites = new();
    /// <summary>
    /// Keyed by sprite key; a null result is cached too, so a sprite with no thumbnail is not
    /// retried until OnReloaded clears the cache.
    /// </summary>
    private readonly Dictionary<string, IImage?> _thumbs = new();
    /// <summary>The tile a left drag started on, and the tile it is over now.</summary>
    private (int Sheet, int Col, int Row)? _dragStart;
    /// <summary>
    /// Only meaningful while _dragStart has a value; OnPointerMoved keeps it inside the start
    /// sheet's columns and used rows.
    /// </summary>
    private (int Col, int Row) _dragEnd;
    /// <summary>Marking mode: the press fell on a tile that already blocks.</summary>
    private bool _pressedBlocking;
    /// <summary>Gallery entry under the last right-click, for its menu.</summary>
    private SpriteEntry? _menuSprite;

    public TilePalette()
    {
        ClipToBounds = true;
        // Nearest-neighbour sampling keeps pixel art sharp where gallery thumbnails are scaled.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
        // Followed only while shown, so the singleton does not keep a removed palette alive.
        EventHandler onTheme = (_, _) => InvalidateVisual();
        AttachedToVisualTree += (_, _) => ThemeService.Instance.Changed += onTheme;
        DetachedFromVisualTree += (_, _) => ThemeService.Instance.Changed -= onTheme;
        // The items are built each time the menu opens, for what was right-clicked.
        ContextMenu = new ContextMenu();
        ContextMenu.Opening += OnMenuOpening;
    }

    /// <summary>
    /// Moves every subscription from the old model to the new one; the early return keeps a
    /// repeated DataContext change from subscribing twice.
    /// </summary>
    private void Attach(MainViewModel? vm)
    {
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.Assets.Reloaded -= OnReloaded;
            _vm.Assets.LayoutsChanged -= OnReloaded;
            _vm.FavoritesChanged -= OnReloaded;
            _vm.TileTags.Changed -= OnTagsChanged;
        }
        _vm = vm;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.Assets.Reloaded += OnReloaded;
            // Layout and favorite changes go through OnReloaded because they can change section
            // sizes or the rows thumbnails are cut from.
            _vm.Assets.LayoutsChanged += OnReloaded;
            _vm.FavoritesChanged += OnReloaded;
            _vm.TileTags.Changed += OnTagsChanged;
        }
        // Always rebuilds, so switching models, or to none, drops the old layout and thumbnails.
        OnReloaded(null, EventArgs.Empty);
    }

    private void OnReloaded(object? sender, EventArgs e)
    {
        // Thumbnails are cut from asset sheets, so any reload or layout change makes the cached
        // ones stale.
        _thumbs.Clear();
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void OnTagsChanged(object? sender, EventArgs e) => InvalidateVisual();

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Mode, favorites view and gallery list change the control's size, so they re-measure;
        // brush, marking mode and chosen sprite only change what is drawn.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.PaletteMode):
            case nameof(MainViewModel.ShowFavorites):
            case nameof(MainViewModel.GallerySprites):
                InvalidateMeasure();
                InvalidateVisual();
                break;
            case nameof(MainViewModel.Stamp):
            case nameof(MainViewModel.IsMarkingCollision):
            case nameof(MainViewModel.CurrentNpcSprite):
                InvalidateVisual();
                break;
        }
    }

    /// <summary>Scrolls the strip so sheet n's header is at the top; no-op if it isn't shown.</summary>
    public void ScrollToSheet(int sheet)
    {
        // Relies on _sheets from the last measure; Top minus HeaderHeight is the y of the sheet's
        // header card, and the horizontal offset is kept.
        if (this.FindAncestorOfType<ScrollViewer>() is not { } scroll) return;
        foreach (var s in _sheets)
            if (s.Sheet == sheet)
                scroll.Offset = new Vector(scroll.Offset.X, s.Top - HeaderHeight);
    }

    // ---------- Layout ----------

    protected override Size MeasureOverride(Size availableSize)
    {
        // Cleared on every pass so only the current mode's layout survives; in gallery mode both
        // stay empty, so TileAt finds nothing.
        _sheets.Clear();
        _favorites.Clear();
        if (_vm is null) return default;
        if (_vm.PaletteMode != PaletteMode.Tiles)
        {
            // Ceiling division: 9 sprites give (9 + 3) / 4 = 3 rows, a 288×264 area.
            int rows = (_vm.GallerySprites.Count + GalleryColumns - 1) / GalleryColumns;
            return new Size(GalleryColumns * CellWidth, rows * CellHeight);
        }
        double y = 0, width = 0;
        if (_vm.ShowFavorites)
        {
            // Favorites stack downward at their real tile size. For a 2×1 and then a 1×3 stamp:
            // boxes (8,8,64,32) and (8,48,32,96), giving a size of 80×152.
            foreach (var f in _vm.Favorites)
            {
                var box = new Rect(Gap, y + Gap, f.Width * Tile, f.Height * Tile);
                _favorites.Add((box, f));
                y = box.Bottom;
                width = Math.Max(width, box.Right + Gap);
            }
            return new Size(width, y + Gap);
        }
        // Sheets 1 to SheetCount come first and the collision sheet last; a sheet with no bitmap
        // is skipped with no header.
        foreach (int sheet in Enumerable.Range(1, _vm.Assets.SheetCount).Append(TileId.CollisionSheet))
        {
            if (_vm.Assets.GetSheet(sheet) is not { } bmp) continue;
            // A 256-px wide bitmap gives 8 columns of 32 px; the clamp keeps at least 1 and at
            // most SheetColumns.
            int cols = Math.Clamp(bmp.PixelSize.Width / Tile, 1, TileId.SheetColumns);
            // Shows only the used rows, but never fewer than 1 nor more than the bitmap holds, so
            // an empty sheet still gets one row.
            int rows = Math.Clamp(_vm.Assets.SheetUsedRows(sheet), 1, Math.Max(1, bmp.PixelSize.Height / Tile));
            // Top is recorded after the header. A first sheet of 4 rows: header 0–22, Top 22,
            // tiles to 150, next header at 158 with Top 180.
            y += HeaderHeight;
            _sheets.Add((sheet, y, cols, rows));
            y += rows * Tile + Gap;
            width = Math.Max(width, cols * Tile);
        }
        return new Size(width, y);
    }

    // ---------- Rendering ----------

    public override void Render(DrawingContext ctx)
    {
        var theme = ThemeService.Instance;
        // Brushes are rebuilt from ThemeService on each render, so the repaint triggered by a
        // theme change picks up the new colours.
        ctx.FillRectangle(new SolidColorBrush(theme.GetColor("PaletteBg")), new Rect(Bounds.Size));
        if (_vm is null) return;
        var card = new SolidColorBrush(theme.GetColor("PaletteCard"));
        var text = new SolidColorBrush(theme.GetColor("Text"));
        var selection = new Pen(new SolidColorBrush(theme.GetColor("Selection")), 2);

        if (_vm.PaletteMode != PaletteMode.Tiles)
        {
            RenderGallery(ctx, card, text, selection);
            return;
        }
        if (_vm.ShowFavorites)
        {
            if (_favorites.Count == 0)
                DrawText(ctx, "No favorites yet — right-click a tile ▸ Pin to favorites", new Point(Gap, Gap), text);
            foreach (var (box, f) in _favorites)
            {
                if (_vm.Assets.GetSheet(f.Sheet) is { } bmp)
                    ctx.DrawImage(bmp, new Rect(f.Col * Tile, f.Row * Tile, box.Width, box.Height), box);
                // Outlined only when the brush equals the pinned rectangle in sheet, position and
                // size; an overlapping brush is not outlined.
                if (_vm.Stamp is { } st && st.Sheet == f.Sheet && st.Col == f.Col && st.Row == f.Row
                    && st.Width == f.Width && st.Height == f.Height)
                    ctx.DrawRectangle(selection, box);
            }
            return;
        }
        foreach (var (sheet, top, cols, rows) in _sheets)
        {
            // The card spans at least the control's width; its 2 px less than HeaderHeight leaves
            // a gap above the tiles.
            ctx.FillRectangle(card, new Rect(0, top - HeaderHeight, Math.Max(Bounds.Width, cols * Tile), HeaderHeight - 2));
            DrawText(ctx, sheet == TileId.CollisionSheet ? "Collision" : $"Sheet {sheet}", new Point(6, top - HeaderHeight + 3), text);
            var area = new Rect(0, top, cols * Tile, rows * Tile);
            if (_vm.Assets.GetSheet(sheet) is { } bmp)
                ctx.DrawImage(bmp, new Rect(0, 0, area.Width, area.Height), area);
            // The red tint shows only while marking, one tile at a time over the shown grid.
            if (_vm.IsMarkingCollision)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        if (_vm.TileTags.Blocks(TileId.Make(sheet, c, r)))
                            ctx.FillRectangle(BlockingBrush, new Rect(c * Tile, top + r * Tile, Tile, Tile));
            // While marking, the drag's outline replaces the brush outline; the brush is not drawn
            // at all in that mode.
            if (_vm.IsMarkingCollision && _dragStart is { } start && start.Sheet == sheet)
            {
                var d = DragRect(start);
                ctx.DrawRectangle(MarkPen, new Rect(d.X * Tile, top + d.Y * Tile, d.Width * Tile, d.Height * Tile));
            }
            else if (!_vm.IsMarkingCollision && _vm.Stamp is { } st && st.Sheet == sheet)
                ctx.DrawRectangle(selection, new Rect(st.Col * Tile, top + st.Row * Tile, st.Width * Tile, st.Height * Tile));
        }
    }

    private void RenderGallery(DrawingContext ctx, IBrush card, IBrush text, IPen selection)
    {
        // Render calls this only after returning on a null _vm.
        var sprites = _vm!.GallerySprites;
        for (int i = 0; i < sprites.Count; i++)
        {
            var entry = sprites[i];
            // Cells follow the same row-major order that OnPointerPressed uses to find the clicked
            // index.
            var cell = GalleryCell(i).Deflate(2);
            ctx.FillRectangle(card, cell, 4);
            if (entry.Key == _vm.CurrentNpcSprite) ctx.DrawRectangle(selection, cell, 4);
            // Hidden sprites only show while "show hidden" is on, and then dimmed.
            using var dim = _vm.IsSpriteHidden(entry.Key) ? ctx.PushOpacity(0.4) : (DrawingContext.PushedState?)null;
            if (!_thumbs.TryGetValue(entry.Key, out var thumb))
                _thumbs[entry.Key] = thumb = NpcEditor.SpriteCell(_vm.Assets, entry.Thumb, Facing.Down);
            if (thumb is not null)
            {
                // Fitted into the square above the label, keeping its proportions.
                double scale = Math.Min(ThumbSize / thumb.Size.Width, ThumbSize / thumb.Size.Height);
                // A 32×48 thumbnail gets scale min(2, 1.33) = 1.33, becoming about 43×64, centred
                // across the cell.
                double w = thumb.Size.Width * scale, h = thumb.Size.Height * scale;
                ctx.DrawImage(thumb, new Rect(cell.X + (cell.Width - w) / 2, cell.Y + 2 + (ThumbSize - h) / 2, w, h));
            }
            DrawText(ctx, entry.Label + (_vm.IsSpriteFavorite(entry.Key) ? " ★" : ""), new Point(cell.X + 4, cell.Y + ThumbSize + 4), text);
        }
    }

    /// <summary>
    /// Row-major: index 5 is column 1, row 1, so the cell starts at (72, 88).
    /// </summary>
    private static Rect GalleryCell(int index) =>
        new(index % GalleryColumns * CellWidth, index / GalleryColumns * CellHeight, CellWidth, CellHeight);

    /// <summary>
    /// Invariant culture and a fixed 12-pt default typeface, so text looks the same whatever the
    /// system culture.
    /// </summary>
    private static void DrawText(DrawingContext ctx, string s, Point at, IBrush brush) =>
        ctx.DrawText(new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, brush), at);

    // ---------- Input ----------

    private (int Sheet, int Col, int Row)? TileAt(Point p)
    {
        // Sheets are left-aligned at x = 0, so only the row depends on the sheet; a point over a
        // header or gap matches no sheet and gives null.
        foreach (var (sheet, top, cols, rows) in _sheets)
        {
            // Floor, not a cast, so a point just above a sheet's Top gives row -1 instead of
            // truncating to row 0.
            int c = (int)Math.Floor(p.X / Tile), r = (int)Math.Floor((p.Y - top) / Tile);
            if (c >= 0 && c < cols && r >= 0 && r < rows) return (sheet, c, r);
        }
        return null;
    }

    /// <summary>The drag's rectangle, from its start tile to the current one.</summary>
    private TileRect DragRect((int Sheet, int Col, int Row) start) =>
        TileRect.FromCorners(start.Col, start.Row, _dragEnd.Col, _dragEnd.Row);

    /// <summary>The sheet goes first, since a sheet change drops a brush from another sheet.</summary>
    private void Pick(TileStamp stamp)
    {
        _vm!.CurrentSheet = stamp.Sheet;
        _vm.Stamp = stamp;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_vm is null) return;
        var point = e.GetCurrentPoint(this);
        // Only left and right presses act; any other button returns at the next line.
        bool right = point.Properties.IsRightButtonPressed;
        if (!right && !point.Properties.IsLeftButtonPressed) return;
        var p = point.Position;

        if (_vm.PaletteMode != PaletteMode.Tiles)
        {
            // The column check stops a point right of the last column wrapping into the next row:
            // x 300, y 10 gives col 4 and index 4, which would be the next row's first sprite.
            int col = (int)Math.Floor(p.X / CellWidth), index = (int)Math.Floor(p.Y / CellHeight) * GalleryColumns + col;
            // Recorded for both buttons, so a right-click on an empty spot clears it and the menu
            // is then cancelled.
            _menuSprite = col is >= 0 and < GalleryColumns && index >= 0 && index < _vm.GallerySprites.Count
                ? _vm.GallerySprites[index] : null;
            if (!right && _menuSprite is not null) _vm.PickSprite(_menuSprite.Key);
            return;
        }
        if (_vm.ShowFavorites)
        {
            foreach (var (box, f) in _favorites)
                if (box.Contains(p)) Pick(new TileStamp(f.Sheet, f.Col, f.Row, f.Width, f.Height));
            return;
        }
        if (TileAt(p) is not { } t) return;
        if (right)
        {
            // A right-click outside the brush picks that tile first; the menu acts on the brush.
            if (_vm.Stamp is not { } st || st.Sheet != t.Sheet
                || !new TileRect(st.Col, st.Row, st.Width, st.Height).Contains(t.Col, t.Row))
                Pick(new TileStamp(t.Sheet, t.Col, t.Row, 1, 1));
            // A right-click starts no drag; the ContextMenu then opens and OnMenuOpening builds it
            // from the current brush.
            return;
        }
        _dragStart = t;
        _dragEnd = (t.Col, t.Row);
        // Taken at press time, so the release decides between clearing and tagging from the tile's
        // state before the drag.
        _pressedBlocking = _vm.TileTags.Blocks(TileId.Make(t.Sheet, t.Col, t.Row));
        // Outside marking mode a press picks the single tile at once, and a drag then grows it;
        // while marking, the brush stays as it was.
        if (!_vm.IsMarkingCollision) Pick(new TileStamp(t.Sheet, t.Col, t.Row, 1, 1));
        // Capture keeps moves and the release coming when the pointer leaves the control.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_vm is null || _dragStart is not { } start) return;
        var p = e.GetPosition(this);
        // The drag stays on the sheet it started on.
        var (_, top, cols, rows) = _sheets.FirstOrDefault(s => s.Sheet == start.Sheet);
        // Clamped to the start sheet's grid, so dragging past its edge or onto another sheet stops
        // at its last column or row.
        var end = (Math.Clamp((int)Math.Floor(p.X / Tile), 0, cols - 1),
                   Math.Clamp((int)Math.Floor((p.Y - top) / Tile), 0, rows - 1));
        // Moves within the same tile return here, so Pick and the repaint run only when the drag's
        // end tile changes.
        if (end == _dragEnd) return;
        _dragEnd = end;
        var r = DragRect(start);
        if (!_vm.IsMarkingCollision) Pick(new TileStamp(start.Sheet, r.X, r.Y, r.Width, r.Height));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a left press on a tile starts a drag, so other releases end here.
        if (_dragStart is not { } start) return;
        _dragStart = null;
        e.Pointer.Capture(null);
        if (_vm is { IsMarkingCollision: true })
        {
            var r = DragRect(start);
            // Only a one-tile click on a tile that already blocked clears its tag; a multi-tile
            // drag, even one starting on a blocking tile, tags the whole rectangle as Blocked.
            bool click = r.Width == 1 && r.Height == 1;
            _vm.TagTiles(start.Sheet, r.X, r.Y, r.Width, r.Height,
                click && _pressedBlocking ? null : TileCategory.Blocked);
        }
        InvalidateVisual();
    }

    // ---------- Context menu ----------

    private void OnMenuOpening(object? sender, CancelEventArgs e)
    {
        // Gallery modes get the sprite menu and Tiles mode the tile menu; a null list cancels
        // opening, so no empty menu appears.
        var items = _vm is null ? null
            : _vm.PaletteMode != PaletteMode.Tiles ? SpriteMenu(_vm)
            : TileMenu(_vm);
        if (items is null) e.Cancel = true;
        else ContextMenu!.ItemsSource = items;
    }

    private static List<MenuItem>? TileMenu(MainViewModel vm)
    {
        if (vm.Stamp is not { } st) return null;
        // The check mark goes on whatever category GetUniform reports for the whole brush
        // rectangle.
        var current = vm.TileTags.GetUniform(st.Sheet, st.Col, st.Row, st.Width, st.Height);
        var tag = new MenuItem { Header = "Tag as…" };
        foreach (var category in Enum.GetValues<TileCategory>())
            tag.Items.Add(Item((current == category ? "✓ " : "") + TileCategoryInfo.Label(category),
                () => vm.TagTiles(st.Sheet, st.Col, st.Row, st.Width, st.Height, category)));
        tag.Items.Add(Item("Clear tag", () => vm.TagTiles(st.Sheet, st.Col, st.Row, st.Width, st.Height, null)));
        // Built from the brush so IsFavorite and ToggleFavorite compare against the same
        // rectangle.
        var favorite = new FavoriteStamp { Sheet = st.Sheet, Col = st.Col, Row = st.Row, Width = st.Width, Height = st.Height };
        return [tag, Item(vm.IsFavorite(favorite) ? "Unpin from favorites" : "Pin to favorites", () => vm.ToggleFavorite(favorite))];
    }

    private List<MenuItem>? SpriteMenu(MainViewModel vm)
    {
        if (_menuSprite is not { } sprite) return null;
        // Captured now so the menu's actions act on the sprite right-clicked, even if _menuSprite
        // changes before a click.
        string key = sprite.Key;
        // Index 0 stands for no override and index n for SheetLayout value n − 1, so
        // DownLeftRightUp (1) checks entry 2.
        int current = vm.Assets.LayoutOverrides.TryGetValue(key, out var layout) ? 1 + (int)layout : 0;
        var order = new MenuItem { Header = "Row order" };
        for (int i = 0; i < MainViewModel.SheetRowOrderNames.Length; i++)
        {
            // Entry 0 passes null to SetSpriteRowOrder; every other entry passes the layout one
            // below its index.
            SheetLayout? choice = i > 0 ? (SheetLayout)(i - 1) : null;
            order.Items.Add(Item((i == current ? "✓ " : "") + MainViewModel.SheetRowOrderNames[i],
                () => vm.SetSpriteRowOrder(key, choice)));
        }
        return
        [
            Item(vm.IsSpriteFavorite(key) ? "Remove from favorites" : "Add to favorites", () => vm.ToggleSpriteFavorite(key)),
            Item(vm.IsSpriteHidden(key) ? "Show in the gallery" : "Hide from the gallery", () => vm.ToggleSpriteHidden(key)),
            order,
        ];
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The action runs on each click of the item.
        item.Click += (_, _) => action();
        return item;
    }
}
