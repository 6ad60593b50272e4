using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TriEdit.Tests.App.TestApp))]

namespace TriEdit.Tests.App;

/// <summary>Starts the real TriEdit application headless, drawing with Skia so windows can be captured.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TriEdit.Avalonia.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
