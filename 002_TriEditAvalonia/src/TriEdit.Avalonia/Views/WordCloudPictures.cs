using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace TriEdit.Avalonia.Views;

/// <summary>Draws a word cloud as a picture.</summary>
internal static class WordCloudPictures
{
    /// <summary>
    /// Layout size in drawing units; the bitmap multiplies it by scale.
    /// </summary>
    public const double Width = 900, Height = 450;

    /// <summary>
    /// The cloud as a picture, its words arranged from the middle outwards. Word size grows with the
    /// word's count, by a square root. About a fifth of the words are turned sideways.
    /// </summary>
    public static AddInPicture Make(IReadOnlyList<(string Word, int Count)> words, IReadOnlyList<string> colors,
        string font, int seed, double scale = 2)
    {
        // Seeded, so the same words, colours, font and seed always give the same picture. Shuffle
        // changes only the seed.
        var random = new Random(seed);
        var placed = new List<Rect>();
        var drawn = new List<(FormattedText Text, Rect Bar, bool Vertical)>();
        if (words.Count > 0)
        {
            var top = words.Max(word => word.Count);
            var low = words.Min(word => word.Count);
            foreach (var (word, count) in words)
            {
                // Min-max scale to 0..1. With counts 10, 5 and 1, the 5 gets 4/9 ≈ 0.44 and size
                // 15 + 60 × 0.67 = 55, just under the bold cut of 0.45. Equal counts all get 1.
                var weight = top == low ? 1.0 : (double)(count - low) / (top - low);
                var size = 15 + 60 * Math.Sqrt(weight);
                // The first word is never turned sideways.
                var vertical = drawn.Count > 0 && random.NextDouble() < 0.18;
                var text = new FormattedText(word, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(font, weight: weight > 0.45 ? FontWeight.Bold : FontWeight.SemiBold),
                    size, new SolidColorBrush(Color.Parse(colors[random.Next(colors.Count)])));
                // A sideways word occupies its text box rotated, so its width and height swap.
                var (w, h) = vertical ? (text.Height, text.Width) : (text.Width, text.Height);

                // A spiral from the middle: each word takes the first free place on it.
                var phase = random.NextDouble() * Math.PI * 2;
                const double step = 0.07;
                // A word that finds no free place within 5000 steps is left out of the picture.
                for (var turn = 0; turn < 5000; turn++)
                {
                    var radius = turn * step;
                    // x moves twice as far per step as y, so the spiral is an ellipse in
                    // proportion to the 2:1 canvas.
                    var x = Width / 2 + Math.Cos(phase + radius) * radius * 3.4 - w / 2;
                    var y = Height / 2 + Math.Sin(phase + radius) * radius * 1.7 - h / 2;
                    // Keeps a 6-unit margin inside the canvas.
                    if (x < 6 || y < 6 || x + w > Width - 6 || y + h > Height - 6)
                        continue;
                    // A little air between words, or the cloud reads as noise.
                    Rect placement = new(x, y, w, h), padded = placement.Inflate(2);
                    if (placed.Any(other => other.Intersects(padded)))
                        continue;

                    // Only the unpadded box is stored; padding the candidate by 2 is enough to
                    // keep every pair 2 units apart.
                    placed.Add(placement);
                    drawn.Add((text, placement, vertical));
                    break;
                }
            }
        }

        // At the default scale of 2 this is 1800 × 900 pixels.
        var bitmap = new RenderTargetBitmap(new PixelSize((int)(Width * scale), (int)(Height * scale)),
            new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            foreach (var (text, bar, vertical) in drawn)
                if (!vertical)
                    context.DrawText(text, bar.TopLeft);
                else
                    using (context.PushTransform(Matrix.CreateRotation(-Math.PI / 2) *
                                                 Matrix.CreateTranslation(bar.X, bar.Bottom)))
                        context.DrawText(text, default);

        // 468 × 234 keeps the canvas's 2:1 proportion.
        return new AddInPicture(bitmap, BarcodePictures.Png(bitmap), 468, 234);
    }

    /// <summary>The palettes the dialog offers, as colours readable on a projector wall and a sheet alike.</summary>
    public static IReadOnlyList<(string Name, string[] Colors)> Palettes { get; } =
    [
        ("Office", ["#2F5496", "#C55A11", "#548235", "#7030A0", "#BF8F00", "#2E75B6"]),
        ("Ocean", ["#0B3954", "#087E8B", "#1B998B", "#2E86AB", "#5DA9E9"]),
        ("Sunset", ["#D1495B", "#EDAE49", "#E07A5F", "#8D3B72", "#3D405B"]),
        ("Forest", ["#1B4332", "#2D6A4F", "#40916C", "#52B788", "#7F8C3A"]),
        ("Mono", ["#1F1F1F", "#3D3D3D", "#5C5C5C", "#7A7A7A"]),
    ];

    public static IReadOnlyList<string> Fonts { get; } = ["Segoe UI", "Calibri", "Georgia", "Arial", "Impact", "Verdana"];
}
