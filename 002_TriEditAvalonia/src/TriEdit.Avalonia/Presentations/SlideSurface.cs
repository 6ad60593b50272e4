/*
 * Draws a slide through SlideRenderer, then adds dashed outlines for empty placeholder text,
 * animation order badges, and a rotated selection frame with eight handles. A pointer press
 * resizes from a handle, selects, starts a move, or raises EditRequested. EditRequested is also
 * raised by a double-click, a repeat click inside a selected text box, Enter or F2, or typed text.
 * Drag state lives in _drag, _handle, _dragStart and _original from BeginDrag until release. Each
 * pointer move recomputes geometry from _original plus the total offset, so steps never
 * accumulate. Changing fires once before the first real change and Changed after it, pairing each
 * drag or arrow-key nudge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Presentations;

// The interactive slide: renders one slide with the shared SlideRenderer and adds
// object selection, dragging, and resizing handles.
// All geometry is in slide points, so what is shown is exactly what the .pptx stores.
public sealed class SlideSurface : Control
{
    private static readonly IPen SelectionPen = new Pen(new SolidColorBrush(Color.Parse("#2B579A")), 1.5);
    private static readonly IPen DashedPen = new Pen(
        new SolidColorBrush(Color.Parse("#8A8A8A")), 1.0,
        new DashStyle(new[] { 4d, 3d }, 0));
    private static readonly IBrush HandleFill = Brushes.White;
    private static readonly IBrush BadgeFill = new SolidColorBrush(Color.Parse("#2B579A"));

    /// <summary>
    /// Side length of each square handle, in slide units; hit tests grow it by 3 on every side.
    /// </summary>
    private const double HandleSize = 8;
    /// <summary>
    /// Move shifts only X and Y; Resize moves the edges chosen by _handle.
    /// </summary>
    private enum Drag { None, Move, Resize }
    private Drag _drag = Drag.None;
    private int _handle;                 // 0-7, clockwise from top-left
    private Point _dragStart;
    /// <summary>
    /// Element geometry captured at BeginDrag; every pointer move is computed from this plus the
    /// total pointer offset.
    /// </summary>
    private (double X, double Y, double W, double H) _original;
    /// <summary>
    /// Set once Changing has been raised for the current gesture; release raises Changed only when
    /// it is set.
    /// </summary>
    private bool _changeAnnounced;

    public PresentationDocument? Presentation { get; set; }
    public Slide? Slide { get; set; }
    public SlideElement? Selected { get; private set; }

    // Whether the animation order badges are drawn beside animated elements.
    public bool ShowAnimationBadges { get; set; } = true;

    // The text element (if any) the host is currently editing in place. The renderer skips
    // it, because the editor occupies the same rectangle; without this the stored text and the
    // typed text would render on top of one another the moment editing begins.
    public SlideElement? Editing { get; set; }

    public event EventHandler? SelectionChanged;
    public event EventHandler? Changing;    // a drag is about to modify the slide
    public event EventHandler? Changed;     // ... and has finished
    public event EventHandler<SlideEditRequest>? EditRequested;

    public SlideSurface()
    {
        Focusable = true;
        ClipToBounds = false;
    }

    /// <summary>
    /// Clears the selection when a different slide is passed or the selected element is no longer
    /// in it, then sizes the control to the slide's native size.
    /// </summary>
    public void Refresh(PresentationDocument presentation, Slide slide)
    {
        Presentation = presentation;
        if (!ReferenceEquals(slide, Slide) || (Selected is not null && slide?.Elements.Contains(Selected) != true))
            Selected = null;
        Slide = slide;
        var size = SlideRenderer.SlideSize(presentation);
        Width = size.Width;
        Height = size.Height;
        InvalidateVisual();
    }

    public void Select(SlideElement? element)
    {
        // Re-selecting the current element returns early, so SelectionChanged fires only on an
        // actual change.
        if (ReferenceEquals(element, Selected)) return;
        Selected = element;
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext context)
    {
        if (Presentation is null || Slide is null) return;
        SlideRenderer.Draw(context, Presentation, Slide, null, Editing, true);

        // Placeholder outlines for empty text areas.
        foreach (var text in Slide.Elements.OfType<SlideTextElement>())
            if (text.IsEmpty && text.Placeholder != PlaceholderKind.None && !ReferenceEquals(text, Selected))
                context.DrawRectangle(DashedPen, SlideRenderer.Bounds(text));

        // Each badge is a 20x18 box starting 22 units left of the element's top-left, leaving a
        // 2-unit gap, with the order number centred inside.
        if (ShowAnimationBadges)
        foreach (var element in Slide.Elements.Where(element => element.Animation is { Effect: not AnimationEffect.None }))
        {
            var bounds = SlideRenderer.Bounds(element);
            var badge = new Rect(bounds.X - 22, bounds.Y, 20, 18);
            context.FillRectangle(BadgeFill, badge, 3f);
            var number = new FormattedText(element.Animation!.Order.ToString(System.Globalization.CultureInfo.CurrentCulture),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI, Inter"), 11, Brushes.White);
            context.DrawText(number, new Point(badge.X + (badge.Width - number.Width) / 2,
                badge.Y + (badge.Height - number.Height) / 2));
        }

        // Frame and handles are drawn in the element's rotated frame: move the centre to the
        // origin, rotate by Rotation degrees, move back, so the frame turns about the element's
        // own centre.
        var selected = Selected;
        if (selected is null) return;
        var b = SlideRenderer.Bounds(selected);
        var center = b.Center;
        using (context.PushTransform(
                   Matrix.CreateTranslation(-center.X, -center.Y)
                   * Matrix.CreateRotation(selected.Rotation * Math.PI / 180)
                   * Matrix.CreateTranslation(center.X, center.Y)))
        {
            context.DrawRectangle(SelectionPen, b);
            foreach (var handle in Handles(b))
                context.DrawRectangle(HandleFill, SelectionPen, handle);
        }
    }

    // Handles, clockwise from the top-left corner.
    private static IEnumerable<Rect> Handles(Rect bounds)
    {
        var half = HandleSize / 2;
        foreach (var (x, y) in HandlePoints(bounds))
            yield return new Rect(x - half, y - half, HandleSize, HandleSize);
    }

    /// <summary>
    /// Index order is what the resize switch relies on: 0 top-left, 1 top middle, 2 top-right, 3
    /// right middle, 4 bottom-right, 5 bottom middle, 6 bottom-left, 7 left middle.
    /// </summary>
    private static (double X, double Y)[] HandlePoints(Rect b) =>
    [
        (b.Left, b.Top), (b.Center.X, b.Top), (b.Right, b.Top),
        (b.Right, b.Center.Y), (b.Right, b.Bottom), (b.Center.X, b.Bottom),
        (b.Left, b.Bottom), (b.Left, b.Center.Y)
    ];

    public SlideElement? ElementAt(Point point)
    {
        if (Slide is null) return null;
        // Topmost first: the last element is drawn on top.
        for (var i = Slide.Elements.Count - 1; i >= 0; i--)
        {
            var element = Slide.Elements[i];
            // Inflating by 2 lets a point just outside an element still hit it, e.g. x=102 for an
            // element ending at 100; rotation is not taken into account here.
            var bounds = SlideRenderer.Bounds(element).Inflate(2);
            if (bounds.Contains(point)) return element;
        }
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var point = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;

        // Handles of the current selection are tested before any element, so a press on a handle
        // resizes even when another element lies on top.
        var selected = Selected;
        if (selected is not null)
        {
            var selectedBounds = SlideRenderer.Bounds(selected);
            var handles = Handles(selectedBounds).ToList();
            // The pointer is unrotated because the handles were drawn in the element's rotated
            // frame; a left press within 3 units of a handle starts a resize.
            var local = Unrotate(point, selectedBounds.Center, selected.Rotation);
            for (var i = 0; i < handles.Count; i++)
            {
                var handle = handles[i];
                var hit = handle.Inflate(3);
                if (!hit.Contains(local) || !properties.IsLeftButtonPressed) continue;
                BeginDrag(Drag.Resize, point, selected);
                _handle = i;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        // A press on empty slide area clears the selection.
        var element = ElementAt(point);
        if (element is null)
        {
            Select(null);
            e.Handled = true;
            return;
        }

        // A double-click on any of these element types selects it and asks for editing at the
        // click point, with no typed text.
        var edit = e.ClickCount == 2
                   && element is SlideTextElement or SlideShapeElement or SlideTableElement
                       or SlideChartElement or SlidePictureElement;
        if (edit)
        {
            Select(element);
            EditRequested?.Invoke(this, new SlideEditRequest(element, point, null));
            e.Handled = true;
            return;
        }

        // A second click on a selected text box places the caret instead of moving
        // the box; clicking near the edge still drags.
        if (ReferenceEquals(element, Selected) && element is SlideTextElement
            && properties.IsLeftButtonPressed && !NearEdge(element, point))
        {
            EditRequested?.Invoke(this, new SlideEditRequest(element, point, null));
            e.Handled = true;
            return;
        }

        // Any other press selects; only the left button starts a move, so other buttons only
        // select.
        Select(element);
        if (properties.IsLeftButtonPressed)
        {
            BeginDrag(Drag.Move, point, element);
            e.Pointer.Capture(this);
        }
        e.Handled = true;
    }

    /// <summary>
    /// True anywhere within 6 units inside the edge or outside the bounds; for bounds 0..100, x=3
    /// is near the edge and x=50 is not. Rotation is not applied.
    /// </summary>
    private static bool NearEdge(SlideElement element, Point point)
    {
        var bounds = SlideRenderer.Bounds(element);
        return !bounds.Deflate(6).Contains(point);
    }

    // Maps a surface point into the element's unrotated frame, matching how handles are drawn.
    private static Point Unrotate(Point point, Point center, double degrees)
    {
        // The negated angle inverts the render transform, so a click on a drawn, rotated handle
        // lands inside its unrotated rectangle.
        var matrix = Matrix.CreateTranslation(-center.X, -center.Y)
                     * Matrix.CreateRotation(-degrees * Math.PI / 180)
                     * Matrix.CreateTranslation(center.X, center.Y);
        return point.Transform(matrix);
    }

    private void BeginDrag(Drag kind, Point point, SlideElement element)
    {
        // The announcement flag is reset so each gesture gets its own Changing and Changed pair.
        _drag = kind;
        _dragStart = point;
        _original = (element.X, element.Y, element.Width, element.Height);
        _changeAnnounced = false;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_drag == Drag.None || Selected is null)
        {
            // With no drag in progress only the cursor changes: SizeAll over a handle or any
            // element, Ibeam over the interior of the selected text box, the default elsewhere.
            Cursor = Selected is not null && Handles(SlideRenderer.Bounds(Selected)).Any(handle => handle.Inflate(3).Contains(Unrotate(point, SlideRenderer.Bounds(Selected).Center, Selected.Rotation)))
                ? new Cursor(StandardCursorType.SizeAll)
                : ElementAt(point) is SlideTextElement text && ReferenceEquals(text, Selected) && !NearEdge(text, point)
                    ? new Cursor(StandardCursorType.Ibeam)
                    : ElementAt(point) is not null ? new Cursor(StandardCursorType.SizeAll) : Cursor.Default;
            return;
        }

        // Pixels on this surface are renderer pixels, not points.
        var dx = SlideRendererPoints(point.X - _dragStart.X);
        var dy = SlideRendererPoints(point.Y - _dragStart.Y);

        // A click that barely moves is still a click, not an edit: record the undo
        // point and mark the document changed only once the pointer has clearly moved.
        if (!_changeAnnounced)
        {
            // Combined movement under 1.5 units, e.g. dx 0.5 and dy 0.7 giving 1.2, is ignored and
            // leaves the element untouched.
            if (Math.Abs(dx) + Math.Abs(dy) < 1.5) return;
            Changing?.Invoke(this, EventArgs.Empty);
            _changeAnnounced = true;
        }

        var element = Selected;
        var (ox, oy, ow, oh) = _original;

        if (_drag == Drag.Move)
        {
            // Moves snap to the nearest half unit; e.g. 10.3 + 2.1 = 12.4 is stored as 12.5.
            element.X = Snap(ox + dx);
            element.Y = Snap(oy + dy);
        }
        else
        {
            // Drag from the opposite edge, so the object never wanders away from the pointer.
            var keepRatio = element is SlidePictureElement || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // Each handle moves only its own edges; e.g. handle 4 (bottom-right) changes right and
            // bottom while left and top stay fixed.
            double left = ox, top = oy, right = ox + ow, bottom = oy + oh;
            switch (_handle)
            {
                case 0: left += dx; top += dy; break;
                case 1: top += dy; break;
                case 2: right += dx; top += dy; break;
                case 3: right += dx; break;
                case 4: right += dx; bottom += dy; break;
                case 5: bottom += dy; break;
                case 6: left += dx; bottom += dy; break;
                case 7: left += dx; break;
            }

            // The ratio is kept only from corner handles and only for a non-zero original size.
            // Height follows width: a 200x100 box dragged to width 300 gets height 150, moving the
            // top edge for top handles and the bottom edge otherwise.
            if (keepRatio && _handle is 0 or 2 or 4 or 6 && ow > 0 && oh > 0)
            {
                var ratio = ow / oh;
                var w = Math.Max(8, right - left);
                var h = w / ratio;
                if (_handle is 0 or 2) top = bottom - h; else bottom = top + h;
            }

            // Enforces at least 8 wide and 4 tall without snapping; if an edge crosses its
            // opposite, e.g. left=120 and right=100, the result is X=92 and Width=8.
            element.X = Math.Min(left, right - 8);
            element.Y = Math.Min(top, bottom - 4);
            element.Width = Math.Max(8, right - left);
            element.Height = Math.Max(4, bottom - top);
        }

        InvalidateVisual();
    }

    // Pointer coordinates while dragging are in renderer pixels; convert through the
    // shared DocumentUnits so that what is dragged is what is stored.
    private static double SlideRendererPoints(double pixels)
        => DocumentUnits.PixelsToPoints(pixels);

    /// <summary>
    /// Rounds to the nearest 0.5; Math.Round rounds exact midpoints to even, so 0.25 becomes 0.
    /// </summary>
    private static double Snap(double value) => Math.Round(value * 2) / 2;

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Changed is raised only when this gesture raised Changing.
        if (_drag != Drag.None && _changeAnnounced)
            Changed?.Invoke(this, EventArgs.Empty);
        // No announcement was made and none is needed: the gesture changed nothing.
        _drag = Drag.None;
        _changeAnnounced = false;
        e.Pointer.Capture(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Selected is null) return;
        // Arrow keys nudge by 6 units, or 1 with Control held, unsnapped, each press wrapped in
        // its own Changing and Changed.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 1d : 6d;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0d),
            Key.Right => (step, 0d),
            Key.Up => (0d, -step),
            Key.Down => (0d, step),
            _ => (0d, 0d)
        };
        if (dx != 0 || dy != 0)
        {
            Changing?.Invoke(this, EventArgs.Empty);
            Selected.X += dx;
            Selected.Y += dy;
            InvalidateVisual();
            Changed?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // Enter or F2 on a selected text element requests editing with neither a point nor text.
        if (e.Key is Key.Enter or Key.F2 && Selected is SlideTextElement)
        {
            EditRequested?.Invoke(this, new SlideEditRequest(Selected, null, null));
            e.Handled = true;
        }
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Printable input typed while a text element is selected is passed along as the request's
        // Text; empty input and control characters are ignored.
        if (e.Handled || Selected is not SlideTextElement || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
            return;

        EditRequested?.Invoke(this, new SlideEditRequest(Selected, null, e.Text));
        e.Handled = true;
    }
}

/// <summary>
/// Carries the element to edit plus, when known, the surface point of the click and text typed to
/// start the edit; keyboard-started requests have a null Point.
/// </summary>
public sealed class SlideEditRequest(SlideElement element, Point? point, string? text) : EventArgs
{
    public SlideElement Element { get; } = element;
    public Point? Point { get; } = point;
    public string? Text { get; } = text;
}
