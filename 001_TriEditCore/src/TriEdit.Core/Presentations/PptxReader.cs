/*
 * Turns a PowerPoint package, given as bytes, into a PresentationDocument. Read opens the package
 * and hands it to a one-use Reader, which takes the slide size from the presentation part and the
 * theme colours and fonts from one slide master's theme, then reads each slide listed in sldIdLst,
 * in order. Each slide pulls placeholder bounds, backgrounds and text sizes from its layout and
 * that layout's master, which are cached by part path. The slide's shape tree is walked
 * recursively, mapping group coordinates onto the slide and turning shapes, pictures, tables and
 * charts into elements. Elements are indexed by drawing id so that the animations read afterwards
 * can find them. The theme state must be loaded before any slide is read, because colour and font
 * resolution reads it.
 */
using System.Xml.Linq;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;

namespace TriEdit.Core.Presentations;

/// <summary>Reads the presentations PowerPoint opens: PresentationML with the slide size,
/// the theme, the masters the layouts descend from, and what each slide draws — text,
/// shapes, pictures, tables and charts.</summary>
public static class PptxReader
{
    /// <summary>
    /// Lengths in the XML are in EMUs, and dividing by this gives points. At the OOXML figure of
    /// 12,700 EMUs per point, a slide 12192000 EMUs wide is 960 points wide.
    /// </summary>
    private const double Emu = DocumentUnits.EmusPerPoint;

    /// <summary>
    /// Each call builds a fresh Reader, so the layout and master caches never carry over between
    /// presentations. The package is disposed once the document has been built.
    /// InvalidDataException is thrown when the bytes hold no presentation part.
    /// </summary>
    public static PresentationDocument Read(byte[] bytes)
    {
        using var package = new OpcPackageReader(new MemoryStream(bytes));
        return new Reader(package).Read();
    }

    /// <summary>
    /// Type falls back to "body" when the ph element has no type. Bounds are in points and are null
    /// when the shape has no full xfrm. Anchor is null when bodyPr gives no recognised anchor.
    /// </summary>
    private sealed record Placeholder(string Type, int? Index, (double X, double Y, double Width, double Height)? Bounds,
        SlideTextAnchor? Anchor);

    private sealed class Reader
    {
        private readonly OpcPackageReader _package;
        /// <summary>
        /// Keyed by the colour-scheme slot name, such as dk1, lt1 or accent1, with values in the
        /// form "#RRGGBB". The dictionary stays empty when no theme is found, and every scheme
        /// colour then resolves to null.
        /// </summary>
        private readonly Dictionary<string, string> _themeColors = new(StringComparer.Ordinal);
        /// <summary>
        /// These defaults stand until LoadTheme finds a non-empty latin typeface. Runs that name
        /// "+mj-lt" or "+mn-lt" resolve to them.
        /// </summary>
        private string _majorFont = "Calibri Light";
        private string _minorFont = "Calibri";
        private string? _schemeName;

        private readonly Dictionary<string, (List<Placeholder> placeholders, XElement? background, string? master)>
            _layouts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The title size and the nine body-level sizes are in points, and the bodySizes array
        /// always has nine entries.
        /// </summary>
        private readonly Dictionary<string, (List<Placeholder> placeholders, XElement? background, double titleSize,
            double[] bodySizes)> _masters = new(StringComparer.OrdinalIgnoreCase);

        public Reader(OpcPackageReader package)
        {
            _package = package;
        }

        public PresentationDocument Read()
        {
            // The main part is found through the package relationship whose type ends in
            // "/officeDocument".
            var presentationPath = _package.MainPart("/officeDocument") ?? throw new InvalidDataException("This is not a PowerPoint presentation.");
            var presentationXml = _package.LoadXml(presentationPath) ?? throw new InvalidDataException("The presentation part is missing.");
            var root = presentationXml.Root!;

            var presentation = new PresentationDocument();
            var size = root.Element(OpenXmlNames.P + "sldSz");
            // Both dimensions must be present and positive; otherwise the document keeps its own
            // default slide size.
            if (size?.LongAttr("cx") is { } width && size.LongAttr("cy") is { } height && width > 0 && height > 0)
            {
                presentation.SlideWidth = width / Emu;
                presentation.SlideHeight = height / Emu;
            }

            var relationships = _package.Relationships(presentationPath);
            // The theme comes from the first relationship of slide-master type on the presentation
            // part, and its colours and fonts apply to every slide.
            var master = relationships.Values.FirstOrDefault(rel => rel.TypeEndsWith("/slideMaster"));
            if (master != null)
                LoadTheme(master.Target);
            // This call has to come after LoadTheme, because matching uses the scheme name and the
            // minor font loaded there.
            presentation.ThemeName = MatchTheme();

            // Slides are kept in sldIdLst order. An id with no matching relationship is skipped,
            // and so is a slide part that does not load.
            foreach (var slideId in root.Element(OpenXmlNames.P + "sldIdLst")?.Elements(OpenXmlNames.P + "sldId") ?? Enumerable.Empty<XElement>())
            {
                var relationshipId = slideId.Attr(OpenXmlNames.R + "id");
                if (relationshipId == null || !relationships.TryGetValue(relationshipId, out var relationship)) continue;
                if (ReadSlide(relationship.Target, presentation) is { } slide) presentation.Slides.Add(slide);
            }
            // A presentation with no readable slides still gets one blank title slide, so the
            // result is never empty.
            if (presentation.Slides.Count == 0) presentation.Slides.Add(Slide.Create("Title Slide", presentation));
            return presentation;
        }

