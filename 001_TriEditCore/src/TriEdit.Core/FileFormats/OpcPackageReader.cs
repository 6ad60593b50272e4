using System.IO.Compression;
using System.Xml.Linq;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Reads an Office package (.docx, .pptx, .xlsx) straight from its zip: the parts, their
/// content types and the relationships between them. Part names have no leading slash, and
/// a part that isn't there reads as null rather than throwing.
/// </summary>
public sealed class OpcPackageReader : IDisposable
{
    private readonly ZipArchive _zip;
    private readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _defaultTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _overrideTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyDictionary<string, OpcRelationship>> _relationships = new(StringComparer.OrdinalIgnoreCase);

    public OpcPackageReader(Stream stream)
    {
        _zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in _zip.Entries)
            if (!entry.FullName.EndsWith('/'))
                _entries.TryAdd(Normalize(entry.FullName), entry);
        foreach (var type in LoadXml("[Content_Types].xml")?.Root?.Elements() ?? [])
        {
            var contentType = type.Attr("ContentType");
            if (contentType is null) continue;
            if (type.Name.LocalName == "Default" && type.Attr("Extension") is { } extension)
                _defaultTypes.TryAdd(extension.TrimStart('.'), contentType);
            else if (type.Name.LocalName == "Override" && type.Attr("PartName") is { } partName)
                _overrideTypes.TryAdd(Normalize(partName), contentType);
        }
    }

    /// <summary>Every part in the package, e.g. <c>word/document.xml</c>.</summary>
    public IEnumerable<string> PartNames => _entries.Keys;

    /// <summary>The part the package root points to with a relationship of this type, e.g. "/officeDocument".</summary>
    public string? MainPart(string relationshipTypeSuffix) => FindRelationship(string.Empty, relationshipTypeSuffix)?.Target;

    public XDocument? LoadXml(string? partName)
    {
        if (Entry(partName) is not { } entry) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    public byte[]? ReadBytes(string? partName)
    {
        if (Entry(partName) is not { } entry) return null;
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>The part's content type from [Content_Types].xml, or an empty string when none is given.</summary>
    public string ContentType(string partName)
    {
        partName = Normalize(partName);
        return _overrideTypes.GetValueOrDefault(partName)
            ?? _defaultTypes.GetValueOrDefault(Path.GetExtension(partName).TrimStart('.'))
            ?? string.Empty;
    }

    /// <summary>
    /// The part's relationships by id, read from its .rels part. An empty part name means the
    /// package itself (<c>_rels/.rels</c>).
    /// </summary>
    public IReadOnlyDictionary<string, OpcRelationship> Relationships(string partName)
    {
        partName = Normalize(partName);
        if (_relationships.TryGetValue(partName, out var cached)) return cached;
        var folder = partName[..(partName.LastIndexOf('/') + 1)];
        var relationships = new Dictionary<string, OpcRelationship>(StringComparer.Ordinal);
        foreach (var element in LoadXml(folder + "_rels/" + partName[folder.Length..] + ".rels")?.Root?.Elements() ?? [])
        {
            var id = element.Attr("Id");
            var target = element.Attr("Target");
            if (element.Name.LocalName != "Relationship" || id is null || target is null) continue;
            var external = string.Equals(element.Attr("TargetMode"), "External", StringComparison.OrdinalIgnoreCase);
            relationships.TryAdd(id, new OpcRelationship(id, element.Attr("Type") ?? string.Empty,
                external ? target : Resolve(folder, target), external));
        }
        return _relationships[partName] = relationships;
    }

    /// <summary>The part's first relationship whose type ends with the suffix, e.g. "/styles".</summary>
    public OpcRelationship? FindRelationship(string partName, string typeSuffix) =>
        Relationships(partName).Values.FirstOrDefault(relationship => relationship.TypeEndsWith(typeSuffix));

    public void Dispose() => _zip.Dispose();

    private ZipArchiveEntry? Entry(string? partName)
    {
        if (partName is null) return null;
        partName = Normalize(partName);
        return _entries.GetValueOrDefault(partName) ?? _entries.GetValueOrDefault(Uri.UnescapeDataString(partName));
    }

    private static string Normalize(string name) => name.Replace('\\', '/').TrimStart('/');

    /// <summary>Resolves a relative target such as <c>../media/image1.png</c> against the source part's folder.</summary>
    private static string Resolve(string folder, string target)
    {
        target = target.Replace('\\', '/');
        var segments = new List<string>();
        foreach (var segment in ((target.StartsWith('/') ? string.Empty : folder) + target).Split('/'))
        {
            if (segment == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
            }
            else if (segment is not ("" or "."))
                segments.Add(segment);
        }
        return string.Join('/', segments);
    }
}

/// <summary>
/// One relationship from a .rels part. <see cref="Target"/> is the full part name it points to,
/// or the target as written when it is external.
/// </summary>
public sealed record OpcRelationship(string Id, string Type, string Target, bool IsExternal)
{
    public bool TypeEndsWith(string suffix) => Type.EndsWith(suffix, StringComparison.Ordinal);
}
