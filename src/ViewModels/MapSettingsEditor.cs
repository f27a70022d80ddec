/*
 * Holds one map's editable settings as observable properties and fills them from a MapData through
 * Load. The player layer is stored as a label from a seven-entry list, and AboveLayerIndex turns
 * it back into that label's position, with an unknown label giving 0.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SelmeRex.Models;

namespace SelmeRex.ViewModels;

public sealed partial class MapSettingsEditor : ObservableObject
{
    /// <summary>
    /// Array position is the layer index, so "Layer 4" is index 3.
    /// </summary>
    public string[] AboveLayerOptions { get; } =
        Enumerable.Range(1, MapData.TileLayerCount).Select(i => $"Layer {i}").ToArray();

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _weather = "";
    [ObservableProperty] private string _region = "";
    [ObservableProperty] private bool   _outside = true;
    [ObservableProperty] private bool   _canMount;
    [ObservableProperty] private string _encounters = "";
    [ObservableProperty] private int    _width = 50, _height = 50;
    [ObservableProperty] private string _aboveLayer = "Layer 4";

    // Map PlayerLayer index (0–6) from the AboveLayer display string.
    public int AboveLayerIndex => System.Math.Max(0, System.Array.IndexOf(AboveLayerOptions, AboveLayer));

    public void Load(MapData map)
    {
        Name       = map.Name;
        Weather    = map.Weather;
        Region     = map.Region;
        Outside    = map.Outside;
        CanMount   = map.CanMount;
        Encounters = map.Encounters;
        Width      = map.Width;
        Height     = map.Height;
        // The clamp keeps out-of-range stored values valid: a PlayerLayer of 9 shows "Layer 7",
        // and -2 shows "Layer 1".
        AboveLayer = AboveLayerOptions[System.Math.Clamp(map.PlayerLayer, 0, AboveLayerOptions.Length - 1)];
    }
}
