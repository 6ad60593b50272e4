/*
 * Reads the "PowerPoint Document" stream as records, each with an 8-byte header. The "Current
 * User" stream points to the newest user edit, from which PersistDirectory builds a map of persist
 * ids to record offsets and finds the document container. That container gives the slide size and
 * the slide list: persist atoms in the list start slides, and text atoms after them fill those
 * slides. A slide that gets no text from the list has its own drawing searched for text boxes, and
 * BuildSlide then picks a layout and places each text.
 */
using System.Buffers.Binary;
using System.Text;
using TriEdit.Core.FileFormats;

namespace TriEdit.Core.Presentations;

/// <summary>Reads a PowerPoint 97-2003 presentation (.ppt, .pps, .pot) after the MS-PPT records:
/// the slide size, the slides in order and the title and body text of each.</summary>
public static class PptBinaryReader
{
    private const int DocumentAtom = 0x03E9, SlideListWithText = 0x0FF0, SlidePersistAtom = 0x03F3,
        UserEditAtom = 0x0FF5, PersistDirectoryAtom = 0x1772, TextHeaderAtom = 0x0F9F, TextCharsAtom = 0x0FA0,
        TextBytesAtom = 0x0FA8, ShapeContainer = 0xF004, ClientTextbox = 0xF00D, ClientAnchor = 0xF010;

    /// <summary>Text types of the TextHeaderAtom.</summary>
    private const int TitleText = 0, OtherText = 4, CenterBodyText = 5, CenterTitleText = 6;

    /// <summary>Master units are 576 to the inch, editor points 72.</summary>
    private const double MasterUnit = 72d / 576d;

    /// <summary>
    /// Start is the first byte after the header and End the first byte after the body, clamped to
    /// the stream; Instance is the header's upper 12 bits and IsContainer marks version 0xF.
    /// </summary>
    private sealed record Record(int Type, int Instance, bool IsContainer, int Start, int End);

    /// <summary>
    /// Type is the TextHeaderAtom text type; Bounds, in points, is set only for text from a drawn
    /// shape that has an anchor.
    /// </summary>
    private sealed record SlideText(int Type, string Text, (double X, double Y, double Width, double Height)? Bounds = null);

    public static PresentationDocument Read(byte[] bytes)
    {
        var stream = CompoundFile.ReadStream(bytes, "PowerPoint Document");
        var currentUser = CompoundFile.ReadStream(bytes, "Current User");
        // Current User needs 20 bytes because the int at offset 16 is read from it.
        if (stream == null || currentUser is not { Length: >= 20 })
            throw new InvalidDataException("This file is not a PowerPoint presentation.");

        // Offset 16 of Current User holds the stream offset of the newest UserEditAtom.
        var (persist, documentRef) = PersistDirectory(stream, Int(currentUser, 16));
        // A persist id missing from the map becomes -1, which RecordAt turns into null.
        var document = RecordAt(stream, persist.GetValueOrDefault(documentRef, -1))
                       ?? throw new InvalidDataException("The presentation's document record is missing.");
        var presentation = new PresentationDocument
        {
            ImportNotice = "Opened a PowerPoint 97-2003 presentation. Only the slide text was imported; it will be saved as .pptx."
        };
        var records = Children(stream, document).ToList();
        if (records.FirstOrDefault(record => record.Type == DocumentAtom) is { } atom)
        {
            // The atom's first two ints are width and height in master units, e.g. 5760 → 720
            // points.
            presentation.SlideWidth = Int(stream, atom.Start) * MasterUnit;
            presentation.SlideHeight = Int(stream, atom.Start + 4) * MasterUnit;
        }

        // The slide list gives each slide's persist reference in order, then the text of its placeholders.
        var slides = new List<(int Persist, List<SlideText> Texts)>();
        var list = records.FirstOrDefault(record => record.Type == SlideListWithText && record.Instance == 0);
        foreach (var record in list == null ? [] : Children(stream, list))
        {
            // Each SlidePersistAtom starts a slide, its first int being the persist id; text
            // records before the first one are dropped.
            if (record.Type == SlidePersistAtom) slides.Add((Int(stream, record.Start), []));
            else if (slides.Count > 0) AddText(stream, record, slides[^1].Texts);
        }
        foreach (var (persistRef, texts) in slides)
        {
            // Only a slide that got no text from the list is looked up by persist id and searched
            // for drawn text.
            if (texts.Count == 0 && RecordAt(stream, persist.GetValueOrDefault(persistRef, -1)) is { } container)
                texts.AddRange(DrawnTexts(stream, container));
            presentation.Slides.Add(BuildSlide(texts, presentation));
        }
        // A file with no slides still opens with one title slide.
        if (presentation.Slides.Count == 0) presentation.Slides.Add(Slide.Create(SlideLayouts.TitleSlide, presentation));
        return presentation;
    }

