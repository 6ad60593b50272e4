/*
 * Per-element draw state that the slide show hands to the renderer: whether it is visible, its
 * opacity, offset, scale and how much is revealed from the left.
 */
namespace TriEdit.Avalonia.Presentations;

internal readonly record struct ElementVisual(bool Visible, double Opacity = 1, double OffsetX = 0, double OffsetY = 0,
    double Scale = 1, double Reveal = 1)
{
    public static readonly ElementVisual Shown = new(true);
    public static readonly ElementVisual Hidden = new(false);
}
