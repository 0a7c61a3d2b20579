/*
 * Starts the Avalonia desktop app with the classic lifetime, platform detection, the Inter font,
 * trace logging and ReactiveUI.
 */
using Avalonia;
using Avalonia.ReactiveUI;

namespace BraroLix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI();
}
