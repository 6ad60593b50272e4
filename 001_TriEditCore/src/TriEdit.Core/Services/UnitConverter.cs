using System.Globalization;

namespace TriEdit.Core.Services;

/// <summary>
/// Conversions between common units of length, mass, volume, area, speed and temperature.
/// Each unit is a factor (and, for temperature, an offset) onto its category's base unit.
/// </summary>
public static class UnitConverter
{
    /// <summary>A unit: amount × Factor + Offset is the amount in the category's base unit.</summary>
    public sealed record Unit(string Name, string Symbol, double Factor, double Offset = 0);

    /// <summary>A kind of measure and its units, in the order they are offered.</summary>
    public sealed record Category(string Name, IReadOnlyList<Unit> Units);

    public static IReadOnlyList<Category> Categories { get; } =
    [
        new("Length", [new("Metres", "m", 1), new("Centimetres", "cm", 0.01), new("Kilometres", "km", 1000),
            new("Feet", "ft", 0.3048), new("Inches", "in", 0.0254), new("Miles", "mi", 1609.344),
            new("Yards", "yd", 0.9144), new("Millimetres", "mm", 0.001)]),
        new("Mass", [new("Kilograms", "kg", 1), new("Grams", "g", 0.001), new("Tonnes", "t", 1000),
            new("Pounds", "lb", 0.45359237), new("Ounces", "oz", 0.028349523125), new("Stones", "st", 6.35029318)]),
        new("Volume", [new("Litres", "L", 1), new("Millilitres", "mL", 0.001), new("Cubic metres", "m³", 1000),
            new("US gallons", "gal", 3.785411784), new("US fluid ounces", "fl oz", 0.0295735295625),
            new("Imperial gallons", "imp gal", 4.54609), new("US cups", "cup", 0.2365882365)]),
        new("Area", [new("Square metres", "m²", 1), new("Hectares", "ha", 10000), new("Square kilometres", "km²", 1e6),
            new("Square feet", "ft²", 0.09290304), new("Acres", "ac", 4046.8564224), new("Square miles", "mi²", 2589988.110336),
            new("Square inches", "in²", 0.00064516)]),
        new("Speed", [new("Kilometres per hour", "km/h", 1 / 3.6), new("Metres per second", "m/s", 1), new("Knots", "kn", 1852 / 3600.0),
            new("Miles per hour", "mph", 0.44704), new("Feet per second", "ft/s", 0.3048)]),
        new("Temperature", [new("Celsius", "°C", 1, 273.15), new("Fahrenheit", "°F", 5 / 9.0, 459.67 * 5 / 9.0), new("Kelvin", "K", 1)]),
    ];

    /// <summary>The amount in the "from" unit, expressed in the "to" unit of the named category.</summary>
    public static double Convert(string category, string fromSymbol, string toSymbol, double amount)
    {
        var units = Categories.First(item => item.Name == category).Units;
        var from = units.First(unit => unit.Symbol == fromSymbol);
        var to = units.First(unit => unit.Symbol == toSymbol);
        return (amount * from.Factor + from.Offset - to.Offset) / to.Factor;
    }

    /// <summary>A result for reading: grouped digits and up to four decimals, tiny values in scientific form.</summary>
    public static string Format(double value) => Math.Abs(value) is > 0 and < 0.0001
        ? value.ToString("G4", CultureInfo.CurrentCulture)
        : value.ToString("#,0.####", CultureInfo.CurrentCulture);
}
