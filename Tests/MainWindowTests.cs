using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using BraroLix;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The main window as the program builds it, with its settings in a fresh folder.</summary>
public class MainWindowTests
{
    private static MainWindow Open(string? savedSettings = null)
    {
        var folder = Directory.CreateTempSubdirectory("belrevan-test").FullName;
        Environment.SetEnvironmentVariable("BELREVAN_SETTINGS_DIR", folder);
        Environment.SetEnvironmentVariable("BELREVAN_ACCOUNT_URL", "https://localhost:9");
        if (savedSettings != null) File.WriteAllText(Path.Combine(folder, "ui-settings.json"), savedSettings);
        return new MainWindow();
    }

    [AvaloniaFact]
    public void WithoutAPaidLicenceOnlyTheLiteResolutionAndNoVrchatControlAreOffered()
    {
        var window = Open("""{"Resolution":"1920:1080","VrchatControlEnabled":true}""");
        var resolutions = window.FindControl<ComboBox>("ResCombo")!;
        Assert.Equal(["1280:720"], resolutions.Items.OfType<ComboBoxItem>().Where(i => i.IsEnabled).Select(i => i.Content));
        Assert.Equal("1280:720", (resolutions.SelectedItem as ComboBoxItem)?.Content);
        Assert.False(window.FindControl<CheckBox>("VrchatControlCheck")!.IsEnabled);
        Assert.NotEqual(true, window.FindControl<CheckBox>("VrchatControlCheck")!.IsChecked);
    }

    [AvaloniaFact]
    public void TheSavedThemeAndCustomColoursPaintTheWindow()
    {
        var window = Open("""{"Theme":"Sakura","CustomColours":{"Background":"#102030","Card":"#1A1024","Text":"#FFF2FA","BackgroundFade":"#2D1229"}}""");
        var background = Assert.IsType<LinearGradientBrush>(window.Background);
        Assert.Equal([Color.Parse("#102030"), Color.Parse("#2D1229")], background.GradientStops.Select(stop => stop.Color));
        Assert.Equal(Color.Parse("#FFF2FA"), Assert.IsType<SolidColorBrush>(window.Foreground).Color);
    }

    [AvaloniaFact]
    public void ASettingsButtonSitsBesideDiagnostics()
    {
        var window = Open();
        var diagnostics = window.FindControl<Button>("DiagnosticsBtn")!;
        var row = Assert.IsAssignableFrom<Panel>(diagnostics.Parent);
        Assert.Contains(row.Children.OfType<Button>(), button => Equals(button.Content, "Settings"));
    }
}
