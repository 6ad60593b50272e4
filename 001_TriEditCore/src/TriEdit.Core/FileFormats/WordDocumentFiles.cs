using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Opens and saves word-processor documents as a <see cref="RichDocument"/>. Files are read by what
/// they hold: a .docx package, a .doc compound file, RTF or plain text. Documents are saved as .docx or .rtf.
/// PDF files go through <see cref="PdfImporter"/>.
/// </summary>
public static class WordDocumentFiles
{
    public static RichDocument Open(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes is [(byte)'P', (byte)'K', ..])
            return DocxReader.Read(new MemoryStream(bytes, writable: false));
        if (CompoundFile.IsCompoundFile(bytes))
            return DocBinaryReader.Read(bytes);
        if (bytes.AsSpan().StartsWith(@"{\rtf"u8))
            return RtfFormat.Read(bytes);
        return RichDocument.FromPlainText(TextEncodings.ReadText(bytes));
    }

    public static bool CanSave(string path) => Path.GetExtension(path).ToLowerInvariant() is ".docx" or ".rtf";

    public static void Save(RichDocument document, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".docx")
            DocxWriter.Write(document, path);
        else if (extension == ".rtf")
            RtfFormat.Write(document, path);
        else
            throw new NotSupportedException("Documents are saved as .docx or .rtf, not " + extension + ".");
    }
}
