/*
 * Builds placeholder paragraphs from a fixed list of sentences, taking them in order and wrapping
 * back to the first sentence when the list runs out. Paragraph n starts at sentence n ×
 * sentencesPerParagraph, so consecutive paragraphs never repeat a sentence until the whole list
 * has been used. The result is lazy, so each paragraph is joined only when it is enumerated.
 */
namespace TriEdit.Core.Services;

/// <summary>The classic placeholder text, cut into paragraphs of whole sentences.</summary>
public static class LoremIpsum
{
    /// <summary>
    /// Twelve sentences, and the first one supplies the "Lorem ipsum" opening.
    /// </summary>
    private static readonly string[] Sentences =
    [
        "Lorem ipsum dolor sit amet, consectetur adipiscing elit.",
        "Sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.",
        "Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.",
        "Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur.",
        "Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.",
        "Curabitur pretium tincidunt lacus, nulla gravida orci a odio.",
        "Nullam varius, turpis et commodo pharetra, est eros bibendum elit, nec luctus magna felis sollicitudin mauris.",
        "Integer in mauris eu nibh euismod gravida.",
        "Duis ac tellus et risus vulputate vehicula.",
        "Donec lobortis risus a elit.",
        "Etiam tempor, ut ullamcorper, ligula eu tempor congue, eros est euismod turpis, id tincidunt sapien risus a quam.",
        "Maecenas fermentum consequat mi, donec fermentum pellentesque malesuada.",
    ];

    /// <summary>The paragraphs, the first opening with "Lorem ipsum", each taking the next sentences in turn.</summary>
    public static IEnumerable<string> Paragraphs(int count, int sentencesPerParagraph)
    {
        // The modulo wraps the index: with five sentences per paragraph, the third paragraph takes
        // indexes 10 to 14, which gives sentences 10, 11, 0, 1 and 2. A count of zero or less
        // yields nothing, and zero sentences per paragraph yields empty strings.
        for (var paragraph = 0; paragraph < count; paragraph++)
            yield return string.Join(' ', Enumerable.Range(paragraph * sentencesPerParagraph, sentencesPerParagraph)
                .Select(index => Sentences[index % Sentences.Length]));
    }
}
