using System;
using System.Collections.Generic;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// A run of identically formatted text.
/// </summary>
/// <param name="Start">Offset, relative to the start of the document.</param>
/// <param name="Length">Number of characters in the run.</param>
/// <param name="Format">Formatting applied to the run.</param>
/// <param name="Object">
/// Non-textual document content the run holds. Null for plain text.
/// </param>
internal readonly record struct RichSpan(
    int Start, int Length, CharacterFormat Format, DocumentObject? Object)
{
    /// <summary>
    /// End is exclusive: it is the offset just past the run's last character, and, like Start, is
    /// relative to the start of the document. For example, Start 5 and Length 3 give End 8,
    /// covering offsets 5 to 7. A zero-length run has End equal to Start and covers no characters.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// An immutable snapshot of part of a rich text document, with formatting expressed
/// as spans.
/// </summary>
/// <param name="Offset">
/// Document offset the snapshot starts at.
/// </param>
/// <param name="FirstLine">
/// Document line number of the first paragraph in the snapshot.
/// </param>
/// <param name="Paragraphs">
/// Format of the paragraphs the snapshot covers.
/// </param>
internal sealed record RichSnapshot(
    int Offset,
    int Length,
    IReadOnlyList<RichSpan> Spans,
    int FirstLine,
    IReadOnlyList<ParagraphFormat> Paragraphs);

/// <summary>
/// A piece of formatted text.
/// </summary>
/// <param name="Text">The plain text the fragment carries.</param>
/// <param name="Spans">
/// Formatting applied to ranges of that text.
/// </param>
/// <param name="Paragraphs">
/// Format of the paragraphs covered by <see cref="Text"/>.
/// </param>
internal sealed record RichFragment(
    string Text, IReadOnlyList<RichSpan> Spans, IReadOnlyList<ParagraphFormat> Paragraphs);
