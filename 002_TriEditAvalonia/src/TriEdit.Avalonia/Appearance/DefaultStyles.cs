using System.IO;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// The default document styles, as changed from the built-in set.
/// Saved alongside the appearance in <c>%APPDATA%\TriEdit\styles.json</c>. Always best-effort:
/// a missing or unreadable file behaves as "nothing saved" and never stops the app from starting.
/// </summary>
internal static class DefaultStyles
{
    /// <summary>
    /// This shares AppearanceSettings.Folder, so a blank folder disables style persistence too.
    /// </summary>
    private static string? FilePath => string.IsNullOrWhiteSpace(AppearanceSettings.Folder)
        ? null
        : Path.Combine(AppearanceSettings.Folder, "styles.json");

    /// <summary>The saved overrides; empty when nothing usable is saved.</summary>
    public static Dictionary<string, StyleDefinition> Load()
    {
        try
        {
            var path = FilePath;
            // Keys compare ordinally, so style names are case-sensitive.
            return path is not null && File.Exists(path)
                ? StyleOverridesFormat.Parse(File.ReadAllText(path))
                : new(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>Persists the overrides, deleting the file when no style differs from its built-in.</summary>
    public static void Save(IReadOnlyDictionary<string, StyleDefinition> styles)
    {
        try
        {
            var path = FilePath;
            if (path is null)
            {
                return;
            }
            // Creating the folder first keeps Delete from failing on a missing directory. Deleting
            // a file that does not exist is a no-op.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // With no overrides the file is removed, so loading returns an empty dictionary.
            if (styles.Count == 0)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, StyleOverridesFormat.Serialize(styles));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
