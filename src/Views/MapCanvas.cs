/*
 * Draws a tile map and turns mouse and keyboard input into calls on the main view model. For
 * speed, each of the eight layers is split into 16×16-tile chunks, and each chunk is drawn once
 * into a 512-pixel bitmap. These bitmaps are cached by (layer, chunk x, chunk y) and scaled to the
 * current zoom, while grid, links, NPCs, routes, highlight, selection and hover previews are drawn
 * fresh on top each frame. The view is held as `_origin` (the screen position of tile 0,0)
 * together with the view model's zoom, and `ToTile`/`TileRectPx` convert between screen pixels and
 * tiles for the hit tests and most drawing. Document and asset events drop stale chunks so they
 * are rebuilt on the next render. Pointer input runs a drag state machine: a press picks the
 * `DragMode`, moves advance it, and the release commits or resets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.Rendering;
using SelmeRex.ViewModels;

namespace SelmeRex.Views
{
    /// <summary>
    /// Owns the chunk cache, the view transform and the drag state; all of it is read and changed
    /// on the UI thread by the render and input overrides.
    /// </summary>
    public sealed class MapCanvas : Control
    {
        /// <summary>
        /// Rebuilds every themed brush and pen; it runs in the constructor and again on each theme
        /// change, followed by a repaint. The grid opacity (0–1) becomes an alpha byte, e.g. 0.5
        /// gives 127, and chunk borders get 40 more alpha capped at 255, so an alpha of 240 becomes
        /// 255 and stays visible.
        /// </summary>
        private void ApplyTheme()
        {
            var t = Services.ThemeService.Instance;
            BackgroundBrush = new SolidColorBrush(t.GetColor("CanvasBg"));
            MapBrush        = new SolidColorBrush(t.GetColor("MapBg"));
            byte alpha = (byte)Math.Clamp(t.GridOpacity * 255, 0, 255);
            GridPen  = new Pen(new SolidColorBrush(t.GetColor("GridLine", alpha)), 1);
            ChunkPen = new Pen(new SolidColorBrush(t.GetColor("GridLine", (byte)Math.Min(255, alpha + 40))), 1);
            HoverPen = new Pen(new SolidColorBrush(t.GetColor("Hover", 220)), 1.5);
            var sel = t.GetColor("Selection");
            SelectionPen  = new Pen(new SolidColorBrush(sel), 1.5, new DashStyle(new double[] { 4, 3 }, 0));
            SelectionFill = new SolidColorBrush(Color.FromArgb(40, sel.R, sel.G, sel.B));
            var link = t.GetColor("LinkColor");
            LinkFill = new SolidColorBrush(Color.FromArgb(110, link.R, link.G, link.B));
            LinkPen  = new Pen(new SolidColorBrush(Color.FromArgb(230, link.R, link.G, link.B)), 1.5);
            var nameBg = t.GetColor("NpcLabel");
            LabelBg = new SolidColorBrush(Color.FromArgb(170, nameBg.R, nameBg.G, nameBg.B));
            // Weighted luminance (299/587/114 per mille) of the label background picks the text
            // colour, e.g. grey (128,128,128) gives 128, which is not above 140, so labels use
            // white text.
            int lum = (nameBg.R * 299 + nameBg.G * 587 + nameBg.B * 114) / 1000;
            LabelFg = lum > 140 ? Brushes.Black : Brushes.White;
            _showNpcNames = t.ShowNpcNames;
        }

        /// <summary>
        /// Starting values only; the constructor's `ApplyTheme` call replaces all of these before
        /// the first render.
        /// </summary>
        private IBrush BackgroundBrush = Brushes.Black;
        private IBrush MapBrush        = Brushes.Gray;
        private IPen   GridPen         = new Pen(Brushes.White, 1);
        private IPen   ChunkPen        = new Pen(Brushes.White, 1);
        private IPen   HoverPen        = new Pen(Brushes.White, 1.5);
        private IPen   SelectionPen    = new Pen(Brushes.DeepSkyBlue, 1.5);
        private IBrush SelectionFill   = Brushes.Transparent;
        private IBrush LinkFill        = Brushes.Transparent;
        private IPen   LinkPen         = new Pen(Brushes.White, 1.5);
        private IBrush LabelBg         = Brushes.Black;
        private IBrush LabelFg         = Brushes.White;
        private bool   _showNpcNames   = true;
        /// <summary>
        /// A chunk covers 16×16 tiles, and its bitmap is baked at 32 pixels per tile (512 pixels
        /// square) whatever the zoom, then scaled when drawn.
        /// </summary>
        private const int ChunkTiles = 16;
        private const int ChunkPx    = ChunkTiles * TileId.TileSize;
        /// <summary>
        /// Once the cache holds more entries than this, `EvictChunks` trims it down.
        /// </summary>
        private const int MaxCachedChunks = 320;

        /// <summary>
        /// A cache slot for one layer's chunk; a null `Bitmap` records that the chunk has no tiles,
        /// so the emptiness scan is not repeated.
        /// </summary>
        private sealed class ChunkEntry
        {
            public RenderTargetBitmap? Bitmap;
            /// <summary>
            /// Value of `_frame` when the chunk was last drawn; `EvictChunks` removes the lowest
            /// first.
            /// </summary>
            public long LastUsed;
        }

        private readonly Dictionary<(int layer, int cx, int cy), ChunkEntry> _chunks = new();
        /// <summary>
        /// Render counter used as the clock for chunk recency.
        /// </summary>
        private long _frame;
        private MainViewModel? _vm;

        // View
        private Point _origin = new(48, 48);
        /// <summary>
        /// The zoom that `_origin` was last computed for; when the zoom changes from outside, the
        /// ratio to this value rescales the origin.
        /// </summary>
        private double _appliedZoom = 1;
        /// <summary>
        /// Set around writes to `_vm.Zoom` made by this control, which adjust `_origin` themselves,
        /// so the property-changed handler does not rescale it a second time.
        /// </summary>
        private bool _zoomFromWheel;

        /// <summary>
        /// Translucent magenta placeholder for tiles whose sheet is missing and for NPCs without a
        /// sprite.
        /// </summary>
        private static readonly IBrush MissingBrush = new SolidColorBrush(Color.FromArgb(160, 255, 0, 255));

        // Interaction state
        private enum DragMode { None, Pan, Paint, Erase, Select, MoveNpc, MoveLink }
        /// <summary>
        /// Chosen on pointer press, read on each move, and reset to None on release.
        /// </summary>
        private DragMode _drag = DragMode.None;
        private Point _lastPointer;
        private (int x, int y) _dragStartTile;
        /// <summary>
        /// The `int.MinValue` x marks "no previous tile", which `Line` answers by yielding only the
        /// new tile.
        /// </summary>
        private (int x, int y) _lastPaintTile = (int.MinValue, int.MinValue);
        private Npc? _dragNpc;
        private MapLink? _dragLink;
        /// <summary>
        /// Where the dragged NPC or link stood before the drag; on release the object is put back
        /// here before the view model's move call.
        /// </summary>
        private (int x, int y) _dragObjectOrigin;
        private (int x, int y) _hoverTile = (-1, -1);
        /// <summary>
        /// False after the pointer leaves the control; hover previews and the route preview are
        /// drawn only while it is true.
        /// </summary>
        private bool _hoverInside;
        /// <summary>
        /// While Space is held, a left-button drag pans instead of using the current tool.
        /// </summary>
        private bool _spaceDown;
        /// <summary>
        /// The right button pans when dragged, but a press that moves no more than 4 pixels is
        /// treated on release as a click at `_rightPressTile`.
        /// </summary>
        private Point _rightPressPos;
        private (int x, int y) _rightPressTile;
        private bool _rightMoved;

        /// <summary>
        /// Focusable so the key shortcuts reach the control, and nearest-neighbour scaling keeps
        /// the tile art sharp when zoomed. Attaching on `DataContextChanged` wires up the view
        /// model whenever the context is set or replaced.
        /// </summary>
        public MapCanvas()
        {
            Focusable = true;
            ClipToBounds = true;
            RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
            DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
            ApplyTheme();
            // Theme changes are followed only while the canvas is shown, so the singleton does not
            // keep a removed canvas alive; a canvas shown again picks up the current theme.
            EventHandler onTheme = (_, _) => { ApplyTheme(); InvalidateVisual(); };
            AttachedToVisualTree += (_, _) => { ApplyTheme(); Services.ThemeService.Instance.Changed += onTheme; };
            DetachedFromVisualTree += (_, _) => Services.ThemeService.Instance.Changed -= onTheme;
        }

        /// <summary>
        /// Moves the origin so the centre of tile (x, y) sits at the viewport centre, e.g. an
        /// 800×600 view at zoom 1 centred on tile (10, 5) gives origin (400 − 336, 300 − 176) =
        /// (64, 124).
        /// </summary>
        private void CenterOn(int x, int y)
        {
            double ts = TileSizePx;
            _origin = new Point(
                Bounds.Width / 2 - (x + 0.5) * ts,
                Bounds.Height / 2 - (y + 0.5) * ts);
        }

        /// <summary>
        /// Unhooks every handler from the previous view model before hooking the new one, so a
        /// replaced view model no longer drives this canvas. The cache is cleared because its
        /// bitmaps show the old document. The reference check stops a repeated context from
        /// subscribing twice.
        /// </summary>
        private void Attach(MainViewModel? vm)
        {
            if (ReferenceEquals(_vm, vm)) return;
            if (_vm is not null)
            {
                _vm.Document.Changed -= OnDocumentChanged;
                _vm.LayersChanged -= OnLayersChanged;
                _vm.ViewResetRequested -= OnViewReset;
                _vm.FocusRequested -= OnFocusRequested;
                _vm.PathChanged -= OnLayersChanged;
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.Assets.Reloaded -= OnAssetsReloaded;
            }
            _vm = vm;
            ClearChunks();
            if (_vm is not null)
            {
                _vm.Document.Changed += OnDocumentChanged;
                _vm.LayersChanged += OnLayersChanged;
                _vm.ViewResetRequested += OnViewReset;
                _vm.FocusRequested += OnFocusRequested;
                _vm.PathChanged += OnLayersChanged;
                _vm.PropertyChanged += OnVmPropertyChanged;
                _vm.Assets.Reloaded += OnAssetsReloaded;
                // Synced here so the first toolbar zoom change scales from the right ratio.
                _appliedZoom = _vm.Zoom;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Baked chunks hold pixels from the old sheets, so the whole cache is dropped and rebuilt
        /// as chunks come back into view.
        /// </summary>
        private void OnAssetsReloaded(object? sender, EventArgs e)
        {
            ClearChunks();
            InvalidateVisual();
        }

        /// <summary>
        /// Layer visibility and route changes do not alter chunk contents, only what is drawn, so a
        /// repaint is enough.
        /// </summary>
        private void OnLayersChanged(object? sender, EventArgs e) => InvalidateVisual();
        /// <summary>
        /// Fits the whole map with a 32-pixel margin on each side, with zoom between 0.125 and 1 so
        /// small maps are not enlarged, then centres it. For example, a 100×50 map in 800×600 gives
        /// min(800/3264, 600/1664) ≈ 0.245, tiles of ≈ 7.84 pixels, and origin ≈ (7.8, 103.9).
        /// Width and height are at least 1 to cover an unmeasured control.
        /// </summary>
        private void OnViewReset(object? sender, EventArgs e)
        {
            if (_vm is null) return;
            var map = _vm.Document.Map;
            double w = Math.Max(1, Bounds.Width), h = Math.Max(1, Bounds.Height);
            double z = Math.Clamp(Math.Min(w / (map.Width * TileId.TileSize + 64), h / (map.Height * TileId.TileSize + 64)), 0.125, 1);
            // The wheel flag makes the property handler skip its centre rescale, because the
            // origin is set directly just below.
            _zoomFromWheel = true; _vm.Zoom = z; _zoomFromWheel = false; _appliedZoom = z;
            double ts = TileId.TileSize * z;
            _origin = new Point((w - map.Width * ts) / 2, (h - map.Height * ts) / 2);
            InvalidateVisual();
        }
        /// <summary>
        /// Raises the zoom to at least 1 before centring, since `CenterOn` uses the tile size at
        /// the current zoom.
        /// </summary>
        private void OnFocusRequested(object? sender, (int x, int y) tile)
        {
            if (_vm is null) return;
            if (_vm.Zoom < 1) { _zoomFromWheel = true; _vm.Zoom = 1; _zoomFromWheel = false; _appliedZoom = 1; }
            CenterOn(tile.x, tile.y);
            InvalidateVisual();
        }
        /// <summary>
        /// Zoom changes from elsewhere rescale the view; changes to the other listed properties
        /// only affect overlays and need just a repaint.
        /// </summary>
        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.Zoom):
                    if (_vm is not null && !_zoomFromWheel)
                    {
                        // Follow the zoom toolbar by scaling about the viewport center.
                        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
                        double f = _vm.Zoom / _appliedZoom;
                        // Scaling about the viewport centre keeps the map point under it fixed,
                        // e.g. zoom 1 → 2 with centre (400, 300) and origin (0, 0) gives origin
                        // (−400, −300).
                        _origin = center - (center - _origin) * f;
                    }
                    // Runs for wheel-driven changes too, keeping `_appliedZoom` in step with the
                    // view model.
                    _appliedZoom = _vm?.Zoom ?? 1;
                    InvalidateVisual();
                    break;
                case nameof(MainViewModel.ShowGrid):
                case nameof(MainViewModel.ShowNpcs):
                case nameof(MainViewModel.ShowLinks):
                case nameof(MainViewModel.Selection):
                case nameof(MainViewModel.IsPasting):
                case nameof(MainViewModel.Highlight):
                case nameof(MainViewModel.Stamp):
                case nameof(MainViewModel.CurrentLayer):
                case nameof(MainViewModel.CurrentTool):
                case nameof(MainViewModel.HasNpcSelection):
                case nameof(MainViewModel.HasLinkSelection):
                case nameof(MainViewModel.IsPathEditing):
                case nameof(MainViewModel.PathPromptVisible):
                    InvalidateVisual();
                    break;
            }
        }

        private void OnDocumentChanged(object? sender, MapChangedEventArgs e)
        {
            // A whole-document change drops every chunk; otherwise only the chunks holding the
            // listed tiles are dropped. For example, tile (35, 17) on layer 2 maps to key (2, 2,
            // 1). Dropped chunks are rebuilt by `GetChunk` during the next render.
            if (e.IsEverything) ClearChunks();
            else if (e.Tiles is { Count: > 0 } list)
            {
                foreach (var c in list)
                {
                    var key = (c.Layer, c.X / ChunkTiles, c.Y / ChunkTiles);
                    if (_chunks.Remove(key, out var entry)) entry.Bitmap?.Dispose();
                }
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Disposes each bitmap before forgetting it, since the cache owns them.
        /// </summary>
        private void ClearChunks()
        {
            foreach (var c in _chunks.Values) c.Bitmap?.Dispose();
            _chunks.Clear();
        }

        /// <summary>
        /// Tile size on screen: 32 pixels times the view model's zoom, or 32 when nothing is
        /// attached.
        /// </summary>
        private double TileSizePx => TileId.TileSize * (_vm?.Zoom ?? 1);

        /// <summary>
        /// Floor rather than truncation, so points left of or above the map give negative tiles
        /// (−0.3 tiles becomes −1, not 0) and fail the bounds checks.
        /// </summary>
        private (int x, int y) ToTile(Point p)
        {
            double ts = TileSizePx;
            return ((int)Math.Floor((p.X - _origin.X) / ts), (int)Math.Floor((p.Y - _origin.Y) / ts));
        }

        /// <summary>
        /// Screen rectangle for a block of w×h tiles starting at tile (x, y).
        /// </summary>
        private Rect TileRectPx(int x, int y, int w = 1, int h = 1)
        {
            double ts = TileSizePx;
            return new Rect(_origin.X + x * ts, _origin.Y + y * ts, w * ts, h * ts);
        }

        // ---------- Rendering ----------

        public override void Render(DrawingContext ctx)
        {
            // The counter advances before any chunk is touched, so chunks drawn this frame carry
            // the newest stamp when eviction runs at the end.
            _frame++;
            ctx.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
            if (_vm is null) return;
            // Queued at background priority for after this pass, so the prompt anchor follows
            // every pan and zoom; `UpdatePromptAnchor` raises its event only when the position
            // changes.
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdatePromptAnchor, Avalonia.Threading.DispatcherPriority.Background);

            var map = _vm.Document.Map;
            double ts = TileSizePx;
            var mapBounds = new Rect(_origin.X, _origin.Y, map.Width * ts, map.Height * ts);
            ctx.FillRectangle(MapBrush, mapBounds);

            // Visible tile range, clipped to the map; the far ends use Ceiling to include a partly
            // shown tile. For example, origin x −100, 32-pixel tiles and width 800 give columns 3
            // to 29.
            int tx0 = Math.Max(0, (int)Math.Floor((0 - _origin.X) / ts));
            int ty0 = Math.Max(0, (int)Math.Floor((0 - _origin.Y) / ts));
            int tx1 = Math.Min(map.Width - 1, (int)Math.Ceiling((Bounds.Width - _origin.X) / ts));
            int ty1 = Math.Min(map.Height - 1, (int)Math.Ceiling((Bounds.Height - _origin.Y) / ts));
            // When the map is wholly off screen the range is empty, so chunks are skipped, but
            // overlays such as the selection are still drawn.
            if (tx1 < tx0 || ty1 < ty0) { DrawOverlays(ctx, map, tx0, ty0, tx1, ty1); return; }

            // Chunk range covering the visible tiles, and the on-screen size of one chunk at this
            // zoom.
            int cx0 = tx0 / ChunkTiles, cy0 = ty0 / ChunkTiles;
            int cx1 = tx1 / ChunkTiles, cy1 = ty1 / ChunkTiles;
            double cpx = ChunkTiles * ts;

            // Clipped to the map rectangle so chunk bitmaps along the right and bottom map edges
            // cannot paint past the map.
            using (ctx.PushClip(mapBounds))
            {
                // Layers draw from 0 upward, so higher layers cover lower ones; hidden layers are
                // skipped.
                for (int layer = 0; layer < MapData.LayerCount; layer++)
                {
                    if (!_vm.Layers[layer].IsVisible) continue;
                    // Layer 7 is drawn at 85% opacity; for other layers a null pushed state makes
                    // the `using` do nothing.
                    using var oc = layer == MapData.CollisionLayer ? ctx.PushOpacity(0.85) : (DrawingContext.PushedState?)null;
                    for (int cy = cy0; cy <= cy1; cy++)
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        var bmp = GetChunk(map, layer, cx, cy);
                        // Null means the chunk has no tiles on this layer.
                        if (bmp is null) continue;
                        var dst = new Rect(_origin.X + cx * cpx, _origin.Y + cy * cpx, cpx, cpx);
                        // The whole 512-pixel bitmap is scaled into the chunk's on-screen square.
                        ctx.DrawImage(bmp, new Rect(0, 0, ChunkPx, ChunkPx), dst);
                    }
                }
            }

            DrawOverlays(ctx, map, tx0, ty0, tx1, ty1);
            // Trimmed after drawing, so chunks used in this frame have the newest stamps and go
            // last.
            EvictChunks();
        }

        /// <summary>
        /// Draws in this order, later items covering earlier ones: grid, links, NPCs, routes, the
        /// orange highlight, the selection, then the hover preview. The tile range given is used to
        /// skip off-screen grid lines, links and NPCs.
        /// </summary>
        private void DrawOverlays(DrawingContext ctx, MapData map, int tx0, int ty0, int tx1, int ty1)
        {
            if (_vm is null) return;
            double ts = TileSizePx;
            var mapBounds = new Rect(_origin.X, _origin.Y, map.Width * ts, map.Height * ts);

            // The grid is hidden when tiles are under 6 pixels, where lines would crowd together.
            if (_vm.ShowGrid && ts >= 6)
            {
                // Lines run one past the last visible tile to close its far edge, capped at the
                // map width; every 16th line uses the chunk pen to mark chunk borders.
                for (int x = tx0; x <= tx1 + 1 && x <= map.Width; x++)
                {
                    // Rounding, then adding half a pixel, centres the 1-pixel line on a pixel
                    // column so it stays sharp.
                    double px = Math.Round(_origin.X + x * ts) + 0.5;
                    ctx.DrawLine(x % ChunkTiles == 0 ? ChunkPen : GridPen,
                        new Point(px, mapBounds.Top), new Point(px, mapBounds.Bottom));
                }
                for (int y = ty0; y <= ty1 + 1 && y <= map.Height; y++)
                {
                    double py = Math.Round(_origin.Y + y * ts) + 0.5;
                    ctx.DrawLine(y % ChunkTiles == 0 ? ChunkPen : GridPen,
                        new Point(mapBounds.Left, py), new Point(mapBounds.Right, py));
                }
            }

            if (_vm.ShowLinks)
            {
                foreach (var l in map.Links)
                {
                    // Links more than one tile outside the visible range are skipped.
                    if (l.X < tx0 - 1 || l.X > tx1 + 1 || l.Y < ty0 - 1 || l.Y > ty1 + 1) continue;
                    var r = TileRectPx(l.X, l.Y);
                    var inner = r.Deflate(1);
                    ctx.FillRectangle(LinkFill, inner);
                    // The yellow pen marks the link that the link editor targets, but only while a
                    // link selection is active.
                    ctx.DrawRectangle(ReferenceEquals(_vm.LinkEditor.Target, l) && _vm.HasLinkSelection ? LinkSelectedPen : LinkPen, inner);
                    // The destination label is shown only for tiles of at least 20 pixels, and
                    // reads "?" when no target map is set.
                    if (ts >= 20)
                        DrawLabel(ctx, string.IsNullOrEmpty(l.ToMap) ? "→ ?" : "→ " + l.ToMap,
                            inner.TopLeft + new Vector(0, -14), 10);
                }
            }

            if (_vm.ShowNpcs)
            {
                // Sorted by Y so NPCs lower on the map are drawn later and overlap those above
                // them.
                foreach (var npc in map.Npcs.OrderBy(n => n.Y))
                {
                    // A two-tile margin, because a sprite's box reaches half a tile to the sides
                    // and a full tile above its cell.
                    if (npc.X < tx0 - 2 || npc.X > tx1 + 2 || npc.Y < ty0 - 2 || npc.Y > ty1 + 2) continue;
                    bool sel = ReferenceEquals(_vm.NpcEditor.Target, npc) && _vm.HasNpcSelection;
                    DrawNpc(ctx, npc, ts, sel);
                }
            }

            // Routes are drawn in a second pass so their lines sit above every sprite.
            if (_vm.ShowNpcs)
            {
                foreach (var n in map.Npcs)
                {
                    if (string.IsNullOrWhiteSpace(n.Path)) continue;
                    // The NPC whose route is being edited is skipped here; its in-progress points
                    // are drawn below instead.
                    if (_vm.IsPathEditing && ReferenceEquals(_vm.NpcEditor.Target, n)) continue;
                    bool onSel = ReferenceEquals(_vm.NpcEditor.Target, n) && _vm.HasNpcSelection;
                    // Stored route text is parsed and expanded into per-tile steps from the NPC's
                    // position; the selected NPC's route is drawn at 0.8 opacity and the others at
                    // 0.35.
                    DrawRoute(ctx, NpcPath.Expand(n.X, n.Y, NpcPath.Parse(n.Path)),
                              ts, onSel ? 0.8 : 0.35, false);
                }
                if (_vm.IsPathEditing && _vm.PathPoints.Count > 0)
                {
                    DrawRoute(ctx, _vm.PathPoints, ts, 1.0, editing: true);
                    // While no prompt is open, a faint preview runs from the last placed point to
                    // the hovered tile; it is drawn only when the expansion gives more than one
                    // point.
                    if (!_vm.PathPromptVisible && _hoverInside && map.InBounds(_hoverTile.x, _hoverTile.y))
                    {
                        var last = _vm.PathPoints[^1];
                        var preview = NpcPath.Expand(last.X, last.Y,
                            NpcPath.StepsBetween(last.X, last.Y, _hoverTile.x, _hoverTile.y));
                        if (preview.Count > 1)
                        {
                            using (ctx.PushOpacity(0.45))
                                DrawRoute(ctx, preview, ts, 1.0, editing: false);
                        }
                    }
                }
            }

            // The highlight gets a 3-pixel orange frame set 2 pixels outside the area, plus a
            // light orange fill.
            if (_vm.Highlight is { } hl)
            {
                var r = TileRectPx(hl.X, hl.Y, hl.Width, hl.Height);
                ctx.DrawRectangle(new Pen(Brushes.Orange, 3), r.Inflate(2));
                ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(50, 255, 165, 0)), r);
            }
            if (_vm.Selection is { } selection)
            {
                var r = TileRectPx(selection.X, selection.Y, selection.Width, selection.Height);
                ctx.FillRectangle(SelectionFill, r);
                ctx.DrawRectangle(SelectionPen, r);
            }

            // The hover preview depends on mode. Pasting shows the clipboard at 70%; Draw and Fill
            // show the stamp at 60%; Erase outlines the stamp's size, or a single tile when there
            // is no stamp; any other mode outlines the hovered tile.
            if (_hoverInside && map.InBounds(_hoverTile.x, _hoverTile.y))
            {
                if (_vm.IsPasting && _vm.Clipboard is { } block)
                {
                    using (ctx.PushOpacity(0.7)) DrawBlockPreview(ctx, block, _hoverTile.x, _hoverTile.y);
                    ctx.DrawRectangle(HoverPen, TileRectPx(_hoverTile.x, _hoverTile.y, block.Width, block.Height));
                }
                else if ((_vm.CurrentTool == ToolKind.Draw || _vm.CurrentTool == ToolKind.Fill) && _vm.Stamp is { } st)
                {
                    using (ctx.PushOpacity(0.6)) DrawStampPreview(ctx, st, _hoverTile.x, _hoverTile.y);
                    ctx.DrawRectangle(HoverPen, TileRectPx(_hoverTile.x, _hoverTile.y, st.Width, st.Height));
                }
                else if (_vm.CurrentTool == ToolKind.Erase)
                {
                    int w = _vm.Stamp?.Width ?? 1, h = _vm.Stamp?.Height ?? 1;
                    ctx.DrawRectangle(HoverPen, TileRectPx(_hoverTile.x, _hoverTile.y, w, h));
                }
                else
                {
                    ctx.DrawRectangle(HoverPen, TileRectPx(_hoverTile.x, _hoverTile.y));
                }
            }
        }

        /// <summary>
        /// Pen for the selected link's outline.
        /// </summary>
        private static readonly IPen LinkSelectedPen = new Pen(Brushes.Yellow, 2);

        // NPC sprites are fitted into a two-by-two tile box around their tile, resting on
        // the tile's bottom edge, with the head reaching above the cell.
        private static readonly IBrush NpcShadow = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
        /// <summary>
        /// Pen for the selected NPC's tile outline.
        /// </summary>
        private static readonly IPen NpcSelectedPen = new Pen(Brushes.Yellow, 2);

        /// <summary>
        /// Draws one NPC as a ground shadow, its sprite or a placeholder, a selection outline and
        /// an optional name label. The sprite box starts half a tile left and one tile above the
        /// cell and is two tiles square; with 32-pixel tiles and the cell at (64, 64), the box is
        /// (48, 32, 64, 64), and its bottom matches the cell's bottom.
        /// </summary>
        private void DrawNpc(DrawingContext ctx, Npc npc, double ts, bool selected)
        {
            if (_vm is null) return;
            var cell = TileRectPx(npc.X, npc.Y);

            // Contact shadow on the ground.
            ctx.FillRectangle(NpcShadow, new Rect(cell.X + ts * 0.15, cell.Y + ts * 0.55, ts * 0.7, ts * 0.4));

            var bmp = _vm.Assets.GetSprite(npc.Sprite);
            // A square two tiles wide and two deep, centred on the tile and ending at its bottom edge.
            var box = new Rect(
                cell.X - ts / 2,
                cell.Y - ts,
                ts * 2, ts * 2);

            // Walking sheets are read as four columns of square frames (cell height taken equal to
            // width). Column 1 is used, and the row comes from `RowFor` with the NPC's facing,
            // e.g. a 128-pixel-wide sheet gives 32-pixel frames and a source rectangle at x = 32.
            if (bmp is not null && AssetStore.IsWalkingSheet(npc.Sprite))
            {
                int cw = bmp.PixelSize.Width / 4;
                var src = new Rect(cw, _vm.Assets.RowFor(npc.Sprite, npc.Facing) * cw, cw, cw);
                ctx.DrawImage(bmp, src, box);
            }
            else if (bmp is not null)
            {
                // Other sprites are scaled evenly to fit the box, centred horizontally and resting
                // on its bottom. For example, a 48×96 image in a 64-pixel box scales by min(1.33,
                // 0.67) = 0.67 to 32×64, and is offset 16 pixels from the box's left.
                double scale = Math.Min(box.Width / bmp.PixelSize.Width, box.Height / bmp.PixelSize.Height);
                double w = bmp.PixelSize.Width * scale, h = bmp.PixelSize.Height * scale;
                ctx.DrawImage(bmp,
                    new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height),
                    new Rect(box.X + (box.Width - w) / 2, box.Bottom - h, w, h));
            }
            else
            {
                // With no sprite, a magenta square inset by 20% of a tile marks the NPC's cell.
                ctx.FillRectangle(MissingBrush, cell.Deflate(ts * 0.2));
            }

            if (selected)
            {
                // Outline just the tile the NPC stands on.
                ctx.DrawRectangle(NpcSelectedPen, cell);
            }

            // The name-and-id label sits 14 pixels above the sprite box, centred on the tile, and
            // appears only when the theme enables it and tiles are at least 20 pixels.
            if (_showNpcNames && ts >= 20)
                DrawLabel(ctx, $"{npc.Name} #{npc.Id}", new Point(cell.X + ts / 2, box.Y - 14), 10, centered: true);
        }

        // Patrol route: a line through every step, a chevron showing the direction of
        // each step, dots at start and end, and seconds on the stops.
        private static readonly IBrush RouteBrush    = new SolidColorBrush(Color.Parse("#4FC3F7"));
        /// <summary>
        /// Fill for the larger dot marking the route's last point.
        /// </summary>
        private static readonly IBrush RouteEndBrush = new SolidColorBrush(Color.Parse("#FFD54F"));
        /// <summary>
        /// Background of the seconds pills over stops.
        /// </summary>
        private static readonly IBrush WaitBrush     = new SolidColorBrush(Color.FromArgb(230, 255, 213, 79));

        /// <summary>
        /// Draws an actor's route: one entry per tile, with the seconds waited there
        /// (greater than zero on a stop).
        /// </summary>
        private void DrawRoute(DrawingContext ctx, IReadOnlyList<(int x, int y, double dwell)> pts,
                               double ts, double opacity, bool editing)
        {
            // Maps a tile to its centre on screen using the current origin and tile size.
            Point Center(int cx, int cy) => new(_origin.X + (cx + 0.5) * ts, _origin.Y + (cy + 0.5) * ts);
            if (pts.Count == 0) return;

            // Line width is an eighth of a tile, kept between 2 and 6 pixels, e.g. 4 pixels at
            // 32-pixel tiles and 2 pixels at 8-pixel tiles (which would otherwise be 1).
            double lineWidth = Math.Clamp(ts / 8, 2, 6);
            var line    = new Pen(RouteBrush, lineWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            // A dark stroke 2 pixels wider is drawn under the coloured line so it stands out on
            // any tile colour.
            var lineHalo= new Pen(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), lineWidth + 2,
                                  lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            // This opacity applies to everything the method draws, including dots, chevrons and
            // pills.
            using var _ = ctx.PushOpacity(opacity);

            if (pts.Count > 1)
            {
                // One geometry for the whole line rather than a segment per step.
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    // The figure is left unfilled and unclosed, so the route is an open polyline
                    // through the tile centres.
                    gc.BeginFigure(Center(pts[0].x, pts[0].y), false);
                    for (int i = 1; i < pts.Count; i++)
                        gc.LineTo(Center(pts[i].x, pts[i].y));
                    gc.EndFigure(false);
                }
                ctx.DrawGeometry(null, lineHalo, geo);
                ctx.DrawGeometry(null, line, geo);

                // Chevrons showing travel direction, one per step.
                if (ts >= 12)
                {
                    // Each chevron sits on the destination tile of a step and points along it,
                    // with size at least 3 pixels. For a step to the right (sx = 1, sy = 0), the
                    // tip is a to the right and the fins are 0.4a back and a above and below. A
                    // step that stays on the same tile gives zero signs, so its triangle has no
                    // area.
                    double a = Math.Max(3, ts * 0.18);
                    for (int i = 1; i < pts.Count; i++)
                    {
                        var t = Center(pts[i].x, pts[i].y);
                        int sx = Math.Sign(pts[i].x - pts[i-1].x), sy = Math.Sign(pts[i].y - pts[i-1].y);
                        var tip  = new Point(t.X + sx * a, t.Y + sy * a);
                        var fin1 = new Point(t.X - sx * a * 0.4 + sy * a, t.Y - sy * a * 0.4 + sx * a);
                        var fin2 = new Point(t.X - sx * a * 0.4 - sy * a, t.Y - sy * a * 0.4 - sx * a);
                        var chevron = new StreamGeometry();
                        using (var gc = chevron.Open()) { gc.BeginFigure(tip, true); gc.LineTo(fin1); gc.LineTo(fin2); gc.EndFigure(true); }
                        ctx.DrawGeometry(Brushes.White, null, chevron);
                    }
                }
            }

            // Start: small cyan dot. End: larger yellow dot.
            var start = Center(pts[0].x, pts[0].y);
            // The start dot is drawn even for a single-point route; the end dot and its label need
            // at least two points.
            ctx.DrawEllipse(RouteBrush, new Pen(Brushes.Black, 1), start, lineWidth * 1.2, lineWidth * 1.2);
            if (pts.Count > 1)
            {
                var end = Center(pts[^1].x, pts[^1].y);
                ctx.DrawEllipse(RouteEndBrush, new Pen(Brushes.Black, 1), end, lineWidth * 1.6, lineWidth * 1.6);
                // The "turns back" label appears under the end dot only while the route is being
                // edited and tiles are at least 16 pixels.
                if (editing && ts >= 16)
                    DrawLabel(ctx, "turns back", new Point(end.X, end.Y + lineWidth * 2 + 2), 9, centered: true);
            }

            // Seconds waited on each stop.
            if (ts >= 10)
                foreach (var st in pts)
                {
                    // Only stops with a positive wait get a pill, placed above the tile. The
                    // format shows up to two decimals with a dot in any culture, so 1.5 reads
                    // "1.5s", 2 reads "2s" and 0.333 reads "0.33s". The text size is 35% of the
                    // tile size, kept between 9 and 13.
                    if (st.dwell <= 0) continue;
                    var c = Center(st.x, st.y);
                    var txt = new FormattedText("⏱ " + st.dwell.ToString("0.##", CultureInfo.InvariantCulture) + "s",
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        Typeface.Default, Math.Clamp(ts * 0.35, 9, 13), Brushes.Black);
                    var pill = new Rect(c.X - txt.Width / 2 - 4, c.Y - ts * 0.5 - txt.Height - 4,
                                        txt.Width + 8, txt.Height + 2);
                    ctx.FillRectangle(WaitBrush, pill, 3);
                    ctx.DrawText(txt, new Point(pill.X + 4, pill.Y + 1));
                }
        }

        /// <summary>
        /// Position beside the last point of the route being drawn where the prompt
        /// panel goes, or null when the prompt is hidden.
        /// </summary>
        public event EventHandler<Point?>? PathPromptAnchorChanged;
        /// <summary>
        /// Last anchor sent, so the event fires only on change, including a change to null.
        /// </summary>
        private Point? _lastPromptAnchor;

        /// <summary>
        /// Places the prompt 6 pixels right of the last route tile, level with its top, while a
        /// route is being edited with its prompt shown; otherwise the anchor is null.
        /// </summary>
        private void UpdatePromptAnchor()
        {
            Point? anchor = null;
            if (_vm is { IsPathEditing: true, PathPromptVisible: true } && _vm.PathPoints.Count > 0)
            {
                var tip = _vm.PathPoints[^1];
                var t = TileRectPx(tip.X, tip.Y);
                anchor = new Point(t.Right + 6, t.Top);
            }
            if (anchor != _lastPromptAnchor)
            {
                _lastPromptAnchor = anchor;
                PathPromptAnchorChanged?.Invoke(this, anchor);
            }
        }

        /// <summary>
        /// Draws text on a filled background padded 3 pixels left and right and 1 pixel above and
        /// below; when centred, the text is shifted left by half its width.
        /// </summary>
        private void DrawLabel(DrawingContext ctx, string text, Point at, double size, bool centered = false)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Typeface.Default, size, LabelFg);
            var pos = centered ? new Point(at.X - ft.Width / 2, at.Y) : at;
            ctx.FillRectangle(LabelBg, new Rect(pos.X - 3, pos.Y - 1, ft.Width + 6, ft.Height + 2));
            ctx.DrawText(ft, pos);
        }

        /// <summary>
        /// All tiles of a stamp come from one sheet; empty cells are skipped by `DrawTile`.
        /// </summary>
        private void DrawStampPreview(DrawingContext ctx, TileStamp st, int x, int y)
        {
            if (_vm is null) return;
            var sheet = _vm.Assets.GetSheet(st.Sheet);
            for (int j = 0; j < st.Height; j++)
                for (int i = 0; i < st.Width; i++)
                    DrawTile(ctx, sheet, st[i, j], TileRectPx(x + i, y + j));
        }

        /// <summary>
        /// Clipboard layers are flat arrays in row-major order, so cell (i, j) is at j × Width + i,
        /// e.g. (1, 2) in a 3-wide block is index 7. Each tile loads its own sheet from its id, and
        /// all eight layers are stacked in order.
        /// </summary>
        private void DrawBlockPreview(DrawingContext ctx, ClipboardBlock block, int x, int y)
        {
            if (_vm is null) return;
            for (int l = 0; l < MapData.LayerCount; l++)
                for (int j = 0; j < block.Height; j++)
                    for (int i = 0; i < block.Width; i++)
                    {
                        int id = block.Layers[l][j * block.Width + i];
                        if (TileId.IsEmpty(id)) continue;
                        DrawTile(ctx, _vm.Assets.GetSheet(TileId.Sheet(id)), id, TileRectPx(x + i, y + j));
                    }
        }

        /// <summary>
        /// The tile id gives a column and row in the sheet's 32-pixel grid, which becomes the
        /// source rectangle; a missing sheet leaves a magenta square instead.
        /// </summary>
        private static void DrawTile(DrawingContext ctx, Bitmap? sheet, int id, Rect dest)
        {
            if (TileId.IsEmpty(id)) return;
            if (sheet is null) { ctx.FillRectangle(MissingBrush, dest); return; }
            var src = new Rect(TileId.Col(id) * TileId.TileSize, TileId.Row(id) * TileId.TileSize, TileId.TileSize, TileId.TileSize);
            ctx.DrawImage(sheet, src, dest);
        }

        /// <summary>
        /// Returns the cached bitmap and refreshes its stamp on a hit. On a miss, it first scans
        /// the chunk for any tile, and an empty chunk is cached as a null entry with no bitmap.
        /// Otherwise it bakes the tiles at 32 pixels each at 96 DPI, so one bitmap pixel is one
        /// device-independent pixel.
        /// </summary>
        private RenderTargetBitmap? GetChunk(MapData map, int layer, int cx, int cy)
        {
            var key = (layer, cx, cy);
            if (_chunks.TryGetValue(key, out var entry))
            {
                entry.LastUsed = _frame;
                return entry.Bitmap;
            }

            RenderTargetBitmap? bmp = null;
            int ox = cx * ChunkTiles, oy = cy * ChunkTiles;
            bool anyContent = false;
            // The break leaves only the inner loop; the outer loop's `!anyContent` test then ends
            // the scan.
            for (int j = 0; j < ChunkTiles && !anyContent; j++)
                for (int i = 0; i < ChunkTiles; i++)
                    if (!TileId.IsEmpty(map.Get(layer, ox + i, oy + j))) { anyContent = true; break; }

            if (anyContent && _vm is not null)
            {
                bmp = new RenderTargetBitmap(new PixelSize(ChunkPx, ChunkPx), new Vector(96, 96));
                // The drawing context is disposed at the end of this block, finishing the bitmap
                // before it is cached and drawn.
                using var rtc = bmp.CreateDrawingContext();
                for (int j = 0; j < ChunkTiles; j++)
                    for (int i = 0; i < ChunkTiles; i++)
                    {
                        int id = map.Get(layer, ox + i, oy + j);
                        if (TileId.IsEmpty(id)) continue;
                        var dest = new Rect(i * TileId.TileSize, j * TileId.TileSize, TileId.TileSize, TileId.TileSize);
                        DrawTile(rtc, _vm.Assets.GetSheet(TileId.Sheet(id)), id, dest);
                    }
            }

            _chunks[key] = new ChunkEntry { Bitmap = bmp, LastUsed = _frame };
            return bmp;
        }

        /// <summary>
        /// Does nothing until the cache passes 320 entries, then removes the least recently drawn
        /// down to 240. For example, 330 entries lose 90. The oldest are collected with `ToList`
        /// first because the dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void EvictChunks()
        {
            if (_chunks.Count <= MaxCachedChunks) return;
            foreach (var kv in _chunks.OrderBy(k => k.Value.LastUsed).Take(_chunks.Count - MaxCachedChunks + 80).ToList())
            {
                kv.Value.Bitmap?.Dispose();
                _chunks.Remove(kv.Key);
            }
        }

        // ---------- Input ----------

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // Taking focus on press lets the key shortcuts and the Space-to-pan flag work after a
            // click.
            base.OnPointerPressed(e);
            Focus();
            if (_vm is null) return;

            var point = e.GetCurrentPoint(this);
            var props = point.Properties;
            _lastPointer = point.Position;
            var tile = ToTile(point.Position);
            var map = _vm.Document.Map;

            // `&&` binds tighter than `||`, so this means the middle button, or the left button
            // while Space is held; either starts a plain pan.
            if (props.IsMiddleButtonPressed || props.IsLeftButtonPressed && _spaceDown)
            {
                _drag = DragMode.Pan; e.Pointer.Capture(this); return;
            }
            // The right button also pans, but its press point is saved so that the release can
            // turn a short press into a pick or a route undo.
            if (props.IsRightButtonPressed)
            {
                _drag = DragMode.Pan;
                _rightPressPos = point.Position;
                _rightPressTile = tile;
                _rightMoved = false;
                e.Pointer.Capture(this);
                return;
            }
            if (!props.IsLeftButtonPressed) return;
            // Capture keeps move and release events coming while the pointer is outside the
            // control, so drags always end.
            e.Pointer.Capture(this);

            // Pasting and route editing come before the current tool, and each takes a single
            // click with no drag.
            if (_vm.IsPasting)
            {
                _vm.PasteAt(tile.x, tile.y);
                return;
            }

            if (_vm.IsPathEditing)
            {
                _vm.PathClick(tile.x, tile.y);
                return;
            }

            switch (_vm.CurrentTool)
            {
                // `BeginStroke` opens a named stroke that `EndStroke` closes on release; each
                // painted tile between the two belongs to that stroke.
                case ToolKind.Draw:
                    _vm.BeginStroke("Paint");
                    _vm.PaintAt(tile.x, tile.y);
                    _lastPaintTile = tile;
                    _drag = DragMode.Paint;
                    break;

                case ToolKind.Erase:
                    _vm.BeginStroke("Erase");
                    _vm.EraseAt(tile.x, tile.y);
                    _lastPaintTile = tile;
                    _drag = DragMode.Erase;
                    break;

                // Fill acts once on press and starts no drag.
                case ToolKind.Fill:
                    _vm.FillAt(tile.x, tile.y);
                    break;

                // Selection checks the clicked tile in order: an NPC, then a link, then an area.
                // An area drag starts only inside the map, beginning as a 1×1 rectangle; clicking
                // outside the map clears the selection.
                case ToolKind.Select:
                    var npcHit = map.NpcAt(tile.x, tile.y);
                    if (npcHit is not null)
                    {
                        _vm.SelectNpc(npcHit);
                        _vm.Selection = null;
                    }
                    else if (map.LinkAt(tile.x, tile.y) is { } linkHit)
                    {
                        _vm.SelectLink(linkHit);
                        _vm.Selection = null;
                    }
                    else
                    {
                        _vm.ClearNpcSelection();
                        _vm.ClearLinkSelection();
                        if (!map.InBounds(tile.x, tile.y)) { _vm.Selection = null; break; }
                        _dragStartTile = tile;
                        _vm.Selection = new TileRect(tile.x, tile.y, 1, 1);
                        _drag = DragMode.Select;
                    }
                    break;

                // Pressing on an existing NPC selects it and starts a move drag; an empty tile is
                // passed to the view model's NPC tool.
                case ToolKind.Npc:
                    var existing = map.NpcAt(tile.x, tile.y);
                    if (existing is not null)
                    {
                        _vm.SelectNpc(existing);
                        _dragNpc = existing;
                        _dragObjectOrigin = (existing.X, existing.Y);
                        _drag = DragMode.MoveNpc;
                    }
                    else
                    {
                        _vm.NpcToolClick(tile.x, tile.y);
                    }
                    break;

                // Works like the NPC tool, but for map links.
                case ToolKind.Link:
                    var linkExisting = map.LinkAt(tile.x, tile.y);
                    if (linkExisting is not null)
                    {
                        _vm.SelectLink(linkExisting);
                        _dragLink = linkExisting;
                        _dragObjectOrigin = (linkExisting.X, linkExisting.Y);
                        _drag = DragMode.MoveLink;
                    }
                    else
                    {
                        _vm.LinkToolClick(tile.x, tile.y);
                    }
                    break;
            }

            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_vm is null) return;
            var p = e.GetPosition(this);
            var tile = ToTile(p);
            // The view model is told about the hover only when the tile changes or the pointer
            // comes back in, not on every move.
            bool tileChanged = tile != _hoverTile || !_hoverInside;
            _hoverTile = tile;
            _hoverInside = true;
            if (tileChanged) _vm.HoverTile(tile.x, tile.y);

            switch (_drag)
            {
                // Pans by the pointer's movement since the last event. Once the pointer has moved
                // more than 4 pixels on either axis from the right-press point, the right release
                // no longer counts as a click.
                case DragMode.Pan:
                    if (!_rightMoved)
                    {
                        if (Math.Abs(p.X - _rightPressPos.X) > 4 || Math.Abs(p.Y - _rightPressPos.Y) > 4)
                            _rightMoved = true;
                    }
                    _origin = _origin + (p - _lastPointer);
                    InvalidateVisual();
                    break;

                case DragMode.Paint:
                case DragMode.Erase:
                    // When the pointer skips tiles in one move, `Line` fills the gap from the last
                    // painted tile. It leaves out that tile, which is already painted, and
                    // includes the new one.
                    if (tile != _lastPaintTile)
                    {
                        foreach (var (lx, ly) in Line(_lastPaintTile, tile))
                        {
                            if (_drag == DragMode.Paint) _vm.PaintAt(lx, ly);
                            else _vm.EraseAt(lx, ly);
                        }
                        _lastPaintTile = tile;
                    }
                    break;

                case DragMode.Select:
                    var map = _vm.Document.Map;
                    // The moving corner is kept inside the map, so the selection rectangle never
                    // reaches past the map edges.
                    int cx = Math.Clamp(tile.x, 0, map.Width - 1);
                    int cy = Math.Clamp(tile.y, 0, map.Height - 1);
                    _vm.Selection = TileRect.FromCorners(_dragStartTile.x, _dragStartTile.y, cx, cy);
                    break;

                case DragMode.MoveNpc:
                    // The NPC is moved directly each time the tile changes, but only to tiles
                    // inside the map; the view model is only asked to record the move on release.
                    if (_dragNpc is not null && _vm.Document.Map.InBounds(tile.x, tile.y))
                    {
                        if (_dragNpc.X != tile.x || _dragNpc.Y != tile.y)
                        {
                            _dragNpc.X = tile.x;
                            _dragNpc.Y = tile.y;
                            _vm.Document.NotifyObjectsChanged();
                        }
                    }
                    break;

                case DragMode.MoveLink:
                    if (_dragLink is not null && _vm.Document.Map.InBounds(tile.x, tile.y))
                    {
                        if (_dragLink.X != tile.x || _dragLink.Y != tile.y)
                        {
                            _dragLink.X = tile.x;
                            _dragLink.Y = tile.y;
                            _vm.Document.NotifyObjectsChanged();
                        }
                    }
                    break;
            }

            // Updated on every move, so the next pan step uses only the movement since this event.
            _lastPointer = p;
            // Repaints only when the hovered tile changed; panning has already asked for its own
            // repaint.
            if (tileChanged) InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            e.Pointer.Capture(null);
            if (_vm is null) { _drag = DragMode.None; return; }

            switch (_drag)
            {
                case DragMode.Pan:
                    // A right-button press that never moved counts as a click. During route
                    // editing it undoes the last point; with Draw, Erase or Fill it picks the tile
                    // under the press point.
                    if (e.InitialPressMouseButton == MouseButton.Right && !_rightMoved)
                    {
                        if (_vm.IsPathEditing)
                            _vm.PathUndoCommand.Execute(null);
                        else
                        {
                            var tool = _vm.CurrentTool;
                            if (tool == ToolKind.Draw || tool == ToolKind.Erase || tool == ToolKind.Fill)
                                _vm.PickTile(_rightPressTile.x, _rightPressTile.y);
                        }
                    }
                    break;

                case DragMode.Paint:
                case DragMode.Erase:
                    _vm.EndStroke();
                    break;

                case DragMode.MoveNpc:
                    // The NPC goes back to its starting tile before `MoveNpc` is given the drop
                    // tile, so the view model applies the whole move from the original position.
                    if (_dragNpc is not null)
                    {
                        int ox = _dragNpc.X, oy = _dragNpc.Y;
                        _dragNpc.X = _dragObjectOrigin.x;
                        _dragNpc.Y = _dragObjectOrigin.y;
                        _vm.MoveNpc(_dragNpc, ox, oy);
                        _vm.Document.NotifyObjectsChanged();
                    }
                    _dragNpc = null;
                    break;

                case DragMode.MoveLink:
                    if (_dragLink is not null)
                    {
                        int ox = _dragLink.X, oy = _dragLink.Y;
                        _dragLink.X = _dragObjectOrigin.x;
                        _dragLink.Y = _dragObjectOrigin.y;
                        _vm.MoveLink(_dragLink, ox, oy);
                        _vm.Document.NotifyObjectsChanged();
                    }
                    _dragLink = null;
                    break;
            }

            // Resets the drag mode after every release, including releases that started no drag.
            _drag = DragMode.None;
            InvalidateVisual();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            _hoverInside = false;
            // (−1, −1) tells the view model that no tile is hovered.
            _vm?.HoverTile(-1, -1);
            InvalidateVisual();
        }

        /// <summary>
        /// Each wheel notch zooms in by 1.25× or out by 1/1.25, within 0.125 to 8, scaling about
        /// the cursor so the point under it stays fixed. For example, zoom 1 → 1.25 at anchor (200,
        /// 100) with origin (0, 0) gives origin (−50, −25), and the cursor stays over tile 6. A
        /// sideways scroll with no vertical part leaves the zoom alone.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (_vm is null || e.Delta.Y == 0) return;
            var anchor = e.GetPosition(this);
            double factor = e.Delta.Y > 0 ? 1.25 : 1 / 1.25;
            double newZoom = Math.Clamp(_vm.Zoom * factor, 0.125, 8);
            double ratio = newZoom / _vm.Zoom;
            _origin = anchor - (anchor - _origin) * ratio;
            _zoomFromWheel = true;
            _vm.Zoom = newZoom;
            _zoomFromWheel = false;
            _appliedZoom = newZoom;
            // The hovered tile is recomputed because the zoom changes which tile lies under the
            // cursor.
            _hoverTile = ToTile(anchor);
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_vm is null) return;
            // A key with any modifier is ignored unless it is Space, leaving modifier shortcuts to
            // other handlers.
            if (e.KeyModifiers != KeyModifiers.None && e.Key != Key.Space) return;

            // Route painting is its own little world.
            if (_vm.IsPathEditing && e.Key != Key.Space)
            {
                // While a route is edited, only Backspace, Enter, Escape and W act and other
                // letters are swallowed; Space falls through to the main switch so panning still
                // works.
                switch (e.Key)
                {
                    case Key.Back:
                        _vm.PathUndoCommand.Execute(null);
                        e.Handled = true; return;
                    case Key.Enter:
                        _vm.PathFinishCommand.Execute(null);
                        e.Handled = true; return;
                    case Key.Escape:
                        _vm.PathCancelCommand.Execute(null);
                        e.Handled = true; return;
                    case Key.W:
                        _vm.PathAddWaitCommand.Execute(null);
                        e.Handled = true; return;
                }
                return;
            }

            switch (e.Key)
            {
                case Key.Space: _spaceDown = true; e.Handled = true; break;
                case Key.S: _vm.CurrentTool = ToolKind.Select; e.Handled = true; break;
                case Key.D: _vm.CurrentTool = ToolKind.Draw; e.Handled = true; break;
                case Key.E: _vm.CurrentTool = ToolKind.Erase; e.Handled = true; break;
                case Key.F: _vm.CurrentTool = ToolKind.Fill; e.Handled = true; break;
                case Key.N: _vm.PaletteMode = PaletteMode.Npcs; e.Handled = true; break;
                case Key.P: _vm.PaletteMode = PaletteMode.Pokemon; e.Handled = true; break;
                case Key.T: _vm.PaletteMode = PaletteMode.Tiles; e.Handled = true; break;
                case Key.L: _vm.CurrentTool = ToolKind.Link; e.Handled = true; break;
                case Key.G: _vm.ShowGrid = !_vm.ShowGrid; e.Handled = true; break;
                // The number keys on both the top row and the keypad pick layers 0–7.
                case Key.D1: case Key.NumPad1: _vm.CurrentLayer = 0; e.Handled = true; break;
                case Key.D2: case Key.NumPad2: _vm.CurrentLayer = 1; e.Handled = true; break;
                case Key.D3: case Key.NumPad3: _vm.CurrentLayer = 2; e.Handled = true; break;
                case Key.D4: case Key.NumPad4: _vm.CurrentLayer = 3; e.Handled = true; break;
                case Key.D5: case Key.NumPad5: _vm.CurrentLayer = 4; e.Handled = true; break;
                case Key.D6: case Key.NumPad6: _vm.CurrentLayer = 5; e.Handled = true; break;
                case Key.D7: case Key.NumPad7: _vm.CurrentLayer = 6; e.Handled = true; break;
                case Key.D8: case Key.NumPad8: _vm.CurrentLayer = 7; e.Handled = true; break;
                case Key.Escape: _vm.CancelCommand.Execute(null); e.Handled = true; break;
                case Key.Delete:
                case Key.Back:
                    // Delete and Backspace remove the selected NPC first, then the selected link,
                    // and otherwise the tile selection.
                    if (_vm.HasNpcSelection) _vm.DeleteNpcCommand.Execute(null);
                    else if (_vm.HasLinkSelection) _vm.DeleteLinkCommand.Execute(null);
                    else _vm.DeleteSelectionCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Add: case Key.OemPlus: _vm.ZoomInCommand.Execute(null); e.Handled = true; break;
                case Key.Subtract: case Key.OemMinus: _vm.ZoomOutCommand.Execute(null); e.Handled = true; break;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Releasing Space ends Space-panning for the next left press.
            if (e.Key == Key.Space) _spaceDown = false;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            // Also cleared when focus is lost, since the Space key-up may then go to another
            // control and panning would otherwise stay on.
            _spaceDown = false;
        }

        /// <summary>
        /// Walks the tiles from a to b with integer error steps, yielding each tile after a up to
        /// and including b. For example, (0,0) to (3,1) yields (1,0), (2,1), (3,1). When a carries
        /// the `int.MinValue` marker, only b is yielded. The guard caps the walk at 100000 steps.
        /// </summary>
        private static IEnumerable<(int x, int y)> Line((int x, int y) a, (int x, int y) b)
        {
            if (a.x == int.MinValue) { yield return b; yield break; }
            int dx = Math.Abs(b.x - a.x), dy = -Math.Abs(b.y - a.y);
            int sx = a.x < b.x ? 1 : -1, sy = a.y < b.y ? 1 : -1;
            int err = dx + dy;
            int x = a.x, y = a.y;
            int guard = 0;
            while ((x != b.x || y != b.y) && guard++ < 100000)
            {
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
                yield return (x, y);
            }
        }
    }
}
