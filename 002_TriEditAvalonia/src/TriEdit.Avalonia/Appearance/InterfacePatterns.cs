/*
 * Lists each interface pattern with a display name and a short item name, and converts between
 * patterns and text, falling back to None.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace TriEdit.Avalonia.Appearance;

internal sealed record PatternShape(
    Geometry Geometry,
    PatternShapeKind Kind,
    double Thickness = 1.2,
    double Shade = 0);

/// <summary>The pattern choices with their display names and short item names.</summary>
internal static class InterfacePatterns
{
    public static readonly IReadOnlyList<(InterfacePattern Pattern, string Name, string Item)> All =
    [
        (InterfacePattern.None, "None", "None"),
        (InterfacePattern.BotanicalNetwork, "Botanical Network", "Botanical"),
        (InterfacePattern.UrbanGrid, "Urban Grid", "Urban"),
        (InterfacePattern.GalacticFlow, "Galactic Flow", "Galactic"),
        (InterfacePattern.WaveDynamics, "Wave Dynamics", "Waves"),
        (InterfacePattern.KnottedFabric, "Knotted Fabric", "Fabric"),
        (InterfacePattern.CellularStructure, "Cellular Structure", "Cells"),
        (InterfacePattern.AncientKnots, "Ancient Knots", "Knots"),
        (InterfacePattern.GeometricFragment, "Geometric Fragment", "Fragments"),
    ];

    /// <summary>
    /// First throws when the pattern has no entry in All, for instance an enum value cast from an
    /// unlisted number.
    /// </summary>
    public static string NameOf(InterfacePattern pattern) => All.First(item => item.Pattern == pattern).Name;

    /// <summary>
    /// Matching is case-insensitive. IsDefined rejects numeric text that TryParse accepts but that
    /// names no member. Null, unknown or such numeric text gives None.
    /// </summary>
    public static InterfacePattern Parse(string? text) =>
        System.Enum.TryParse(text, true, out InterfacePattern pattern) && System.Enum.IsDefined(pattern)
            ? pattern
            : InterfacePattern.None;
}
