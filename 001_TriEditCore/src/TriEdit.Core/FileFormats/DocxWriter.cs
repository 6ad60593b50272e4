using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Exports a <see cref="RichDocument"/> to a .docx file, byte array or stream.
/// The document content is written by <see cref="DocxWriteContext"/>.
/// </summary>
public static class DocxWriter
{
    public static void Write(RichDocument document, string path)
    {
        using var memory = new MemoryStream();
        Write(document, memory);
        // The package is built fully in memory first, so a failed export leaves any file at path
        // untouched.
        File.WriteAllBytes(path, memory.ToArray());
    }

    public static byte[] ToBytes(RichDocument document)
    {
        using var memory = new MemoryStream();
        Write(document, memory);
        return memory.ToArray();
    }

    public static void Write(RichDocument document, Stream stream)
    {
        // With autoSave, parts are written when the package is disposed, so Flush must stay after
        // this block.
        using (var oxml = WordprocessingDocument.Create(
            stream,
            DocumentFormat.OpenXml.WordprocessingDocumentType.Document,
            autoSave: true))
        {
            var context = new DocxWriteContext(oxml, document);
            context.Write();
        }
        stream.Flush();
    }
}
