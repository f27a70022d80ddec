/*
 * Implements undoable edits as IEditCommand objects, each with a Label, a Do that applies the edit
 * to a MapData and an Undo that reverses it. Tile painting records each cell change as it happens,
 * and resize and fill swap whole geometry snapshots. NPC, link and settings edits keep before and
 * after copies or a removal index. Do also serves as redo after Undo, so each pair must restore
 * exactly what the other changed.
 */
using System.Collections.Generic;
using SelmeRex.Models;

namespace SelmeRex.Editing;

/// <summary>
/// One cell edit on one layer, with the id before and after the edit.
/// </summary>
public readonly record struct TileChange(int Layer, int X, int Y, int OldId, int NewId);

/// <summary>
/// A paint stroke: undo walks the changes backwards, so it restores the state
/// from before the stroke started, not the state before each individual segment.
/// </summary>
public sealed class PaintCommand : IEditCommand
{
    private readonly List<TileChange> _changes = new();
    private readonly Dictionary<(int, int, int), int> _firstOld = new();

    public PaintCommand(string label) => Label = label;

    public string Label { get; }
    public IReadOnlyList<TileChange> Changes => _changes;
    public bool IsEmpty => _changes.Count == 0;

    /// <summary>
    /// Paints at once and records the change. It returns false and records nothing when the cell is
    /// outside the map or already holds newId.
    /// </summary>
    public bool Apply(MapData map, int layer, int x, int y, int newId)
    {
        if (!map.InBounds(x, y)) return false;
        int old = map.Get(layer, x, y);
        if (old == newId) return false;

        var key = (layer, x, y);
        if (!_firstOld.ContainsKey(key)) _firstOld[key] = old;

        _changes.Add(new TileChange(layer, x, y, old, newId));
        map.Set(layer, x, y, newId);
        return true;
    }

    public void Do(MapData map)
    {
        // re-apply changes in recorded order (forward redo)
        foreach (var ch in _changes) map.Set(ch.Layer, ch.X, ch.Y, ch.NewId);
    }

    public void Undo(MapData map)
    {
        // Going backwards matters when a cell changes twice. If it was painted 5 to 7 and then 7
        // to 9, undo sets 7 and then 5, ending at the original 5.
        for (int i = _changes.Count - 1; i >= 0; i--)
        {
            var ch = _changes[i];
            map.Set(ch.Layer, ch.X, ch.Y, ch.OldId);
        }
    }
}

/// <summary>Whole-map snapshot for resize/fill, which rewrite many layers at once.</summary>
public sealed class GeometryCommand : IEditCommand
{
    private readonly MapData _before;
    private readonly MapData _after;

    public GeometryCommand(string label, MapData before, MapData after)
    {
        Label = label;
        _before = before;
        _after = after;
    }

    public string Label { get; }
    /// <summary>
    /// Both snapshots are held by reference, so the caller must not change them after building the
    /// command.
    /// </summary>
    public void Do(MapData map) => map.CopyGeometryFrom(_after);
    public void Undo(MapData map) => map.CopyGeometryFrom(_before);
}

public sealed class NpcAddCommand : IEditCommand
{
    private readonly Npc _npc;
    public NpcAddCommand(Npc npc) => _npc = npc;
    public string Label => "Add NPC";

    public void Do(MapData map)
    {
        // Npc does not override Equals, so Contains and Remove match this exact instance. The
        // check stops a repeated Do from adding the NPC twice.
        if (!map.Npcs.Contains(_npc)) map.Npcs.Add(_npc);
    }

    public void Undo(MapData map) => map.Npcs.Remove(_npc);
}

public sealed class NpcRemoveCommand : IEditCommand
{
    private readonly Npc _npc;
    private int _index;

    public NpcRemoveCommand(Npc npc) => _npc = npc;
    public string Label => "Delete NPC";

    public void Do(MapData map)
    {
        // The position is recorded on each Do so that Undo can put the NPC back where it was.
        _index = map.Npcs.IndexOf(_npc);
        if (_index >= 0) map.Npcs.RemoveAt(_index);
    }

    public void Undo(MapData map)
    {
        // The clamp keeps the insert inside the list if it has shrunk since. For example, index 4
        // with two NPCs left inserts at 2.
        map.Npcs.Insert(System.Math.Clamp(_index, 0, map.Npcs.Count), _npc);
    }
}

public sealed class NpcEditCommand : IEditCommand
{
    private readonly Npc _target;
    private readonly Npc _before;
    private readonly Npc _after;

    /// <summary>
    /// The before copy is taken here, so the command must be built before target is changed. The
    /// after copy means later changes to the passed object do not alter redo.
    /// </summary>
    public NpcEditCommand(Npc target, Npc after)
    {
        _target = target;
        _before = target.Clone();
        _after = after.Clone();
    }

    public string Label => "Edit NPC";
    public void Do(MapData map) => _target.CopyFrom(_after);
    public void Undo(MapData map) => _target.CopyFrom(_before);
}

public sealed class LinkAddCommand : IEditCommand
{
    private readonly MapLink _link;
    public LinkAddCommand(MapLink link) => _link = link;
    public string Label => "Add Link";

    public void Do(MapData map)
    {
        // MapLink also uses reference equality, as Npc does.
        if (!map.Links.Contains(_link)) map.Links.Add(_link);
    }

    public void Undo(MapData map) => map.Links.Remove(_link);
}

public sealed class LinkRemoveCommand : IEditCommand
{
    private readonly MapLink _link;
    private int _index;

    public LinkRemoveCommand(MapLink link) => _link = link;
    public string Label => "Delete Link";

    public void Do(MapData map)
    {
        _index = map.Links.IndexOf(_link);
        if (_index >= 0) map.Links.RemoveAt(_index);
    }

    public void Undo(MapData map)
    {
        map.Links.Insert(System.Math.Clamp(_index, 0, map.Links.Count), _link);
    }
}

public sealed class LinkEditCommand : IEditCommand
{
    private readonly MapLink _target;
    private readonly MapLink _before;
    private readonly MapLink _after;

    /// <summary>
    /// Same capture rule as NpcEditCommand: build the command before changing target.
    /// </summary>
    public LinkEditCommand(MapLink target, MapLink after)
    {
        _target = target;
        _before = target.Clone();
        _after = after.Clone();
    }

    public string Label => "Edit Link";
    public void Do(MapData map) => _target.CopyFrom(_after);
    public void Undo(MapData map) => _target.CopyFrom(_before);
}

public sealed class SettingsCommand : IEditCommand
{
    /// <summary>
    /// Holds the seven map settings, without layers, NPCs or links. As a record, two snapshots with
    /// equal fields compare equal.
    /// </summary>
    public sealed record Snapshot(
        string Name, string Weather, string Region, bool Outside, bool CanMount,
        string Encounters, int PlayerLayer)
    {
        public static Snapshot Of(MapData m) => new(m.Name, m.Weather, m.Region, m.Outside, m.CanMount, m.Encounters, m.PlayerLayer);

        public void ApplyTo(MapData m)
        {
            m.Name = Name; m.Weather = Weather; m.Region = Region; m.Outside = Outside;
            m.CanMount = CanMount; m.Encounters = Encounters; m.PlayerLayer = PlayerLayer;
        }
    }

    private readonly Snapshot _before;
    private readonly Snapshot _after;

    public SettingsCommand(Snapshot before, Snapshot after)
    {
        _before = before;
        _after = after;
    }

    public string Label => "Map Settings";
    public void Do(MapData map) => _after.ApplyTo(map);
    public void Undo(MapData map) => _before.ApplyTo(map);
}
