using TriEdit.Core.Models;

namespace TriEdit.Core.Documents;

/// <summary>Page margins in points.</summary>
public sealed record PageMargins(double Left, double Top, double Right, double Bottom)
{
    public static PageMargins Normal { get; } = new(72, 72, 72, 72);
    public static PageMargins Narrow { get; } = new(36, 36, 36, 36);
    public static PageMargins Moderate { get; } = new(54, 72, 54, 72);

    /// <summary>The margins offered by name, in menu order.</summary>
    public static IReadOnlyList<(string Label, PageMargins Margins)> Presets { get; } =
        [("Normal", Normal), ("Narrow", Narrow), ("Moderate", Moderate)];

    /// <summary>The name of the preset these margins match, or null for custom margins.</summary>
    public static string? PresetName(PageMargins margins) =>
        Presets.FirstOrDefault(preset => preset.Margins.Matches(margins)).Label;

    /// <summary>True when every side is within a hundredth of a point of <paramref name="other"/>.</summary>
    public bool Matches(PageMargins other) =>
        Math.Abs(Left - other.Left) < 0.01 && Math.Abs(Top - other.Top) < 0.01
        && Math.Abs(Right - other.Right) < 0.01 && Math.Abs(Bottom - other.Bottom) < 0.01;
}

/// <summary>A border around the page: its weight in points, "Solid", "Dashed" or "Dotted", and a hex colour.</summary>
public sealed record PageBorder(double Weight, string Style, string Color);

/// <summary>Text shown faintly behind every page.</summary>
public sealed record Watermark(string Text, string Color, bool Diagonal);

/// <summary>The page a document is laid out on.</summary>
public sealed record PageSettings
{
    public DocumentPaperSize PaperSize { get; init; } = DocumentPaperSize.A4;
    public bool Landscape { get; init; }
    public PageMargins Margins { get; init; } = PageMargins.Normal;
    public double LineSpacing { get; init; } = 1;
    public string? PageColor { get; init; }
    public PageBorder? Border { get; init; }
    public Watermark? Watermark { get; init; }
}

/// <summary>What a page header or footer shows. The text may hold {PAGE} and {NUMPAGES}.</summary>
public sealed record HeaderFooterContent
{
    public string Text { get; init; } = string.Empty;
    public double FontSize { get; init; } = 11;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool HasBorder { get; init; }
    public byte[]? Image { get; init; }
    public string ImageContentType { get; init; } = "image/png";

    /// <summary>Replaces {PAGE} and {NUMPAGES} with the page number and the page count.</summary>
    public static string ResolveFields(string text, int page, int pageCount) =>
        text.Replace("{PAGE}", page.ToString()).Replace("{NUMPAGES}", pageCount.ToString());
}
