using System.Buffers.Binary;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Tells picture files apart by their first bytes and reads their pixel size from the
/// header, without decoding the picture.
/// </summary>
public static class ImageFiles
{
    /// <summary>The picture file extensions Insert Picture offers, with the dot.</summary>
    public static IReadOnlyList<string> Extensions { get; } = [".png", ".jpg", ".jpeg", ".gif", ".bmp"];

    /// <summary>The picture's MIME type from its signature; PNG when it isn't recognised.</summary>
    public static string ContentType(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        [0x42, 0x4D, ..] => "image/bmp",
        [0x49, 0x49, 0x2A, 0x00, ..] or [0x4D, 0x4D, 0x00, 0x2A, ..] => "image/tiff",
        [0x01, 0x00, 0x00, 0x00, ..] when bytes.Length >= 44 && bytes.AsSpan(40, 4).SequenceEqual(" EMF"u8) => "image/x-emf",
        [0xD7, 0xCD, 0xC6, 0x9A, ..] or [0x01 or 0x02, 0x00, 0x09, 0x00, ..] => "image/x-wmf",
        _ => "image/png"
    };

    /// <summary>The width and height in pixels of a PNG, JPEG, GIF or BMP, or null when they can't be read.</summary>
    public static (int Width, int Height)? PixelSize(byte[] bytes)
    {
        var data = bytes.AsSpan();
        return bytes switch
        {
            [0x89, 0x50, 0x4E, 0x47, ..] when data.Length >= 24 =>
                Positive(BinaryPrimitives.ReadUInt32BigEndian(data[16..]), BinaryPrimitives.ReadUInt32BigEndian(data[20..])),
            [0x47, 0x49, 0x46, 0x38, ..] when data.Length >= 10 =>
                Positive(BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..])),
            // A 12-byte core header holds 16-bit sizes; the others 32-bit, with a negative height for top-down rows.
            [0x42, 0x4D, ..] when data.Length >= 26 => BinaryPrimitives.ReadInt32LittleEndian(data[14..]) == 12
                ? Positive(BinaryPrimitives.ReadUInt16LittleEndian(data[18..]), BinaryPrimitives.ReadUInt16LittleEndian(data[20..]))
                : Positive(BinaryPrimitives.ReadInt32LittleEndian(data[18..]), Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(data[22..]))),
            [0xFF, 0xD8, ..] => JpegSize(data),
            _ => null
        };
    }

    /// <summary>
    /// The picture's size in points at 96 dpi, scaled down to fit <paramref name="maxWidth"/>;
    /// a picture whose size can't be read counts as 300 × 200 pixels.
    /// </summary>
    public static (double Width, double Height) NaturalSize(byte[] bytes, double maxWidth)
    {
        var (width, height) = PixelSize(bytes) ?? (300, 200);
        var scale = maxWidth > 0 && width * 0.75 > maxWidth ? maxWidth / (width * 0.75) : 1;
        return (width * 0.75 * scale, height * 0.75 * scale);
    }

    /// <summary>Walks the JPEG markers to the first start-of-frame, which holds the size.</summary>
    private static (int Width, int Height)? JpegSize(ReadOnlySpan<byte> data)
    {
        var position = 2;
        while (position + 9 <= data.Length && data[position] == 0xFF)
        {
            var marker = data[position + 1];
            if (marker is 0xFF) position++;
            else if (marker is 0x01 or >= 0xD0 and <= 0xD7) position += 2;
            else if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                return Positive(BinaryPrimitives.ReadUInt16BigEndian(data[(position + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(data[(position + 5)..]));
            else if (marker is 0xD9 or 0xDA) return null;
            else position += 2 + BinaryPrimitives.ReadUInt16BigEndian(data[(position + 2)..]);
        }
        return null;
    }

    private static (int Width, int Height)? Positive(long width, long height) =>
        width is > 0 and <= int.MaxValue && height is > 0 and <= int.MaxValue ? ((int)width, (int)height) : null;
}
