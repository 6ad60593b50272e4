using System.Collections.Immutable;

namespace TriEdit.Core.Documents;

/// <summary>
/// A colour-and-font scheme applied across a whole document: a body font, a heading font,
/// and the colours for headings and the title, so a document can be restyled in one pick
/// instead of by hand.
/// </summary>
public sealed record DocumentTheme(
    string Name,
    string BodyFont,
    string HeadingFont,
    string HeadingColor,
    string TitleColor,
    string Accent);

public static class DocumentThemes
{
    /// <summary>
    /// Matches names ignoring case; a null or unknown name gives Default, and a duplicated name
    /// resolves to its first entry.
    /// </summary>
    public static DocumentTheme Find(string name) =>
        All.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Default;

    /// <summary>
    /// The theme used when no other is chosen or a name isn't found.
    /// </summary>
    public static readonly DocumentTheme Default = new(
        Name: "Office",
        BodyFont: "Calibri",
        HeadingFont: "Calibri Light",
        HeadingColor: "#2F5496",
        TitleColor: "#1F1F1F",
        Accent: "#4472C4");

    /// <summary>
    /// Default is declared above this list on purpose: static initialisers run in textual order, so
    /// moving it below would leave a null first entry.
    /// </summary>
    public static IReadOnlyList<DocumentTheme> All { get; } = new[]
    {
        Default,
        new DocumentTheme("Aspect", "Verdana", "Verdana", "#B0442A", "#3A3A3A", "#F07F09"),
        new DocumentTheme("Facet", "Trebuchet MS", "Trebuchet MS", "#5C8A1E", "#2C3C14", "#90C226"),
        new DocumentTheme("Ion", "Century Gothic", "Century Gothic", "#106D8F", "#0E2F44", "#1CADE4"),
        new DocumentTheme("Retrospect", "Georgia", "Georgia", "#8A5A22", "#3D2B1F", "#E48312"),
        new DocumentTheme("Slate", "Segoe UI", "Segoe UI Semibold", "#3E4A57", "#1B2128", "#5B9BD5"),
        new DocumentTheme("Violet", "Cambria", "Cambria", "#5B2C83", "#2D1641", "#8E44AD"),
    };
}
