/*
 * Holds one contents entry as an immutable record of a level, text, page and offset.
 */
namespace TriEdit.Avalonia.Documents;

internal sealed record ContentsEntry(int Level, string Text, int Page, int Offset);
