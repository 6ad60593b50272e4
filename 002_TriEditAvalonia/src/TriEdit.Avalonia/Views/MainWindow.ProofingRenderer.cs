using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Draws a wavy line under each proofing issue: red for spelling, blue for grammar.</summary>
    private sealed class ProofingRenderer : IBackgroundRenderer
    {
        /// <summary>
        /// Both pens are shared by every draw and stroke a 1-pixel line.
        /// </summary>
        private static readonly IPen SpellingPen = new Pen(Brushes.Red, 1);
        private static readonly IPen GrammarPen = new Pen(Brushes.RoyalBlue, 1);
        /// <summary>
        /// Starts empty, so Draw returns at once until a proofing run has stored its issues.
        /// </summary>
        public IReadOnlyList<ProofingIssue> Issues { get; set; } = Array.Empty<ProofingIssue>();
        /// <summary>
        /// Drawing on the Selection layer means that invalidating this layer repaints the
        /// squiggles.
        /// </summary>
        public KnownLayer Layer => KnownLayer.Selection;

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            // The geometry needs valid visual lines, so nothing is drawn while the text view is
            // not laid out.
            if (Issues.Count == 0 || !textView.VisualLinesValid || textView.VisualLines.Count == 0) return;
            var documentLength = textView.Document.TextLength;
            foreach (var issue in Issues)
            {
                // Issues from an older version of the text may run past its end; such issues are
                // skipped.
                if (issue.End > documentLength) continue;
                var pen = issue.Kind == ProofingKind.Spelling ? SpellingPen : GrammarPen;
                // A word that wraps gets one rectangle for each visual line it covers, and so one
                // squiggle per line.
                foreach (var rectangle in BackgroundGeometryBuilder.GetRectsForSegment(textView, new SimpleSegment(issue.Start, issue.Length)))
                {
                    var geometry = new StreamGeometry();
                    using (var context = geometry.Open())
                    {
                        // Under the text, not the line's rectangle, which on a paragraph's last line holds the space after it.
                        var middle = rectangle.Center.Y + textView.ScrollOffset.Y;
                        var line = textView.GetVisualLineFromVisualTop(middle);
                        // Takes the text bottom of the wrapped line under the rectangle's centre,
                        // converts it back to view coordinates with the scroll offset, then moves
                        // it up 1 pixel.
                        var y = line.GetTextLineVisualYPosition(line.GetTextLineByVisualYPosition(middle), VisualYPosition.TextBottom) - textView.ScrollOffset.Y - 1;
                        context.BeginFigure(new Point(rectangle.Left, y), false);
                        // Steps of 2 pixels alternate between y−2 and y. For Left 10 and Right 15
                        // the points are (12, y−2), (14, y) and (15, y−2), with the last one
                        // clipped to the rectangle's right edge.
                        for (var x = rectangle.Left; x < rectangle.Right; x += 2)
                            context.LineTo(new Point(Math.Min(x + 2, rectangle.Right), y + ((int)((x - rectangle.Left) / 2) % 2 == 0 ? -2 : 0)));
                        context.EndFigure(false);
                    }
                    // No brush is given, so only the pen's outline is drawn.
                    drawingContext.DrawGeometry(null, pen, geometry);
                }
            }
        }
    }
}
