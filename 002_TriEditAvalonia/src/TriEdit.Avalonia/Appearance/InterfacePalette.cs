/*
 * Derives a complete set of interface brushes and theme resources from one user-chosen accent
 * colour and a dark or light mode. Each brush starts as a fixed template colour tuned for the teal
 * theme. In OKLCH it is moved by the same hue offset and chroma ratio that separate the chosen
 * accent from the teal accent. Backgrounds and text keep the template's own lightness. Accent
 * marks also carry over the template's lightness offset. The Oklch struct converts between sRGB
 * bytes and OKLCH, lowering chroma when a result would fall off screen. The palette's Resources
 * dictionary hands the brushes and seven accent shades to the Avalonia theme under fixed keys.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// Every colour is computed once in the constructor and never changes, so a different accent or
/// mode needs a new instance from Create.
/// </summary>
public sealed class InterfacePalette
{
    // Keys, one per colour the interface reads.
    public const string AccentKey = "TriEditAccent";
    public const string MenuBackgroundKey = "TriEditMenuBackground";
    public const string MenuBorderKey = "TriEditMenuBorder";
    public const string MenuTextKey = "TriEditMenuText";
    public const string MenuMutedTextKey = "TriEditMenuMutedText";
    public const string MenuIconKey = "TriEditMenuIcon";
    public const string MenuSeparatorKey = "TriEditMenuSeparator";
    public const string MenuChipBackgroundKey = "TriEditMenuChipBackground";
    public const string MenuChipBorderKey = "TriEditMenuChipBorder";
    public const string MenuSwatchBorderKey = "TriEditMenuSwatchBorder";
    public const string MenuOptionBorderKey = "TriEditMenuOptionBorder";
    public const string RibbonGroupBackgroundKey = "TriEditRibbonGroupBackground";
    public const string RibbonGroupBorderKey = "TriEditRibbonGroupBorder";
    public const string RibbonButtonHoverKey = "TriEditRibbonButtonHover";
    public const string RibbonButtonPressedKey = "TriEditRibbonButtonPressed";
    public const string RibbonButtonCheckedKey = "TriEditRibbonButtonChecked";
    public const string RibbonButtonCheckedBorderKey = "TriEditRibbonButtonCheckedBorder";
    public const string RibbonForegroundKey = "TriEditRibbonForeground";
    public const string RibbonLabelKey = "TriEditRibbonLabel";
    public const string RibbonSeparatorKey = "TriEditRibbonSeparator";

    /// <summary>The teal theme's accent, the one that other hues are matched against.</summary>
    private static readonly Color Reference = InterfaceColors.Teal.Accent;

    /// <summary>
    /// Static initializers run in the order they appear, so Reference is set before this line
    /// builds the default dark teal palette. Moved above Reference, it would be built from
    /// default(Color). With the teal accent itself, the hue shift is 0 and the chroma ratio is 1.
    /// </summary>
    public static InterfacePalette Default { get; } = Create(true, Reference);

    /// <summary>The accent, then its three lighter and its three darker shades.</summary>
    private readonly Color[] _accentShades;

    /// <summary>
    /// Null until Resources is first read; after that the same dictionary is returned.
    /// </summary>
    private ResourceDictionary? _resources;

    private InterfacePalette(bool isDark, Color accent)
    {
        IsDark = isDark;
        // Rebuilding from R, G and B alone drops the alpha channel.
        Accent = Color.FromRgb(accent.R, accent.G, accent.B);

        // We take the teal theme's palette, find how far each of its colours is from the teal accent, and apply
        // those same distances from our accent. The distances are in OKLCH. Backgrounds keep their own lightness
        // and only take the hue shift and a scaled chroma, so a dark background keeps its dark lightness and a
        // pale background keeps its pale lightness whatever colour the user picks.
        Oklch reference = ForMode(Oklch.FromColor(Reference), isDark);
        // Both accents are clamped to the mode's lightness band before any offsets are taken, so
        // shifts are measured between colours of comparable lightness.
        Oklch chosen = ForMode(Oklch.FromColor(Accent), isDark);
        // Left unnormalised, it may be negative or beyond 360. Every use passes through cos and
        // sin, which wrap any angle.
        double hueShift = chosen.H - reference.H;
        // A grey reference has zero chroma; the guard avoids dividing by it and then leaves chroma
        // unscaled.
        double accentChroma = reference.C > 0 ? chosen.C / reference.C : 1;

        // The factor the backgrounds' chroma is multiplied by, at most 1. In the dark theme it is reduced further
        // the closer the accent's hue lies to 65 degrees.
        double backgroundChroma = Math.Min(accentChroma, 1.0);
        if (isDark)
        {
            // Folds the hue difference into 0 to 180 degrees whichever way round it lies. A hue of
            // 245 gives ((180 % 360) + 540) % 360 = 0, then |0 - 180| = 180. A hue of 65 gives 180
            // - 180 = 0.
            double distanceFromSage = Math.Abs(((chosen.H - 65) % 360 + 540) % 360 - 180);
            // The distance is capped at 90, so hues 90 or more degrees away keep the full factor
            // (cos 90 = 0). At distance 0 the factor is multiplied by 1 - 0.35 = 0.65; at 60
            // degrees by 1 - 0.35 * 0.5 = 0.825.
            backgroundChroma *= 1 - 0.35 * Math.Max(0, Math.Cos(Math.Min(distanceFromSage, 90) * Math.PI / 180));
        }

        // A background or text colour: its own lightness, the accent's hue shift and the scaled chroma.
        IBrush Surface(string dark, string light)
        {
            // Both template strings are parsed on each call, but only the one for the current mode
            // is used.
            Oklch color = Oklch.FromColor(Color.Parse(isDark ? dark : light));
            // For example, with backgroundChroma 0.5 and hueShift 40, a template at L 0.3, C 0.04,
            // H 220 becomes L 0.3, C 0.02, H 260. ToColor then lowers chroma further if needed to
            // stay on screen.
            return Brush(new Oklch(color.L, color.C * backgroundChroma, color.H + hueShift).ToColor());
        }

        // An accent-coloured mark: the teal colour's distance from the teal accent, applied to the chosen accent.
        Color Accent2(string dark, string light)
        {
            Oklch color = Oklch.FromColor(Color.Parse(isDark ? dark : light));
            // Keeps the template's position relative to the teal accent. A template 0.1 lighter
            // and 10 degrees of hue past the reference lands 0.1 lighter and 10 degrees past the
            // chosen accent. Unlike Surface, its chroma ratio is not capped at 1.
            return new Oklch(
                chosen.L + (color.L - reference.L),
                color.C * accentChroma,
                chosen.H + (color.H - reference.H)).ToColor();
        }

        // The accent at the lightness the current mode uses.
        ModeAccent = chosen.ToColor();
        // Uses the mode-clamped accent, not the raw Accent, so the brush stays within the
        // lightness band ForMode picks.
        AccentBrush = Brush(ModeAccent);

        // The interface surfaces.
        ChromeBackground = Surface("#071A22", "#F6FBFD");
        TopBarBackground = Surface("#0B2632", "#FFFFFF");
        WorkspaceBackground = Surface("#081B24", "#F2F8FA");
        PanelBackground = Surface("#102D38", "#FFFFFF");
        PanelAltBackground = Surface("#173A46", "#E4EEF2");
        Stroke = Surface("#1E4D5B", "#C9DDE4");
        PanelStroke = Surface("#245263", "#C9DDE4");
        RibbonBackground = Surface("#1F2629", "#EAF2F5");
        RibbonStroke = Surface("#3C464B", "#C1D3DA");
        CanvasBackground = Surface("#0A202A", "#E8F0F3");

        // Text.
        PrimaryText = Surface("#F4FBFF", "#10262E");
        SecondaryText = Surface("#A8C5D0", "#456874");
        MutedText = Surface("#8DAEBA", "#5C7781");
        SidebarText = Surface("#DDF4FF", "#1C3C47");

        // The sheet and its tabs.
        SpreadsheetBackground = Surface("#0A202A", "#EDF6F8");
        SpreadsheetHeader = Surface("#16313B", "#DCECEF");
        SpreadsheetStroke = Surface("#2F5460", "#AFCBD2");
        TabBackground = Surface("#182529", "#DCE8EC");
        TabForeground = Surface("#F3FBFF", "#1C3C47");
        TabBorder = Surface("#39484E", "#BFD2D9");
        TabHoverBackground = Surface("#123644", "#E3EFF3");
        // Borders and icons go through Accent2, not Surface, so their lightness follows the chosen
        // accent; backgrounds and text keep their fixed template lightness.
        TabHoverBorder = Brush(Accent2("#2A768C", "#93C9D9"));
        TabSelectedBackground = Surface("#113A48", "#CDEAF3");
        TabSelectedForeground = Surface("#FFFFFF", "#0D3542");
        TabSelectedBorder = Brush(Accent2("#4CB6D4", "#2094B2"));
        TabSelectedHoverBackground = Surface("#164758", "#BFE3EE");
        TabSelectedHoverBorder = Brush(Accent2("#65C8E5", "#16809E"));

        // The menus and the ribbon.
        MenuBackground = Surface("#2B2C2C", "#FFFFFF");
        MenuBorder = Surface("#484A4B", "#C6D1D5");
        MenuText = Surface("#FFFFFF", "#1B2A30");
        MenuMutedText = Surface("#A8B4B8", "#5E6E74");
        MenuIcon = Brush(Accent2("#85D8EF", "#1683A2"));
        MenuSeparator = Surface("#464747", "#E0E6E8");
        MenuChipBackground = Surface("#3A3B3B", "#EEF3F5");
        MenuChipBorder = Surface("#5E6162", "#C2CDD2");
        MenuSwatchBorder = Surface("#7A7D7E", "#8A9499");
        MenuOptionBorder = Surface("#575A5B", "#B8C3C7");
        RibbonGroupBackground = Surface("#2A3134", "#FFFFFF");
        RibbonGroupBorder = Surface("#454F53", "#C9D8DE");
        RibbonButtonHover = Surface("#3A4448", "#E4EFF3");
        RibbonButtonPressed = Surface("#4A565C", "#D0E2E9");
        RibbonButtonChecked = Surface("#434E53", "#D5E8EE");
        RibbonButtonCheckedBorder = Surface("#6D7C82", "#8FB5C2");
        RibbonForeground = Surface("#EEF3F5", "#1B2A30");
        RibbonLabel = Surface("#B4C1C6", "#4F646C");
        RibbonSeparator = Surface("#4B565B", "#D3DEE2");

        // The accent's shades for the theme's controls, built from the accent at a medium lightness.
        Oklch controls = Oklch.FromColor(Accent);
        // Only lightness changes, and only on this copy. An accent at L 0.8 becomes 0.55, and one
        // at L 0.3 becomes 0.45, keeping hue and chroma.
        controls = controls with { L = Math.Clamp(controls.L, 0.45, 0.55) };
        ControlAccent = controls.ToColor();
        // The order is fixed because CreateResources reads index 0 as the base, 1 to 3 as Light1
        // to Light3, and 4 to 6 as Dark1 to Dark3. From L 0.55 the shades are 0.62, 0.69, 0.76,
        // 0.48, 0.41 and 0.34.
        _accentShades =
        [
            ControlAccent,
            Lighter(controls, 1),
            Lighter(controls, 2),
            Lighter(controls, 3),
            Lighter(controls, -1),
            Lighter(controls, -2),
            Lighter(controls, -3),
        ];
    }

    /// <summary>
    /// Each call builds a fresh palette; the alpha of accent is discarded.
    /// </summary>
    public static InterfacePalette Create(bool isDark, Color accent) => new(isDark, accent);

    public bool IsDark { get; }

    /// <summary>The colour the user asked for, made opaque.</summary>
    public Color Accent { get; }

    /// <summary>The accent at the lightness the current mode uses.</summary>
    public Color ModeAccent { get; }

    /// <summary>The accent at a medium lightness, the base of the shades handed to the theme.</summary>
    public Color ControlAccent { get; }

    public IBrush AccentBrush { get; }
    public IBrush ChromeBackground { get; }
    public IBrush TopBarBackground { get; }
    public IBrush WorkspaceBackground { get; }
    public IBrush PanelBackground { get; }
    public IBrush PanelAltBackground { get; }
    public IBrush Stroke { get; }
    public IBrush PanelStroke { get; }
    public IBrush RibbonBackground { get; }
    public IBrush RibbonStroke { get; }
    public IBrush CanvasBackground { get; }
    public IBrush PrimaryText { get; }
    public IBrush SecondaryText { get; }
    public IBrush MutedText { get; }
    public IBrush SidebarText { get; }
    public IBrush SpreadsheetBackground { get; }
    public IBrush SpreadsheetHeader { get; }
    public IBrush SpreadsheetStroke { get; }
    public IBrush TabBackground { get; }
    public IBrush TabForeground { get; }
    public IBrush TabBorder { get; }
    public IBrush TabHoverBackground { get; }
    public IBrush TabHoverBorder { get; }
    public IBrush TabSelectedBackground { get; }
    public IBrush TabSelectedForeground { get; }
    public IBrush TabSelectedBorder { get; }
    public IBrush TabSelectedHoverBackground { get; }
    public IBrush TabSelectedHoverBorder { get; }
    public IBrush MenuBackground { get; }
    public IBrush MenuBorder { get; }
    public IBrush MenuText { get; }
    public IBrush MenuMutedText { get; }
    public IBrush MenuIcon { get; }
    public IBrush MenuSeparator { get; }
    public IBrush MenuChipBackground { get; }
    public IBrush MenuChipBorder { get; }
    public IBrush MenuSwatchBorder { get; }
    public IBrush MenuOptionBorder { get; }
    public IBrush RibbonGroupBackground { get; }
    public IBrush RibbonGroupBorder { get; }
    public IBrush RibbonButtonHover { get; }
    public IBrush RibbonButtonPressed { get; }
    public IBrush RibbonButtonChecked { get; }
    public IBrush RibbonButtonCheckedBorder { get; }
    public IBrush RibbonForeground { get; }
    public IBrush RibbonLabel { get; }
    public IBrush RibbonSeparator { get; }

    /// <summary>The dictionary replacing the theme's teal accent and the interface colours that follow it.</summary>
    public ResourceDictionary Resources => _resources ??= CreateResources();

    /// <summary>
    /// Several keys point at the same brush object, so flyouts, menu flyouts, combo box drop-downs
    /// and tooltips all share MenuBackground and MenuBorder.
    /// </summary>
    private ResourceDictionary CreateResources()
    {
        return new ResourceDictionary
        {
            // The theme's accent and its shades.
            ["SystemAccentColor"] = _accentShades[0],
            ["SystemAccentColorLight1"] = _accentShades[1],
            ["SystemAccentColorLight2"] = _accentShades[2],
            ["SystemAccentColorLight3"] = _accentShades[3],
            ["SystemAccentColorDark1"] = _accentShades[4],
            ["SystemAccentColorDark2"] = _accentShades[5],
            ["SystemAccentColorDark3"] = _accentShades[6],
            ["SystemRegionBrush"] = PanelBackground,

            // Flyouts, menus, drop-downs and tooltips.
            ["FlyoutPresenterBackground"] = MenuBackground,
            ["FlyoutBorderThemeBrush"] = MenuBorder,
            ["MenuFlyoutPresenterBackground"] = MenuBackground,
            ["MenuFlyoutPresenterBorderBrush"] = MenuBorder,
            ["ComboBoxDropDownBackground"] = MenuBackground,
            ["ComboBoxDropDownBorderBrush"] = MenuBorder,
            ["ToolTipBackground"] = MenuBackground,
            ["ToolTipBorderBrush"] = MenuBorder,
            ["ToolTipForeground"] = MenuText,

            // The spreadsheet tab strip.
            ["TriEditTabBackground"] = TabBackground,
            ["TriEditTabForeground"] = TabForeground,
            ["TriEditTabBorder"] = TabBorder,
            ["TriEditTabHoverBackground"] = TabHoverBackground,
            ["TriEditTabHoverBorder"] = TabHoverBorder,
            ["TriEditTabSelectedBackground"] = TabSelectedBackground,
            ["TriEditTabSelectedForeground"] = TabSelectedForeground,
            ["TriEditTabSelectedBorder"] = TabSelectedBorder,
            ["TriEditTabSelectedHoverBackground"] = TabSelectedHoverBackground,
            ["TriEditTabSelectedHoverBorder"] = TabSelectedHoverBorder,

            // The interface's own colours.
            [AccentKey] = AccentBrush,
            [MenuBackgroundKey] = MenuBackground,
            [MenuBorderKey] = MenuBorder,
            [MenuTextKey] = MenuText,
            [MenuMutedTextKey] = MenuMutedText,
            [MenuIconKey] = MenuIcon,
            [MenuSeparatorKey] = MenuSeparator,
            [MenuChipBackgroundKey] = MenuChipBackground,
            [MenuChipBorderKey] = MenuChipBorder,
            [MenuSwatchBorderKey] = MenuSwatchBorder,
            [MenuOptionBorderKey] = MenuOptionBorder,
            [RibbonGroupBackgroundKey] = RibbonGroupBackground,
            [RibbonGroupBorderKey] = RibbonGroupBorder,
            [RibbonButtonHoverKey] = RibbonButtonHover,
            [RibbonButtonPressedKey] = RibbonButtonPressed,
            [RibbonButtonCheckedKey] = RibbonButtonChecked,
            [RibbonButtonCheckedBorderKey] = RibbonButtonCheckedBorder,
            [RibbonForegroundKey] = RibbonForeground,
            [RibbonLabelKey] = RibbonLabel,
            [RibbonSeparatorKey] = RibbonSeparator,
        };
    }

    /// <summary>A shade of the colour, its lightness moved by 0.07 per step (negative steps darken), hue and
    /// chroma kept.</summary>
    private static Color Lighter(Oklch color, int steps)
    {
        // Lightness is clamped to 0.05 to 0.97, so large step counts from a light or dark base
        // stop at the clamp rather than reaching pure white or black. For example, L 0.55 with 3
        // steps gives 0.76.
        return (color with { L = Math.Clamp(color.L + steps * 0.07, 0.05, 0.97) }).ToColor();
    }

    /// <summary>
    /// An immutable brush can be shared by several resource keys and properties.
    /// </summary>
    private static IBrush Brush(Color color) => new ImmutableSolidColorBrush(color);

    private static Oklch ForMode(Oklch color, bool isDark)
    {
        // Dark mode keeps lightness within 0.62 to 0.86, light mode within 0.50 to 0.62; hue and
        // chroma are untouched. An accent at L 0.4 moves to 0.62 in dark mode and to 0.50 in light
        // mode.
        return color with { L = Math.Clamp(color.L, isDark ? 0.62 : 0.50, isDark ? 0.86 : 0.62) };
    }
}

/// <summary>
/// L is OKLab lightness, nominally 0 to 1. C is chroma, 0 for grey. H is hue in degrees.
/// </summary>
internal readonly record struct Oklch(double L, double C, double H)
{
    // OKLab. Lightness and chroma track perception, so moving along either leaves the hue in place.
    public static Oklch FromColor(Color color)
    {
        // Undoes the sRGB transfer curve; the cone mixes below need linear light.
        double red = ToLinear(color.R);
        double green = ToLinear(color.G);
        double blue = ToLinear(color.B);

        // The standard OKLab matrix from linear sRGB, followed by a cube root, then a second
        // matrix giving lightness and the a and b axes.
        double shortCone = Math.Cbrt(0.4122214708 * red + 0.5363325363 * green + 0.0514459929 * blue);
        double mediumCone = Math.Cbrt(0.2119034982 * red + 0.6806995451 * green + 0.1073969566 * blue);
        double longCone = Math.Cbrt(0.0883024619 * red + 0.2817188376 * green + 0.6299787005 * blue);

        double lightness = 0.2104542553 * shortCone + 0.7936177850 * mediumCone - 0.0040720468 * longCone;
        double a = 1.9779984951 * shortCone - 2.4285922050 * mediumCone + 0.4505937099 * longCone;
        double b = 0.0259040371 * shortCone + 0.7827717662 * mediumCone - 0.8086757660 * longCone;

        double chroma = Math.Sqrt(a * a + b * b);
        // Atan2 returns -180 to 180 degrees; adding 360 to negative results puts every hue in 0 to
        // 360.
        double hue = Math.Atan2(b, a) * 180 / Math.PI;
        if (hue < 0)
        {
            hue += 360;
        }

        return new Oklch(lightness, chroma, hue);
    }

    public Color ToColor()
    {
        // Out-of-range inputs, such as a negative chroma or a lightness above 1 produced by
        // offsets, are clamped here rather than rejected.
        double lightness = Math.Clamp(L, 0, 1);
        double chroma = Math.Max(0, C);

        // Chroma is lowered until every channel is on the screen; hue and lightness are unchanged.
        if (!InGamut(lightness, chroma, H))
        {
            // Bisection on chroma. Low always stays in gamut, since zero chroma is a grey, and
            // high always stays out.
            double low = 0;
            double high = chroma;
            // Each step halves the interval, so after 24 steps it is chroma / 2^24 wide; a chroma
            // of 0.4 ends within about 2.4e-8 of the edge.
            for (int step = 0; step < 24; step++)
            {
                double middle = (low + high) / 2;
                if (InGamut(lightness, middle, H))
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }
            // Takes the in-gamut end, so the result never needs its channels clipped beyond the
            // small tolerance.
            chroma = low;
        }

        var (red, green, blue) = ToLinearRgb(lightness, chroma, H);
        return Color.FromRgb(Encode(red), Encode(green), Encode(blue));
    }

    /// <summary>Whether the colour, built at this chroma, fits on the screen without its channels being clipped.</summary>
    private static bool InGamut(double lightness, double chroma, double hue)
    {
        var (red, green, blue) = ToLinearRgb(lightness, chroma, hue);
        // Allows tiny rounding overshoots, so colours that are exactly on the edge count as in
        // gamut; Encode clamps the overshoot away.
        const double Tolerance = 1e-4;
        return red is >= -Tolerance and <= 1 + Tolerance
            && green is >= -Tolerance and <= 1 + Tolerance
            && blue is >= -Tolerance and <= 1 + Tolerance;
    }

    private static (double Red, double Green, double Blue) ToLinearRgb(double lightness, double chroma, double hue)
    {
        // Polar to Cartesian. Cos and sin accept any angle, so hues outside 0 to 360 from shifted
        // sums need no wrapping.
        double a = chroma * Math.Cos(hue * Math.PI / 180);
        double b = chroma * Math.Sin(hue * Math.PI / 180);

        double longCone = lightness + 0.3963377774 * a + 0.2158037573 * b;
        double mediumCone = lightness - 0.1055613458 * a - 0.0638541728 * b;
        double shortCone = lightness - 0.0894841775 * a - 1.2914855480 * b;

        // Cubing reverses the cube root in FromColor before the inverse matrix returns linear
        // sRGB.
        longCone = longCone * longCone * longCone;
        mediumCone = mediumCone * mediumCone * mediumCone;
        shortCone = shortCone * shortCone * shortCone;

        return (
            4.0767416621 * longCone - 3.3077115913 * mediumCone + 0.2309699292 * shortCone,
            -1.2684380046 * longCone + 2.6097574011 * mediumCone - 0.3413193965 * shortCone,
            -0.0041960863 * longCone - 0.7034186147 * mediumCone + 1.7076147010 * shortCone);
    }

    private static double ToLinear(byte channel)
    {
        double value = channel / 255.0;
        // The sRGB decoding curve. A channel of 128 gives 0.502, then ((0.502 + 0.055) /
        // 1.055)^2.4, about 0.216.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static byte Encode(double linear)
    {
        // Clamps first, so a slightly negative channel inside the gamut tolerance cannot reach
        // Math.Pow.
        double clamped = Math.Clamp(linear, 0, 1);
        double encoded = clamped <= 0.0031308
            ? 12.92 * clamped
            : 1.055 * Math.Pow(clamped, 1 / 2.4) - 0.055;
        // Rounds to the nearest of the 256 levels; the second clamp keeps rounding error from
        // exceeding 255.
        return (byte)Math.Round(Math.Clamp(encoded, 0, 1) * 255);
    }
}
