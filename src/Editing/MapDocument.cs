/*
 * Holds the open map with its undo and redo stacks and its dirty flag. Changes are reported
 * through two events: Changed says what to repaint, and HistoryChanged says the history or dirty
 * flag moved. Whole commands go through Execute, which applies them and then records them. Paint
 * strokes are applied tile by tile as they happen and are recorded as one PaintCommand only when
 * the stroke ends. Undo and Redo end any live stroke first, so its tiles are on the stack before
 * anything is popped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeRex.Models;

namespace SelmeRex.Editing;

/// <summary>What kind of repaint a change needs. Painting knows exactly which tiles it touched;
/// anything coarser than that is <see cref="Everything"/>.</summary>
public sealed class MapChangedEventArgs : EventArgs
{
    /// <summary>Null means "Everything changed"; an empty list means "nothing changed" (object edits).</summary>
    public IReadOnlyList<TileChange>? Tiles { get; }
    public bool IsEverything => Tiles == null;
    public MapChangedEventArgs(IReadOnlyList<TileChange>? tiles) => Tiles = tiles;

    /// <summary>
    /// These are shared instances. ObjectsOnly's empty list tells listeners that no tile needs
    /// repainting.
    /// </summary>
    public static readonly MapChangedEventArgs Everything = new(null);
    public static readonly MapChangedEventArgs ObjectsOnly = new(Array.Empty<TileChange>());
}

/// <summary>
/// The open map plus its edit state: dirty flag and the undo/redo stacks.
/// All edits go through here so the UI never has to know how undo works.
/// </summary>
public sealed class MapDocument
{
    /// <summary>Generous on purpose: single-tile paint strokes are cheap.</summary>
    public const int MaxUndo = 500;

    private readonly Stack<IEditCommand> _undo = new();
    private readonly Stack<IEditCommand> _redo = new();
    /// <summary>
    /// Holds the stroke being painted; its tiles are already on the map, but it is not on the undo
    /// stack yet.
    /// </summary>
    private PaintCommand? _liveStroke;

    public MapDocument(MapData map, string? filePath = null)
    {
        Map = map;
        FilePath = filePath;
    }

    public MapData Map { get; private set; }
    public string? FilePath { get; set; }
    public bool IsDirty { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo.Peek().Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo.Peek().Label : null;

    public event EventHandler<MapChangedEventArgs>? Changed;
    public event EventHandler? HistoryChanged;

    public void ReplaceMap(MapData map, string? filePath = null)
    {
        Map = map;
        FilePath = filePath;
        // Both stacks are cleared, and any live stroke is dropped without being pushed. Nothing
        // recorded on the previous map can then be undone onto the new one.
        _undo.Clear();
        _redo.Clear();
        _liveStroke = null;
        IsDirty = false;
        Changed?.Invoke(this, MapChangedEventArgs.Everything);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkDirty()
    {
        IsDirty = true;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkSaved()
    {
        IsDirty = false;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Execute(IEditCommand command)
    {
        command.Do(Map);
        // Push clears the redo stack, so a new edit after an Undo discards what could have been
        // redone. HistoryChanged fires here, before Changed.
        Push(command);
        Changed?.Invoke(this, ArgsFor(command));
    }

    // --- paint strokes -----------------------------------------------------------------

    public void BeginStroke(string label)
    {
        EndStroke();
        _liveStroke = new PaintCommand(label);
    }

    /// <returns>True if the tile actually changed.</returns>
    public bool StrokeSet(int layer, int x, int y, int id)
    {
        // Painting without BeginStroke starts a stroke labelled "Paint", which EndStroke, Undo or
        // Redo later records. When Apply reports the tile unchanged, no event is raised.
        _liveStroke ??= new PaintCommand("Paint");
        if (!_liveStroke.Apply(Map, layer, x, y, id)) return false;
        Changed?.Invoke(this, new MapChangedEventArgs(new[] { new TileChange(layer, x, y, 0, id) }));
        return true;
    }

    public void EndStroke()
    {
        var s = _liveStroke;
        _liveStroke = null;
        // Strokes that changed nothing are dropped, so painting over identical tiles leaves no
        // empty undo step.
        if (s is { IsEmpty: false })
            Push(s);
    }

    // --- undo/redo ---------------------------------------------------------------------

    private void Push(IEditCommand command)
    {
        _undo.Push(command);
        _redo.Clear();
        // A Stack enumerates newest first. Take keeps the 500 newest and Reverse pushes them
        // oldest first, so their order survives; with 501 entries, only the oldest is lost.
        if (_undo.Count > MaxUndo)
        {
            // Keep only the newest entries.
            var keep = _undo.Take(MaxUndo).Reverse().ToList();
            _undo.Clear();
            foreach (var c in keep)
                _undo.Push(c);
        }
        IsDirty = true;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        EndStroke();
        if (_undo.Count == 0) return;
        var c = _undo.Pop();
        c.Undo(Map);
        _redo.Push(c);
        // Undo always sets IsDirty, even when it returns to the saved state. Only MarkSaved and
        // ReplaceMap clear the flag.
        IsDirty = true;
        Changed?.Invoke(this, ArgsFor(c));
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        EndStroke();
        if (_redo.Count == 0) return;
        var c = _redo.Pop();
        c.Do(Map);
        _undo.Push(c);
        IsDirty = true;
        Changed?.Invoke(this, ArgsFor(c));
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>NPC/link edits: repaint objects without touching the undo stack.</summary>
    public void NotifyObjectsChanged()
        => Changed?.Invoke(this, MapChangedEventArgs.ObjectsOnly);

    /// <summary>
    /// Paint commands repaint only their changed tiles, and NPC, link and settings commands repaint
    /// objects. Any command type not listed gets a full repaint.
    /// </summary>
    private static MapChangedEventArgs ArgsFor(IEditCommand c) => c switch
    {
        PaintCommand paint => new MapChangedEventArgs(paint.Changes),
        NpcAddCommand or NpcRemoveCommand or NpcEditCommand => MapChangedEventArgs.ObjectsOnly,
        LinkAddCommand or LinkRemoveCommand or LinkEditCommand => MapChangedEventArgs.ObjectsOnly,
        SettingsCommand => MapChangedEventArgs.ObjectsOnly,
        _ => MapChangedEventArgs.Everything,
    };
}
