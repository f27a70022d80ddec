/*
 * Holds one draw layer's fixed index and display name plus two bindable flags, visibility and
 * whether it is the current editing target, which raise change notifications through their
 * generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelmeRex.Models;

namespace SelmeRex.ViewModels;

/// <summary>A toggleable draw layer — a tile map layer or the collision layer.</summary>
public sealed partial class LayerItem : ObservableObject
{
    public LayerItem(int index, string name)
    {
        Index = index;
        Name = name;
    }

    public int Index { get; }            // Index 7 = collision
    public string Name { get; }
    /// <summary>Number-key shortcut: the 1-based index.</summary>
    public string Hotkey => (Index + 1).ToString();
    /// <summary>Short label for the layers tab: the 1-based index or "Collision".</summary>
    public string ShortName => Index == MapData.CollisionLayer ? "Collision" : (Index + 1).ToString();
    /// <summary>
    /// Layers start visible.
    /// </summary>
    [ObservableProperty] private bool _isVisible = true;
    /// <summary>The editing target — highlighted in the toggle list.</summary>
    [ObservableProperty] private bool _isCurrent;

    public override string ToString() => Name;
}
