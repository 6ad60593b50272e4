/*
 * Turns the in-memory presentation model into a .pptx package using the Open XML SDK. The SDK only
 * creates the parts and their relationships; the XML inside each part is built by hand with LINQ
 * to XML. Write creates parts in dependency order: one shared theme, one layout per name in
 * SlideLayouts.All, the master that lists those layouts, a notes master when any slide has notes,
 * then each slide with its notes, images and charts. It finishes with presentation.xml, which
 * points at all of these by relationship id. Shape ids on each slide are counted from 2 in element
 * order, and TimingXml reuses those same ids to aim animations at shapes. Geometry arrives in
 * points and goes through ToEmu before it enters the XML.
 */
using System.IO;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;

namespace TriEdit.Core.Presentations;

/// <summary>
/// Holds no state between calls, and every helper takes what it needs as arguments, so each Write
/// builds a package from scratch.
/// </summary>
public static class PptxWriter
{
    /// <summary>
    /// Points-to-EMU factor taken from DocumentUnits. ToEmu uses it for conversion, and outlines
    /// and table borders use it directly as their width, which gives a one-point line.
    /// </summary>
    private const long Emu = DocumentUnits.EmusPerPoint;

    /// <summary>
    /// Builds the whole package in memory first, then writes the bytes in one call, replacing any
    /// file already at path.
    /// </summary>
    public static void Save(PresentationDocument presentation, string path) => File.WriteAllBytes(path, Write(presentation));

