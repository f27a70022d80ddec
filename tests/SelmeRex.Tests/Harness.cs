/*
 * Test set-up: the app runs headless with Skia (so PNGs load and save), its settings folder points
 * at a temporary folder, and each test gets a fresh generated assets folder. Start runs the
 * program's own start path (App with a desktop lifetime) and shows the main window.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelmeRex.ViewModels;
using SelmeRex.Views;

[assembly: AvaloniaTestApplication(typeof(SelmeRex.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelmeRex.Tests;

public static class Harness
{
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "selmerex-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointSettingsAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        Environment.SetEnvironmentVariable("HOME", Temp);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static string SettingsFile => Path.Combine(Temp, "config", "SelmeRex", "settings.json");

    /// <summary>
    /// A new assets folder: tiles/1.png (8×4 tiles, each its own colour), tiles/collision.png,
    /// three NPC sheets, one follower and one static sprite.
    /// </summary>
    public static string MakeAssets()
    {
        string root = Path.Combine(Temp, "assets-" + Guid.NewGuid().ToString("N"));
        Png(Path.Combine(root, "tiles", "1.png"), 256, 128);
        Png(Path.Combine(root, "tiles", "collision.png"), 64, 32);
        foreach (var n in new[] { "sprite1", "sprite2", "sprite12" })
            Png(Path.Combine(root, "npc", n + ".png"), 128, 128);
        Png(Path.Combine(root, "follow", "1.png"), 128, 128);
        Png(Path.Combine(root, "sprites", "2.png"), 48, 64);
        return root;
    }

    private static void Png(string path, int w, int h)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        var pixels = new int[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Each 32-px cell gets its own opaque colour.
                int cell = y / 32 * 8 + x / 32 + 1;
                pixels[y * w + x] = unchecked((int)0xFF000000) | (cell * 40 % 256 << 16) | (cell * 90 % 256 << 8) | (cell * 150 % 256);
            }
        using (var fb = bmp.Lock())
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * w, fb.Address + y * fb.RowBytes, w);
        bmp.Save(path);
    }

    /// <summary>
    /// Writes the settings the program reads at start (assets folder, last map), joins the view
    /// model and window as App does and shows the window, then answers the welcome dialog with
    /// Begin unless a map reopens.
    /// </summary>
    public static (MainWindow Window, MainViewModel Vm) Start(string? lastMap = null, string? assets = null, bool begin = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        assets ??= MakeAssets();
        File.WriteAllText(SettingsFile, System.Text.Json.JsonSerializer.Serialize(
            new Services.AppSettings { AssetsPath = assets, LastOpenFile = lastMap }));
        var vm = new MainViewModel();
        Services.ThemeService.Instance.LoadFrom(vm.Settings);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Pump();
        if (lastMap is null && begin) Click(Dialog(window), "Begin");
        return (window, vm);
    }

    /// <summary>Runs queued UI work, including work that other work queued.</summary>
    public static void Pump()
    {
        for (int i = 0; i < 5; i++) Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The newest dialog or tool window that the window owns.</summary>
    public static Window Dialog(Window owner) => owner.OwnedWindows.Last();

    public static T Find<T>(Visual root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>Clicks the button whose content is label, as a user would.</summary>
    public static void Click(Window window, string label) => Click(Find<Button>(window, b => Equals(b.Content, label)));

    public static void Click(Button button)
    {
        // As Button.OnClick: the Click event, then the command unless a handler took the click.
        var click = new RoutedEventArgs(Button.ClickEvent);
        button.RaiseEvent(click);
        if (!click.Handled && button.Command?.CanExecute(button.CommandParameter) == true)
            button.Command.Execute(button.CommandParameter);
        Pump();
    }

    /// <summary>Opens the menus down to the item whose header is label and clicks it with the mouse.</summary>
    public static void Menu(Window window, string label)
    {
        var item = window.GetLogicalDescendantsOf<MenuItem>().First(m => Equals(m.Header, label));
        foreach (var parent in Avalonia.LogicalTree.LogicalExtensions.GetLogicalAncestors(item).OfType<MenuItem>().Reverse())
            parent.Open();
        Pump();
        var root = TopLevel.GetTopLevel(item)!;
        ClickAt(root, At(item, root, item.Bounds.Width / 2, item.Bounds.Height / 2));
    }

    private static IEnumerable<T> GetLogicalDescendantsOf<T>(this Avalonia.LogicalTree.ILogical root) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<T>();

    /// <summary>A point of control, in window coordinates.</summary>
    public static Point At(Visual control, Visual window, double x, double y) =>
        control.TranslatePoint(new Point(x, y), window)!.Value;

    /// <summary>
    /// The middle of the map tile (centre + dx, centre + dy) on the fitted map view, in window
    /// coordinates.
    /// </summary>
    public static Point MapPoint(MainWindow window, MainViewModel vm, int dx, int dy)
    {
        var view = window.FindControl<MapCanvas>("MapView")!;
        double ts = 32 * vm.Zoom;
        return At(view, window, view.Bounds.Width / 2 + (dx + 0.5) * ts, view.Bounds.Height / 2 + (dy + 0.5) * ts);
    }

    public static void ClickAt(TopLevel root, Point p, MouseButton button = MouseButton.Left)
    {
        root.MouseDown(p, button);
        root.MouseUp(p, button);
        Pump();
    }

    public static void Drag(Window window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Pump();
    }

    public static void Key(Window window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPressQwerty(key, modifiers);
        window.KeyReleaseQwerty(key, modifiers);
        Pump();
    }
}
