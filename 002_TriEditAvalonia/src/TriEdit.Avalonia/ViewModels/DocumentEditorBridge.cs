using System.Threading.Tasks;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.ViewModels;

/// <summary>
/// What the whole-document answers need of the open document editor: read the body's document
/// model out, replace the body with a document read back in, and write the page out to a PDF file.
/// </summary>
/// <remarks>
/// Owning the rich body is a view's whole job, so the document these want lives in the view rather
/// than here, reached through this when one is open. That keeps the editor ignorant of solutions and
/// the suite ignorant of which TriEdit is open, and the same inversion ISpreadsheetBridge
/// uses, kept as a separate summons rather than grown into a second member of that one so a view
/// only ever has to know about one of the two document kinds.
/// </remarks>
public interface IDocumentEditorBridge
{
	/// <summary>
	/// The body's own document model settled (RichBodyLayout.ExportDocument), for a
	/// whole-body canonical export.
	/// </summary>
	RichDocument ExportBody();

	/// <summary>
	/// Replaces the body wholesale with a document read back through RichTextMarkupCodec
	/// - the import side of the same round trip RichDocument.Scripted makes at the other
	/// end of it.
	/// </summary>
	void ImportBody(RichDocument document);

	/// <summary>
	/// Renders the whole body to a PDF at <paramref name="path"/>, page by page, as the export's own
	/// model rather than an in-flight preview.
	/// </summary>
	/// <remarks>
	/// Returns the render rather than waiting on it being written: the file only needs writing once
	/// the render has finished, so the blocking write belongs on a background thread,
	/// whereas rendering the page model to a stream has to happen here on the thread that
	/// owns the visuals.
	/// </remarks>
	Task ExportPdfAsync(string path);
}
