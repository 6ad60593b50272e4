namespace TriEdit.Core.Documents;

/// <summary>
/// Encapsulates character-level formatting properties.
/// All properties are nullable; a null value means "inherit" (do not apply / do not change).
/// </summary>
public sealed record CharacterFormat
{
    /// <summary>A format with every property set to null (inherit).</summary>
    public static readonly CharacterFormat Empty = new();

    public string? FontFamily { get; init; }
    /// <summary>
    /// IsEmpty uses record value equality, so setting this to any value, even 0, makes the format
    /// non-empty.
    /// </summary>
    public double? FontSize { get; init; }
    /// <summary>
    /// An explicit false is a real value, not inherit. Merge only falls back on null, so an
    /// override of false turns bold off over a true default. Italic behaves the same way.
    /// </summary>
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }

    /// <summary>True = underline on; false = explicitly remove; null = leave unchanged.</summary>
    public bool? Underline { get; init; }

    /// <summary>True = strikethrough on; false = explicitly remove; null = leave unchanged.</summary>
    public bool? Strikethrough { get; init; }
    /// <summary>
    /// This is nullable so a format can leave the baseline untouched. Any set enum value, including
    /// the first one, replaces the default in Merge.
    /// </summary>
    public BaselinePosition? Baseline { get; init; }
    /// <summary>
    /// This is kept as a string and copied through Merge unchanged. No colour parsing or validation
    /// happens in this record.
    /// </summary>
    public string? Color { get; init; }
    public string? Highlight { get; init; }

    /// <summary>Underline rendering style. Only meaningful when <see cref="Underline"/> is true.</summary>
    public UnderlineStyle? UnderlineStyle { get; init; }

    /// <summary>True = double strikethrough. Null = leave unchanged.</summary>
    public bool? DoubleStrikethrough { get; init; }

    /// <summary>True = small capitals (small all-caps). Null = leave unchanged.</summary>
    public bool? SmallCaps { get; init; }

    /// <summary>True = all characters rendered as capitals. Null = leave unchanged.</summary>
    public bool? AllCaps { get; init; }

    /// <summary>True = outline text effect. Null = leave unchanged.</summary>
    public bool? Outline { get; init; }

    /// <summary>True = shadow text effect. Null = leave unchanged.</summary>
    public bool? Shadow { get; init; }

    /// <summary>Gets a value indicating whether this format has no properties set.</summary>
    public bool IsEmpty => this == Empty;

    /// <summary>
    /// Merges these defaults with <paramref name="overrides"/>.
    /// Non-null properties in <paramref name="overrides"/> win; null properties fall back to this format.
    /// </summary>
    public CharacterFormat Merge(CharacterFormat overrides) => new()
    {
        FontFamily       = overrides.FontFamily       ?? FontFamily,
        FontSize         = overrides.FontSize         ?? FontSize,
        Bold             = overrides.Bold             ?? Bold,
        Italic           = overrides.Italic           ?? Italic,
        Underline        = overrides.Underline        ?? Underline,
        Strikethrough    = overrides.Strikethrough    ?? Strikethrough,
        Baseline         = overrides.Baseline         ?? Baseline,
        Color            = overrides.Color            ?? Color,
        Highlight        = overrides.Highlight        ?? Highlight,
        UnderlineStyle   = overrides.UnderlineStyle   ?? UnderlineStyle,
        DoubleStrikethrough = overrides.DoubleStrikethrough ?? DoubleStrikethrough,
        SmallCaps        = overrides.SmallCaps        ?? SmallCaps,
        AllCaps          = overrides.AllCaps          ?? AllCaps,
        Outline          = overrides.Outline          ?? Outline,
        Shadow           = overrides.Shadow           ?? Shadow,
    };
}
