using AvaloniaEdit.Document;

namespace TriEdit.Avalonia.Documents;

/// <summary>The undo for a change in how text is highlighted - which is stored in a shared table on the
/// document, not in the text itself, so AvaloniaEdit's own undo has no way to take it back.</summary>
sealed class RichFormatOperation : IUndoableOperation
{
    /// <summary>
    /// Either snapshot may be null, which makes that direction do nothing.
    /// </summary>
    public RichFormatOperation (RichTextState state, RichSnapshot? before, RichSnapshot? after)
    {
        _state = state;
        _before = before;
        _after = after;
    }

    public void Undo ()
    {
        // With no snapshot to go back to, the formatting is left as it is.
        if (_before is not null)
            _state.Restore (_before);
    }

    public void Redo ()
    {
        if (_after is not null)
            _state.Restore (_after);
    }

    readonly RichTextState _state;
    readonly RichSnapshot? _before;
    readonly RichSnapshot? _after;
}
