using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TriEdit.Tests.App.TestApp))]

namespace TriEdit.Tests.App;

/// <summary>Starts the real TriEdit application headless, drawing with Skia so windows can be captured.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings, recent files and the personal dictionary go to a folder of the test run's own.
        var home = Directory.CreateTempSubdirectory("triedit-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        // UseHeadlessDrawing = false makes Skia draw real pixels. The tests that read colours from
        // captured frames rely on that.
        return AppBuilder.Configure<TriEdit.Avalonia.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
