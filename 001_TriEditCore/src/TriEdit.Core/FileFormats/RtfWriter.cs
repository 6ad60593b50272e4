/*
 * Turns a RichDocument into one RTF string. The paragraphs, the header and footer and the style
 * sheet are rendered first, and while they are rendered each font name and colour they use is
 * added to _fonts and _colors through Index. The font and colour tables are written only after
 * that, ahead of the rest, so the numbers in \f, \cf and \highlight match the table positions.
 * Page size and margins go in as document controls just before the header and body.
 */
using System.Text;
using System.Text.RegularExpressions;
using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Writes a <see cref="RichDocument"/> as ASCII RTF in the form <see cref="RtfReader"/> reads: text outside
/// ASCII goes out as \uN escapes. Objects RTF does not carry are written as their text.
/// </summary>
internal sealed class RtfWriter(RichDocument document)
{
    /// <summary>
    /// Font 0 is the theme's body font, which \deff0 makes the default; further fonts are appended
    /// in order of first use.
    /// </summary>
    private readonly List<string> _fonts = [DocumentThemes.Default.BodyFont];
    /// <summary>
    /// Colours as #RRGGBB text in order of first use; the written table starts with an empty entry,
    /// so colour N here is RTF colour N+1.
    /// </summary>
    private readonly List<string> _colors = [];

    public string Write()
    {
        // The body has to be built before the tables, because building it is what fills _fonts and
        // _colors.
        var body = new StringBuilder();
        foreach (var paragraph in document.Paragraphs)
            body.Append(Paragraph(paragraph)).Append("\r\n");
        var header = HeaderFooter("header", document.Header) + HeaderFooter("footer", document.Footer);
        // A style's position in ParagraphStyles.All is its \s number, the same number Paragraph
        // writes; its controls come from Controls, so style fonts and colours join the tables too.
        var styles = string.Concat(ParagraphStyles.All.Select((style, index) =>
            $@"{{\s{index}{Controls(ParagraphStyles.BaseFormat(style, DocumentThemes.Find(document.ThemeName), document.StyleOverrides))} {ParagraphStyles.DisplayName(style)};}}"));
        var page = document.Page;
        var (width, height) = DocxWriteContext.PaperTwips(page);
        var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0\uc1");
        rtf.Append(@"{\fonttbl").AppendJoin(string.Empty, _fonts.Select((font, index) => $@"{{\f{index} {Escape(font)};}}")).Append('}');
        // The hex pairs after the '#' give the channels, e.g. "#FF8000" → \red255\green128\blue0.
        rtf.Append(@"{\colortbl;").AppendJoin(string.Empty, _colors.Select(color =>
            $@"\red{Convert.ToInt32(color[1..3], 16)}\green{Convert.ToInt32(color[3..5], 16)}\blue{Convert.ToInt32(color[5..7], 16)};")).Append('}');
        rtf.Append(@"{\stylesheet").Append(styles).Append('}');
        rtf.Append($@"\paperw{width}\paperh{height}\margl{Twips(page.Margins.Left)}\margr{Twips(page.Margins.Right)}")
            .Append($@"\margt{Twips(page.Margins.Top)}\margb{Twips(page.Margins.Bottom)}").Append(page.Landscape ? @"\landscape" : string.Empty);
        return rtf.Append(header).Append("\r\n").Append(body).Append('}').ToString();
    }

    private static int Twips(double points) => DocxWriteContext.Twips(points);

