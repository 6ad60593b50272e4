/*
 * Rebuilds a PDF as a RichDocument with PdfPig, inferring lines, paragraphs, headings, lists and
 * images from the positions and sizes of words. Read sets the title and page setup, estimates the
 * body font size once for the whole file, and passes each page to ReadPage, with a page-break
 * paragraph between pages. ReadPage uses BuildLines to cluster words into baseline-aligned lines
 * of merged formatted runs. It interleaves extracted images by vertical position, then splits
 * paragraphs on gaps, size changes and list markers. FormatOf and CleanFontName derive bold,
 * italic, color and font family from font names and letter colors.
 */
namespace TriEdit.Core.FileFormats;

using System.Text.RegularExpressions;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

public static partial class PdfImporter
{
    /// <summary>
    /// Loads the whole file into memory and delegates to the byte overload.
    /// </summary>
    public static RichDocument Read(string path) => Read(File.ReadAllBytes(path));

    public static RichDocument Read(byte[] bytes)
    {
        var document = new RichDocument();
        using var pdf = PdfDocument.Open(bytes);
        var title = pdf.Information?.Title;
        if (!string.IsNullOrWhiteSpace(title))
        {
            document.Title = title.Trim();
        }

        // Pages are materialized once so GuessBodySize and the loop below walk the same list.
        var pages = pdf.GetPages().ToList();
        var bodySize = GuessBodySize(pages);
        // The flag puts a page break only between pages, never before the first one.
        var first = true;
        foreach (var page in pages)
        {
            if (!first)
            {
                document.Paragraphs.Add(RichParagraph.PageBreak());
            }

            first = false;
            // Page setup comes only from page number 1. Paper size is Letter when the shorter side
            // is within 6 points of 612, or Legal if the longer side also exceeds 900. Everything
            // else is A4. For example, 612x1008 gives Legal, 612x792 gives Letter, and 595x842
            // gives A4 because 595 is 17 points from 612.
            if (pages.Count > 0 && page.Number == 1)
            {
                document.Page = document.Page with
                {
                    Landscape = page.Width > page.Height,
                    PaperSize = Math.Abs(Math.Min(page.Width, page.Height) - 612) < 6
                        ? (Math.Max(page.Width, page.Height) > 900 ? DocumentPaperSize.Legal : DocumentPaperSize.Letter)
                        : DocumentPaperSize.A4
                };
            }

            ReadPage(page, bodySize, document.Paragraphs);
        }

        // Guarantees at least one paragraph even when no text or images were recovered.
        if (document.Paragraphs.Count == 0)
        {
            document.Paragraphs.Add(new RichParagraph());
        }

        return document;
    }

    /// <summary>
    /// Returns the most frequent letter size over the first 20 pages, rounded to the nearest half
    /// point, so 10.3 becomes 10.5. Whitespace letters are ignored, and 11 is the fallback when
    /// there are no letters.
    /// </summary>
    private static double GuessBodySize(IReadOnlyList<Page> pages)
    {
        var counts = new Dictionary<double, int>();
        foreach (var page in pages.Take(20))
        {
            foreach (var letter in page.Letters)
            {
                if (!string.IsNullOrWhiteSpace(letter.Value))
                {
                    var size = Math.Round(letter.PointSize * 2) / 2;
                    counts[size] = counts.GetValueOrDefault(size) + 1;
                }
            }
        }

        return counts.Count == 0 ? 11 : counts.MaxBy(pair => pair.Value).Key;
    }

