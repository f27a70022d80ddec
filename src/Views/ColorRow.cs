/*
 * One colour row of the appearance window: the spec's label, a swatch and an editable hex value.
 * A hex that ThemeService accepts is handed to the window's callback with the spec's key and
 * recolours the swatch; Sync reads the current colour back from the shared ThemeService.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SelmeRex.Services;

namespace SelmeRex.Views;

public sealed partial class ColorRow : ObservableObject
{
    private readonly ThemeColorSpec _spec;
    private readonly Action<string, string> _apply;

    public ColorRow(ThemeColorSpec spec, Action<string, string> apply)
    {
        _spec = spec;
        _apply = apply;
        Sync();
    }

    public string Label => _spec.Label;
    [ObservableProperty] private IBrush? _swatch;
    [ObservableProperty] private string _hex = "";

    partial void OnHexChanged(string value)
    {
        if (!ThemeService.TryParse(value, out var c)) return;
        Swatch = new SolidColorBrush(c);
        _apply(_spec.Key, value);
    }

    public void Sync() => Hex = ThemeService.Instance.GetHex(_spec.Key);
}
