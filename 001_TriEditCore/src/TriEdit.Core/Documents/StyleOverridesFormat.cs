using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TriEdit.Core.Documents;

/// <summary>
/// Style overrides as compact JSON, keyed by style name. Kept in a DOCX document variable
/// (TriEditStyles) and in the program's styles.json.
/// </summary>
public static class StyleOverridesFormat
{
    private static readonly JsonSerializerOptions _options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        // Computed properties such as CharacterFormat.IsEmpty are not stored.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { info => { foreach (var property in info.Properties.Where(p => p.Set is null).ToList()) info.Properties.Remove(property); } },
        },
    };

    /// <summary>The overrides in the text; empty when there is no text or it cannot be read.</summary>
    public static Dictionary<string, StyleDefinition> Parse(string? text)
    {
        var styles = new Dictionary<string, StyleDefinition>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text)) return styles;
        try
        {
            foreach (var (name, definition) in JsonSerializer.Deserialize<Dictionary<string, StyleDefinition?>>(text, _options) ?? [])
            {
                if (definition?.Font is not null) styles[name] = definition;
            }
        }
        catch (JsonException)
        {
            // Unreadable text counts as no overrides.
        }
        return styles;
    }

    /// <summary>The overrides as one line of JSON.</summary>
    public static string Serialize(IReadOnlyDictionary<string, StyleDefinition> styles) => JsonSerializer.Serialize(styles, _options);

    /// <summary>A short description of the format, e.g. "Calibri, 11 pt, Bold, Italic".</summary>
    public static string Describe(CharacterFormat format)
    {
        List<string> parts = [format.FontFamily ?? DocumentUnits.DefaultFontFamily, $"{format.FontSize ?? DocumentUnits.DefaultFontSize:0.#} pt"];
        if (format.Bold == true) parts.Add("Bold");
        if (format.Italic == true) parts.Add("Italic");
        if (format.Underline == true) parts.Add("Underline");
        if (format.Color is not null) parts.Add(format.Color);
        return string.Join(", ", parts);
    }
}
