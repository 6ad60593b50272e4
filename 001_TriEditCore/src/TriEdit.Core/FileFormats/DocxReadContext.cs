/*
 * Converts a Word package into a RichDocument. Read first loads theme fonts, styles, numbering,
 * notes, settings and custom XML parts into lookup fields. It then walks the body's blocks,
 * paragraphs and runs, appending RichParagraph objects to whichever list _output currently points
 * at. Run formatting is built by layering document defaults, the paragraph style chain, the
 * character style and direct properties through WordRun.Over. Only values that differ from the
 * app's base style for the paragraph are kept. Complex fields are tracked on a stack that hides
 * instruction text and replaced cached results, and headers and footers reuse the same readers by
 * temporarily swapping the output list, current part and header flag.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;

namespace TriEdit.Core.FileFormats;

/// <summary>Reads the part graph of a Word document package.</summary>
internal sealed class DocxReadContext
{
    /// <summary>
    /// Source of XML parts, raw bytes, content types and relationship maps for every read below.
    /// </summary>
    private readonly OpcPackageReader _package;
    /// <summary>
    /// Part whose relationships locate the theme, styles, numbering, notes and settings parts.
    /// </summary>
    private readonly string _mainPart;
    private readonly RichDocument _document = new();
    /// <summary>
    /// Style id to parsed style, matched case-insensitively; StyleChain follows BasedOn through
    /// this map.
    /// </summary>
    private readonly Dictionary<string, WordStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paragraph properties from docDefaults; FindParagraphProperty falls back to it after the
    /// style chain.
    /// </summary>
    private XElement? _defaultParagraphProperties;
    /// <summary>
    /// Id of the style marked as the default paragraph style; used when a paragraph has no pStyle.
    /// </summary>
    private string? _defaultParagraphStyle;
    /// <summary>
    /// Maps a numId to its per-level numFmt strings, flattened from abstractNum definitions by
    /// LoadNumbering.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, string>> _numberFormats = new(StringComparer.Ordinal);
    /// <summary>
    /// Note id to flattened note text; footnoteReference ids with no entry are ignored.
    /// </summary>
    private readonly Dictionary<string, string> _footnotes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _endnotes = new(StringComparer.Ordinal);
    /// <summary>
    /// Open complex fields, innermost on top. IsSuppressing inspects every entry, not just the top.
    /// </summary>
    private readonly Stack<FieldState> _fields = new();
    /// <summary>
    /// Destination list for finished paragraphs; the document body, or a temporary list while a
    /// header or footer is read.
    /// </summary>
    private List<RichParagraph> _output;
    /// <summary>
    /// Part whose relationship map resolves r:id values in Target; switched while a header or
    /// footer part is read.
    /// </summary>
    private string _currentPart;
    private bool _inHeaderFooter;
    /// <summary>
    /// Paragraph under construction, or null between paragraphs; AppendText and AddObject drop
    /// content while it is null.
    /// </summary>
    private RichParagraph? _paragraph;
    private string? _paragraphStyleId;
    /// <summary>
    /// Set when the paragraph began inside a suppressed field, so that an empty paragraph made only
    /// of field code is not emitted.
    /// </summary>
    private bool _paragraphStartedSuppressed;
    /// <summary>
    /// Marks the paragraph opened after a page break, so that it is discarded by EndParagraph if
    /// nothing is added to it.
    /// </summary>
    private bool _paragraphIsSplitRemainder;
    /// <summary>
    /// Run properties from docDefaults, the bottom layer in ResolveCharacterFormat.
    /// </summary>
    private WordRun _defaultRun = new();
    /// <summary>
    /// Theme font names used when rFonts names a major or minor theme font; LoadTheme replaces them
    /// when the theme gives a typeface.
    /// </summary>
    private string _majorFont = "Calibri Light";
    private string _minorFont = "Calibri";
    private DocumentTheme _theme = DocumentThemes.Default;
    /// <summary>
    /// Style overrides parsed from the settings variable; passed to ParagraphStyles so stored
    /// spacing and formats are compared against overridden styles.
    /// </summary>
    private readonly Dictionary<string, StyleDefinition> _styleOverrides = new(StringComparer.Ordinal);
    /// <summary>
    /// Default line spacing as a multiple of a single line; paragraphs keep their own value only
    /// when it differs from this.
    /// </summary>
    private double _defaultLineSpacing = 1;

    /// <summary>
    /// _output starts as the document's own paragraph list, so body content is appended straight
    /// into the result.
    /// </summary>
    public DocxReadContext(OpcPackageReader package)
    {
        _package = package;
        // The main part comes from a package relationship ending in /officeDocument, with the
        // conventional path as fallback.
        _mainPart = package.MainPart("/officeDocument") ?? "word/document.xml";
        _currentPart = _mainPart;
        _output = _document.Paragraphs;
    }

    /// <summary>
    /// Builds and returns the document. The load order matters: the theme must precede styles
    /// because ParseRun maps theme font names to _majorFont and _minorFont. Settings, notes and
    /// styles must be in place before the body is walked, since paragraph and run reading consult
    /// them.
    /// </summary>
    public RichDocument Read()
    {
        // A package without a loadable main part is rejected with InvalidDataException rather than
        // producing an empty document.
        var root = _package.LoadXml(_mainPart) ?? throw new InvalidDataException("This file does not contain a Word document body.");
        LoadTheme();
        LoadStyles();
        LoadNumbering();
        LoadNotes("/footnotes", OpenXmlNames.W + "footnote", _footnotes);
        LoadNotes("/endnotes", OpenXmlNames.W + "endnote", _endnotes);
        LoadSettings();
        LoadCustomXml();
        _document.ThemeName = _theme.Name;

        var xmlRoot = root.Root!;
        // A w:background color is applied as the page color unless it normalizes to white, which
        // is left as the default.
        var background = DocumentUnits.NormalizeColor(OpenXmlNames.Attr(xmlRoot.Element(OpenXmlNames.W + "background"), OpenXmlNames.W + "color"));
        if (background is not null and not "#FFFFFF")
            _document.Page = _document.Page with { PageColor = background };
        var body = xmlRoot.Element(OpenXmlNames.W + "body");
        if (body is not null)
        {
            // Blocks are read before the trailing sectPr, so section handling inside paragraphs
            // sees the whole body first.
            ReadBlocks(body.Elements());
            // Only the body's final sectPr sets page size, margins, border, header and footer;
            // inner section properties contribute only their column count.
            ReadSection(body.Element(OpenXmlNames.W + "sectPr"));
        }

        // Paragraph formats store line spacing only where it differs from _defaultLineSpacing, so
        // the default is recorded once on the page settings.
        _document.Page = _document.Page with { LineSpacing = _defaultLineSpacing };
        _document.Title = ReadCoreTitle();
        RemoveLegacyTitle();
        // Guarantees at least one paragraph, so an empty body still gives an editable document.
        if (_document.Paragraphs.Count == 0)
            _document.Paragraphs.Add(new RichParagraph());
        return _document;
    }

    /// <summary>
    /// Dispatches block-level elements by local name. Elements not listed, such as deleted or
    /// moved-from content, are skipped. Wrapper elements are read through recursively so their
    /// children land in the same output.
    /// </summary>
    private void ReadBlocks(IEnumerable<XElement> elements)
    {
        foreach (var element in elements)
        {
            switch (element.Name.LocalName)
            {
                case "p" when element.Name.Namespace == OpenXmlNames.W:
                    ReadParagraph(element);
                    break;
                // A table becomes a paragraph whose single inline is a TableObject. Tables inside
                // a suppressed field are dropped.
                case "tbl" when element.Name.Namespace == OpenXmlNames.W && !IsSuppressing:
                    var paragraph = new RichParagraph();
                    paragraph.Inlines.Add(new TableObject(ReadTable(element)));
                    _output.Add(paragraph);
                    break;
                case "sdt":
                    ReadBlockContentControl(element);
                    break;
                case "ins" or "customXml" or "smartTag" or "moveTo":
                    ReadBlocks(element.Elements());
                    break;
                case "AlternateContent":
                    ReadBlocks(ChooseAlternateContent(element));
                    break;
            }
        }
    }

    /// <summary>
    /// Handles block content controls. A Table of Contents gallery becomes one
    /// TableOfContentsObject, and a Bibliographies gallery becomes a BibliographyObject. Any other
    /// control is unwrapped and its content read as ordinary blocks.
    /// </summary>
    private void ReadBlockContentControl(XElement sdt)
    {
        var gallery = sdt.Element(OpenXmlNames.W + "sdtPr")?.Descendants(OpenXmlNames.W + "docPartGallery").FirstOrDefault();
        var kind = OpenXmlNames.Val(gallery);
        var content = sdt.Element(OpenXmlNames.W + "sdtContent")?.Elements()
            ?? [];
        if (string.Equals(kind, "Table of Contents", StringComparison.OrdinalIgnoreCase))
        {
            var paragraph = new RichParagraph();
            // Levels come from the TOC instruction text, joined from every instrText under the
            // control, so a field split across runs is reassembled before parsing.
            paragraph.Inlines.Add(new TableOfContentsObject(ReadTocLevels(string.Concat(sdt.Descendants(OpenXmlNames.W + "instrText").Select(text => text.Value)))));
            _output.Add(paragraph);
            return;
        }
        if (string.Equals(kind, "Bibliographies", StringComparison.OrdinalIgnoreCase))
        {
            var paragraphElement = sdt.Descendants(OpenXmlNames.W + "p").FirstOrDefault();
            // When the first paragraph contains field characters its text would include field
            // results, so the fixed title is used instead; an empty or blank title falls back the
            // same way.
            var title = paragraphElement is null || paragraphElement.Descendants(OpenXmlNames.W + "fldChar").Any()
                ? "References"
                : ParagraphText(paragraphElement);
            var paragraph = new RichParagraph();
            paragraph.Inlines.Add(new BibliographyObject(string.IsNullOrWhiteSpace(title) ? "References" : title));
            _output.Add(paragraph);
            return;
        }
        ReadBlocks(content);
    }

    /// <summary>
    /// Reads one paragraph: resolves its style and format, optionally emits a page break, reads its
    /// inlines, then applies any paragraph-level section break. The inlines may split this into
    /// several output paragraphs.
    /// </summary>
    private void ReadParagraph(XElement element)
    {
        var properties = element.Element(OpenXmlNames.W + "pPr");
        // With no pStyle, the document's default paragraph style id is used, so style-chain
        // lookups still apply.
        var styleId = OpenXmlNames.Val(properties?.Element(OpenXmlNames.W + "pStyle"))
            ?? _defaultParagraphStyle;
        var format = ReadParagraphFormat(properties, styleId);
        // A page break is inserted before the paragraph only in the body, only when output is not
        // empty, and never directly after another break, which avoids doubled breaks.
        if (OpenXmlNames.IsOn(FindParagraphProperty(properties, styleId, "pageBreakBefore")) == true
            && !_inHeaderFooter && _output.Count > 0 && !_output[^1].IsPageBreak)
            _output.Add(RichParagraph.PageBreak());
        StartParagraph(format, styleId);
        // Captured before the inlines are read because a line or page break can replace _paragraph
        // with a new one.
        var current = _paragraph;
        ReadInlines(element.Elements());
        EndParagraph();

        var section = properties?.Element(OpenXmlNames.W + "sectPr");
        if (section is not null && !_inHeaderFooter)
        {
            // The paragraph carrying the sectPr is removed only if it is still the last output and
            // has no inlines. This keeps section carriers from leaving blank lines.
            if (_output.Count > 0 && ReferenceEquals(_output[^1], current) && current!.Inlines.Count == 0)
                _output.RemoveAt(_output.Count - 1);
            // A section with more than one column is collapsed: everything since _sectionStart is
            // replaced by a single ColumnsObject holding plain text, one line per paragraph with
            // page breaks skipped. For example, cols num 6 gives a count clamped to 4.
            var columnCount = OpenXmlNames.IntAttr(section.Element(OpenXmlNames.W + "cols"), OpenXmlNames.W + "num") ?? 1;
            if (columnCount > 1 && _sectionStart < _output.Count)
            {
                var text = string.Join('\n', _output.Skip(_sectionStart).Where(item => !item.IsPageBreak).Select(item => item.PlainText));
                _output.RemoveRange(_sectionStart, _output.Count - _sectionStart);
                var block = new RichParagraph();
                block.Inlines.Add(new ColumnsObject(Math.Clamp(columnCount, 2, 4), text.TrimEnd('\n')));
                _output.Add(block);
            }
            // The next section begins after whatever this section left in the output.
            _sectionStart = _output.Count;
        }
    }

    /// <summary>
    /// Index in _output where the current section began; ReadParagraph advances it after each
    /// paragraph-level sectPr.
    /// </summary>
    private int _sectionStart;

    /// <summary>
    /// Resets the per-paragraph state. The suppressed flag is sampled now, so a paragraph opened
    /// inside a field's instruction part is remembered as such.
    /// </summary>
    private void StartParagraph(ParagraphFormat format, string? styleId)
    {
        _paragraph = new RichParagraph { Format = format };
        _paragraphStyleId = styleId;
        _paragraphStartedSuppressed = IsSuppressing;
        _paragraphIsSplitRemainder = false;
    }

    /// <summary>
    /// Appends the paragraph unless it is empty and either began suppressed or is the remainder
    /// after a page break. An empty ordinary paragraph is kept as a blank line.
    /// </summary>
    private void EndParagraph()
    {
        if (_paragraph is null) return;
        if (_paragraph.Inlines.Count > 0 || (!_paragraphStartedSuppressed && !_paragraphIsSplitRemainder))
            _output.Add(_paragraph);
        _paragraph = null;
    }

    /// <summary>
    /// Turns a break inside a paragraph into separate paragraphs with the same format and style.
    /// Page breaks are ignored in headers and footers.
    /// </summary>
    private void SplitParagraph(bool pageBreak)
    {
        if (_paragraph is null) return;
        var format = _paragraph.Format;
        var styleId = _paragraphStyleId;
        if (pageBreak && _inHeaderFooter) return;
        // On an empty paragraph a page break is emitted ahead of it and the same paragraph object
        // continues. It is flagged as a remainder so it disappears if it stays empty.
        if (pageBreak && _paragraph.Inlines.Count == 0)
        {
            _output.Add(RichParagraph.PageBreak());
            _paragraphIsSplitRemainder = true;
            return;
        }
        EndParagraph();
        if (pageBreak)
            _output.Add(RichParagraph.PageBreak());
        StartParagraph(format, styleId);
        // Only page-break remainders are flagged; after a line break the new paragraph is kept
        // even if empty, preserving blank lines.
        _paragraphIsSplitRemainder = pageBreak;
    }

    /// <summary>
    /// Reads inline children. Wrappers such as hyperlinks and inline content controls are
    /// flattened, so only their text and objects survive.
    /// </summary>
    private void ReadInlines(IEnumerable<XElement> elements)
    {
        foreach (var element in elements)
        {
            switch (element.Name.LocalName)
            {
                case "r":
                    ReadRun(element);
                    break;
                case "hyperlink" or "customXml" or "smartTag" or "ins" or "dir" or "bdo" or "moveTo":
                    ReadInlines(element.Elements());
                    break;
                case "sdt":
                    ReadInlines(element.Element(OpenXmlNames.W + "sdtContent")?.Elements() ?? []);
                    break;
                case "fldSimple":
                    // fldSimple carries its instruction as an attribute and its child runs are the
                    // cached result. BeginField pushes an already-separated field, and EndField
                    // pops it after the children are read.
                    BeginField(OpenXmlNames.Attr(element, OpenXmlNames.W + "instr") ?? string.Empty);
                    ReadInlines(element.Elements());
                    EndField();
                    break;
                case "AlternateContent":
                    ReadInlines(ChooseAlternateContent(element));
                    break;
            }
        }
    }

    /// <summary>
    /// Reads one run's children in document order with a single character format resolved for the
    /// whole run.
    /// </summary>
    private void ReadRun(XElement run)
    {
        var format = ResolveCharacterFormat(run.Element(OpenXmlNames.W + "rPr"));
        foreach (var content in run.Elements())
        {
            switch (content.Name.LocalName)
            {
                case "t":
                    AppendText(content.Value, format);
                    break;
                case "tab" or "ptab":
                    AppendText("\t", format);
                    break;
                case "br":
                {
                    var type = OpenXmlNames.Attr(content, OpenXmlNames.W + "type");
                    // Page breaks split with a break paragraph, column breaks become a space, and
                    // any other break type, including text wrapping, starts a new paragraph.
                    if (type == "page")
                        SplitParagraph(pageBreak: true);
                    else if (type == "column")
                        AppendText(" ", format);
                    else
                        SplitParagraph(pageBreak: false);
                    break;
                }
                case "cr":
                    SplitParagraph(pageBreak: false);
                    break;
                case "noBreakHyphen":
                    AppendText("\u2011", format);
                    break;
                case "sym":
                    // w:char is a hexadecimal code; unparseable values are skipped silently.
                    if (int.TryParse(OpenXmlNames.Attr(content, OpenXmlNames.W + "char"), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out var code))
                        AppendText(MapSymbol(code, OpenXmlNames.Attr(content, OpenXmlNames.W + "font")), format);
                    break;
                case "fldChar":
                    // Complex field state machine: begin pushes a field, instrText accumulates
                    // until separate, separate handles the field before its cached result arrives,
                    // and end pops it. If there was no separate, end handles it on the way out.
                    switch (OpenXmlNames.Attr(content, OpenXmlNames.W + "fldCharType"))
                    {
                        case "begin":
                            _fields.Push(new FieldState());
                            break;
                        case "separate":
                            if (_fields.Count > 0)
                            {
                                _fields.Peek().Separated = true;
                                HandleField(_fields.Peek(), format);
                            }
                            break;
                        case "end":
                            if (_fields.Count > 0)
                            {
                                var field = _fields.Pop();
                                if (!field.Handled) HandleField(field, format);
                            }
                            break;
                    }
                    break;
                case "instrText":
                    // Instruction text after the separate marker belongs to a nested field's
                    // result and is not added to this field's instruction.
                    if (_fields.Count > 0 && !_fields.Peek().Separated)
                        _fields.Peek().Instruction.Append(content.Value);
                    break;
                case "footnoteReference":
                    // Footnotes and endnotes both become FootnoteObject carrying the note's
                    // flattened text and the run's format.
                    if (_footnotes.TryGetValue(OpenXmlNames.Attr(content, OpenXmlNames.W + "id") ?? string.Empty, out var footnote))
                        AddObject(new FootnoteObject(footnote) { Format = format });
                    break;
                case "endnoteReference":
                    if (_endnotes.TryGetValue(OpenXmlNames.Attr(content, OpenXmlNames.W + "id") ?? string.Empty, out var endnote))
                        AddObject(new FootnoteObject(endnote) { Format = format });
                    break;
                case "drawing":
                    ReadDrawing(content);
                    break;
                case "pict" or "object":
                    ReadVml(content);
                    break;
                case "AlternateContent":
                    // Only drawings, VML pictures or objects, and text directly inside the chosen
                    // branch are read; other content in the branch is ignored.
                    foreach (var alternate in ChooseAlternateContent(content))
                    {
                        if (alternate.Name.LocalName == "drawing") ReadDrawing(alternate);
                        else if (alternate.Name.LocalName is "pict" or "object") ReadVml(alternate);
                        else if (alternate.Name.LocalName == "t") AppendText(alternate.Value, format);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Text is hidden while any open field is still collecting its instruction, or has been marked
    /// to hide its cached result. For example, an outer separated field wrapping an inner field
    /// that has only begun still suppresses.
    /// </summary>
    private bool IsSuppressing => _fields.Any(f => f.Suppress || !f.Separated);

    /// <summary>
    /// Appends text to the current paragraph, merging it into the last TextRun when their formats
    /// compare equal. For example, runs "Hel" and "lo" with the same format become one run "Hello".
    /// </summary>
    private void AppendText(string text, CharacterFormat format)
    {
        if (_paragraph is null || text.Length == 0 || IsSuppressing) return;
        // The object replacement character U+FFFC is turned into a space so no placeholder glyph
        // reaches the text.
        text = text.Replace('￼', ' ');
        if (_paragraph.Inlines.Count > 0
            && _paragraph.Inlines[^1] is TextRun previous
            && previous.Format == format)
            _paragraph.Inlines[^1] = previous with { Text = previous.Text + text };
        else
            _paragraph.Inlines.Add(new TextRun(text, format));
    }

    private void AddObject(DocumentObject documentObject)
    {
        if (_paragraph is null || IsSuppressing) return;
        _paragraph.Inlines.Add(documentObject);
    }

    /// <summary>
    /// Simple fields have no separate phase, so the field starts as separated and is handled at
    /// once. Its format is CharacterFormat.Empty because no run has been read yet.
    /// </summary>
    private void BeginField(string instruction)
    {
        var field = new FieldState { Separated = true };
        field.Instruction.Append(instruction);
        _fields.Push(field);
        HandleField(field, CharacterFormat.Empty);
    }

    private void EndField()
    {
        if (_fields.Count > 0) _fields.Pop();
    }

    /// <summary>
    /// Converts a recognized field into a document object or placeholder text. Handled prevents
    /// both the separate and end markers from emitting it. Unrecognized fields emit nothing and
    /// leave Suppress unset, so their cached result text shows normally.
    /// </summary>
    private void HandleField(FieldState field, CharacterFormat format)
    {
        if (field.Handled) return;
        field.Handled = true;
        var instruction = field.Instruction.ToString().Trim();
        var parts = SplitInstruction(instruction);
        if (parts.Count == 0) return;
        // Separated is forced on just for the AddObject call so this field's own instruction state
        // does not hide the object. Suppress then hides the cached result that follows.
        void Emit(DocumentObject documentObject)
        {
            var previous = field.Separated;
            field.Separated = true;
            AddObject(documentObject);
            field.Separated = previous;
            field.Suppress = true;
        }
        switch (parts[0].ToUpperInvariant())
        {
            // A TOC field inside a header or footer is not recognized here, so only its cached
            // text can show.
            case "TOC" when !_inHeaderFooter:
                Emit(new TableOfContentsObject(ReadTocLevels(instruction)));
                break;
            // For an instruction like MERGEFIELD "First Name" \* MERGEFORMAT, SplitInstruction
            // yields parts[1] as First Name.
            case "MERGEFIELD" when parts.Count > 1:
                Emit(new MergeFieldObject(parts[1]) { Format = format });
                break;
            case "CITATION" when parts.Count > 1:
                Emit(new CitationObject(parts[1]) { Format = format });
                break;
            case "BIBLIOGRAPHY":
                Emit(new BibliographyObject("References"));
                break;
            // In headers and footers, page number fields become literal placeholder tokens. In the
            // body they match no case, so their cached number shows.
            case "PAGE" when _inHeaderFooter:
                field.Separated = true;
                AppendText("{PAGE}", format);
                field.Suppress = true;
                break;
            case "NUMPAGES" or "SECTIONPAGES" when _inHeaderFooter:
                field.Separated = true;
                AppendText("{NUMPAGES}", format);
                field.Suppress = true;
                break;
        }
    }

    /// <summary>
    /// Splits a field instruction on whitespace outside double quotes, dropping the quote
    /// characters. For example, CITATION "Smi 20" \l 1033 gives CITATION, Smi 20, \l and 1033. An
    /// unbalanced quote keeps the rest in one token.
    /// </summary>
    private static List<string> SplitInstruction(string instruction)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var character in instruction)
        {
            if (character == '"') quoted = !quoted;
            else if (char.IsWhiteSpace(character) && !quoted)
            {
                if (current.Length > 0) result.Add(current.ToString());
                current.Clear();
            }
            else current.Append(character);
        }
        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Takes the upper bound of the \o switch range and clamps it to 1..4, defaulting to 3. For
    /// example, \o "1-6" gives 4, and an instruction without \o gives 3.
    /// </summary>
    private static int ReadTocLevels(string instruction)
    {
        var match = Regex.Match(instruction, @"\\o\s+""?\d+-(\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var parsed)
            ? Math.Clamp(parsed, 1, 4) : 3;
    }

    /// <summary>
    /// Maps a w:sym code to text. For example, 0xF0B7 loses the 0xF000 offset to become 183, which
    /// gives "•" in Symbol. In other fonts, codes 32 up to just below 0xD800 are used directly and
    /// anything else yields empty text.
    /// </summary>
    private static string MapSymbol(int code, string? font)
    {
        if (code >= 0xF000) code -= 0xF000;
        if (string.Equals(font, "Symbol", StringComparison.OrdinalIgnoreCase)
            || string.Equals(font, "Wingdings", StringComparison.OrdinalIgnoreCase))
            return code switch
            {
                108 or 159 or 183 => "•",
                167 => "▪",
                252 => "✓",
                216 => "➢",
                _ => code is >= 32 and < 127 ? ((char)code).ToString() : "•"
            };
        return code is > 31 and < 0xD800 ? ((char)code).ToString() : string.Empty;
    }

    /// <summary>
    /// Reads a DrawingML object, giving charts first priority, then word-processing shapes, then
    /// pictures. Extents are converted from EMUs to points, and missing extents become zero, which
    /// later triggers fallback sizes.
    /// </summary>
    private void ReadDrawing(XElement drawing)
    {
        var container = drawing.Element(OpenXmlNames.Wp + "inline") ?? drawing.Element(OpenXmlNames.Wp + "anchor");
        if (container is null) return;
        var extent = container.Element(OpenXmlNames.Wp + "extent");
        var width = (OpenXmlNames.LongAttr(extent, "cx") ?? 0) / (double)DocumentUnits.EmusPerPoint;
        var height = (OpenXmlNames.LongAttr(extent, "cy") ?? 0) / (double)DocumentUnits.EmusPerPoint;
        var description = OpenXmlNames.Attr(container.Element(OpenXmlNames.Wp + "docPr"), "descr") ?? string.Empty;
        var graphicData = container.Descendants(OpenXmlNames.A + "graphicData").FirstOrDefault();
        if (graphicData is null) return;

        var chart = graphicData.Element(OpenXmlNames.C + "chart");
        if (chart is not null)
        {
            // The chart relationship resolves against _currentPart, so charts in headers use the
            // header part's relationships.
            var model = ReadChart(Target(OpenXmlNames.Attr(chart, OpenXmlNames.R + "id")));
            if (model is not null)
                AddObject(new ChartObject(model, Positive(width, 360), Positive(height, 216)));
            return;
        }

        var shape = graphicData.Element(OpenXmlNames.Wps + "wsp");
        if (shape is not null)
        {
            AddObject(new ShapeObject(ReadShape(shape, width, height)));
            return;
        }

        var blip = graphicData.Descendants(OpenXmlNames.A + "blip").FirstOrDefault();
        if (blip is not null)
        {
            // An embedded picture is preferred, with r:link as the fallback id; Target returns
            // null for external relationships, so linked files outside the package are not loaded.
            var image = ReadImage(OpenXmlNames.Attr(blip, OpenXmlNames.R + "embed") ?? OpenXmlNames.Attr(blip, OpenXmlNames.R + "link"), width, height, description);
            if (image is not null)
                AddObject(image);
        }
    }

    /// <summary>
    /// Reads a VML picture or object through its first v:imagedata. The size comes from the parent
    /// shape's inline style, and the title serves as the description.
    /// </summary>
    private void ReadVml(XElement element)
    {
        var imageData = element.Descendants(OpenXmlNames.V + "imagedata").FirstOrDefault();
        if (imageData is null) return;
        var style = OpenXmlNames.Attr(imageData.Parent, "style") ?? string.Empty;
        var image = ReadImage(OpenXmlNames.Attr(imageData, OpenXmlNames.R + "id"), VmlLength(style, "width"), VmlLength(style, "height"),
            OpenXmlNames.Attr(imageData, OpenXmlNames.O + "title") ?? string.Empty);
        if (image is not null)
            AddObject(image);
    }

    /// <summary>
    /// Loads image bytes through a relationship id and returns null when the part is missing or
    /// empty. A package content type that does not start with image/ is replaced by sniffing the
    /// bytes.
    /// </summary>
    private ImageObject? ReadImage(string? relationshipId, double width, double height, string description)
    {
        var partName = Target(relationshipId);
        var data = _package.ReadBytes(partName);
        if (partName is null || data is null || data.Length == 0) return null;
        var contentType = _package.ContentType(partName);
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            contentType = OpenXmlNames.SniffImageContentType(data);
        // Unknown sizes are taken from the image's pixel dimensions at 0.75 points per pixel. If
        // those cannot be read, 300 by 200 pixels is assumed, giving 225 by 150 points.
        if (width <= 0 || height <= 0)
        {
            var (pixelWidth, pixelHeight) = OpenXmlNames.ImagePixelSize(data) ?? (300, 200);
            width = pixelWidth * 0.75;
            height = pixelHeight * 0.75;
        }
        return new ImageObject(data, contentType, width, height) { Description = description };
    }

    /// <summary>
    /// Reads a length from a CSS-like style string in points. For example, "width:2in;height:50px"
    /// gives 144 for width and 37.5 for height. An unknown or missing unit is taken as points; a
    /// missing property or unparseable number gives 0.
    /// </summary>
    private static double VmlLength(string style, string property)
    {
        foreach (var declaration in style.Split(';'))
        {
            var pair = declaration.Split(':', 2);
            if (pair.Length != 2 || !string.Equals(pair[0].Trim(), property, StringComparison.OrdinalIgnoreCase)) continue;
            var value = pair[1].Trim();
            var number = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return 0;
            return value[number.Length..].Trim().ToLowerInvariant() switch
            {
                "in" => parsed * 72,
                "cm" => parsed * 72 / 2.54,
                "mm" => parsed * 72 / 25.4,
                "px" => parsed * 0.75,
                _ => parsed
            };
        }
        return 0;
    }

    /// <summary>
    /// Builds a shape model. Preset geometry maps to a ShapeKind, and fill and outline come from
    /// solid sRGB colors only. Text color, font and styling come from the first w:color and the
    /// first run with properties inside the shape. Every missing value has a fixed default.
    /// </summary>
    private ShapeModel ReadShape(XElement shape, double width, double height)
    {
        var properties = shape.Element(OpenXmlNames.Wps + "spPr");
        var geometry = OpenXmlNames.Attr(properties?.Element(OpenXmlNames.A + "prstGeom"), "prst") ?? "rect";
        var kind = geometry switch
        {
            "roundRect" => ShapeKind.RoundedRectangle,
            "ellipse" => ShapeKind.Ellipse,
            "triangle" => ShapeKind.Triangle,
            "rightArrow" or "leftArrow" or "upArrow" or "downArrow" => ShapeKind.Arrow,
            "line" or "straightConnector1" => ShapeKind.Line,
            "star4" or "star5" or "star6" => ShapeKind.Star,
            _ => ShapeKind.Rectangle
        };
        var fill = OpenXmlNames.Attr(properties?.Element(OpenXmlNames.A + "solidFill")?.Element(OpenXmlNames.A + "srgbClr"), "val");
        var outline = properties?.Element(OpenXmlNames.A + "ln");
        var stroke = OpenXmlNames.Attr(outline?.Element(OpenXmlNames.A + "solidFill")?.Element(OpenXmlNames.A + "srgbClr"), "val");
        var strokeWidth = OpenXmlNames.LongAttr(outline, "w");
        // Each paragraph of the text box becomes one line; the joined text is trimmed at both
        // ends.
        var text = string.Join("\n", shape.Descendants(OpenXmlNames.W + "p").Select(ParagraphText)).Trim();
        var textColor = OpenXmlNames.Val(shape.Descendants(OpenXmlNames.W + "color").FirstOrDefault());
        var run = ParseRun(shape.Descendants(OpenXmlNames.W + "r").Select(item => item.Element(OpenXmlNames.W + "rPr")).FirstOrDefault(item => item is not null));
        double? fontSize = run?.Size is double size && size > 0 ? size : null;
        return new ShapeModel(kind, Positive(width, 120), Positive(height, 80))
        {
            Fill = DocumentUnits.NormalizeColor(fill) ?? "#4472C4",
            Stroke = DocumentUnits.NormalizeColor(stroke) ?? "#2F528F",
            StrokeThickness = strokeWidth > 0 ? strokeWidth.Value / (double)DocumentUnits.EmusPerPoint : 1.5,
            Text = text,
            TextColor = DocumentUnits.NormalizeColor(textColor) ?? "#FFFFFF",
            FontFamily = string.IsNullOrWhiteSpace(run?.Font) ? null : run.Font,
            FontSize = fontSize,
            Bold = run?.Bold ?? false,
            Italic = run?.Italic ?? false,
            Underline = run?.Underline ?? false
        };
    }

    private ChartModel? ReadChart(string? partName)
    {
        var chart = _package.LoadXml(partName);
        return chart is null ? null : ChartXml.Read(chart);
    }

    /// <summary>
    /// Values up to 0.5 count as missing, so zero or near-zero extents fall back to the given
    /// default size.
    /// </summary>
    private static double Positive(double value, double fallback) => value > 0.5 ? value : fallback;

    /// <summary>
    /// Resolves an r:id against the current part's relationships; unknown ids and external targets
    /// both give null.
    /// </summary>
    private string? Target(string? relationshipId)
    {
        if (relationshipId is null) return null;
        return _package.Relationships(_currentPart).TryGetValue(relationshipId, out var relationship) && !relationship.IsExternal
            ? relationship.Target
            : null;
    }

    /// <summary>
    /// Chooses the first mc:Choice whose Requires prefixes are all in the supported list, otherwise
    /// the Fallback, otherwise nothing. A Choice with no Requires attribute qualifies, because All
    /// over an empty array is true.
    /// </summary>
    private static IEnumerable<XElement> ChooseAlternateContent(XElement alternateContent)
    {
        foreach (var choice in alternateContent.Elements(OpenXmlNames.Mc + "Choice"))
        {
            var requires = (OpenXmlNames.Attr(choice, "Requires") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (requires.All(prefix => prefix is "wps" or "wpg" or "wpc" or "wp14" or "w14" or "w15" or "w16se" or "a14" or "v"))
                return choice.Elements();
        }
        return alternateContent.Element(OpenXmlNames.Mc + "Fallback")?.Elements() ?? [];
    }

    /// <summary>
    /// Converts a table to a grid of plain-text cells. The header-row flag comes from tblLook, or
    /// from a tblHeader on the first row.
    /// </summary>
    private TableModel ReadTable(XElement table)
    {
        var model = new TableModel();
        var look = table.Element(OpenXmlNames.W + "tblPr")?.Element(OpenXmlNames.W + "tblLook");
        var firstRow = OpenXmlNames.Attr(look, OpenXmlNames.W + "firstRow");
        var lookValue = OpenXmlNames.Val(look);
        // An explicit firstRow attribute decides the header row. Otherwise the hexadecimal w:val
        // is tested for bit 0x20; for example, 04A0 has that bit set, so the first row is a
        // header.
        var headerRow = firstRow is not null
            ? firstRow is "1" or "true" or "on"
            : lookValue is not null
              && int.TryParse(lookValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lookFlags)
              && (lookFlags & 0x20) != 0;
        foreach (var row in table.Elements(OpenXmlNames.W + "tr"))
        {
            if (model.Rows.Count == 0 && row.Element(OpenXmlNames.W + "trPr")?.Element(OpenXmlNames.W + "tblHeader") is not null)
                headerRow = true;
            var rowModel = new TableRowModel();
            foreach (var item in row.Elements().Where(element => element.Name == OpenXmlNames.W + "tc" || element.Name == OpenXmlNames.W + "sdt"))
            {
                // A cell wrapped in a content control is replaced by the first tc inside it; a
                // wrapper without one adds no cell.
                var cell = item.Name == OpenXmlNames.W + "tc" ? item : item.Descendants(OpenXmlNames.W + "tc").FirstOrDefault();
                if (cell is null) continue;
                var cellProperties = cell.Element(OpenXmlNames.W + "tcPr");
                var span = Math.Max(1, (cellProperties is null ? null : OpenXmlNames.IntAttr(cellProperties.Element(OpenXmlNames.W + "gridSpan"), OpenXmlNames.W + "val")) ?? 1);
                var merge = cellProperties?.Element(OpenXmlNames.W + "vMerge");
                // A vMerge with no value or "continue" marks a cell covered by the cell above, so
                // it is stored empty; "restart" keeps its text.
                var continued = merge is not null && OpenXmlNames.Val(merge) is null or "continue";
                rowModel.Cells.Add(continued ? string.Empty : string.Join("\n", cell.Elements(OpenXmlNames.W + "p").Select(ParagraphText)).Trim());
                // A horizontal span adds empty placeholder cells so later columns stay aligned.
                // For example, gridSpan 3 gives the text cell plus two empty cells.
                for (var extra = 1; extra < span; extra++)
                    rowModel.Cells.Add(string.Empty);
            }
            model.Rows.Add(rowModel);
        }
        model.HeaderRow = headerRow;
        model.Normalize();
        return model;
    }

    /// <summary>
    /// Flattens a paragraph to plain text from every descendant w:t, tab and break, including text
    /// in nested runs, hyperlinks and field results.
    /// </summary>
    private static string ParagraphText(XElement paragraph)
    {
        var text = new StringBuilder();
        foreach (var element in paragraph.Descendants())
        {
            if (element.Name == OpenXmlNames.W + "t") text.Append(element.Value);
            else if (element.Name == OpenXmlNames.W + "tab") text.Append('\t');
            else if (element.Name == OpenXmlNames.W + "br" || element.Name == OpenXmlNames.W + "cr") text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Builds the app paragraph format from direct properties, the style chain and defaults.
    /// Spacing and line spacing are kept only when they differ from what the chosen app style would
    /// give anyway.
    /// </summary>
    private ParagraphFormat ReadParagraphFormat(XElement? properties, string? styleId)
    {
        // The Word style's display name is tried first and its id second. If both map to Normal,
        // an outline level from 0 to 3 selects ParagraphStyles.All[outline + 2]; for example,
        // outline level 1 selects All[3].
        var style = ParagraphStyles.FromWordStyle(styleId is not null && _styles.TryGetValue(styleId, out var wordStyle) ? wordStyle.Name : null);
        if (style == "Normal")
            style = ParagraphStyles.FromWordStyle(styleId);
        if (style == "Normal"
            && OpenXmlNames.IntAttr(FindParagraphProperty(properties, styleId, "outlineLvl"), OpenXmlNames.W + "val") is int outline
            && outline is >= 0 and <= 3)
            style = ParagraphStyles.All[outline + 2];

        var rightToLeft = OpenXmlNames.IsOn(FindParagraphProperty(properties, styleId, "bidi")) ?? false;
        // In right-to-left paragraphs the left and right alignments swap, and any unmatched value
        // aligns to the paragraph's start side.
        var alignment = OpenXmlNames.Val(FindParagraphProperty(properties, styleId, "jc")) switch
        {
            "center" => ParagraphAlignment.Center,
            "both" or "distribute" or "lowKashida" or "mediumKashida" or "highKashida" => ParagraphAlignment.Justify,
            "right" or "end" => rightToLeft ? ParagraphAlignment.Left : ParagraphAlignment.Right,
            _ => rightToLeft ? ParagraphAlignment.Right : ParagraphAlignment.Left
        };

        var list = ListKind.None;
        var level = 0;
        var numbering = FindParagraphProperty(properties, styleId, "numPr");
        var numberingId = numbering is null ? null : OpenXmlNames.Val(numbering.Element(OpenXmlNames.W + "numId"));
        // A numId of "0" switches numbering off. The level is clamped to 0..8 and an unknown
        // number or level is treated as decimal. Any format other than bullet or none counts as
        // numbered.
        if (numberingId is not null && numberingId != "0")
        {
            level = Math.Clamp(OpenXmlNames.IntAttr(numbering!.Element(OpenXmlNames.W + "ilvl"), OpenXmlNames.W + "val") ?? 0, 0, 8);
            var numberFormat = _numberFormats.TryGetValue(numberingId, out var levels) && levels.TryGetValue(level, out var levelFormat)
                ? levelFormat
                : "decimal";
            list = numberFormat switch
            {
                "bullet" => ListKind.Bulleted,
                "none" => ListKind.None,
                _ => ListKind.Numbered
            };
        }

        var indent = FindParagraphProperty(properties, styleId, "ind");
        // Indents are converted from twips to points. List paragraphs subtract 18 points per
        // level, because the list itself supplies that indent. For example, left 720 at level 0
        // gives 36 minus 18, which is 18.
        var indentLeft = (OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "left") ?? OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "start") ?? 0) / (double)DocumentUnits.TwipsPerPoint;
        if (list != ListKind.None)
            indentLeft -= 18d * (level + 1);
        indentLeft = Math.Max(0, Math.Round(indentLeft, 1));
        var indentRight = Math.Max(0, Math.Round((OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "right") ?? OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "end") ?? 0) / (double)DocumentUnits.TwipsPerPoint, 1));
        var firstLine = 0d;
        // The first-line indent applies only outside lists. A hanging value wins over firstLine
        // and becomes negative, and it is clamped so the first line never starts left of the page
        // margin. For example, left 720 with hanging 1080 gives -36.
        if (list == ListKind.None)
        {
            if (OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "hanging") is int hanging && hanging > 0)
                firstLine = -hanging / (double)DocumentUnits.TwipsPerPoint;
            else if (OpenXmlNames.IntAttr(indent, OpenXmlNames.W + "firstLine") is int firstLineTwips && firstLineTwips > 0)
                firstLine = firstLineTwips / (double)DocumentUnits.TwipsPerPoint;
            firstLine = Math.Max(-indentLeft, Math.Round(firstLine, 1));
        }

        string? shading = null;
        var shadingFill = OpenXmlNames.Attr(FindParagraphProperty(properties, styleId, "shd"), OpenXmlNames.W + "fill");
        if (shadingFill is not null && shadingFill != "auto")
            shading = DocumentUnits.NormalizeColor(shadingFill);

        ParagraphBorders? borders = null;
        var borderElement = FindParagraphProperty(properties, styleId, "pBdr");
        if (borderElement is not null)
        {
            // Returns the named border side if it is set to a real style, otherwise the logical
            // alternative side, otherwise null.
            XElement? ActiveBorder(string name, string alternative)
            {
                var side = borderElement.Element(OpenXmlNames.W + name);
                if (side is not null && OpenXmlNames.Val(side) is not (null or "none" or "nil"))
                    return side;
                side = borderElement.Element(OpenXmlNames.W + alternative);
                return side is not null && OpenXmlNames.Val(side) is not (null or "none" or "nil") ? side : null;
            }

            var top = ActiveBorder("top", "top");
            var bottom = ActiveBorder("bottom", "bottom");
            var left = ActiveBorder("left", "start");
            var right = ActiveBorder("right", "end");
            // One sample side supplies the color and width for all sides. The width is in eighths
            // of a point and clamped to 0.25..6, so a missing sz of 4 gives 0.5.
            var sample = top ?? bottom ?? left ?? right;
            if (sample is not null)
            {
                var borderColorValue = OpenXmlNames.Attr(sample, OpenXmlNames.W + "color");
                var borderColor = borderColorValue is null || borderColorValue == "auto"
                    ? "#000000"
                    : DocumentUnits.NormalizeColor(borderColorValue) ?? "#000000";
                var borderWidth = Math.Clamp((OpenXmlNames.IntAttr(sample, OpenXmlNames.W + "sz") ?? 4) / 8d, 0.25, 6);
                borders = new ParagraphBorders(top is not null, bottom is not null, left is not null, right is not null, borderColor, borderWidth);
            }
        }

        var spacing = FindParagraphProperty(properties, styleId, "spacing");
        double? spaceBefore = OpenXmlNames.IntAttr(spacing, OpenXmlNames.W + "before") is int beforeTwips ? beforeTwips / (double)DocumentUnits.TwipsPerPoint : null;
        double? spaceAfter = OpenXmlNames.IntAttr(spacing, OpenXmlNames.W + "after") is int afterTwips ? afterTwips / (double)DocumentUnits.TwipsPerPoint : null;
        // Automatic spacing before or after is fixed at 14 points and overrides any explicit
        // value.
        if (OpenXmlNames.Attr(spacing, OpenXmlNames.W + "beforeAutospacing") is "1" or "true")
            spaceBefore = 14;
        if (OpenXmlNames.Attr(spacing, OpenXmlNames.W + "afterAutospacing") is "1" or "true")
            spaceAfter = 14;
        double? lineSpacing = null;
        if (OpenXmlNames.IntAttr(spacing, OpenXmlNames.W + "line") is int lineTwips
            && OpenXmlNames.Attr(spacing, OpenXmlNames.W + "lineRule") is null or "auto")
            lineSpacing = Math.Round(lineTwips / 240d, 2);
        // Contextual spacing on list items removes the space after, keeping consecutive items
        // together.
        if (list != ListKind.None && (OpenXmlNames.IsOn(FindParagraphProperty(properties, styleId, "contextualSpacing")) ?? false))
            spaceAfter = 0;

        // Spacing within 0.1 point of the style's own value becomes null, so the paragraph follows
        // its style instead of pinning a copy.
        double? keptBefore = spaceBefore is double before
            && Math.Abs(before - ParagraphStyles.SpaceBefore(new ParagraphFormat { Style = style }, _styleOverrides)) > 0.1
            ? before : null;
        double? keptAfter = spaceAfter is double after
            && Math.Abs(after - ParagraphStyles.SpaceAfter(new ParagraphFormat { Style = style }, _styleOverrides)) > 0.1
            ? after : null;
        double? keptLineSpacing = lineSpacing is double line && Math.Abs(line - _defaultLineSpacing) > 0.01 ? line : null;

        return new ParagraphFormat
        {
            Style = style,
            Alignment = alignment,
            List = list,
            ListLevel = level,
            IndentLeft = indentLeft,
            IndentRight = indentRight,
            FirstLineIndent = firstLine,
            RightToLeft = rightToLeft,
            Shading = shading,
            Borders = borders ?? ParagraphBorders.None,
            SpaceBefore = keptBefore,
            SpaceAfter = keptAfter,
            LineSpacing = keptLineSpacing
        };
    }

    /// <summary>
    /// Finds the first element with this name in direct properties, then in each style of the
    /// chain, then in docDefaults. The whole element is taken from one level; attributes are not
    /// merged across levels.
    /// </summary>
    private XElement? FindParagraphProperty(XElement? direct, string? styleId, string name)
    {
        var property = direct?.Element(OpenXmlNames.W + name);
        if (property is not null) return property;
        foreach (var style in StyleChain(styleId))
        {
            property = style.ParagraphProperties?.Element(OpenXmlNames.W + name);
            if (property is not null) return property;
        }
        return _defaultParagraphProperties?.Element(OpenXmlNames.W + name);
    }

    /// <summary>
    /// Walks from a style to its ancestors via BasedOn. It stops at an unknown id, a null base or
    /// an id already visited, so circular chains end.
    /// </summary>
    private IEnumerable<WordStyle> StyleChain(string? styleId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (styleId is not null && seen.Add(styleId) && _styles.TryGetValue(styleId, out var style))
        {
            yield return style;
            styleId = style.BasedOn;
        }
    }

    /// <summary>
    /// Applies the chain from the root ancestor down, so properties set on the most derived style
    /// win.
    /// </summary>
    private WordRun StyleRun(string? styleId)
    {
        var run = new WordRun();
        foreach (var style in StyleChain(styleId).Reverse())
            run = run.Over(ParseRun(style.RunProperties));
        return run;
    }

    /// <summary>
    /// Resolves a run's formatting by layering docDefaults, the paragraph style chain, the
    /// character style and direct properties, later layers winning. Each result is then compared
    /// with the app base format for the paragraph's style, and matching values become null so they
    /// follow the style.
    /// </summary>
    private CharacterFormat ResolveCharacterFormat(XElement? runProperties)
    {
        var run = _defaultRun
            .Over(StyleRun(_paragraphStyleId))
            .Over(StyleRun(runProperties is null ? null : OpenXmlNames.Val(runProperties.Element(OpenXmlNames.W + "rStyle"))))
            .Over(ParseRun(runProperties));
        var baseFormat = ParagraphStyles.BaseFormat(_paragraph?.Format.Style ?? "Normal", _theme, _styleOverrides);
        var baseFont = baseFormat.FontFamily ?? _theme.BodyFont;
        var baseSize = baseFormat.FontSize ?? DocumentUnits.DefaultFontSize;
        var baseBold = baseFormat.Bold ?? false;
        var baseItalic = baseFormat.Italic ?? false;
        var color = run.Color is null or "auto" ? null : DocumentUnits.NormalizeColor(run.Color);

        double? fontSize = run.Size is double size && Math.Abs(size - baseSize) > 0.01 ? size : null;
        // Bold and italic are stored only when they differ from the base. For example, a bold run
        // in a style whose base is already bold stores null.
        bool? bold = (run.Bold ?? false) == baseBold ? null : run.Bold ?? false;
        bool? italic = (run.Italic ?? false) == baseItalic ? null : run.Italic ?? false;
        // Underline is stored as true when on. It is stored as false only to switch off an
        // underline the base style has; otherwise it is null.
        bool? underline = run.Underline == true
            ? true
            : baseFormat.Underline == true && run.Underline == false ? false : null;
        UnderlineStyle? underlineStyle = run.Underline == true && run.UnderlineKind is { } kind && kind != UnderlineStyle.Single
            ? kind : null;
        BaselinePosition? baseline = run.Baseline is BaselinePosition.Superscript or BaselinePosition.Subscript
            ? run.Baseline : null;

        return new CharacterFormat
        {
            FontFamily = run.Font is not null && !string.Equals(run.Font, baseFont, StringComparison.OrdinalIgnoreCase) ? run.Font : null,
            FontSize = fontSize,
            Bold = bold,
            Italic = italic,
            Underline = underline,
            UnderlineStyle = underlineStyle,
            Strikethrough = run.Strike == true ? true : null,
            DoubleStrikethrough = run.DoubleStrike == true ? true : null,
            SmallCaps = run.SmallCaps == true ? true : null,
            AllCaps = run.AllCaps == true ? true : null,
            Outline = run.Outline == true ? true : null,
            Shadow = run.Shadow == true ? true : null,
            Baseline = baseline,
            Color = color == baseFormat.Color ? null : color ?? (baseFormat.Color is null ? null : "#000000"),
            Highlight = run.Highlight
        };
    }

    /// <summary>
    /// Parses one rPr element into a WordRun, leaving every property absent from the XML as null so
    /// that Over can fall through to lower layers.
    /// </summary>
    private WordRun? ParseRun(XElement? properties)
    {
        if (properties is null) return null;
        var fonts = properties.Element(OpenXmlNames.W + "rFonts");
        // Font priority is explicit ascii or hAnsi, then a theme font mapped to the major or minor
        // typeface, then complex-script or East Asian fonts.
        var font = OpenXmlNames.Attr(fonts, OpenXmlNames.W + "ascii") ?? OpenXmlNames.Attr(fonts, OpenXmlNames.W + "hAnsi");
        var themeFont = OpenXmlNames.Attr(fonts, OpenXmlNames.W + "asciiTheme") ?? OpenXmlNames.Attr(fonts, OpenXmlNames.W + "hAnsiTheme");
        if (font is null && themeFont is not null)
            font = themeFont.StartsWith("major", StringComparison.OrdinalIgnoreCase) ? _majorFont : _minorFont;
        font ??= OpenXmlNames.Attr(fonts, OpenXmlNames.W + "cs") ?? OpenXmlNames.Attr(fonts, OpenXmlNames.W + "eastAsia");

        var underlineElement = properties.Element(OpenXmlNames.W + "u");
        // A u element with val none, 0 or false is stored as an explicit false, which lets it
        // cancel an inherited underline.
        bool? underline = underlineElement is null
            ? null
            : OpenXmlNames.Val(underlineElement) is not ("none" or "0" or "false");
        UnderlineStyle? underlineKind = OpenXmlNames.Val(underlineElement) switch
        {
            null => null,
            "double" or "wavyDouble" => UnderlineStyle.Double,
            "thick" => UnderlineStyle.Thick,
            "dotted" or "dottedHeavy" => UnderlineStyle.Dotted,
            "dash" or "dashedHeavy" or "dashLong" or "dashLongHeavy" or "dotDash" or "dashDotHeavy" or "dotDotDash" or "dashDotDotHeavy" => UnderlineStyle.Dashed,
            "wave" or "wavyHeavy" => UnderlineStyle.Wavy,
            _ => UnderlineStyle.Single
        };
        BaselinePosition? baseline = OpenXmlNames.Val(properties.Element(OpenXmlNames.W + "vertAlign")) switch
        {
            "superscript" => BaselinePosition.Superscript,
            "subscript" => BaselinePosition.Subscript,
            "baseline" => BaselinePosition.Normal,
            _ => null
        };

        string? highlight = null;
        var highlightName = OpenXmlNames.Val(properties.Element(OpenXmlNames.W + "highlight"));
        // A named highlight takes precedence; otherwise a non-auto run shading fill is used as the
        // highlight color.
        if (highlightName is not null && OpenXmlNames.HighlightColors.TryGetValue(highlightName, out var highlightColor))
            highlight = highlightColor;
        var shading = OpenXmlNames.Attr(properties.Element(OpenXmlNames.W + "shd"), OpenXmlNames.W + "fill");
        if (highlight is null && shading is not null && shading != "auto")
            highlight = DocumentUnits.NormalizeColor(shading);

        var halfPoints = OpenXmlNames.IntAttr(properties.Element(OpenXmlNames.W + "sz"), OpenXmlNames.W + "val");
        // Size is half-points divided by two, and stays null when sz is absent, since arithmetic
        // on a null int stays null.
        return new WordRun
        {
            Font = font,
            Size = halfPoints / 2d,
            Bold = OpenXmlNames.Toggle(properties, "b"),
            Italic = OpenXmlNames.Toggle(properties, "i"),
            Underline = underline,
            UnderlineKind = underlineKind,
            Strike = OpenXmlNames.Toggle(properties, "strike"),
            DoubleStrike = OpenXmlNames.Toggle(properties, "dstrike"),
            SmallCaps = OpenXmlNames.Toggle(properties, "smallCaps"),
            AllCaps = OpenXmlNames.Toggle(properties, "caps"),
            Outline = OpenXmlNames.Toggle(properties, "outline"),
            Shadow = OpenXmlNames.Toggle(properties, "shadow"),
            Baseline = baseline,
            Color = OpenXmlNames.Val(properties.Element(OpenXmlNames.W + "color")),
            Highlight = highlight
        };
    }

    /// <summary>
    /// Reads the Latin typefaces of the theme's major and minor fonts; a missing theme part or an
    /// empty typeface keeps the built-in names.
    /// </summary>
    private void LoadTheme()
    {
        var theme = _package.LoadXml(_package.FindRelationship(_mainPart, "/theme")?.Target);
        var fontScheme = theme?.Descendants(OpenXmlNames.A + "fontScheme").FirstOrDefault();
        var major = OpenXmlNames.Attr(fontScheme?.Element(OpenXmlNames.A + "majorFont")?.Element(OpenXmlNames.A + "latin"), "typeface");
        _majorFont = string.IsNullOrEmpty(major) ? _majorFont : major;
        var minor = OpenXmlNames.Attr(fontScheme?.Element(OpenXmlNames.A + "minorFont")?.Element(OpenXmlNames.A + "latin"), "typeface");
        _minorFont = string.IsNullOrEmpty(minor) ? _minorFont : minor;
    }

    /// <summary>
    /// Loads docDefaults and every style with an id; a later style with the same id replaces the
    /// earlier one. The last style flagged as default paragraph style wins.
    /// </summary>
    private void LoadStyles()
    {
        var root = _package.LoadXml(_package.FindRelationship(_mainPart, "/styles")?.Target)?.Root;
        if (root is null) return;
        var defaults = root.Element(OpenXmlNames.W + "docDefaults");
        _defaultRun = ParseRun(defaults?.Element(OpenXmlNames.W + "rPrDefault")?.Element(OpenXmlNames.W + "rPr")) ?? new WordRun();
        _defaultParagraphProperties = defaults?.Element(OpenXmlNames.W + "pPrDefault")?.Element(OpenXmlNames.W + "pPr");
        foreach (var style in root.Elements(OpenXmlNames.W + "style"))
        {
            var id = OpenXmlNames.Attr(style, OpenXmlNames.W + "styleId");
            if (id is null) continue;
            var type = OpenXmlNames.Attr(style, OpenXmlNames.W + "type") ?? "paragraph";
            _styles[id] = new WordStyle(id, type,
                OpenXmlNames.Val(style.Element(OpenXmlNames.W + "name")),
                OpenXmlNames.Val(style.Element(OpenXmlNames.W + "basedOn")),
                style.Element(OpenXmlNames.W + "pPr"),
                style.Element(OpenXmlNames.W + "rPr"));
            if (type == "paragraph" && OpenXmlNames.Attr(style, OpenXmlNames.W + "default") is "1" or "true")
                _defaultParagraphStyle = id;
        }

        var defaultStyle = _defaultParagraphStyle is not null && _styles.TryGetValue(_defaultParagraphStyle, out var found) ? found : null;
        var spacing = defaultStyle?.ParagraphProperties?.Element(OpenXmlNames.W + "spacing")
            ?? _defaultParagraphProperties?.Element(OpenXmlNames.W + "spacing");
        if (OpenXmlNames.IntAttr(spacing, OpenXmlNames.W + "line") is int line
            && OpenXmlNames.Attr(spacing, OpenXmlNames.W + "lineRule") is null or "auto")
            _defaultLineSpacing = Math.Round(line / 240d, 2);
    }

    /// <summary>
    /// Numbering is resolved in two steps: abstractNum definitions are read into per-level formats,
    /// then each num is linked to its abstract definition. A num that references an unknown
    /// abstract id is dropped. Only the abstract numFmt is used.
    /// </summary>
    private void LoadNumbering()
    {
        var root = _package.LoadXml(_package.FindRelationship(_mainPart, "/numbering")?.Target)?.Root;
        if (root is null) return;
        var abstractFormats = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
        foreach (var abstractNumber in root.Elements(OpenXmlNames.W + "abstractNum"))
        {
            var abstractId = OpenXmlNames.Attr(abstractNumber, OpenXmlNames.W + "abstractNumId");
            if (abstractId is null) continue;
            var levels = new Dictionary<int, string>();
            // A level without ilvl is stored as level 0, and a missing numFmt as decimal.
            foreach (var level in abstractNumber.Elements(OpenXmlNames.W + "lvl"))
                levels[OpenXmlNames.IntAttr(level, OpenXmlNames.W + "ilvl") ?? 0] = OpenXmlNames.Val(level.Element(OpenXmlNames.W + "numFmt")) ?? "decimal";
            abstractFormats[abstractId] = levels;
        }
        foreach (var number in root.Elements(OpenXmlNames.W + "num"))
        {
            var numberId = OpenXmlNames.Attr(number, OpenXmlNames.W + "numId");
            var reference = OpenXmlNames.Val(number.Element(OpenXmlNames.W + "abstractNumId"));
            if (numberId is not null && reference is not null && abstractFormats.TryGetValue(reference, out var formats))
                _numberFormats[numberId] = formats;
        }
    }

    /// <summary>
    /// Loads footnotes or endnotes keyed by id as trimmed plain text. Separator and continuation
    /// entries are skipped because they are not note content.
    /// </summary>
    private void LoadNotes(string relationshipSuffix, XName noteName, Dictionary<string, string> notes)
    {
        var elements = _package.LoadXml(_package.FindRelationship(_mainPart, relationshipSuffix)?.Target)?.Root?.Elements(noteName) ?? [];
        foreach (var note in elements)
        {
            if (OpenXmlNames.Attr(note, OpenXmlNames.W + "type") is "separator" or "continuationSeparator" or "continuationNotice")
                continue;
            var id = OpenXmlNames.Attr(note, OpenXmlNames.W + "id");
            if (id is not null)
                notes[id] = string.Join("\n", note.Elements(OpenXmlNames.W + "p").Select(ParagraphText)).Trim();
        }
    }

    /// <summary>
    /// Reads this app's document variables from settings: a theme name, looked up through
    /// DocumentThemes.Find, and serialized style overrides. The overrides are stored both for
    /// format comparison here and on the document.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _package.LoadXml(_package.FindRelationship(_mainPart, "/settings")?.Target);
        var themeVariable = settings?.Descendants(OpenXmlNames.W + "docVar")
            .FirstOrDefault(variable => OpenXmlNames.Attr(variable, OpenXmlNames.W + "name") == "TriEditTheme");
        var themeName = themeVariable is null ? null : OpenXmlNames.Attr(themeVariable, OpenXmlNames.W + "val");
        if (themeName is not null)
            _theme = DocumentThemes.Find(themeName);
        var stylesVariable = settings?.Descendants(OpenXmlNames.W + "docVar")
            .FirstOrDefault(variable => OpenXmlNames.Attr(variable, OpenXmlNames.W + "name") == "TriEditStyles");
        var styles = stylesVariable is null ? null : OpenXmlNames.Attr(stylesVariable, OpenXmlNames.W + "val");
        foreach (var (name, definition) in StyleOverridesFormat.Parse(styles))
        {
            _styleOverrides[name] = definition;
            _document.StyleOverrides[name] = definition;
        }
    }

    /// <summary>
    /// Scans custom XML item parts, excluding property parts, for bibliography source lists and ink
    /// data. Parts with other root elements are ignored.
    /// </summary>
    private void LoadCustomXml()
    {
        var parts = _package.PartNames.Where(name => name.StartsWith("customXml/item", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Props", StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        foreach (var partName in parts)
        {
            var root = _package.LoadXml(partName)?.Root;
            if (root is null) continue;
            if (root.Name == OpenXmlNames.Bibliography + "Sources")
            {
                foreach (var source in root.Elements(OpenXmlNames.Bibliography + "Source"))
                {
                    var tag = (string?)source.Element(OpenXmlNames.Bibliography + "Tag");
                    if (string.IsNullOrWhiteSpace(tag)) continue;
                    // Each person becomes "Last, First" with blank parts omitted, and people are
                    // joined by semicolons. A corporate author is used only when no person is
                    // listed.
                    var people = source.Descendants(OpenXmlNames.Bibliography + "Person")
                        .Select(person => string.Join(", ", new[]
                        {
                            (string?)person.Element(OpenXmlNames.Bibliography + "Last"),
                            (string?)person.Element(OpenXmlNames.Bibliography + "First")
                        }.Where(value => !string.IsNullOrWhiteSpace(value))))
                        .ToList();
                    var corporate = (string?)source.Descendants(OpenXmlNames.Bibliography + "Corporate").FirstOrDefault();
                    var author = people.Count > 0 ? string.Join("; ", people) : corporate ?? string.Empty;
                    _document.Sources.Add(new CitationSource(tag, author,
                        (string?)source.Element(OpenXmlNames.Bibliography + "Title") ?? string.Empty,
                        (string?)source.Element(OpenXmlNames.Bibliography + "Year") ?? string.Empty)
                    {
                        Publisher = (string?)source.Element(OpenXmlNames.Bibliography + "Publisher") ?? string.Empty,
                        Url = (string?)source.Element(OpenXmlNames.Bibliography + "URL") ?? string.Empty
                    });
                }
                continue;
            }
            if (root.Name == OpenXmlNames.Ink + "ink")
            {
                foreach (var stroke in root.Elements(OpenXmlNames.Ink + "stroke"))
                {
                    // Points are read from space-separated x,y pairs; malformed pairs are skipped,
                    // and strokes with fewer than two points are not added.
                    var points = ((string?)stroke.Attribute("points") ?? string.Empty)
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split(','))
                        .Where(pair => pair.Length == 2)
                        .Select(pair => new InkPoint(double.Parse(pair[0], CultureInfo.InvariantCulture), double.Parse(pair[1], CultureInfo.InvariantCulture)))
                        .ToArray();
                    if (points.Length >= 2)
                        _document.Ink.Add(new InkStroke(
                            (int?)stroke.Attribute("page") ?? 0,
                            points,
                            (string?)stroke.Attribute("color") ?? "#1F1F1F",
                            (double?)stroke.Attribute("width") ?? 2,
                            (bool?)stroke.Attribute("highlighter") ?? false));
                }
            }
        }
    }

    /// <summary>
    /// The core properties part is found through the package-level relationships, with the
    /// conventional path as fallback. A blank Dublin Core title gives null.
    /// </summary>
    private string? ReadCoreTitle()
    {
        var partName = _package.FindRelationship(string.Empty, "/core-properties")?.Target ?? "docProps/core.xml";
        XNamespace dublinCore = "http://purl.org/dc/elements/1.1/";
        var title = (string?)_package.LoadXml(partName)?.Root?.Element(dublinCore + "title");
        return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    }

    /// <summary>
    /// Applies the final section's page settings and loads its header and footer. Missing page size
    /// and margin attributes fall back to the fixed defaults written inline.
    /// </summary>
    private void ReadSection(XElement? section)
    {
        if (section is null) return;
        var size = section.Element(OpenXmlNames.W + "pgSz");
        var width = OpenXmlNames.IntAttr(size, OpenXmlNames.W + "w") ?? 11906;
        var height = OpenXmlNames.IntAttr(size, OpenXmlNames.W + "h") ?? 16838;
        // Landscape is set either by the orient attribute or by a width larger than the height.
        var landscape = OpenXmlNames.Attr(size, OpenXmlNames.W + "orient") == "landscape" || width > height;
        var shortSide = Math.Min(width, height);
        var longSide = Math.Max(width, height);
        // Paper size is decided by the short side only: within 12100..12340 twips it is Letter, or
        // Legal when the long side reaches 19900; every other size is treated as A4.
        var paperSize = shortSide is >= 12100 and <= 12340
            ? longSide >= 19900 ? DocumentPaperSize.Legal : DocumentPaperSize.Letter
            : DocumentPaperSize.A4;
        var margins = section.Element(OpenXmlNames.W + "pgMar");
        var page = _document.Page with
        {
            PaperSize = paperSize,
            Landscape = landscape,
            Margins = margins is null
                ? PageMargins.Normal
                : new PageMargins(
                    (OpenXmlNames.IntAttr(margins, OpenXmlNames.W + "left") ?? 1440) / (double)DocumentUnits.TwipsPerPoint,
                    Math.Abs(OpenXmlNames.IntAttr(margins, OpenXmlNames.W + "top") ?? 1440) / (double)DocumentUnits.TwipsPerPoint,
                    (OpenXmlNames.IntAttr(margins, OpenXmlNames.W + "right") ?? 1440) / (double)DocumentUnits.TwipsPerPoint,
                    Math.Abs(OpenXmlNames.IntAttr(margins, OpenXmlNames.W + "bottom") ?? 1440) / (double)DocumentUnits.TwipsPerPoint)
        };

        // Only the first page border side is read; its size is in eighths of a point with a floor
        // of 0.5, and unlisted styles become Solid.
        var border = section.Element(OpenXmlNames.W + "pgBorders")?.Elements().FirstOrDefault();
        if (border is not null && OpenXmlNames.Val(border) is { } borderStyle && borderStyle != "none")
        {
            page = page with
            {
                Border = new PageBorder(
                    Math.Max(0.5, (OpenXmlNames.IntAttr(border, OpenXmlNames.W + "sz") ?? 8) / 8d),
                    borderStyle switch
                    {
                        "dashed" or "dashSmallGap" => "Dashed",
                        "dotted" => "Dotted",
                        _ => "Solid"
                    },
                    DocumentUnits.NormalizeColor(OpenXmlNames.Attr(border, OpenXmlNames.W + "color")) ?? "#000000")
            };
        }
        _document.Page = page;

        var header = PickHeaderFooter(section, "headerReference");
        var footer = PickHeaderFooter(section, "footerReference");
        if (header is not null)
            _document.Header = ReadHeaderFooter(header, isHeader: true);
        if (footer is not null)
            _document.Footer = ReadHeaderFooter(footer, isHeader: false);
    }

    /// <summary>
    /// Prefers a reference of default type, or one with no type, and otherwise takes the first
    /// reference of any type.
    /// </summary>
    private string? PickHeaderFooter(XElement section, string referenceName)
    {
        var references = section.Elements(OpenXmlNames.W + referenceName).ToList();
        var reference = references.FirstOrDefault(element => OpenXmlNames.Attr(element, OpenXmlNames.W + "type") is null or "default")
            ?? references.FirstOrDefault();
        return Target(OpenXmlNames.Attr(reference, OpenXmlNames.R + "id"));
    }

    /// <summary>
    /// Reads a header or footer part with the same block readers. Output, current part and header
    /// flag are swapped in and restored afterwards, and the result is reduced to text, the first
    /// text run's styling, an optional image, a border flag and a possible watermark.
    /// </summary>
    private HeaderFooterContent ReadHeaderFooter(string partName, bool isHeader)
    {
        var part = _package.LoadXml(partName);
        if (part?.Root is null) return new HeaderFooterContent();
        var previousOutput = _output;
        var previousPart = _currentPart;
        var paragraphs = new List<RichParagraph>();
        _output = paragraphs;
        _currentPart = partName;
        _inHeaderFooter = true;
        try
        {
            ReadBlocks(part.Root.Elements());
        }
        finally
        {
            _output = previousOutput;
            _currentPart = previousPart;
            _inHeaderFooter = false;
            // Unclosed fields from the header or footer are discarded so they cannot suppress text
            // in later body reading.
            _fields.Clear();
        }

        // Only text runs contribute, one line per paragraph, with outer newlines trimmed.
        var text = string.Join("\n", paragraphs.Select(paragraph => string.Concat(paragraph.Inlines.OfType<TextRun>().Select(run => run.Text)))).Trim('\n');
        var firstRun = paragraphs.SelectMany(paragraph => paragraph.Inlines).OfType<TextRun>().FirstOrDefault(run => !string.IsNullOrWhiteSpace(run.Text));
        var image = paragraphs.SelectMany(paragraph => paragraph.Inlines).OfType<ImageObject>().FirstOrDefault();
        // When an image is present, a leading tab that separated it from the text is dropped.
        if (image is not null && text.StartsWith('\t'))
            text = text[1..];

        var borderSide = isHeader ? "bottom" : "top";
        var hasBorder = part.Root.Descendants(OpenXmlNames.W + "pBdr").Any(border =>
            border.Element(OpenXmlNames.W + borderSide) is { } side && OpenXmlNames.Val(side) is not ("none" or "nil"));

        // A VML textpath with a string attribute is taken as a watermark. Its text, fill color
        // (with silver as default) and rotation flag are placed on the page settings, not the
        // header content.
        var textPath = part.Root.Descendants(OpenXmlNames.V + "textpath").FirstOrDefault(path => path.Attribute("string") is not null);
        var watermarkText = textPath is null ? null : OpenXmlNames.Attr(textPath, "string");
        if (!string.IsNullOrEmpty(watermarkText))
        {
            var fillColor = OpenXmlNames.Attr(textPath!.Parent, "fillcolor");
            var color = fillColor switch
            {
                null or "silver" => "#C0C0C0",
                "gray" or "grey" => "#808080",
                _ => DocumentUnits.NormalizeColor(fillColor.Split(' ')[0]) ?? "#C0C0C0"
            };
            var style = OpenXmlNames.Attr(textPath.Parent, "style") ?? string.Empty;
            _document.Page = _document.Page with
            {
                Watermark = new Watermark(watermarkText, color, style.Contains("rotation", StringComparison.OrdinalIgnoreCase))
            };
        }

        return new HeaderFooterContent
        {
            Text = text,
            FontSize = firstRun?.Format.FontSize ?? DocumentUnits.DefaultFontSize,
            Bold = firstRun?.Format.Bold ?? false,
            Italic = firstRun?.Format.Italic ?? false,
            HasBorder = hasBorder,
            Image = image?.Data,
            ImageContentType = image?.ContentType ?? "image/png"
        };
    }

    /// <summary>
    /// Removes a leading paragraph that holds only one of the listed placeholder titles. A first
    /// page break blocks the removal.
    /// </summary>
    private void RemoveLegacyTitle()
    {
        if (_document.Paragraphs.Count == 0 || _document.Paragraphs[0].IsPageBreak) return;
        if (_document.Paragraphs[0].PlainText.Trim() is "Untitled document" or "Untitled document.triedit" or "Untitled document.docx")
            _document.Paragraphs.RemoveAt(0);
    }

    private sealed record WordStyle(string Id, string Type, string? Name, string? BasedOn, XElement? ParagraphProperties, XElement? RunProperties);

    /// <summary>
    /// Run properties where null means not specified at this layer; Over combines layers.
    /// </summary>
    private sealed record WordRun
    {
        public string? Font { get; init; }
        public double? Size { get; init; }
        public bool? Bold { get; init; }
        public bool? Italic { get; init; }
        public bool? Underline { get; init; }
        public bool? Strike { get; init; }
        public BaselinePosition? Baseline { get; init; }
        public string? Color { get; init; }
        public string? Highlight { get; init; }
        public UnderlineStyle? UnderlineKind { get; init; }
        public bool? DoubleStrike { get; init; }
        public bool? SmallCaps { get; init; }
        public bool? AllCaps { get; init; }
        public bool? Outline { get; init; }
        public bool? Shadow { get; init; }

        /// <summary>
        /// Overlays another layer, its non-null values winning. For example, a base Size of 11
        /// under a top with Bold true and no Size gives Size 11 and Bold true.
        /// </summary>
        public WordRun Over(WordRun? top)
        {
            if (top is null) return this;
            return new WordRun
            {
                Font = top.Font ?? Font,
                Size = top.Size ?? Size,
                Bold = top.Bold ?? Bold,
                Italic = top.Italic ?? Italic,
                Underline = top.Underline ?? Underline,
                Strike = top.Strike ?? Strike,
                Baseline = top.Baseline ?? Baseline,
                Color = top.Color ?? Color,
                Highlight = top.Highlight ?? Highlight,
                UnderlineKind = top.Underline.HasValue ? top.UnderlineKind : UnderlineKind,
                DoubleStrike = top.DoubleStrike ?? DoubleStrike,
                SmallCaps = top.SmallCaps ?? SmallCaps,
                AllCaps = top.AllCaps ?? AllCaps,
                Outline = top.Outline ?? Outline,
                Shadow = top.Shadow ?? Shadow
            };
        }
    }

    /// <summary>
    /// Mutable state of one open field: Separated once its instruction has ended, Suppress once its
    /// cached result should be hidden, and Handled once HandleField has run.
    /// </summary>
    private sealed class FieldState
    {
        public bool Separated { get; set; }
        public bool Suppress { get; set; }
        public bool Handled { get; set; }
        public StringBuilder Instruction { get; } = new();
    }
}
