/*
 * Copies a MapLink's source cell and destination into bindable properties; ToLink builds a new
 * MapLink from the edited values and leaves Target unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelmeRex.Models;

namespace SelmeRex.ViewModels;

/// <summary>Property model for editing a link's source cell and destination.</summary>
public sealed partial class LinkEditor : ObservableObject
{
    /// <summary>
    /// Null until Load runs; afterwards it holds the link that was loaded.
    /// </summary>
    public MapLink? Target { get; private set; }

    public void Load(MapLink link)
    {
        Target = link;
        X = link.X; Y = link.Y;
        ToX = link.ToX; ToY = link.ToY; ToMap = link.ToMap;
    }

    public MapLink ToLink() => new() { X = X, Y = Y, ToX = ToX, ToY = ToY, ToMap = ToMap };

    [ObservableProperty] private int _x;
    [ObservableProperty] private int _y;
    [ObservableProperty] private int _toX;
    [ObservableProperty] private int _toY;
    [ObservableProperty] private string _toMap = "";
}
