using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The barcode and QR code pictures embedded in a piece's text, and how to draw them.
/// </summary>
internal static class BarcodePictures
{
    /// <summary>
    /// The kinds a piece offers, by their menu names. QR code is two-dimensional and keeps
    /// any text; the rest are one-dimensional and keep their own format.
    /// </summary>
    public static IReadOnlyList<(string Name, BarcodeFormat Format, string Hint)> Kinds { get; } =
    [
        ("QR code", BarcodeFormat.QR_CODE, "Any text: a link, an e-mail address, Wi-Fi details…"),
        ("Code 128", BarcodeFormat.CODE_128, "Letters, digits and common symbols"),
        ("Code 39", BarcodeFormat.CODE_39, "Capital letters, digits, space and - . $ / + %"),
        ("EAN-13", BarcodeFormat.EAN_13, "12 or 13 digits, as on shop products"),
        ("UPC-A", BarcodeFormat.UPC_A, "11 or 12 digits, as on North American products"),
    ];

    /// <summary>
    /// The picture for the text, or the reason there is none.
    /// A QR code keeps the text verbatim; linear codes drop surrounding white space.
    /// </summary>
    public static (AddInPicture? Picture, string? Error) Make(BarcodeFormat format, string text, bool caption = true)
    {
        // The empty check runs before trimming. Whitespace-only text reaches the writer trimmed to
        // an empty string for linear codes.
        if (string.IsNullOrEmpty(text))
            return (null, "Type the text for the code.");

        var qr = format == BarcodeFormat.QR_CODE;
        // The QR code is square with a 2-module margin. Linear codes use PureBarcode so the writer
        // draws no text, because the caption is drawn below.
        EncodingOptions options = qr
            ? new QrCodeEncodingOptions { Width = 600, Height = 600, Margin = 2, CharacterSet = "UTF-8",
                ErrorCorrection = ErrorCorrectionLevel.M }
            : new EncodingOptions { Width = 900, Height = 240, Margin = 16, PureBarcode = true };
        PixelData pixels;
        try
        {
            var writer = new BarcodeWriterPixelData { Format = format, Options = options };
            pixels = writer.Write(qr ? text : text.Trim());
        }
        catch (Exception error) when (error is ArgumentException or WriterException
            or InvalidOperationException or System.FormatException or ZXing.FormatException)
        {
            // This ensures the message ends with exactly one period.
            var message = error.Message.TrimEnd('.');
            return (null, $"{message}.");
        }

        var plain = new WriteableBitmap(new PixelSize(pixels.Width, pixels.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        // Rows are copied one at a time because framebuffer.RowBytes can exceed the packed source
        // stride of Width×4.
        using (var framebuffer = plain.Lock())
            for (var row = 0; row < pixels.Height; row++)
            {
                Marshal.Copy(pixels.Pixels, row * pixels.Width * 4, framebuffer.Address + row * framebuffer.RowBytes,
                    pixels.Width * 4);
            }

        Bitmap picture = plain;
        if (!qr && caption)
        {
            // An extra 56 pixels of white strip holds the caption.
            var captioned = new RenderTargetBitmap(new PixelSize(pixels.Width, pixels.Height + 56));
            using (var drawing = captioned.CreateDrawingContext())
            {
                drawing.FillRectangle(Brushes.White, new Rect(0, 0, pixels.Width, pixels.Height + 56));
                drawing.DrawImage(plain, new Rect(0, 0, pixels.Width, pixels.Height));
                var label = new FormattedText(text.Trim(), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Consolas, Menlo, DejaVu Sans Mono, monospace"),
                    36, Brushes.Black);
                // The caption is centred horizontally and centred in the strip, then raised by 6
                // pixels.
                drawing.DrawText(label, new Point((pixels.Width - label.Width) / 2, pixels.Height + (56 - label.Height) / 2 - 6));
            }
            picture = captioned;
        }

        var png = Png(picture);

        // Displayed at a width a phone camera can resolve; the PNG keeps every module.
        var width = qr ? 108 : 198;
        // This uses integer division. For example, a captioned 900×296 linear code gives
        // 198×296/900 = 65 pt high, and a 600×600 QR code gives 108×108 pt.
        return (new AddInPicture(picture, png, width, width * picture.PixelSize.Height / picture.PixelSize.Width), null);
    }

    /// <summary>The bitmap as PNG.</summary>
    public static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }
}
