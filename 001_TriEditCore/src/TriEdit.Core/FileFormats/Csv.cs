using System.Text;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Comma-, semicolon- or tab-separated text, quoted the RFC 4180 way.
/// </summary>
public static class Csv
{
    /// <summary>
    /// Splits the text into rows of fields. Without a separator, the one used most in the
    /// first line (comma, semicolon or tab) is taken. A final line end adds no empty row.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Parse(string text, char? separator = null)
    {
        var split = separator ?? DetectSeparator(text);
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == split)
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Joins the rows, ending each with <paramref name="newLine"/> and quoting fields that need it.</summary>
    public static string Write(IEnumerable<IReadOnlyList<string>> rows, char separator, string newLine)
    {
        var text = new StringBuilder();
        foreach (var row in rows)
        {
            for (var i = 0; i < row.Count; i++)
            {
                if (i > 0) text.Append(separator);
                var field = row[i];
                var quote = field.Length > 0 && (field.AsSpan().IndexOfAny([separator, '"', '\r', '\n']) >= 0
                    || char.IsWhiteSpace(field[0]) || char.IsWhiteSpace(field[^1]));
                text.Append(quote ? "\"" + field.Replace("\"", "\"\"") + "\"" : field);
            }
            text.Append(newLine);
        }
        return text.ToString();
    }

    /// <summary>The separator used most in the first line outside quotes; comma when none is.</summary>
    private static char DetectSeparator(string text)
    {
        int commas = 0, semicolons = 0, tabs = 0;
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (quoted) continue;
            else if (c is '\r' or '\n') break;
            else if (c == ',') commas++;
            else if (c == ';') semicolons++;
            else if (c == '\t') tabs++;
        }
        return tabs > commas && tabs > semicolons ? '\t' : semicolons > commas ? ';' : ',';
    }
}