    private string Paragraph(RichParagraph paragraph)
    {
        // A page break goes out as a bare \page with no \pard or \par of its own.
        if (paragraph.IsPageBreak) return @"\page";
        var format = paragraph.Format;
        var list = format.List != ListKind.None;
        var rtf = new StringBuilder(@"\pard");
        // Style index 0 and a style missing from the list (-1) write no \s.
        if (ParagraphStyles.All.ToList().IndexOf(format.Style) is > 0 and var style) rtf.Append(@"\s").Append(style);
        rtf.Append(format.List switch
        {
            ListKind.Bulleted => @"{\*\pn\pnlvlblt\pnindent360{\pntxtb\bullet}}",
            ListKind.Numbered => @"{\*\pn\pnlvlbody\pndec\pnstart1\pnindent360{\pntxta.}}",
            _ => string.Empty
        });
        rtf.Append(format.Alignment switch
        {
            ParagraphAlignment.Center => @"\qc",
            ParagraphAlignment.Right => @"\qr",
            ParagraphAlignment.Justify => @"\qj",
            _ => string.Empty
        });
        if (format.RightToLeft) rtf.Append(@"\rtlpar");
        if (format.TextIndent != 0) rtf.Append(@"\li").Append(Twips(format.TextIndent));
        if (format.IndentRight != 0) rtf.Append(@"\ri").Append(Twips(format.IndentRight));
        // List paragraphs get a negative first-line indent of one list level, a hanging indent for
        // the \pn bullet or number; other paragraphs get their own first-line indent.
        if (list || format.FirstLineIndent != 0) rtf.Append(@"\fi").Append(list ? -Twips(ParagraphFormat.ListIndentPerLevel) : Twips(format.FirstLineIndent));
        if (format.SpaceBefore is { } before) rtf.Append(@"\sb").Append(Twips(before));
        if (format.SpaceAfter is { } after) rtf.Append(@"\sa").Append(Twips(after));
        // \slmult1 makes \sl a multiple of single spacing counted in 240ths, e.g. 1.5 → \sl360.
        if (format.LineSpacing is { } line) rtf.Append(@"\sl").Append((int)Math.Round(line * 240)).Append(@"\slmult1");
        // The space ends the last control word, so the first letter of the text is not read as
        // part of it.
        rtf.Append(' ');
        // A footnote writes a superscript \chftn mark plus a footnote group whose line breaks
        // become paragraphs; a citation writes the in-text citation of the source with the same
        // tag, or nothing when no source matches.
        foreach (var inline in paragraph.Inlines)
            rtf.Append(inline switch
            {
                TextRun run => Run(run.Text, run.Format),
                TableObject table => Table(table.Table),
                ImageObject image => Picture(image),
                FootnoteObject note => $@"{{\super\chftn}}{{\footnote\pard\plain{{\super\chftn}} {Escape(note.NoteText).Replace(@"\line ", @"\par ")}}}",
                MergeFieldObject field => $@"{{\field{{\*\fldinst MERGEFIELD {Escape(field.FieldName)}}}{{\fldrslt {Escape(field.PlainText)}}}}}",
                CitationObject citation => Run(document.Sources.FirstOrDefault(source => source.Tag == citation.SourceTag)?.InTextCitation ?? string.Empty, citation.Format),
                _ => Escape(inline.PlainText)
            });
        return rtf.Append(@"\par").ToString();
    }

    private string Run(string text, CharacterFormat format)
    {
        var controls = Controls(format);
        // With no controls the text goes out bare; otherwise it is grouped so its formatting ends
        // at the closing brace.
        return controls.Length == 0 ? Escape(text) : $"{{{controls} {Escape(text)}}}";
    }

    private string Controls(CharacterFormat format)
    {
        var controls = new StringBuilder();
        if (format.FontFamily is { } font) controls.Append(@"\f").Append(Index(_fonts, font));
        // \fs counts half-points, e.g. 10.5 pt → \fs21.
        if (format.FontSize is { } size) controls.Append(@"\fs").Append((int)Math.Round(size * 2));
        foreach (var (on, word) in new[]
        {
            (format.Bold, "b"), (format.Italic, "i"), (format.Strikethrough, "strike"), (format.DoubleStrikethrough, "striked1"),
            (format.AllCaps, "caps"), (format.SmallCaps, "scaps"), (format.Outline, "outl"), (format.Shadow, "shad")
        })
        {
            // Only true writes a control; false and null both write nothing.
            if (on == true) controls.Append('\\').Append(word);
        }
        if (format.Underline == true)
            controls.Append(format.UnderlineStyle switch
            {
                UnderlineStyle.Double => @"\uldb",
                UnderlineStyle.Thick => @"\ulth",
                UnderlineStyle.Dotted => @"\uld",
                UnderlineStyle.Dashed => @"\uldash",
                UnderlineStyle.Wavy => @"\ulwave",
                _ => @"\ul"
            });
        controls.Append(format.Baseline switch
        {
            BaselinePosition.Superscript => @"\super",
            BaselinePosition.Subscript => @"\sub",
            _ => string.Empty
        });
        // The normalized value is both the table key and the text Write later parses as #RRGGBB;
        // the +1 skips the empty first entry.
        if (DocumentUnits.NormalizeColor(format.Color) is { } color) controls.Append(@"\cf").Append(Index(_colors, color) + 1);
        if (DocumentUnits.NormalizeColor(format.Highlight) is { } highlight) controls.Append(@"\highlight").Append(Index(_colors, highlight) + 1);
        return controls.ToString();
    }

