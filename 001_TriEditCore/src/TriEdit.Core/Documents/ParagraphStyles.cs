using System.Collections.Generic;
using System.Linq;

namespace TriEdit.Core.Documents;

/// <summary>
/// The paragraph styles a document can use, and what they mean.
/// Named so they survive a round trip through HTML and onward to Word,
/// which is where heading detection would otherwise have to guess.
/// </summary>
public static class ParagraphStyles
{
    /// <summary>
    /// Every lookup in this class matches these names exactly and by case. Any other string,
    /// including one that differs only in case, gets the defaults, which are the same as Normal's.
    /// </summary>
    public const string Normal = "Normal";
    public const string Title = "Title";
    public const string Heading1 = "Heading1";
    public const string Heading2 = "Heading2";
    public const string Heading3 = "Heading3";
    public const string Heading4 = "Heading4";
    public const string Quote = "Quote";
    public const string Subtitle = "Subtitle";

    /// <summary>The outline level of a heading style, or zero if it isn't one.</summary>
    public static int HeadingLevel(string style) => style switch
    {
        Heading1 => 1,
        Heading2 => 2,
        Heading3 => 3,
        Heading4 => 4,
        _ => 0
    };

    /// <summary>
    /// How far above a paragraph of this style sits, when it has not been set
    /// directly. Headings carry space above; body paragraphs do not.
    /// </summary>
    public static double DefaultSpaceBefore(string style) => style switch
    {
        Heading1 => 12,
        Heading2 or Heading3 or Heading4 => 6,
        _ => 0
    };

    /// <summary>How far below a paragraph of this style sits, when unset.</summary>
    public static double DefaultSpaceAfter(string style) => style switch
    {
        Title => 6,
        Subtitle => 8,
        Heading1 or Heading2 or Heading3 or Heading4 => 4,
        _ => 8
    };

    /// <summary>
    /// Maps a Word paragraph style id or name onto one of our styles,
    /// falling back to Normal for anything we do not recognise.
    /// </summary>
    public static string FromWordStyle(string styleIdOrName)
    {
        // Null, empty or blank input returns Normal before anything is stripped.
        if (string.IsNullOrWhiteSpace(styleIdOrName))
            return Normal;

        // Word ids come out of the element's attribute; their names may differ ("Heading 1").
        var key = new string(styleIdOrName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        // Stripping spaces and punctuation and lowercasing lets an id and a name meet on one key,
        // e.g. "Heading 1" and "Heading1" both become "heading1". Levels five and six fold into
        // Heading4, the deepest level defined here.
        return key switch
        {
            "title" => Title,
            "subtitle" => Subtitle,
            "heading1" or "h1" => Heading1,
            "heading2" or "h2" => Heading2,
            "heading3" or "h3" => Heading3,
            "heading4" or "heading5" or "heading6" or "h4" => Heading4,
            "quote" or "intensequote" => Quote,
            _ => Normal
        };
    }

    /// <summary>A label for displaying the style in the interface.</summary>
    public static string DisplayName(string style) => style switch
    {
        Heading1 => "Heading 1",
        Heading2 => "Heading 2",
        Heading3 => "Heading 3",
        Heading4 => "Heading 4",
        _ => style
    };

    /// <summary>
    /// The character formatting a paragraph of this style starts from,
    /// before the writer's own changes are applied on top.
    /// </summary>
    public static CharacterFormat BaseFormat(string style, DocumentTheme theme) => style switch
    {
        Title => new CharacterFormat
        {
            FontFamily = theme.HeadingFont,
            FontSize = 26,
            Color = theme.TitleColor
        },
        Heading1 => new CharacterFormat
        {
            FontFamily = theme.HeadingFont,
            FontSize = 16,
            Bold = true,
            Color = theme.HeadingColor
        },
        Heading2 => new CharacterFormat
        {
            FontFamily = theme.HeadingFont,
            FontSize = 13,
            Bold = true,
            Color = theme.HeadingColor
        },
        Heading3 => new CharacterFormat
        {
            FontFamily = theme.HeadingFont,
            FontSize = 12,
            Bold = true,
            Color = theme.HeadingColor
        },
        Heading4 => new CharacterFormat
        {
            FontFamily = theme.HeadingFont,
            FontSize = 12,
            Bold = true,
            Italic = true,
            Color = theme.HeadingColor
        },
        Quote => new CharacterFormat
        {
            FontFamily = theme.BodyFont,
            Italic = true,
            Color = "#595959"
        },
        Subtitle => new CharacterFormat
        {
            FontFamily = theme.BodyFont,
            FontSize = 14,
            Color = "#595959"
        },
        _ => new CharacterFormat { FontFamily = theme.BodyFont }
    };

    /// <summary>
    /// The base formatting for a style, taking what the document's styles
    /// part defines instead where it defines something. Normal is merged in
    /// underneath, since named styles inherit from it and usually change only
    /// a fraction of their own properties.
    /// </summary>
    public static CharacterFormat BaseFormat(string style, DocumentTheme theme,
        IReadOnlyDictionary<string, StyleDefinition> overrides)
    {
        var fallback = BaseFormat(style, theme);

        // A null or empty set of overrides leaves only the built-in format.
        if (overrides is null || overrides.Count == 0)
            return fallback;

        // This is skipped for Normal, and for a null style, which is treated as Normal. In that
        // case the fallback already is Normal's built-in format, and the lookup below applies the
        // document's Normal definition, so merging it here would apply it twice.
        if (!(style is null || style == Normal)
            && overrides.TryGetValue(Normal, out var normal))
        {
            // The layers go in this order: Normal's built-in format, then the document's
            // definition of Normal, then this style's own built-in format. The document's
            // definition of this style is applied last, at the return below. This is how a heading
            // keeps its built-in size and bold while still picking up the document's body
            // settings.
            fallback = BaseFormat(Normal, theme).Merge(normal.Font).Merge(fallback);
        }

        // A null style is looked up under Normal, matching how the built-in format treats it.
        return overrides.TryGetValue(style ?? Normal, out var definition)
            ? fallback.Merge(definition.Font)
            : fallback;
    }

    /// <summary>
    /// The space above a paragraph, whether it is set directly, defined by
    /// the document's styles, or only implied by the style's name.
    /// </summary>
    public static double SpaceBefore(ParagraphFormat format,
        IReadOnlyDictionary<string, StyleDefinition>? overrides)
        => format.SpaceBefore
           ?? (overrides is not null && overrides.TryGetValue(format.Style, out var definition)
               ? definition.SpaceBefore
               : null)
           ?? DefaultSpaceBefore(format.Style);

    /// <summary>The space below a paragraph; see <see cref="SpaceBefore"/>.</summary>
    public static double SpaceAfter(ParagraphFormat format,
        IReadOnlyDictionary<string, StyleDefinition>? overrides)
        => format.SpaceAfter
           ?? (overrides is not null && overrides.TryGetValue(format.Style, out var definition)
               ? definition.SpaceAfter
               : null)
           ?? DefaultSpaceAfter(format.Style);

    /// <summary>The styles offered in the style picker, in display order.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Normal, Title, Heading1, Heading2, Heading3, Heading4, Quote, Subtitle
    ];
}
