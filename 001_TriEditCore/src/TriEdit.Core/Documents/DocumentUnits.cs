using System.Globalization;

namespace TriEdit.Core.Documents;

/// <summary>
/// Word stores type sizes in half-points and margins in twips (1/1440 inch); point
/// and centimetre values in the editor need to be converted back to those units.
/// </summary>
public static class DocumentUnits
{
    /// <summary>Editor pixels per point.</summary>
    public const double PixelsPerPoint = 1.1423280423280422;

    public const int TwipsPerPoint = 20;
    public const int EmusPerPoint = 12700;

    public const double DefaultFontSize = 11;
    public const string DefaultFontFamily = "Calibri";

    public static double PointsToPixels(double points) => points * PixelsPerPoint;
    public static double PixelsToPoints(double pixels) => pixels / PixelsPerPoint;

    /// <summary>
    /// Up to three decimals with a dot whatever the culture: 1.23456 gives "1.235", 2.0 gives "2".
    /// </summary>
    public static string Invariant(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Normalises an editor colour (CSS hex, possibly 3-digit or with alpha) into the
    /// six-digit form OOXML expects, or null when it isn't a usable colour.
    /// </summary>
    public static string? NormalizeColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }

        var value = color.Trim().TrimStart('#');
        if (value.Length == 8)
        {
            value = value[..6]; // drop alpha
        }

        if (value.Length == 3)
        {
            // Three digits double each one, so "F0A" becomes "FF00AA".
            value = string.Concat(value.Select(c => new string(c, 2)));
        }

        // Any other length, such as 4 or 7, or a non-hex digit gives null; "#0e7c7b" becomes
        // "#0E7C7B".
        return value.Length == 6 && value.All(Uri.IsHexDigit) ? "#" + value.ToUpperInvariant() : null;
    }
}
