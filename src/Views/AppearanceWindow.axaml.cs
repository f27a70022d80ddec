/*
 * Builds an appearance editor that loads theme colour rows and three visual controls from the
 * shared ThemeService instance, and writes every accepted change back to the given settings, which
 * it then saves. Colour specs are split by group into left and right lists, and every row created
 * is also kept so that a preset or a reset can refresh all of them. The _loading flag is set while
 * the constructor or SyncAll assigns values, and the callbacks check it so they do not write those
 * values back. Preset and reset change the service first, then resync the controls, then persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SelmeRex.Services;

namespace SelmeRex.Views;

public partial class AppearanceWindow : Window
{
    private readonly AppSettings _settings;

    public AppearanceWindow() : this(new AppSettings()) { }
    private readonly List<ColorRow> _rows = new();
    private bool _loading = true;

    public AppearanceWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        var theme = ThemeService.Instance;

        // Split each group into two columns so the window isn't one giant list.
        var interfaceSpecs = ThemeService.Specs.Where(s => s.Group == ThemeService.Interface).ToList();
        var mapSpecs = ThemeService.Specs.Where(s => s.Group == ThemeService.Map).ToList();

        // (Count + 1) / 2 puts the extra item on the left. For example, 7 specs give 4 left and 3
        // right, and 0 specs give two empty lists.
        InterfaceLeft.ItemsSource  = Rows(interfaceSpecs.Take((interfaceSpecs.Count + 1) / 2));
        InterfaceRight.ItemsSource = Rows(interfaceSpecs.Skip((interfaceSpecs.Count + 1) / 2));
        MapLeft.ItemsSource  = Rows(mapSpecs.Take((mapSpecs.Count + 1) / 2));
        MapRight.ItemsSource = Rows(mapSpecs.Skip((mapSpecs.Count + 1) / 2));

        // Visual preferences
        FontSizeSlider.Value = theme.FontSize;
        // Snaps to the slider's 0.05 tick. For example, 0.37 × 20 = 7.4, which rounds to 7, giving
        // 0.35.
        GridSlider.Value     = Math.Round(theme.GridOpacity * 20) / 20;   // snap to 5%
        NpcNamesCheck.IsChecked = theme.ShowNpcNames;

        UpdateValueLabels();

        this.FontSize = theme.FontSize;   // match currently-applied size
        // Until here, events raised by the assignments above only refresh labels and are not
        // saved.
        _loading = false;
    }

    /// <summary>
    /// Each row's callback is ApplyColor, and each row is recorded in _rows so that SyncAll can
    /// refresh it.
    /// </summary>
    private List<ColorRow> Rows(IEnumerable<ThemeColorSpec> specs)
    {
        var rows = specs.Select(s => new ColorRow(s, ApplyColor)).ToList();
        _rows.AddRange(rows);
        return rows;
    }

    // ─── Behaviour ─────────────────────────────────────────────────
    private void ApplyColor(string key, string hex)
    {
        if (_loading) return;
        ThemeService.Instance.SetColor(key, hex);
        Persist();
    }

    /// <summary>Save to settings, persist, and live-update text sizing.</summary>
    private void Persist()
    {
        // Copies the service state into the settings before saving, so the save includes this
        // change.
        ThemeService.Instance.SaveTo(_settings);
        _settings.Save();
        this.FontSize = ThemeService.Instance.FontSize;
    }

    private void SyncAll()
    {
        // The finally block clears the flag even if a sync throws.
        _loading = true;
        try
        {
            foreach (var row in _rows) row.Sync();
            FontSizeSlider.Value    = ThemeService.Instance.FontSize;
            GridSlider.Value        = Math.Round(ThemeService.Instance.GridOpacity * 20) / 20;
            NpcNamesCheck.IsChecked = ThemeService.Instance.ShowNpcNames;
            UpdateValueLabels();
        }
        finally { _loading = false; }
    }

    private void UpdateValueLabels()
    {
        // Slider handlers call this too, so it returns until all four named controls are assigned.
        if (FontSizeSlider == null || GridSlider == null ||
            FontSizeText == null || GridText == null) return;
        FontSizeText.Text = $"{FontSizeSlider.Value:0} px";
        GridText.Text     = $"{GridSlider.Value * 100:0}%";
    }

    private void OnPreset(object? sender, RoutedEventArgs e)
    {
        // The Tag carries the preset name, and a button without a string Tag does nothing.
        if (sender is Button b && b.Tag is string name)
        { ThemeService.Instance.ApplyPreset(name); SyncAll(); Persist(); }
    }

    private void OnResetAll(object? sender, RoutedEventArgs e)
    {
        ThemeService.Instance.ResetAll();
        SyncAll();
        Persist();
    }

    private void OnFontSize(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Labels update before the _loading check, so the text always follows the slider.
        UpdateValueLabels();
        if (_loading) return;
        ThemeService.Instance.SetVisual(fontSize: FontSizeSlider.Value);
        Persist();
    }

    private void OnGridOpacity(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        UpdateValueLabels();
        if (_loading) return;
        ThemeService.Instance.SetVisual(gridOpacity: GridSlider.Value);
        Persist();
    }

    private void OnNpcNames(object? sender, RoutedEventArgs e)
    {
        if (_loading || NpcNamesCheck == null) return;
        // IsChecked is nullable, and only true counts as checked.
        ThemeService.Instance.SetVisual(showNpcNames: NpcNamesCheck.IsChecked == true);
        Persist();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
