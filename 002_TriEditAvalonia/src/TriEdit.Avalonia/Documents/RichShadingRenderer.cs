using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Draws paragraph shading behind the editor's text, line by line, from what
/// each line's decoration records.
/// </summary>
internal sealed class RichShadingRenderer : IBackgroundRenderer
{
    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // VisualLines may only be read while they are valid.
        if (!textView.VisualLinesValid)
            return;

        foreach (var visualLine in textView.VisualLines)
        {
            // Converts from document coordinates to view coordinates.
            var y = visualLine.VisualTop - textView.ScrollOffset.Y;
            foreach (var line in visualLine.TextLines)
            {
                if (line is RichTextLine rich)
                    rich.DrawShading(drawingContext,
                        new Point(-textView.ScrollOffset.X, y));

                // Every row advances y, including rows without shading, so later rows stay
                // aligned.
                y += line.Height;
            }
        }
    }
}
