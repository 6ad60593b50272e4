using System.IO;
using TriEdit.Core.FileFormats;

namespace TriEdit.Core.Presentations;

/// <summary>
/// Opens and saves PowerPoint files as a <see cref="PresentationDocument"/>. A presentation is
/// saved as a <c>.pptx</c> package. Older <c>.ppt</c> presentations are read; presentations are
/// otherwise saved as <c>.pptx</c> only.
/// </summary>
public static class PresentationFiles
{
    public static IReadOnlyList<string> OpenExtensions { get; } =
        [".pptx", ".pptm", ".potx", ".ppsx", ".ppt", ".pps", ".pot"];

    public static PresentationDocument Open(string path)
    {
        var presentation = Open(File.ReadAllBytes(path));
        // Only fills in a title the file itself did not supply.
        presentation.Title ??= Path.GetFileNameWithoutExtension(path);

        // Macros are never kept.
        if (Path.GetExtension(path).Equals(".pptm", StringComparison.OrdinalIgnoreCase))
        {
            // A notice the reader already set takes precedence.
            presentation.ImportNotice ??= "Macros in this presentation are not kept. Save it as a .pptx presentation.";
        }
        return presentation;
    }

    public static PresentationDocument Open(byte[] bytes)
    {
        // ZIP packages start with the bytes PK. Anything else is tried as an OLE compound file,
        // the container of binary .ppt files.
        if (bytes.Length >= 4 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K')
        {
            return PptxReader.Read(bytes);
        }
        if (CompoundFile.IsCompoundFile(bytes))
        {
            return PptBinaryReader.Read(bytes);
        }
        throw new InvalidDataException("This file is not a PowerPoint presentation.");
    }

    /// <summary>
    /// Saves the presentation as a PPTX package; the path must end in .pptx, .ppsx or .potx.
    /// </summary>
    public static void Save(PresentationDocument presentation, string path)
    {
        // Lowercased so .PPTX is accepted. .pptm is refused, so a macro presentation must be saved
        // under a new extension.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".pptx" or ".ppsx" or ".potx"))
        {
            throw new NotSupportedException("Presentations are saved as .pptx, not " + extension + ".");
        }
        PptxWriter.Save(presentation, path);
    }
}