    private static void ReadPage(Page page, double bodySize, List<RichParagraph> output)
    {
        var lines = BuildLines(page, bodySize);
        // Lines and images share one list keyed by their top edge so they can be ordered together.
        var positioned = new List<(double Top, object Item)>();
        positioned.AddRange(lines.Select(line => (line.Top, (object)line)));

        foreach (var image in SafeImages(page))
        {
            var bytes = ImageBytes(image, out var contentType);
            if (bytes is not null)
            {
                var box = image.BoundingBox;
                // Image width and height are clamped to at least 8.
                positioned.Add((box.Top, new ImageObject(bytes, contentType, Math.Max(8, box.Width), Math.Max(8, box.Height))));
            }
        }

        // Sorts by descending Top. PDF y grows upward, so this reads from the top of the page
        // down.
        positioned.Sort((left, right) => right.Top.CompareTo(left.Top));
        RichParagraph? paragraph = null;
        // Emits the current paragraph only if it holds inlines, then clears it so the next line
        // starts a new paragraph.
        void Close()
        {
            if (paragraph is not null && paragraph.Inlines.Count > 0)
            {
                output.Add(paragraph);
            }

            paragraph = null;
        }

        Line? previous = null;
        var middle = page.Width / 2;
        foreach (var (_, item) in positioned)
        {
            if (item is ImageObject image)
            {
                Close();
                var imageParagraph = new RichParagraph();
                imageParagraph.Inlines.Add(image);
                output.Add(imageParagraph);
                // Forgets the previous line so gap, size and colon checks never reach across an
                // image.
                previous = null;
                continue;
            }

            var line = (Line)item;
            var text = line.Text;
            // Vertical whitespace between the previous line's bottom and this line's top.
            var gap = previous is null ? 0 : previous.Bottom - line.Top;
            var threshold = Math.Max(line.Size, 1) * 1.2;
            var bullet = BulletPattern().Match(text);
            var number = NumberPattern().Match(text);
            var newList = bullet.Success || number.Success;
            var sizeChanged = previous is not null && Math.Abs(previous.Size - line.Size) > 1.2;
            // A new paragraph starts when the gap exceeds 0.9 times the line size, when the size
            // differs by more than 1.2 points, or on a bullet or number marker. It also starts
            // when the previous line ends in ':' and this line is indented more than 10 points.
            // For example, size 10 gives a threshold of 12, so any gap over 9 breaks.
            if (paragraph is null || gap > threshold * 0.75 || sizeChanged || newList
                || (previous is not null && previous.Text.TrimEnd().EndsWith(':') && line.Left > previous.Left + 10))
            {
                Close();
                var style = "Normal";
                // Style is chosen from the paragraph's first line only. With bodySize 11, the
                // bands are: 20.9 and up Title, 15.95 and up Heading1, 13.2 and up Heading2, and
                // above 11.4 with every run bold Heading3.
                if (line.Size >= bodySize * 1.9)
                {
                    style = "Title";
                }
                else if (line.Size >= bodySize * 1.45)
                {
                    style = "Heading1";
                }
                else if (line.Size >= bodySize * 1.2)
                {
                    style = "Heading2";
                }
                else if (line.Size > bodySize + 0.4 && line.Runs.All(run => run.Format.Bold == true))
                {
                    style = "Heading3";
                }

                // A line is centered when its midpoint is within 12 points of the page middle and
                // its left edge is past 100. The left-edge check keeps full-width lines from
                // counting as centered.
                var alignment = Math.Abs((line.Left + line.Right) / 2 - middle) < 12 && line.Left > 100
                    ? ParagraphAlignment.Center
                    : ParagraphAlignment.Left;
                var list = bullet.Success ? ListKind.Bulleted : number.Success ? ListKind.Numbered : ListKind.None;
                paragraph = new RichParagraph
                {
                    Format = new ParagraphFormat { Style = style, Alignment = alignment, List = list }
                };
                // The matched marker, including surrounding whitespace, is dropped from the start
                // of the line's runs.
                var markerLength = bullet.Success ? bullet.Length : number.Success ? number.Length : 0;
                AddRuns(paragraph, line, markerLength, style);
            }
            else
            {
                // A line ending in '-' followed by one starting lowercase is de-hyphenated, so
                // "exam-" and "ple" join as "example". Otherwise a space is inserted unless one is
                // already there.
                var existing = paragraph!.PlainText;
                if (existing.EndsWith('-') && text.Length > 0 && char.IsLower(text[0]))
                {
                    RemoveLastCharacter(paragraph);
                }
                else if (!existing.EndsWith(' '))
                {
                    // The joining space takes the format of the new line's first run, or
                    // CharacterFormat.Empty when there is none.
                    AppendRun(paragraph, " ", line.Runs.FirstOrDefault().Format ?? CharacterFormat.Empty);
                }

                AddRuns(paragraph, line, 0, paragraph.Format.Style);
                // A centered paragraph drops to Left once any continuation line is more than 12
                // points off centre.
                if (paragraph.Format.Alignment == ParagraphAlignment.Center && Math.Abs((line.Left + line.Right) / 2 - middle) > 12)
                {
                    paragraph.Format = paragraph.Format with { Alignment = ParagraphAlignment.Left };
                }
            }

            previous = line;
        }

        Close();
    }

