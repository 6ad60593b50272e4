using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TriEdit.Core.Services;

/// <summary>
/// The word-processor habits that creep into text as it is re-typed elsewhere and
/// re-edited here: doubled spaces, spaces left before the end of a paragraph, ragged
/// breaks left where a PDF wraps a line in the middle of a sentence, and straight
/// quotes where curly ones belong (or the reverse).
///
/// Each fix is a regular expression and the replacement it puts in its place.
/// Matches whose replacement equals the matched text are not counted as changes.
/// </summary>
public static class TextCleanup
{
    /// <summary>A fix: its name, what it does, its pattern and its replacement.</summary>
    public sealed record Fix(
        string Name,
        string Description,
        Regex Pattern,
        Func<Match, string, string> Replacement);

    /// <summary>
    /// The fixes, in the order they are listed.
    /// </summary>
    public static IReadOnlyList<Fix> Fixes { get; } =
    [
        new Fix(
            "Remove double spaces",
            "Runs of spaces become one space.",
            new Regex(" {2,}"),
            (_, _) => " "),

        // [ \t], not \s: \s would swallow the \n the paragraph ends on.
        new Fix(
            "Remove spaces at line ends",
            "Spaces and tabs before the end of a paragraph go.",
            new Regex(@"[ \t]+(?=\n|$)"),
            (_, _) => string.Empty),

        new Fix(
            "Remove empty paragraphs",
            "Blank paragraphs between others go.",
            new Regex(@"\n(?:[ \t]*\n)+"),
            (_, _) => "\n"),

        new Fix(
            "Fix spaces before punctuation",
            "\"word ,\" becomes \"word,\".",
            new Regex(@"(?<=\S) +(?=[,.;:!?](?:\s|$))"),
            (_, _) => string.Empty),

        new Fix(
            "Join broken lines",
            "Lines broken in the middle of a sentence (as from PDFs) are joined.",
            new Regex(@"(?<=[\p{L}\p{N},;])\n(?=\p{Ll})"),
            (_, _) => " "),

        new Fix(
            "Straight quotes",
            "“Curly” quotes become \"straight\" ones.",
            new Regex("[“”„‟]|[‘’‚‛]"),
            (match, _) => match.Value is "“" or "”" or "„" or "‟" ? "\"" : "'"),

        new Fix(
            "Curly quotes",
            "\"Straight\" quotes become “curly” ones, apostrophes too.",
            new Regex("[\"']"),
            CurlyQuote)
    ];

    /// <summary>
    /// Opening at the start of the text or after whitespace, an opening bracket, a dash
    /// or an opening quote; closing otherwise.
    /// </summary>
    private static string CurlyQuote(Match match, string input)
    {
        string quote = match.Value;
        // At index 0 there is no character before the match, so a space stands in and the quote
        // opens.
        char before = match.Index > 0 ? input[match.Index - 1] : ' ';
        bool opens = char.IsWhiteSpace(before) || before is '(' or '[' or '{' or '–' or '—'
            or '‘' or '“' || match.Index == 0;

        // The apostrophe in "don't" follows 'n', so it closes and becomes ’.
        return quote == "\""
            ? (opens ? "“" : "”")
            : (opens ? "‘" : "’");
    }

    /// <summary>
    /// Each replacement edit's index, length and replacement, against <paramref name="text"/>,
    /// in reverse, so applying them in order leaves the earlier indexes still valid.
    /// </summary>
    public static IReadOnlyList<(int Index, int Length, string Replacement)> Changes(Fix fix, string text)
    {
        var changes = new List<(int, int, string)>();

        foreach (Match match in fix.Pattern.Matches(text))
        {
            // The whole original text is passed along so that CurlyQuote can see the character
            // just before the match.
            string replacement = fix.Replacement(match, text);
            // A match that would stay the same is dropped, so the list holds only real changes.
            if (replacement != match.Value)
                changes.Add((match.Index, match.Length, replacement));
        }

        // Matches come back in ascending index order and never overlap, so replacing from the end
        // leaves earlier indexes valid. For "a  b  c", the edits at 4 and then 1 each remove two
        // spaces, and the edit at 4 cannot shift the one at 1.
        changes.Reverse();

        return changes;
    }

    /// <summary>The text with all of the fix's changes made.</summary>
    public static string Apply(Fix fix, string text)
    {
        var result = new StringBuilder(text);

        // Every change refers to the unedited text, and going in reverse keeps each index correct
        // at the point of its Remove and Insert.
        foreach ((int index, int length, string replacement) in Changes(fix, text))
            result.Remove(index, length).Insert(index, replacement);

        return result.ToString();
    }
}
