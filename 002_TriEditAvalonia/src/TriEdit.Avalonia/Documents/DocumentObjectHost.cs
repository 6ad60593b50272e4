using System.Collections.Generic;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// What a rendered document object needs from the document being edited, kept to an interface
/// so the paint methods and the visuals reach the host the same way rather than each one being
/// handed its own subset. It also holds the bibliography and the footnote numbering for a reference
/// and a footnote's marker.
/// </summary>
internal interface IDocumentObjectHost
{
	/// <summary>
	/// The body's extent, which a rendered document object can measure itself against.
	/// </summary>
	double BodyWidth { get; }

	double BodyHeight { get; }

	/// <summary>
	/// The bibliography a rendered reference is looked up in, reached through the host like
	/// everything else here.
	/// </summary>
	IReadOnlyList<CitationSource> Sources { get; }

	/// <summary>
	/// The document's top-level headings in document order, for a contents page to list.
	/// </summary>
	IReadOnlyList<ContentsEntry> Contents { get; }

	/// <summary>
	/// Where a footnote falls in the marks laid down so far, counted in flow order through the whole
	/// document and any bands.
	/// </summary>
	int FootnoteNumber(FootnoteObject footnote);

	void SelectObject(DocumentObject documentObject);

	void ReplaceObject(DocumentObject current, DocumentObject replacement);

	void DeleteObject(DocumentObject documentObject);

	/// <summary>
	/// The edit gesture on a placed object, which goes to its interim dialog or window
	/// rather than straight into the element inside it.
	/// </summary>
	void EditObject(DocumentObject documentObject);

	/// <summary>
	/// Moves to the given offset in the document, measured from its beginning in the same
	/// characters the plain text is measured in.
	/// </summary>
	void NavigateTo(int offset);

	/// <summary>
	/// Steps off a placed object and back into the text around it.
	/// </summary>
	void LeaveObject(DocumentObject documentObject);
}
