namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>
/// A merged conditional-formatting result for one cell: highlight fill, font styling, value-scale
/// background (<see cref="ScaleFill"/>) and data bar (<see cref="BarFraction"/>, <see cref="BarColor"/>).
/// </summary>
public sealed record ConditionalLook(
    string? Fill, string? FontColor, bool Bold, bool Italic, bool Strikethrough,
    string? ScaleFill, double? BarFraction, string? BarColor);