    /// <summary>
    /// Creates the package over a MemoryStream and returns its bytes. Parts that refer to other
    /// parts are written only after their targets exist, because relationship ids come from
    /// GetIdOfPart.
    /// </summary>
    public static byte[] Write(PresentationDocument presentation)
    {
        using var stream = new MemoryStream();
        // The package is disposed at the end of this inner block, which commits its parts to the
        // stream. stream.ToArray must therefore run after the block closes, or the returned bytes
        // would be incomplete.
        using (var document = DocumentFormat.OpenXml.Packaging.PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
        {
            document.PackageProperties.Title = presentation.Title;
            document.PackageProperties.Creator = "TriEdit";
            // Created and Modified read the clock separately, so they can differ by a few ticks.
            document.PackageProperties.Created = DateTime.UtcNow;
            document.PackageProperties.Modified = DateTime.UtcNow;
            var theme = presentation.Theme;
            var presentationPart = document.AddPresentationPart();
            var masterPart = presentationPart.AddNewPart<SlideMasterPart>();
            var themePart = masterPart.AddNewPart<ThemePart>();
            // The part is named after the theme, while ThemeXml puts the plain theme name on the
            // colour and font schemes.
            WriteXml(themePart, ThemeXml(theme, "TriEdit " + theme.Name));
            // Adding the existing theme part, rather than a new one, makes the presentation and
            // the master share a single theme file.
            presentationPart.AddPart(themePart);
            double width = presentation.SlideWidth, height = presentation.SlideHeight;
            // Ordinal keys mean a slide's Layout must match a layout name exactly, including case,
            // to be found.
            var layoutParts = new Dictionary<string, SlideLayoutPart>(StringComparer.Ordinal);
            var layoutIds = new List<XElement>();
            // Layout ids count upward from one above the master id written into sldMasterIdLst, so
            // the first layout gets 2147483649, the next 2147483650, and so on.
            long layoutId = 2_147_483_649;
            foreach (var layoutName in SlideLayouts.All)
            {
                var layoutPart = masterPart.AddNewPart<SlideLayoutPart>();
                // Gives each layout a relationship back to the master it belongs to.
                layoutPart.AddPart(masterPart);
                WriteXml(layoutPart, LayoutXml(layoutName, width, height));
                layoutParts[layoutName] = layoutPart;
                layoutIds.Add(new XElement(OpenXmlNames.P + "sldLayoutId", new XAttribute("id", layoutId++), new XAttribute(OpenXmlNames.R + "id", masterPart.GetIdOfPart(layoutPart))));
            }

            // The master is written after the loop because its sldLayoutIdLst needs the
            // relationship ids created while the layouts were added.
            WriteXml(masterPart, MasterXml(theme, width, height, layoutIds));
            NotesMasterPart? notesMaster = null;
            // A notes master and its own theme are created only when at least one slide has notes
            // that are not blank. With no notes anywhere, the package has no notes master and
            // presentation.xml omits notesMasterIdLst.
            if (presentation.Slides.Any(slide => !string.IsNullOrWhiteSpace(slide.Notes)))
            {
                notesMaster = presentationPart.AddNewPart<NotesMasterPart>();
                var notesTheme = notesMaster.AddNewPart<ThemePart>();
                WriteXml(notesTheme, ThemeXml(theme, "Notes"));
                WriteXml(notesMaster, NotesMasterXml());
            }

            var slideIds = new List<XElement>();
            // Slide ids start at 256 and go up by one per slide in model order. Hidden slides
            // still take an id.
            int slideId = 256;
            foreach (var slide in presentation.Slides)
            {
                var slidePart = presentationPart.AddNewPart<SlidePart>();
                // A slide whose layout name is unknown is linked to the "Title and Content" layout
                // instead.
                slidePart.AddPart(layoutParts.TryGetValue(slide.Layout, out var layoutPart) ? layoutPart : layoutParts["Title and Content"]);
                // SlideXml receives slidePart because pictures and charts add child parts to it
                // while the XML is built. Their relationship ids therefore exist before the slide
                // XML refers to them.
                WriteXml(slidePart, SlideXml(slide, slidePart, theme));
                // Both checks are needed here. notesMaster is non-null whenever any slide has
                // notes, but this particular slide may still have none.
                if (notesMaster is not null && !string.IsNullOrWhiteSpace(slide.Notes))
                {
                    var notesPart = slidePart.AddNewPart<NotesSlidePart>();
                    notesPart.AddPart(notesMaster);
                    // The notes part links both to the notes master and back to its own slide.
                    notesPart.AddPart(slidePart);
                    WriteXml(notesPart, NotesXml(slide.Notes!));
                }

                // The model's slide order becomes the package's slide order, because sldIdLst is
                // filled in this loop.
                slideIds.Add(new XElement(OpenXmlNames.P + "sldId", new XAttribute("id", slideId++), new XAttribute(OpenXmlNames.R + "id", presentationPart.GetIdOfPart(slidePart))));
            }

            // Children are added in the order the presentation schema requires. Null entries add
            // nothing in LINQ to XML, which is how the notes master list and an empty slide list
            // are left out.
            var presentationXml = new XElement(OpenXmlNames.P + "presentation",
                Namespaces(),
                new XAttribute("saveSubsetFonts", "1"),
                new XElement(OpenXmlNames.P + "sldMasterIdLst", new XElement(OpenXmlNames.P + "sldMasterId", new XAttribute("id", 2_147_483_648L), new XAttribute(OpenXmlNames.R + "id", presentationPart.GetIdOfPart(masterPart)))),
                notesMaster is null ? null : new XElement(OpenXmlNames.P + "notesMasterIdLst", new XElement(OpenXmlNames.P + "notesMasterId", new XAttribute(OpenXmlNames.R + "id", presentationPart.GetIdOfPart(notesMaster)))),
                slideIds.Count == 0 ? null : new XElement(OpenXmlNames.P + "sldIdLst", slideIds),
                new XElement(OpenXmlNames.P + "sldSz", new XAttribute("cx", ToEmu(width)), new XAttribute("cy", ToEmu(height))),
                new XElement(OpenXmlNames.P + "notesSz", new XAttribute("cx", 6_858_000), new XAttribute("cy", 9_144_000)),
                new XElement(OpenXmlNames.P + "defaultTextStyle", Level(1, theme.BodyFont, 1800, theme.TextColor)));
            // Written last because it needs the relationship ids of the master, the notes master
            // and every slide.
            WriteXml(presentationPart, new XDocument(presentationXml));
            WriteXml(presentationPart.AddNewPart<PresentationPropertiesPart>(), new XDocument(new XElement(OpenXmlNames.P + "presentationPr", Namespaces())));
            // Fixed view settings: the normal-view pane sizes and the grid spacing do not depend
            // on the model.
            WriteXml(presentationPart.AddNewPart<ViewPropertiesPart>(), new XDocument(new XElement(OpenXmlNames.P + "viewPr", Namespaces(), new XElement(OpenXmlNames.P + "normalViewPr", new XElement(OpenXmlNames.P + "restoredLeft", new XAttribute("sz", 15_620)), new XElement(OpenXmlNames.P + "restoredTop", new XAttribute("sz", 94_660))), new XElement(OpenXmlNames.P + "gridSpacing", new XAttribute("cx", 76_200), new XAttribute("cy", 76_200)))));
            // The table style list only names a default style id and defines no styles itself.
            WriteXml(presentationPart.AddNewPart<TableStylesPart>(), new XDocument(new XElement(OpenXmlNames.A + "tblStyleLst", new XAttribute(XNamespace.Xmlns + "a", OpenXmlNames.A.NamespaceName), new XAttribute("def", "{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}"))));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Returns fresh namespace declarations for the a, r and p prefixes, which every root element
    /// that uses them spreads into its content.
    /// </summary>
    private static object[] Namespaces() => [
        new XAttribute(XNamespace.Xmlns + "a", OpenXmlNames.A.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "r", OpenXmlNames.R.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "p", OpenXmlNames.P.NamespaceName)];

    /// <summary>
    /// Rounds to the nearest whole EMU. Math.Round's default rounds exact halves to the even
    /// neighbour.
    /// </summary>
    private static long ToEmu(double points) => (long)Math.Round(points * Emu);

    /// <summary>
    /// Normalises the colour through DocumentUnits. If that yields null, fallback is used instead.
    /// The '#' is stripped because srgbClr values are bare hex.
    /// </summary>
    private static string Hex(string? color, string fallback) => (DocumentUnits.NormalizeColor(color) ?? fallback).TrimStart('#');

    /// <summary>
    /// FileMode.Create replaces anything already in the part before the document is saved into it.
    /// </summary>
    private static void WriteXml(OpenXmlPart part, XDocument xml)
    {
        using Stream stream = part.GetStream(FileMode.Create, FileAccess.Write);
        xml.Save(stream);
    }

    /// <summary>
    /// Builds a theme whose colour scheme follows the presentation theme and whose fonts are its
    /// heading and body fonts. Line, fill and effect styles are fixed. Write calls it twice: once
    /// for the slide theme and once for the notes theme.
    /// </summary>
    internal static XDocument ThemeXml(PresentationTheme theme, string name)
    {
        // Only the Latin typeface is set; the East Asian and complex-script entries get empty
        // typefaces.
        XElement Font(string tag, string typeface) => new(OpenXmlNames.A + tag,
            new XElement(OpenXmlNames.A + "latin", new XAttribute("typeface", typeface)),
            new XElement(OpenXmlNames.A + "ea", new XAttribute("typeface", "")),
            new XElement(OpenXmlNames.A + "cs", new XAttribute("typeface", "")));
        // phClr is the placeholder colour, which takes the colour of whatever uses the style.
        XElement Solid(string scheme) => new(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "schemeClr", new XAttribute("val", scheme)));
        // Builds a flat-capped, single, centred solid line of the given width. It is used three
        // times with increasing widths for the three line styles.
        XElement Line(int width) => new(OpenXmlNames.A + "ln", new XAttribute("w", width), new XAttribute("cap", "flat"), new XAttribute("cmpd", "sng"), new XAttribute("algn", "ctr"),
            Solid("phClr"), new XElement(OpenXmlNames.A + "prstDash", new XAttribute("val", "solid")), new XElement(OpenXmlNames.A + "miter", new XAttribute("lim", 800_000)));

        var text = theme.TextColor;
        var background = theme.Background;
        // Six accents are always written. The first is the theme's own accent and the other five
        // are fixed.
        string[] accents = [theme.Accent, "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47"];
        // dk1 and lt1 are chosen by background brightness. On a light background dk1 is the theme
        // text colour and lt1 is the background. On a dark background they become plain black and
        // white, and the theme's own colours are not placed in the scheme.
        return new XDocument(new XElement(OpenXmlNames.A + "theme",
            new XAttribute(XNamespace.Xmlns + "a", OpenXmlNames.A.NamespaceName),
            new XAttribute("name", name),
            new XElement(OpenXmlNames.A + "themeElements",
                new XElement(OpenXmlNames.A + "clrScheme",
                    new XAttribute("name", theme.Name),
                    SchemeColor("dk1", IsDark(background) ? "#000000" : text),
                    SchemeColor("lt1", IsDark(background) ? "#FFFFFF" : background),
                    SchemeColor("dk2", "#44546A"), SchemeColor("lt2", "#E7E6E6"),
                    accents.Select((accent, index) => SchemeColor("accent" + (index + 1), accent)),
                    SchemeColor("hlink", "#0563C1"), SchemeColor("folHlink", "#954F72")),
                new XElement(OpenXmlNames.A + "fontScheme", new XAttribute("name", theme.Name), Font("majorFont", theme.HeadingFont), Font("minorFont", theme.BodyFont)),
                new XElement(OpenXmlNames.A + "fmtScheme",
                    new XAttribute("name", "Office"),
                    new XElement(OpenXmlNames.A + "fillStyleLst", Solid("phClr"), Solid("phClr"), Solid("phClr")),
                    new XElement(OpenXmlNames.A + "lnStyleLst", Line(6_350), Line(12_700), Line(19_050)),
                    new XElement(OpenXmlNames.A + "effectStyleLst", new XElement(OpenXmlNames.A + "effectStyle", new XElement(OpenXmlNames.A + "effectLst")), new XElement(OpenXmlNames.A + "effectStyle", new XElement(OpenXmlNames.A + "effectLst")), new XElement(OpenXmlNames.A + "effectStyle", new XElement(OpenXmlNames.A + "effectLst"))),
                    new XElement(OpenXmlNames.A + "bgFillStyleLst", Solid("phClr"), Solid("phClr"), Solid("phClr")))),
            new XElement(OpenXmlNames.A + "objectDefaults"),
            new XElement(OpenXmlNames.A + "extraClrSchemeLst")));
    }

    /// <summary>
    /// Perceived brightness from weighted RGB on a 0–255 scale, counted as dark below 128. For
    /// example, #404040 gives 64 (dark) and #C0C0C0 gives 192 (light). A colour that normalises to
    /// null is treated as white, so it counts as light.
    /// </summary>
    private static bool IsDark(string color)
    {
        var hex = Hex(color, "#FFFFFF");
        int r = Convert.ToInt32(hex.Substring(0, 2), 16), g = Convert.ToInt32(hex.Substring(2, 2), 16), b = Convert.ToInt32(hex.Substring(4, 2), 16);
        return 0.299 * r + 0.587 * g + 0.114 * b < 128;
    }

    /// <summary>
    /// Builds one list level's paragraph defaults. Each level indents 457200 EMU more than the one
    /// above it. Bulleted levels add 228600 to that and hang the bullet back by the same amount, so
    /// level 2 gets marL 685800 with indent -228600. size is in hundredths of a point, so 1800 is
    /// 18 pt.
    /// </summary>
    private static XElement Level(int level, string font, int size, string color, bool bullet = false) => new(OpenXmlNames.A + $"lvl{level}pPr",
        new XAttribute("marL", bullet ? 228_600 + (level - 1) * 457_200 : (level - 1) * 457_200), new XAttribute("indent", bullet ? -228_600 : 0), new XAttribute("algn", "l"),
        new XElement(OpenXmlNames.A + "spcBef", new XElement(OpenXmlNames.A + "spcPts", new XAttribute("val", bullet ? 1000 : 0))),
        bullet ? new XElement(OpenXmlNames.A + "buFont", new XAttribute("typeface", "Arial")) : null,
        bullet ? new XElement(OpenXmlNames.A + "buChar", new XAttribute("char", "•")) : new XElement(OpenXmlNames.A + "buNone"),
        new XElement(OpenXmlNames.A + "defRPr", new XAttribute("sz", size), new XAttribute("kern", 1200),
            new XElement(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", Hex(color, "#262626")))),
            new XElement(OpenXmlNames.A + "latin", new XAttribute("typeface", font))));

    /// <summary>
    /// The master takes its title and body boxes from the "Title and Content" placeholders, and
    /// these first two elements are used as title and body in that order. The body style is five
    /// bulleted levels shrinking by 4 pt each, from 28 pt down to a 14 pt floor, so level 5 is
    /// clamped from 12 pt to 14 pt.
    /// </summary>
    private static XDocument MasterXml(PresentationTheme theme, double width, double height, List<XElement> layoutIds)
    {
        var elements = SlideLayouts.Placeholders("Title and Content", width, height);
        var title = elements[0];
        var body = elements[1];
        return new XDocument(new XElement(OpenXmlNames.P + "sldMaster", Namespaces(),
            new XElement(OpenXmlNames.P + "cSld",
                new XElement(OpenXmlNames.P + "bg", new XElement(OpenXmlNames.P + "bgPr", new XElement(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", Hex(theme.Background, "#FFFFFF")))), new XElement(OpenXmlNames.A + "effectLst"))),
                new XElement(OpenXmlNames.P + "spTree", GroupHeader(),
                    PlaceholderShape(2, "Title Placeholder 1", "title", null, title, SlideTextAnchor.Middle),
                    PlaceholderShape(3, "Text Placeholder 2", "body", 1, body, SlideTextAnchor.Top))),
            new XElement(OpenXmlNames.P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"), new XAttribute("tx2", "dk2"), new XAttribute("accent1", "accent1"), new XAttribute("accent2", "accent2"), new XAttribute("accent3", "accent3"), new XAttribute("accent4", "accent4"), new XAttribute("accent5", "accent5"), new XAttribute("accent6", "accent6"), new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink")),
            new XElement(OpenXmlNames.P + "sldLayoutIdLst", layoutIds),
            new XElement(OpenXmlNames.P + "txStyles", new XElement(OpenXmlNames.P + "titleStyle", Level(1, theme.HeadingFont, 4400, theme.TitleColor)),
                new XElement(OpenXmlNames.P + "bodyStyle", Enumerable.Range(1, 5).Select(level => Level(level, theme.BodyFont, Math.Max(1400, 2800 - (level - 1) * 400), theme.TextColor, true))),
                new XElement(OpenXmlNames.P + "otherStyle", Level(1, theme.BodyFont, 1800, theme.TextColor)))));
    }

    /// <summary>
    /// Gives the shape tree's root group id 1, which is why shape ids on masters, layouts and
    /// slides start at 2.
    /// </summary>
    private static XElement GroupProperties() => new(OpenXmlNames.P + "nvGrpSpPr",
        new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
        new XElement(OpenXmlNames.P + "cNvGrpSpPr"), new XElement(OpenXmlNames.P + "nvPr"));

    /// <summary>
    /// Zero offset and extent on both the group and its child space, the fixed header every spTree
    /// here begins with.
    /// </summary>
    private static XElement[] GroupHeader() => [GroupProperties(), new XElement(OpenXmlNames.P + "grpSpPr", new XElement(OpenXmlNames.A + "xfrm", new XElement(OpenXmlNames.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)), new XElement(OpenXmlNames.A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(OpenXmlNames.A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0))))];

    /// <summary>
    /// A placeholder with no type or idx omits that attribute. The empty paragraph with only
    /// endParaRPr gives the text body the at least one a:p it requires.
    /// </summary>
    private static XElement PlaceholderShape(int id, string name, string? type, int? index, SlideElement bounds, SlideTextAnchor anchor) => new(OpenXmlNames.P + "sp",
        new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)), new XElement(OpenXmlNames.P + "cNvSpPr", new XElement(OpenXmlNames.A + "spLocks", new XAttribute("noGrp", 1))), new XElement(OpenXmlNames.P + "nvPr", new XElement(OpenXmlNames.P + "ph", type is null ? null : new XAttribute("type", type), index is null ? null : new XAttribute("idx", index)))),
        new XElement(OpenXmlNames.P + "spPr", Transform(bounds)),
        new XElement(OpenXmlNames.P + "txBody", new XElement(OpenXmlNames.A + "bodyPr", new XAttribute("anchor", AnchorValue(anchor))), new XElement(OpenXmlNames.A + "lstStyle"), new XElement(OpenXmlNames.A + "p", new XElement(OpenXmlNames.A + "endParaRPr", new XAttribute("lang", "en-US")))));

    /// <summary>
    /// Maps a layout name to its layout type and display name. Any name not listed becomes "obj" /
    /// "Title and Content", the same fallback Write uses for unknown slide layouts.
    /// </summary>
    private static XDocument LayoutXml(string layout, double width, double height)
    {
        var (type, name) = layout switch
        {
            "Title Slide" => ("title", "Title Slide"),
            "Section Header" => ("secHead", "Section Header"),
            "Two Content" => ("twoObj", "Two Content"),
            "Title Only" => ("titleOnly", "Title Only"),
            "Blank" => ("blank", "Blank"),
            _ => ("obj", "Title and Content"),
        };
        var shapes = new List<XElement>();
        // Ids start at 2 because the group header takes id 1. bodyIndex hands out idx values 1, 2
        // and so on to subtitle and body placeholders in order.
        int id = 2, bodyIndex = 1;
        foreach (var element in SlideLayouts.Placeholders(layout, width, height))
        {
            // The same numbering rule runs in TextShape. A slide whose placeholders appear in the
            // same order as the layout's therefore gets matching idx values and inherits that
            // layout's positions.
            var (placeholder, index) = PlaceholderType(element.Placeholder, ref bodyIndex);
            shapes.Add(PlaceholderShape(id, $"{element.Placeholder} {id - 1}", placeholder, index, element, element.Anchor));
            id++;
        }
        return new XDocument(new XElement(OpenXmlNames.P + "sldLayout", Namespaces(),
            new XAttribute("type", type), new XAttribute("preserve", 1),
            new XElement(OpenXmlNames.P + "cSld", new XAttribute("name", name), new XElement(OpenXmlNames.P + "spTree", GroupHeader(), shapes)),
            new XElement(OpenXmlNames.P + "clrMapOvr", new XElement(OpenXmlNames.A + "masterClrMapping"))));
    }

    /// <summary>
    /// Subtitle and body placeholders consume the next idx, and titles take none. For example, a
    /// layout with title, body, body yields no idx, then 1, then 2. Any other kind gets neither a
    /// type nor an idx.
    /// </summary>
    private static (string? Placeholder, int? Index) PlaceholderType(PlaceholderKind kind, ref int bodyIndex) => kind switch
    {
        PlaceholderKind.CenteredTitle => ("ctrTitle", null),
        PlaceholderKind.Title => ("title", null),
        PlaceholderKind.Subtitle => ("subTitle", bodyIndex++),
        PlaceholderKind.Body => (null, bodyIndex++),
        _ => (null, null),
    };

    /// <summary>
    /// Top is the default for any anchor not listed.
    /// </summary>
    private static string AnchorValue(SlideTextAnchor anchor) => anchor switch
    {
        SlideTextAnchor.Middle => "ctr",
        SlideTextAnchor.Bottom => "b",
        _ => "t",
    };

    /// <summary>
    /// Rotation is in degrees and stored as 60000ths of a degree, so 45 becomes 2700000. Rotations
    /// within 0.01 of zero are left out. Width and height are held to at least one point so an
    /// extent never collapses to zero.
    /// </summary>
    private static XElement Transform(SlideElement element) => new(OpenXmlNames.A + "xfrm",
        Math.Abs(element.Rotation) > 0.01 ? new XAttribute("rot", (long)Math.Round(element.Rotation * 60000)) : null,
        new XElement(OpenXmlNames.A + "off", new XAttribute("x", ToEmu(element.X)), new XAttribute("y", ToEmu(element.Y))),
        new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", ToEmu(Math.Max(1, element.Width))), new XAttribute("cy", ToEmu(Math.Max(1, element.Height)))));

    private static XElement PresetGeometry(string preset) => new(OpenXmlNames.A + "prstGeom", new XAttribute("prst", preset), new XElement(OpenXmlNames.A + "avLst"));

    /// <summary>
    /// Falls back to black when the colour does not normalise.
    /// </summary>
    private static XElement SolidFill(string color) => new(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", Hex(color, "#000000"))));

    /// <summary>
    /// Converts one slide's elements into shapes in model order, which also sets the z-order. The
    /// id map built here is handed to TimingXml so animations can target shapes by the same ids.
    /// </summary>
    private static XDocument SlideXml(Slide slide, SlidePart slidePart, PresentationTheme theme)
    {
        var shapes = new List<XElement>();
        // Keys compare by reference, so two elements with equal values still get separate ids.
        var ids = new Dictionary<SlideElement, int>(ReferenceEqualityComparer.Instance);
        int id = 2, bodyIndex = 1;
        foreach (var element in slide.Elements)
        {
            // The id is recorded before the type switch, and id advances even when no shape is
            // produced. Every element keeps an id equal to 2 plus its position.
            ids[element] = id;
            XElement? shape = element switch
            {
                SlideTextElement text => TextShape(text, id, ref bodyIndex),
                SlidePictureElement picture => PictureShape(picture, id, slidePart),
                SlideShapeElement drawing => DrawingShape(drawing, id),
                SlideTableElement table => TableFrame(table, id, theme),
                SlideChartElement chart => ChartFrame(chart, id, slidePart),
                _ => null,
            };
            if (shape is not null) shapes.Add(shape);
            id++;
        }
        // Children follow the slide schema order: background inside cSld, then the colour map
        // override, transition and timing. Null transition or timing simply leaves that element
        // out.
        return new XDocument(new XElement(OpenXmlNames.P + "sld", Namespaces(),
            slide.Hidden ? new XAttribute("show", 0) : null,
            new XElement(OpenXmlNames.P + "cSld",
                slide.Background is null ? null : new XElement(OpenXmlNames.P + "bg", new XElement(OpenXmlNames.P + "bgPr", SolidFill(slide.Background), new XElement(OpenXmlNames.A + "effectLst"))),
                new XElement(OpenXmlNames.P + "spTree", GroupHeader(), shapes)),
            new XElement(OpenXmlNames.P + "clrMapOvr", new XElement(OpenXmlNames.A + "masterClrMapping")),
            TransitionXml(slide.Transition),
            TimingXml(slide, ids)));
    }

    /// <summary>
    /// Builds a text box or text placeholder. A placeholder carries its type and idx and a grouping
    /// lock; a plain box is flagged as txBox.
    /// </summary>
    private static XElement TextShape(SlideTextElement text, int id, ref int bodyIndex)
    {
        // Placeholder numbering is consumed only for Subtitle and Body kinds, as PlaceholderType
        // decides. Plain text boxes leave bodyIndex unchanged.
        var isPlaceholder = text.Placeholder != PlaceholderKind.None;
        var (placeholder, index) = PlaceholderType(text.Placeholder, ref bodyIndex);
        return new XElement(OpenXmlNames.P + "sp",
            new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", string.IsNullOrEmpty(text.Name) ? (isPlaceholder ? $"{text.Placeholder} {id - 1}" : $"TextBox {id - 1}") : text.Name)),
                isPlaceholder ? new XElement(OpenXmlNames.P + "cNvSpPr", new XElement(OpenXmlNames.A + "spLocks", new XAttribute("noGrp", 1))) : new XElement(OpenXmlNames.P + "cNvSpPr", new XAttribute("txBox", 1)),
                new XElement(OpenXmlNames.P + "nvPr", isPlaceholder ? new XElement(OpenXmlNames.P + "ph", placeholder == null ? null : new XAttribute("type", placeholder), index.HasValue ? new XAttribute("idx", index) : null) : null)),
            new XElement(OpenXmlNames.P + "spPr", Transform(text), PresetGeometry("rect"),
                text.Fill is null ? isPlaceholder ? null : new XElement(OpenXmlNames.A + "noFill") : SolidFill(text.Fill),
                text.Outline is null ? null : new XElement(OpenXmlNames.A + "ln", new XAttribute("w", Emu), SolidFill(text.Outline))),
            TextBody(text.Paragraphs, text.Anchor, wrap: true, defaultSize: null));
    }

    /// <summary>
    /// Wraps paragraphs in a text body with normAutofit, which lets the text shrink to fit.
    /// defaultSize and defaultColor apply only to runs that lack their own. center turns
    /// left-aligned paragraphs into centred ones.
    /// </summary>
    private static XElement TextBody(IReadOnlyList<RichParagraph> paragraphs, SlideTextAnchor anchor, bool wrap, double? defaultSize, string? defaultColor = null, bool center = false)
    {
        var body = new XElement(OpenXmlNames.P + "txBody",
            new XElement(OpenXmlNames.A + "bodyPr", new XAttribute("wrap", wrap ? "square" : "none"), new XAttribute("rtlCol", 0), new XAttribute("anchor", AnchorValue(anchor)), new XElement(OpenXmlNames.A + "normAutofit")),
            new XElement(OpenXmlNames.A + "lstStyle"));
        // An empty list becomes one empty paragraph, because a text body must contain at least one
        // a:p.
        IReadOnlyList<RichParagraph> settable = paragraphs.Count == 0 ? [new RichParagraph()] : paragraphs;
        int number = 0;
        foreach (var paragraph in settable) body.Add(Paragraph(paragraph, defaultSize, defaultColor, center, ref number));
        return body;
    }

    private static XElement Paragraph(RichParagraph paragraph, double? defaultSize, string? defaultColor, bool center, ref int number)
    {
        var format = paragraph.Format;
        // Levels are clamped to 0–8, the range the lvl attribute accepts, so a level of 12 is
        // written as 8.
        int level = Math.Clamp(format.ListLevel, 0, 8);
        var paragraphProperties = new XElement(OpenXmlNames.A + "pPr");
        // List paragraphs hang the marker 342900 EMU left of the text. Level 0 gets marL 342900
        // and level 1 gets 800100.
        if (format.List != ListKind.None) paragraphProperties.Add(new XAttribute("marL", 342_900 + level * 457_200), new XAttribute("indent", -342_900));
        if (level > 0) paragraphProperties.Add(new XAttribute("lvl", level));
        // Only a Left alignment is overridden when centring; right and justified text keep their
        // alignment.
        var alignment = center && format.Alignment == ParagraphAlignment.Left ? ParagraphAlignment.Center : format.Alignment;
        paragraphProperties.Add(new XAttribute("algn", alignment switch { ParagraphAlignment.Center => "ctr", ParagraphAlignment.Right => "r", ParagraphAlignment.Justify => "just", _ => "l" }));
        // Line spacing is a multiple stored in thousandths of a percent, so 1.15 becomes 115000.
        // Spacing before and after is in points stored as hundredths, so 6 becomes 600.
        if (format.LineSpacing is { } line) paragraphProperties.Add(new XElement(OpenXmlNames.A + "lnSpc", new XElement(OpenXmlNames.A + "spcPct", new XAttribute("val", (int)Math.Round(line * 100_000)))));
        if (format.SpaceBefore is { } before) paragraphProperties.Add(new XElement(OpenXmlNames.A + "spcBef", new XElement(OpenXmlNames.A + "spcPts", new XAttribute("val", (int)Math.Round(before * 100)))));
        if (format.SpaceAfter is { } after) paragraphProperties.Add(new XElement(OpenXmlNames.A + "spcAft", new XElement(OpenXmlNames.A + "spcPts", new XAttribute("val", (int)Math.Round(after * 100)))));
        switch (format.List)
        {
            case ListKind.Bulleted:
                // Bullets alternate by level: even levels use a round bullet and odd levels a
                // dash.
                paragraphProperties.Add(new XElement(OpenXmlNames.A + "buFont", new XAttribute("typeface", "Arial")), new XElement(OpenXmlNames.A + "buChar", new XAttribute("char", level % 2 == 0 ? "•" : "–")));
                break;
            case ListKind.Numbered:
                // Numbered items use automatic arabic numbering with a period, in the major Latin
                // theme font.
                paragraphProperties.Add(new XElement(OpenXmlNames.A + "buFont", new XAttribute("typeface", "+mj-lt")), new XElement(OpenXmlNames.A + "buAutoNum", new XAttribute("type", "arabicPeriod")));
                break;
            default:
                paragraphProperties.Add(new XElement(OpenXmlNames.A + "buNone"));
                break;
        }
        var p = new XElement(OpenXmlNames.A + "p", paragraphProperties);
        CharacterFormat? last = null;
        // Only TextRun inlines are written; other inline kinds are skipped. Runs with empty text
        // are dropped because they would add nothing visible.
        foreach (var run in paragraph.Inlines.OfType<TextRun>())
        {
            if (run.Text.Length == 0) continue;
            p.Add(new XElement(OpenXmlNames.A + "r", RunProperties(run.Format, defaultSize, defaultColor, "rPr"), new XElement(OpenXmlNames.A + "t", run.Text)));
            last = run.Format;
        }
        // The paragraph end takes the format of the last written run. An empty line typed after
        // that text therefore keeps its size and colour; a paragraph with no runs uses the empty
        // format.
        p.Add(RunProperties(last ?? CharacterFormat.Empty, defaultSize, defaultColor, "endParaRPr"));
        return p;
    }

    /// <summary>
    /// Builds run properties under the given element name, which is rPr for runs and endParaRPr for
    /// paragraph ends. The run's own size wins over the default, and size is written in hundredths
    /// of a point, so 10.5 pt becomes 1050.
    /// </summary>
    private static XElement RunProperties(CharacterFormat format, double? defaultSize, string? defaultColor, string name)
    {
        var attributes = new XElement(OpenXmlNames.A + name, new XAttribute("lang", "en-US"));
        if (format.FontSize is { } size) attributes.Add(new XAttribute("sz", (int)Math.Round(size * 100)));
        else if (defaultSize is { } fallbackSize) attributes.Add(new XAttribute("sz", (int)Math.Round(fallbackSize * 100)));
        // Bold and italic write an explicit 0 when false, which can override an inherited setting.
        // Underline and strikethrough are written only when true.
        if (format.Bold is { } bold) attributes.Add(new XAttribute("b", bold ? 1 : 0));
        if (format.Italic is { } italic) attributes.Add(new XAttribute("i", italic ? 1 : 0));
        if (format.Underline is true) attributes.Add(new XAttribute("u", "sng"));
        if (format.Strikethrough is true) attributes.Add(new XAttribute("strike", "sngStrike"));
        // Baseline offsets are in thousandths of a percent: superscript raises the text 30% and
        // subscript lowers it 25%.
        if (format.Baseline == BaselinePosition.Superscript) attributes.Add(new XAttribute("baseline", 30_000));
        if (format.Baseline == BaselinePosition.Subscript) attributes.Add(new XAttribute("baseline", -25_000));
        // dirty="0" is emitted before the child elements below, since attributes must come before
        // children.
        attributes.Add(new XAttribute("dirty", 0));
        // The run's colour wins; the default colour applies only when the run has none. With
        // neither, no fill is written and the colour is inherited.
        var color = format.Color ?? defaultColor;
        if (color is not null) attributes.Add(SolidFill(color));
        if (format.Highlight is not null) attributes.Add(new XElement(OpenXmlNames.A + "highlight", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", Hex(format.Highlight, "#FFFF00")))));
        if (format.FontFamily is not null) attributes.Add(new XElement(OpenXmlNames.A + "latin", new XAttribute("typeface", format.FontFamily)));
        return attributes;
    }

    /// <summary>
    /// Embeds the picture bytes as an image part of this slide and points the picture's blip at it
    /// by relationship id.
    /// </summary>
    private static XElement PictureShape(SlidePictureElement picture, int id, SlidePart slidePart)
    {
        // JPEG, GIF and BMP content types get their own part types; anything else, including an
        // unknown type, is stored as a PNG part.
        var imageType = picture.ContentType switch
        {
            "image/jpeg" => ImagePartType.Jpeg,
            "image/gif" => ImagePartType.Gif,
            "image/bmp" => ImagePartType.Bmp,
            _ => ImagePartType.Png,
        };
        var imagePart = slidePart.AddImagePart(imageType);
        using (var image = new MemoryStream(picture.Data)) imagePart.FeedData(image);
        // The image is stretched to fill the frame, and the aspect-ratio lock applies to later
        // edits in the presentation application.
        return new XElement(OpenXmlNames.P + "pic",
            new XElement(OpenXmlNames.P + "nvPicPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Picture {id - 1}"), new XAttribute("descr", picture.Description)), new XElement(OpenXmlNames.P + "cNvPicPr", new XElement(OpenXmlNames.A + "picLocks", new XAttribute("noChangeAspect", 1))), new XElement(OpenXmlNames.P + "nvPr")),
            new XElement(OpenXmlNames.P + "blipFill", new XElement(OpenXmlNames.A + "blip", new XAttribute(OpenXmlNames.R + "embed", slidePart.GetIdOfPart(imagePart))), new XElement(OpenXmlNames.A + "stretch", new XElement(OpenXmlNames.A + "fillRect"))),
            new XElement(OpenXmlNames.P + "spPr", Transform(picture), PresetGeometry("rect")));
    }

    /// <summary>
    /// Maps shape kinds to DrawingML preset geometry names, with a plain rectangle for any kind not
    /// listed.
    /// </summary>
    internal static string ShapePreset(ShapeKind kind) => kind switch
    {
        ShapeKind.RoundedRectangle => "roundRect",
        ShapeKind.Ellipse => "ellipse",
        ShapeKind.Triangle => "triangle",
        ShapeKind.Arrow => "rightArrow",
        ShapeKind.Line => "line",
        ShapeKind.Star => "star5",
        _ => "rect",
    };

    /// <summary>
    /// Builds a drawn shape with optional centred text, 18 pt unless a run sets its own size.
    /// </summary>
    private static XElement DrawingShape(SlideShapeElement drawing, int id)
    {
        var shape = drawing.Shape;
        var isLine = shape.Kind == ShapeKind.Line;
        // Each line of the shape's text becomes its own centred paragraph with the shape's text
        // format. Empty text yields no paragraphs, and TextBody then writes a single empty one.
        var paragraphs = shape.Text.Length == 0
            ? new List<RichParagraph>()
            : DocumentText.SplitLines(shape.Text).Select(text => RichParagraph.FromText(text, shape.TextFormat, new ParagraphFormat { Alignment = ParagraphAlignment.Center })).ToList();
        // A line has no fill, and its stroke uses the shape's Fill colour instead of Stroke. Other
        // shapes are filled with Fill and outlined with Stroke at StrokeThickness points.
        return new XElement(OpenXmlNames.P + "sp",
            new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"{shape.Kind} {id - 1}")), new XElement(OpenXmlNames.P + "cNvSpPr"), new XElement(OpenXmlNames.P + "nvPr")),
            new XElement(OpenXmlNames.P + "spPr", Transform(drawing), PresetGeometry(ShapePreset(shape.Kind)), isLine ? new XElement(OpenXmlNames.A + "noFill") : SolidFill(shape.Fill), new XElement(OpenXmlNames.A + "ln", new XAttribute("w", ToEmu(shape.StrokeThickness)), SolidFill(isLine ? shape.Fill : shape.Stroke))),
            TextBody(paragraphs, SlideTextAnchor.Middle, wrap: true, defaultSize: 18, shape.TextColor, center: true));
    }

    /// <summary>
    /// Renders the table as a DrawingML table inside a graphic frame, with equal column widths and
    /// equal row heights.
    /// </summary>
    private static XElement TableFrame(SlideTableElement element, int id, PresentationTheme theme)
    {
        var table = element.Table;
        // Normalize is called before ColumnCount and Rows are read, so the sizes below follow its
        // result.
        table.Normalize();
        // At least one column is assumed so the division cannot be by zero. Rows get the same
        // guard.
        int columnCount = Math.Max(1, table.ColumnCount);
        // Each column gets an equal share of the frame, for example 600 pt across 3 columns gives
        // 200 pt each. Each share is rounded to whole EMU separately, so their sum can differ
        // slightly from the frame width.
        long columnWidth = ToEmu(element.Width / columnCount), rowHeight = ToEmu(element.Height / Math.Max(1, table.Rows.Count));
        var accent = Hex(theme.Accent, "#4472C4");
        var drawingTable = new XElement(OpenXmlNames.A + "tbl",
            new XElement(OpenXmlNames.A + "tblPr", new XAttribute("firstRow", table.HeaderRow ? 1 : 0), new XAttribute("bandRow", 1)),
            new XElement(OpenXmlNames.A + "tblGrid", Enumerable.Range(0, columnCount).Select(_ => new XElement(OpenXmlNames.A + "gridCol", new XAttribute("w", columnWidth)))));
        // Every cell gets one-point white borders on all four sides.
        XElement Border(string side) => new(OpenXmlNames.A + side, new XAttribute("w", Emu), new XElement(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", "FFFFFF"))));
        for (int r = 0; r < table.Rows.Count; r++)
        {
            bool header = table.HeaderRow && r == 0;
            // The header row uses the theme accent. Body rows alternate two fixed tints, with the
            // first row below the header, or row 0 when there is no header, taking the lighter
            // one.
            var fill = header ? accent : (r % 2 == (table.HeaderRow ? 1 : 0) ? "E9EBF5" : "CFD5EA");
            var row = new XElement(OpenXmlNames.A + "tr", new XAttribute("h", rowHeight));
            // Each cell's text is split into lines, one paragraph per line, at 16 pt. Header text
            // is bold and white; body text is black.
            foreach (var cell in table.Rows[r].Cells)
            {
                row.Add(new XElement(OpenXmlNames.A + "tc",
                    new XElement(OpenXmlNames.A + "txBody", new XElement(OpenXmlNames.A + "bodyPr"), new XElement(OpenXmlNames.A + "lstStyle"),
                        DocumentText.SplitLines(cell).Select(line => new XElement(OpenXmlNames.A + "p", new XElement(OpenXmlNames.A + "r", new XElement(OpenXmlNames.A + "rPr", new XAttribute("lang", "en-US"), new XAttribute("sz", 1600), header ? new XAttribute("b", 1) : null, new XAttribute("dirty", 0), SolidFill(header ? "#FFFFFF" : "#000000")), new XElement(OpenXmlNames.A + "t", line))))),
                    new XElement(OpenXmlNames.A + "tcPr", Border("lnL"), Border("lnR"), Border("lnT"), Border("lnB"), new XElement(OpenXmlNames.A + "solidFill", new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", fill))))));
            }
            drawingTable.Add(row);
        }
        // Tables are placed with the frame's exact size. Unlike Transform, no rotation is written
        // and no one-point minimum is applied.
        return new XElement(OpenXmlNames.P + "graphicFrame",
            new XElement(OpenXmlNames.P + "nvGraphicFramePr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Table {id - 1}")), new XElement(OpenXmlNames.P + "cNvGraphicFramePr", new XElement(OpenXmlNames.A + "graphicFrameLocks", new XAttribute("noGrp", 1))), new XElement(OpenXmlNames.P + "nvPr")),
            new XElement(OpenXmlNames.P + "xfrm", new XElement(OpenXmlNames.A + "off", new XAttribute("x", ToEmu(element.X)), new XAttribute("y", ToEmu(element.Y))), new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", ToEmu(element.Width)), new XAttribute("cy", ToEmu(element.Height)))),
            new XElement(OpenXmlNames.A + "graphic", new XElement(OpenXmlNames.A + "graphicData", new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"), drawingTable)));
    }

    /// <summary>
    /// Serialises the chart model into a new chart part owned by this slide, then references that
    /// part from a graphic frame by relationship id.
    /// </summary>
    private static XElement ChartFrame(SlideChartElement element, int id, SlidePart slidePart)
    {
        var chartPart = slidePart.AddNewPart<DocumentFormat.OpenXml.Packaging.ChartPart>();
        using (Stream stream = chartPart.GetStream(FileMode.Create, FileAccess.Write)) ChartXml.Write(element.Chart).Save(stream);
        return new XElement(OpenXmlNames.P + "graphicFrame",
            new XElement(OpenXmlNames.P + "nvGraphicFramePr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Chart {id - 1}")), new XElement(OpenXmlNames.P + "cNvGraphicFramePr"), new XElement(OpenXmlNames.P + "nvPr")),
            new XElement(OpenXmlNames.P + "xfrm", new XElement(OpenXmlNames.A + "off", new XAttribute("x", ToEmu(element.X)), new XAttribute("y", ToEmu(element.Y))), new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", ToEmu(element.Width)), new XAttribute("cy", ToEmu(element.Height)))),
            new XElement(OpenXmlNames.A + "graphic", new XElement(OpenXmlNames.A + "graphicData", new XAttribute("uri", OpenXmlNames.C.NamespaceName), new XElement(OpenXmlNames.C + "chart", new XAttribute(XNamespace.Xmlns + "c", OpenXmlNames.C.NamespaceName), new XAttribute(OpenXmlNames.R + "id", slidePart.GetIdOfPart(chartPart))))));
    }

    /// <summary>
    /// A fixed notes master: the background refers to the theme's bg1 colour and there is one body
    /// placeholder at set coordinates. It shares the slide colour mapping.
    /// </summary>
    private static XDocument NotesMasterXml() => new(new XElement(OpenXmlNames.P + "notesMaster", Namespaces(),
        new XElement(OpenXmlNames.P + "cSld", new XElement(OpenXmlNames.P + "bg", new XElement(OpenXmlNames.P + "bgRef", new XAttribute("idx", 1001), new XElement(OpenXmlNames.A + "schemeClr", new XAttribute("val", "bg1")))), new XElement(OpenXmlNames.P + "spTree", GroupHeader(),
            new XElement(OpenXmlNames.P + "sp", new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", 2), new XAttribute("name", "Notes Placeholder 1")), new XElement(OpenXmlNames.P + "cNvSpPr", new XElement(OpenXmlNames.A + "spLocks", new XAttribute("noGrp", 1))), new XElement(OpenXmlNames.P + "nvPr", new XElement(OpenXmlNames.P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))), new XElement(OpenXmlNames.P + "spPr", new XElement(OpenXmlNames.A + "xfrm", new XElement(OpenXmlNames.A + "off", new XAttribute("x", 685_800), new XAttribute("y", 4_400_550)), new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", 5_486_400), new XAttribute("cy", 3_600_450))), PresetGeometry("rect")), new XElement(OpenXmlNames.P + "txBody", new XElement(OpenXmlNames.A + "bodyPr"), new XElement(OpenXmlNames.A + "lstStyle"), new XElement(OpenXmlNames.A + "p"))))),
        new XElement(OpenXmlNames.P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"), new XAttribute("tx2", "dk2"), new XAttribute("accent1", "accent1"), new XAttribute("accent2", "accent2"), new XAttribute("accent3", "accent3"), new XAttribute("accent4", "accent4"), new XAttribute("accent5", "accent5"), new XAttribute("accent6", "accent6"), new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink"))));

    /// <summary>
    /// Builds a notes page with a slide image placeholder and a body placeholder. Each line of the
    /// notes text becomes one paragraph.
    /// </summary>
    private static XDocument NotesXml(string notes) => new(new XElement(OpenXmlNames.P + "notes", Namespaces(),
        new XElement(OpenXmlNames.P + "cSld", new XElement(OpenXmlNames.P + "spTree", GroupHeader(),
            new XElement(OpenXmlNames.P + "sp", new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", 2), new XAttribute("name", "Slide Image Placeholder 1")), new XElement(OpenXmlNames.P + "cNvSpPr", new XElement(OpenXmlNames.A + "spLocks", new XAttribute("noGrp", 1), new XAttribute("noRot", 1), new XAttribute("noChangeAspect", 1))), new XElement(OpenXmlNames.P + "nvPr", new XElement(OpenXmlNames.P + "ph", new XAttribute("type", "sldImg")))), new XElement(OpenXmlNames.P + "spPr")),
            new XElement(OpenXmlNames.P + "sp", new XElement(OpenXmlNames.P + "nvSpPr", new XElement(OpenXmlNames.P + "cNvPr", new XAttribute("id", 3), new XAttribute("name", "Notes Placeholder 2")), new XElement(OpenXmlNames.P + "cNvSpPr", new XElement(OpenXmlNames.A + "spLocks", new XAttribute("noGrp", 1))), new XElement(OpenXmlNames.P + "nvPr", new XElement(OpenXmlNames.P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))), new XElement(OpenXmlNames.P + "spPr"), new XElement(OpenXmlNames.P + "txBody", new XElement(OpenXmlNames.A + "bodyPr"), new XElement(OpenXmlNames.A + "lstStyle"), DocumentText.SplitLines(notes).Select(line => new XElement(OpenXmlNames.A + "p", new XElement(OpenXmlNames.A + "r", new XElement(OpenXmlNames.A + "rPr", new XAttribute("lang", "en-US"), new XAttribute("dirty", 0)), new XElement(OpenXmlNames.A + "t", line)))))))),
        new XElement(OpenXmlNames.P + "clrMapOvr", new XElement(OpenXmlNames.A + "masterClrMapping"))));

    private static XElement? TransitionXml(SlideTransition transition)
    {
        // No transition element is written for None, and SlideXml then leaves the slide without
        // one.
        if (transition.Effect == TransitionEffect.None) return null;
        // Duration is mapped to three speed buckets: below 0.6 s is fast, below 0.9 s is medium,
        // otherwise slow. So 0.5 s is fast, 0.7 s medium and 1.0 s slow.
        var speed = transition.DurationSeconds < 0.6 ? "fast" : transition.DurationSeconds < 0.9 ? "med" : "slow";
        // Each effect has a fixed direction, and any effect not listed, including Fade, is written
        // as a fade.
        XElement effect = transition.Effect switch
        {
            TransitionEffect.Push => new XElement(OpenXmlNames.P + "push", new XAttribute("dir", "u")),
            TransitionEffect.Wipe => new XElement(OpenXmlNames.P + "wipe", new XAttribute("dir", "r")),
            TransitionEffect.Split => new XElement(OpenXmlNames.P + "split", new XAttribute("orient", "vert"), new XAttribute("dir", "out")),
            TransitionEffect.Cover => new XElement(OpenXmlNames.P + "cover", new XAttribute("dir", "l")),
            TransitionEffect.Zoom => new XElement(OpenXmlNames.P + "zoom"),
            _ => new XElement(OpenXmlNames.P + "fade"),
        };
        return new XElement(OpenXmlNames.P + "transition", new XAttribute("spd", speed), effect);
    }

    /// <summary>
    /// Preset id and subtype for each entrance effect. Any effect not listed, including Fade, uses
    /// the last pair.
    /// </summary>
    private static (int Preset, int Subtype) AnimationPreset(AnimationEffect effect) => effect switch { AnimationEffect.Appear => (1, 0), AnimationEffect.FlyIn => (2, 4), AnimationEffect.Zoom => (53, 16), AnimationEffect.Wipe => (22, 8), _ => (10, 0) };

    /// <summary>
    /// Builds the click-driven main sequence for the slide's entrance animations, or returns null
    /// when none are set. Elements sharing an Order value animate together on one click, and the
    /// groups play in ascending Order.
    /// </summary>
    private static XElement? TimingXml(Slide slide, Dictionary<SlideElement, int> ids)
    {
        // The ids map holds every element of the slide, so this keeps each element whose animation
        // effect is not None, sorted by Order.
        var animated = slide.Elements.Where(element => element.Animation is { Effect: not AnimationEffect.None } && ids.ContainsKey(element)).OrderBy(element => element.Animation!.Order).ToList();
        if (animated.Count == 0) return null;
        int nodeId = 3;
        // shapeId and duration are shared state read by Behavior and Anim. They must be set for
        // the current element before either helper is called for it.
        int shapeId = 0, duration = 0;
        // A duration of 1 ms marks the instant visibility change, which also gets an explicit
        // zero-delay start. Each call also takes the next node id.
        XElement Behavior(int dur, string? attribute = null, bool additive = false) => new(OpenXmlNames.P + "cBhvr", additive ? new XAttribute("additive", "base") : null,
            new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", nodeId++), new XAttribute("dur", dur), new XAttribute("fill", "hold"), dur == 1 ? new XElement(OpenXmlNames.P + "stCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("delay", 0))) : null),
            TargetShape(shapeId),
            attribute is null ? null : new XElement(OpenXmlNames.P + "attrNameLst", new XElement(OpenXmlNames.P + "attrName", attribute)));
        // Animates one property linearly from from to to over the whole duration, using the
        // presentation application's formula syntax for the values.
        XElement Anim(string attribute, string from, string to) => new(OpenXmlNames.P + "anim", new XAttribute("calcmode", "lin"), new XAttribute("valueType", "num"), Behavior(duration, attribute, true),
            new XElement(OpenXmlNames.P + "tavLst", new XElement(OpenXmlNames.P + "tav", new XAttribute("tm", 0), new XElement(OpenXmlNames.P + "val", new XElement(OpenXmlNames.P + "strVal", new XAttribute("val", from)))), new XElement(OpenXmlNames.P + "tav", new XAttribute("tm", 100_000), new XElement(OpenXmlNames.P + "val", new XElement(OpenXmlNames.P + "strVal", new XAttribute("val", to))))));
        var sequence = new List<XElement>();
        // GroupBy keeps the sorted order of first appearance, so groups come out by ascending
        // Order.
        foreach (var group in animated.GroupBy(element => element.Animation!.Order))
        {
            var paragraphs = new List<XElement>();
            foreach (var element in group)
            {
                var animation = element.Animation!;
                // Set before any Behavior or Anim call for this element, since both read these
                // shared values.
                shapeId = ids[element];
                // Seconds become milliseconds with a floor of 1, so 0.5 s gives 500 and 0 gives 1.
                duration = Math.Max(1, (int)Math.Round(animation.DurationSeconds * 1000));
                var preset = AnimationPreset(animation.Effect);
                // The first element of a group starts on the click and the rest play with it. Text
                // and drawn shapes carry grpId 0 so they can match bldLst entries.
                var clickEffect = new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", nodeId++), new XAttribute("presetID", preset.Preset), new XAttribute("presetClass", "entr"), new XAttribute("presetSubtype", preset.Subtype), new XAttribute("fill", "hold"), element is SlideTextElement or SlideShapeElement ? new XAttribute("grpId", 0) : null, new XAttribute("nodeType", paragraphs.Count == 0 ? "clickEffect" : "withEffect"), new XElement(OpenXmlNames.P + "stCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("delay", 0))));
                // Every effect first makes the shape visible. Appear needs nothing more, so no
                // case below adds to it.
                var shapeEffect = new XElement(OpenXmlNames.P + "childTnLst", new XElement(OpenXmlNames.P + "set", Behavior(1, "style.visibility"), new XElement(OpenXmlNames.P + "to", new XElement(OpenXmlNames.P + "strVal", new XAttribute("val", "visible")))));
                switch (animation.Effect)
                {
                    case AnimationEffect.Fade: shapeEffect.Add(new XElement(OpenXmlNames.P + "animEffect", new XAttribute("transition", "in"), new XAttribute("filter", "fade"), Behavior(duration))); break;
                    case AnimationEffect.Wipe: shapeEffect.Add(new XElement(OpenXmlNames.P + "animEffect", new XAttribute("transition", "in"), new XAttribute("filter", "wipe(left)"), Behavior(duration))); break;
                    // Fly-in keeps x and starts y half the shape's height below the slide's bottom
                    // edge, then moves it to its own position.
                    case AnimationEffect.FlyIn: shapeEffect.Add(Anim("ppt_x", "#ppt_x", "#ppt_x"), Anim("ppt_y", "1+#ppt_h/2", "#ppt_y")); break;
                    // Zoom grows width and height from zero while fading in.
                    case AnimationEffect.Zoom: shapeEffect.Add(Anim("ppt_w", "0", "#ppt_w"), Anim("ppt_h", "0", "#ppt_h"), new XElement(OpenXmlNames.P + "animEffect", new XAttribute("transition", "in"), new XAttribute("filter", "fade"), Behavior(duration))); break;
                }
                clickEffect.Add(shapeEffect);
                paragraphs.Add(new XElement(OpenXmlNames.P + "par", clickEffect));
            }
            // Wraps the group in a click-triggered par, waiting indefinitely for the click, that
            // contains a zero-delay par holding each element's effect.
            sequence.Add(new XElement(OpenXmlNames.P + "par", new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", nodeId++), new XAttribute("fill", "hold"), new XElement(OpenXmlNames.P + "stCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("delay", "indefinite"))), new XElement(OpenXmlNames.P + "childTnLst", new XElement(OpenXmlNames.P + "par", new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", nodeId++), new XAttribute("fill", "hold"), new XElement(OpenXmlNames.P + "stCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("delay", 0))), new XElement(OpenXmlNames.P + "childTnLst", paragraphs)))))));
        }
        // Root and main-sequence nodes are created with ids 1 and 2. The previous and next
        // conditions let slide navigation step through the sequence. The build list names text and
        // drawn shapes by shape id.
        var timing = new XElement(OpenXmlNames.P + "timing", new XElement(OpenXmlNames.P + "tnLst", new XElement(OpenXmlNames.P + "par", new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", 1), new XAttribute("dur", "indefinite"), new XAttribute("restart", "never"), new XAttribute("nodeType", "tmRoot"), new XElement(OpenXmlNames.P + "childTnLst", new XElement(OpenXmlNames.P + "seq", new XAttribute("concurrent", 1), new XAttribute("nextAc", "seek"), new XElement(OpenXmlNames.P + "cTn", new XAttribute("id", 2), new XAttribute("dur", "indefinite"), new XAttribute("nodeType", "mainSeq"), new XElement(OpenXmlNames.P + "childTnLst", sequence)), new XElement(OpenXmlNames.P + "prevCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("evt", "onPrev"), new XAttribute("delay", 0), new XElement(OpenXmlNames.P + "tgtEl", new XElement(OpenXmlNames.P + "sldTgt")))), new XElement(OpenXmlNames.P + "nextCondLst", new XElement(OpenXmlNames.P + "cond", new XAttribute("evt", "onNext"), new XAttribute("delay", 0), new XElement(OpenXmlNames.P + "tgtEl", new XElement(OpenXmlNames.P + "sldTgt"))))))))), new XElement(OpenXmlNames.P + "bldLst", animated.Where(element => element is SlideTextElement or SlideShapeElement).Select(element => new XElement(OpenXmlNames.P + "bldP", new XAttribute("spid", ids[element]), new XAttribute("grpId", 0)))));
        int order = 1;
        // Nested elements are built inside out, so the ids handed out during construction are not
        // in document order. Renumbering every timing node in document order gives root 1, main
        // sequence 2 and then sequential ids.
        foreach (var node in timing.Descendants(OpenXmlNames.P + "cTn")) node.SetAttributeValue("id", order++);
        var bldLst = timing.Element(OpenXmlNames.P + "bldLst");
        // When only pictures, tables or charts are animated, the build list has no entries and is
        // removed rather than written empty.
        if (bldLst is not null && !bldLst.HasElements) bldLst.Remove();
        return timing;
    }
    /// <summary>
    /// Unlike Hex, the value is not normalised; only a leading '#' is removed.
    /// </summary>
    internal static XElement SchemeColor(string tag, string value) => new(OpenXmlNames.A + tag, new XElement(OpenXmlNames.A + "srgbClr", new XAttribute("val", value.TrimStart('#'))));

    /// <summary>
    /// Points an animation behaviour at the shape with the given id, as assigned in SlideXml.
    /// </summary>
    private static XElement TargetShape(int shapeId) => new(OpenXmlNames.P + "tgtEl", new XElement(OpenXmlNames.P + "spTgt", new XAttribute("spid", shapeId)));
}
