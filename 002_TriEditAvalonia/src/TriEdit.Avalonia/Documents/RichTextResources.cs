using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using TriEdit.Core.Documents;
using TextRun = Avalonia.Media.TextFormatting.TextRun;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Shared brushes, typefaces, decorations and run properties for the rich text pipeline.
/// They are built once and reused.
/// </summary>
internal static class RichTextResources
{
    /// <summary>
    /// Both brushes are shared by every run that uses them, so they must never be modified.
    /// </summary>
    public static readonly IBrush DefaultForeground = new SolidColorBrush(Color.Parse("#1F1F1F"));
    public static readonly IBrush ShadowBrush = new SolidColorBrush(Color.Parse("#8C7F7F7F"));

    /// <summary>
    /// Keys use the family after the "Calibri" fallback, so a null family and a blank family share
    /// one entry.
    /// </summary>
    private static readonly Dictionary<(string family, bool bold, bool italic), Typeface> Typefaces = new();
    /// <summary>
    /// Keys compare without case, so "#ffaabbcc" and "#FFAABBCC" share one brush.
    /// </summary>
    private static readonly Dictionary<string, IBrush> Brushes = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The all-off combination returns null before this cache is read, so no key for it is ever
    /// stored.
    /// </summary>
    private static readonly Dictionary<(UnderlineStyle? underline, bool strike, bool doubleStrike), TextDecorationCollection?> DecorationCache = new();

    /// <summary>
    /// Size factor for superscript and subscript text.
    /// </summary>
    public const double ScriptScale = 0.65;

    /// <summary>
    /// Size factor used for the smaller letters in small capitals.
    /// </summary>
    public const double SmallCapsScale = 0.8;

    /// <summary>
    /// Font features that turn the "liga" and "clig" ligatures off.
    /// </summary>
    public static readonly FontFeatureCollection NoLigatures = new()
    {
        FontFeature.Parse("-liga"),
        FontFeature.Parse("-clig")
    };

    /// <summary>
    /// Sets the "liga" and "clig" features off on a formatted text.
    /// </summary>
    public static FormattedText WithoutLigatures(this FormattedText text)
    {
        // Changes the given instance and returns it, so the call can be chained after
        // construction.
        text.SetFontFeatures(NoLigatures);
        return text;
    }

    /// <summary>
    /// Returns a shared typeface for a font family and weight.
    /// </summary>
    public static Typeface Typeface(string? family, bool bold = false, bool italic = false)
    {
        // A null, empty or whitespace-only family falls back to "Calibri".
        family = string.IsNullOrWhiteSpace(family) ? "Calibri" : family;
        var key = (family, bold, italic);
        if (!Typefaces.TryGetValue(key, out var typeface))
        {
            typeface = new Typeface(
                new FontFamily(family),
                italic ? FontStyle.Italic : FontStyle.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal);
            Typefaces[key] = typeface;
        }
        return typeface;
    }

    /// <summary>
    /// Returns a shared brush for a "#AARRGGBB" color string.
    /// </summary>
    public static IBrush Brush(string? color)
    {
        // A null or blank color gives the default foreground and is not cached.
        if (string.IsNullOrWhiteSpace(color)) return DefaultForeground;
        if (!Brushes.TryGetValue(color, out var brush))
        {
            // A string that does not parse is cached as the default foreground, so it is parsed
            // only once.
            brush = Color.TryParse(color, out var parsed) ? new SolidColorBrush(parsed) : DefaultForeground;
            Brushes[color] = brush;
        }
        return brush;
    }

    /// <summary>
    /// Returns shared decorations for an underline and/or strikethrough.
    /// </summary>
    public static TextDecorationCollection? Decorations(bool underline, bool strike)
    {
        UnderlineStyle? style = underline ? UnderlineStyle.Single : null;
        return Decorations(style, strike, false);
    }

    /// <summary>
    /// Returns the shared decorations for a resolved character format.
    /// </summary>
    public static TextDecorationCollection? Decorations(CharacterFormat format)
    {
        // UnderlineStyle counts only when Underline is true; an underline without a style is drawn
        // single.
        var underline = format.Underline == true ? format.UnderlineStyle ?? UnderlineStyle.Single : (UnderlineStyle?)null;
        return Decorations(underline, format.Strikethrough == true, format.DoubleStrikethrough == true);
    }

