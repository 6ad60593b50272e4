namespace TriEdit.Core.Documents;

/// <summary>
/// Plain text as lines.
/// </summary>
public static class DocumentText
{
    private static readonly string[] _lineEnds = ["\r\n", "\n", "\r"];

    /// <summary>The lines of the text, split at \r\n, \n or \r; empty text is one empty line.</summary>
    public static IReadOnlyList<string> SplitLines(string text) => text.Split(_lineEnds, StringSplitOptions.None);
}
