namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>
/// The handful of colours a named table style's header, banding, lines and body read as.
/// </summary>
/// <param name="HeaderBold">Every named style's header is bold.</param>
public sealed record TableStyleColors(string? HeaderFill, string HeaderText, string? BandFill, string? BodyFill, string? Line, bool HeaderBold, string BodyText);
