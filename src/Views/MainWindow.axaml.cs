/*
 * Main editor window that turns menu clicks, keyboard shortcuts and window events into calls on
 * the MainViewModel held in DataContext, read through Vm. On opening it restores full-screen
 * state, starts the autosave timer and posts StartupAsync, which loads assets and then reopens the
 * last map or starts a new one. Every action that replaces the current map first awaits
 * ConfirmDiscardAsync. Every save goes through SaveToAsync, which turns exceptions into a dialog
 * and a bool result. The tool-window fields and _forceClose are state shared between handlers,
 * each tool window having at most one live instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelmeRex.Models;
using SelmeRex.ViewModels;

namespace SelmeRex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Offered as a filter when opening and as the only type choice when saving, so opened and
    /// saved maps share one extension.
    /// </summary>
    private static readonly FilePickerFileType MapFileType = new("PRO Editor map (.promap)")
    {
        Patterns = new[] { "*.promap" }
    };

    private static readonly FilePickerFileType PngFileType = new("PNG image (.png)")
    {
        Patterns = new[] { "*.png" }
    };

    /// <summary>
    /// The interval set here only applies until OnOpened replaces it with the configured number of
    /// minutes and starts the timer.
    /// </summary>
    private readonly DispatcherTimer _autosave;
    /// <summary>
    /// Set only by CloseAfterConfirmAsync once the user has answered the unsaved-changes prompt, so
    /// the second Close() passes straight through OnClosing without asking again.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Each tool-window field holds the open instance or null; its Closed handler resets it, so the
    /// next request builds a fresh window.
    /// </summary>
    private AppearanceWindow? _appearance;
    private MapCheckWindow? _check;
    private TestWindow? _test;
    private bool _openRequestedFromWelcome;

    public MainWindow()
    {
        InitializeComponent();
        LayerList.ItemTemplate = NameItemTemplate;
        LayerToggles.ItemTemplate = VisibilityToggleTemplate;
        LayerToggles.ItemsPanel = HorizontalItemsPanel;
        _autosave = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // Vm is read when each tick fires rather than captured here, so the cast of DataContext
        // happens at tick time.
        _autosave.Tick += (_, _) => Vm.Autosave();
        Opened += OnOpened;
        MapView.PathPromptAnchorChanged += OnPathPromptAnchor;
        FontSize = Services.ThemeService.Instance.FontSize;
        // Later theme changes update the font size as well, not just the value read at
        // construction.
        Services.ThemeService.Instance.Changed += (_, _) => FontSize = Services.ThemeService.Instance.FontSize;
    }

    private void OnCheckMap(object? sender, RoutedEventArgs e)
    {
        // An existing visible window is brought to the front instead of opening a second copy.
        if (_check is { IsVisible: true })
        {
            _check.Activate();
            return;
        }
        _check = new MapCheckWindow(Vm);
        _check.Closed += (_, _) => _check = null;
        _check.Show(this);
    }

    private void OnTest(object? sender, RoutedEventArgs e)
    {
        if (_test is { IsVisible: true })
        {
            _test.Activate();
            return;
        }
        // Any stroke the document has open is ended before the test window is built from the view
        // model.
        Vm.Document.EndStroke();
        Vm.PickTestSprite();
        _test = new TestWindow(Vm);
        _test.Closed += (_, _) => _test = null;
        _test.Show(this);
    }

    private void OnAppearance(object? sender, RoutedEventArgs e)
    {
        if (_appearance is { IsVisible: true })
        {
            _appearance.Activate();
            return;
        }
        _appearance = new AppearanceWindow(Vm.Settings);
        _appearance.Closed += (_, _) => _appearance = null;
        _appearance.Show(this);
    }

    /// <summary>
    /// A null DataContext casts to null and fails at the first member access; a DataContext of
    /// another type throws at the cast.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext!;

    /// <summary>
    /// Positions the path prompt at the anchor point reported by MapView; a null anchor leaves the
    /// prompt where it is.
    /// </summary>
    private void OnPathPromptAnchor(object? sender, Point? anchor)
    {
        if (anchor is not Point a) return;
        // Before the prompt's first layout its Bounds are zero, so a 220×170 estimate stands in
        // for its size.
        double pw = PathPrompt.Bounds.Width > 0 ? PathPrompt.Bounds.Width : 220;
        double ph = PathPrompt.Bounds.Height > 0 ? PathPrompt.Bounds.Height : 170;
        double left = a.X;
        double top = a.Y;
        // On right-edge overflow the prompt flips to the left of the anchor, clearing 12 px plus
        // one 32 px tile scaled by zoom; e.g. anchor X 700, zoom 2, width 220 in an 800-wide view
        // gives 700 − 12 − 64 − 220 = 404, clamped at 0.
        if (left + pw > MapView.Bounds.Width)
            left = Math.Max(0, a.X - 12 - (TileId.TileSize * Vm.Zoom) - pw);
        // On bottom overflow the prompt is pinned to the bottom edge; e.g. view height 600 and
        // prompt height 170 give top 430.
        if (top + ph > MapView.Bounds.Height)
            top = Math.Max(0, MapView.Bounds.Height - ph);
        Canvas.SetLeft(PathPrompt, left);
        Canvas.SetTop(PathPrompt, top);
    }

    private void OnToggleFullScreen(object? sender, RoutedEventArgs e) =>
        SetFullScreen(WindowState != WindowState.FullScreen);

    /// <summary>
    /// Both the F11 key and the menu item route here, so window state, check mark and the saved
    /// setting stay in step; the setting is saved at once so the next launch restores it.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        WindowState = on ? WindowState.FullScreen : WindowState.Normal;
        FullScreenItem.IsChecked = on;
        Vm.Settings.FullScreen = on;
        Vm.Settings.Save();
        Vm.StatusText = on ? "Full screen — F11 or View ▸ Full screen to leave" : "Windowed";
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        WindowState = Vm.Settings.FullScreen ? WindowState.FullScreen : WindowState.Normal;
        FullScreenItem.IsChecked = Vm.Settings.FullScreen;
        // A setting of zero or below becomes one minute.
        int minutes = Math.Max(1, Vm.Settings.AutosaveMinutes);
        _autosave.Interval = TimeSpan.FromMinutes(minutes);
        _autosave.Start();

        // Defer start-up work to the background priority so the window paints its first frame
        // before the UI thread is blocked by loading.
        Dispatcher.UIThread.Post(() => { _ = StartupAsync(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs once after the first frame: asks for assets if none are loaded, then opens the last
    /// file or asks for a size, and finally fits the map and focuses the view.
    /// </summary>
    private async Task StartupAsync()
    {
        if (!Vm.Assets.IsLoaded)
            await PromptForAssetsAsync();

        string? last = Vm.LastOpenFileIfExists;
        if (last is not null)
        {
            await OpenPathAsync(last);
        }
        else
        {
            // Cancelling the size dialog leaves the current document as it is; the welcome-open
            // flag is cleared before OnOpen runs, so it acts once.
            var size = await AskMapSizeAsync(welcome: true);
            if (size is not null)
                Vm.NewMap(size.Value.width, size.Value.height);
            else if (_openRequestedFromWelcome)
            {
                _openRequestedFromWelcome = false;
                OnOpen(this, new RoutedEventArgs());
            }
        }

        Vm.ZoomResetCommand.Execute(null);   // fit the whole map into view
        MapView.Focus();                     // so keyboard shortcuts work right away
    }

    /// <summary>
    /// Base handling runs first and a key already handled by a child is ignored. F5, F11 and F6
    /// work without modifiers; every other shortcut needs Ctrl, or Meta so the Command key works on
    /// macOS.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        if (e.Key == Key.F5)
        {
            OnTest(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11)
        {
            SetFullScreen(WindowState != WindowState.FullScreen);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F6)
        {
            OnCheckMap(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (!ctrl)
        {
            return;
        }

        // File shortcuts are checked before the text-box test, so they still work while typing in
        // a field.
        switch (e.Key)
        {
            case Key.N:
                OnNewMap(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            case Key.O:
                OnOpen(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            case Key.S:
                if (shift) OnSaveAs(this, new RoutedEventArgs());
                else OnSave(this, new RoutedEventArgs());
                e.Handled = true;
                return;
        }

        // The rest do not apply while a text box has the focus,
        // so they do not steal Ctrl+Z / Ctrl+C editing there.
        if (e.Source is TextBox) return;

        switch (e.Key)
        {
            // Ctrl+Shift+Z is a second redo binding next to Ctrl+Y.
            case Key.Z:
                if (shift) Vm.RedoCommand.Execute(null);
                else Vm.UndoCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Y:
                Vm.RedoCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.C:
                Vm.CopyCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.V:
                Vm.PasteCommand.Execute(null);
                e.Handled = true;
                break;
            // The arrow keys pass the direction as a string parameter to the shift command.
            case Key.Left:
                Vm.ShiftMapCommand.Execute("Left");
                e.Handled = true;
                break;
            case Key.Right:
                Vm.ShiftMapCommand.Execute("Right");
                e.Handled = true;
                break;
            case Key.Up:
                Vm.ShiftMapCommand.Execute("Up");
                e.Handled = true;
                break;
            case Key.Down:
                Vm.ShiftMapCommand.Execute("Down");
                e.Handled = true;
                break;
            // Number-row and keypad keys are both bound, so zoom works on keyboards with or
            // without a keypad.
            case Key.D0:
            case Key.NumPad0:
                Vm.ZoomResetCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.OemPlus:
            case Key.Add:
                Vm.ZoomInCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                Vm.ZoomOutCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private async void OnNewMap(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscardAsync()) return;
        // Cancel or closing the dialog gives null, which ends the action.
        var size = await AskMapSizeAsync(welcome: false);
        if (size is null) return;
        Vm.NewMap(size.Value.width, size.Value.height);
        Vm.StatusText = $"New {size.Value.width}×{size.Value.height} map";
        MapView.Focus();
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        // The discard prompt comes before the picker, so after a save or "Don't save" a cancelled
        // picker leaves the loaded map in place.
        if (!await ConfirmDiscardAsync()) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open map",
            AllowMultiple = false,
            FileTypeFilter = new[] { MapFileType, FilePickerFileTypes.All },
            SuggestedStartLocation = await StartFolderAsync()
        });
        // A cancelled picker gives an empty list, and TryGetLocalPath gives null for items with no
        // local path; either ends the action.
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        await OpenPathAsync(path);
    }

    private async Task OpenPathAsync(string path)
    {
        try
        {
            // The autosave sidecar is offered only when its UTC write time is strictly later than
            // the map file's; any answer other than "Load autosave" loads the saved file. Errors
            // from either load end up in the catch dialog.
            string sidecar = MainViewModel.AutosavePath(path);
            if (File.Exists(sidecar) && File.GetLastWriteTimeUtc(sidecar) > File.GetLastWriteTimeUtc(path))
            {
                string choice = await ShowDialogAsync(
                    "Recover autosave?",
                    $"A newer autosave exists for {Path.GetFileName(path)}.\nLoad the autosave instead of the saved file?",
                    "Load autosave", "Load saved file");
                // The result is matched against the button label text, so the label passed above
                // and this string must stay identical.
                if (choice == "Load autosave")
                {
                    Vm.OpenMapFromAutosave(path);
                    MapView.Focus();
                    return;
                }
            }
            Vm.OpenMap(path);
            MapView.Focus();
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Could not open map", ex.Message, "OK");
        }
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        string? path = Vm.Document.FilePath;
        // A map with no file path yet goes through Save As.
        if (path is null)
        {
            OnSaveAs(sender, e);
            return;
        }
        await SaveToAsync(path);
    }

    private async void OnSaveAs(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace map name gives the suggested name "map.promap".
        string baseName = string.IsNullOrWhiteSpace(Vm.Document.Map.Name) ? "map" : Vm.Document.Map.Name;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save map",
            SuggestedFileName = baseName + MapIO.Extension,
            DefaultExtension = MapIO.Extension.TrimStart('.'),
            FileTypeChoices = new[] { MapFileType },
            SuggestedStartLocation = await StartFolderAsync()
        });
        string? path = file?.TryGetLocalPath();
        if (path is null) return;
        // The extension is appended only when missing, compared case-insensitively, so
        // "Town.PROMAP" is kept as is.
        if (!path.EndsWith(MapIO.Extension, StringComparison.OrdinalIgnoreCase))
            path += MapIO.Extension;
        await SaveToAsync(path);
    }

    /// <summary>
    /// Returns false on failure, which makes ConfirmDiscardAsync abort whatever action was pending.
    /// </summary>
    private async Task<bool> SaveToAsync(string path)
    {
        try
        {
            Vm.SaveMap(path);
            return true;
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Could not save map", ex.Message, "OK");
            return false;
        }
    }

    /// <summary>
    /// Draws each tile at 32 px, so a 40×30 map exports as a 1280×960 PNG; 96 DPI keeps logical
    /// units equal to pixels.
    /// </summary>
    private async void OnExportPng(object? sender, RoutedEventArgs e)
    {
        MapData map = Vm.Document.Map;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export map as PNG",
            SuggestedFileName = (string.IsNullOrWhiteSpace(map.Name) ? "map" : map.Name) + ".png",
            DefaultExtension = "png",
            FileTypeChoices = new[] { PngFileType },
            SuggestedStartLocation = await StartFolderAsync()
        });
        string? path = file?.TryGetLocalPath();
        if (path is null) return;

        try
        {
            const int px = TileId.TileSize;
            using var target = new RenderTargetBitmap(new PixelSize(map.Width * px, map.Height * px), new Avalonia.Vector(96, 96));
            using (var ctx = target.CreateDrawingContext())
            {
                // Visible layers are composited in their own order, layer 0 at the back.
                for (int l = 0; l < MapData.LayerCount; l++)
                {
                    // Only visible layers among indices 0 to 7 are drawn; empty tiles and tiles
                    // whose sheet is not loaded are skipped and stay transparent.
                    if (!Vm.Layers[l].IsVisible) continue;
                    for (int ty = 0; ty < map.Height; ty++)
                    for (int tx = 0; tx < map.Width; tx++)
                    {
                        int tile = map.Get(l, tx, ty);
                        if (TileId.IsEmpty(tile)) continue;
                        var sheet = Vm.Assets.GetSheet(TileId.Sheet(tile));
                        if (sheet is null) continue;
                        // The source cell is found from the tile's column and row; column 3, row 2
                        // starts at (96, 64) on its sheet.
                        var src = new Rect(TileId.Col(tile) * px, TileId.Row(tile) * px, px, px);
                        ctx.DrawImage(sheet, src, new Rect(tx * px, ty * px, px, px));
                    }
                }
            }
            // The drawing context is disposed by the inner using block before saving, so every
            // draw has been issued to the bitmap.
            target.Save(path);
            Vm.StatusText = $"Exported {Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Export failed", ex.Message, "OK");
        }
    }

    private async void OnChooseAssets(object? sender, RoutedEventArgs e) => await PromptForAssetsAsync();

    private async Task PromptForAssetsAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the assets folder (contains tiles/, npc/, follow/)",
            AllowMultiple = false
        });
        string? path = folders.FirstOrDefault()?.TryGetLocalPath();
        // A cancelled folder picker leaves the current assets untouched.
        if (path is null) return;
        Vm.LoadAssets(path);
        // Success is judged by IsLoaded after LoadAssets, not by an exception, so a wrong folder
        // only shows this dialog.
        if (!Vm.Assets.IsLoaded)
            await ShowDialogAsync("Assets not found",
                "That folder has no tiles/1.png. Pick the folder that contains the tiles, npc and follow folders.",
                "OK");
    }

    private void OnExit(object? sender, RoutedEventArgs e) => Close();

    private void OnSheetJump(object? sender, SelectionChangedEventArgs e)
    {
        if (SheetJump.SelectedItem is MainViewModel.SheetItem item)
        {
            // Choosing a sheet scrolls the palette and hands focus back to the map so shortcuts
            // keep working.
            Palette.ScrollToSheet(item.Sheet);
            MapView.Focus();
        }
    }

    /// <summary>
    /// The list is rebuilt each time the submenu opens, dropping files that no longer exist; each
    /// item captures its own path and asks about unsaved changes before opening.
    /// </summary>
    private void OnRecentOpening(object? sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        var files = Vm.Settings.RecentFiles.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
            return;
        }
        foreach (string path in files)
        {
            var item = new MenuItem { Header = path };
            item.Click += async (_, _) =>
            {
                if (await ConfirmDiscardAsync())
                    await OpenPathAsync(path);
            };
            RecentMenu.Items.Add(item);
        }
    }

    private async void OnShortcuts(object? sender, RoutedEventArgs e)
    {
        await ShowDialogAsync("Keyboard shortcuts",
            "Tools:  S select · D draw · E erase · F fill · L link\n" +
            "Panels:  T tiles · N NPC's · P Pokémon\n" +
            "Layers:  1-7 select layer · 8 collision · G grid\n" +
            "Mouse:  wheel zoom · middle-drag / Space+drag pan · right-click (draw/erase/fill) picks a tile\n" +
            "Edit:  Ctrl+Z undo · Ctrl+Y redo · Ctrl+C copy · Ctrl+V paste · Delete clear/remove · Esc cancel\n" +
            "Map:  Ctrl+Arrows shift · Ctrl+0 fit · Ctrl++/- zoom\n" +
            "File:  Ctrl+N new · Ctrl+O open · Ctrl+S save · Ctrl+Shift+S save as\n" +
            "Window:  F11 full screen · F5 walk the map · F6 check map\n" +
            "Route:  W wait · Backspace undo point · Enter done",
            "OK");
    }

    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        await ShowDialogAsync("PRO Editor",
            "Cross-platform rewrite of the PRO map editor (Avalonia / .NET).\n" +
            "Maps are saved as .promap (JSON). Tile sheets and sprites are loaded from the assets folder.",
            "OK");
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A clean document or a confirmed close stops autosave, saves settings and lets the window
        // close.
        if (_forceClose || !Vm.Document.IsDirty)
        {
            _autosave.Stop();
            Vm.Settings.Save();
            return;
        }

        // Cancel the close, ask, then close for real.
        e.Cancel = true;
        _ = CloseAfterConfirmAsync();
    }

    private async Task CloseAfterConfirmAsync()
    {
        // If the user cancels, the window stays open and _forceClose stays false.
        if (!await ConfirmDiscardAsync()) return;
        _forceClose = true;
        Close();
    }

    /// <summary>Asks to save unsaved changes. Returns false if the user cancels the pending action.</summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        // Any answer other than "Cancel" or "Don't save" is treated as Save.
        if (!Vm.Document.IsDirty) return true;
        string choice = await ShowDialogAsync("Unsaved changes",
            "The current map has unsaved changes. Save them first?",
            "Save", "Don't save", "Cancel");
        if (choice == "Cancel") return false;
        if (choice == "Don't save") return true;
        string? path = Vm.Document.FilePath;
        // A map with a file path is saved in place; otherwise a picker asks for one, and
        // cancelling it returns false so the pending action stops.
        if (path is not null) return await SaveToAsync(path);

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save map",
            SuggestedFileName = (string.IsNullOrWhiteSpace(Vm.Document.Map.Name) ? "map" : Vm.Document.Map.Name) + MapIO.Extension,
            DefaultExtension = MapIO.Extension.TrimStart('.'),
            FileTypeChoices = new[] { MapFileType }
        });
        string? chosen = file?.TryGetLocalPath();
        // As in Save As, the extension is appended only when missing.
        if (chosen is not null && !chosen.EndsWith(MapIO.Extension, StringComparison.OrdinalIgnoreCase))
            chosen += MapIO.Extension;
        return chosen is not null && await SaveToAsync(chosen);
    }

    /// <summary>
    /// Returns null when no last folder is stored, it no longer exists, or the lookup throws, so
    /// the picker falls back to its own start location.
    /// </summary>
    private async Task<IStorageFolder?> StartFolderAsync()
    {
        string? last = Vm.Settings.LastDirectory;
        if (string.IsNullOrEmpty(last) || !Directory.Exists(last)) return null;
        try { return await StorageProvider.TryGetFolderFromPathAsync(last); }
        catch { return null; }
    }
}
