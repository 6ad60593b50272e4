/*
 * Converts RTF text into a RichDocument in one forward pass over the characters. Read sends
 * braces, backslashes and plain characters to their handlers. An opening brace saves a copy of the
 * current State and a closing brace restores it, and EndGroup uses that moment to commit pictures,
 * footnotes, style and font entries, field instructions and list markers. Control words change
 * either the per-group State (character formatting and destination) or reader-wide paragraph
 * fields that persist until \pard. AddText sends text to a side buffer or into runs of the current
 * paragraph. Paragraphs are committed on \par or \line, table rows collect until a non-table
 * paragraph or the end of input, and header and footer text is assigned at the end.
 */
using System.Globalization;
using System.Text;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// All parse progress lives in instance fields and Read consumes _text from _position onward, so
/// each instance reads one string once.
/// </summary>
internal sealed class RtfReader
{
    /// <summary>
    /// Paragraph-property words that HandleControlWord ignores unless the destination is Body or
    /// Skip, so a \pard or \qc inside a font table, header or footnote cannot reset or change body
    /// paragraph settings; words outside this set are not guarded this way.
    /// </summary>
    private static readonly HashSet<string> ParagraphWords = new()
    {
        "pard",
        "ql",
        "qc",
        "qr",
        "qj",
        "li",
        "sb",
        "sa",
        "sl",
        "pnlvlblt",
        "pnlvlbody",
        "pndec",
        "ls",
        "intbl",
        "pagebb",
    };

    private readonly string _text;
    private readonly RichDocument _document = new();
    /// <summary>
    /// Font number to font name, filled by EndGroup as each font-table entry group closes.
    /// </summary>
    private readonly Dictionary<int, string> _fonts = [];
    /// <summary>
    /// Color table entries in order of their ';' separators; a null entry means the entry had no
    /// red, green or blue components.
    /// </summary>
    private readonly List<string?> _colors = [];
    /// <summary>
    /// One saved State per open group; its Count is the group depth that _fieldDepth is compared
    /// with.
    /// </summary>
    private readonly Stack<State> _stack = new();
    private State _state = new();
    /// <summary>
    /// Decodes \'hh bytes; \ansicpg replaces it.
    /// </summary>
    private Encoding _encoding = TextEncodings.Windows(1252);
    /// <summary>
    /// Index of the next unread character; ReadControl and SkipFallback advance it as well as Read.
    /// </summary>
    private int _position;
    /// <summary>
    /// Font used when the group's Font is -1, set by \deff.
    /// </summary>
    private int _defaultFont;
    private RichParagraph _paragraph = new();
    /// <summary>
    /// Paragraph properties are kept on the reader instead of in State, so closing a group does not
    /// undo them; only \pard resets them, and they carry into later paragraphs until then.
    /// </summary>
    private ParagraphAlignment _alignment;
    private double _indent;
    private double _indentRight;
    private double _firstLine;
    private bool _rightToLeft;
    private double? _spaceBefore;
    private double? _spaceAfter;
    private double? _lineSpacing;
    private ListKind _list;
    private bool _inTable;
    /// <summary>
    /// Table being built, and the row collecting \cell texts until \row appends it.
    /// </summary>
    private TableModel? _table;
    private TableRowModel? _row;
    private readonly StringBuilder _listText = new();
    private readonly StringBuilder _cell = new();
    private readonly StringBuilder _header = new();
    private readonly StringBuilder _footer = new();
    private readonly StringBuilder _footnote = new();
    private readonly StringBuilder _fieldInstruction = new();
    private readonly StringBuilder _pictureHex = new();
    private string _pictureType = string.Empty;
    private double _pictureWidth;
    private double _pictureHeight;
    private readonly StringBuilder _fontName = new();
    private int _fontNumber;
    /// <summary>
    /// -1 when no field is tracked, otherwise the stack depth at which \field was read.
    /// </summary>
    private int _fieldDepth = -1;
    private int _red;
    private int _green;
    private int _blue;
    /// <summary>
    /// Tells an entry with explicit components apart from an empty entry such as the leading ';' of
    /// a color table.
    /// </summary>
    private bool _colorHasValue;
    /// <summary>
    /// True when the field instruction already produced its own inline, so the \fldrslt group is
    /// skipped and its text does not appear twice.
    /// </summary>
    private bool _fieldIsObject;
    private readonly Dictionary<int, string> _styleNames = [];
    private readonly StringBuilder _styleName = new();
    private int _styleNumber;
    /// <summary>
    /// Style number from \sN in body text, looked up in _styleNames when the paragraph is
    /// committed.
    /// </summary>
    private int _paragraphStyle;
    private bool _pageBreakBefore;
    /// <summary>
    /// Paper size in twips; both sides are kept so ClassifyPaper can compare them when only one of
    /// \paperw or \paperh is given.
    /// </summary>
    private int _paperWidth = 11906;
    private int _paperHeight = 16838;

