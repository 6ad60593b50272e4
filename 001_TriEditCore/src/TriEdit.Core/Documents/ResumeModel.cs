/*
 * Holds the content of a resume and the design, accent and font picked for it, with a fixed
 * catalogue of designs and the accent and font choices on offer. ResumeDesigns pairs each design
 * with its own default accent and font, and Find looks that pairing up by enum value.
 */
using System.Collections.Immutable;

namespace TriEdit.Core.Documents;

/// <summary>The arrangement a resume is set out in.</summary>
public enum ResumeDesign { Classic, Modern, Banner, Minimal, Compact }

/// <summary>
/// The information a resume is built from.
/// </summary>
public sealed record ResumeDetails
{
    /// <summary>
    /// Every text field starts as an empty string rather than null, so a resume with nothing filled
    /// in still has values to read.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Headline { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string Website { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Experience { get; init; } = string.Empty;
    public string Education { get; init; } = string.Empty;
    public string Skills { get; init; } = string.Empty;
    public string Projects { get; init; } = string.Empty;
    public ResumeDesign Design { get; init; } = ResumeDesign.Modern;
    /// <summary>
    /// Accent and Font start empty. ResumeDesigns.Find gives the design's own accent and font.
    /// </summary>
    public string Accent { get; init; } = string.Empty;
    public string Font { get; init; } = string.Empty;
}

/// <summary>
/// The arrangements a resume can be set out in, each with a matching accent colour and font.
/// </summary>
public static class ResumeDesigns
{
    /// <summary>
    /// Uses First, so an enum value with no row in All would throw InvalidOperationException. Each
    /// of the five declared designs has a row; for example, Find(ResumeDesign.Banner) gives
    /// "#8B1E3F" and "Segoe UI".
    /// </summary>
    public static (ResumeDesign Design, string Name, string Description, string Accent, string Font) Find(ResumeDesign design) =>
        All.First(item => item.Design == design);

    public static IReadOnlyList<(ResumeDesign Design, string Name, string Description, string Accent, string Font)> All { get; } = new[]
    {
        (ResumeDesign.Classic, "Classic", "Centred name, serif type and ruled section headings.", "#1F3864", "Georgia"),
        (ResumeDesign.Modern, "Modern", "Name and headings in colour, skills as tags.", "#0E7C7B", "Calibri"),
        (ResumeDesign.Banner, "Banner", "A bold coloured header band and shaded section bars.", "#8B1E3F", "Segoe UI"),
        (ResumeDesign.Minimal, "Minimal", "Quiet and airy: small spaced-out headings, little colour.", "#222222", "Arial"),
        (ResumeDesign.Compact, "Compact", "Dense, for fitting a lot on one page: dates beside each title.", "#44546A", "Calibri"),
    };

    /// <summary>
    /// Each design's default accent in All appears here, as Navy, Teal, Burgundy, Charcoal or
    /// Slate.
    /// </summary>
    public static IReadOnlyList<(string Name, string Colour)> Accents { get; } = new[]
    {
        ("Navy", "#1F3864"), ("Teal", "#0E7C7B"), ("Burgundy", "#8B1E3F"),
        ("Forest", "#2E6B3A"), ("Slate", "#44546A"), ("Plum", "#6B3FA0"),
        ("Orange", "#C55A11"), ("Charcoal", "#222222"),
    };

    /// <summary>
    /// Each design's default font in All is in this list.
    /// </summary>
    public static IReadOnlyList<string> Fonts { get; } = new[]
    {
        "Calibri", "Cambria", "Georgia", "Garamond", "Arial", "Segoe UI", "Times New Roman", "Verdana",
    };
}
