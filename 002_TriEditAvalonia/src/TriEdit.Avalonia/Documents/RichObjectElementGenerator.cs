/*
 * Draws a control in place of each embedded object's one-character placeholder, asking the shared
 * state for object offsets and the supplied factory for each view.
 */
using System;
using Avalonia.Controls;
using AvaloniaEdit.Rendering;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Puts a control for each embedded object in place of its placeholder
/// character.
/// </summary>
internal sealed class RichObjectElementGenerator : VisualLineElementGenerator
{
    private readonly RichTextState state;
    private readonly Func<DocumentObject, int, Control?> createView;

    public override int GetFirstInterestedOffset(int startOffset)
    {
        // Searches up to the end of the visual line's last document line, covering every document
        // line it spans.
        var lineEnd = CurrentContext.VisualLine.LastDocumentLine.EndOffset;
        return this.state.NextObjectOffset(startOffset, lineEnd);
    }

    public override VisualLineElement? ConstructElement(int offset)
    {
        var @object = this.state.ObjectAt(offset);
        var view = @object is null ? null : this.createView(@object, offset);
        // Length 1 replaces just the placeholder character; returning null leaves it drawn as
        // text.
        return view is null ? null : new InlineObjectElement(1, view);
    }

    public RichObjectElementGenerator(RichTextState state,
        Func<DocumentObject, int, Control?> createView)
    {
        this.state = state;
        this.createView = createView;
    }
}