    public RtfReader(string text) => _text = text;

    public RichDocument Read()
    {
        while (_position < _text.Length)
        {
            char value = _text[_position++];
            switch (value)
            {
                // Saving a copy means formatting and destination changes made inside the group are
                // undone at its closing brace.
                case '{':
                    _stack.Push(_state.Clone());
                    break;
                case '}':
                    EndGroup();
                    break;
                case '\\':
                    ReadControl();
                    break;
                // Raw line breaks are not content in RTF; paragraph breaks come from \par, \line
                // or a backslash followed by a newline.
                case '\r':
                case '\n':
                    break;
                default:
                    // Every other character is text, including the ';' that separates color, font
                    // and style table entries.
                    AddText(value.ToString());
                    break;
            }
        }
        // FlushTable commits any pending paragraph inlines ahead of the table, then this commits
        // text left after the last \par.
        FlushTable();
        if (_paragraph.Inlines.Count > 0)
        {
            AddParagraph();
        }
        // The result always has at least one paragraph, even for empty input.
        if (_document.Paragraphs.Count == 0)
        {
            _document.Paragraphs.Add(new RichParagraph());
        }
        // Header and footer are kept as plain text; Trim drops the newline a trailing \par
        // appended.
        _document.Header = _document.Header with { Text = _header.ToString().Trim() };
        _document.Footer = _document.Footer with { Text = _footer.ToString().Trim() };
        return _document;
    }

    private void EndGroup()
    {
        // The closing state is captured before the pop so its destination can be compared with the
        // one being restored.
        State closing = _state;
        // A stray '}' with no open group is ignored and the current state stays in force.
        if (_stack.Count == 0)
        {
            return;
        }
        _state = _stack.Pop();
        // Picture, footnote, field and list-text commits fire only when the restored destination
        // differs, so nested groups inside these destinations do not commit early.
        if (closing.Destination == Destination.Picture && _state.Destination != Destination.Picture)
        {
            AddPicture();
        }
        else if (closing.Destination == Destination.Footnote && _state.Destination != Destination.Footnote)
        {
            string value = _footnote.ToString().Trim();
            _footnote.Clear();
            AddInline(new FootnoteObject(value));
        }
        else if (closing.Destination == Destination.StyleSheet && _state.Destination == Destination.StyleSheet &&
            _styleName.Length > 0)
        {
            _styleNames[_styleNumber] = _styleName.ToString().Trim().TrimEnd(';').Trim();
            _styleName.Clear();
        }
        else if (closing.Destination == Destination.FontTable && _state.Destination == Destination.FontTable &&
            _fontName.Length > 0)
        {
            _fonts[_fontNumber] = _fontName.ToString().Trim().TrimEnd(';');
            _fontName.Clear();
        }
        else if (closing.Destination == Destination.FieldInstruction && _state.Destination != Destination.FieldInstruction)
        {
            // For an instruction such as " MERGEFIELD Customer \* MERGEFORMAT " the words are
            // MERGEFIELD, Customer, \*, MERGEFORMAT, and parts[1] becomes the merge field name
            // after quotes are trimmed.
            string[] parts = _fieldInstruction.ToString().Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _fieldIsObject = false;
            if (parts.Length > 1 && parts[0].Equals("MERGEFIELD", StringComparison.OrdinalIgnoreCase))
            {
                AddInline(new MergeFieldObject(parts[1].Trim('"')));
                _fieldIsObject = true;
            }
            else if (parts.Length > 0 && parts[0].Equals("PAGE", StringComparison.OrdinalIgnoreCase) &&
                _state.Destination is Destination.Header or Destination.Footer)
            {
                AddText("{PAGE}");
                _fieldIsObject = true;
            }
            else if (parts.Length > 0 && parts[0].Equals("NUMPAGES", StringComparison.OrdinalIgnoreCase) &&
                _state.Destination is Destination.Header or Destination.Footer)
            {
                AddText("{NUMPAGES}");
                _fieldIsObject = true;
            }
            _fieldInstruction.Clear();
        }
        else if (closing.Destination == Destination.ListText && _state.Destination != Destination.ListText)
        {
            string marker = _listText.ToString().Trim();
            _listText.Clear();
            // The first character of the marker picks the kind: "1." or "a)" gives Numbered, any
            // other symbol gives Bulleted.
            if (marker.Length > 0)
            {
                _list = char.IsDigit(marker[0]) || char.IsLetter(marker[0]) ? ListKind.Numbered : ListKind.Bulleted;
            }
        }
        // Once the group that held \field has closed, the depth falls below the recorded value and
        // tracking ends; a \field read at depth 3 is cleared when a '}' leaves 2 groups open.
        if (_stack.Count < _fieldDepth)
        {
            _fieldDepth = -1;
        }
    }

