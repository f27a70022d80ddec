/*
 * Holds the editor's preferences as one mutable object that round-trips through an indented JSON
 * file in the user's application-data folder. Load is called to get an instance, its properties
 * are changed in memory, and Save writes the whole object back; neither method throws. Favourite
 * stamps are compared field by field, and the recent-file list is kept most-recent-first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SelmeRex.Services;

/// <summary>A row/col/size stamp remembered as a tile palette favorite.</summary>
public sealed class FavoriteStamp
{
    public int Sheet { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }
    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;
    /// <summary>
    /// True only when all five fields match; Width and Height count, so a 1×1 and a 2×2 stamp at
    /// the same cell differ.
    /// </summary>
    public bool SameAs(FavoriteStamp o) =>
        Sheet == o.Sheet && Col == o.Col && Row == o.Row && Width == o.Width && Height == o.Height;
}

/// <summary>App-level settings, stored under the user profile (never committed to the repo).</summary>
public sealed class AppSettings
{
    public string? AssetsPath { get; set; }
    public string? LastDirectory { get; set; }     // last map folder
    public List<string> RecentFiles { get; set; } = new();
    public List<string> HiddenSprites { get; set; } = new();
    public string? LastOpenFile { get; set; }
    public List<FavoriteStamp> FavoriteTiles { get; set; } = new();
    public List<string> FavoriteSprites { get; set; } = new();
    public Dictionary<string, string>? SheetRowOrders { get; set; } = new();
    public bool FullScreen { get; set; }
    public bool ShowGrid { get; set; } = true;
    public int AutosaveMinutes { get; set; } = 2;
    // Appearance
    public Dictionary<string, string>? ThemeColors { get; set; }      // ThemeService.Specs key -> hex
    public double GridOpacity { get; set; } = 0.16;
    public bool ShowNpcNames { get; set; } = true;
    public double FontSize { get; set; } = 13;

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelmeRex", "settings.json");

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all give a fresh object with the initializer
    /// defaults; properties absent from the file also keep those defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the SelmeRex folder on first save; any exception from it or from the write
            // is caught and discarded.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Moves path to the front, matching case-sensitively, and keeps at most ten entries: adding an
    /// eleventh new path drops the oldest one at index 10.
    /// </summary>
    public void AddRecent(string path)
    {
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 10) RecentFiles.RemoveRange(10, RecentFiles.Count - 10);
    }
}
