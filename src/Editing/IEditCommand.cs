/*
 * An undoable edit: Do applies it to a map (and serves as redo), Undo reverses it.
 */
using SelmeRex.Models;

namespace SelmeRex.Editing;

public interface IEditCommand
{
    string Label { get; }
    void Do(MapData map);
    void Undo(MapData map);
}
