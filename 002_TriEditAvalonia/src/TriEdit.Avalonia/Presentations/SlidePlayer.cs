/*
 * Plays a presentation inside a control. Start, or one of the two preview methods, loads a slide
 * list, and Next, Previous and GoTo step through it. Each slide's animated elements are grouped by
 * their animation order, and _revealed counts how many groups have started. A transition or one
 * group's animation runs against a single stopwatch while a 15 ms timer repaints. Render
 * letterboxes the slide, draws the outgoing and incoming slides for the active transition, and
 * asks VisualFor for each element's state. In preview mode, Tick chains animations and raises
 * PreviewCompleted, while Finished is raised by a Next on the end screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Core.Presentations;
using System.Diagnostics;

namespace TriEdit.Avalonia.Presentations;

public sealed class SlidePlayer : Control
{
    /// <summary>
    /// The timer only drives repaints; timing comes from _clock, so a late tick just draws a later
    /// frame.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(15) };
    private readonly Stopwatch _clock = new();
    private PresentationDocument? _presentation;
    private List<Slide> _slides = [];
    private int _index;
    /// <summary>
    /// Number of animation groups already started on the current slide, from 0 to _groups.Count;
    /// group i shows once this exceeds i.
    /// </summary>
    private int _revealed;
    /// <summary>
    /// Distinct animation orders of the current slide, in ascending order.
    /// </summary>
    private List<int> _groups = [];
    /// <summary>
    /// Slide drawn underneath during a transition; null means the transition starts from black.
    /// </summary>
    private Slide? _fromSlide;
    private double _transitionSeconds;
    private TransitionEffect _transition;
    /// <summary>
    /// Order value of the group that is animating now, or -1 when none is.
    /// </summary>
    private int _animatingGroup = -1;
    private double _animationSeconds = 0.5;
    /// <summary>
    /// Set after Next passes the last slide; Render then shows the end message.
    /// </summary>
    private bool _ended;
    private bool _blackScreen;

    public event EventHandler? Finished;
    public event EventHandler? PreviewCompleted;

    public bool IsPreview { get; set; }

    public int CurrentIndex => _index;
    public int SlideCount => _slides.Count;

    public SlidePlayer()
    {
        Focusable = true;
        ClipToBounds = true;
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// firstSlide indexes the full slide list, including hidden slides, and is mapped into the
    /// filtered list; a hidden or out-of-range target starts at the first playable slide.
    /// </summary>
    public void Start(PresentationDocument presentation, int firstSlide, bool includeHidden = false)
    {
        _presentation = presentation;
        _slides = presentation.Slides.Where(slide => includeHidden || !slide.Hidden).ToList();
        // If every slide is hidden, the show plays them all rather than nothing.
        if (_slides.Count == 0) _slides = presentation.Slides.ToList();
        var targetSlide = presentation.Slides.ElementAtOrDefault(firstSlide);
        _index = targetSlide != null && _slides.Contains(targetSlide) ? _slides.IndexOf(targetSlide) : 0;
        _ended = false;
        ShowSlide(_index, withTransition: true, fromSlide: null);
    }

    /// <summary>
    /// Shows one slide's entrance transition with all of its animation groups already revealed, so
    /// the preview ends on the finished slide.
    /// </summary>
    public void PreviewTransition(PresentationDocument presentation, Slide slide, Slide? previous)
    {
        IsPreview = true;
        _presentation = presentation;
        _slides = [slide];
        _index = 0;
        _groups = Groups(slide);
        _revealed = _groups.Count;
        BeginTransition(slide.Transition, previous);
        // A slide without a transition still previews as a 0.4 second fade.
        if (_transition == TransitionEffect.None)
            BeginTransition(new SlideTransition(TransitionEffect.Fade, 0.4), previous);
    }

    /// <summary>
    /// Plays every animation group of one slide in order. Tick starts the next group after each one
    /// ends, and PreviewCompleted fires after the last group, or at once when there are none.
    /// </summary>
    public void PreviewAnimations(PresentationDocument presentation, Slide slide)
    {
        IsPreview = true;
        _presentation = presentation;
        _slides = [slide];
        _index = 0;
        _groups = Groups(slide);
        _revealed = 0;
        if (_groups.Count == 0)
        {
            PreviewCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }
        StartAnimation();
    }

    /// <summary>
    /// Only elements with a real effect form groups, and elements sharing an Order animate
    /// together. For example, orders 2, 0, 2 and 5 give [0, 2, 5].
    /// </summary>
    private static List<int> Groups(Slide slide) =>
        slide.Elements.Where(element => element.Animation is { Effect: not AnimationEffect.None })
            .Select(element => element.Animation!.Order)
            .Distinct()
            .Order()
            .ToList();

    private void ShowSlide(int index, bool withTransition, Slide? fromSlide, bool revealAll = false)
    {
        // The Math.Max keeps the upper bound at 0 or more, because Math.Clamp throws when its
        // maximum is below its minimum. An empty list gives index 0 and a null slide.
        _index = Math.Clamp(index, 0, Math.Max(0, _slides.Count - 1));
        var slide = _slides.ElementAtOrDefault(_index);
        _groups = slide == null ? [] : Groups(slide);
        // revealAll is used when stepping back, so the earlier slide appears in its finished
        // state.
        _revealed = revealAll ? _groups.Count : 0;
        _animatingGroup = -1;
        if (withTransition && slide != null && slide.Transition.Effect != TransitionEffect.None)
            BeginTransition(slide.Transition, fromSlide);
        else
        {
            _fromSlide = null;
            _transition = TransitionEffect.None;
            InvalidateVisual();
        }
    }

    private void BeginTransition(SlideTransition transition, Slide? from)
    {
        _fromSlide = from;
        _transition = transition.Effect;
        // Durations are held to 0.1–5 seconds, which also keeps the progress division in Render
        // away from zero.
        _transitionSeconds = Math.Clamp(transition.DurationSeconds, 0.1, 5);
        _animatingGroup = -1;
        // The one stopwatch times whichever transition or animation is active, so each start
        // restarts it.
        _clock.Restart();
        _timer.Start();
        InvalidateVisual();
    }

    private void StartAnimation()
    {
        var slide = _slides.ElementAtOrDefault(_index);
        // There is nothing to start once every group has begun.
        if (slide == null || _revealed >= _groups.Count) return;
        _animatingGroup = _groups[_revealed];
        // The group lasts as long as its slowest element with that order. DefaultIfEmpty gives 0.5
        // seconds if no element matches.
        _animationSeconds = slide.Elements.Where(element => element.Animation?.Order == _animatingGroup)
            .Select(element => element.Animation!.DurationSeconds).DefaultIfEmpty(0.5).Max();
        // A group counts as revealed as soon as it starts, which is why VisualFor checks the
        // animating group before the revealed count.
        _revealed++;
        _clock.Restart();
        _timer.Start();
        InvalidateVisual();
    }

    private void Tick()
    {
        var elapsed = _clock.Elapsed.TotalSeconds;
        // The transition is checked first; while one runs, _animatingGroup is -1, because
        // BeginTransition clears it.
        if (_transition != TransitionEffect.None && elapsed >= _transitionSeconds)
        {
            _transition = TransitionEffect.None;
            _fromSlide = null;
            _timer.Stop();
            if (IsPreview) PreviewCompleted?.Invoke(this, EventArgs.Empty);
        }
        else if (_animatingGroup >= 0 && elapsed >= _animationSeconds)
        {
            _animatingGroup = -1;
            _timer.Stop();
            if (IsPreview)
            {
                // Outside preview, the show waits for the next Next; in preview, the following
                // group starts on its own.
                if (_revealed < _groups.Count) StartAnimation();
                else PreviewCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
        // Repaints on every tick so the running effect advances.
        InvalidateVisual();
    }

    public void Next()
    {
        // A Next on the end screen is the only thing that raises Finished.
        if (_ended)
        {
            Finished?.Invoke(this, EventArgs.Empty);
            return;
        }
        // A Next during a running transition or animation jumps it to its end state instead of
        // advancing.
        if (_transition != TransitionEffect.None || _animatingGroup >= 0)
        {
            _transition = TransitionEffect.None;
            _fromSlide = null;
            _animatingGroup = -1;
            _timer.Stop();
            InvalidateVisual();
            return;
        }
        if (_revealed < _groups.Count)
        {
            StartAnimation();
            return;
        }
        // Past the last slide, the end screen is shown instead of moving on.
        if (_index + 1 >= _slides.Count)
        {
            _ended = true;
            InvalidateVisual();
            return;
        }
        var from = _slides[_index];
        // The current slide becomes the outgoing picture for the next slide's transition.
        ShowSlide(_index + 1, true, from);
    }

    public void Previous()
    {
        if (_ended)
        {
            _ended = false;
            InvalidateVisual();
            return;
        }
        // Any running effect is dropped before stepping back.
        _transition = TransitionEffect.None;
        _animatingGroup = -1;
        _timer.Stop();
        // Hides the most recently started group, including one that was still animating, since it
        // was counted when it started.
        if (_revealed > 0)
        {
            _revealed--;
            InvalidateVisual();
            return;
        }
        // On the first slide with nothing revealed, this does nothing.
        if (_index > 0) ShowSlide(_index - 1, false, null, revealAll: true);
    }

    /// <summary>
    /// Jumps without a transition and with no groups revealed; ShowSlide clamps an out-of-range
    /// index.
    /// </summary>
    public void GoTo(int index)
    {
        _ended = false;
        ShowSlide(index, false, null);
    }

    public void ToggleBlack()
    {
        _blackScreen = !_blackScreen;
        InvalidateVisual();
    }

    /// <summary>
    /// Called when the hosting window closes, so the timer stops firing.
    /// </summary>
    public void Stop() => _timer.Stop();

    /// <summary>
    /// Quadratic ease-in-out over 0–1: 0.25 gives 0.125, 0.5 gives 0.5 and 0.75 gives 0.875.
    /// </summary>
    private static double Ease(double t) => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;

    private ElementVisual VisualFor(SlideElement element)
    {
        // Elements without an effect never take part in reveals and are always drawn.
        if (element.Animation == null || element.Animation.Effect == AnimationEffect.None)
            return ElementVisual.Shown;
        var group = _groups.IndexOf(element.Animation.Order);
        if (group < 0) return ElementVisual.Shown;
        if (element.Animation.Order == _animatingGroup)
        {
            // Progress divides by at least 0.05 seconds, so a zero duration finishes at once
            // instead of dividing by zero.
            var progress = Ease(Math.Clamp(_clock.Elapsed.TotalSeconds / Math.Max(0.05, _animationSeconds), 0, 1));
            var heightPx = _presentation == null ? 600 : SlideRenderer.Px(_presentation.SlideHeight);
            // FlyIn starts the element 10 px below the slide's bottom edge and moves it up into
            // place; for a 540 px slide and an element at y 100 px, the offset falls from 450 to
            // 0. Zoom grows from 10% to full size while fading in, and Wipe uncovers the element
            // from left to right.
            return element.Animation.Effect switch
            {
                AnimationEffect.Fade => new ElementVisual(true, Opacity: progress),
                AnimationEffect.FlyIn => new ElementVisual(true, OffsetY: (1 - progress) * (heightPx - SlideRenderer.Px(element.Y) + 10)),
                AnimationEffect.Zoom => new ElementVisual(true, Opacity: progress, Scale: 0.1 + 0.9 * progress),
                AnimationEffect.Wipe => new ElementVisual(true, Reveal: progress),
                _ => ElementVisual.Shown
            };
        }
        // Groups that have already started show fully, and later ones stay hidden.
        return group < _revealed ? ElementVisual.Shown : ElementVisual.Hidden;
    }

    public override void Render(DrawingContext context)
    {
        // Black first fills the whole control, which also supplies the letterbox bars and the
        // black screen.
        var full = new Rect(Bounds.Size);
        context.FillRectangle(Brushes.Black, full);
        if (_presentation == null || _blackScreen) return;
        if (_ended)
        {
            var label = new FormattedText("End of slide show. Click or press any key to exit.",
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI, Inter"), 18, Brushes.White);
            context.DrawText(label, new Point((full.Width - label.Width) / 2, 40));
            return;
        }
        var slide = _slides.ElementAtOrDefault(_index);
        Rect fullSlide;
        // fullSlide is assigned just before the transition switch, which is the only place
        // DrawFrom runs. With no outgoing slide, the transition starts from black.
        void DrawFrom()
        {
            if (_fromSlide == null) context.FillRectangle(Brushes.Black, fullSlide);
            else SlideRenderer.Draw(context, _presentation, _fromSlide, null, null, false);
        }
        void DrawTo() => SlideRenderer.Draw(context, _presentation, slide!, VisualFor, null, false);
        if (slide == null) return;
        var size = SlideRenderer.SlideSize(_presentation);
        // Fits the slide inside the control and centres it: a 1920x1200 control with a 960x540
        // slide gives scale 2 and origin (0, 60).
        var scale = Math.Min(full.Width / size.Width, full.Height / size.Height);
        var origin = new Point((full.Width - size.Width * scale) / 2, (full.Height - size.Height * scale) / 2);
        // Everything after this draws in slide pixels and is clipped to the slide, so moving
        // slides stay out of the bars.
        using var clip = context.PushClip(new Rect(origin, size * scale));
        using var transformState = context.PushTransform(
            Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(origin.X, origin.Y));
        if (_transition == TransitionEffect.None)
        {
            SlideRenderer.Draw(context, _presentation, slide, VisualFor, null, false);
            return;
        }
        // _transitionSeconds is at least 0.1, so this division is always defined.
        var t = Ease(Math.Clamp(_clock.Elapsed.TotalSeconds / _transitionSeconds, 0, 1));
        fullSlide = new Rect(size);
        switch (_transition)
        {
            // The old slide moves up and out while the new one rises from below.
            case TransitionEffect.Push:
                using (context.PushTransform(Matrix.CreateTranslation(0, -t * size.Height))) DrawFrom();
                using (context.PushTransform(Matrix.CreateTranslation(0, (1 - t) * size.Height))) DrawTo();
                break;
            // The new slide is uncovered from left to right.
            case TransitionEffect.Wipe:
                DrawFrom();
                using (context.PushClip(new Rect(0, 0, size.Width * t, size.Height))) DrawTo();
                break;
            // The new slide is uncovered from the centre outward; the clip's left edge moves left
            // by half of its growing width.
            case TransitionEffect.Split:
                DrawFrom();
                using (context.PushClip(new Rect(size.Width * (1 - t) / 2, 0, size.Width * t, size.Height))) DrawTo();
                break;
            // The new slide moves in from the right over the old one, which stays still.
            case TransitionEffect.Cover:
                DrawFrom();
                using (context.PushTransform(Matrix.CreateTranslation((1 - t) * size.Width, 0))) DrawTo();
                break;
            // The new slide grows from 30% to full size about the slide's centre while fading in.
            case TransitionEffect.Zoom:
                DrawFrom();
                var scaleFactor = 0.3 + 0.7 * t;
                using (context.PushOpacity(t))
                using (context.PushTransform(Matrix.CreateTranslation(-size.Width / 2, -size.Height / 2) *
                    Matrix.CreateScale(scaleFactor, scaleFactor) * Matrix.CreateTranslation(size.Width / 2, size.Height / 2)))
                    DrawTo();
                break;
            // Fade, and any other effect, cross-fades the new slide in over the old one.
            default:
                DrawFrom();
                using (context.PushOpacity(t)) DrawTo();
                break;
        }
    }
}
