/*
 * The map tools and the palette modes the left panel switches between.
 */
namespace SelmeRex.ViewModels;

public enum ToolKind { Select, Draw, Erase, Fill, Npc, Link }

public enum PaletteMode { Tiles, Npcs, Pokemon }
