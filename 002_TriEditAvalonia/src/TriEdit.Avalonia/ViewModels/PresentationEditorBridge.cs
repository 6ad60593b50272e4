using System.Threading.Tasks;

namespace TriEdit.Avalonia.ViewModels;

/// <summary>
/// What the Edit menu asks of the open presentation editors, the presentation editor's mirror
/// of <see cref="IDocumentEditorBridge"/>. Unlike the document editor's
/// bridge, a presentation's text editing has both a single-selection context menu and the
/// workspace's whole-document find and replace reaching it, so settling a pending in-place edit
/// is a member here rather than private to one editor view.
/// </summary>
public interface IPresentationEditorBridge
{
	/// <summary>
	/// Settles whatever element an open presentation editor is writing in right now, exactly as
	/// leaving that element by any other way would.
	/// </summary>
	void CommitPendingEdit();

	/// <summary>
	/// Lays the presentation's slides out as one continuous page, a slide's height after the
	/// last's however tall it is, and writes that to a PDF at <paramref name="path"/>.
	/// </summary>
	/// <remarks>
	/// Returns the render rather than waiting on it being written: the file only needs writing
	/// once the render has finished, so the blocking write belongs on a background thread,
	/// whereas rendering the page model to a stream has to happen
	/// here on the thread that owns the visuals.
	/// </remarks>
	Task ExportPdfAsync(string path);
}
