using Avalonia.Media;

namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// A selectable interface accent: a display name and one accent colour.
/// </summary>
public sealed record InterfaceColor(string Name, Color Accent);

/// <summary>
/// The named accent presets.
/// </summary>
public static class InterfaceColors
{
    /// <summary>The default: the application's blue-green highlight.</summary>
    public static InterfaceColor Teal { get; } = new("Teal", Color.Parse("#4CB6D4"));

    /// <summary>Named presets, each distinct enough to read as a different theme.</summary>
    public static IReadOnlyList<InterfaceColor> All { get; } =
    [
        Teal,
        new("Blue", Color.Parse("#3B82F6")),
        new("Indigo", Color.Parse("#6366F1")),
        new("Purple", Color.Parse("#A855F7")),
        new("Pink", Color.Parse("#EC4899")),
        new("Red", Color.Parse("#EF4444")),
        new("Orange", Color.Parse("#F97316")),
        new("Gold", Color.Parse("#EAB308")),
        new("Green", Color.Parse("#22C55E")),
        new("Graphite", Color.Parse("#8B969C")),
    ];

    /// <summary>The preset matching a colour, ignoring alpha, or null for a custom one.</summary>
    public static InterfaceColor? Find(Color accent) => All.FirstOrDefault(
        c => SameRgb(c.Accent, accent));

    /// <summary>The preset with a name, ignoring case, or null. Used to restore a saved choice.</summary>
    public static InterfaceColor? Find(string name) => All.FirstOrDefault(
        c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The preset name for a colour, or "Custom" when it is not one of the presets.</summary>
    public static string NameOf(Color accent) => Find(accent)?.Name ?? "Custom";

    /// <summary>The accent for a hue angle, holding the themes' lightness and chroma.</summary>
    public static Color FromHue(double hue) => new Oklch(0.70, 0.15, hue).ToColor();

    /// <summary>The hue angle of a colour's accent.</summary>
    public static double HueOf(Color color) => Oklch.FromColor(color).H;

    /// <summary>A colour as an uppercase #RRGGBB string, for persistence.</summary>
    public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Alpha is ignored, so an accent restored from #RRGGBB (always opaque) still matches its
    /// preset.
    /// </summary>
    private static bool SameRgb(Color first, Color second) =>
        first.R == second.R && first.G == second.G && first.B == second.B;
}
