/*
 * Immutable record with value equality over key, label, group and thumbnail key.
 */
namespace SelmeRex.Rendering;

public sealed record SpriteEntry(string Key, string Label, string Group, string Thumb)
{
    // Without an explicit thumbnail, the entry's own key is used.
    public SpriteEntry(string key, string label, string group) : this(key, label, group, key) { }
}
