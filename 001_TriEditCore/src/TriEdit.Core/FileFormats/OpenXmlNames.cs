using System.Globalization;
using System.Xml.Linq;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// The XML namespaces Office Open XML parts use, and small helpers for reading their
/// attributes and Word's on/off properties.
/// </summary>
public static class OpenXmlNames
{
    public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    public static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    public static readonly XNamespace Wps = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
    public static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
    public static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
    public static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    public static readonly XNamespace Bibliography = "http://schemas.openxmlformats.org/officeDocument/2006/bibliography";

    /// <summary>TriEdit's own custom XML part holding the ink drawn on a document.</summary>
    public static readonly XNamespace Ink = "http://schemas.triedit.app/ink/2024";

    /// <summary>Word's named highlight colours (w:highlight) as editor hex colours.</summary>
    public static IReadOnlyDictionary<string, string> HighlightColors { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["blue"] = "#0000FF", ["cyan"] = "#00FFFF", ["green"] = "#00FF00",
        ["magenta"] = "#FF00FF", ["red"] = "#FF0000", ["yellow"] = "#FFFF00", ["white"] = "#FFFFFF",
        ["darkBlue"] = "#000080", ["darkCyan"] = "#008080", ["darkGreen"] = "#008000", ["darkMagenta"] = "#800080",
        ["darkRed"] = "#800000", ["darkYellow"] = "#808000", ["darkGray"] = "#808080", ["lightGray"] = "#C0C0C0"
    };

    public static string? Attr(this XElement? element, XName name) => element?.Attribute(name)?.Value;

    public static int? IntAttr(this XElement? element, XName name) =>
        int.TryParse(element.Attr(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public static long? LongAttr(this XElement? element, XName name) =>
        long.TryParse(element.Attr(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>The element's w:val attribute.</summary>
    public static string? Val(XElement? element) => element.Attr(W + "val");

    /// <summary>
    /// Reads a Word on/off property: the element alone means on, and w:val "0", "false" or
    /// "off" means off. Null when the element is missing.
    /// </summary>
    public static bool? IsOn(XElement? element) => element is null ? null : Val(element) is not ("0" or "false" or "off");

    /// <summary>The on/off run property w:<paramref name="localName"/> of the run properties, e.g. "b".</summary>
    public static bool? Toggle(XElement? runProperties, string localName) => IsOn(runProperties?.Element(W + localName));

    public static string SniffImageContentType(byte[] bytes) => ImageFiles.ContentType(bytes);

    public static (int Width, int Height)? ImagePixelSize(byte[] bytes) => ImageFiles.PixelSize(bytes);
}
