/*
 * Runs a real-time play test of the edited map: a 16 ms dispatcher timer calls Tick, which turns
 * held keys into tile-to-tile glides for the player, moves each NPC walker back and forth along
 * its route, and invalidates the control so Render redraws. Attach must come first; it places the
 * player on the view model's start tile and builds one walker per map NPC. Detach stops the timer
 * and drops the view model, so Tick and Render return early. Player and walkers reserve both their
 * current and target tiles, so no two actors enter the same tile. Render centers the camera on the
 * player's fractional position and draws lower layers, then actors sorted by row, then upper
 * layers, the optional collision layer and a HUD.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelmeRex.Editing;
using SelmeRex.Models;
using SelmeRex.Rendering;
using SelmeRex.ViewModels;

namespace SelmeRex.Views;

/// Free-roam play test: RMXP-style continuous movement over tile sheets and
/// character sprites, camera centered on the player, tall (player-layer) tiles
/// drawn over the player, NPCs patrolling their parsed routes.
public sealed class TestView : Control
{
    const double Zoom = 2;
    /// <summary>
    /// At 4 tiles per second one step takes 0.25 s, about 16 timer ticks; running halves that.
    /// </summary>
    const double WalkSpeed = 4;    // tiles per second
    const double RunSpeed = 8;
    /// <summary>
    /// NPCs take 0.4 s per tile, slower than a walking player.
    /// </summary>
    const double NpcSpeed = 2.5;
    /// <summary>
    /// Sheet columns played while moving; column 1 doubles as the standing frame.
    /// </summary>
    static readonly int[] WalkCycle = [0, 1, 2, 1];

    MainViewModel? _vm;
    readonly DispatcherTimer _timer = new()
        { Interval = System.TimeSpan.FromMilliseconds(16) }; // ~60 Hz
    readonly System.Diagnostics.Stopwatch _clock = new();

    // Player state.
    (int X, int Y) _tile, _target;
    double _px, _py;  // fractional for the walk glide
    bool _moving;
    double _progress; // 0..1 glide from _tile to _target
    Facing _facing = Facing.Down;
    /// <summary>
    /// Accumulates frame steps while moving; its integer part indexes WalkCycle, and it is reset to
    /// 0 when the player stops, so each walk starts on frame 0.
    /// </summary>
    double _animClock;

    // Held keys, for continuous movement while one direction is held.
    readonly HashSet<Key> _keys = new();

    static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#000000"));
    /// <summary>
    /// Magenta tint marking a tile or actor whose sheet or sprite bitmap is not loaded.
    /// </summary>
    static readonly IBrush MissingBrush = new SolidColorBrush(Color.FromArgb(160, 255, 0, 255));
    static readonly IBrush Shadow = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
    static readonly IBrush HudBg = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0));

    /// <summary>
    /// One walker per map NPC, rebuilt by Attach; an NPC without a usable route keeps an empty
    /// Route and never moves.
    /// </summary>
    readonly List<Walker> _walkers = [];
    /// <summary>
    /// Toggled by the C key; when set, Render draws layer 7 at 60% opacity.
    /// </summary>
    bool _showCollision;

    /// <summary>
    /// Runtime state for one patrolling NPC: Index is the route point it stands on or leaves from,
    /// and Dir (+1 or -1) picks the neighbour it heads to, so the route is walked forward, then
    /// backward. Tile and Target fall back to the NPC's own position when the route is empty.
    /// </summary>
    sealed class Walker
    {
        public required Npc Npc;
        public List<(int X, int Y, double Wait)> Route = [];
        public int Index, Dir = 1;           // segment index moving toward index+Dir
        public bool Moving;
        /// <summary>
        /// Progress runs from 0 to 1 across one step; WaitLeft counts down the seconds before the
        /// next step.
        /// </summary>
        public double Progress, WaitLeft;
        public Facing Facing;
        public double Anim;                  // adds walk-cycle phase while moving
        public double Px, Py;                // drawn (fractional) position
        public (int X, int Y) Tile => Route.Count > 0
            ? (Route[Index].X, Route[Index].Y) : (Npc.X, Npc.Y);
        public (int X, int Y) Target => Route.Count > 0
            ? (Route[Index + Dir].X, Route[Index + Dir].Y) : Tile;
    }

    /// <summary>
    /// Focusable so the control receives key events; nearest-neighbour scaling keeps 32-pixel tiles
    /// sharp when they are drawn at 64 units.
    /// </summary>
    public TestView()
    {
        Focusable = true;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Resets the play test for vm: the player stands idle on FindStartTile, every walker is
    /// rebuilt from its NPC's Path text, and the clock restarts just before the timer so the first
    /// tick's dt starts near zero.
    /// </summary>
    public void Attach(MainViewModel vm)
    {
        _vm = vm;
        _tile = vm.FindStartTile();
        _target = _tile;
        _px = _tile.X; _py = _tile.Y;
        _moving = false;

        _walkers.Clear();
        foreach (var npc in vm.Document.Map.Npcs)
        {
            var w = new Walker { Npc = npc, Facing = npc.Facing, Px = npc.X, Py = npc.Y };
            var steps = NpcPath.Parse(npc.Path);
            if (steps.Count > 0)
            {
                w.Route = NpcPath.Expand(npc.X, npc.Y, steps);
                // A route of two or more points starts with the first point's wait; a one-point
                // route is cleared, leaving the NPC standing.
                if (w.Route.Count >= 2) w.WaitLeft = w.Route[0].Wait;
                else w.Route.Clear(); // path with nowhere to go: just stand there
            }
            _walkers.Add(w);
        }

        _clock.Restart();
        _timer.Start();
        InvalidateVisual();
    }

    /// <summary>
    /// Called when the window closes: clearing _vm makes any later Tick or Render return early, and
    /// clearing the keys stops a held direction from carrying into the next Attach.
    /// </summary>
    public void Detach()
    {
        _timer.Stop();
        _keys.Clear();
        _vm = null;
    }

    void Tick()
    {
        if (_vm is null) return;
        // dt is capped at 0.1 s so a stalled frame can't push progress far: after a 0.5 s hitch a
        // walking player advances 0.4 of a tile, not 2.
        double dt = System.Math.Min(0.1, _clock.Elapsed.TotalSeconds);
        _clock.Restart();

        // Start a new step when idle and a direction is held.
        if (!_moving && HeldDirection() is var (dx, dy, dir))
        {
            // Facing turns even when the step is blocked, so pressing into a wall turns the player
            // toward it.
            _facing = dir;
            int tx = _tile.X + dx, ty = _tile.Y + dy;
            if (Free(tx, ty))
            {
                _target = (tx, ty);
                _moving = true;
                _progress = 0;
            }
        }

        if (_moving)
        {
            // Shift is read on each tick, so pressing or releasing it changes speed mid-step.
            bool running = _keys.Contains(Key.LeftShift) || _keys.Contains(Key.RightShift);
            double speed = running ? RunSpeed : WalkSpeed;
            // At walk speed a 16 ms tick adds 0.064.
            _progress += speed * dt;
            _animClock += dt * (running ? 12.0 : 8.0); // cycle frames per step length

            if (_progress >= 1)
            {
                // Arrive, then roll straight into a held direction if there is one.
                _tile = _target;
                _px = _tile.X; _py = _tile.Y;
                _moving = false;
                // Checking again on arrival lets a held key chain steps with no idle tick between
                // them.
                if (HeldDirection() is var (ndx, ndy, ndir))
                {
                    _facing = ndir;
                    int tx = _tile.X + ndx, ty = _tile.Y + ndy;
                    if (Free(tx, ty))
                    {
                        _target = (tx, ty);
                        _moving = true;
                        // Overshoot carries into the next step: arriving at progress 1.05 starts
                        // the next step at 0.05, so held movement keeps an even pace. If the next
                        // tile is blocked, the player stops and the overshoot is dropped.
                        _progress = System.Math.Max(0, _progress - 1);
                    }
                }
            }
            // Example: from (3, 4) toward (4, 4) at progress 0.25, the player is drawn at (3.25,
            // 4).
            if (_moving)
            {
                _px = _tile.X + (_target.X - _tile.X) * _progress;
                _py = _tile.Y + (_target.Y - _tile.Y) * _progress;
            }
        }
        else
        {
            _animClock = 0;
        }

        // Walkers update after the player, so a tile the player has just reserved as a target
        // already counts as occupied for them on this tick.
        foreach (var w in _walkers) TickWalker(w, dt);

        InvalidateVisual();
    }

    /// A tile is free to step into when it terrain-allows and no NPC occupies it
    /// or is moving into it.
    bool Free(int x, int y)
    {
        // Only terrain and walkers are checked here; the player is not in the walker list.
        if (_vm is null || !_vm.IsWalkableTerrain(x, y)) return false;
        foreach (var w in _walkers)
        {
            if (w.Tile == (x, y)) return false;
            if (w.Moving && w.Target == (x, y)) return false;
        }
        return true;
    }

    /// <summary>
    /// NPC counterpart of Free: blocks on the player's tile and target and on other walkers' tiles
    /// and targets, but does not consult terrain, so routes are taken as given.
    /// </summary>
    bool OccupiedByOther(Walker me, int x, int y)
    {
        if (_tile == (x, y)) return true;
        if (_moving && _target == (x, y)) return true;
        foreach (var w in _walkers)
        {
            if (w == me) continue;
            if (w.Tile == (x, y)) return true;
            if (w.Moving && w.Target == (x, y)) return true;
        }
        return false;
    }

    void TickWalker(Walker w, double dt)
    {
        if (w.Route.Count < 2) return; // no route: the sprite stands, facing as set

        if (!w.Moving)
        {
            // While waiting, the walker shows its standing frame.
            if (w.WaitLeft > 0) { w.WaitLeft -= dt; w.Anim = 0; return; }
            // Reverses at either end before the next point is read, so Index + Dir stays inside
            // the route.
            if (w.Index + w.Dir < 0 || w.Index + w.Dir >= w.Route.Count) w.Dir = -w.Dir;
            var t = w.Route[w.Index + w.Dir];
            // Horizontal movement is tested first; only a purely vertical move picks Down or Up.
            w.Facing = t.X > w.Tile.X ? Facing.Right : t.X < w.Tile.X ? Facing.Left
                     : t.Y > w.Tile.Y ? Facing.Down : Facing.Up;
            // An occupied tile just makes the NPC wait a beat instead of
            // walking through.
            if (OccupiedByOther(w, t.X, t.Y)) { w.Anim = 0; return; }
            // A blocked walker keeps its new facing and retries on each tick until the tile
            // clears.
            w.Moving = true;
            w.Progress = 0;
        }

        // Overshoot past 1 is dropped on arrival, unlike the player's carry-over.
        w.Progress += NpcSpeed * dt;
        w.Anim += dt * 6;
        if (w.Progress >= 1)
        {
            // Arrival snaps the drawn position to the route point and loads that point's wait.
            w.Index += w.Dir;
            w.Moving = false;
            w.Px = w.Route[w.Index].X;
            w.Py = w.Route[w.Index].Y;
            w.WaitLeft = w.Route[w.Index].Wait;
            // At either end, Dir is pointed back into the route.
            if (w.Index == 0 || w.Index == w.Route.Count - 1)
            {
                w.Dir = w.Index == 0 ? 1 : -1;
                // Linger briefly at either end of the route.
                if (w.WaitLeft <= 0) w.WaitLeft = 0.5;
            }
        }
        else
        {
            // Tile and Target read Route[Index] and Route[Index + Dir], so the glide runs between
            // the same points the occupancy checks reserve.
            var (ax, ay) = w.Tile;
            var (bx, by) = w.Target;
            w.Px = ax + (bx - ax) * w.Progress;
            w.Py = ay + (by - ay) * w.Progress;
        }
    }

    (int X, int Y, Facing F)? HeldDirection()
    {
        // Checked in the order Up, Down, Left, Right, so when two are held the earlier one wins:
        // holding Up and Right walks up.
        if (_keys.Contains(Key.Up) || _keys.Contains(Key.W)) return (0, -1, Facing.Up);
        if (_keys.Contains(Key.Down) || _keys.Contains(Key.S)) return (0, 1, Facing.Down);
        if (_keys.Contains(Key.Left) || _keys.Contains(Key.A)) return (-1, 0, Facing.Left);
        if (_keys.Contains(Key.Right) || _keys.Contains(Key.D)) return (1, 0, Facing.Right);
        return null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // C toggles the overlay and is not added to the held keys.
        if (e.Key == Key.C)
        {
            _showCollision = !_showCollision; // RMXP's show-collision debug tint
            e.Handled = true;
            return;
        }
        // Escape is left unhandled so the window's KeyDown handler still receives it.
        if (e.Key == Key.Escape) return; // the window closes on Esc; don't track it
        // Every other key is tracked, including Shift, which Tick reads for running.
        _keys.Add(e.Key);
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // A key released while the view lacks focus never arrives here; OnLostFocus clears the set
        // for that case.
        _keys.Remove(e.Key);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        _keys.Clear(); // don't get stuck walking when the window loses focus
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Clicking the view takes focus back so key events reach it.
        Focus();
    }

    public override void Render(DrawingContext ctx)
    {
        // With no view model attached, only the black background is drawn.
        ctx.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
        if (_vm is null) return;
        var map = _vm.Document.Map;
        var assets = _vm.Assets;
        // Screen size of one tile: 32-pixel sheet cells drawn at twice their size.
        double ts = TileId.TileSize * Zoom;

        // Places the center of the player's tile at the control's center. Example: width 960 and
        // _px 10 give origin.X = 480 - 10.5 × 64 = -192, so the first column is floor(192 / 64) -
        // 1 = 2.
        Point origin = new(Bounds.Width / 2 - (_px + 0.5) * ts,
                           Bounds.Height / 2 - (_py + 0.5) * ts);

        // Visible tile range, clamped to the map.
        int tx0 = System.Math.Max(0, (int)System.Math.Floor(-origin.X / ts) - 1);
        int ty0 = System.Math.Max(0, (int)System.Math.Floor(-origin.Y / ts) - 2); // tall tiles
        // Continuing the example, the last column is ceil((960 + 192) / 64) + 1 = 19, then clamped
        // to the map's last column; the extra tile on each side covers partly visible edges.
        int tx1 = System.Math.Min(map.Width - 1, (int)System.Math.Ceiling((Bounds.Width - origin.X) / ts) + 1);
        int ty1 = System.Math.Min(map.Height - 1, (int)System.Math.Ceiling((Bounds.Height - origin.Y) / ts) + 1);

        Rect TileRect(double x, double y) =>
            new(origin.X + x * ts, origin.Y + y * ts, ts, ts);

        void DrawLayer(int layer)
        {
            for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
            {
                // TileId decodes a sheet, column and row from the id, giving a 32-pixel source
                // cell; empty ids are skipped.
                int gid = map.Get(layer, tx, ty);
                if (TileId.IsEmpty(gid)) continue;
                var bmp = assets.GetSheet(TileId.Sheet(gid));
                var dst = TileRect(tx, ty);
                // A missing sheet shows as a magenta square instead of leaving a hole.
                if (bmp is null) { ctx.FillRectangle(MissingBrush, dst); continue; }
                var src = new Rect(TileId.Col(gid) * TileId.TileSize, TileId.Row(gid) * TileId.TileSize, TileId.TileSize, TileId.TileSize);
                ctx.DrawImage(bmp, src, dst);
            }
        }

        // Layers 0 to below - 1 draw under the actors, layers below to 6 draw over them, and layer
        // 7 is the collision overlay.
        int below = System.Math.Clamp(map.PlayerLayer, 0, MapData.TileLayerCount);

        // Ground layers below the player's layer.
        for (int l = 0; l < below; l++) DrawLayer(l);

        // Actors above the sheets, drawn in draw order (north → south) so
        // overlapping sprites nearer the bottom draw in front.
        var actors = _walkers
            .Select(w => (w.Px, w.Py, w.Npc.Sprite, w.Facing,
                          Frame: w.Moving ? WalkCycle[(int)w.Anim % WalkCycle.Length] : 1))
            .ToList();

        // Standing actors use frame 1, the middle column.
        int playerFrame = _moving ? WalkCycle[(int)_animClock % WalkCycle.Length] : 1;
        actors.Add((_px, _py, _vm.TestSprite, _facing, playerFrame));

        // The player is appended last, and OrderBy is stable, so on an equal row the player draws
        // over NPCs.
        foreach (var (x, y, sprite, face, walk) in actors.OrderBy(a => a.Py))
        {
            var dst = TileRect(x, y);
            // Soft shadow under the feet.
            ctx.FillRectangle(Shadow,
                new Rect(dst.X + ts * 0.15, dst.Y + ts * 0.55, ts * 0.7, ts * 0.4));
            var bmp = assets.GetSprite(sprite);
            // RMXP sprites are two tiles tall, centered, standing on their
            // tile. Character sprites are read out of their 4×4 walk sheet.
            var rect = new Rect(dst.X - ts / 2, dst.Y - ts, ts * 2, ts * 2);
            // A missing sprite is marked with a magenta square on its tile; its shadow has already
            // been drawn.
            if (bmp is null) { ctx.FillRectangle(MissingBrush, dst); continue; }
            if (AssetStore.IsWalkingSheet(sprite))
            {
                // Cells are taken as square, a quarter of the sheet width: the walk frame picks
                // the column, and RowFor picks the row from the facing.
                int cell = bmp.PixelSize.Width / 4;
                var charSrc = new Rect(cell * walk, cell * assets.RowFor(sprite, face), cell, cell);
                ctx.DrawImage(bmp, charSrc, rect);
            }
            else
            {
                // Free-size sprites: anchored at the bottom of the tile,
                // aspect-fit into the two-tile RMXP slot.
                double s = System.Math.Min(rect.Width / bmp.PixelSize.Width,
                                           rect.Height / bmp.PixelSize.Height);
                // Example: a 64 × 96 bitmap in the 128 × 128 slot gets s = min(2, 1.33) = 1.33 and
                // is drawn about 85 × 128.
                double w = bmp.PixelSize.Width * s, h = bmp.PixelSize.Height * s;
                ctx.DrawImage(bmp, new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height),
                    new Rect(rect.X + (rect.Width - w) / 2, rect.Bottom - h, w, h));
            }
        }

        // Player-layer tiles and everything above draw over the player.
        for (int l = below; l < MapData.TileLayerCount; l++) DrawLayer(l);

        // Show-collision preview (RMXP's debug tint): collision shading over
        // the map, toggled with C.
        if (_showCollision)
            using (ctx.PushOpacity(0.6))
                DrawLayer(MapData.CollisionLayer);

        // Test HUD: position readout and controls, top-left overlay.
        var hud = new FormattedText(
            $"({_tile.X}, {_tile.Y})   Arrows / WASD walk · Shift run · C collision {(_showCollision ? "on" : "off")} · Esc close",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, 13, Brushes.White);
        // The box is sized from the measured text, with 10 units of padding left and right, 5
        // above and below, and a corner radius of 5.
        ctx.FillRectangle(HudBg,
            new Rect(8, 8, hud.Width + 20, hud.Height + 10), 5);
        ctx.DrawText(hud, new Point(18, 13));
    }
}