        /// <summary>
        /// The theme is found through the master's theme relationship. When it is missing, the
        /// defaults in the fields are kept.
        /// </summary>
        private void LoadTheme(string masterPart)
        {
            var themePart = _package.FindRelationship(masterPart, "/theme");
            var theme = _package.LoadXml(themePart?.Target);
            if (theme?.Root == null) return;

            // Only the first clrScheme is read. Each of its children contributes either
            // srgbClr/@val or sysClr/@lastClr, so <a:dk1><a:sysClr lastClr="000000"/></a:dk1>
            // stores dk1 as "#000000". Slots with neither are left out.
            var scheme = theme.Root.Descendants(OpenXmlNames.A + "clrScheme").FirstOrDefault();
            _schemeName = scheme?.Attr("name");
            foreach (var entry in scheme?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var value = entry.Element(OpenXmlNames.A + "srgbClr")?.Attr("val")
                            ?? entry.Element(OpenXmlNames.A + "sysClr")?.Attr("lastClr");
                if (value != null) _themeColors[entry.Name.LocalName] = "#" + value.ToUpperInvariant();
            }

            // An empty or missing typeface keeps the current value instead of blanking the font.
            _majorFont = theme.Root.Descendants(OpenXmlNames.A + "majorFont").FirstOrDefault()
                ?.Element(OpenXmlNames.A + "latin")?.Attr("typeface") is { Length: > 0 } major ? major : _majorFont;
            _minorFont = theme.Root.Descendants(OpenXmlNames.A + "minorFont").FirstOrDefault()
                ?.Element(OpenXmlNames.A + "latin")?.Attr("typeface") is { Length: > 0 } minor ? minor : _minorFont;
        }

