using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// Reads a .docx (Office Open XML Word) file into a <see cref="RichDocument"/>.
/// </summary>
public static class DocxReader
{
    public static RichDocument Read(string path)
    {
        // The file stays open only until the stream overload returns.
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static RichDocument Read(Stream stream)
    {
        // The package is disposed on return, so ctx.Read() must finish all reading before
        // returning.
        using var opc = new OpcPackageReader(stream);
        var ctx = new DocxReadContext(opc);
        return ctx.Read();
    }
}
