/*
 * Handles freehand ink on the document canvas and builds several ribbon flyout menus. Pointer
 * handlers on DocumentInkCanvas use PagePoint to turn canvas pixels into a page index and a
 * page-relative point. While a stroke is drawn, a live Polyline grows; on release the stroke is
 * committed to the view model's Ink list. The eraser removes strokes whose segments pass near the
 * pointer, then RenderInk rebuilds every polyline from that list. The fields _inkMode,
 * _currentStroke, _currentStrokeLine and _currentStrokePage carry state from press through move to
 * release, and the menu builders wire buttons to editor or view-model calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    private enum InkMode { None, Pen, Highlighter, Eraser }

    /// <summary>
    /// Hit testing on the ink canvas is on only while a mode is active, so in None mode pointer
    /// input falls through to the editor underneath; leaving ink mode also focuses the body editor
    /// so typing resumes.
    /// </summary>
    private void SetInkMode(InkMode mode, MainWindowViewModel viewModel)
    {
        _inkMode = mode;
        DocumentInkCanvas.IsHitTestVisible = mode != InkMode.None;
        DocumentInkCanvas.Cursor = mode == InkMode.Eraser ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Cross);
        viewModel.SetRibbonStatus(mode switch
        {
            InkMode.Pen => "Drawing with the pen. Press Esc or choose Stop Drawing to type again.",
            InkMode.Highlighter => "Highlighting. Press Esc or choose Stop Drawing to type again.",
            InkMode.Eraser => "Eraser: drag over strokes to remove them. Press Esc to stop.",
            _ => "Drawing stopped."
        });
        if (mode == InkMode.None)
            DocumentBodyEditor.Focus();
    }

    private bool IsInking => _inkMode != InkMode.None;

    /// <summary>
    /// Pages are stacked every geometry.Stride pixels, so the page index is Y divided by Stride.
    /// Positions above the first page, or in the gap below a page's Height, return null, as does a
    /// geometry with no width yet. Example: with Stride 1100 and Height 1056, Y 2250 gives page 2
    /// and y 50, while Y 2160 gives y 1060, past the height, so null. X and y come back in points.
    /// </summary>
    private (int Page, InkPoint Point)? PagePoint(Point position)
    {
        var geometry = _appliedPageGeometry;
        if (geometry.Width <= 0) return null;
        var page = (int)Math.Floor(position.Y / geometry.Stride);
        if (page < 0) return null;
        var y = position.Y - page * geometry.Stride;
        if (y > geometry.Height) return null;
        return (page, new InkPoint(DocumentUnits.PixelsToPoints(position.X), DocumentUnits.PixelsToPoints(y)));
    }

    private void InkCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsInking || DataContext is not MainWindowViewModel viewModel) return;
        var position = e.GetPosition(DocumentInkCanvas);
        e.Handled = true;
        if (_inkMode == InkMode.Eraser)
        {
            // Capture keeps move and release events coming to the canvas while the button is held;
            // the eraser acts at the press point at once and starts no stroke.
            e.Pointer.Capture(DocumentInkCanvas);
            EraseAt(position, viewModel);
            return;
        }
        // A press outside any page starts nothing, so later moves see a null _currentStroke and do
        // nothing.
        if (PagePoint(position) is not var (page, inkPoint)) return;
        e.Pointer.Capture(DocumentInkCanvas);
        // The stroke is kept twice: as page-relative points for the model and as raw canvas pixels
        // in the live polyline for display.
        _currentStroke = [inkPoint];
        _currentStrokePage = page;
        var highlighter = _inkMode == InkMode.Highlighter;
        // While drawing, the highlighter preview uses a fixed 12-point width and the pen uses
        // _penThickness.
        _currentStrokeLine = CreateStrokeLine(highlighter ? _highlighterColor : _penColor, highlighter ? 12 : _penThickness, highlighter);
        _currentStrokeLine.Points = new global::Avalonia.Collections.AvaloniaList<Point> { position };
        DocumentInkCanvas.Children.Add(_currentStrokeLine);
    }

    private void InkCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!IsInking || DataContext is not MainWindowViewModel viewModel) return;
        var position = e.GetPosition(DocumentInkCanvas);
        if (_inkMode == InkMode.Eraser)
        {
            // In eraser mode, moves erase only while the left button is down, so hovering removes
            // nothing.
            if (e.GetCurrentPoint(DocumentInkCanvas).Properties.IsLeftButtonPressed)
                EraseAt(position, viewModel);
            return;
        }
        if (_currentStroke is null || _currentStrokeLine is null) return;
        // Points off the page where the stroke began are dropped, so a stroke stays on one page;
        // it picks up again if the pointer returns.
        if (PagePoint(position) is not var (page, inkPoint) || page != _currentStrokePage) return;
        var previous = _currentStroke[^1];
        // Moves whose summed X and Y change is under 0.6 points are skipped; e.g. from (10, 10) to
        // (10.2, 10.3) the sum is 0.5, so no point is added.
        if (Math.Abs(previous.X - inkPoint.X) + Math.Abs(previous.Y - inkPoint.Y) < 0.6) return;
        _currentStroke.Add(inkPoint);
        // An existing AvaloniaList is appended in place; any other points collection is copied
        // into a new list with the position added.
        if (_currentStrokeLine.Points is global::Avalonia.Collections.AvaloniaList<Point> points)
            points.Add(position);
        else
            _currentStrokeLine.Points = new global::Avalonia.Collections.AvaloniaList<Point>(_currentStrokeLine.Points) { position };
    }

    private void InkCanvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Release also runs in eraser mode; FinishStroke then finds no stroke and returns.
        e.Pointer.Capture(null);
        FinishStroke();
    }

    private void FinishStroke()
    {
        if (_currentStroke is null || DataContext is not MainWindowViewModel viewModel)
        {
            _currentStroke = null;
            return;
        }
        var points = _currentStroke;
        _currentStroke = null;
        _currentStrokeLine = null;
        // A single click gets a second point half a point away so the stroke has a segment and
        // shows as a dot.
        if (points.Count == 1)
            points.Add(new InkPoint(points[0].X + 0.5, points[0].Y + 0.5));
        // Highlighter or pen is chosen from _inkMode at release time, and the stored highlighter
        // thickness is 9 points.
        var highlighter = _inkMode == InkMode.Highlighter;
        viewModel.Ink.Add(new InkStroke(_currentStrokePage, points, highlighter ? _highlighterColor : _penColor, highlighter ? 9 : _penThickness, highlighter));
        viewModel.SetRibbonStatus(highlighter ? "Highlighter stroke added." : "Pen stroke added.", true);
    }

    private void EraseAt(Point position, MainWindowViewModel viewModel)
    {
        if (PagePoint(position) is not var (page, point)) return;
        // The hit radius is 8 pixels in points, widened per stroke by half its thickness so
        // touching the painted edge counts.
        var radius = DocumentUnits.PixelsToPoints(8);
        var changed = false;
        // Walking backward lets RemoveAt run without shifting unvisited indices, and every stroke
        // under the pointer goes in one pass.
        for (var i = viewModel.Ink.Count - 1; i >= 0; i--)
        {
            var stroke = viewModel.Ink[i];
            if (stroke.PageIndex != page || !StrokeHits(stroke, point, radius + stroke.Thickness / 2)) continue;
            viewModel.Ink.RemoveAt(i);
            changed = true;
        }
        if (!changed) return;
        // The page count is at least 1 so strokes on page 0 still draw when the layout reports no
        // pages.
        RenderInk(_appliedPageGeometry, Math.Max(1, _documentPageLayout.Pages.Count));
        viewModel.SetRibbonStatus("Ink erased.", true);
    }

    /// <summary>
    /// Each point is paired with the next; the last is paired with itself, so a one-point stroke is
    /// tested as a point and an empty stroke never hits.
    /// </summary>
    private static bool StrokeHits(InkStroke stroke, InkPoint point, double radius)
    {
        for (var i = 0; i < stroke.Points.Count; i++)
        {
            var a = stroke.Points[i];
            var b = i + 1 < stroke.Points.Count ? stroke.Points[i + 1] : a;
            if (DistanceToSegment(point, a, b) <= radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Projects p onto segment ab, clamping t to 0..1 to get the nearest point on the segment; a
    /// zero-length segment uses a. Example: a (0, 0), b (10, 0), p (15, 3) gives t 1.5, clamped to
    /// 1, nearest point (10, 0), distance √34 ≈ 5.83.
    /// </summary>
    private static double DistanceToSegment(InkPoint p, InkPoint a, InkPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        var x = a.X + t * dx - p.X;
        var y = a.Y + t * dy - p.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Thickness comes in points and is converted to pixels; the line is not hit-test visible, so
    /// it never takes pointer events meant for the canvas.
    /// </summary>
    private static global::Avalonia.Controls.Shapes.Polyline CreateStrokeLine(string color, double thicknessPoints, bool highlighter)
    {
        // An unparsable color falls back to black, and highlighters use 45% opacity so text
        // beneath stays readable.
        var brush = new SolidColorBrush(Color.TryParse(color, out var parsed) ? parsed : Colors.Black, highlighter ? 0.45 : 1);
        return new global::Avalonia.Controls.Shapes.Polyline
        {
            Stroke = brush,
            StrokeThickness = DocumentUnits.PointsToPixels(thicknessPoints),
            StrokeJoin = PenLineJoin.Round,
            StrokeLineCap = highlighter ? PenLineCap.Square : PenLineCap.Round,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Clearing the children first drops any live polyline. Strokes on pages at or beyond
    /// pageCount, or with no points, are skipped, and each point is shifted down by page index
    /// times Stride, the inverse of PagePoint.
    /// </summary>
    private void RenderInk(DocumentPageGeometry geometry, int pageCount)
    {
        DocumentInkCanvas.Children.Clear();
        if (DataContext is not MainWindowViewModel viewModel || geometry.Width <= 0) return;
        foreach (var stroke in viewModel.Ink)
        {
            if (stroke.PageIndex >= pageCount || stroke.Points.Count == 0) continue;
            var pageOffset = stroke.PageIndex * geometry.Stride;
            var line = CreateStrokeLine(stroke.Color, stroke.Thickness, stroke.IsHighlighter);
            line.Points = new global::Avalonia.Collections.AvaloniaList<Point>(stroke.Points.Select(point =>
                new Point(DocumentUnits.PointsToPixels(point.X), pageOffset + DocumentUnits.PointsToPixels(point.Y))));
            DocumentInkCanvas.Children.Add(line);
        }
    }

    private void ShowLineSpacingMenu(Control? anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(260);
        panel.Children.Add(CreateMenuTitle("Line Spacing"));
        var current = CurrentLineSpacing(editor, viewModel);
        foreach (var spacing in new[] { 1.0, 1.15, 1.5, 2.0, 2.5, 3.0 })
        {
            var label = spacing.ToString("0.0#", CultureInfo.CurrentCulture);
            // A preset gets a check mark when within 0.01 of the current spacing, so 1.149 marks
            // 1.15; the "0.0#" format shows 1.0, 1.15 and 2.5.
            panel.Children.Add(CreateMenuButton(Math.Abs(current - spacing) < 0.01 ? "✓" : string.Empty, label, () =>
            {
                SetLineSpacing(editor, spacing, viewModel);
                flyout.Hide();
            }));
        }
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("↧", "Add Space Before Paragraph", () =>
        {
            ChangeParagraphSpacing(editor, before: 12, after: null, viewModel);
            flyout.Hide();
        }));
        panel.Children.Add(CreateMenuButton("↥", "Remove Space After Paragraph", () =>
        {
            ChangeParagraphSpacing(editor, before: null, after: 0, viewModel);
            flyout.Hide();
        }));
        panel.Children.Add(CreateMenuButton("↺", "Reset Paragraph Spacing", () =>
        {
            ResetParagraphSpacing(editor, viewModel);
            flyout.Hide();
        }));
        // The paragraph dialog entry is offered only for the document editor, and the flyout is
        // hidden before the dialog opens.
        if (IsDocumentEditor(editor))
        {
            panel.Children.Add(CreateMenuButton("Paragraph Dialog", "Line Spacing Options…", () =>
            {
                flyout.Hide();
                ShowParagraphDialogAsync(editor, viewModel);
            }));
        }
        flyout.Content = CreateMenuContainer(panel);
        if (anchor is not null) flyout.ShowAt(anchor);
    }

    private void ShowAlignmentMenu(Control? anchor, object? editor, MainWindowViewModel viewModel)
    {
        // Alignment needs a target editor, so without one only a status hint is shown and no menu
        // opens.
        if (editor is null)
        {
            viewModel.SetRibbonStatus("Click inside an editable area first.");
            return;
        }
        var flyout = new Flyout();
        var panel = CreateMenuPanel(214);
        panel.Children.Add(CreateMenuTitle("Alignment"));
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 2) };
        foreach (var alignment in new[] { ParagraphAlignment.Left, ParagraphAlignment.Center, ParagraphAlignment.Right, ParagraphAlignment.Justify })
        {
            options.Children.Add(CreateAlignmentOptionButton(alignment, () =>
            {
                ApplyAlignment(editor, alignment, viewModel);
                flyout.Hide();
            }));
        }
        panel.Children.Add(options);
        flyout.Content = CreateMenuContainer(panel);
        if (anchor is not null) flyout.ShowAt(anchor);
    }

    private void ShowBorderOptionsMenu(Control? anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(286);
        panel.Children.Add(CreateMenuTitle("Page Border"));
        panel.Children.Add(CreateMenuTitle("Weight"));
        var weights = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        // Weight 0 is labeled "None"; each chip sends its numeric weight to the view model.
        foreach (var (label, weight) in new (string Label, double Weight)[] { ("None", 0), ("1", 1), ("2", 2), ("3", 3), ("4", 4) })
            weights.Children.Add(CreateChipButton(label, () => { viewModel.SetPageBorderWeight(weight); flyout.Hide(); }));
        panel.Children.Add(weights);
        panel.Children.Add(CreateMenuTitle("Style"));
        var styles = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        foreach (var style in new[] { "Solid", "Dashed", "Dotted", "None" })
            styles.Children.Add(CreateChipButton(style, () => { viewModel.SetPageBorderStyle(style); flyout.Hide(); }));
        panel.Children.Add(styles);
        panel.Children.Add(CreateMenuTitle("Color"));
        var colors = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        // Each color button passes both the display name and the parsed color to the view model.
        foreach (var (name, value) in new[] { ("Gray", "#D5D5D5"), ("Cyan", "#4CB6D4"), ("Red", "#EF4444"), ("Gold", "#F2C94C"), ("Green", "#22C55E"), ("Black", "#111827") })
            colors.Children.Add(CreateColorButton(Color.Parse(value), name, () => { viewModel.SetPageBorderColor(name, Color.Parse(value)); flyout.Hide(); }));
        panel.Children.Add(colors);
        panel.Children.Add(CreateMenuNote("The default thin grey border only marks the page edge on screen. Other borders are printed and saved."));
        flyout.Content = CreateMenuContainer(panel);
        if (anchor is not null) flyout.ShowAt(anchor);
    }

    private void ShowPageNumberMenu(Control? anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(270);
        panel.Children.Add(CreateMenuTitle("Page Number"));
        Option("Bottom of page: 1", () => viewModel.SetPageNumberPlacement("bottom", PageNumberFormats.Simple));
        Option("Bottom of page: Page 1 of 5", () => viewModel.SetPageNumberPlacement("bottom", PageNumberFormats.PageOfTotal));
        Option("Top of page: 1", () => viewModel.SetPageNumberPlacement("top", PageNumberFormats.Simple));
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("✕", "Remove Page Numbers", () => viewModel.RemovePageNumber()));
        ShowMenuFlyout(anchor!, panel, flyout);

        // The local Option function captures panel and flyout, so entries appear in call order and
        // each hides the flyout after its action.
        void Option(string label, Action action)
        {
            panel.Children.Add(CreateMenuButton(string.Empty, label, () => { action(); flyout.Hide(); }));
        }
    }

    /// <summary>
    /// Null input becomes empty. The longer field patterns are removed first, so "Page {PAGE} of
    /// {NUMPAGES}" vanishes whole instead of leaving "Page  of"; matching ignores case and the
    /// result is trimmed.
    /// </summary>
    private static string RemoveFields(string text) => (text ?? string.Empty)
        .Replace("Page {PAGE} of {NUMPAGES}", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Replace("Page {PAGE}", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Replace("{PAGE}", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Replace("{NUMPAGES}", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Trim();
}