    /// <summary>
    /// Called with _position just past a backslash; a backslash at the very end of the text is
    /// dropped.
    /// </summary>
    private void ReadControl()
    {
        if (_position >= _text.Length)
        {
            return;
        }
        char start = _text[_position];
        // A non-letter after the backslash is a control symbol; it and the backslash are consumed,
        // and symbols not listed below are discarded.
        if (!char.IsAsciiLetter(start))
        {
            _position++;
            switch (start)
            {
                case '\\':
                case '{':
                case '}':
                    AddText(start.ToString());
                    return;
                case '\'':
                    // \'hh is one byte in the current code page. If a second \'hh follows and the
                    // pair decodes to a single character, as with double-byte code pages, both are
                    // consumed together; in a single-byte page the pair gives two characters, so
                    // only the first is taken here.
                    if (_position + 2 <= _text.Length &&
                        byte.TryParse(_text.AsSpan(_position, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                            out byte hex))
                    {
                        _position += 2;
                        if (_position + 4 <= _text.Length && _text[_position] == '\\' && _text[_position + 1] == '\'' &&
                            byte.TryParse(_text.AsSpan(_position + 2, 2), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out byte trail) &&
                            _encoding.GetCharCount([hex, trail]) == 1)
                        {
                            _position += 4;
                            AddText(_encoding.GetString([hex, trail]));
                        }
                        else
                        {
                            AddText(_encoding.GetString([hex]));
                        }
                    }
                    return;
                case '~':
                    AddText(" ");
                    return;
                case '_':
                    AddText("‑");
                    return;
                // Marks the group as ignorable: its text is dropped unless a later destination
                // word in the same group, such as \fldinst, sets another destination.
                case '*':
                    _state.Destination = Destination.Skip;
                    return;
                // A backslash followed by a line break counts as a paragraph end.
                case '\r':
                case '\n':
                    EndParagraph();
                    return;
            }
            return;
        }
        // A control word is a run of ASCII letters with an optional signed integer: "\fs28 " gives
        // word "fs" and parameter 28, and "\li-360" gives -360. A lone '-' is consumed but leaves
        // the parameter null.
        int nameStart = _position;
        while (_position < _text.Length && char.IsAsciiLetter(_text[_position]))
        {
            _position++;
        }
        string word = _text[nameStart.._position];
        int? parameter = null;
        int parameterStart = _position;
        if (_position < _text.Length && (_text[_position] == '-' || char.IsAsciiDigit(_text[_position])))
        {
            _position++;
            while (_position < _text.Length && char.IsAsciiDigit(_text[_position]))
            {
                _position++;
            }
            if (int.TryParse(_text.AsSpan(parameterStart, _position - parameterStart), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value))
            {
                parameter = value;
            }
        }
        // One space after a control word is its delimiter and is not text.
        if (_position < _text.Length && _text[_position] == ' ')
        {
            _position++;
        }
        HandleControlWord(word, parameter);
    }

    private void HandleControlWord(string word, int? parameter)
    {
        // A word with no parameter or a nonzero one turns a toggle on: \b and \b1 set bold, \b0
        // clears it.
        bool enabled = !parameter.HasValue || parameter.Value != 0;
        // \s is handled before the paragraph-word guard: in the stylesheet it starts a new style
        // entry, in body text it picks the paragraph style, and elsewhere it is ignored.
        if (word == "s")
        {
            if (_state.Destination == Destination.StyleSheet)
            {
                _styleNumber = parameter ?? 0;
                _styleName.Clear();
            }
            else if (_state.Destination == Destination.Body)
            {
                _paragraphStyle = parameter ?? 0;
            }
            return;
        }
        if (ParagraphWords.Contains(word) && _state.Destination is not (Destination.Body or Destination.Skip))
        {
            return;
        }
        switch (word)
        {
            case "ansicpg":
                if (parameter is { } codePage)
                {
                    // Later \'hh bytes are decoded in this code page.
                    _encoding = TextEncodings.Windows(codePage);
                }
                break;
            case "deff":
                _defaultFont = parameter ?? 0;
                break;
            case "margl":
            case "margr":
            case "margt":
            case "margb":
            case "paperw":
            case "paperh":
            case "landscape":
                ApplyPageSetting(word, parameter);
                break;
            case "par":
                EndParagraph();
                break;
            case "line":
                EndParagraph();
                break;
            case "page":
                if (_state.Destination == Destination.Body)
                {
                    if (_paragraph.Inlines.Count > 0)
                    {
                        AddParagraph();
                    }
                    _document.Paragraphs.Add(RichParagraph.PageBreak());
                }
                break;
            case "pagebb":
                _pageBreakBefore = true;
                break;
            case "pard":
                _pageBreakBefore = false;
                _paragraphStyle = 0;
                _alignment = ParagraphAlignment.Left;
                _indent = 0;
                _indentRight = 0;
                _firstLine = 0;
                _rightToLeft = false;
                _spaceBefore = null;
                _spaceAfter = null;
                _lineSpacing = null;
                _list = ListKind.None;
                _inTable = false;
                break;
            case "ql": _alignment = ParagraphAlignment.Left; break;
            case "qc": _alignment = ParagraphAlignment.Center; break;
            case "qr": _alignment = ParagraphAlignment.Right; break;
            case "qj": _alignment = ParagraphAlignment.Justify; break;
            // Indents and spacing arrive in twips and are stored in points by dividing by
            // DocumentUnits.TwipsPerPoint; the right indent is clamped at zero.
            case "li": _indent = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "ri": _indentRight = Math.Max(0, (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint); break;
            case "fi": _firstLine = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "rtlpar": _rightToLeft = true; break;
            case "ltrpar": _rightToLeft = false; break;
            case "sb": _spaceBefore = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "sa": _spaceAfter = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "sl":
                // Line spacing is stored as a multiple of 240: \sl360 gives 1.5 and \sl240 gives
                // 1. Zero or negative values (exact spacing) leave it null.
                _lineSpacing = parameter is > 0 ? Math.Round(parameter.Value / 240.0, 2) : null;
                break;
            case "pnlvlblt": _list = ListKind.Bulleted; break;
            case "pnlvlbody":
            case "pndec": _list = ListKind.Numbered; break;
            // \ls only makes a bullet list if \listtext or a \pn word has not already set a kind.
            case "ls": if (_list == ListKind.None) _list = ListKind.Bulleted; break;
            case "intbl": _inTable = true; break;
            case "cell": EndCell(); break;
            case "row": EndRow(); break;
            case "trowd": _table ??= new TableModel { HeaderRow = false }; break;
            case "plain":
                // Resets character formatting to defaults: Font -1 falls back to _defaultFont and
                // FontSize 0 means no explicit size. Destination and UnicodeSkip are kept.
                _state.Bold = _state.Italic = _state.Underline = _state.Strike = false;
                _state.Shadow = _state.Outline = _state.SmallCaps = _state.Caps = _state.DoubleStrike = false;
                _state.UnderlineKind = null;
                _state.Baseline = BaselinePosition.Normal;
                _state.Font = -1;
                _state.FontSize = 0;
                _state.Color = 0;
                _state.Highlight = 0;
                break;
            case "b":
                _state.Bold = enabled;
                break;
            case "i":
                _state.Italic = enabled;
                break;
            // Each underline variant sets Underline and maps onto one of the UnderlineStyle kinds;
            // a null kind is reported as Single by CurrentFormat.
            case "ul":
            case "ulw":
                _state.Underline = enabled;
                _state.UnderlineKind = null;
                break;
            case "uldb":
                _state.Underline = enabled;
                _state.UnderlineKind = UnderlineStyle.Double;
                break;
            case "ulth":
                _state.Underline = enabled;
                _state.UnderlineKind = UnderlineStyle.Thick;
                break;
            case "uld":
            case "ulthd":
                _state.Underline = enabled;
                _state.UnderlineKind = UnderlineStyle.Dotted;
                break;
            case "ulwave":
            case "ulhwave":
            case "ululdbwave":
                _state.Underline = enabled;
                _state.UnderlineKind = UnderlineStyle.Wavy;
                break;
            case "uldash":
            case "uldashd":
            case "uldashdd":
            case "ulldash":
            case "ulthdash":
                _state.Underline = enabled;
                _state.UnderlineKind = UnderlineStyle.Dashed;
                break;
            case "ulnone":
                _state.Underline = false;
                _state.UnderlineKind = null;
                break;
            case "strike":
                _state.Strike = enabled;
                break;
            case "striked":
                _state.DoubleStrike = enabled;
                break;
            case "caps":
                _state.Caps = enabled;
                break;
            case "scaps":
                _state.SmallCaps = enabled;
                break;
            case "outl":
                _state.Outline = enabled;
                break;
            case "shad":
                _state.Shadow = enabled;
                break;
            case "super":
                _state.Baseline = BaselinePosition.Superscript;
                break;
            case "sub":
                _state.Baseline = BaselinePosition.Subscript;
                break;
            case "nosupersub":
                _state.Baseline = BaselinePosition.Normal;
                break;
            case "f":
                // Inside the font table \f numbers the entry being read; elsewhere it selects a
                // font for the following text.
                if (_state.Destination == Destination.FontTable)
                {
                    _fontNumber = parameter ?? 0;
                    _fontName.Clear();
                }
                else
                {
                    _state.Font = parameter ?? -1;
                }
                break;
            case "fs":
                // Font size is in half-points: \fs24 gives 12, and a missing parameter also gives
                // 12.
                _state.FontSize = (parameter ?? 24) / 2.0;
                break;
            case "cf":
                // Color and highlight are indexes into _colors, resolved by ColorAt when a run is
                // formatted.
                _state.Color = parameter ?? 0;
                break;
            case "highlight":
            case "cb":
            case "chcbpat":
                _state.Highlight = parameter ?? 0;
                break;
            case "red":
                _red = parameter ?? 0;
                _colorHasValue = true;
                break;
            case "green":
                _green = parameter ?? 0;
                _colorHasValue = true;
                break;
            case "blue":
                _blue = parameter ?? 0;
                _colorHasValue = true;
                break;
            case "uc":
                _state.UnicodeSkip = parameter ?? 1;
                break;
            case "u":
                if (parameter is { } codeUnit)
                {
                    char value = codeUnit < 0 ? (char)(codeUnit + 65536) : (char)codeUnit;
                    AddText(value.ToString());
                    SkipFallback();
                }
                break;
            case "tab":
                AddText("\t");
                break;
            case "emdash": AddText("—"); break;
            case "endash": AddText("–"); break;
            case "bullet": AddText("•"); break;
            case "lquote": AddText("‘"); break;
            case "rquote": AddText("’"); break;
            case "ldblquote": AddText("“"); break;
            case "rdblquote": AddText("”"); break;
            case "emspace":
            case "enspace":
            case "qmspace":
                AddText(" ");
                break;
            // Only PNG and JPEG blips set a type; other picture formats leave it empty and
            // AddPicture drops them.
            case "pngblip": _pictureType = "image/png"; break;
            case "jpegblip": _pictureType = "image/jpeg"; break;
            case "picwgoal": _pictureWidth = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "pichgoal": _pictureHeight = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint; break;
            case "fonttbl": _state.Destination = Destination.FontTable; break;
            case "colortbl": _state.Destination = Destination.ColorTable; break;
            case "stylesheet": _state.Destination = Destination.StyleSheet; break;
            case "info":
            case "listtable":
            case "listoverridetable":
            case "latentstyles":
            case "colorschememapping":
            case "generator":
            case "themedata":
            case "datastore":
            case "xmlnstbl":
            case "template":
            case "shpinst":
            case "nonshppict":
            case "objdata":
            case "rsidtbl":
            case "atnid":
            case "atnauthor":
            case "annotation":
            case "fldtype":
            case "bkmkstart":
            case "bkmkend":
            case "revtbl":
            case "headerl":
            case "headerf":
            case "footerl":
            case "footerf":
            case "pn":
            case "sn":
            case "sp":
            case "sv":
                // These destinations are dropped for the rest of their group, including \headerl,
                // \headerf, \footerl and \footerf; only \header, \headerr, \footer and \footerr
                // are read.
                _state.Destination = Destination.Skip;
                break;
            case "pict":
                // Picture fields are reset at \pict because they are shared by all pictures and
                // committed only when the picture group closes.
                _state.Destination = Destination.Picture;
                _pictureHex.Clear();
                _pictureType = string.Empty;
                _pictureWidth = 0;
                _pictureHeight = 0;
                break;
            case "headerr":
            case "header":
                _state.Destination = Destination.Header;
                break;
            case "footerr":
            case "footer":
                _state.Destination = Destination.Footer;
                break;
            case "footnote":
                _state.Destination = Destination.Footnote;
                _footnote.Clear();
                break;
            case "fldinst":
                _state.Destination = Destination.FieldInstruction;
                break;
            case "fldrslt":
                // When the instruction already produced an object, the result text is skipped. A
                // result group opened under a skipped destination is read as body text; otherwise
                // it keeps the destination it inherited.
                _state.Destination = _fieldIsObject
                    ? Destination.Skip
                    : _state.Destination == Destination.Skip ? Destination.Body : _state.Destination;
                break;
            case "field":
                _fieldDepth = _stack.Count;
                _fieldIsObject = false;
                break;
            case "listtext":
            case "pntext":
                _state.Destination = Destination.ListText;
                break;
            default:
                break;
        }
    }

    private void SkipFallback()
    {
        for (int index = 0; index < _state.UnicodeSkip && _position < _text.Length; index++)
        {
            if (_text[_position] == '\\' && _position + 3 < _text.Length && _text[_position + 1] == '\'')
            {
                _position += 4;
            }
            else if (_text[_position] is '{' or '}')
            {
                return;
            }
            else
            {
                _position++;
            }
        }
    }

    private void ApplyPageSetting(string word, int? parameter)
    {
        PageSettings page = _document.Page;
        // Margins are converted from twips to points; the other settings read the raw parameter.
        double value = (parameter ?? 0) / (double)DocumentUnits.TwipsPerPoint;
        switch (word)
        {
            case "landscape":
                // Landscape is only ever switched on here; no control word turns it off.
                _document.Page = page with { Landscape = true };
                break;
            case "paperw":
                if (parameter is { } width)
                {
                    _paperWidth = width;
                    ClassifyPaper();
                }
                break;
            case "paperh":
                if (parameter is { } height)
                {
                    _paperHeight = height;
                    ClassifyPaper();
                }
                break;
            case "margl":
                _document.Page = page with { Margins = page.Margins with { Left = value } };
                break;
            case "margr":
                _document.Page = page with { Margins = page.Margins with { Right = value } };
                break;
            case "margt":
                _document.Page = page with { Margins = page.Margins with { Top = value } };
                break;
            case "margb":
                _document.Page = page with { Margins = page.Margins with { Bottom = value } };
                break;
        }
    }

    private void ClassifyPaper()
    {
        int shortSide = Math.Min(_paperWidth, _paperHeight);
        int longSide = Math.Max(_paperWidth, _paperHeight);
        // A short side of 12100 to 12340 twips means Letter, or Legal when the long side is at
        // least 19900; all other sizes count as A4. So 12240×15840 gives Letter, 12240×20160 Legal
        // and 11906×16838 A4.
        DocumentPaperSize size = shortSide is >= 12100 and <= 12340
            ? longSide >= 19900 ? DocumentPaperSize.Legal : DocumentPaperSize.Letter
            : DocumentPaperSize.A4;
        _document.Page = _document.Page with
        {
            PaperSize = size,
            Landscape = _document.Page.Landscape || _paperWidth > _paperHeight,
        };
    }

    private void AddText(string text)
    {
        // Text goes to the buffer of the current destination; only Body text, and any destination
        // not listed here, reaches the paragraph or table.
        switch (_state.Destination)
        {
            case Destination.Skip:
                return;
            case Destination.FontTable:
                _fontName.Append(text);
                return;
            case Destination.StyleSheet:
                _styleName.Append(text);
                return;
            case Destination.ColorTable:
                // Only the ';' separator matters in the color table: the components gathered since
                // the last entry become "#RRGGBB", so \red255\green0\blue0; stores "#FF0000". An
                // entry with no components stores null.
                if (text == ";")
                {
                    _colors.Add(_colorHasValue ? $"#{_red:X2}{_green:X2}{_blue:X2}" : null);
                    _red = _green = _blue = 0;
                    _colorHasValue = false;
                }
                return;
            case Destination.Picture:
                foreach (char character in text)
                {
                    // Only hex digits are kept, so line breaks and spaces inside picture data are
                    // dropped.
                    if (Uri.IsHexDigit(character))
                    {
                        _pictureHex.Append(character);
                    }
                }
                return;
            case Destination.Header:
                _header.Append(text);
                return;
            case Destination.Footer:
                _footer.Append(text);
                return;
            case Destination.Footnote:
                _footnote.Append(text);
                return;
            case Destination.FieldInstruction:
                _fieldInstruction.Append(text);
                return;
            case Destination.ListText:
                _listText.Append(text);
                return;
        }
        // Table cells keep plain text only; character formatting inside cells is not recorded.
        if (_inTable)
        {
            _cell.Append(text);
            return;
        }
        CharacterFormat format = CurrentFormat();
        // Text whose format compares equal to the last run is appended to it, so "\b Hello\b0
        // world" yields two runs while characters arriving one at a time still form one run.
        if (_paragraph.Inlines.Count > 0 && _paragraph.Inlines[^1] is TextRun previous && previous.Format == format)
        {
            _paragraph.Inlines[^1] = previous with { Text = previous.Text + text };
        }
        else
        {
            _paragraph.Inlines.Add(new TextRun(text, format));
        }
    }

    /// <summary>
    /// Objects are dropped in skipped, header and footer destinations and inside table cells, since
    /// cells hold only strings.
    /// </summary>
    private void AddInline(DocumentObject documentObject)
    {
        if (_state.Destination is Destination.Skip or Destination.Header or Destination.Footer || _inTable)
        {
            return;
        }
        _paragraph.Inlines.Add(documentObject);
    }

    private CharacterFormat CurrentFormat()
    {
        // Properties equal to the document defaults are left null. The theme body font gives no
        // FontFamily, and a size of 0 or within 0.01 of DocumentUnits.DefaultFontSize gives no
        // FontSize.
        int fontNumber = _state.Font >= 0 ? _state.Font : _defaultFont;
        string? fontName = _fonts.TryGetValue(fontNumber, out string? name) ? name : null;
        if (string.Equals(fontName, DocumentThemes.Default.BodyFont, StringComparison.OrdinalIgnoreCase))
        {
            fontName = null;
        }
        return new CharacterFormat
        {
            FontFamily = fontName,
            FontSize = _state.FontSize > 0 && Math.Abs(_state.FontSize - DocumentUnits.DefaultFontSize) > 0.01 ? _state.FontSize : null,
            Bold = _state.Bold ? true : null,
            Italic = _state.Italic ? true : null,
            Underline = _state.Underline ? true : null,
            UnderlineStyle = _state.Underline ? _state.UnderlineKind ?? UnderlineStyle.Single : null,
            Strikethrough = _state.Strike ? true : null,
            DoubleStrikethrough = _state.DoubleStrike ? true : null,
            AllCaps = _state.Caps ? true : null,
            SmallCaps = _state.SmallCaps ? true : null,
            Outline = _state.Outline ? true : null,
            Shadow = _state.Shadow ? true : null,
            Baseline = _state.Baseline == BaselinePosition.Normal ? null : _state.Baseline,
            Color = ColorAt(_state.Color),
            Highlight = ColorAt(_state.Highlight),
        };
    }

    private void EndParagraph()
    {
        // Header, footer and footnote buffers record the break as '\n'; destinations not listed
        // here ignore it.
        switch (_state.Destination)
        {
            case Destination.Header:
                _header.Append('\n');
                break;
            case Destination.Footer:
                _footer.Append('\n');
                break;
            case Destination.Footnote:
                _footnote.Append('\n');
                break;
            case Destination.Body:
                if (_inTable)
                {
                    _cell.Append('\n');
                }
                else
                {
                    // A body paragraph outside a table first flushes any finished table so it
                    // lands before this paragraph. An empty paragraph is still added, which keeps
                    // blank lines.
                    FlushTable();
                    AddParagraph();
                }
                break;
        }
    }

    private void AddParagraph()
    {
        // \pagebb adds a break unless this is the first paragraph or a break is already the last
        // one; the flag applies to one paragraph only.
        if (_pageBreakBefore && _document.Paragraphs.Count > 0 && !_document.Paragraphs[^1].IsPageBreak)
        {
            _document.Paragraphs.Add(RichParagraph.PageBreak());
        }
        _pageBreakBefore = false;
        // The style number resolves to a name via the stylesheet and
        // ParagraphStyles.FromWordStyle; unknown numbers give "Normal".
        string styleName = _styleNames.TryGetValue(_paragraphStyle, out string? wordStyle)
            ? ParagraphStyles.FromWordStyle(wordStyle)
            : "Normal";
        _paragraph.Format = new ParagraphFormat
        {
            Style = styleName,
            Alignment = _alignment,
            List = _list,
            IndentLeft = _list == ListKind.None ? _indent : Math.Max(0, _indent - 18),
            IndentRight = _indentRight,
            FirstLineIndent = _list == ListKind.None ? Math.Max(-_indent, _firstLine) : 0,
            RightToLeft = _rightToLeft,
            SpaceBefore = _spaceBefore,
            SpaceAfter = _spaceAfter,
            LineSpacing = _lineSpacing,
        };
        _document.Paragraphs.Add(_paragraph);
        _paragraph = new RichParagraph();
    }

    private void EndCell()
    {
        // Cell and row marks count only in body text.
        if (_state.Destination != Destination.Body)
        {
            return;
        }
        _table ??= new TableModel { HeaderRow = false };
        _row ??= new TableRowModel();
        // The cell text is trimmed of spaces and of the newlines that \par adds inside cells.
        _row.Cells.Add(_cell.ToString().Trim('\n', ' '));
        _cell.Clear();
    }

    private void EndRow()
    {
        if (_state.Destination != Destination.Body)
        {
            return;
        }
        if (_row is not null)
        {
            _table ??= new TableModel { HeaderRow = false };
            _table.Rows.Add(_row);
        }
        _row = null;
        // Leaving table mode sends following text to the paragraph until the next \intbl; the
        // table stays open so later rows can join it.
        _inTable = false;
    }

    private void FlushTable()
    {
        if (_table is null || _table.Rows.Count == 0)
        {
            return;
        }
        if (_paragraph.Inlines.Count > 0)
        {
            AddParagraph();
        }
        // The finished table is placed in a paragraph of its own as a single TableObject.
        _table.Normalize();
        RichParagraph wrapper = new();
        wrapper.Inlines.Add(new TableObject(_table));
        _document.Paragraphs.Add(wrapper);
        _table = null;
    }

    private void AddPicture()
    {
        // At least 16 hex digits (8 bytes) and a PNG or JPEG type are needed; with an odd digit
        // count the last digit is ignored.
        if (_pictureType.Length == 0 || _pictureHex.Length < 16)
        {
            return;
        }
        string hex = _pictureHex.ToString();
        byte[] data = new byte[hex.Length / 2];
        for (int index = 0; index < data.Length; index++)
        {
            data[index] = byte.Parse(hex.AsSpan(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        double width = _pictureWidth;
        double height = _pictureHeight;
        // Without \picwgoal and \pichgoal, the size comes from the image data, or 200×150 when it
        // cannot be read, scaled by 0.75, so the fallback becomes 150×112.5.
        if (width <= 0 || height <= 0)
        {
            var size = OpenXmlNames.ImagePixelSize(data) ?? (200, 150);
            width = size.Item1 * 0.75;
            height = size.Item2 * 0.75;
        }
        // The picture is added straight to the current paragraph, without the destination checks
        // AddInline makes.
        _paragraph.Inlines.Add(new ImageObject(data, _pictureType, width, height));
    }

    /// <summary>
    /// Index 0 and out-of-range indexes give no color.
    /// </summary>
    private string? ColorAt(int index) => index <= 0 || index >= _colors.Count ? null : _colors[index];

    /// <summary>
    /// Formatting and destination for one group. All fields are value types, so MemberwiseClone
    /// gives an independent copy for each saved group.
    /// </summary>
    private sealed class State
    {
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public bool DoubleStrike;
        public UnderlineStyle? UnderlineKind;
        public bool Caps;
        public bool SmallCaps;
        public bool Outline;
        public bool Shadow;
        public BaselinePosition Baseline;
        public double FontSize;
        public int Color;
        public int Highlight;
        public int Font = -1;
        public int UnicodeSkip = 1;
        public Destination Destination;

        public State Clone() => (State)MemberwiseClone();
    }

    /// <summary>
    /// Body is the default value, so a new State starts in body text.
    /// </summary>
    private enum Destination
    {
        Body,
        Skip,
        FontTable,
        ColorTable,
        Picture,
        Header,
        Footer,
        Footnote,
        FieldInstruction,
        FieldResult,
        ListText,
        StyleSheet,
    }
}
