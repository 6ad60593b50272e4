/*
 * Converts RTF bytes or files into a RichDocument through RtfReader, and turns a RichDocument into
 * RTF text or a file through RtfWriter.
 */
using System.IO;
using System.Text;

namespace TriEdit.Core.FileFormats;

/// <summary>
/// RTF reader and writer.
/// </summary>
public static class RtfFormat
{
    public static Documents.RichDocument Read(string path)
        => Read(File.ReadAllBytes(path));

    public static Documents.RichDocument Read(byte[] bytes)
    {
        TextEncodings.EnsureRegistered();
        // Latin-1 maps each byte 0–255 to the char of the same value, so no byte is altered before
        // the reader sees it.
        return new RtfReader(Encoding.Latin1.GetString(bytes)).Read();
    }

    public static void Write(Documents.RichDocument document, string path)
        => File.WriteAllText(path, Write(document), Encoding.ASCII);

    public static string Write(Documents.RichDocument document)
        => new RtfWriter(document).Write();
}