    private static TextDecorationCollection? Decorations(UnderlineStyle? underline, bool strike, bool doubleStrike)
    {
        // No decoration at all gives null rather than an empty collection.
        if (underline is null && !strike && !doubleStrike)
        {
            return null;
        }
        var key = (underline, strike, doubleStrike);
        if (DecorationCache.TryGetValue(key, out var decorations))
        {
            return decorations;
        }
        decorations = new TextDecorationCollection();
        if (underline is not null)
        {
            switch (underline)
            {
                case UnderlineStyle.Double:
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
                    // The second line is offset 2.5 pixels from the first, so both lines stay
                    // apart at every font size.
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, StrokeOffset = 2.5, StrokeOffsetUnit = TextDecorationUnit.Pixel });
                    break;
                case UnderlineStyle.Thick:
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, StrokeThickness = 2.2, StrokeThicknessUnit = TextDecorationUnit.FontRecommended });
                    break;
                case UnderlineStyle.Dotted:
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, StrokeDashArray = new global::Avalonia.Collections.AvaloniaList<double> { 1, 1.5 } });
                    break;
                case UnderlineStyle.Dashed:
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, StrokeDashArray = new global::Avalonia.Collections.AvaloniaList<double> { 4, 2.5 } });
                    break;
                case UnderlineStyle.Single:
                    decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
                    break;
                // An unknown style adds no underline, so the collection can be cached empty when
                // no strike is set either.
                default:
                    break;
            }
        }
        // Double strikethrough wins over single when both are set: two lines at -1.5 and +1.5
        // pixels, 3 pixels apart.
        if (doubleStrike)
        {
            decorations.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough, StrokeOffset = -1.5, StrokeOffsetUnit = TextDecorationUnit.Pixel });
            decorations.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough, StrokeOffset = 1.5, StrokeOffsetUnit = TextDecorationUnit.Pixel });
        }
        else if (strike)
        {
            decorations.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
        }
        // The cached collection is shared by every run with the same key, so callers must not add
        // to it.
        DecorationCache[key] = decorations;
        return decorations;
    }

    /// <summary>
    /// The font size of a format in pixels, reduced for superscript and subscript.
    /// </summary>
    public static double PixelSize(CharacterFormat format)
    {
        // Superscript and subscript shrink to 0.65 of the size, e.g. 20 px becomes 13 px.
        var size = DocumentUnits.PointsToPixels(format.FontSize ?? DocumentUnits.DefaultFontSize);
        if (format.Baseline == BaselinePosition.Superscript || format.Baseline == BaselinePosition.Subscript)
        {
            size *= ScriptScale;
        }
        return size;
    }

    /// <summary>
    /// The shared run properties for a resolved character format, without ligatures.
    /// </summary>
    public static TextRunProperties RunProperties(CharacterFormat format)
    {
        // Only the typeface, size and foreground come from the format here; decorations and script
        // scaling are not applied.
        return NoLigatureRunProperties.For(new GenericTextRunProperties(
            Typeface(format.FontFamily, format.Bold == true, format.Italic == true),
            DocumentUnits.PointsToPixels(format.FontSize ?? DocumentUnits.DefaultFontSize),
            foregroundBrush: Brush(format.Color)));
    }

    /// <summary>
    /// The run properties with a different size, brush or decorations, sharing everything else.
    /// </summary>
    public static TextRunProperties With(TextRunProperties properties, double? size = null, IBrush? foreground = null, bool keepDecorations = true)
    {
        // With keepDecorations false, both the decorations and the background brush are dropped.
        return NoLigatureRunProperties.For(new GenericTextRunProperties(
            properties.Typeface,
            size ?? properties.FontRenderingEmSize,
            keepDecorations ? properties.TextDecorations : null,
            foreground ?? properties.ForegroundBrush,
            keepDecorations ? properties.BackgroundBrush : null,
            properties.BaselineAlignment,
            properties.CultureInfo));
    }
}

/// <summary>
/// Forces "liga" and "clig" off on run properties that carry no font features of their own.
/// </summary>
internal sealed class NoLigatureRunProperties : TextRunProperties
{
    private readonly TextRunProperties _inner;

    private NoLigatureRunProperties(TextRunProperties inner)
    {
        _inner = inner;
    }

    public static TextRunProperties For(TextRunProperties properties)
    {
        // Properties that carry their own font features are returned unchanged, and an existing
        // wrapper is never wrapped twice.
        return properties is NoLigatureRunProperties || (properties.FontFeatures?.Count ?? 0) > 0
            ? properties
            : new NoLigatureRunProperties(properties);
    }

    public override Typeface Typeface => _inner.Typeface;
    public override double FontRenderingEmSize => _inner.FontRenderingEmSize;
    public override TextDecorationCollection? TextDecorations => _inner.TextDecorations;
    public override IBrush? ForegroundBrush => _inner.ForegroundBrush;
    public override IBrush? BackgroundBrush => _inner.BackgroundBrush;
    public override System.Globalization.CultureInfo CultureInfo => _inner.CultureInfo;
    public override BaselineAlignment BaselineAlignment => _inner.BaselineAlignment;
    /// <summary>
    /// The features are always NoLigatures, whatever the inner properties hold.
    /// </summary>
    public override FontFeatureCollection FontFeatures => RichTextResources.NoLigatures;
}

/// <summary>
/// Wraps a text source so that every character run is drawn without ligatures.
/// </summary>
internal sealed class NoLigatureTextSource : ITextSource
{
    private readonly ITextSource _inner;

    public NoLigatureTextSource(ITextSource inner)
    {
        _inner = inner;
    }

    public TextRun GetTextRun(int textSourceIndex)
    {
        var run = _inner.GetTextRun(textSourceIndex);
        // Only character runs that have properties are rewrapped; every other run passes through
        // unchanged.
        return run is TextCharacters characters && characters.Properties is { } properties
            ? new TextCharacters(characters.Text, NoLigatureRunProperties.For(properties))
            : run;
    }
}