    private static int Index(List<string> table, string value)
    {
        // A linear search: a first use appends, so each value appears once and keeps its first
        // index.
        if (!table.Contains(value)) table.Add(value);
        return table.IndexOf(value);
    }

    private static string Escape(string text)
    {
        var rtf = new StringBuilder();
        foreach (var character in text)
            rtf.Append(character switch
            {
                '\\' or '{' or '}' => "\\" + character,
                '\t' => @"\tab ",
                '\n' => @"\line ",
                < ' ' => string.Empty,
                > '~' => $@"\u{(short)character}?",
                _ => character.ToString()
            });
        return rtf.ToString();
    }

    private string Table(TableModel table)
    {
        var rtf = new StringBuilder();
        // Columns share the text width equally; Math.Max keeps a table with no columns from
        // dividing by zero.
        var width = DocxWriteContext.TextTwips(document.Page) / Math.Max(1, table.ColumnCount);
        foreach (var row in table.Rows)
        {
            rtf.Append(@"\trowd\trgaph108");
            for (var column = 1; column <= row.Cells.Count; column++)
                rtf.Append(@"\clbrdrt\brdrs\clbrdrl\brdrs\clbrdrb\brdrs\clbrdrr\brdrs\cellx").Append(column * width);
            foreach (var cell in row.Cells)
                rtf.Append(@"\pard\intbl ").Append(Escape(cell).Replace(@"\line ", @"\par ")).Append(@"\cell ");
            rtf.Append(@"\row ");
        }
        // The closing \pard takes the text that follows out of the table.
        return rtf.Append(@"\pard ").ToString();
    }

    private static string Picture(ImageObject image)
    {
        // Only PNG and JPEG have a blip type here; any other picture is left out.
        var kind = image.ContentType switch { "image/png" => "pngblip", "image/jpeg" => "jpegblip", _ => null };
        if (kind is null) return string.Empty;
        // An unreadable size falls back to 1 × 1 pixels; the displayed size comes from \picwgoal
        // and \pichgoal.
        var (pixelWidth, pixelHeight) = ImageFiles.PixelSize(image.Data) ?? (1, 1);
        return $@"{{\pict\{kind}\picw{pixelWidth}\pich{pixelHeight}\picwgoal{Twips(image.WidthPoints)}\pichgoal{Twips(image.HeightPoints)} {Convert.ToHexString(image.Data)}}}";
    }

    /// <summary>The header or footer group with its text; {PAGE} and {NUMPAGES} become fields.</summary>
    private string HeaderFooter(string destination, HeaderFooterContent content)
    {
        // Empty text writes no group at all.
        if (content.Text.Length == 0) return string.Empty;
        var format = new CharacterFormat
        {
            FontSize = content.FontSize,
            Bold = content.Bold ? true : null,
            Italic = content.Italic ? true : null
        };
        var rtf = new StringBuilder($@"{{\{destination}\pard\plain ");
        // The capturing group makes Regex.Split keep the tokens: "Page {PAGE}\nDraft" → "Page ",
        // "{PAGE}", "", "\n", "Draft". A field's instruction is the token without braces, and its
        // result reads 1 until a reader updates it.
        foreach (var part in Regex.Split(content.Text, @"(\{PAGE\}|\{NUMPAGES\}|\n)"))
            rtf.Append(part switch
            {
                "\n" => @"\par ",
                "{PAGE}" or "{NUMPAGES}" => $@"{{\field{{\*\fldinst {part[1..^1]}}}{{\fldrslt 1}}}}",
                _ => Run(part, format)
            });
        return rtf.Append(@"\par}").ToString();
    }
}
