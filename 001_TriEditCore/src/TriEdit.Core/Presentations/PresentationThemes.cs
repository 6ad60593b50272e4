namespace TriEdit.Core.Presentations;

/// <summary>A named color + font palette used to theme every slide.</summary>
/// <param name="Name">The theme's display name.</param>
/// <param name="Background">The slide background color, as "#RRGGBB".</param>
/// <param name="TitleColor">The title text color, as "#RRGGBB".</param>
/// <param name="TextColor">The body text color, as "#RRGGBB".</param>
/// <param name="Accent">The accent color for strokes and shapes, as "#RRGGBB".</param>
/// <param name="HeadingFont">The font used for titles.</param>
/// <param name="BodyFont">The font used for body text and subtitles.</param>
/// <param name="BackgroundAccent">An optional secondary background tint, or <see langword="null"/>.</param>
public sealed record PresentationTheme(
    string Name,
    string Background,
    string TitleColor,
    string TextColor,
    string Accent,
    string HeadingFont,
    string BodyFont,
    string? BackgroundAccent = null);

/// <summary>The built-in presentation themes.</summary>
public static class PresentationThemes
{
    /// <summary>A clean Office-style theme with a white background and a blue accent.</summary>
    public static readonly PresentationTheme Default =
        new("Office", "#FFFFFF", "#1F1F1F", "#262626", "#4472C4", "Calibri Light", "Calibri");

    /// <summary>Gets every built-in theme.</summary>
    public static IReadOnlyList<PresentationTheme> All { get; } =
    [
        Default,
        new("Ion", "#1B5E7B", "#FFFFFF", "#F2F2F2", "#F7C04A", "Century Gothic", "Century Gothic", "#16506A"),
        new("Facet", "#FFFFFF", "#2C5D1D", "#3A3A3A", "#90C226", "Trebuchet MS", "Trebuchet MS", "#E9F3DC"),
        new("Slate", "#2B3440", "#FFFFFF", "#D9DEE5", "#5B9BD5", "Segoe UI Semibold", "Segoe UI", "#232B35"),
        new("Retrospect", "#F5EFE6", "#6B3E1E", "#3D2B1F", "#E48312", "Georgia", "Georgia", "#E9DECC"),
        new("Violet", "#3E2160", "#FFFFFF", "#EDE3F7", "#C39BD3", "Cambria", "Cambria", "#331A50"),
        new("Berlin", "#C3561B", "#FFFFFF", "#FFF4EC", "#FFD966", "Trebuchet MS", "Trebuchet MS", "#A84716"),
        new("Minimal", "#F8F8F8", "#202020", "#404040", "#E03C31", "Segoe UI Light", "Segoe UI", "#EDEDED"),
    ];

    /// <summary>Returns the theme with the given name, falling back to <see cref="Default"/> for an unknown name.</summary>
    /// <param name="name">The theme name to look up.</param>
    public static PresentationTheme Find(string? name) =>
        All.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Default;
}
