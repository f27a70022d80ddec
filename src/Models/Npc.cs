/*
 * Holds one NPC's settings as stored in map files, with Clone and CopyFrom so that edit commands
 * can keep snapshots while the object on the map keeps its identity.
 */
namespace SelmeRex.Models;

public sealed class Npc
{
    public int Id { get; set; }
    public string Name { get; set; } = "New NPC";
    public int X { get; set; }
    public int Y { get; set; }
    public Facing Facing { get; set; }
    public int LineOfSight { get; set; }
    public string Sprite { get; set; } = "sprite1";
    public string Script { get; set; } = "";
    public string Path { get; set; } = "";
    public System.Collections.Generic.List<int> PokemonIds { get; set; } = new();
    public System.Collections.Generic.List<int> PokemonLevels { get; set; } = new();
    public int Battles { get; set; }
    public int Wait { get; set; }
    public int Rep { get; set; }
    public string Given { get; set; } = "";

    public Npc Clone()
    {
        // MemberwiseClone would share the two lists, so each one gets its own copy and changes to
        // a snapshot's lists never reach the original.
        var c = (Npc)MemberwiseClone();
        c.PokemonIds = new System.Collections.Generic.List<int>(PokemonIds);
        c.PokemonLevels = new System.Collections.Generic.List<int>(PokemonLevels);
        return c;
    }

    /// <summary>
    /// Overwrites this NPC in place rather than replacing it, so any list or command holding this
    /// reference sees the new values. The lists are copied, not shared.
    /// </summary>
    public void CopyFrom(Npc other)
    {
        Id = other.Id;
        Name = other.Name;
        X = other.X;
        Y = other.Y;
        Facing = other.Facing;
        LineOfSight = other.LineOfSight;
        Sprite = other.Sprite;
        Script = other.Script;
        Path = other.Path;
        PokemonIds = new System.Collections.Generic.List<int>(other.PokemonIds);
        PokemonLevels = new System.Collections.Generic.List<int>(other.PokemonLevels);
        Battles = other.Battles;
        Wait = other.Wait;
        Rep = other.Rep;
        Given = other.Given;
    }
}
