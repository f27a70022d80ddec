/*
 * Entry point: configures Avalonia for App and runs the classic desktop lifetime.
 */
using Avalonia;

namespace SelmeRex;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
