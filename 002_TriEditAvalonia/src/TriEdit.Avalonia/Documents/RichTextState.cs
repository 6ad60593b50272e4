/*
 * Keeps character formatting and paragraph formatting in step with an AvalonEdit TextDocument.
 * Character formats live in a sorted list of back-to-back spans that covers the text from offset
 * 0. Paragraph formats live in a map keyed by line object. Attach hooks the document's Changing
 * and Changed events and registers the class as a line tracker. Each text edit is snapshotted
 * before it happens, then the spans are shifted and reformatted, and snapshot-based undo records
 * go on the document's own undo stack. Load and Export convert to and from the Core RichDocument
 * model. A structure version counter tells the cached list numbers and footnote numbers when to
 * rebuild.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using AvaloniaEdit.Document;
using TriEdit.Core.Documents;
using RichDocument = TriEdit.Core.Documents.RichDocument;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// The editor's single source of truth for formatting. AvalonEdit edits the text
/// document natively (every keystroke flows through its normal input pipeline);
/// this companion tracks which characters are which kind of inline and which
/// paragraph properties apply.
/// </summary>
internal sealed class RichTextState : ILineTracker
{
    /// <summary>A character (or object) range carrying one format. Mirrors
    /// Core's RichSpan. Values are accessed directly inside this class only.</summary>
    private sealed class Span
    {
        public int Start;
        public int Length;
        public CharacterFormat Format = CharacterFormat.Empty;
        public DocumentObject? Object;
        /// <summary>
        /// Exclusive end offset. Span lookups and splits treat a span as covering [Start, End).
        /// </summary>
        public int End => Start + Length;
    }

    private TextDocument? _document;
    /// <summary>
    /// Spans are kept sorted by Start, and each one begins where the previous one ends, so the last
    /// End equals the text length. FindIndex relies on this for its binary search.
    /// </summary>
    private readonly List<Span> _spans = new();
    /// <summary>
    /// Keys are compared by reference because AvalonEdit line objects keep their identity through
    /// edits. A line that is not in the map has the default format, because SetParagraph never
    /// stores the default.
    /// </summary>
    private readonly Dictionary<DocumentLine, ParagraphFormat> _paragraphs
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Set only while Load swaps in new text. The change handlers and PushUndo skip their work
    /// while it is set.
    /// </summary>
    private bool _suspended;
    private RichSnapshot? _changingSnapshot;
    /// <summary>
    /// The format of the first removed character, captured before the removal. Replacement text
    /// then takes the format of the text it replaces.
    /// </summary>
    private CharacterFormat? _removedFormat;
    /// <summary>
    /// Set only for the duration of InsertObject's document insert, so Document_Changed can tell
    /// that the insertion is its own and attach the descriptor.
    /// </summary>
    private DocumentObject? _pendingObject;
    private RichFragment? _pendingFragment;
    /// <summary>
    /// Incremented whenever paragraphs, objects or line breaks change. The cached numbering below
    /// stores the version it was built at and rebuilds when the two differ.
    /// </summary>
    private int _structureVersion;
    private ParagraphFormat? _wholeDocumentParagraph;
    /// <summary>
    /// Starts at -1 so the first ListNumber call always rebuilds.
    /// </summary>
    private int _numbersVersion = -1;
    private readonly Dictionary<DocumentLine, int> _listNumbers
        = new(ReferenceEqualityComparer.Instance);
    private int _footnotesVersion = -1;
    private readonly Dictionary<FootnoteObject, int> _footnoteNumbers
        = new(ReferenceEqualityComparer.Instance);

    public TextDocument? Document => _document;
    public DocumentTheme Theme { get; set; } = DocumentThemes.Default;
    public double DefaultLineSpacing { get; set; } = 1.15;
    public Dictionary<string, StyleDefinition> StyleOverrides { get; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// A collapsed-caret style mark. Typing takes it, so one Bold then one
    /// Italic press format the same next character together. The mark only
    /// applies at <see cref="PendingOffset"/>; an insertion anywhere else
    /// clears it.
    /// </summary>
    public CharacterFormat? PendingFormat { get; private set; }
    /// <summary>
    /// Holds -1 whenever no pending mark is set.
    /// </summary>
    public int PendingOffset { get; private set; } = -1;
    public int StructureVersion => _structureVersion;
    public event EventHandler<RichTextChangedEventArgs>? FormattingChanged;
    public event EventHandler? StructureChanged;

    /// <summary>
    /// Calling it again with the same document does nothing. Switching documents unhooks the old
    /// one first. ResetSpans then gives the existing text a single plain span and drops all
    /// paragraph formats.
    /// </summary>
    public void Attach(TextDocument document)
    {
        if (ReferenceEquals(_document, document)) return;
        if (_document is not null)
        {
            _document.LineTrackers.Remove(this);
            _document.Changing -= Document_Changing;
            _document.Changed -= Document_Changed;
        }
        _document = document;
        document.LineTrackers.Add(this);
        document.Changing += Document_Changing;
        document.Changed += Document_Changed;
        ResetSpans();
    }

    public CharacterFormat FormatAt(int offset)
    {
        // No spans means the text is empty, so the only format a caller can see is a pending mark.
        if (_spans.Count == 0)
            return PendingFormat ?? CharacterFormat.Empty;
        // Offsets are clamped to the last character. For example, with 5 characters, FormatAt(9)
        // reports the format at offset 4.
        var index = FindIndex(Math.Clamp(offset, 0, Math.Max(0, TotalLength - 1)));
        return index >= 0 ? _spans[index].Format : CharacterFormat.Empty;
    }

    public CharacterFormat TypingFormat(int offset)
    {
        // A pending mark wins only at its own offset. Typing elsewhere falls back to the text
        // around the caret.
        if (PendingFormat is not null && PendingOffset == offset)
            return PendingFormat;
        if (_document is null || _document.TextLength == 0)
            return CharacterFormat.Empty;
        // The caret normally continues the character before it. At the start of a line that
        // character is a line break, so the character at the caret is used instead. For example,
        // in "A\nB", a caret at offset 2 takes B's format.
        var previous = offset > 0
            && _document.GetCharAt(offset - 1) is not ('\n' or '\r');
        return previous ? FormatAt(offset - 1) : FormatAt(offset);
    }

    public DocumentObject? ObjectAt(int offset)
    {
        if (_spans.Count == 0 || offset < 0 || offset >= TotalLength) return null;
        var index = FindIndex(offset);
        // Objects always sit at the start of their own span, so a span that merely contains the
        // offset is not a match.
        return index >= 0 && _spans[index].Start == offset ? _spans[index].Object : null;
    }

    public int NextObjectOffset(int start, int end)
    {
        if (_spans.Count == 0) return -1;
        // Scanning starts at the span that contains start. The loop stops at the first span
        // beginning at or after end, and only objects starting inside [start, end) count.
        for (var index = Math.Max(0, FindIndex(Math.Clamp(start, 0, TotalLength - 1)));
             index < _spans.Count;
             index++)
        {
            var span = _spans[index];
            if (span.Start >= end) break;
            if (span.Object is not null && span.Start >= start) return span.Start;
        }
        return -1;
    }

    public IEnumerable<RichSpan> SpansIn(int start, int end)
    {
        if (_spans.Count == 0 || end <= start) yield break;
        // Each span is clipped to [start, end) and reported in absolute offsets. Spans are read
        // lazily from the live list, so callers that change spans materialize the results first,
        // as Snapshot does with ToList.
        for (var index = Math.Max(0, FindIndex(Math.Clamp(start, 0, TotalLength - 1)));
             index < _spans.Count;
             index++)
        {
            var span = _spans[index];
            if (span.Start >= end) yield break;
            var from = Math.Max(start, span.Start);
            var to = Math.Min(end, span.End);
            if (to > from)
                yield return new RichSpan(from, to - from, span.Format, span.Object);
        }
    }

    /// <summary>
    /// Yields objects in document order. FootnoteNumber depends on that order for its numbering.
    /// </summary>
    public IEnumerable<(int Offset, DocumentObject Object)> Objects()
    {
        foreach (var span in _spans)
            if (span.Object is not null)
                yield return (span.Start, span.Object);
    }

    public ParagraphFormat GetParagraphFormat(DocumentLine? line)
        => line is not null && _paragraphs.TryGetValue(line, out var format)
            ? format
            : ParagraphFormat.Default;

    /// <summary>
    /// Offsets are clamped to [0, TextLength], so an offset at the very end of the text maps to the
    /// last line.
    /// </summary>
    public ParagraphFormat GetParagraphFormatAt(int offset)
        => _document is null
            ? ParagraphFormat.Default
            : GetParagraphFormat(
                _document.GetLineByOffset(Math.Clamp(offset, 0, _document.TextLength)));

    /// <summary>
    /// True when a line is a page-break marker line.
    /// </summary>
    public bool IsPageBreakLine(DocumentLine line)
        => _document is not null
           && line.Length > 0
           && line.Length < 64
           && DocumentPageBreaks.IsMarkerLine(_document.GetText(line.Offset, line.Length));

    /// <summary>
    /// A run-level base (a form control's inherited look), merged over the
    /// style chain when deriving a paragraph style's base format.
    /// </summary>
    public CharacterFormat? BaseOverride { get; set; }

    /// <summary>
    /// Replaces the document's style overrides.
    /// </summary>
    public void SetStyleOverrides(
        IReadOnlyDictionary<string, StyleDefinition> overrides)
    {
        StyleOverrides.Clear();
        foreach (var (key, value) in overrides)
            StyleOverrides[key] = value;
        // The version bump makes consumers that compare StructureVersion refresh. A range of -1/-1
        // carries no specific range, the same convention Load uses after replacing everything.
        _structureVersion++;
        RaiseChanged(-1, -1);
    }

    public double SpaceBefore(ParagraphFormat format)
        => ParagraphStyles.SpaceBefore(format, StyleOverrides);
    public double SpaceAfter(ParagraphFormat format)
        => ParagraphStyles.SpaceAfter(format, StyleOverrides);

    public CharacterFormat BaseFormat(string style)
    {
        // Layering order: the style chain first, then the BaseOverride over it, then theme and
        // unit defaults for whichever of the font family, size, bold and italic are still unset.
        // The result therefore always has those four values set.
        var merged = ParagraphStyles.BaseFormat(style, Theme, StyleOverrides);
        if (BaseOverride is not null) merged = merged.Merge(BaseOverride);
        return merged with
        {
            FontFamily = merged.FontFamily ?? Theme.BodyFont,
            FontSize = merged.FontSize ?? DocumentUnits.DefaultFontSize,
            Bold = merged.Bold ?? false,
            Italic = merged.Italic ?? false,
        };
    }

    /// <summary>
    /// 1-based ordinal of a paragraph among consecutive list paragraphs at its
    /// level: a list item restarts the numbering of every deeper level, and
    /// any non-list paragraph resets all levels.
    /// </summary>
    public int ListNumber(DocumentLine line)
    {
        // Rebuilds when the structure has changed since the last build. It also rebuilds when
        // nothing is cached yet but paragraph formats exist. A line with no cached number reports
        // 1.
        if (_numbersVersion != _structureVersion
            || (_listNumbers.Count == 0 && _paragraphs.Count > 0))
            RebuildListNumbers();
        return _listNumbers.TryGetValue(line, out var number) ? number : 1;
    }

    /// <summary>
    /// The marker style cycles every three levels. Numbered level 0 gives "3.", level 1 gives "c.",
    /// level 2 gives "iii.", and level 3 starts again with decimal. Bullets cycle through the three
    /// glyphs in the same way.
    /// </summary>
    public static string ListMarker(ListKind kind, int level, int number)
        => kind == ListKind.Bulleted
            ? (level % 3) switch { 0 => "•", 1 => "◦", _ => "▪" }
            : (level % 3) switch
            {
                0 => number.ToString(CultureInfo.CurrentCulture) + ".",
                1 => ToLetters(number) + ".",
                _ => ToRoman(number) + ".",
            };

    public int FootnoteNumber(FootnoteObject footnote)
    {
        // Footnotes are numbered 1, 2, 3 in document order, and the numbers are rebuilt only after
        // a structure change. A footnote that is not in the text reports 1.
        if (_footnotesVersion != _structureVersion)
        {
            _footnoteNumbers.Clear();
            var number = 0;
            foreach (var (_, obj) in Objects())
                if (obj is FootnoteObject item)
                    _footnoteNumbers[item] = ++number;
            _footnotesVersion = _structureVersion;
        }
        return _footnoteNumbers.TryGetValue(footnote, out var value) ? value : 1;
    }

    public void ApplyCharacterFormat(
        int start,
        int length,
        Func<CharacterFormat, CharacterFormat> change)
    {
        if (_document is null || length <= 0) return;
        // The range is clamped to the spans' extent. A range that ends up empty, or that starts
        // past the text, changes nothing and records no undo.
        start = Math.Clamp(start, 0, TotalLength);
        length = Math.Min(length, TotalLength - start);
        if (length <= 0) return;
        var before = Snapshot(start, length, includeParagraphs: false);

        // Splitting at both ends means the loop changes only spans that lie wholly inside the
        // range. For example, one span [0,10) with a range of 3..7 becomes [0,3), [3,7) and
        // [7,10), and only the middle span is changed.
        SplitAt(start);
        SplitAt(start + length);
        for (int index = FindIndex(start);
             index >= 0 && index < _spans.Count && _spans[index].Start < start + length;
             index++)
        {
            _spans[index].Format = change(_spans[index].Format);
        }
        // The split pieces are re-joined wherever the change left neighbours with equal formats,
        // so the span list does not fragment.
        MergeAround(start, start + length);

        var after = Snapshot(start, length, includeParagraphs: false);
        // The before and after snapshots give undo the exact formats to swap between. The undo
        // stack records the change without any text edit.
        PushUndo(new RichFormatOperation(this, before, after));
        RaiseChanged(start, start + length);
    }

    public void SetPendingFormat(int offset, CharacterFormat format)
    {
        PendingFormat = format;
        PendingOffset = offset;
    }

    public void ClearPendingFormat()
    {
        PendingFormat = null;
        PendingOffset = -1;
    }

    public void ApplyParagraphFormat(
        int firstLine,
        int lastLine,
        Func<ParagraphFormat, ParagraphFormat> change)
    {
        if (_document is null) return;
        // Line numbers are 1-based and clamped to the document. lastLine is kept at or after
        // firstLine, so the loop always covers at least one line.
        firstLine = Math.Clamp(firstLine, 1, _document.LineCount);
        lastLine = Math.Clamp(lastLine, firstLine, _document.LineCount);
        var before = ParagraphSnapshot(firstLine, lastLine);
        for (int number = firstLine; number <= lastLine; number++)
        {
            var target = _document.GetLineByNumber(number);
            // The break's own paragraphs stay plain: a style there would be
            // lost the next time the marker round-trips through a save.
            if (IsPageBreakLine(target))
                continue;
            SetParagraph(target, change(GetParagraphFormat(target)));
        }
        var after = ParagraphSnapshot(firstLine, lastLine);
        // Paragraph changes can renumber lists, so the version bump makes ListNumber rebuild.
        _structureVersion++;
        PushUndo(new RichFormatOperation(this, before, after));
        var start = _document.GetLineByNumber(firstLine).Offset;
        var end = _document.GetLineByNumber(lastLine).EndOffset;
        RaiseChanged(start, Math.Max(end, start));
    }

    /// <summary>
    /// Inserts one object. The placeholder character is inserted through the
    /// document itself, which keeps undo and caret behavior native, and the
    /// object descriptor is attached by the change notification.
    /// </summary>
    public void InsertObject(int offset, DocumentObject documentObject)
    {
        if (_document is null) return;
        _pendingObject = documentObject;
        try
        {
            // U+FFFC is the placeholder character every object occupies. The insert goes through
            // the normal change events, and Document_Changed takes the descriptor from
            // _pendingObject.
            _document.Insert(offset, new string('\uFFFC', 1));
        }
        finally
        {
            // Cleared in finally so that a failed insert cannot leave a stale descriptor for the
            // next, unrelated insertion.
            _pendingObject = null;
        }
    }

    /// <summary>
    /// Replaces the descriptor of an object already at <paramref name="offset"/>
    /// while keeping its placeholder, so undo restores the old descriptor.
    /// </summary>
    public void ReplaceObject(int offset, DocumentObject documentObject)
    {
        // Does nothing unless an object starts exactly at the offset.
        if (ObjectAt(offset) is null) return;
        var before = Snapshot(offset, 1, includeParagraphs: false);
        var index = FindIndex(offset);
        _spans[index].Object = documentObject;
        var after = Snapshot(offset, 1, includeParagraphs: false);
        // Swapping a descriptor changes structure, for example footnote numbering, so the version
        // is bumped and StructureChanged is raised.
        _structureVersion++;
        PushUndo(new RichFormatOperation(this, before, after));
        RaiseChanged(offset, offset + 1);
        StructureChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Inserts a whole fragment in one document change, which keeps paste/drop
    /// undoable in a single step and gives formatting exact paragraph inputs.
    /// </summary>
    public void InsertFragment(int offset, RichFragment fragment)
    {
        // An empty fragment inserts nothing and leaves _pendingFragment untouched.
        if (_document is null || fragment.Text.Length == 0) return;
        _pendingFragment = fragment;
        try
        {
            // Document_Changed applies the fragment's spans and paragraph formats only when the
            // inserted length equals the fragment's text length.
            _document.Insert(offset, fragment.Text);
        }
        finally
        {
            _pendingFragment = null;
        }
    }

    public RichFragment CopyFragment(int start, int length)
    {
        if (_document is null || length <= 0)
            return new RichFragment(string.Empty, Array.Empty<RichSpan>(), Array.Empty<ParagraphFormat>());
        // The snapshot's spans are already relative to start, and its paragraphs cover every line
        // the range touches. Together they form the fragment's formatting.
        var snapshot = Snapshot(start, length, includeParagraphs: true);
        return new RichFragment(
            _document.GetText(start, length),
            snapshot.Spans,
            snapshot.Paragraphs);
    }

    public static RichFragment FragmentFrom(RichDocument richDocument)
    {
        // Span offsets from BuildContent start at 0 in the fragment's own text, which is the shape
        // InsertFragment expects.
        var (text, spans, paragraphs) = BuildContent(richDocument);
        return new RichFragment(
            text,
            spans.Select(span => new RichSpan(
                span.Start,
                span.Length,
                span.Format,
                span.Object)).ToList(),
            paragraphs);
    }

    public void Load(RichDocument richDocument)
    {
        if (_document is null) return;
        // The content is built before any state changes, so the theme, spacing and overrides below
        // are replaced together with the text.
        var (text, spans, paragraphs) = BuildContent(richDocument);
        Theme = DocumentThemes.Find(richDocument.ThemeName);
        DefaultLineSpacing = richDocument.Page.LineSpacing;
        StyleOverrides.Clear();
        foreach (var (key, value) in richDocument.StyleOverrides)
            StyleOverrides[key] = value;
        // While suspended, the text swap neither shifts spans nor records undo. The spans built
        // here are installed directly as the new span list.
        _suspended = true;
        try
        {
            _document.Text = text;
            _spans.Clear();
            _spans.AddRange(spans);
            _paragraphs.Clear();
            // paragraphs[i] belongs to line i+1, because BuildContent emits exactly one line per
            // paragraph. Any extra entries are ignored.
            for (var line = 1; line <= Math.Min(_document.LineCount, paragraphs.Count); line++)
                SetParagraph(_document.GetLineByNumber(line), paragraphs[line - 1]);
        }
        finally
        {
            _suspended = false;
        }
        ClearPendingFormat();
        _structureVersion++;
        // The undo history is cleared, so the load itself cannot be undone into the previous
        // document.
        _document.UndoStack.ClearAll();
        RaiseChanged(start: -1, end: -1);
        StructureChanged?.Invoke(this, EventArgs.Empty);
    }

    private static (string Text, List<Span> Spans, List<ParagraphFormat> Paragraphs)
        BuildContent(RichDocument richDocument)
    {
        var text = new StringBuilder();
        var spans = new List<Span>();
        var paragraphs = new List<ParagraphFormat>();
        for (var paragraphIndex = 0; paragraphIndex < richDocument.Paragraphs.Count; paragraphIndex++)
        {
            var paragraph = richDocument.Paragraphs[paragraphIndex];
            // Paragraphs are joined by a single '\n'. The separator takes the format of the
            // preceding span, so AddSpan usually folds it into the previous run. For example,
            // paragraphs "Ab" and "C" become "Ab\nC", and the '\n' at offset 2 carries the
            // formatting of "Ab".
            if (paragraphIndex > 0)
            {
                var inherited = spans.Count > 0
                    ? spans[^1].Format
                    : CharacterFormat.Empty;
                AddSpan(spans, text.Length, 1, inherited, null);
                text.Append('\n');
            }
            if (paragraph.IsPageBreak)
            {
                // A page break becomes marker text with plain formatting and the default paragraph
                // format. Export recognises such lines through IsPageBreakLine.
                var marker = "--- Page Break ---";
                AddSpan(spans, text.Length, marker.Length, CharacterFormat.Empty, null);
                text.Append(marker);
                paragraphs.Add(ParagraphFormat.Default);
                continue;
            }
            foreach (var inline in paragraph.Inlines)
            {
                switch (inline)
                {
                case TextRun run:
                    {
                        // A line break inside a run would split its paragraph
                        // in the editor; flatten it to a space so one loaded
                        // paragraph stays one line.
                        var clean = run.Text
                            .Replace("\r\n", " ", StringComparison.Ordinal)
                            .Replace('\r', ' ')
                            .Replace('\n', ' ');
                        // Empty runs add nothing, so no zero-length span is created.
                        if (clean.Length == 0)
                            break;
                        AddSpan(spans, text.Length, clean.Length, run.Format, null);
                        text.Append(clean);
                        break;
                    }
                case DocumentObject documentObject:
                    // An object always takes one U+FFFC character with its own span. AddSpan never
                    // merges object spans.
                    AddSpan(spans, text.Length, 1, documentObject.Format, documentObject);
                    text.Append('\uFFFC');
                    break;
                }
            }
            // Exactly one format is added per paragraph, which keeps this list aligned with the
            // document's lines.
            paragraphs.Add(paragraph.Format);
        }
        return (text.ToString(), spans, paragraphs);
    }

    public RichDocument Export()
    {
        var document = new RichDocument
        {
            ThemeName = Theme.Name,
        };
        document.Page = document.Page with { LineSpacing = DefaultLineSpacing };
        foreach (var (key, value) in StyleOverrides)
            document.StyleOverrides[key] = value;
        // Without an attached document the result has settings but no paragraphs.
        if (_document is null) return document;
        foreach (var line in _document.Lines)
        {
            if (IsPageBreakLine(line))
            {
                document.Paragraphs.Add(RichParagraph.PageBreak());
                continue;
            }
            var paragraph = new RichParagraph { Format = GetParagraphFormat(line) };
            // EndOffset excludes the line delimiter, so the '\n' span never ends up in a run. An
            // empty line becomes a paragraph with no inlines.
            foreach (var span in SpansIn(line.Offset, line.EndOffset))
            {
                if (span.Object is not null)
                {
                    // The span's current format is stored on the exported object, because
                    // formatting applied in the editor changes the span, not the descriptor.
                    paragraph.Inlines.Add(span.Object with { Format = span.Format });
                    continue;
                }
                var text = _document.GetText(span.Start, span.Length);
                // Adjacent text spans with equal formats are joined into one TextRun. Splits left
                // behind by edits therefore do not show up in the saved model.
                if (paragraph.Inlines.Count > 0
                    && paragraph.Inlines[^1] is TextRun lastRun
                    && lastRun.Format == span.Format)
                {
                    paragraph.Inlines[^1] = lastRun with { Text = lastRun.Text + text };
                    continue;
                }
                paragraph.Inlines.Add(new TextRun(text, span.Format));
            }
            document.Paragraphs.Add(paragraph);
        }
        return document;
    }

    private static void AddSpan(
        List<Span> spans,
        int start,
        int length,
        CharacterFormat format,
        DocumentObject? documentObject)
    {
        if (length <= 0) return;
        // A new text span extends the previous span only if that span is plain text, has the same
        // format and ends exactly at the new span's start. Object spans always stand alone.
        if (documentObject is null
            && spans.Count > 0
            && spans[^1].Object is null
            && spans[^1].Format == format
            && spans[^1].End == start)
        {
            spans[^1].Length += length;
            return;
        }
        spans.Add(new Span
        {
            Start = start,
            Length = length,
            Format = format,
            Object = documentObject,
        });
    }

    /// <summary>
    /// This equals the document's text length as long as the spans are kept in step with edits.
    /// </summary>
    private int TotalLength => _spans.Count == 0 ? 0 : _spans[^1].End;

    private void ResetSpans()
    {
        _spans.Clear();
        _paragraphs.Clear();
        var length = _document?.TextLength ?? 0;
        // Empty text leaves no spans at all rather than a zero-length span.
        if (length > 0)
            _spans.Add(new Span { Start = 0, Length = length });
        _structureVersion++;
    }

    private void Document_Changing(object? sender, DocumentChangeEventArgs e)
    {
        _changingSnapshot = null;
        _wholeDocumentParagraph = _document is not null
            && e.Offset == 0
            && e.RemovalLength == _document.TextLength
            ? GetParagraphFormat(_document.GetLineByNumber(1))
            : null;
        // Captured before the removal happens, because the spans still describe the old text at
        // this point.
        _removedFormat = e.RemovalLength > 0 ? FormatAt(e.Offset) : null;
        // Nothing is snapshotted while loading. Nothing is snapshotted either when the undo stack
        // is not accepting changes, such as while an undo or redo replays a change.
        if (_suspended || _document is null || !_document.UndoStack.AcceptChanges)
            return;
        // Taken before the text changes, so the spans and line formats of the text about to be
        // removed can still be read.
        var snapshot = Snapshot(e.Offset, e.RemovalLength, includeParagraphs: true);
        _changingSnapshot = snapshot;
        // A format record is pushed ahead of the text change in the same undo history, so undo has
        // the removed text's formatting to put back.
        if (e.RemovalLength > 0 || snapshot.Paragraphs.Count > 1)
            _document.UndoStack.Push(new RichFormatOperation(this, snapshot, null));
    }

    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
        if (_suspended || _document is null) return;
        var offset = e.Offset;
        var removed = e.RemovalLength;
        var inserted = e.InsertionLength;
        CharacterFormat format;
        // Priority order: a pending mark at this offset, then the removed text's format (so typing
        // over a selection keeps its look), then the character before the edit if it is not a line
        // break, then the first character after the removed range, and finally the character
        // before the edit or plain.
        if (PendingFormat is not null && PendingOffset == offset)
            format = PendingFormat;
        else if (_removedFormat is not null)
            format = _removedFormat;
        else if (offset > 0 && _document.GetCharAt(offset - 1) is not ('\n' or '\r'))
            format = FormatAt(offset - 1);
        else if (offset + removed < TotalLength)
            format = FormatAt(offset + removed);
        else
            format = offset > 0 ? FormatAt(offset - 1) : CharacterFormat.Empty;

        // Checked before RemoveRange, while the removed spans still exist.
        var removedObject = removed > 0
            && SpansIn(offset, offset + removed).Any(span => span.Object is not null);
        // The removal runs first, so InsertRange sees offsets in the shortened text. For a
        // replacement, the new span lands exactly where the old one was.
        RemoveRange(offset, removed);
        InsertRange(offset, inserted, format);

        if (_wholeDocumentParagraph is { } uniform)
        {
            _wholeDocumentParagraph = null;
            // The captured format is reapplied only if the replacement left no paragraph formats
            // and the captured format was not the default.
            if (_paragraphs.Count == 0 && uniform != ParagraphFormat.Default)
            {
                foreach (var line in _document.Lines)
                    SetParagraph(line, uniform);
            }
        }
        if (_pendingObject is not null && inserted == 1)
        {
            // Splitting around the inserted character gives the object a one-character span of its
            // own.
            SplitAt(offset);
            SplitAt(offset + 1);
            var index = FindIndex(offset);
            _spans[index].Object = _pendingObject;
        }
        else if (_pendingFragment is not null
            && inserted == _pendingFragment.Text.Length)
        {
            // The fragment's span offsets are relative to its text, so they are laid down starting
            // at the insertion offset.
            ApplySpans(offset, _pendingFragment.Spans);
            var firstLine = _document.GetLineByOffset(offset).LineNumber;
            for (var index = 0; index < _pendingFragment.Paragraphs.Count; index++)
            {
                var lineNumber = firstLine + index;
                // Paragraph formats go to consecutive lines from the insertion line onward. Any
                // extra entries beyond the document's last line are dropped.
                if (lineNumber > _document.LineCount) break;
                // A fragment inserted mid-line leaves that line's own
                // paragraph format in place.
                if (index == 0 && _document.GetLineByNumber(lineNumber).Offset != offset)
                    continue;
                SetParagraph(
                    _document.GetLineByNumber(lineNumber),
                    _pendingFragment.Paragraphs[index]);
            }
        }
        // The mark follows the caret while typing continues at the mark. For example, a mark at 4
        // followed by typing "ab" there moves it to 6. An insertion anywhere else drops the mark.
        if (PendingFormat is not null && PendingOffset == offset)
            PendingOffset = offset + inserted;
        else if (PendingFormat is not null)
            ClearPendingFormat();
        if (inserted > 0)
            ApplyNewParagraphRules(offset, inserted);
        // The after snapshot is taken once the new-paragraph rules have run, so the undo record
        // includes the style those rules gave the new line.
        if (_document.UndoStack.AcceptChanges && inserted > 0)
        {
            var after = Snapshot(offset, inserted, includeParagraphs: true);
            _document.UndoStack.Push(new RichFormatOperation(this, null, after));
        }
        var carriedObject = _pendingObject is not null
            || _pendingFragment?.Spans.Any(span => span.Object is not null) == true;
        var objectChanged = removedObject || carriedObject;
        // Objects and line breaks change list and footnote numbering, so the version is bumped.
        // StructureChanged is raised only when objects are involved.
        if (objectChanged || e.InsertedText.IndexOf('\n', 0, e.InsertionLength) >= 0
            || e.RemovedText.IndexOf('\n', 0, e.RemovalLength) >= 0)
            _structureVersion++;
        if (objectChanged)
            StructureChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyNewParagraphRules(int offset, int inserted)
    {
        // Fragments bring their own paragraph formats, and undo or redo restores recorded ones, so
        // this rule applies only to direct edits.
        if (_document is null || _pendingFragment is not null
            || !_document.UndoStack.AcceptChanges)
            return;
        if (inserted > 2) return;
        var insertedText = _document.GetText(offset, inserted);
        // Only a single typed line break counts. Longer insertions stopped above at the
        // two-character limit.
        var created = insertedText is "\n" or "\r\n" or "\r";
        if (!created) return;
        var previous = _document.GetLineByOffset(offset);
        var next = previous.NextLine;
        // Applies only when the new line is empty, as after Enter at the end of a line. Enter in
        // the middle leaves text on the new line, and that line keeps the heading.
        if (next is null || next.Length > 0) return;
        var format = GetParagraphFormat(previous);
        var style = format.Style;
        if (style is "Title" or "Subtitle"
            or "Heading1" or "Heading2"
            or "Heading3" or "Heading4")
        {
            // The new line was given a copy of the heading's format by LineInserted. This swaps
            // the style to Normal and clears the spacing while keeping the rest, such as
            // alignment.
            SetParagraph(next, format with
            {
                Style = "Normal",
                SpaceBefore = null,
                SpaceAfter = null,
            });
        }
    }

    /// <summary>
    /// Formats of removed lines are dropped so the map holds no dead line objects.
    /// </summary>
    void ILineTracker.BeforeRemoveLine(DocumentLine line) => _paragraphs.Remove(line);

    void ILineTracker.SetLineLength(DocumentLine line, int newTotalLength)
    {
    }

    void ILineTracker.LineInserted(DocumentLine insertionPos, DocumentLine newLine)
    {
        // When a line is split, the new line gets the same format as the original, so both halves
        // stay in the same paragraph style.
        if (_paragraphs.TryGetValue(insertionPos, out var format))
            _paragraphs[newLine] = format;
    }

    /// <summary>
    /// Line objects are all recreated during a rebuild, so no stored key stays valid.
    /// </summary>
    void ILineTracker.RebuildDocument()
    {
        _paragraphs.Clear();
        _structureVersion++;
    }

    void ILineTracker.ChangeComplete(DocumentChangeEventArgs e)
    {
    }

    /// <summary>Formats at <paramref name="length"/> characters from <paramref name="offset"/>.</summary>
    internal RichSnapshot Snapshot(int offset, int length, bool includeParagraphs)
    {
        // Span starts are made relative to offset. This lets Restore and ApplySpans lay the
        // snapshot down at the offset again.
        int originalOffset = offset;
        var spans = SpansIn(offset, offset + length)
            .Select(span => span with { Start = span.Start - originalOffset })
            .ToList();
        if (!includeParagraphs || _document is null)
            return new RichSnapshot(offset, length, spans, 0, Array.Empty<ParagraphFormat>());
        // The paragraph list runs from the line at offset through the line at offset + length. For
        // a zero-length range that is just one line. FirstLine is 1-based, and it stays 0 when
        // paragraphs are not included.
        var firstLine = _document.GetLineByOffset(
            Math.Clamp(offset, 0, _document.TextLength)).LineNumber;
        var lastLine = _document.GetLineByOffset(
            Math.Clamp(offset + length, 0, _document.TextLength)).LineNumber;
        var paragraphs = new List<ParagraphFormat>(lastLine - firstLine + 1);
        for (var number = firstLine; number <= lastLine; number++)
            paragraphs.Add(GetParagraphFormat(_document.GetLineByNumber(number)));
        return new RichSnapshot(offset, length, spans, firstLine, paragraphs);
    }

    private RichSnapshot ParagraphSnapshot(int firstLine, int lastLine)
    {
        var paragraphs = new List<ParagraphFormat>();
        for (var number = firstLine; number <= lastLine; number++)
            paragraphs.Add(GetParagraphFormat(_document!.GetLineByNumber(number)));
        // Offset and length are zero, so Restore leaves the spans alone and only rewrites lines.
        return new RichSnapshot(0, 0, Array.Empty<RichSpan>(), firstLine, paragraphs);
    }

    internal void Restore(RichSnapshot snapshot)
    {
        if (_document is null) return;
        // Spans are restored only while the recorded range still fits inside the current text.
        if (snapshot.Length > 0
            && snapshot.Offset + snapshot.Length <= TotalLength)
            ApplySpans(snapshot.Offset, snapshot.Spans);
        for (var index = 0; index < snapshot.Paragraphs.Count; index++)
        {
            var lineNumber = snapshot.FirstLine + index;
            // A snapshot without paragraphs has FirstLine 0, which stops this loop at once.
            if (lineNumber < 1 || lineNumber > _document.LineCount) break;
            SetParagraph(_document.GetLineByNumber(lineNumber), snapshot.Paragraphs[index]);
        }
        ClearPendingFormat();
        _structureVersion++;
        // The reported range starts at the span range when there is one, otherwise at the first
        // restored line. It is -1 when neither exists.
        var changedStart = snapshot.Length > 0
            ? snapshot.Offset
            : snapshot.FirstLine <= _document.LineCount && snapshot.FirstLine >= 1
                ? _document.GetLineByNumber(snapshot.FirstLine).Offset
                : -1;
        RaiseChanged(
            changedStart,
            changedStart < 0
                ? -1
                : Math.Max(changedStart, snapshot.Offset + snapshot.Length));
        if (snapshot.Spans.Any(span => span.Object is not null))
            StructureChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each entry overwrites both the format and the object, so a null object clears an existing
    /// one. Entries are relative to offset, and the loop stops at the first entry that runs past
    /// the text.
    /// </summary>
    private void ApplySpans(int offset, IReadOnlyList<RichSpan> spans)
    {
        foreach (var span in spans)
        {
            var start = offset + span.Start;
            if (start + span.Length > TotalLength) break;
            SplitAt(start);
            SplitAt(start + span.Length);
            for (int index = FindIndex(start);
                 index >= 0 && index < _spans.Count && _spans[index].Start < start + span.Length;
                 index++)
            {
                _spans[index].Format = span.Format;
                _spans[index].Object = span.Object;
            }
        }
        // Entries are in order, so the last one's End bounds the area to re-merge.
        if (spans.Count > 0)
            MergeAround(offset, offset + spans[^1].End);
    }

    private void PushUndo(RichFormatOperation operation)
    {
        // This is skipped while loading and during undo or redo replays, where AcceptChanges is
        // false.
        if (_document is null || _suspended) return;
        if (_document.UndoStack.AcceptChanges)
            _document.UndoStack.Push(operation);
    }

    internal void RaiseChanged(int start, int end)
        => FormattingChanged?.Invoke(this, new RichTextChangedEventArgs(start, end));

    /// <summary>
    /// Binary search for the span whose [Start, End) contains the offset. An offset at or beyond
    /// the end maps to the last span, so an insertion at the end of the text extends it. A negative
    /// offset returns -1. For example, with [0,3) and [3,8), FindIndex(8) returns 1.
    /// </summary>
    private int FindIndex(int offset)
    {
        int low = 0;
        int high = _spans.Count - 1;
        while (low <= high)
        {
            var mid = (low + high) >> 1;
            var span = _spans[mid];
            if (offset < span.Start) high = mid - 1;
            else if (offset >= span.End) low = mid + 1;
            else return mid;
        }
        return _spans.Count == 0 ? -1 : offset < TotalLength ? -1 : _spans.Count - 1;
    }

    private void SplitAt(int offset)
    {
        // Offset 0, the end of the text and existing boundaries need no split. Nothing is split
        // outside the spans' range either.
        if (offset <= 0 || offset >= TotalLength) return;
        var index = FindIndex(offset);
        if (index < 0) return;
        var span = _spans[index];
        if (span.Start == offset) return;
        var right = new Span
        {
            Start = offset,
            Length = span.End - offset,
            Format = span.Format,
            Object = span.Object,
        };
        // The left piece keeps the original span object and the right piece is a copy. After the
        // split, the boundary falls exactly at offset.
        span.Length = offset - span.Start;
        _spans.Insert(index + 1, right);
    }

    private void RemoveRange(int offset, int length)
    {
        if (length <= 0 || _spans.Count == 0) return;
        // Splitting at both ends makes the removal cover whole spans only. For example, [0,5) and
        // [5,10) with 3..7 removed become [0,3), then [3,6) after the shift, and they merge if
        // their formats are equal.
        SplitAt(offset);
        SplitAt(offset + length);
        var index = offset >= TotalLength ? _spans.Count : FindIndex(offset);
        var count = 0;
        while (index + count < _spans.Count
               && _spans[index + count].Start < offset + length)
            count++;
        _spans.RemoveRange(index, count);
        // Every span after the hole moves left by the removed length, which keeps the spans back
        // to back.
        for (int move = index; move < _spans.Count; move++)
            _spans[move].Start -= length;
        // The two spans now meeting at offset may share a format, so they are merged.
        MergeAround(offset, offset);
    }

    private void InsertRange(int offset, int length, CharacterFormat format)
    {
        if (length <= 0) return;
        SplitAt(offset);
        // An insertion at or past the end appends. An insertion elsewhere goes in front of the
        // span starting at offset, which the split made sure exists.
        var index = offset >= TotalLength ? _spans.Count : FindIndex(offset);
        if (index < 0) index = _spans.Count;
        for (int move = index; move < _spans.Count; move++)
            _spans[move].Start += length;
        // The new text gets its own span first. MergeAround then folds it into a neighbour if the
        // formats are equal.
        _spans.Insert(index, new Span { Start = offset, Length = length, Format = format });
        MergeAround(offset, offset + length);
    }

    private void MergeAround(int start, int end)
    {
        if (_spans.Count < 2) return;
        // The range checked runs from the span at start through the span after the one at end. low
        // is at least 1, so index - 1 always exists.
        var low = Math.Max(1, FindIndex(Math.Clamp(start, 0, TotalLength - 1)));
        var high = Math.Min(_spans.Count - 1,
            Math.Max(low, FindIndex(Math.Clamp(end, 0, TotalLength - 1)) + 1));
        // Walking backwards means RemoveAt never moves a span that is still waiting to be checked.
        // Object spans are never merged.
        for (int index = high; index >= low; index--)
        {
            if (index >= _spans.Count) continue;
            var span = _spans[index];
            var previous = _spans[index - 1];
            if (span.Object is null && previous.Object is null
                && span.Format == previous.Format)
            {
                previous.Length += span.Length;
                _spans.RemoveAt(index);
            }
        }
    }

    private void SetParagraph(DocumentLine line, ParagraphFormat format)
    {
        // The default is represented by absence, so an empty map means every line is default.
        // Document_Changed relies on this.
        if (format == ParagraphFormat.Default)
        {
            _paragraphs.Remove(line);
            return;
        }
        _paragraphs[line] = format;
    }

    private void RebuildListNumbers()
    {
        _listNumbers.Clear();
        _numbersVersion = _structureVersion;
        if (_document is null) return;
        // counters[level] counts consecutive items at that level; any list
        // item clears every deeper level, and a plain paragraph clears them all.
        var counters = new int[9];
        foreach (var line in _document.Lines)
        {
            var format = GetParagraphFormat(line);
            if (format.List == ListKind.None)
            {
                Array.Clear(counters);
                continue;
            }
            var level = Math.Clamp(format.ListLevel, 0, 8);
            for (int deeper = level + 1; deeper < counters.Length; deeper++)
                counters[deeper] = 0;
            if (format.List == ListKind.Numbered)
                _listNumbers[line] = ++counters[level];
        }
    }

    /// <summary>
    /// Bijective base-26 letters: 1 gives a, 26 gives z, 27 gives aa and 28 gives ab. Numbers below
    /// 1 are treated as 1.
    /// </summary>
    private static string ToLetters(int number)
    {
        var letters = new StringBuilder();
        number = Math.Max(1, number);
        // The decrement before each digit is what makes this base 26 without a zero digit. For 27:
        // 26 gives 'a', 26 / 26 = 1, 1 - 1 = 0 gives 'a', so the result is "aa".
        while (number > 0)
        {
            number--;
            letters.Insert(0, (char)('a' + number % 26));
            number /= 26;
        }
        return letters.ToString();
    }

    private static string ToRoman(int number)
    {
        (int Value, string Glyph)[] digits =
        {
            (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"),
            (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i"),
        };
        var roman = new StringBuilder();
        // Clamped to 1–3999, the range these numerals cover. Greedy subtraction gives lowercase
        // numerals, for example 1994 becomes "mcmxciv".
        number = Math.Clamp(number, 1, 3999);
        foreach (var (value, glyph) in digits)
        {
            while (number >= value)
            {
                roman.Append(glyph);
                number -= value;
            }
        }
        return roman.ToString();
    }
}
