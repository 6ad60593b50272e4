/*
 * Splits measured lines into page text ranges. Each page fills up to a body height, and a new page
 * starts on an explicit break, on overflow, or when a paragraph's opening or closing lines need to
 * stay together. Paginate walks the lines once and keeps a running height for the current page.
 * ShouldMoveToNextPage is consulted only for lines that still fit. Each closed page also records
 * the unused space left before the next page, so there is one spacing per page except the last.
 */
using TriEdit.Core.Models;

namespace TriEdit.Core.Services;

public static class DocumentPaginator
{
    /// <summary>
    /// Slack added to every fit check so rounding in measured heights does not push a line that
    /// exactly fits onto the next page.
    /// </summary>
    private const double Tolerance = .01;

    public static DocumentPageLayout Paginate(
        IReadOnlyList<MeasuredDocumentLine> lines,
        int textLength,
        double bodyHeight,
        double pageStride,
        Func<int, int, double>? reservedHeight = null)
    {
        if (bodyHeight <= 0) throw new ArgumentOutOfRangeException(nameof(bodyHeight));
        if (pageStride < bodyHeight) throw new ArgumentOutOfRangeException(nameof(pageStride));
        var pages = new List<DocumentPage>();
        var spacings = new List<DocumentPageSpacing>();
        int pageStart = 0;
        double used = 0;
        // Closes the page that ends at offset and records the leftover vertical space (pageStride
        // minus the height used) at that offset, then resets the running height; this keeps
        // spacings one shorter than pages.
        void NewPage(int offset)
        {
            pages.Add(new DocumentPage(pageStart, offset));
            spacings.Add(new DocumentPageSpacing(offset, pageStride - used));
            pageStart = offset;
            used = 0;
        }
        bool pendingBreak = false;
        for (int index = 0; index < lines.Count; index++)
        {
            MeasuredDocumentLine line = lines[index];
            double height = Height(line);
            // Space reserved for the range so far shrinks the body, but never below this line's
            // own height; the end offset is forced past Start so an empty line still gives a
            // non-empty range.
            double pageBodyHeight = reservedHeight is null ? bodyHeight :
                Math.Max(height, bodyHeight - Math.Max(0, reservedHeight(pageStart, Math.Max(line.End, line.Start + 1))));
            // A break line ends its page only after it has been placed, so the line after it opens
            // the new page.
            if (pendingBreak)
            {
                pendingBreak = false;
                NewPage(line.Start);
            }
            else if (used > 0 && used + height > pageBodyHeight + Tolerance)
            {
                NewPage(line.Start);
            }
            else if (used > 0 && !line.IsPageBreak && ShouldMoveToNextPage(lines, index, used, pageBodyHeight))
            {
                NewPage(line.Start);
            }
            used += height;
            pendingBreak = line.IsPageBreak;
        }
        // A trailing break leaves one more, empty page starting at textLength.
        if (pendingBreak) NewPage(textLength);
        pages.Add(new DocumentPage(pageStart, textLength));
        return new DocumentPageLayout(pages, spacings);
    }

    /// <summary>
    /// Paragraph bounds stop at page-break lines. Example with body 100, 10-unit lines and used 90
    /// at a paragraph's first line: the first two lines need 110, which overflows here but fits a
    /// page, so the line moves. At the second-to-last line with at least two lines before it, the
    /// line moves when it fits itself but would leave the last line alone.
    /// </summary>
    private static bool ShouldMoveToNextPage(IReadOnlyList<MeasuredDocumentLine> lines, int index, double used, double bodyHeight)
    {
        int paragraph = lines[index].Paragraph;
        int first = index;
        while (first > 0 && lines[first - 1].Paragraph == paragraph && !lines[first - 1].IsPageBreak) first--;
        int last = index;
        while (last + 1 < lines.Count && lines[last + 1].Paragraph == paragraph && !lines[last + 1].IsPageBreak) last++;
        if (last == first) return false;
        double current = Height(lines[index]);
        if (index == first)
        {
            double firstTwo = current + Height(lines[index + 1]);
            if (used + firstTwo > bodyHeight + Tolerance) return firstTwo <= bodyHeight + Tolerance;
            // A three-line paragraph moves whole when it would otherwise split two and one.
            if (last != first + 2) return false;
            double firstThree = firstTwo + Height(lines[last]);
            return used + firstThree > bodyHeight + Tolerance && firstThree <= bodyHeight + Tolerance;
        }
        if (index == last - 1 && index - 1 > first)
        {
            double lastTwo = current + Height(lines[last]);
            return used + current <= bodyHeight + Tolerance && used + lastTwo > bodyHeight + Tolerance && lastTwo <= bodyHeight + Tolerance;
        }
        return false;
    }

    /// <summary>
    /// Heights below 1 count as 1, so every line adds to the page's height.
    /// </summary>
    private static double Height(MeasuredDocumentLine line) => Math.Max(1, line.Height);
}
