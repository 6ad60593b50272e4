using System.IO;

namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// Reads and writes the recent-file list, one path a line, in <c>recent.txt</c> beside
/// <see cref="AppearanceSettings"/>' file. Best-effort like it: failures read as an empty list
/// and are ignored on writing.
/// </summary>
internal static class RecentFiles
{
    private static string? FilePath =>
        string.IsNullOrWhiteSpace(AppearanceSettings.Folder) ? null : Path.Combine(AppearanceSettings.Folder, "recent.txt");

    /// <summary>The saved paths, most recent first.</summary>
    public static IReadOnlyList<string> Load()
    {
        try
        {
            return FilePath is { } path && File.Exists(path)
                ? File.ReadAllLines(path).Where(line => line.Length > 0).ToList()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public static void Save(IEnumerable<string> paths)
    {
        try
        {
            if (FilePath is not { } path) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, paths);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