    /// <summary>Follows the user edits from the newest one back; each persist id keeps its newest offset.</summary>
    private static (Dictionary<int, int> Offsets, int DocumentRef) PersistDirectory(byte[] stream, int edit)
    {
        var offsets = new Dictionary<int, int>();
        var documentRef = -1;
        var seen = new HashSet<int>();
        // seen ends the walk if edits point back in a loop; it also ends at the first offset that
        // is not a UserEditAtom.
        while (RecordAt(stream, edit) is { Type: UserEditAtom } user && seen.Add(edit))
        {
            // Only the newest edit's document reference is kept.
            if (documentRef < 0) documentRef = Int(stream, user.Start + 16);
            if (RecordAt(stream, Int(stream, user.Start + 12)) is { Type: PersistDirectoryAtom } directory)
            {
                // Each entry is a 32-bit word, start id in the low 20 bits and count in the upper
                // 12, followed by count offsets: 0x00300005 gives ids 5, 6 and 7. Newer edits are
                // read first, so TryAdd keeps each id's newest offset.
                for (var position = directory.Start; position + 4 <= directory.End;)
                {
                    var entry = Int(stream, position);
                    var count = (int)((uint)entry >> 20);
                    // The bound stops reading offsets past the directory's end; position still
                    // skips the full count.
                    for (var i = 0; i < count && position + 8 + i * 4 <= directory.End; i++)
                        offsets.TryAdd((entry & 0xFFFFF) + i, Int(stream, position + 4 + i * 4));
                    position += 4 + count * 4;
                }
            }
            // Offset 8 holds the previous edit's offset.
            edit = Int(stream, user.Start + 8);
        }
        return (offsets, documentRef);
    }

    /// <summary>The texts of the shapes a slide draws (OfficeArtClientTextbox), with where each shape sits.</summary>
    private static IEnumerable<SlideText> DrawnTexts(byte[] stream, Record parent)
    {
        foreach (var record in Children(stream, parent))
        {
            if (record.Type != ShapeContainer)
            {
                // Other containers are searched recursively so nested shapes are found; atoms are
                // skipped.
                if (record.IsContainer)
                    foreach (var text in DrawnTexts(stream, record)) yield return text;
                continue;
            }

            var shape = Children(stream, record).ToList();
            var texts = new List<SlideText>();
            foreach (var box in shape.Where(child => child.Type == ClientTextbox))
                foreach (var child in Children(stream, box)) AddText(stream, child, texts);
            // Only an anchor of 8 or 16 bytes is read; without one the shape's texts keep no
            // bounds.
            var anchor = shape.FirstOrDefault(child => child.Type == ClientAnchor && child.End - child.Start is 8 or 16);
            if (anchor == null)
            {
                foreach (var text in texts) yield return text;
                continue;
            }

            // top, left, right, bottom: 16-bit values, or 32-bit in the 16-byte form.
            double Edge(int index) => (anchor.End - anchor.Start == 8
                ? BinaryPrimitives.ReadInt16LittleEndian(stream.AsSpan(anchor.Start + index * 2))
                : Int(stream, anchor.Start + index * 4)) * MasterUnit;
            foreach (var text in texts)
                yield return text with { Bounds = (Edge(1), Edge(0), Edge(2) - Edge(1), Edge(3) - Edge(0)) };
        }
    }

