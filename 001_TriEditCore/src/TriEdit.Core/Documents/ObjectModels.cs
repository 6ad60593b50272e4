namespace TriEdit.Core.Documents;

/// <summary>The outline of a drawn shape. <see cref="Text"/> is a text box.</summary>
public enum ShapeKind { Rectangle, RoundedRectangle, Ellipse, Triangle, Arrow, Line, Star, Text }

/// <summary>How a chart draws its series.</summary>
public enum ChartKind { Column, Bar, Line, Pie }

/// <summary>One named row of chart values, one value per category.</summary>
public sealed record ChartSeries(string Name, IReadOnlyList<double> Values);

/// <summary>A chart: its kind, title, category labels and series.</summary>
public sealed record ChartModel(ChartKind Kind, string Title, IReadOnlyList<string> Categories, IReadOnlyList<ChartSeries> Series);

/// <summary>A drawn shape with its size in points, colours and optional text.</summary>
public sealed record ShapeModel(ShapeKind Kind, double Width, double Height)
{
    public string Fill { get; init; } = "#4472C4";
    public string Stroke { get; init; } = "#2F528F";
    public double StrokeThickness { get; init; } = 1;
    public string Text { get; init; } = string.Empty;
    public string TextColor { get; init; } = "#FFFFFF";
    public string? FontFamily { get; init; }
    public double? FontSize { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }

    /// <summary>The character format of the shape's text.</summary>
    public CharacterFormat TextFormat => new()
    {
        FontFamily = FontFamily,
        FontSize = FontSize,
        Bold = Bold ? true : null,
        Italic = Italic ? true : null,
        Underline = Underline ? true : null,
        Color = TextColor
    };
}
