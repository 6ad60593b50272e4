using System;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit.Rendering;
using TriEdit.Core.Documents;
using TextRun = Avalonia.Media.TextFormatting.TextRun;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Rewrites the characters of a visual line where formatting cannot be carried by run properties alone.<br/>
/// Run properties cannot change the letters of a run, so capitals and small capitals are applied here
/// to a copy of the text, following the line's formatting.<br/>
/// Every run it returns has liga and clig turned off.
/// </summary>
internal sealed class RichTextSource : ITextSource
{
    private readonly ITextSource _inner;
    private readonly RichTextState _state;
    private readonly VisualLine _visualLine;
    private readonly RichTextPass _pass;

    public RichTextSource(ITextSource inner, RichTextState state, VisualLine visualLine, RichTextPass pass)
    {
        _inner = inner;
        _state = state;
        _visualLine = visualLine;
        _pass = pass;
    }

    public TextRun GetTextRun(int textSourceIndex)
    {
        var run = _inner.GetTextRun(textSourceIndex);
        if (run is not TextCharacters characters || characters.Properties is null)
        {
            return run;
        }
        var length = characters.Length;
        // Document offset of the run's first character.
        var offset = _visualLine.StartOffset + _visualLine.GetRelativeOffset(textSourceIndex);
        // Formatting is read by document offset, which works only when the run's visual length
        // equals its document length and it ends inside the document.
        if (_visualLine.GetRelativeOffset(textSourceIndex + length) - _visualLine.GetRelativeOffset(textSourceIndex) != length || _state.Document is null || offset + length > _state.Document.TextLength)
        {
            // The run does not line up with the document text: there is no formatting to work from.
            return Recolor(new TextCharacters(characters.Text, NoLigatureRunProperties.For(characters.Properties)), CharacterFormat.Empty);
        }
        var paragraph = _state.BaseFormat(_state.GetParagraphFormat(_visualLine.FirstDocumentLine).Style);
        CharacterFormat? format = null;
        // The whole run is taken when every span inside it shares one treatment.
        var take = length;
        foreach (var span in _state.SpansIn(offset, offset + length))
        {
            var current = paragraph.Merge(span.Format);
            if (format is null)
            {
                format = current;
            }
            else if (Treatment(current) != Treatment(format))
            {
                // The run ends where the treatment of its characters changes.
                take = span.Start - offset;
                break;
            }
        }
        // With no spans, the paragraph's base format applies.
        format ??= paragraph;
        var head = characters.Text[..take];
        if (format.AllCaps == true)
        {
            head = ToUpper(head.Span).AsMemory();
        }
        else if (format.SmallCaps == true)
        {
            // Small caps keep their shape: lower case letters are set as capitals a little smaller.
            var span = head.Span;
            // Small caps split the run at each change between lower case and other characters. For
            // "abC", "ab" is returned smaller now and "C" comes back on the next call.
            var lower = char.IsLower(span[0]);
            var end = 1;
            while (end < span.Length && char.IsLower(span[end]) == lower)
            {
                end++;
            }
            head = head[..end];
            if (lower)
            {
                // Lower case letters are set at 0.8 of the size, e.g. 20 px becomes 16 px.
                var smaller = RichTextResources.With(characters.Properties, characters.Properties.FontRenderingEmSize * RichTextResources.SmallCapsScale);
                return Recolor(new TextCharacters(ToUpper(head.Span).AsMemory(), smaller), format);
            }
        }
        return Recolor(new TextCharacters(head, NoLigatureRunProperties.For(characters.Properties)), format);
    }

    /// <summary>
    /// Turns a run into the copy a pass draws: unchanged for the main pass; for the shadow and
    /// outline passes it is transparent unless the format asks for that pass, and has no decorations.
    /// </summary>
    private TextRun Recolor(TextCharacters characters, CharacterFormat format)
    {
        if (_pass == RichTextPass.Text || characters.Properties is null)
        {
            return characters;
        }
        // For the shadow pass the flag is Shadow; for the outline pass it is Outline.
        var shadow = _pass == RichTextPass.Shadow ? format.Shadow == true : format.Outline == true;
        IBrush brush = Brushes.Transparent;
        if (shadow && _pass == RichTextPass.Shadow)
        {
            brush = RichTextResources.ShadowBrush;
        }
        else if (shadow)
        {
            // The outline pass draws in the text's own color, resolved against the paragraph's
            // base format.
            var paragraph = _state.BaseFormat(_state.GetParagraphFormat(_visualLine.FirstDocumentLine).Style);
            brush = RichTextResources.Brush(paragraph.Merge(format).Color);
        }
        return new TextCharacters(characters.Text, RichTextResources.With(characters.Properties, foreground: brush, keepDecorations: false));
    }

    /// <summary>
    /// A number for everything that changes how a run is drawn or how its characters are rewritten,
    /// so that only runs which can look different are broken apart.
    /// </summary>
    private static int Treatment(CharacterFormat format)
    {
        // Bits 1, 2, 4 and 8, e.g. AllCaps with Shadow gives 5. Color, size and weight are left
        // out, so changes in them never split a run.
        return (format.AllCaps == true ? 1 : 0) |
               (format.SmallCaps == true ? 2 : 0) |
               (format.Shadow == true ? 4 : 0) |
               (format.Outline == true ? 8 : 0);
    }

    private static string ToUpper(ReadOnlySpan<char> text)
    {
        var chars = new char[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            // char.ToUpper maps one character to one character, so the run keeps its length and
            // still lines up with the document.
            chars[i] = char.ToUpper(text[i], CultureInfo.CurrentCulture);
        }
        return new string(chars);
    }
}