    private static void AddText(byte[] stream, Record record, List<SlideText> texts)
    {
        // A TextHeaderAtom opens an entry with its type; the next chars (UTF-16) or bytes
        // (Latin-1) atom sets its text, with '\v' breaks turned into '\n'. A text atom with no
        // header before it is ignored.
        if (record.Type == TextHeaderAtom) texts.Add(new SlideText(Int(stream, record.Start), string.Empty));
        else if (record.Type is TextCharsAtom or TextBytesAtom && texts.Count > 0)
            texts[^1] = texts[^1] with
            {
                Text = (record.Type == TextCharsAtom ? Encoding.Unicode : Encoding.Latin1)
                    .GetString(stream, record.Start, record.End - record.Start).Replace('\v', '\n')
            };
    }

    /// <summary>A slide of the layout the texts suggest, its placeholders filled in text order.</summary>
    private static Slide BuildSlide(List<SlideText> texts, PresentationDocument presentation)
    {
        // Bodies are the texts that are neither title nor other, so centered body text and unknown
        // types count.
        var bodies = texts.Count(text => text.Type is not (TitleText or CenterTitleText or OtherText));
        // Checked in this order: any centered text gives a title slide; then a title with two body
        // texts gives TwoContent, one body TitleAndContent, a title alone TitleOnly, and nothing
        // Blank.
        var layout = texts.Any(text => text.Type is CenterTitleText or CenterBodyText) ? SlideLayouts.TitleSlide
            : bodies > 1 ? SlideLayouts.TwoContent
            : bodies == 1 ? SlideLayouts.TitleAndContent
            : texts.Any(text => text.Type == TitleText) ? SlideLayouts.TitleOnly : SlideLayouts.Blank;
        var slide = Slide.Create(layout, presentation);
        var placeholders = slide.Elements.OfType<SlideTextElement>().ToList();
        // Empty texts are skipped; each other text takes the first unused placeholder of its kind,
        // title or not.
        foreach (var text in texts.Where(text => text.Text.Length > 0))
        {
            var title = text.Type is TitleText or CenterTitleText;
            // Other text never takes a placeholder.
            var element = text.Type == OtherText ? null : placeholders.FirstOrDefault(placeholder => placeholder.IsTitle == title);
            if (element == null)
            {
                // With no free placeholder a new text box is added at the shape's bounds, or over
                // the whole slide when it has none.
                var (x, y, width, height) = text.Bounds ?? (0, 0, presentation.SlideWidth, presentation.SlideHeight);
                element = new SlideTextElement { X = x, Y = y, Width = width, Height = height };
                slide.Elements.Add(element);
                element.SetText(text.Text);
                continue;
            }

            // Removing it keeps two texts from filling the same placeholder.
            placeholders.Remove(element);
            if (text.Bounds is { } bounds) (element.X, element.Y, element.Width, element.Height) = bounds;
            // The placeholder's list kind and alignment carry over to the new text.
            element.SetText(text.Text, element.Paragraphs[0].Format.List, element.Paragraphs[0].Format.Alignment);
        }
        return slide;
    }

    private static Record? RecordAt(byte[] stream, int offset)
    {
        // At least the 8 header bytes must remain.
        if (offset < 0 || offset > stream.Length - 8) return null;
        var header = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(offset));
        // Summed as long so a large length cannot overflow; a record running past the stream ends
        // at the stream's end.
        var end = Math.Min(stream.Length, offset + 8L + BinaryPrimitives.ReadUInt32LittleEndian(stream.AsSpan(offset + 4)));
        return new Record(BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(offset + 2)), header >> 4,
            (header & 0xF) == 0xF, offset + 8, (int)end);
    }

    private static IEnumerable<Record> Children(byte[] stream, Record parent)
    {
        // Stops at the first record that cannot be read or would run past the parent; End is at
        // least 8 past offset, so the walk always moves forward.
        for (var offset = parent.Start; RecordAt(stream, offset) is { } record && record.End <= parent.End; offset = record.End)
            yield return record;
    }

    /// <summary>
    /// A signed little-endian 32-bit read; an offset with fewer than 4 bytes left throws.
    /// </summary>
    private static int Int(byte[] bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));
}
