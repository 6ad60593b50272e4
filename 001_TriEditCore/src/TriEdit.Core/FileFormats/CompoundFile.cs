using OpenMcdf;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// The OLE compound file (CFB) that holds the legacy binary formats: .doc, .xls and .ppt.
/// </summary>
public static class CompoundFile
{
    private static readonly byte[] _signature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>True when the bytes start with the compound file signature.</summary>
    public static bool IsCompoundFile(byte[] bytes) => bytes.AsSpan().StartsWith(_signature);

    /// <summary>The contents of a stream in the root storage, e.g. "WordDocument"; null when there is none.</summary>
    public static byte[]? ReadStream(byte[] bytes, string name)
    {
        using var root = RootStorage.Open(new MemoryStream(bytes, writable: false));
        if (!root.TryOpenStream(name, out var stream)) return null;
        using (stream)
        {
            var contents = new byte[stream.Length];
            stream.ReadExactly(contents);
            return contents;
        }
    }
}
