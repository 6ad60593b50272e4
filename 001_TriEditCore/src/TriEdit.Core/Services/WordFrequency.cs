using System.Text.RegularExpressions;

namespace TriEdit.Core.Services;

/// <summary>Counts the words of a text, leaving out the short and common ones a word cloud has no use for.</summary>
public static partial class WordFrequency
{
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "any", "can", "had", "her", "was", "one", "our", "out",
        "has", "him", "his", "how", "its", "may", "who", "did", "she", "they", "them", "their", "there", "then", "than",
        "this", "that", "these", "those", "with", "from", "have", "been", "were", "will", "would", "could", "should",
        "what", "when", "where", "which", "while", "into", "onto", "about", "also", "just", "your", "more", "some",
        "such", "only", "over", "very", "each", "other", "because", "being", "does", "here", "it's", "i'm",
    };

    [GeneratedRegex(@"\p{L}[\p{L}\p{Mn}'’-]*")]
    private static partial Regex Word();

    /// <summary>The most used words, lower-cased, most frequent first (ties alphabetically), at most count of them.</summary>
    public static IReadOnlyList<(string Word, int Count)> Top(string text, int count) =>
        Word().Matches(text)
            .Select(match => match.Value.Replace('’', '\'').Trim('\'', '-').ToLowerInvariant())
            .Where(word => word.Length > 2 && !Common.Contains(word))
            .GroupBy(word => word)
            .Select(group => (Word: group.Key, Count: group.Count()))
            .OrderByDescending(item => item.Count).ThenBy(item => item.Word, StringComparer.Ordinal)
            .Take(count)
            .ToList();
}
