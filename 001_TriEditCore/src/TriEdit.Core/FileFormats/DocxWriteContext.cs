/*
 * Builds the parts of a Word package from a RichDocument as raw WordprocessingML trees. Write adds
 * the main part, then the header and footer parts, then the body, styles, numbering and settings,
 * and then the footnotes, bibliography and ink parts when there is something to put in them.
 * Headers and footers are written first because every section element built later points at their
 * relationship ids. Footnotes are collected in a list while the body is built and saved to their
 * own part afterwards. The field _part names the part that new pictures and charts attach to, and
 * section, drawing and footnote numbers come from counters shared by the whole write.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using static TriEdit.Core.FileFormats.OpenXmlNames;

namespace TriEdit.Core.FileFormats;

/// <summary>Writes the part graph of a Word document package: the mirror of <see cref="DocxReadContext"/>.</summary>
internal sealed class DocxWriteContext(WordprocessingDocument package, RichDocument document)
{
    /// <summary>
    /// Namespace for pic:pic inside a drawing; the other namespaces (W, R, A and so on) come from
    /// OpenXmlNames.
    /// </summary>
    private static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>
    /// Supplies the body font for the document defaults and the style formats; its Name is stored
    /// back in the TriEditTheme document variable.
    /// </summary>
    private readonly DocumentTheme _theme = DocumentThemes.Find(document.ThemeName);
    /// <summary>
    /// Footnote elements gathered as Footnote runs are written; the list's count gives the next
    /// footnote id, so it only grows during one Write.
    /// </summary>
    private readonly List<XElement> _footnotes = [];
    private MainDocumentPart _main = null!;
    /// <summary>
    /// The part that new image and chart parts are added under, because a relationship id only
    /// resolves in the part holding the drawing. It is the main part except while HeaderFooter
    /// runs.
    /// </summary>
    private OpenXmlPart _part = null!;
    /// <summary>
    /// Relationship ids from HeaderFooter, null when that part was skipped; every Section call
    /// copies them, so they must be set before any section is built.
    /// </summary>
    private string? _headerId;
    private string? _footerId;
    /// <summary>
    /// Last docPr id handed out; it is pre-incremented, so the first drawing gets 1.
    /// </summary>
    private int _drawingId;
    /// <summary>
    /// Count of sectPr elements built so far; only the first one is not marked continuous.
    /// </summary>
    private int _sections;

    public void Write()
    {
        // Both fields point at the main part until a header or footer switches _part.
        _part = _main = package.AddMainDocumentPart();
        // Header and footer go before the body because Section, called for the body end and for
        // every column block, copies their ids.
        _headerId = HeaderFooter(document.Header, isHeader: true);
        _footerId = HeaderFooter(document.Footer, isHeader: false);
        // The page colour becomes w:background, and the settings below add displayBackgroundShape
        // only when this element was written.
        var background = Hex(document.Page.PageColor) is { } color ? E("background", At("color", color)) : null;
        // ToList builds every block, column sections and footnotes included, before Section(1)
        // below is called. The closing section is therefore counted last and turns continuous
        // whenever column sections came first; a lazy sequence would only be read inside the
        // XElement constructor, after Section(1).
        var blocks = document.Paragraphs.SelectMany(Blocks).ToList();
        Save(_main, Root("document", background, E("body", blocks, Section(1))));
        Save(_main.AddNewPart<StyleDefinitionsPart>(), Styles());
        Save(_main.AddNewPart<NumberingDefinitionsPart>(), Numbering());
        // The theme name is always stored; the style overrides are stored as JSON only when there
        // are any.
        Save(_main.AddNewPart<DocumentSettingsPart>(), Root("settings",
            background is null ? null : E("displayBackgroundShape"),
            E("docVars", DocVar("TriEditTheme", _theme.Name),
                document.StyleOverrides.Count == 0 ? null : DocVar("TriEditStyles", StyleOverridesFormat.Serialize(document.StyleOverrides)))));
        // Ids -1 and 0 hold the separator and the continuation separator, which is why Footnote
        // numbers real notes from 1.
        if (_footnotes.Count > 0)
            Save(_main.AddNewPart<FootnotesPart>(), Root("footnotes", Separator(-1, "separator"), Separator(0, "continuationSeparator"), _footnotes));
        if (document.Sources.Count > 0)
            Save(_main.AddCustomXmlPart(CustomXmlPartType.Bibliography), Sources());
        // Points are written with the invariant culture as "x,y" pairs joined by spaces, so a
        // decimal comma from the current culture cannot mix with the pair separator; (1.5, 2) and
        // (3, 4) give "1.5,2 3,4".
        if (document.Ink.Count > 0)
            Save(_main.AddCustomXmlPart(CustomXmlPartType.CustomXml), new XElement(Ink + "ink", document.Ink.Select(stroke => new XElement(Ink + "stroke",
                new XAttribute("page", stroke.PageIndex),
                new XAttribute("points", string.Join(' ', stroke.Points.Select(point => FormattableString.Invariant($"{point.X},{point.Y}")))),
                new XAttribute("color", stroke.Color), new XAttribute("width", stroke.Thickness), new XAttribute("highlighter", stroke.IsHighlighter)))));
        // A blank or whitespace title leaves the package title property as it is.
        if (!string.IsNullOrWhiteSpace(document.Title))
            package.PackageProperties.Title = document.Title;
    }

    /// <summary>The paper in twips, turned for landscape.</summary>
    internal static (int Width, int Height) PaperTwips(PageSettings page)
    {
        // Letter and Legal are 8.5 by 11 and 8.5 by 14 inches at 1440 twips per inch; A4 and any
        // other size fall to the A4 figures.
        var (width, height) = page.PaperSize switch
        {
            DocumentPaperSize.Letter => (12240, 15840),
            DocumentPaperSize.Legal => (12240, 20160),
            _ => (11906, 16838)
        };
        // Landscape swaps the pair, so A4 landscape gives (16838, 11906).
        return page.Landscape ? (height, width) : (width, height);
    }

    /// <summary>The width between the page margins in twips.</summary>
    internal static int TextTwips(PageSettings page) => PaperTwips(page).Width - Twips(page.Margins.Left + page.Margins.Right);

    /// <summary>
    /// Rounds to the nearest whole twip.
    /// </summary>
    internal static int Twips(double points) => (int)Math.Round(points * DocumentUnits.TwipsPerPoint);

    /// <summary>
    /// Rounds to the nearest whole EMU.
    /// </summary>
    private static long Emu(double points) => (long)Math.Round(points * DocumentUnits.EmusPerPoint);

    /// <summary>
    /// Drops the first character of the normalized colour, the '#' of a value like "#4472C4",
    /// leaving the bare hex WordprocessingML takes; stays null when the colour cannot be
    /// normalized.
    /// </summary>
    private static string? Hex(string? color) => DocumentUnits.NormalizeColor(color)?[1..];

    /// <summary>
    /// LINQ to XML skips null content items, which lets every caller pass optional children as
    /// null.
    /// </summary>
    private static XElement E(string name, params object?[] content) => new(W + name, content);

    private static XAttribute At(string name, object value) => new(W + name, value);

    /// <summary>
    /// A null value gives null, so the property drops out of its parent.
    /// </summary>
    private static XElement? Prop(string name, object? value) => value is null ? null : E(name, At("val", value));

    /// <summary>
    /// Null writes nothing, true writes a bare element, and false writes the element with val 0,
    /// which turns the setting off explicitly.
    /// </summary>
    private static XElement? Toggle(string name, bool? on) => on is null ? null : E(name, on.Value ? null : At("val", 0));

    /// <summary>
    /// Keeps leading and trailing spaces in w:t and w:instrText text.
    /// </summary>
    private static XAttribute Preserve => new(XNamespace.Xml + "space", "preserve");

    private static XElement DocVar(string name, string value) => E("docVar", At("name", name), At("val", value));

    private static XElement Separator(int id, string type) => E("footnote", At("type", type), At("id", id), E("p", E("r", E(type))));

    /// <summary>
    /// Declares every prefix on each part's root, so nested elements from those namespaces are
    /// written with these prefixes rather than generated ones.
    /// </summary>
    private static XElement Root(string name, params object?[] content) => new(W + name,
        new[] { ("w", W), ("r", R), ("wp", Wp), ("a", A), ("pic", Pic), ("c", C), ("wps", Wps), ("v", V), ("o", O) }
            .Select(ns => new XAttribute(XNamespace.Xmlns + ns.Item1, ns.Item2.NamespaceName)), content);

    /// <summary>
    /// FileMode.Create replaces whatever the part stream held.
    /// </summary>
    private static void Save(OpenXmlPart part, XElement root)
    {
        using var stream = part.GetStream(FileMode.Create);
        root.Save(stream);
    }

    private IEnumerable<XElement> Blocks(RichParagraph paragraph)
    {
        // A page-break paragraph writes only the break; any inlines it holds are not written.
        if (paragraph.IsPageBreak)
        {
            yield return E("p", E("r", E("br", At("type", "page"))));
            yield break;
        }
        var runs = new List<XElement>();
        foreach (var inline in paragraph.Inlines)
        {
            // Tables, column blocks, contents and bibliographies become blocks of their own; every
            // other inline becomes runs.
            IEnumerable<XElement>? blocks = inline switch
            {
                TableObject table => [Table(table.Table)],
                ColumnsObject columns => Columns(columns),
                TableOfContentsObject contents => FieldParagraphs($" TOC \\o \"1-{contents.MaxLevel}\" \\h \\z \\u ",
                    document.Headings(contents.MaxLevel).Select(heading => heading.Text)),
                BibliographyObject bibliography => [BibliographyBlock(bibliography)],
                _ => null
            };
            // Blocks are yielded as they appear, while runs are held back and written as one
            // paragraph after the loop, so a paragraph mixing both writes its blocks first.
            if (blocks is null)
                runs.AddRange(Inline(inline));
            else
                foreach (var block in blocks) yield return block;
        }
        // An empty paragraph still writes an empty w:p, keeping blank lines; a paragraph made only
        // of blocks writes none of its own.
        if (runs.Count > 0 || paragraph.Inlines.Count == 0)
            yield return E("p", ParagraphProperties(paragraph.Format), runs);
    }

    /// <summary>
    /// Unknown inline kinds write nothing. A citation shows its source's in-text form, or the bare
    /// tag when no source has that tag; \l 1033 is the language id handed to Word.
    /// </summary>
    private IEnumerable<XElement> Inline(RichInline inline) => inline switch
    {
        TextRun run => [TextRun(run.Text, run.Format)],
        ImageObject image => [E("r", Picture(image))],
        ChartObject chart => [E("r", Chart(chart))],
        ShapeObject shape => [E("r", Shape(shape.Shape))],
        FootnoteObject note => [Footnote(note)],
        CitationObject citation => Field($" CITATION {citation.SourceTag} \\l 1033 ",
            document.Sources.FirstOrDefault(source => source.Tag == citation.SourceTag)?.InTextCitation ?? citation.SourceTag, citation.Format),
        MergeFieldObject field => Field($" MERGEFIELD \"{field.FieldName}\" ", field.PlainText, field.Format),
        _ => []
    };

    /// <summary>
    /// Regex.Split with a captured group keeps tabs and newlines as parts of their own: "a\tb\n"
    /// gives "a", "\t", "b", "\n", "", written as t, tab, t, br, with the empty part dropped.
    /// </summary>
    private static XElement TextRun(string text, CharacterFormat format) => E("r", RunProperties(format),
        Regex.Split(text, "([\t\n])").Select(part => part switch
        {
            "" => null,
            "\t" => E("tab"),
            "\n" => E("br"),
            _ => E("t", Preserve, part)
        }));

    /// <summary>
    /// A complex field: begin, instruction, separate, cached result and end, each run with the same
    /// properties so the result looks like the text around it.
    /// </summary>
    private static IEnumerable<XElement> Field(string instruction, string result, CharacterFormat format) =>
        [.. FieldStart(instruction, format), TextRun(result, format), FieldChar("end", format)];

    private static IEnumerable<XElement> FieldStart(string instruction, CharacterFormat format) =>
        [FieldChar("begin", format), E("r", RunProperties(format), E("instrText", Preserve, instruction)), FieldChar("separate", format)];

    private static XElement FieldChar(string type, CharacterFormat format) => E("r", RunProperties(format), E("fldChar", At("fldCharType", type)));

    /// <summary>A field whose result spans paragraphs, one per line.</summary>
    private static List<XElement> FieldParagraphs(string instruction, IEnumerable<string> lines)
    {
        // DefaultIfEmpty keeps at least one paragraph, so [0] and [^1] exist below; with one line
        // the begin and end markers share a paragraph.
        var paragraphs = lines.DefaultIfEmpty(string.Empty).Select(line => E("p", TextRun(line, CharacterFormat.Empty))).ToList();
        // AddFirst puts the begin, instruction and separate runs ahead of the text; these
        // paragraphs have no pPr that would have to come first.
        paragraphs[0].AddFirst(FieldStart(instruction, CharacterFormat.Empty));
        paragraphs[^1].Add(FieldChar("end", CharacterFormat.Empty));
        return paragraphs;
    }

    /// <summary>
    /// A content control in the Bibliographies gallery holds a Heading 1 paragraph with the
    /// heading, then a BIBLIOGRAPHY field whose cached lines are each source's Reference.
    /// </summary>
    private XElement BibliographyBlock(BibliographyObject bibliography) =>
        E("sdt", E("sdtPr", E("docPartObj", Prop("docPartGallery", "Bibliographies"), E("docPartUnique"))),
            E("sdtContent", E("p", E("pPr", Prop("pStyle", ParagraphStyles.Heading1)), TextRun(bibliography.Heading, CharacterFormat.Empty)),
                FieldParagraphs(" BIBLIOGRAPHY ", document.Sources.Select(source => source.Reference))));

    /// <summary>The text in its own section with that many columns, after a break closing the section before.</summary>
    private IEnumerable<XElement> Columns(ColumnsObject columns)
    {
        // Split always gives at least one line, so the paragraph carrying the column count is
        // always written.
        var lines = columns.Text.Split('\n');
        // A sectPr inside a paragraph closes the section made of the content before it: this empty
        // paragraph ends the earlier text as one column, and the sectPr on the last line makes the
        // lines a section of ColumnCount columns.
        yield return E("p", E("pPr", Section(1)));
        for (var index = 0; index < lines.Length; index++)
            yield return E("p", index == lines.Length - 1 ? E("pPr", Section(columns.ColumnCount)) : null, TextRun(lines[index], CharacterFormat.Empty));
    }

    private XElement Table(TableModel table)
    {
        // Columns share the text width equally, and Max keeps a zero column count from dividing by
        // zero; 9000 twips over 3 columns gives 3000 each.
        var width = TextTwips(document.Page) / Math.Max(1, table.ColumnCount);
        // The table takes an automatic width with half-point borders on every edge; with HeaderRow
        // the first row is flagged in tblLook and marked tblHeader. Each line of a cell becomes
        // its own paragraph.
        return E("tbl",
            E("tblPr", E("tblW", At("w", 0), At("type", "auto")),
                E("tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(side => Border(side, null, 0.5))),
                E("tblLook", At("firstRow", table.HeaderRow ? 1 : 0))),
            E("tblGrid", Enumerable.Range(0, table.ColumnCount).Select(_ => E("gridCol", At("w", width)))),
            table.Rows.Select((row, index) => E("tr", index == 0 && table.HeaderRow ? E("trPr", E("tblHeader")) : null,
                row.Cells.Select(cell => E("tc", E("tcPr", E("tcW", At("w", width), At("type", "dxa"))),
                    cell.Split('\n').Select(line => E("p", TextRun(line, CharacterFormat.Empty))))))));
    }

    /// <summary>
    /// Sz counts eighths of a point: 0.5 pt gives 4 and 1.5 pt gives 12; a null colour is written
    /// as auto.
    /// </summary>
    private static XElement Border(string side, string? color, double width, string style = "single", int space = 0) =>
        E(side, At("val", style), At("sz", (int)Math.Round(width * 8)), At("space", space), At("color", Hex(color) ?? "auto"));

    /// <summary>
    /// Before and after are in twips; line is in 240ths of a line with the auto rule, so 1.15 gives
    /// 276. No element is made when all three are null.
    /// </summary>
    private static XElement? Spacing(double? before, double? after, double? line) =>
        before is null && after is null && line is null ? null : E("spacing",
            before is { } above ? At("before", Twips(above)) : null,
            after is { } below ? At("after", Twips(below)) : null,
            line is { } lines ? At("line", (int)Math.Round(lines * 240)) : null,
            line is null ? null : At("lineRule", "auto"));

    private static XElement? ParagraphProperties(ParagraphFormat format)
    {
        // List paragraphs always hang by one indent step; other paragraphs negate FirstLineIndent,
        // so 18 gives -18, written below as firstLine 18, and -18 gives 18, written as hanging 18.
        var list = format.List != ListKind.None;
        var hanging = list ? ParagraphFormat.ListIndentPerLevel : -format.FirstLineIndent;
        // Normal is left out as the default style; numId 1 and 2 match the bullet and numbered
        // lists that Numbering writes.
        var properties = E("pPr",
            format.Style == ParagraphStyles.Normal ? null : Prop("pStyle", format.Style),
            list ? E("numPr", Prop("ilvl", format.ListLevel), Prop("numId", format.List == ListKind.Bulleted ? 1 : 2)) : null,
            format.Borders is { Any: true } borders
                ? E("pBdr", new[] { ("top", borders.Top), ("left", borders.Left), ("bottom", borders.Bottom), ("right", borders.Right) }
                    .Where(side => side.Item2).Select(side => Border(side.Item1, borders.Color, borders.Width, space: 1)))
                : null,
            Hex(format.Shading) is { } shading ? E("shd", At("val", "clear"), At("color", "auto"), At("fill", shading)) : null,
            format.RightToLeft ? E("bidi") : null,
            Spacing(format.SpaceBefore, format.SpaceAfter, format.LineSpacing),
            format.TextIndent == 0 && format.IndentRight == 0 && hanging == 0 ? null : E("ind",
                At("left", Twips(format.TextIndent)), At("right", Twips(format.IndentRight)),
                hanging > 0 ? At("hanging", Twips(hanging)) : hanging < 0 ? At("firstLine", Twips(-hanging)) : null),
            // Right-to-left paragraphs read "right" as their start, as Word does.
            Prop("jc", (format.Alignment, format.RightToLeft) switch
            {
                (ParagraphAlignment.Center, _) => "center",
                (ParagraphAlignment.Justify, _) => "both",
                (ParagraphAlignment.Right, false) or (ParagraphAlignment.Left, true) => "right",
                _ => null
            }));
        // An empty pPr is dropped, so plain paragraphs write none.
        return properties.HasElements ? properties : null;
    }

    private static XElement? RunProperties(CharacterFormat format)
    {
        // W:highlight takes only named colours: a colour found in HighlightColors is written by
        // name, and any other becomes shading with its hex further down.
        var highlight = DocumentUnits.NormalizeColor(format.Highlight);
        var highlightName = highlight is null ? null : HighlightColors.FirstOrDefault(pair => pair.Value == highlight).Key;
        // The font is set for ascii, hAnsi and cs text alike. Sz counts half points, so 11 pt
        // gives 22 and 10.5 gives 21. Underline false writes "none" to switch an inherited
        // underline off.
        var properties = E("rPr",
            format.FontFamily is { } font ? E("rFonts", At("ascii", font), At("hAnsi", font), At("cs", font)) : null,
            Toggle("b", format.Bold), Toggle("i", format.Italic), Toggle("caps", format.AllCaps), Toggle("smallCaps", format.SmallCaps),
            Toggle("strike", format.Strikethrough), Toggle("dstrike", format.DoubleStrikethrough),
            Toggle("outline", format.Outline), Toggle("shadow", format.Shadow),
            Prop("color", Hex(format.Color)),
            Prop("sz", format.FontSize is { } size ? (int)Math.Round(size * 2) : null),
            Prop("highlight", highlightName),
            Prop("u", format.Underline switch
            {
                true => format.UnderlineStyle switch
                {
                    UnderlineStyle.Double => "double",
                    UnderlineStyle.Thick => "thick",
                    UnderlineStyle.Dotted => "dotted",
                    UnderlineStyle.Dashed => "dash",
                    UnderlineStyle.Wavy => "wave",
                    _ => "single"
                },
                false => "none",
                null => null
            }),
            highlight is not null && highlightName is null ? E("shd", At("val", "clear"), At("color", "auto"), At("fill", highlight[1..])) : null,
            Prop("vertAlign", format.Baseline switch
            {
                BaselinePosition.Superscript => "superscript",
                BaselinePosition.Subscript => "subscript",
                _ => null
            }));
        return properties.HasElements ? properties : null;
    }

    /// <summary>
    /// Document defaults take the theme's body font and the default size. Normal is the default
    /// style and every other style is based on it; only Normal carries the page line spacing.
    /// Heading level N is written as outline level N - 1, so Heading 1 gets 0.
    /// </summary>
    private XElement Styles() => Root("styles",
        E("docDefaults", E("rPrDefault", RunProperties(new CharacterFormat { FontFamily = _theme.BodyFont, FontSize = DocumentUnits.DefaultFontSize }))),
        ParagraphStyles.All.Select(style => E("style", At("type", "paragraph"), At("styleId", style),
            style == ParagraphStyles.Normal ? At("default", 1) : null,
            Prop("name", ParagraphStyles.DisplayName(style)),
            style == ParagraphStyles.Normal ? null : Prop("basedOn", ParagraphStyles.Normal),
            E("qFormat"),
            E("pPr",
                Spacing(ParagraphStyles.SpaceBefore(new ParagraphFormat { Style = style }, document.StyleOverrides),
                    ParagraphStyles.SpaceAfter(new ParagraphFormat { Style = style }, document.StyleOverrides),
                    style == ParagraphStyles.Normal ? document.Page.LineSpacing : null),
                ParagraphStyles.HeadingLevel(style) is > 0 and var level ? Prop("outlineLvl", level - 1) : null),
            RunProperties(ParagraphStyles.BaseFormat(style, _theme, document.StyleOverrides)))));

    /// <summary>Numbering 1 is the bullet list, 2 the numbered list, nine levels each.</summary>
    private static XElement Numbering() => Root("numbering",
        new[] { "bullet", "decimal" }.Select((kind, index) => E("abstractNum", At("abstractNumId", index + 1),
            Enumerable.Range(0, 9).Select(level => E("lvl", At("ilvl", level), Prop("start", 1), Prop("numFmt", kind),
                Prop("lvlText", kind == "bullet" ? "•" : $"%{level + 1}."), Prop("lvlJc", "left"),
                E("pPr", E("ind", At("left", Twips(ParagraphFormat.ListIndentPerLevel * (level + 1))), At("hanging", Twips(ParagraphFormat.ListIndentPerLevel)))))))),
        Enumerable.Range(1, 2).Select(id => E("num", At("numId", id), Prop("abstractNumId", id))));

    private XElement Footnote(FootnoteObject note)
    {
        // Ids start at 1 because -1 and 0 are the separators Write adds.
        var id = _footnotes.Count + 1;
        // The note text opens with a superscript reference mark, and its first line gets a leading
        // space to set it off the mark.
        var mark = E("r", E("rPr", Prop("vertAlign", "superscript")), E("footnoteRef"));
        _footnotes.Add(E("footnote", At("id", id), note.NoteText.Split('\n').Select((line, index) =>
            E("p", index == 0 ? mark : null, TextRun(index == 0 ? " " + line : line, CharacterFormat.Empty)))));
        // The reference in the body keeps the note's character format, made superscript.
        return E("r", RunProperties(note.Format with { Baseline = BaselinePosition.Superscript }), E("footnoteReference", At("id", id)));
    }

    /// <summary>
    /// Every drawing, in body, header or footer, takes the next docPr id; ++ runs before the name
    /// is built, so id 3 is named "Object 3". Sizes are given in EMU.
    /// </summary>
    private XElement Drawing(double width, double height, string description, string uri, XElement data) =>
        E("drawing", new XElement(Wp + "inline",
            new XElement(Wp + "extent", new XAttribute("cx", Emu(width)), new XAttribute("cy", Emu(height))),
            new XElement(Wp + "docPr", new XAttribute("id", ++_drawingId), new XAttribute("name", $"Object {_drawingId}"), new XAttribute("descr", description)),
            new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", uri), data))));

    /// <summary>
    /// Places the graphic at offset 0,0 at the given size, outlined by the named preset geometry.
    /// </summary>
    private static XElement[] Frame(double width, double height, string geometry) =>
    [
        new(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(A + "ext", new XAttribute("cx", Emu(width)), new XAttribute("cy", Emu(height)))),
        new(A + "prstGeom", new XAttribute("prst", geometry), new XElement(A + "avLst"))
    ];

    /// <summary>
    /// A colour that cannot be normalized fills black.
    /// </summary>
    private static XElement Fill(string color) => new(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", Hex(color) ?? "000000")));

    private XElement Picture(ImageObject image)
    {
        // The image part goes under _part, so a header picture is related from the header part,
        // where its r:embed id is looked up.
        var part = _part.AddNewPart<ImagePart>(image.ContentType, null!);
        part.FeedData(new MemoryStream(image.Data));
        return Drawing(image.WidthPoints, image.HeightPoints, image.Description, Pic.NamespaceName, new XElement(Pic + "pic",
            new XElement(Pic + "nvPicPr", new XElement(Pic + "cNvPr", new XAttribute("id", 0), new XAttribute("name", "Picture")), new XElement(Pic + "cNvPicPr")),
            new XElement(Pic + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", _part.GetIdOfPart(part))), new XElement(A + "stretch", new XElement(A + "fillRect"))),
            new XElement(Pic + "spPr", Frame(image.WidthPoints, image.HeightPoints, "rect"))));
    }

    private XElement Chart(ChartObject chart)
    {
        // The chart part hangs off _part as pictures do; the chart title doubles as the drawing
        // description.
        var part = _part.AddNewPart<ChartPart>();
        Save(part, ChartXml.Write(chart.Chart).Root!);
        return Drawing(chart.WidthPoints, chart.HeightPoints, chart.Chart.Title, C.NamespaceName,
            new XElement(C + "chart", new XAttribute(R + "id", _part.GetIdOfPart(part))));
    }

    /// <summary>
    /// The Text kind is flagged as a text box. Each text line becomes a centred paragraph in the
    /// shape's text format, anchored at the middle; empty text writes no text box.
    /// </summary>
    private XElement Shape(ShapeModel shape) => Drawing(shape.Width, shape.Height, shape.Text, Wps.NamespaceName, new XElement(Wps + "wsp",
        new XElement(Wps + "cNvSpPr", shape.Kind == ShapeKind.Text ? new XAttribute("txBox", 1) : null),
        new XElement(Wps + "spPr", Frame(shape.Width, shape.Height, Presentations.PptxWriter.ShapePreset(shape.Kind)),
            Fill(shape.Fill), new XElement(A + "ln", new XAttribute("w", Emu(shape.StrokeThickness)), Fill(shape.Stroke))),
        shape.Text.Length == 0 ? null : new XElement(Wps + "txbx", E("txbxContent",
            shape.Text.Split('\n').Select(line => E("p", E("pPr", Prop("jc", "center")), TextRun(line, shape.TextFormat))))),
        new XElement(Wps + "bodyPr", new XAttribute("anchor", "ctr"))));

    /// <summary>The header or footer part, with the page's watermark in the header; null when there is nothing to show.</summary>
    private string? HeaderFooter(HeaderFooterContent content, bool isHeader)
    {
        // Only the header carries the watermark, so a footer with nothing else is skipped.
        var watermark = isHeader ? document.Page.Watermark : null;
        if (content.Text.Length == 0 && content.Image is null && !content.HasBorder && watermark is null) return null;
        // Switching _part makes pictures in this header or footer attach to its own part; it is
        // switched back before returning.
        _part = isHeader ? _main.AddNewPart<HeaderPart>() : _main.AddNewPart<FooterPart>();
        // The default size and unset bold or italic stay null, so the runs inherit them rather
        // than set them.
        var format = new CharacterFormat
        {
            FontSize = content.FontSize == DocumentUnits.DefaultFontSize ? null : content.FontSize,
            Bold = content.Bold ? true : null,
            Italic = content.Italic ? true : null
        };
        var lead = new List<XElement>();
        // A VML text-path shape centred on the margins behind the text (negative z-index), half
        // opaque and rotated 315 degrees when diagonal; a colour that cannot be normalized falls
        // back to silver.
        if (watermark is not null)
            lead.Add(E("r", E("pict",
                new XElement(V + "shapetype", new XAttribute("id", "_x0000_t136"), new XAttribute("coordsize", "21600,21600"), new XAttribute(O + "spt", 136),
                    new XAttribute("path", "m0,0l21600,0m0,21600l21600,21600e"), new XElement(V + "path", new XAttribute("textpathok", "t")), new XElement(V + "textpath", new XAttribute("on", "t"), new XAttribute("fitshape", "t"))),
                new XElement(V + "shape", new XAttribute("id", "PowerPlusWaterMarkObject"), new XAttribute("type", "#_x0000_t136"),
                new XAttribute("style", "position:absolute;margin-left:0;margin-top:0;width:415pt;height:104pt;z-index:-251657216;mso-position-horizontal:center;mso-position-horizontal-relative:margin;mso-position-vertical:center;mso-position-vertical-relative:margin"
                    + (watermark.Diagonal ? ";rotation:315" : string.Empty)),
                new XAttribute("fillcolor", DocumentUnits.NormalizeColor(watermark.Color) ?? "silver"), new XAttribute("stroked", "f"),
                new XElement(V + "fill", new XAttribute("opacity", ".5")),
                new XElement(V + "textpath", new XAttribute("on", "t"), new XAttribute("style", "font-family:\"Calibri\";font-size:1pt"), new XAttribute("string", watermark.Text))))));
        if (content.Image is { } image)
        {
            var (width, height) = ImageFiles.NaturalSize(image, 144);
            lead.Add(E("r", Picture(new ImageObject(image, content.ImageContentType, width, height))));
            // A tab after the image sets it apart from the text that follows.
            lead.Add(E("r", RunProperties(format), E("tab")));
        }
        // Each line is its own paragraph; the border (below for a header, above for a footer) is
        // repeated on every line, and the watermark and image go only into the first. {PAGE} and
        // {NUMPAGES} become PAGE and NUMPAGES fields, braces cut by [1..^1], cached as "1" until
        // Word updates them.
        var paragraphs = content.Text.Split('\n').Select((line, index) => E("p",
            content.HasBorder ? E("pPr", E("pBdr", Border(isHeader ? "bottom" : "top", null, 0.5, space: 1))) : null,
            index == 0 ? lead : null,
            Regex.Split(line, @"(\{PAGE\}|\{NUMPAGES\})").Select(part => part is "{PAGE}" or "{NUMPAGES}"
                ? Field($" {part[1..^1]} ", "1", format)
                : [TextRun(part, format)])));
        Save(_part, Root(isHeader ? "hdr" : "ftr", paragraphs));
        // The id is read from the main part, which owns the relationship; _part is reset because
        // later body pictures belong to the main part.
        var id = _main.GetIdOfPart(_part);
        _part = _main;
        return id;
    }

    private XElement Section(int columns)
    {
        var page = document.Page;
        // Every section repeats the page size, margins and header and footer references.
        var (width, height) = PaperTwips(page);
        // Header and footer sit 708 twips from the page edge and columns are 720 twips apart. Page
        // borders are measured from the page edge with a space of 24 points; "Dashed" and "Dotted"
        // map to their styles, and any other style becomes single.
        return E("sectPr",
            _headerId is null ? null : E("headerReference", At("type", "default"), new XAttribute(R + "id", _headerId)),
            _footerId is null ? null : E("footerReference", At("type", "default"), new XAttribute(R + "id", _footerId)),
            // Sections after the first go on the same page: they only change the columns.
            _sections++ == 0 ? null : Prop("type", "continuous"),
            E("pgSz", At("w", width), At("h", height), page.Landscape ? At("orient", "landscape") : null),
            E("pgMar", At("top", Twips(page.Margins.Top)), At("right", Twips(page.Margins.Right)), At("bottom", Twips(page.Margins.Bottom)),
                At("left", Twips(page.Margins.Left)), At("header", 708), At("footer", 708), At("gutter", 0)),
            page.Border is { } border
                ? E("pgBorders", At("offsetFrom", "page"), new[] { "top", "left", "bottom", "right" }.Select(side =>
                    Border(side, border.Color, border.Weight, border.Style switch { "Dashed" => "dashed", "Dotted" => "dotted", _ => "single" }, 24)))
                : null,
            E("cols", At("num", columns), At("space", 720)));
    }

    /// <summary>The bibliography sources as Word keeps them; authors are "Last, First" names split at semicolons.</summary>
    private XElement Sources()
    {
        // Local helper for elements in the bibliography namespace.
        static XElement B(string name, params object?[] content) => new(Bibliography + name, content);
        // Every source is written as a Book under the APA style. Authors split at semicolons, then
        // at the first comma: "Doe, Jane; Smith" gives a person with Last Doe and First Jane, and
        // one with Last Smith only. A blank author writes no Author element.
        return B("Sources", new XAttribute(XNamespace.Xmlns + "b", Bibliography.NamespaceName), new XAttribute("StyleName", "APA"),
            document.Sources.Select(source => B("Source", B("Tag", source.Tag), B("SourceType", "Book"),
                string.IsNullOrWhiteSpace(source.Author) ? null : B("Author", B("Author", B("NameList",
                    source.Author.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(name => name.Split(',', 2, StringSplitOptions.TrimEntries))
                        .Select(name => B("Person", B("Last", name[0]), name.Length > 1 ? B("First", name[1]) : null))))),
                B("Title", source.Title), B("Year", source.Year), B("Publisher", source.Publisher), B("URL", source.Url))));
    }
}
