using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TriEdit.Avalonia.Appearance;

/// <summary>The <see cref="PatternArt"/> tiles as bitmaps, drawn once per pattern, tint, mode and scale.</summary>
internal static class PatternTiles
{
    private static readonly Dictionary<(InterfacePattern, Color, bool, double), Bitmap?> Cache = new();

    /// <summary>The tile for a pattern in one faint colour, <paramref name="scale"/> pixels per unit; null for none.</summary>
    public static Bitmap? Get(InterfacePattern pattern, Color tint, bool isDark, double scale)
    {
        if (pattern == InterfacePattern.None) return null;
        scale = Math.Round(Math.Clamp(scale, 0.25, 4), 2);
        var key = (pattern, tint, isDark, scale);
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var tile))
                Cache[key] = tile = Draw(pattern, tint, isDark, scale);
            return tile;
        }
    }

    private static Bitmap Draw(InterfacePattern pattern, Color tint, bool isDark, double scale)
    {
        var size = new PixelSize((int)Math.Ceiling(PatternArt.TileWidth * scale), (int)Math.Ceiling(PatternArt.TileHeight * scale));
        var bitmap = new RenderTargetBitmap(size);
        byte alpha = isDark ? (byte)46 : (byte)34;
        using (var context = bitmap.CreateDrawingContext())
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            foreach (var shape in PatternArt.Shapes(pattern))
            {
                var color = Color.FromArgb(alpha, tint.R, tint.G, tint.B);
                if (shape.Kind == PatternShapeKind.Stroke)
                    context.DrawGeometry(null, new Pen(new SolidColorBrush(color), shape.Thickness, lineCap: PenLineCap.Round), shape.Geometry);
                else
                    context.DrawGeometry(new SolidColorBrush(shape.Kind == PatternShapeKind.Facet ? Shade(color, shape.Shade) : color), null, shape.Geometry);
            }
        return bitmap;
    }

    /// <summary>Towards white for a lit facet, towards black for one in shade.</summary>
    private static Color Shade(Color color, double shade)
    {
        byte Mix(byte channel) => (byte)(shade >= 0 ? channel + (255 - channel) * shade : channel * (1 + shade));
        return Color.FromArgb(color.A, Mix(color.R), Mix(color.G), Mix(color.B));
    }
}
