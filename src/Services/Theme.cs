/*
 * Keeps one shared colour map keyed by the Specs keys, plus grid opacity, NPC-name visibility and
 * font size, and pushes them into the running Avalonia application's resources. SetColor,
 * SetVisual, ApplyPreset, ResetAll and LoadFrom each update state and then call Apply. Apply picks
 * a light or dark variant, rebuilds the editor's Theme.* brushes, repoints Avalonia's accent
 * colours and control brush keys, and raises Changed. LoadFrom and SaveTo move state to and from
 * AppSettings, while writing the file stays with the caller. A preset missing a key falls back to
 * that spec's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace SelmeRex.Services;

/// <summary>
/// Key names both the entry in the colour map and the Theme.&lt;Key&gt; resource; Group is
/// Interface or Map; Default is a #rrggbb string used when nothing else supplies the key.
/// </summary>
public sealed record ThemeColorSpec(string Key, string Label, string Group, string Default);

/// <summary>
/// The editor's colors and visual options, with presets.
/// Colors become "Theme.*" SolidColorBrush resources, and the matching
/// Avalonia system resources are repointed so controls recolor live.
/// </summary>
public sealed class ThemeService
{
    public const string Interface = "Interface", Map = "Map";

    /// <summary>
    /// Static initializers run in textual order, so Specs must stay above Presets and Instance,
    /// which both read it while being built; placed below them, it would still be null at that
    /// point.
    /// </summary>
    public static readonly ThemeColorSpec[] Specs =
    {
        new("WindowBg",     "Window & panels",     Interface, "#1e2026"),
        new("BarBg",        "Toolbar & status bar", Interface, "#22252c"),
        new("Border",       "Borders & splitters", Interface, "#3a3d45"),
        new("Text",         "Primary text",        Interface, "#eaf2fc"),
        new("TextMuted",    "Secondary text",      Interface, "#9cb0c9"),
        new("InputBg",      "Input fields",        Interface, "#161a22"),
        new("ButtonBg",     "Buttons",             Interface, "#2b2f3a"),
        new("Accent",       "Accent (active tool)", Interface, "#2f6fd0"),
        new("PaletteBg",    "Tile strip background", Interface, "#15161a"),
        new("PaletteCard",  "Sheet headers & cards", Interface, "#262933"),
        new("CanvasBg",     "Map area",            Map, "#1b1d23"),
        new("MapBg",        "Empty map tiles",     Map, "#2a2d35"),
        new("GridLine",     "Grid lines",          Map, "#ffffff"),
        new("Hover",        "Cursor outline",      Map, "#ffffff"),
        new("Selection",    "Selection",           Map, "#00bfff"),
        new("LinkColor",    "Map links",           Map, "#78beff"),
        new("NpcLabel",     "NPC name labels",     Map, "#000000"),
    };

    /// <summary>
    /// Dark is derived from the spec defaults, so it matches them; the other presets list every
    /// key, and ApplyPreset stores their strings without parsing.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Presets = new()
    {
        ["Dark"] = Specs.ToDictionary(s => s.Key, s => s.Default),
        ["Midnight"] = new()
        {
            ["WindowBg"] = "#0b101a", ["BarBg"] = "#0d1726", ["Border"] = "#29384c", ["Text"] = "#eaf2fc",
            ["TextMuted"] = "#9cb0c9", ["InputBg"] = "#0f1726", ["ButtonBg"] = "#1b2940", ["Accent"] = "#25bce0",
            ["PaletteBg"] = "#080c14", ["PaletteCard"] = "#121b2a", ["CanvasBg"] = "#070a10", ["MapBg"] = "#121b2a",
            ["GridLine"] = "#9cb0c9", ["Hover"] = "#ffffff", ["Selection"] = "#25bce0", ["LinkColor"] = "#a58bfa",
            ["NpcLabel"] = "#000000",
        },
        ["Light"] = new()
        {
            ["WindowBg"] = "#f3f4f7", ["BarBg"] = "#e6e8ee", ["Border"] = "#c9cdd6", ["Text"] = "#1b1f27",
            ["TextMuted"] = "#5b6472", ["InputBg"] = "#ffffff", ["ButtonBg"] = "#dfe3ea", ["Accent"] = "#2f6fd0",
            ["PaletteBg"] = "#e9ebf0", ["PaletteCard"] = "#d4d8e0", ["CanvasBg"] = "#d9dce3", ["MapBg"] = "#eceef2",
            ["GridLine"] = "#000000", ["Hover"] = "#000000", ["Selection"] = "#1f5fc0", ["LinkColor"] = "#2f6fd0",
            ["NpcLabel"] = "#ffffff",
        },
        ["Candy"] = new()
        {
            ["WindowBg"] = "#1f1724", ["BarBg"] = "#2a1d31", ["Border"] = "#4a2f55", ["Text"] = "#fdf2ff",
            ["TextMuted"] = "#c9a7d6", ["InputBg"] = "#171019", ["ButtonBg"] = "#3a2645", ["Accent"] = "#e0569a",
            ["PaletteBg"] = "#150f18", ["PaletteCard"] = "#32223b", ["CanvasBg"] = "#140d17", ["MapBg"] = "#2a1d31",
            ["GridLine"] = "#ffb3e6", ["Hover"] = "#ffffff", ["Selection"] = "#ff79c6", ["LinkColor"] = "#8be9fd",
            ["NpcLabel"] = "#000000",
        },
    };

    public static ThemeService Instance { get; } = new();

    /// <summary>
    /// Starts at the spec defaults; SetColor and LoadFrom store values normalised by ToHex, so
    /// those entries are lowercase #rrggbb.
    /// </summary>
    private readonly Dictionary<string, string> _colors =
        Specs.ToDictionary(s => s.Key, s => s.Default);

    /// <summary>
    /// Same defaults as AppSettings and ResetAll; only this class sets these, through SetVisual,
    /// LoadFrom and ResetAll.
    /// </summary>
    public double GridOpacity { get; private set; } = 0.16;
    public bool ShowNpcNames { get; private set; } = true;
    public double FontSize { get; private set; } = 13;

    /// <summary>Raised after the brushes/options change and were applied.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The private constructor leaves Instance as the only object.
    /// </summary>
    private ThemeService() { }

    /// <summary>
    /// An unknown key yields magenta rather than throwing.
    /// </summary>
    public string GetHex(string key) => _colors.TryGetValue(key, out var v) ? v : "#ff00ff";

    /// <summary>
    /// A stored string that fails TryParse also falls back to magenta.
    /// </summary>
    public Color GetColor(string key) => TryParse(GetHex(key), out var c) ? c : Colors.Magenta;

    public Color GetColor(string key, byte alpha)
    {
        // Replaces the alpha and keeps RGB: GetColor("GridLine", 40) gives white at alpha 40.
        var c = GetColor(key);
        return Color.FromArgb(alpha, c.R, c.G, c.B);
    }

    public static bool TryParse(string? hex, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var s = hex.Trim();
        if (!s.StartsWith('#')) s = "#" + s;
        // Only 6 or 8 hex digits pass: "2f6fd0" becomes "#2f6fd0" and is accepted, while the short
        // form "#abc" fails here before Avalonia sees it.
        if (s.Length is not (7 or 9)) return false;
        return Color.TryParse(s, out color);
    }

    /// <summary>
    /// Drops alpha: an 8-digit value such as #80ff0000 comes back as #ff0000, so colours stored
    /// through SetColor or LoadFrom are opaque.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    /// <summary>Change one color; false if the hex is invalid (field is the caller's business).</summary>
    public bool SetColor(string key, string hex)
    {
        // The key is not checked against Specs; an unlisted key is kept and written by SaveTo, but
        // LoadFrom reads back only Specs keys.
        if (!TryParse(hex, out var c)) return false;
        _colors[key] = ToHex(c);
        Apply();
        return true;
    }

    public void SetVisual(double? gridOpacity = null, bool? showNpcNames = null, double? fontSize = null)
    {
        // Null arguments leave a value as it is; given values are clamped, e.g. a font size of 24
        // becomes 20 and an opacity of -0.5 becomes 0. Apply runs even when all three are null.
        if (gridOpacity is { } g) GridOpacity = Math.Clamp(g, 0.0, 1.0);
        if (showNpcNames is { } s) ShowNpcNames = s;
        if (fontSize is { } f) FontSize = Math.Clamp(f, 10, 20);
        Apply();
    }

    public void ApplyPreset(string name)
    {
        // An unknown name changes nothing and raises no Changed event.
        if (!Presets.TryGetValue(name, out var preset)) return;
        foreach (var spec in Specs)
            _colors[spec.Key] = preset.TryGetValue(spec.Key, out var v) ? v : spec.Default;
        Apply();
    }

    public void ResetAll()
    {
        // ApplyPreset already calls Apply, so Changed is raised twice here, the second time with
        // the reset visual options.
        ApplyPreset("Dark");
        GridOpacity = 0.16;
        ShowNpcNames = true;
        FontSize = 13;
        Apply();
    }

    public void LoadFrom(AppSettings settings)
    {
        // Null ThemeColors keeps the current colours; an entry that is missing or fails TryParse
        // keeps that key's current value, and keys outside Specs are ignored.
        if (settings.ThemeColors is { } tc)
            foreach (var spec in Specs)
                if (tc.TryGetValue(spec.Key, out var hex) && TryParse(hex, out var c))
                    _colors[spec.Key] = ToHex(c);
        // Values read from the file are clamped to the same ranges as in SetVisual.
        GridOpacity = Math.Clamp(settings.GridOpacity, 0.0, 1.0);
        ShowNpcNames = settings.ShowNpcNames;
        FontSize = Math.Clamp(settings.FontSize, 10, 20);
        Apply();
    }

    public void SaveTo(AppSettings settings)
    {
        // A copy, so later edits to the live map do not change the settings object;
        // AppSettings.Save must be called afterwards to persist it.
        settings.ThemeColors = new Dictionary<string, string>(_colors);
        settings.GridOpacity = GridOpacity;
        settings.ShowNpcNames = ShowNpcNames;
        settings.FontSize = FontSize;
    }

    public void Apply()
    {
        var app = Application.Current;
        // Without a running Application nothing is applied and Changed is not raised, though the
        // stored values stay set.
        if (app is null) return;
        var res = app.Resources;

        // Interface light or dark, chosen by the background's brightness.
        var wc = GetColor("WindowBg");
        // Integer Rec. 601 luma: the default #1e2026 gives (30·299 + 32·587 + 38·114)/1000 =
        // 32086/1000 = 32, so Dark; the Light preset's #f3f4f7 gives 244, so Light. Values up to
        // 128 count as dark.
        app.RequestedThemeVariant = (wc.R * 299 + wc.G * 587 + wc.B * 114) / 1000 > 128
            ? ThemeVariant.Light : ThemeVariant.Dark;

        // The editor's own brushes ("Theme." + key).
        foreach (var spec in Specs)
            res["Theme." + spec.Key] = new SolidColorBrush(GetColor(spec.Key));
        // Hover shades derived from the base colours; TextMutedColor is stored as a Color, not a
        // brush.
        res["Theme.AccentHover"] = new SolidColorBrush(Lighten(GetColor("Accent"), 0.12));
        res["Theme.ButtonHover"] = new SolidColorBrush(Lighten(GetColor("ButtonBg"), 0.08));
        res["Theme.TextMutedColor"] = GetColor("TextMuted");

        // Avalonia's own system colors (for controls the XAML doesn't specify):
        // dynamic resources, so repointing them recolors every such control live.
        var text = new SolidColorBrush(GetColor("Text"));
        var textMuted = new SolidColorBrush(GetColor("TextMuted"));
        var inputBg = new SolidColorBrush(GetColor("InputBg"));
        var btn = new SolidColorBrush(GetColor("ButtonBg"));
        var btnHover = new SolidColorBrush(Lighten(GetColor("ButtonBg"), 0.08));
        // A negative amount darkens, so pressed buttons are 6% darker per channel than their base.
        var btnPressed = new SolidColorBrush(Lighten(GetColor("ButtonBg"), -0.06));
        var barBg = new SolidColorBrush(GetColor("BarBg"));
        var border = new SolidColorBrush(GetColor("Border"));

        // The system accent and its lighter/darker shades.
        res["SystemAccentColor"] = GetColor("Accent");
        res["SystemAccentColorLight1"] = Lighten(GetColor("Accent"), 0.15);
        res["SystemAccentColorLight2"] = Lighten(GetColor("Accent"), 0.30);
        res["SystemAccentColorDark1"] = Lighten(GetColor("Accent"), -0.15);
        res["SystemAccentColorDark2"] = Lighten(GetColor("Accent"), -0.30);

        // All these foregrounds, including the focused placeholder, get the primary text brush;
        // unfocused placeholders get the muted one below.
        foreach (var k in new[] {
                     "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused",
                     "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed",
                     "ComboBoxForeground", "ComboBoxForegroundPointerOver", "ComboBoxForegroundFocused",
                     "MenuFlyoutItemForeground", "MenuFlyoutItemForegroundPointerOver", "MenuFlyoutItemForegroundPressed",
                     "CheckBoxForegroundUnchecked", "CheckBoxForegroundChecked",
                     "CheckBoxForegroundUncheckedPointerOver", "CheckBoxForegroundCheckedPointerOver",
                     "RadioButtonForeground", "RadioButtonForegroundPointerOver", "RadioButtonForegroundPressed",
                     "ToggleButtonForeground", "ToggleButtonForegroundPointerOver", "ToggleButtonForegroundPressed",
                     "SliderHeaderForeground", "TextControlPlaceholderForegroundFocused" })
            res[k] = text;
        res["TextControlPlaceholderForeground"] = textMuted;
        res["TextControlPlaceholderForegroundPointerOver"] = textMuted;

        foreach (var k in new[] { "TextControlBackground", "TextControlBackgroundPointerOver",
                                  "TextControlBackgroundFocused" })
            res[k] = inputBg;
        res["TextControlBorderBrush"] = border;
        res["TextControlBorderBrushPointerOver"] = border;

        res["ButtonBackground"] = btn;
        res["ButtonBackgroundPointerOver"] = btnHover;
        res["ButtonBackgroundPressed"] = btnPressed;
        res["ToggleButtonBackground"] = btn;
        res["ToggleButtonBackgroundPointerOver"] = btnHover;
        res["ToggleButtonBackgroundPressed"] = btnPressed;
        res["ComboBoxBackground"] = btn;
        res["ComboBoxBackgroundPointerOver"] = btnHover;
        res["ComboBoxBackgroundPressed"] = btnPressed;
        // Drop-downs and menu flyouts use the bar colour rather than the button colour.
        res["ComboBoxDropDownBackground"] = barBg;
        res["MenuFlyoutPresenterBackground"] = barBg;
        res["ButtonBorderBrush"] = border;
        res["ButtonBorderBrushPointerOver"] = border;
        res["ComboBoxBorderBrush"] = border;
        res["ComboBoxBorderBrushPointerOver"] = border;

        // Raised only after every resource above is written, so handlers read the new values.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies the theme's background, text color and font size to a window.</summary>
    public void StyleWindow(Avalonia.Controls.Window window)
    {
        // Sets values once; the window does not follow later Changed events unless this is called
        // again.
        window.Background = new SolidColorBrush(GetColor("WindowBg"));
        window.Foreground = new SolidColorBrush(GetColor("Text"));
        window.FontSize = FontSize;
    }

    /// <summary>amount &gt; 0 toward white, &lt; 0 toward black; full alpha kept.</summary>
    public static Color Lighten(Color c, double amount)
    {
        // Each channel moves by that fraction of its distance to 255 or 0, then is truncated:
        // Accent R 47 with 0.12 gives 47 + 208·0.12 = 71.96 → 71, and with -0.15 gives 47·0.85 =
        // 39.95 → 39. Results past the 0–255 range are clamped.
        double f(byte v) => amount >= 0 ? v + (255 - v) * amount : v * (1 + amount);
        return Color.FromArgb(c.A, (byte)Math.Clamp(f(c.R), 0, 255),
            (byte)Math.Clamp(f(c.G), 0, 255), (byte)Math.Clamp(f(c.B), 0, 255));
    }
}
