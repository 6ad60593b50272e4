using System.IO;
using System.Text.Json;
using Avalonia.Media;

namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// Reads and writes the application appearance in <c>%APPDATA%\TriEdit\appearance.json</c>.
/// Always best-effort: a missing, unreadable or malformed file behaves as "not saved" and never
/// blocks the app from starting, and write failures are swallowed rather than interrupting a shutdown.
/// </summary>
internal static class AppearanceSettings
{
    /// <summary>The settings folder; null or blank turns saving and loading off.</summary>
    public static string? Folder { get; set; } = DefaultFolder();

    /// <summary>
    /// A blank Folder yields no path, which turns both Load and Save into no-ops.
    /// </summary>
    private static string? FilePath => string.IsNullOrWhiteSpace(Folder) ? null : Path.Combine(Folder, "appearance.json");

    private static string? DefaultFolder()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // GetFolderPath returns an empty string when the folder is unavailable, which leaves
        // Folder null and persistence off.
        return string.IsNullOrWhiteSpace(appData) ? null : Path.Combine(appData, "TriEdit");
    }

    /// <summary>The saved mode, accent and pattern, or null when nothing usable is saved.</summary>
    public static (AppearanceMode Mode, Color Accent, InterfacePattern Pattern)? Load()
    {
        try
        {
            var path = FilePath;
            if (path is null || !File.Exists(path))
            {
                return null;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A missing or unrecognised mode falls back to System. GetString throws
            // InvalidOperationException on a non-string value, and the catch below handles it.
            var mode = root.TryGetProperty("mode", out var m) && Enum.TryParse<AppearanceMode>(m.GetString(), ignoreCase: true, out var parsed)
                ? parsed
                : AppearanceMode.System;
            // The colour is rebuilt from RGB only, so any alpha in the file is dropped. This
            // matches ToHex, which writes #RRGGBB.
            var accent = root.TryGetProperty("color", out var c) && Color.TryParse(c.GetString(), out var parsedColor)
                ? Color.FromRgb(parsedColor.R, parsedColor.G, parsedColor.B)
                : InterfaceColors.Teal.Accent;
            var pattern = root.TryGetProperty("pattern", out var p)
                ? InterfacePatterns.Parse(p.GetString())
                : InterfacePattern.None;
            return (mode, accent, pattern);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // InvalidOperationException also covers a root that is not a JSON object, where
            // TryGetProperty throws.
            return null;
        }
    }

    /// <summary>Persists the chosen mode, accent and pattern. Failures are ignored.</summary>
    public static void Save(AppearanceMode mode, Color accent, InterfacePattern pattern = InterfacePattern.None)
    {
        try
        {
            var path = FilePath;
            if (path is null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // File.Create truncates an existing file. The writer is declared later, so it is
            // disposed first and flushes into the stream before the stream closes.
            using var stream = File.Create(path);
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            // The mode is written in lowercase, and Load parses it ignoring case.
            writer.WriteString("mode", mode.ToString().ToLowerInvariant());
            writer.WriteString("color", InterfaceColors.ToHex(accent));
            writer.WriteString("pattern", pattern.ToString());
            writer.WriteEndObject();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
