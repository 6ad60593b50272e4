using System;
using Avalonia;
using Avalonia.Media;

namespace TriEdit.Avalonia.Controls;

/// <summary>The rainbow strip of the colour dropdown: drag it to pick a hue, which the dropdown
/// shows as a tint swatch. Nobody draws that themselves in Word - it renders as bands of Word's
/// twelve colours. Here it is one continuous spectrum, so a hue is any value you can ask for.</summary>
internal sealed class HueBar : global::Avalonia.Controls.Control
{
    private double _hue;
    private bool _dragging;

    public HueBar() => Cursor = new(global::Avalonia.Input.StandardCursorType.Hand);

    public double Hue
    {
        get => _hue;
        set { _hue = Math.Clamp(value, 0, 360); InvalidateVisual(); }
    }

    public event EventHandler? HueChanged;

    public override void Render(DrawingContext context)
    {
        Rect bounds = new(Bounds.Size);
        // Pure hue, full saturation: every hue Colour CAN name is on this bar, and
        // nothing else is - the dropdown is for the hues the palette misses.
        LinearGradientBrush gradient = new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        for (int i = 0; i <= 6; i++)
            gradient.GradientStops.Add(new GradientStop(HsvColor.ToRgb(i * 60, 1, 1), i / 6d));
        context.DrawRectangle(gradient, null, bounds, 3, 3);

        // The slider WHERE YOU HAVE GRABBED it: a black-ringed, white-cored tick on
        // the band, so you can see what you are about to paint with before you
        // commit. Drawn black-then-white, never a theme colour - on either end of
        // the spectrum one of the two stands out.
        double x = Math.Clamp(Hue / 360 * bounds.Width, 2, bounds.Width - 2);
        context.DrawRectangle(null, new Pen(Brushes.Black, 3),
            new Rect(x - 3, -1, 6, bounds.Height + 2), 2, 2);
        context.DrawRectangle(null, new Pen(Brushes.White, 1.5),
            new Rect(x - 3, -1, 6, bounds.Height + 2), 2, 2);
    }

    protected override void OnPointerPressed(global::Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        e.Pointer.Capture(this);
        Pick(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(global::Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Pick(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(global::Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    internal void Pick(double x)
    {
        if (Bounds.Width <= 0) return;
        Hue = x / Bounds.Width * 360;
        HueChanged?.Invoke(this, EventArgs.Empty);
    }
}
