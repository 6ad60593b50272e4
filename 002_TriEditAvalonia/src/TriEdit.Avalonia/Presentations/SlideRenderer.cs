/*
 * Draws slides in pixels, with Px converting the model's point values. Draw paints the background
 * and then each element in list order, so later elements lie on top. Each element gets a matrix
 * that scales and rotates it about its centre, so the per-type routines draw in a local rectangle
 * starting at zero. An optional function supplies each element's ElementVisual; elements it hides
 * or fades to zero are skipped. Text is laid out paragraph by paragraph with per-run styles, list
 * markers and a shrink-to-fit pass, and pictures are decoded once per byte array and cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Utilities;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;
using TextRun = TriEdit.Core.Documents.TextRun;

namespace TriEdit.Avalonia.Presentations
{
    /// <summary>
    /// Draws a slide's background and its text, picture, shape, table and chart elements.
    /// </summary>
    internal static class SlideRenderer
    {
        /// <summary>
        /// Keyed by array identity, so a decoded bitmap lives as long as the picture's byte array.
        /// A failed decode caches null and is not retried.
        /// </summary>
        private static readonly ConditionalWeakTable<byte[], Bitmap?> Bitmaps = new();
        private static readonly IBrush PromptBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));

        /// <summary>PowerPoint's default text inset, 0.1 inch left/right.</summary>
        public const double Inset = 7.2;

        /// <summary>
        /// Every position and size in the presentation model is in points, and all drawing here is
        /// in pixels.
        /// </summary>
        public static double Px(double points) => DocumentUnits.PointsToPixels(points);

        public static Size SlideSize(PresentationDocument presentation) => new(Px(presentation.SlideWidth), Px(presentation.SlideHeight));

        /// <summary>
        /// Width and height are at least 1 point, so a collapsed element still has a box to
        /// transform and clip.
        /// </summary>
        public static Rect Bounds(SlideElement element) => new(Px(element.X), Px(element.Y), Px(Math.Max(1d, element.Width)), Px(Math.Max(1d, element.Height)));

        /// <summary>
        /// skip leaves out one element by reference, and showPrompts draws placeholder prompts in
        /// empty text boxes. With no visuals function, every element is drawn fully shown.
        /// </summary>
        public static void Draw(DrawingContext context, PresentationDocument presentation, Slide slide, Func<SlideElement, ElementVisual>? visuals = null, SlideElement? skip = null, bool showPrompts = false)
        {
            var theme = presentation.Theme;
            var size = SlideSize(presentation);
            DrawBackground(context, presentation, slide, size);
            foreach (var element in slide.Elements)
            {
                if (ReferenceEquals(element, skip))
                    continue;
                var visual = visuals?.Invoke(element) ?? ElementVisual.Shown;
                // Elements that are hidden or fully transparent are not drawn at all.
                if (!visual.Visible || visual.Opacity <= 0)
                    continue;
                DrawElement(context, presentation, theme, element, visual, showPrompts);
            }
        }

        public static void DrawBackground(DrawingContext context, PresentationDocument presentation, Slide slide, Size size)
        {
            var theme = presentation.Theme;
            context.FillRectangle(RichTextResources.Brush(slide.Background ?? theme.Background), new Rect(size));
            // The second theme colour shows as a strip across the foot of the slide, but only on
            // slides that use the theme background itself; a slide with its own background colour
            // stays uninterrupted.
            if (slide.Background == null && theme.BackgroundAccent is { } accent)
            {
                // The strip covers the bottom 7% of the slide. On a 540 px slide it starts at
                // 502.2 and is 37.8 high, with a theme-accent line along its top that is at least
                // 2 px thick (here 3.24).
                context.FillRectangle(RichTextResources.Brush(accent), new Rect(0, size.Height * 0.93, size.Width, size.Height * 0.07));
                context.FillRectangle(RichTextResources.Brush(theme.Accent), new Rect(0, size.Height * 0.93, size.Width, Math.Max(2d, size.Height * 0.006)));
            }
        }

        public static void DrawElement(DrawingContext context, PresentationDocument presentation, PresentationTheme theme, SlideElement element, ElementVisual visual, bool showPrompts)
        {
            var box = Bounds(element);
            var centre = box.Center;
            // Moves the box centre to the origin, scales, rotates (degrees to radians) and moves
            // back to the centre plus the animation offset, so scale and rotation pivot on the
            // element's centre.
            var transform = Matrix.CreateTranslation(-box.Width / 2, -box.Height / 2)
                * Matrix.CreateScale(visual.Scale, visual.Scale)
                * Matrix.CreateRotation(element.Rotation * Math.PI / 180)
                * Matrix.CreateTranslation(centre.X + visual.OffsetX, centre.Y + visual.OffsetY);
            // Opacity is clamped to 0–1 before it is pushed.
            using (context.PushOpacity(Math.Clamp(visual.Opacity, 0, 1)))
            using (context.PushTransform(transform))
            {
                // From here on, the element draws in its own coordinates, with (0, 0) at its
                // top-left.
                var local = new Rect(box.Size);
                // A Wipe animation clips to the revealed fraction from the left: at 0.25 on a 200
                // px box, only the left 50 px show. At full reveal, no clip is pushed.
                using var reveal = visual.Reveal < 1d ? context.PushClip(new Rect(0, 0, local.Width * Math.Clamp(visual.Reveal, 0d, 1d), local.Height)) : (DrawingContext.PushedState?)null;
                switch (element)
                {
                    case SlideTextElement text:
                        DrawText(context, theme, text, local, showPrompts);
                        break;
                    case SlidePictureElement picture:
                        // A picture that fails to decode is drawn as a grey box.
                        var bitmap = BitmapFor(picture.Data);
                        if (bitmap != null)
                            context.DrawImage(bitmap, new Rect(bitmap.Size), local);
                        else
                            context.DrawRectangle(Brushes.LightGray, new Pen(Brushes.Gray), local);
                        break;
                    case SlideShapeElement shape:
                        DrawShape(context, shape.Shape, local);
                        break;
                    case SlideTableElement table:
                        DrawTable(context, theme, table.Table, local);
                        break;
                    case SlideChartElement chart:
                        // The document's own chart renderer.
                        var view = new ChartView { Chart = chart.Chart };
                        view.Measure(local.Size);
                        view.Arrange(local);
                        view.Render(context);
                        break;
                }
            }
        }

        /// <summary>
        /// Decodes the bytes into a bitmap on first use; any decode failure other than running out
        /// of memory yields null.
        /// </summary>
        internal static Bitmap? BitmapFor(byte[] data) => Bitmaps.GetValue(data, bytes =>
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return null;
            }
        });

        /// <summary>Character format a text element's box is laid out with by default.</summary>
        public static CharacterFormat DefaultFormat(PresentationTheme theme, SlideTextElement element)
            => new()
            {
                FontFamily = element.IsTitle ? theme.HeadingFont : theme.BodyFont,
                FontSize = element.DefaultFontSize,
                Color = element.IsTitle ? theme.TitleColor : theme.TextColor,
                Bold = false,
                Italic = false
            };

        /// <summary>
        /// Fill and outline cover the whole box. Text goes in a box inset by the default left/right
        /// margin and by 3.6 points top and bottom, and nothing is drawn if that leaves 2 px or
        /// less.
        /// </summary>
        public static void DrawText(DrawingContext context, PresentationTheme theme, SlideTextElement element, Rect box, bool showPrompts)
        {
            if (element.Fill != null)
                context.FillRectangle(RichTextResources.Brush(element.Fill), box);
            if (element.Outline != null)
                context.DrawRectangle(new Pen(RichTextResources.Brush(element.Outline), 1), box);
            var inner = box.Deflate(new Thickness(Px(Inset), Px(3.6)));
            if (inner.Width <= 2 || inner.Height <= 2)
                return;

            var defaults = DefaultFormat(theme, element);
            // An empty box draws only its prompt, and only when prompts are requested.
            if (element.IsEmpty)
            {
                if (!showPrompts || element.Prompt.Length == 0)
                    return;
                var prompt = element.Prompt;
                var typeface = RichTextResources.Typeface(defaults.FontFamily!, italic: false);
                // Prompts use the default size (18 points when unset), shrunk to 80% outside
                // titles.
                var size = Px(defaults.FontSize ?? 18) * (element.IsTitle ? 1 : 0.8);
                var promptLayout = new TextLayout(prompt, typeface, size, PromptBrush,
                    textAlignment: element.Paragraphs.FirstOrDefault()?.Format.Alignment == ParagraphAlignment.Center ? TextAlignment.Center : TextAlignment.Left,
                    textWrapping: TextWrapping.Wrap, maxWidth: inner.Width);
                // The prompt follows the box's vertical anchor, as real text does.
                var promptOrigin = element.Anchor switch
                {
                    SlideTextAnchor.Middle => inner.Top + (inner.Height - promptLayout.Height) / 2,
                    SlideTextAnchor.Bottom => inner.Bottom - promptLayout.Height,
                    _ => inner.Top
                };
                promptLayout.Draw(context, new Point(inner.Left, promptOrigin));
                return;
            }

            var scale = 1d;
            var layouts = Layout(element, defaults, inner.Width, scale);
            var total = TotalHeight(layouts);
            // Text that is bigger than its box shrinks to fit the way PowerPoint's AutoFit does,
            // rather than running off the bottom of the slide.
            if (total > inner.Height && element.Placeholder != PlaceholderKind.None)
            {
                // The scale is the ratio of available room to needed height, but never below 0.4:
                // a 300 px stack in a 200 px box is laid out again at about 0.67. The new height
                // is used as is, with no further pass, and text that is not a placeholder keeps
                // scale 1.
                scale = Math.Max(0.4, inner.Height / total);
                layouts = Layout(element, defaults, inner.Width, scale);
                total = TotalHeight(layouts);
            }

            // The anchor sets where the whole paragraph stack starts: Middle centres it, and
            // Bottom ends it at the inner bottom edge.
            var y = element.Anchor switch
            {
                SlideTextAnchor.Middle => inner.Top + (inner.Height - total) / 2,
                SlideTextAnchor.Bottom => inner.Bottom - total,
                _ => inner.Top
            };
            foreach (var paragraph in layouts)
            {
                y += paragraph.SpaceBefore;
                if (paragraph.Marker != null)
                {
                    var markerLayout = new TextLayout(paragraph.Marker, paragraph.MarkerTypeface, paragraph.MarkerSize, paragraph.MarkerBrush);
                    // The marker sits 22 points (times the scale) left of the paragraph's text
                    // indent, inside the list indent.
                    markerLayout.Draw(context, new Point(inner.Left + paragraph.Indent - Px(22 * scale), y));
                }
                paragraph.Layout.Draw(context, new Point(inner.Left + paragraph.Indent, y));
                y += paragraph.Layout.Height + paragraph.SpaceAfter;
            }
        }

        /// <summary>
        /// Sums each paragraph's space before, laid-out height and space after, matching how
        /// DrawText advances y.
        /// </summary>
        private static double TotalHeight(System.Collections.Generic.List<LaidOutParagraph> layouts)
            => layouts.Sum(item => item.SpaceBefore + item.Layout.Height + item.SpaceAfter);

        /// <summary>
        /// One laid-out paragraph: its text layout, the spacing around it, an optional list marker
        /// with that marker's size, brush and typeface, and the left indent of its text.
        /// </summary>
        private sealed record LaidOutParagraph(
            TextLayout Layout,
            double SpaceBefore,
            double SpaceAfter,
            string? Marker,
            double MarkerSize,
            IBrush MarkerBrush,
            Typeface MarkerTypeface,
            double Indent);

        /// <summary>
        /// Builds one TextLayout per paragraph. The scale multiplies every size in points before
        /// conversion to pixels.
        /// </summary>
        private static System.Collections.Generic.List<LaidOutParagraph> Layout(SlideTextElement element, CharacterFormat defaults, double width, double scale)
        {
            var result = new System.Collections.Generic.List<LaidOutParagraph>();
            var number = 0;
            foreach (var paragraph in element.Paragraphs)
            {
                var format = paragraph.Format;
                // Numbering counts consecutive numbered paragraphs and restarts after any other
                // paragraph: numbered, numbered, bulleted, numbered gives 1, 2, no number, 1.
                number = format.List == ListKind.Numbered ? number + 1 : 0;
                // Only non-empty text runs count; other inline content is left out of the layout.
                var runs = paragraph.Inlines.OfType<TextRun>().Where(run => run.Text.Length > 0).ToList();
                var text = string.Concat(runs.Select(run => run.Text));
                // The first run's merged format supplies the paragraph's base typeface, size and
                // colour, which the marker also uses.
                var first = defaults.Merge(runs.FirstOrDefault()?.Format ?? CharacterFormat.Empty);
                var fontSize = Px((first.FontSize ?? 18) * scale);
                var spans = new System.Collections.Generic.List<ValueSpan<TextRunProperties>>();
                var start = 0;
                var lineHeight = fontSize;
                // Each run becomes a style span over its character range in the joined text: runs
                // "Hi" and "there" give spans (0, 2) and (2, 5).
                foreach (var run in runs)
                {
                    var merged = defaults.Merge(run.Format);
                    var runSize = Px((merged.FontSize ?? 18) * scale);
                    var adjusted = merged.Baseline is BaselinePosition.Superscript or BaselinePosition.Subscript;
                    // Superscript and subscript runs are drawn at 65% size.
                    var size = runSize * (adjusted ? 0.65 : 1);
                    // lineHeight tracks the largest run size, which line spacing is based on.
                    lineHeight = Math.Max(lineHeight, size);
                    var typeface = RichTextResources.Typeface(merged.FontFamily!, merged.Bold == true, merged.Italic == true);
                    var decorations = RichTextResources.Decorations(merged.Underline == true, merged.Strikethrough == true);
                    IBrush brush = RichTextResources.Brush(merged.Color);
                    IBrush? highlight = merged.Highlight is null ? null : RichTextResources.Brush(merged.Highlight);
                    var alignment = merged.Baseline switch
                    {
                        BaselinePosition.Superscript => BaselineAlignment.Superscript,
                        BaselinePosition.Subscript => BaselineAlignment.Subscript,
                        _ => BaselineAlignment.Baseline
                    };
                    var props = new GenericTextRunProperties(typeface, size, decorations, brush, highlight, alignment);
                    // Ligatures are turned off for each run as well as for the whole layout.
                    spans.Add(new ValueSpan<TextRunProperties>(start, run.Text.Length, NoLigatureRunProperties.For(props)));
                    start += run.Text.Length;
                }
                // List paragraphs indent 26 points plus 28 per level, then IndentLeft: level 1
                // with IndentLeft 0 gives 54 points, times the scale.
                var indent = format.List == ListKind.None ? Px(format.IndentLeft * scale) : Px((26 + format.ListLevel * 28 + format.IndentLeft) * scale);
                // A line-spacing multiple applies to 1.2 times the largest run size; without one,
                // NaN keeps the layout's own line height.
                var lineSpacing = format.LineSpacing is { } spacing ? lineHeight * 1.2 * spacing : double.NaN;
                // An empty paragraph is laid out as one space so it still takes up a line's
                // height.
                var layout = new TextLayout(text.Length == 0 ? " " : text,
                    RichTextResources.Typeface(first.FontFamily!, first.Bold == true, first.Italic == true),
                    fontSize, RichTextResources.Brush(first.Color),
                    textAlignment: format.Alignment switch
                    {
                        ParagraphAlignment.Center => TextAlignment.Center,
                        ParagraphAlignment.Right => TextAlignment.Right,
                        ParagraphAlignment.Justify => TextAlignment.Justify,
                        _ => TextAlignment.Left
                    },
                    textWrapping: TextWrapping.Wrap,
                    maxWidth: Math.Max(10, width - indent),
                    lineHeight: lineSpacing,
                    fontFeatures: RichTextResources.NoLigatures,
                    textStyleOverrides: spans.Count == 0 ? null : spans);
                // Bullets alternate between two glyphs by level parity, and numbered markers use
                // the running count.
                var marker = format.List switch
                {
                    ListKind.Bulleted => format.ListLevel % 2 == 0 ? "•" : "–",
                    ListKind.Numbered => $"{number}.",
                    _ => null
                };
                // Empty paragraphs get no marker, though they still advance the numbering.
                if (text.Length == 0)
                    marker = null;
                result.Add(new LaidOutParagraph(layout, Px((format.SpaceBefore ?? 0) * scale), Px((format.SpaceAfter ?? 0) * scale),
                    marker, fontSize, RichTextResources.Brush(first.Color), RichTextResources.Typeface(first.FontFamily!), indent));
            }
            return result;
        }

        public static void DrawShape(DrawingContext context, ShapeModel shape, Rect box)
        {
            // A negative stroke thickness is treated as none.
            var thickness = Math.Max(0, Px(shape.StrokeThickness));
            // Shrinking by half the stroke plus 0.5 px keeps the outline inside the box; if that
            // leaves nothing, the full box is used.
            var inset = box.Deflate(thickness / 2 + 0.5);
            if (inset.Width <= 0 || inset.Height <= 0)
                inset = box;
            var pen = thickness > 0 ? new Pen(RichTextResources.Brush(shape.Stroke), thickness) : null;
            if (shape.Kind == ShapeKind.Line)
            {
                // A line shape is the box diagonal from top-left to bottom-right, stroked in the
                // shape's fill colour and at least 1 px wide.
                context.DrawLine(new Pen(RichTextResources.Brush(shape.Fill), Math.Max(1, thickness)), box.TopLeft, box.BottomRight);
                return;
            }
            var geometry = ShapeView.CreateGeometry(shape.Kind, inset);
            context.DrawGeometry(RichTextResources.Brush(shape.Fill), pen, geometry);
            if (string.IsNullOrWhiteSpace(shape.Text))
                return;
            // Shape text is centred horizontally with 7 points of padding on each side and centred
            // vertically in the inset box.
            var layout = new TextLayout(shape.Text,
                RichTextResources.Typeface(shape.FontFamily ?? "Calibri", shape.Bold, shape.Italic),
                Px(shape.FontSize ?? 18),
                RichTextResources.Brush(shape.TextColor),
                textAlignment: TextAlignment.Center,
                textWrapping: TextWrapping.Wrap,
                maxWidth: Math.Max(10, inset.Width - Px(14)),
                fontFeatures: RichTextResources.NoLigatures,
                textDecorations: shape.Underline ? TextDecorations.Underline : null);
            layout.Draw(context, new Point(inset.X + Px(7), inset.Y + (inset.Height - layout.Height) / 2));
        }

        public static void DrawTable(DrawingContext context, PresentationTheme theme, TableModel table, Rect box)
        {
            // The row and column counts are raised to 1 only for sizing; a table with no rows
            // draws nothing.
            var rows = Math.Max(1, table.Rows.Count);
            var columns = Math.Max(1, table.ColumnCount);
            var cellWidth = box.Width / columns;
            var cellHeight = box.Height / rows;
            var accent = RichTextResources.Brush(theme.Accent);
            // Two fixed shades band the body rows, and white borders separate the cells.
            var shade = new SolidColorBrush(Color.Parse("#E9EBF5"));
            var shadeAlt = new SolidColorBrush(Color.Parse("#CFD5EA"));
            var border = new Pen(Brushes.White, 1.5);
            for (var row = 0; row < table.Rows.Count; row++)
            {
                var header = table.HeaderRow && row == 0;
                for (var column = 0; column < columns; column++)
                {
                    var cell = new Rect(box.X + column * cellWidth, box.Y + row * cellHeight, cellWidth, cellHeight);
                    // Banding starts with the first body row. With a header, rows 1, 3 and 5 take
                    // the first shade and rows 2 and 4 the second; without one, rows 0 and 2 take
                    // the first.
                    context.FillRectangle(header ? accent : (row % 2 == (table.HeaderRow ? 1 : 0) ? shade : shadeAlt), cell);
                    context.DrawRectangle(border, cell);
                    // Where a row has fewer cells than columns, the missing cells show empty.
                    var text = column < table.Rows[row].Cells.Count ? table.Rows[row].Cells[column] : string.Empty;
                    if (text.Length == 0)
                        continue;
                    // Header text uses the bold flag and is white on the accent colour, body text
                    // is black, and all text is 16 points, wrapped with 5 points of padding on
                    // each side.
                    var layout = new TextLayout(text, RichTextResources.Typeface(theme.BodyFont, header), Px(16),
                        header ? Brushes.White : Brushes.Black, textWrapping: TextWrapping.Wrap,
                        maxWidth: Math.Max(10, cell.Width - Px(10)), maxHeight: cell.Height,
                        fontFeatures: RichTextResources.NoLigatures);
                    // Text is clipped to its cell and centred vertically in it.
                    using (context.PushClip(cell))
                        layout.Draw(context, new Point(cell.X + Px(5), cell.Y + (cell.Height - layout.Height) / 2));
                }
            }
        }
    }
}
