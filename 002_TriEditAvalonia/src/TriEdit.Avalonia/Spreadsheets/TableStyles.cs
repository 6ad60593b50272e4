namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>
/// The palettes of the built-in light, medium and dark named table styles, named as Excel names
/// them (TableStyleMedium2 and the rest). A name outside all three yields the default palette.
/// </summary>
public static class TableStyles
{
    /// <summary>
    /// Twenty-one names, TableStyleLight1 to TableStyleLight21. Medium has 28 and Dark has 11, made
    /// the same way.
    /// </summary>
    public static IReadOnlyList<string> Light { get; } =
        Enumerable.Range(1, 21).Select(number => $"TableStyleLight{number}").ToArray();

    /// <summary>Four rows of seven hues: black, blue, orange, grey, yellow, blue, green.</summary>
    public static IReadOnlyList<string> Medium { get; } =
        Enumerable.Range(1, 28).Select(number => $"TableStyleMedium{number}").ToArray();

    public static IReadOnlyList<string> Dark { get; } =
        Enumerable.Range(1, 11).Select(number => $"TableStyleDark{number}").ToArray();

    /// Each hue's accent, in the order the families are laid out: black first for the greys.
    private static readonly string[] Accents =
        ["#000000", "#4472C4", "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47"];

    /// <summary>
    /// The header fill, header type, band and body fills, line and body type of the named style,
    /// or the default (Medium2) palette when the name is empty or not a recognised style.
    /// </summary>
    public static TableStyleColors For(string name)
    {
        // A null or empty name falls back to Medium2 here, before any prefix or number parsing.
        if (string.IsNullOrEmpty(name)) return For("TableStyleMedium2");
        var family = name.StartsWith("TableStyleLight", StringComparison.Ordinal) ? "Light"
            : name.StartsWith("TableStyleMedium", StringComparison.Ordinal) ? "Medium"
            : name.StartsWith("TableStyleDark", StringComparison.Ordinal) ? "Dark"
            : null;
        // The suffix must be an invariant-culture integer of at least 1. A bare prefix such as
        // "TableStyleMedium", or one followed by letters, also falls back to Medium2.
        if (family is null || !int.TryParse(name.AsSpan($"TableStyle{family}".Length), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 1)
            return For("TableStyleMedium2");

        // Seven hues per row: black, blue, orange, grey, yellow, blue, green.
        var hueIndex = (number - 1) % 7;
        // Example: Medium9 gives hueIndex (9-1)%7 = 1, which is blue #4472C4, and row (9-1)/7 = 1.
        var row = (number - 1) / 7;
        var accent = Accents[hueIndex];
        // The black family is tinted with neutral greys instead of black mixed toward white. For
        // example, Tint(0.8) is #D4D4D4 rather than #CCCCCC.
        string Tint(double amount) => hueIndex == 0 ? Grey(amount) : Mix(accent, amount);

        // Arm order matters. The Light and Medium arms already catch every row of those families,
        // so (_, 0) only matches Dark row 0, and the last arm covers Dark rows 1 and up.
        return (family, row) switch
        {
            ("Light", 0) => new(null, hueIndex == 0 ? "#000000" : Shade(accent, 0.25), Tint(0.8), null, accent, true, hueIndex == 0 ? "#000000" : Shade(accent, 0.25)),
            ("Light", 1) => new(accent, "#FFFFFF", null, null, accent, true, "#000000"),
            ("Light", _) => new(null, "#000000", Tint(0.8), null, accent, true, "#000000"),
            ("Medium", 0) => new(accent, "#FFFFFF", Tint(0.8), null, hueIndex == 0 ? "#000000" : Mix(accent, 0.4), true, "#000000"),
            ("Medium", 1) => new(hueIndex == 0 ? "#000000" : Shade(accent, 0.25), "#FFFFFF", Tint(0.6), Tint(0.8), "#FFFFFF", true, "#000000"),
            ("Medium", 2) => new("#000000", "#FFFFFF", "#D9D9D9", null, "#000000", true, "#000000"),
            ("Medium", _) => new(Tint(0.6), "#000000", Tint(0.8), Tint(0.9), accent, true, "#000000"),
            (_, 0) => new("#000000", "#FFFFFF", hueIndex == 0 ? "#404040" : Shade(accent, 0.25), hueIndex == 0 ? "#737373" : accent, null, true, "#FFFFFF"),
            _ => new(hueIndex == 0 ? "#000000" : accent, "#FFFFFF", hueIndex == 0 ? "#D9D9D9" : Mix(accent, 0.6), hueIndex == 0 ? "#F2F2F2" : Mix(accent, 0.8), null, true, "#000000"),
        };
    }

    /// The gallery's label for one: the family name beside its number.
    public static string DisplayName(string name) =>
        name.Replace("TableStyleLight", "Light ", StringComparison.Ordinal)
            .Replace("TableStyleMedium", "Medium ", StringComparison.Ordinal)
            .Replace("TableStyleDark", "Dark ", StringComparison.Ordinal);

    private static string Mix(string hex, double towardWhite)
    {
        // Channel example: #4472C4 mixed 0.8 toward white gives R 68+187×0.8 = 218, G 227, B 243,
        // so #DAE3F3.
        static int Channel(int value, double toward) => (int)Math.Round(value + (255 - value) * toward);

        var colour = System.Drawing.ColorTranslator.FromHtml(hex);
        return $"#{Channel(colour.R, towardWhite):X2}{Channel(colour.G, towardWhite):X2}{Channel(colour.B, towardWhite):X2}";
    }

    /// Darkens by mixing toward black — the complement of Mix.
    private static string Shade(string hex, double towardBlack)
    {
        // Channel example: #4472C4 shaded 0.25 gives R 68×0.75 = 51, G 85.5 (which Math.Round
        // takes to the even 86), B 147, so #335693.
        static int Channel(int value, double toward) => (int)Math.Round(value * (1 - toward));

        var colour = System.Drawing.ColorTranslator.FromHtml(hex);
        return $"#{Channel(colour.R, towardBlack):X2}{Channel(colour.G, towardBlack):X2}{Channel(colour.B, towardBlack):X2}";
    }

    /// A neutral grey, mixed from 15% grey toward white — the tints of the black family.
    private static string Grey(double towardWhite)
    {
        // Grey(0.8) = 255×(0.15+0.68) = 211.65, which rounds to 212, giving #D4D4D4. Grey(0) gives
        // 38.
        var value = (int)Math.Round(255 * (0.15 + 0.85 * towardWhite));
        return $"#{value:X2}{value:X2}{value:X2}";
    }
}
