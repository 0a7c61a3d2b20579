/*
 * Starts an Avalonia desktop app whose main window comes from a factory the caller passes in. Run
 * stores the factory on the App instance it builds. Once the framework finishes initializing, the
 * factory's window becomes the main window, and closing that window shuts the app down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace RenraDor;

public sealed class App : Application
{
    private Func<Window>? CreateWindow { get; init; }

    internal static void Run(Func<Window> createWindow)
    {
        AppBuilder.Configure<App>(() => new App { CreateWindow = createWindow })
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime([], ShutdownMode.OnMainWindowClose);
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Without a desktop lifetime or a factory, no main window is assigned.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateWindow?.Invoke();
        base.OnFrameworkInitializationCompleted();
    }
}