        /// <summary>
        /// Tries three steps in turn: a built-in theme whose name and body font both match, then
        /// one whose body font and background match the scheme's lt1 colour, then the default
        /// theme. All comparisons ignore case, so "#ffffff" matches "#FFFFFF".
        /// </summary>
        private string MatchTheme()
        {
            var match = PresentationThemes.All.FirstOrDefault(theme =>
                string.Equals(theme.Name, _schemeName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(theme.BodyFont, _minorFont, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match.Name;

            // When the scheme has no lt1, white is assumed for the background comparison.
            var background = _themeColors.GetValueOrDefault("lt1", "#FFFFFF");
            return PresentationThemes.All.FirstOrDefault(theme =>
                string.Equals(theme.BodyFont, _minorFont, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(theme.Background, background, StringComparison.OrdinalIgnoreCase))?.Name
                   ?? PresentationThemes.Default.Name;
        }

        /// <summary>
        /// Parses a master once and caches the result, including the result for a part that does
        /// not load.
        /// </summary>
        private (List<Placeholder> placeholders, XElement? background, double titleSize, double[] bodySizes) Master(string part)
        {
            if (_masters.TryGetValue(part, out var cached)) return cached;
            var xml = _package.LoadXml(part);
            var placeholders = xml == null ? [] : PlaceholdersIn(xml);
            // sz is in hundredths of a point. With no value, 44 is used.
            var titleSize = LevelSize(xml?.Root?.Element(OpenXmlNames.P + "txStyles")?.Element(OpenXmlNames.P + "titleStyle")
                ?.Element(OpenXmlNames.A + "lvl1pPr")) ?? 44;
            var bodyStyle = xml?.Root?.Element(OpenXmlNames.P + "txStyles")?.Element(OpenXmlNames.P + "bodyStyle");
            // Each of levels 1 to 9 reads its own lvlNpPr. The fallback, Math.Max(14, 28 - (level
            // - 1) * 4), gives 28, 24, 20 and 16 for levels 1 to 4, and 14 from level 5 on.
            var bodySizes = Enumerable.Range(1, 9).Select(level =>
                LevelSize(bodyStyle?.Element(OpenXmlNames.A + $"lvl{level}pPr")) ?? Math.Max(14, 28 - (level - 1) * 4)).ToArray();
            var result = (placeholders, xml?.Root?.Element(OpenXmlNames.P + "cSld")?.Element(OpenXmlNames.P + "bg"), titleSize, bodySizes);
            return _masters[part] = result;
        }

        /// <summary>
        /// Parses a layout once, keeping its placeholders, its own background and the path of its
        /// slide master. Slides that share a layout reuse the cached entry.
        /// </summary>
        private (List<Placeholder> placeholders, XElement? background, string? master) Layout(string part)
        {
            if (_layouts.TryGetValue(part, out var cached)) return cached;
            var xml = _package.LoadXml(part);
            var master = _package.FindRelationship(part, "/slideMaster")?.Target;
            var result = (xml == null ? [] : PlaceholdersIn(xml),
                xml?.Root?.Element(OpenXmlNames.P + "cSld")?.Element(OpenXmlNames.P + "bg"), master);
            return _layouts[part] = result;
        }

        /// <summary>
        /// Collects every p:sp at any depth, groups included, that carries nvSpPr/nvPr/ph. A
        /// missing ph type is recorded as "body".
        /// </summary>
        private static List<Placeholder> PlaceholdersIn(XDocument xml)
        {
            var result = new List<Placeholder>();
            foreach (var shape in xml.Descendants(OpenXmlNames.P + "sp"))
            {
                var placeholder = shape.Element(OpenXmlNames.P + "nvSpPr")?.Element(OpenXmlNames.P + "nvPr")
                    ?.Element(OpenXmlNames.P + "ph");
                if (placeholder == null) continue;
                result.Add(new Placeholder(
                    placeholder.Attr("type") ?? "body",
                    placeholder.IntAttr("idx"),
                    Bounds(shape.Element(OpenXmlNames.P + "spPr")?.Element(OpenXmlNames.A + "xfrm")),
                    AnchorOf(shape.Element(OpenXmlNames.P + "txBody")?.Element(OpenXmlNames.A + "bodyPr"))));
            }
            return result;
        }

        /// <summary>
        /// Needs both off and ext, or it returns null. A missing attribute inside either one counts
        /// as 0. The result is in points.
        /// </summary>
        private static (double X, double Y, double Width, double Height)? Bounds(XElement? xfrm)
        {
            var offset = xfrm?.Element(OpenXmlNames.A + "off");
            var size = xfrm?.Element(OpenXmlNames.A + "ext");
            if (offset == null || size == null) return null;
            return ((offset.LongAttr("x") ?? 0) / Emu, (offset.LongAttr("y") ?? 0) / Emu,
                (size.LongAttr("cx") ?? 0) / Emu, (size.LongAttr("cy") ?? 0) / Emu);
        }

        /// <summary>
        /// Any other value, or no anchor at all, gives null so that the caller can fall back to
        /// inherited or default anchors.
        /// </summary>
        private static SlideTextAnchor? AnchorOf(XElement? bodyPr) => bodyPr?.Attr("anchor") switch
        {
            "ctr" => SlideTextAnchor.Middle,
            "b" => SlideTextAnchor.Bottom,
            "t" => SlideTextAnchor.Top,
            _ => null
        };

        /// <summary>
        /// sz="4400" gives 44 points.
        /// </summary>
        internal static double? LevelSize(XElement? level) => level?.Element(OpenXmlNames.A + "defRPr")?.IntAttr("sz") is { } size ? size / 100d : null;

        /// <summary>
        /// Tries four tests in order: same idx and same kind, then the exact same type, then the
        /// same idx of any type, then the same kind. A slide "ctrTitle" with no idx fails the first
        /// three against a layout "title", but the fourth matches it because both fold to "title".
        /// </summary>
        private static Placeholder? Match(List<Placeholder> placeholders, string type, int? index)
        {
            return placeholders.FirstOrDefault(item => index.HasValue && item.Index == index && KindOfType(item.Type) == KindOfType(type))
                   ?? placeholders.FirstOrDefault(item => item.Type == type)
                   ?? placeholders.FirstOrDefault(item => index.HasValue && item.Index == index)
                   ?? placeholders.FirstOrDefault(item => KindOfType(item.Type) == KindOfType(type));
        }

        /// <summary>
        /// Folds the title variants together and folds subTitle, body and obj together. Any other
        /// type is compared as it stands.
        /// </summary>
        internal static string KindOfType(string value) => value switch
        {
            "ctrTitle" or "title" => "title",
            "subTitle" or "body" or "obj" => "body",
            _ => value
        };

        /// <summary>
        /// Returns null when the slide part does not load, and the caller then drops the slide.
        /// </summary>
        private Slide? ReadSlide(string part, PresentationDocument presentation)
        {
            var xml = _package.LoadXml(part);
            if (xml?.Root == null) return null;

            var layoutPart = _package.FindRelationship(part, "/slideLayout")?.Target;
            var (layoutPlaceholders, layoutBackground, masterPart) = layoutPart == null
                ? ([], null, null)
                : Layout(layoutPart);
            // With no master, titles use 44 points and body level n uses 28 - 2n, which runs from
            // 26 at level 1 down to 10 at level 9.
            var (masterPlaceholders, masterBackground, titleSize, bodySizes) = masterPart == null
                ? ([], null, 44d, Enumerable.Range(1, 9).Select(level => 28d - level * 2).ToArray())
                : Master(masterPart);

            // The layout's type attribute picks the slide's layout name. Unrecognised types, and
            // slides without a layout, become "Title and Content".
            var kind = _package.LoadXml(layoutPart)?.Root?.Attr("type") switch
            {
                "title" => "Title Slide",
                "secHead" => "Section Header",
                "twoObj" or "twoTxTwoObj" => "Two Content",
                "titleOnly" => "Title Only",
                "blank" => "Blank",
                _ => "Title and Content"
            };

            // show="0" marks a hidden slide.
            var slide = new Slide { Layout = kind, Hidden = xml.Root.Attr("show") == "0" };
            // The slide's own background wins, then the layout's, then the master's.
            var background = xml.Root.Element(OpenXmlNames.P + "cSld")?.Element(OpenXmlNames.P + "bg")
                             ?? layoutBackground ?? masterBackground;
            slide.Background = BackgroundColor(background);
            // A background equal to the theme background is cleared, so the slide follows the
            // theme.
            if (slide.Background != null && string.Equals(slide.Background, presentation.Theme.Background, StringComparison.OrdinalIgnoreCase))
                slide.Background = null;

            // Maps each cNvPr id to its element. ReadAnimations uses it to resolve spTgt/@spid.
            var ids = new Dictionary<int, SlideElement>();
            var tree = xml.Root.Element(OpenXmlNames.P + "cSld")?.Element(OpenXmlNames.P + "spTree");
            if (tree != null)
                ReadShapes(tree, part, slide, ids, layoutPlaceholders, masterPlaceholders, titleSize, bodySizes, Identity);
            slide.Transition = ReadTransition(xml.Root);
            // This must run after ReadShapes, because it can only attach effects to elements
            // already registered in ids.
            ReadAnimations(xml.Root, ids);

            // Notes text comes from the first shape on the notes slide with a body placeholder.
            // Paragraphs are joined with "\n" and the result is trimmed. Without a notes part,
            // Notes keeps its default.
            var notesPart = _package.FindRelationship(part, "/notesSlide")?.Target;
            var notes = _package.LoadXml(notesPart);
            if (notes != null)
            {
                var body = notes.Descendants(OpenXmlNames.P + "sp").FirstOrDefault(shape =>
                    shape.Descendants(OpenXmlNames.P + "ph").Any(ph => ph.Attr("type") == "body"));
                slide.Notes = body == null
                    ? string.Empty
                    : string.Join("\n", body.Descendants(OpenXmlNames.A + "p")
                        .Select(paragraph => string.Concat(paragraph.Descendants(OpenXmlNames.A + "t").Select(text => text.Value))))
                      .Trim();
            }
            return slide;
        }

        /// <summary>
        /// Passes bounds through unchanged. It is the starting point that group transforms wrap
        /// around.
        /// </summary>
        private static (double x, double y, double width, double height) Identity(
            (double x, double y, double width, double height) bounds) => bounds;

        /// <summary>
        /// Reads the direct children of the tree. The map parameter converts a child's bounds from
        /// the current coordinate space into slide points.
        /// </summary>
        private void ReadShapes(XElement tree, string part, Slide slide, Dictionary<int, SlideElement> ids,
            List<Placeholder> layout, List<Placeholder> master, double titleSize, double[] bodySizes,
            Func<(double x, double y, double width, double height), (double x, double y, double width, double height)> map)
        {
            foreach (var shape in tree.Elements())
            {
                switch (shape.Name.LocalName)
                {
                    // In markup compatibility the Fallback follows the Choice, so the last child
                    // is the fallback whenever one is present.
                    case "AlternateContent":
                        if (shape.Elements().LastOrDefault() is { } choice)
                            ReadShapes(choice, part, slide, ids, layout, master, titleSize, bodySizes, map);
                        break;

                    case "grpSp":
                    {
                        // A group maps into its panel: every child's own offset and extent is
                        // remapped before the child is read, recursively, so a group inside
                        // a group still lands where drawn.
                        var groupTransform = shape.Element(OpenXmlNames.P + "grpSpPr")?.Element(OpenXmlNames.A + "xfrm");
                        var offset = groupTransform?.Element(OpenXmlNames.A + "off");
                        var extent = groupTransform?.Element(OpenXmlNames.A + "ext");
                        var childOffset = groupTransform?.Element(OpenXmlNames.A + "chOff");
                        var childExtent = groupTransform?.Element(OpenXmlNames.A + "chExt");
                        var nested = map;
                        // All four of off, ext, chOff and chExt are needed; otherwise children
                        // keep the outer map. For example, off (100, 50), ext 200×100, chOff (0,
                        // 0) and chExt 400×100 give scales 0.5 and 1. A child at (200, 20) sized
                        // 100×10 then lands at (200, 70), sized 50×10.
                        if (offset != null && extent != null && childOffset != null && childExtent != null)
                        {
                            var childWidth = childExtent.LongAttr("cx") ?? 0;
                            // A zero or missing child extent keeps the scale at 1 instead of
                            // dividing by zero. The scale is a ratio of EMU values, so it has no
                            // unit.
                            var scaleX = childWidth > 0 ? (double)(extent.LongAttr("cx") ?? 0) / childWidth : 1d;
                            var childHeight = childExtent.LongAttr("cy") ?? 0;
                            var scaleY = childHeight > 0 ? (double)(extent.LongAttr("cy") ?? 0) / childHeight : 1d;
                            var ox = (offset.LongAttr("x") ?? 0) / Emu;
                            var oy = (offset.LongAttr("y") ?? 0) / Emu;
                            var cox = (childOffset.LongAttr("x") ?? 0) / Emu;
                            var coy = (childOffset.LongAttr("y") ?? 0) / Emu;
                            // The outer map is applied last, so nested groups compose from the
                            // innermost group outward.
                            nested = child => map((ox + (child.x - cox) * scaleX, oy + (child.y - coy) * scaleY,
                                child.width * scaleX, child.height * scaleY));
                        }
                        ReadShapes(shape, part, slide, ids, layout, master, titleSize, bodySizes, nested);
                        break;
                    }

                    case "sp":
                    case "cxnSp":
                    case "pic":
                    case "graphicFrame":
                    {
                        // Each element kind keeps its non-visual properties and its transform in a
                        // different place. A graphicFrame carries p:xfrm directly, and the default
                        // arm covers cxnSp.
                        var (properties, transform) = shape.Name.LocalName switch
                        {
                            "sp" => (shape.Element(OpenXmlNames.P + "nvSpPr"),
                                shape.Element(OpenXmlNames.P + "spPr")?.Element(OpenXmlNames.A + "xfrm")),
                            "pic" => (shape.Element(OpenXmlNames.P + "nvPicPr"),
                                shape.Element(OpenXmlNames.P + "spPr")?.Element(OpenXmlNames.A + "xfrm")),
                            "graphicFrame" => (shape.Element(OpenXmlNames.P + "nvGraphicFramePr"),
                                shape.Element(OpenXmlNames.P + "xfrm")),
                            _ => (shape.Element(OpenXmlNames.P + "nvCxnSpPr"),
                                shape.Element(OpenXmlNames.P + "spPr")?.Element(OpenXmlNames.A + "xfrm"))
                        };
                        if (properties == null) break;
                        var drawing = properties.Element(OpenXmlNames.P + "cNvPr");
                        // A missing id becomes 0, and such elements are never registered for
                        // animation.
                        var id = drawing?.IntAttr("id") ?? 0;
                        var placeholder = properties.Element(OpenXmlNames.P + "nvPr")?.Element(OpenXmlNames.P + "ph");
                        var bounds = Bounds(transform);
                        Placeholder? inherited = null;
                        if (placeholder != null)
                        {
                            var placeholderType = placeholder.Attr("type") ?? "body";
                            // Dates, footers and page numbers are fields, not content to carry.
                            if (placeholderType is "dt" or "ftr" or "sldNum" or "hdr") continue;
                            // The layout is searched before the master. The shape's own xfrm wins
                            // over any inherited bounds. When the layout match has no bounds, the
                            // master is searched again just for its bounds.
                            inherited = Match(layout, placeholderType, placeholder.IntAttr("idx"))
                                        ?? Match(master, placeholderType, placeholder.IntAttr("idx"));
                            bounds ??= inherited?.Bounds ?? Match(master, placeholderType, placeholder.IntAttr("idx"))?.Bounds;
                        }
                        // Elements whose position cannot be resolved are dropped.
                        if (bounds == null) break;
                        var (x, y, width, height) = map(bounds.Value);

                        // A connector becomes a line that takes its colour from ln, defaulting to
                        // dark grey, and its width in points, defaulting to 1.5. Unsupported
                        // content gives null and is skipped.
                        SlideElement? element = shape.Name.LocalName switch
                        {
                            "sp" => ReadShape(shape, placeholder, inherited, titleSize, bodySizes),
                            "cxnSp" => new SlideShapeElement
                            {
                                Shape = new ShapeModel(ShapeKind.Line, width, height)
                                {
                                    Fill = LineColor(shape.Element(OpenXmlNames.P + "spPr")) ?? "#404040",
                                    StrokeThickness = LineWidth(shape.Element(OpenXmlNames.P + "spPr")) ?? 1.5
                                }
                            },
                            "pic" => ReadPicture(shape, part),
                            "graphicFrame" => ReadFrame(shape, part),
                            _ => null
                        };
                        if (element == null) break;

                        element.X = x;
                        element.Y = y;
                        element.Width = width;
                        element.Height = height;
                        // rot is in 60,000ths of a degree, so 5400000 gives 90.
                        element.Rotation = (transform?.IntAttr("rot") ?? 0) / 60000d;
                        element.Name = drawing?.Attr("name") ?? string.Empty;
                        slide.Elements.Add(element);
                        // A later element with the same id replaces the earlier one in the lookup.
                        if (id > 0) ids[id] = element;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a SlideTextElement for placeholders, text boxes and rect geometry. Any other
        /// geometry becomes a SlideShapeElement carrying a flat text string.
        /// </summary>
        private SlideElement? ReadShape(XElement shape, XElement? ph, Placeholder? inherited, double titleSize, double[] bodySizes)
        {
            var spPr = shape.Element(OpenXmlNames.P + "spPr");
            var geometry = spPr?.Element(OpenXmlNames.A + "prstGeom")?.Attr("prst") ?? "rect";
            var textBody = shape.Element(OpenXmlNames.P + "txBody");
            var fill = FillColor(spPr);
            var stroke = LineColor(spPr);

            var kind = PlaceholderKind.None;
            if (ph != null)
            {
                kind = (ph.Attr("type") ?? "body") switch
                {
                    "ctrTitle" => PlaceholderKind.CenteredTitle,
                    "title" => PlaceholderKind.Title,
                    "subTitle" => PlaceholderKind.Subtitle,
                    _ => PlaceholderKind.Body
                };
            }

            // A shape with no prstGeom counts as "rect", so plain rectangles come back as text
            // elements. ShapeKind.Rectangle is reached only by unmapped geometries.
            var isText = ph != null || geometry == "rect" ||
                shape.Element(OpenXmlNames.P + "nvSpPr")?.Element(OpenXmlNames.P + "cNvSpPr")?.Attr("txBox") == "1";

            if (!isText)
            {
                var kindOfShape = geometry switch
                {
                    "roundRect" or "snipRoundRect" or "round2SameRect" => ShapeKind.RoundedRectangle,
                    "ellipse" or "circle" => ShapeKind.Ellipse,
                    "triangle" or "rtTriangle" => ShapeKind.Triangle,
                    "leftArrow" or "downArrow" or "upArrow" or "rightArrow" or "notchedRightArrow" => ShapeKind.Arrow,
                    "line" or "straightConnector1" => ShapeKind.Line,
                    "star5" or "star4" or "star6" or "star7" or "star8" or "star10" or "star12" => ShapeKind.Star,
                    _ => ShapeKind.Rectangle
                };
                var text = textBody == null ? string.Empty : string.Join("\n", textBody.Elements(OpenXmlNames.A + "p")
                    .Select(paragraph => string.Concat(paragraph.Descendants(OpenXmlNames.A + "t").Select(item => item.Value))));
                // The first run that carries a colour sets the text colour. Without one, the text
                // is dark grey on an unfilled shape and white on a filled one.
                var textColor = textBody?.Descendants(OpenXmlNames.A + "rPr")
                                    .Select(rPr => ColorOf(rPr)).FirstOrDefault(color => color != null)
                                ?? (fill == null ? "#262626" : "#FFFFFF");
                // Only the first rPr is read, with no paragraph defaults, and it formats the whole
                // shape's text.
                var format = RunFormat(textBody?.Descendants(OpenXmlNames.A + "rPr").FirstOrDefault(), null, PlaceholderKind.Body);
                return new SlideShapeElement
                {
                    Shape = new ShapeModel(kindOfShape, 0, 0)
                    {
                        Fill = kindOfShape == ShapeKind.Line ? (stroke ?? "#404040")
                            : fill ?? (spPr?.Element(OpenXmlNames.A + "noFill") != null ? "#FFFFFF" : _themeColors.GetValueOrDefault("accent1", "#4472C4")),
                        Stroke = stroke ?? fill ?? "#2F528F",
                        StrokeThickness = LineWidth(spPr) ?? 1,
                        Text = text.Trim(), TextColor = textColor, FontFamily = format.FontFamily,
                        FontSize = format.FontSize, Bold = format.Bold == true, Italic = format.Italic == true,
                        Underline = format.Underline == true
                    }
                };
            }

            var element = new SlideTextElement
            {
                Placeholder = kind,
                Fill = fill,
                Outline = spPr?.Element(OpenXmlNames.A + "ln")?.Element(OpenXmlNames.A + "noFill") != null ? null : stroke,
                Anchor = AnchorOf(textBody?.Element(OpenXmlNames.A + "bodyPr")) ?? inherited?.Anchor ??
                    kind switch
                    {
                        PlaceholderKind.CenteredTitle => SlideTextAnchor.Bottom,
                        PlaceholderKind.Title => SlideTextAnchor.Middle,
                        _ => SlideTextAnchor.Top
                    }
            };

            foreach (var paragraph in textBody?.Elements(OpenXmlNames.A + "p") ?? [])
                ReadParagraph(paragraph, element, kind, titleSize, bodySizes);
            // An empty body still gets one empty paragraph, so the element stays editable. It is
            // bulleted for body placeholders and centred for titles and subtitles.
            if (element.Paragraphs.Count == 0)
                element.SetText(string.Empty, kind == PlaceholderKind.Body ? ListKind.Bulleted : ListKind.None,
                    kind is PlaceholderKind.CenteredTitle or PlaceholderKind.Subtitle
                        ? ParagraphAlignment.Center : ParagraphAlignment.Left);
            return element;
        }

        private void ReadParagraph(XElement paragraph, SlideTextElement element, PlaceholderKind kind,
            double titleSize, double[] bodySizes)
        {
            var properties = paragraph.Element(OpenXmlNames.A + "pPr");
            // The level is clamped to 0–8, which keeps the bodySizes lookup within its nine
            // entries.
            var level = Math.Clamp(properties?.IntAttr("lvl") ?? 0, 0, 8);
            // buNone always turns bullets off. buAutoNum or buChar turns them on, and body
            // placeholders are bulleted by default. Subtitles do not count as body here.
            var hasBullet = properties?.Element(OpenXmlNames.A + "buNone") == null
                            && (properties?.Element(OpenXmlNames.A + "buAutoNum") != null
                                || properties?.Element(OpenXmlNames.A + "buChar") != null
                                || kind == PlaceholderKind.Body);
            var list = !hasBullet ? ListKind.None : properties?.Element(OpenXmlNames.A + "buAutoNum") != null ? ListKind.Numbered : ListKind.Bulleted;
            var alignment = properties?.Attr("algn") switch
            {
                "l" => ParagraphAlignment.Left,
                "ctr" => ParagraphAlignment.Center,
                "r" => ParagraphAlignment.Right,
                "just" or "dist" => ParagraphAlignment.Justify,
                _ => kind is PlaceholderKind.CenteredTitle or PlaceholderKind.Subtitle ? ParagraphAlignment.Center : ParagraphAlignment.Left
            };
            // spcPct is in thousandths of a percent, so val="150000" gives a line spacing of 1.5.
            var spacing = properties?.Element(OpenXmlNames.A + "lnSpc")?.Element(OpenXmlNames.A + "spcPct")?.IntAttr("val") is { } line
                ? line / 100000d : (double?)null;
            // spcPts is in hundredths of a point, so val="600" gives 6 points.
            var spaceBefore = properties?.Element(OpenXmlNames.A + "spcBef")?.Element(OpenXmlNames.A + "spcPts")?.IntAttr("val") is { } before
                ? before / 100d : 0d;
            var spaceAfter = properties?.Element(OpenXmlNames.A + "spcAft")?.Element(OpenXmlNames.A + "spcPts")?.IntAttr("val") is { } after
                ? after / 100d : list != ListKind.None ? 6 : 0;
            var format = new ParagraphFormat
            {
                List = list, ListLevel = level, Alignment = alignment, LineSpacing = spacing,
                SpaceBefore = spaceBefore, SpaceAfter = spaceAfter
            };
            // This placeholder size applies only to runs whose own formatting sets no size.
            // Non-placeholder shapes get null here.
            var size = kind switch
            {
                PlaceholderKind.Title or PlaceholderKind.CenteredTitle => titleSize,
                PlaceholderKind.Subtitle or PlaceholderKind.Body => bodySizes[Math.Min(level, bodySizes.Length - 1)],
                _ => (double?)null
            };
            // defRPr holds the paragraph's default run properties. RunFormat layers each run's rPr
            // over it.
            var defaults = properties?.Element(OpenXmlNames.A + "defRPr");

            var content = new RichParagraph { Format = format };
            foreach (var item in paragraph.Elements())
            {
                switch (item.Name.LocalName)
                {
                    case "r":
                    case "fld":
                        var text = item.Element(OpenXmlNames.A + "t")?.Value ?? string.Empty;
                        // Empty runs are skipped, and a vertical tab inside a run becomes a space.
                        if (text.Length == 0) continue;
                        var runFormat = RunFormat(item.Element(OpenXmlNames.A + "rPr"), defaults, kind);
                        if (runFormat.FontSize == null && size != null) runFormat = runFormat with { FontSize = size };
                        content.Inlines.Add(new TextRun(text.Replace('\v', ' '), runFormat));
                        break;
                    // A line break closes the current paragraph and opens a continuation with no
                    // list marker, so only the first line of a bulleted a:p shows the bullet.
                    case "br":
                        element.Paragraphs.Add(content);
                        content = new RichParagraph { Format = format with { List = ListKind.None } };
                        break;
                }
            }
            // The last paragraph is added even when it holds no runs, so an empty a:p still takes
            // up a line.
            element.Paragraphs.Add(content);
        }

        /// <summary>
        /// Defaults are applied first and rPr second, so each attribute set on the run overrides
        /// the paragraph default one by one.
        /// </summary>
        private CharacterFormat RunFormat(XElement? rPr, XElement? defaults, PlaceholderKind kind)
        {
            var result = new CharacterFormat();
            foreach (var source in new[] { defaults, rPr })
            {
                if (source == null) continue;
                if (source.IntAttr("sz") is { } size) result = result with { FontSize = size / 100d };
                // Only "1" or "true" count as bold. Any other value, such as "0", sets bold off
                // explicitly.
                if (source.Attr("b") is { } bold) result = result with { Bold = bold == "1" || bold == "true" };
                if (source.Attr("i") is { } italic) result = result with { Italic = italic == "1" || italic == "true" };
                // Any underline style other than "none", such as "sng", counts as underlined.
                if (source.Attr("u") is { } underline) result = result with { Underline = underline != "none" };
                if (source.Attr("strike") is { } strike) result = result with { Strikethrough = strike != "noStrike" };
                // A positive baseline (for example 30000) becomes superscript and a negative one
                // subscript. Zero leaves the baseline unset.
                if (source.IntAttr("baseline") is { } baseline && baseline != 0)
                    result = result with { Baseline = baseline > 0 ? BaselinePosition.Superscript : BaselinePosition.Subscript };
                if (ColorOf(source) is { } color) result = result with { Color = color };
                // The highlight element holds its colour directly, hence direct: true.
                if (source.Element(OpenXmlNames.A + "highlight") is { } highlight && ColorOf(highlight, direct: true) is { } fill)
                    result = result with { Highlight = fill };
                if (source.Element(OpenXmlNames.A + "latin")?.Attr("typeface") is { Length: > 0 } typeface)
                    result = result with
                    {
                        FontFamily = typeface switch
                        {
                            "+mj-lt" => _majorFont,
                            "+mn-lt" => _minorFont,
                            _ => typeface
                        }
                    };
            }
            return result;
        }

        /// <summary>
        /// With direct set, the element itself holds the colour children; otherwise they are looked
        /// for under its solidFill. Returns null when neither an RGB colour nor a known scheme slot
        /// is found.
        /// </summary>
        private string? ColorOf(XElement? properties, bool direct = false)
        {
            var fill = direct ? properties : properties?.Element(OpenXmlNames.A + "solidFill");
            if (fill == null) return null;
            var value = fill.Element(OpenXmlNames.A + "srgbClr")?.Attr("val");
            if (value != null) return DocumentUnits.NormalizeColor(value);

            // A scheme colour: tx1, bg1, tx2 and bg2 follow the default colour mapping.
            var schemeColor = fill.Element(OpenXmlNames.A + "schemeClr");
            var scheme = schemeColor?.Attr("val");
            if (scheme == null) return null;
            // tx1, bg1, tx2 and bg2 map to dk1, lt1, dk2 and lt2. The other names, such as
            // accent1, are looked up as they stand.
            scheme = scheme switch { "tx1" => "dk1", "bg1" => "lt1", "tx2" => "dk2", "bg2" => "lt2", _ => scheme };
            if (!_themeColors.TryGetValue(scheme, out var color)) return null;

            // lumMod and lumOff darken and lighten; other modifiers leave the value alone.
            var luminanceMod = schemeColor!.Element(OpenXmlNames.A + "lumMod")?.IntAttr("val");
            var luminanceOff = schemeColor.Element(OpenXmlNames.A + "lumOff")?.IntAttr("val");
            // Both values are in 100,000ths. lumMod 60000 with lumOff 40000 turns a lightness L
            // into L × 0.6 + 0.4. A missing lumMod counts as 1, and a missing lumOff as 0.
            return luminanceMod == null && luminanceOff == null ? color : AdjustLuminance(color, (luminanceMod ?? 100000) / 100000d, (luminanceOff ?? 0) / 100000d);
        }

        /// <summary>
        /// Converts "#RRGGBB" to hue, saturation and lightness, scales and shifts only the
        /// lightness, and converts back. For example, #808080 with mod 0.5 has lightness 128/255 ≈
        /// 0.502, which becomes 0.251 and so 64, giving "#404040".
        /// </summary>
        private static string AdjustLuminance(string color, double mod, double off)
        {
            var hex = color.TrimStart('#');
            double r = Convert.ToInt32(hex[..2], 16) / 255d, g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255d,
                b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255d;
            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            var l = (max + min) / 2;
            double h = 0, s = 0;

            if (max != min)
            {
                var delta = max - min;
                // Standard HSL saturation: the channel spread divided by a denominator that
                // depends on which half the lightness falls in.
                s = l > 0.5 ? delta / (2 - max - min) : delta / (max + min);
                // The hue is computed in sixths of the colour wheel from whichever channel is
                // largest. Dividing by 6 brings it into 0–1.
                h = max == r ? (g - b) / delta + (g < b ? 6 : 0)
                    : max == g ? (b - r) / delta + 2 : (r - g) / delta + 4;
                h /= 6;
            }

            // The result is clamped, so a large lumOff cannot push the lightness past white or
            // below black.
            l = Math.Clamp(l * mod + off, 0, 1);
            double red, green, blue;
            if (s == 0) red = green = blue = l;
            else
            {
                // The usual HSL-to-RGB step. Channel wraps its input into 0–1 and interpolates
                // between p and q, with red and blue a third of the wheel either side of green.
                var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                var p = 2 * l - q;
                double Channel(double value)
                {
                    if (value < 0) value++;
                    if (value > 1) value--;
                    return value < 1 / 6d ? p + (q - p) * 6 * value
                        : value < 1 / 2d ? q
                        : value < 2 / 3d ? p + (q - p) * (2 / 3d - value) * 6 : p;
                }
                red = Channel(h + 1 / 3d); green = Channel(h); blue = Channel(h - 1 / 3d);
            }
            return $"#{(int)Math.Round(red * 255):X2}{(int)Math.Round(green * 255):X2}{(int)Math.Round(blue * 255):X2}";
        }

        /// <summary>
        /// Gives null for any fill that is not solid, such as gradients or pictures.
        /// </summary>
        private string? FillColor(XElement? spPr) => spPr?.Element(OpenXmlNames.A + "solidFill") != null ? ColorOf(spPr) : null;
        private string? LineColor(XElement? spPr) => ColorOf(spPr?.Element(OpenXmlNames.A + "ln"));
        private static double? LineWidth(XElement? spPr) => spPr?.Element(OpenXmlNames.A + "ln")?.LongAttr("w") is { } width ? width / Emu : null;

        /// <summary>
        /// bgPr is read for a solid fill. bgRef holds its colour as a direct child. Other
        /// background types yield null.
        /// </summary>
        private string? BackgroundColor(XElement? background)
        {
            if (background == null) return null;
            if (background.Element(OpenXmlNames.P + "bgPr") is { } fill) return ColorOf(fill);
            string? result = null;
            if (background.Element(OpenXmlNames.P + "bgRef") is { } reference) result = ColorOf(reference, direct: true);
            return result;
        }

        /// <summary>
        /// The first blip's embed id is resolved through the slide's relationships. A missing or
        /// empty target drops the picture. The content type is taken from the image bytes.
        /// </summary>
        private SlideElement? ReadPicture(XElement picture, string part)
        {
            var embed = picture.Descendants(OpenXmlNames.A + "blip").FirstOrDefault()?.Attr(OpenXmlNames.R + "embed");
            if (embed == null || !_package.Relationships(part).TryGetValue(embed, out var relationship)) return null;
            var bytes = _package.ReadBytes(relationship.Target);
            if (bytes == null || bytes.Length == 0) return null;
            return new SlidePictureElement
            {
                Data = bytes, ContentType = ImageFiles.ContentType(bytes),
                Description = picture.Descendants(OpenXmlNames.P + "cNvPr").FirstOrDefault()?.Attr("descr") ?? string.Empty
            };
        }

        /// <summary>
        /// Tables keep only cell text, with a cell's paragraphs joined by "\n", and honour the
        /// firstRow header flag. Charts are loaded from the related chart part. Any other graphic
        /// content gives null and is skipped.
        /// </summary>
        private SlideElement? ReadFrame(XElement frame, string part)
        {
            var data = frame.Descendants(OpenXmlNames.A + "graphicData").FirstOrDefault();
            if (data == null) return null;

            if (data.Element(OpenXmlNames.A + "tbl") is { } table)
            {
                var model = new TableModel { HeaderRow = table.Element(OpenXmlNames.A + "tblPr")?.Attr("firstRow") is "1" or "true" };
                foreach (var rowElement in table.Elements(OpenXmlNames.A + "tr"))
                {
                    var row = new TableRowModel();
                    row.Cells.AddRange(rowElement.Elements(OpenXmlNames.A + "tc").Select(cell =>
                        string.Join("\n", cell.Descendants(OpenXmlNames.A + "p").Select(paragraph =>
                            string.Concat(paragraph.Descendants(OpenXmlNames.A + "t").Select(text => text.Value))))));
                    model.Rows.Add(row);
                }
                model.Normalize();
                return new SlideTableElement { Table = model };
            }

            if (data.Element(OpenXmlNames.C + "chart") is { } chartRef)
            {
                var chartPart = chartRef.Attr(OpenXmlNames.R + "id");
                if (chartPart != null && _package.Relationships(part).TryGetValue(chartPart, out var relationship))
                {
                    var chartXml = _package.LoadXml(relationship.Target);
                    var chart = chartXml == null ? null : ChartXml.Read(chartXml);
                    if (chart != null) return new SlideChartElement { Chart = chart };
                }
            }
            return null;
        }

        private static SlideTransition ReadTransition(XElement slide)
        {
            // The last transition element is taken. Where AlternateContent holds more than one,
            // this is the last one in document order.
            var transition = slide.Descendants(OpenXmlNames.P + "transition").LastOrDefault();
            if (transition == null) return SlideTransition.None;
            // The first child in the PresentationML namespace names the effect. Unknown effects,
            // or no effect element at all, fall back to Fade.
            var effect = transition.Elements().FirstOrDefault(element => element.Name.Namespace == OpenXmlNames.P)?.Name.LocalName switch
            {
                "fade" or "dissolve" => TransitionEffect.Fade,
                "push" or "pull" => TransitionEffect.Push,
                "wipe" or "strips" or "blinds" or "randomBar" => TransitionEffect.Wipe,
                "plus" or "circle" or "diamond" or "split" => TransitionEffect.Split,
                "cover" => TransitionEffect.Cover,
                "zoom" or "newsflash" => TransitionEffect.Zoom,
                _ => TransitionEffect.Fade
            };
            // Speed names map to seconds: fast is 0.5, slow is 1.0, and anything else is 0.75.
            var speed = transition.Attr("spd") switch { "fast" => 0.5, "slow" => 1.0, _ => 0.75 };
            // A dur attribute in any namespace overrides the speed in milliseconds, so dur="2000"
            // gives 2 seconds. The clamp keeps the result between 0.1 and 5, so dur="10000"
            // becomes 5.
            if (transition.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "dur")?.Value is { } duration
                && double.TryParse(duration, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var milliseconds))
                speed = milliseconds / 1000d;
            return new SlideTransition(effect, Math.Clamp(speed, 0.1, 5));
        }

        /// <summary>
        /// Each par directly under the main sequence is one click step, and order + 1 becomes the
        /// animation's step number. Only entrance effects are read.
        /// </summary>
        private static void ReadAnimations(XElement slide, Dictionary<int, SlideElement> ids)
        {
            var main = slide.Descendants(OpenXmlNames.P + "cTn").FirstOrDefault(node => node.Attr("nodeType") == "mainSeq");
            var head = main?.Element(OpenXmlNames.P + "childTnLst")?.Elements(OpenXmlNames.P + "par").ToList();
            if (head == null) return;
            for (var order = 0; order < head.Count; order++)
            {
                foreach (var node in head[order].Descendants(OpenXmlNames.P + "cTn").Where(node => node.Attr("presetClass") == "entr"))
                {
                    var target = node.Descendants(OpenXmlNames.P + "spTgt").FirstOrDefault()?.IntAttr("spid");
                    // Targets that are not among the read elements are skipped. An element keeps
                    // only the first entrance effect found for it.
                    if (target == null || !ids.TryGetValue(target.Value, out var element) || element.Animation != null) continue;
                    var effect = node.IntAttr("presetID") switch
                    {
                        1 => AnimationEffect.Appear,
                        2 or 3 or 12 or 47 => AnimationEffect.FlyIn,
                        16 or 22 => AnimationEffect.Wipe,
                        21 or 23 or 31 or 53 => AnimationEffect.Zoom,
                        _ => AnimationEffect.Fade
                    };
                    // The longest nested dur greater than 1 ms is used. Non-numeric values count
                    // as 0 and are dropped. When nothing qualifies the duration is 500 ms, so
                    // durations of 500 and 1 give 0.5 seconds.
                    var duration = node.Descendants(OpenXmlNames.P + "cTn")
                        .Select(item => item.Attr("dur")).Select(value => int.TryParse(value, out var parsed) ? parsed : 0)
                        .Where(value => value > 1).DefaultIfEmpty(500).Max();
                    element.Animation = new SlideAnimation(effect, order + 1, duration / 1000d);
                }
            }
        }
    }
}
