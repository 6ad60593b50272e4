using System.Text;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Windows code pages for the older formats, and the guess at how CSV/TSV text is encoded.
/// </summary>
public static class TextEncodings
{
    private static readonly UTF8Encoding _strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static volatile bool _registered;

    /// <summary>Makes the Windows code pages available to <see cref="Encoding.GetEncoding(int)"/>.</summary>
    public static void EnsureRegistered()
    {
        if (_registered) return;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _registered = true;
    }

    /// <summary>The Windows code page; Windows-1252 when the number is not a known code page.</summary>
    public static Encoding Windows(int codePage)
    {
        EnsureRegistered();
        try
        {
            // 0 would be the platform default, not a code page.
            return Encoding.GetEncoding(codePage > 0 ? codePage : 1252);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Encoding.GetEncoding(1252);
        }
    }

    /// <summary>Decodes CSV/TSV bytes: by their byte order mark, else as UTF-8 when valid, else as Windows-1252.</summary>
    public static string ReadText(byte[] bytes)
    {
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        try
        {
            return _strictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Windows(1252).GetString(bytes);
        }
    }
}
