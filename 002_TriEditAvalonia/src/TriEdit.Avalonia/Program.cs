/*
 * Entry point: configures Avalonia for the current platform with the Inter font and trace logging,
 * then runs the desktop lifetime.
 */
using Avalonia;

namespace TriEdit.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace().StartWithClassicDesktopLifetime(args);
}