    /// <summary>
    /// ToList forces enumeration inside the try, so failures during extraction yield no images
    /// instead of aborting the import. OutOfMemoryException still propagates.
    /// </summary>
    private static IEnumerable<IPdfImage> SafeImages(Page page)
    {
        try
        {
            return page.GetImages().ToList();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// Prefers a PNG conversion. Raw data is kept only if it begins with the JPEG marker bytes FF
    /// D8. Anything else returns null, and ReadPage skips that image.
    /// </summary>
    private static byte[]? ImageBytes(IPdfImage image, out string contentType)
    {
        contentType = "image/png";
        try
        {
            if (image.TryGetPng(out var png) && png is { Length: > 0 })
            {
                return png;
            }

            var raw = image.RawMemory.ToArray();
            if (raw.Length > 3 && raw[0] == 0xff && raw[1] == 0xd8)
            {
                contentType = "image/jpeg";
                return raw;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        return null;
    }

    private static List<Line> BuildLines(Page page, double bodySize)
    {
        // Uses the first letter's baseline, falling back to the bounding box bottom for words
        // without letters.
        static double BaselineOf(Word word) => word.Letters.Count > 0
            ? word.Letters[0].StartBaseLine.Y
            : word.BoundingBox.Bottom;

        // Takes the largest letter size, at least 1, or the box height, at least 2, when there are
        // no letters.
        static double SizeOf(Word word) => word.Letters.Count > 0
            ? Math.Max(1, word.Letters.Max(letter => letter.PointSize))
            : Math.Max(2, word.BoundingBox.Height);

        var words = page.GetWords().Where(word => !string.IsNullOrWhiteSpace(word.Text)).ToList();
        var grouped = new List<List<Word>>();
        // Words are taken top-down, then left to right. Each joins the first group whose largest
        // word has a baseline within 0.45 of the larger of the two sizes. For example, a 12pt
        // reference at 700 and a 10pt word at 695 gives 5 < 5.4, so they share a line, while a
        // word at 694 starts a new group.
        foreach (var word in words.OrderByDescending(BaselineOf).ThenBy(word => word.BoundingBox.Left))
        {
            var baseline = BaselineOf(word);
            var size = SizeOf(word);
            var line = grouped.FirstOrDefault(line =>
            {
                var reference = line.MaxBy(SizeOf)!;
                return Math.Abs(BaselineOf(reference) - baseline) < Math.Max(SizeOf(reference), size) * 0.45;
            });

            if (line is null)
            {
                grouped.Add([word]);
            }
            else
            {
                line.Add(word);
            }
        }

        var result = new List<Line>();
        foreach (var wordsInLine in grouped)
        {
            // Groups can gather words out of horizontal order, so they are sorted by left edge
            // before joining.
            wordsInLine.Sort((left, right) => left.BoundingBox.Left.CompareTo(right.BoundingBox.Left));
            var runs = new List<(string Text, CharacterFormat Format)>();
            Word? previous = null;
            foreach (var word in wordsInLine)
            {
                var format = FormatOf(word, bodySize);
                if (previous is not null)
                {
                    // With a threshold of a quarter of the smaller size (minimum 1), a gap over 6
                    // thresholds becomes a tab and over 0.4 a space; smaller gaps join directly.
                    // At 12pt the threshold is 3, so a gap over 18 gives a tab and over 1.2 a
                    // space.
                    var threshold = Math.Max(1, Math.Min(SizeOf(word), SizeOf(previous)) * 0.25);
                    var gap = word.BoundingBox.Left - previous.BoundingBox.Right;
                    var separator = gap > threshold * 6 ? "\t" : gap > threshold * 0.4 ? " " : string.Empty;
                    if (separator.Length > 0)
                    {
                        // The separator takes the previous run's format so it merges into that
                        // run.
                        AddRun(runs, separator, runs.Count > 0 ? runs[^1].Format : format);
                    }
                }

                AddRun(runs, word.Text, format);
                previous = word;
            }

            // Line size is the most common half-point letter size, or bodySize when the line has
            // no letters.
            var size = wordsInLine
                .SelectMany(word => word.Letters)
                .GroupBy(letter => Math.Round(letter.PointSize * 2) / 2)
                .OrderByDescending(group => group.Count())
                .Select(group => group.Key)
                .DefaultIfEmpty(bodySize)
                .First();
            result.Add(new Line(
                wordsInLine.Max(word => word.BoundingBox.Top),
                wordsInLine.Min(word => word.BoundingBox.Bottom),
                wordsInLine.Min(word => word.BoundingBox.Left),
                wordsInLine.Max(word => word.BoundingBox.Right),
                Math.Round(size * 2) / 2,
                runs));
        }

        // Lines are returned top-down.
        return result.OrderByDescending(line => line.Top).ToList();
    }

    private static CharacterFormat FormatOf(Word word, double bodySize)
    {
        // Bold and italic are read from font-name substrings and stored as true or null, never
        // false.
        var font = word.FontName ?? word.Letters.FirstOrDefault()?.FontName ?? string.Empty;
        var bold = font.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || font.Contains("Black", StringComparison.OrdinalIgnoreCase)
            || font.Contains("Heavy", StringComparison.OrdinalIgnoreCase);
        var italic = font.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || font.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        _ = Math.Round((word.Letters.Select(letter => letter.PointSize).DefaultIfEmpty(bodySize).Average()) * 2) / 2;
        string? color = null;
        try
        {
            var letterColor = word.Letters.FirstOrDefault()?.Color;
            if (letterColor is not null)
            {
                var (red, green, blue) = letterColor.ToRGBValues();
                // Channels are scaled to 0–255 hex, so (1,0,0) gives "#FF0000". Pure black is left
                // null, and conversion errors leave no color.
                var hex = $"#{(int)(red * 255):X2}{(int)(green * 255):X2}{(int)(blue * 255):X2}";
                if (hex != "#000000")
                {
                    color = hex;
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        return new CharacterFormat
        {
            Bold = bold ? true : null,
            Italic = italic ? true : null,
            Color = color,
            FontFamily = CleanFontName(font)
        };
    }

    /// <summary>
    /// Cuts any prefix up to '+', truncates at the first ',' or '-' after index 0, removes "MT" and
    /// "PS", and spaces out camel case. For example, "ABCDEF+TimesNewRomanPS-BoldMT" becomes "Times
    /// New Roman". Returns null for an empty result or the theme's body font, and maps Helvetica,
    /// Times and Courier to common equivalents.
    /// </summary>
    private static string? CleanFontName(string? font)
    {
        if (string.IsNullOrWhiteSpace(font))
        {
            return null;
        }

        var family = font.Contains('+') ? font[(font.IndexOf('+') + 1)..] : font;
        var comma = family.IndexOfAny([',', '-']);
        if (comma > 0)
        {
            family = family[..comma];
        }

        family = family.Replace("MT", string.Empty, StringComparison.Ordinal)
            .Replace("PS", string.Empty, StringComparison.Ordinal);
        family = SpacePattern().Replace(family, " $1").Trim();
        if (family.Length == 0 || string.Equals(family, DocumentThemes.Default.BodyFont, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return family switch
        {
            "Times New Roman" or "Arial" or "Courier New" or "Georgia" or "Verdana" or "Cambria" or "Tahoma" or "Garamond" => family,
            "Helvetica" => "Arial",
            "Times" => "Times New Roman",
            "Courier" => "Courier New",
            _ => family
        };
    }

    /// <summary>
    /// Appends to the last run when its format compares equal, so adjacent same-format text stays
    /// in one run.
    /// </summary>
    private static void AddRun(List<(string Text, CharacterFormat Format)> runs, string text, CharacterFormat format)
    {
        if (runs.Count > 0 && runs[^1].Format == format)
        {
            runs[^1] = (runs[^1].Text + text, format);
        }
        else
        {
            runs.Add((text, format));
        }
    }

    /// <summary>
    /// The skip count carries across runs until the marker is used up. Any style other than Normal
    /// clears Bold and Color from each run, keeping italic and font family.
    /// </summary>
    private static void AddRuns(RichParagraph paragraph, Line line, int skipCharacters, string style)
    {
        var strip = style != "Normal";
        foreach (var (text, sourceFormat) in line.Runs)
        {
            var remaining = text;
            if (skipCharacters > 0)
            {
                var skip = Math.Min(skipCharacters, remaining.Length);
                remaining = remaining[skip..];
                skipCharacters -= skip;
            }

            if (remaining.Length == 0)
            {
                continue;
            }

            var format = strip
                ? sourceFormat with { Bold = null, Color = null }
                : sourceFormat;
            AppendRun(paragraph, remaining, format);
        }
    }

    /// <summary>
    /// Extends the last TextRun when its format is equal. Otherwise it adds a new run, so images or
    /// differently formatted runs are never merged.
    /// </summary>
    private static void AppendRun(RichParagraph paragraph, string text, CharacterFormat format)
    {
        if (paragraph.Inlines.Count > 0 && paragraph.Inlines[^1] is TextRun previous && previous.Format == format)
        {
            paragraph.Inlines[^1] = previous with { Text = previous.Text + text };
        }
        else
        {
            paragraph.Inlines.Add(new TextRun(text, format));
        }
    }

    /// <summary>
    /// Trims the trailing hyphen for de-hyphenation. It does nothing unless the last inline is a
    /// non-empty TextRun.
    /// </summary>
    private static void RemoveLastCharacter(RichParagraph paragraph)
    {
        if (paragraph.Inlines.Count == 0 || paragraph.Inlines[^1] is not TextRun run || run.Text.Length == 0)
        {
            return;
        }

        paragraph.Inlines[^1] = run with { Text = run.Text[..^1] };
    }

    private sealed record Line(double Top, double Bottom, double Left, double Right, double Size, List<(string Text, CharacterFormat Format)> Runs)
    {
        /// <summary>
        /// Concatenates the runs, including inserted spaces and tabs, which the marker patterns and
        /// colon check read.
        /// </summary>
        public string Text => string.Concat(Runs.Select(run => run.Text));
    }

    /// <summary>
    /// The marker must be followed by whitespace, so "-5" is not a bullet.
    /// </summary>
    [GeneratedRegex("^\\s*[•◦▪●○■□\\-–*]\\s+")]
    private static partial Regex BulletPattern();

    /// <summary>
    /// Matches one to three digits or a single lowercase letter, then '.' or ')' and whitespace, as
    /// in "12) Item" or "b. Item".
    /// </summary>
    [GeneratedRegex("^\\s*(\\d{1,3}|[a-z])[.)]\\s+")]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Matches a capital letter preceded by a lowercase one, which CleanFontName prefixes with a
    /// space.
    /// </summary>
    [GeneratedRegex("(?<=[a-z])([A-Z])")]
    private static partial Regex SpacePattern();
}
