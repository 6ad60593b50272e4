namespace TriEdit.Core.Documents;

/// <summary>
/// The full formatting definition for one named document style (e.g. "Heading 1").
/// Includes character font/size/bold/italic and paragraph space-before/space-after.
/// </summary>
/// <param name="Font">Character-level formatting: font family, size, bold, italic, colour.</param>
/// <param name="SpaceBefore">Paragraph space above in points; null means use the default.</param>
/// <param name="SpaceAfter">Paragraph space below in points; null means use the default.</param>
public sealed record StyleDefinition(CharacterFormat Font, double? SpaceBefore = null, double? SpaceAfter = null);
