using System.Threading.Tasks;

namespace TriEdit.Avalonia.ViewModels;

/// <summary>
/// What the Edit menu and the workspace's find and replace ask of the open spreadsheet editor,
/// the presentation editor's mirror for workbooks: settling a pending
/// in-place cell entry, so a corpus-wide replace never runs against text that has not been committed
/// yet, and naming the active worksheet, so "Page Setup" has a sheet to edit the print setup of
/// without the editor's own abstraction needing to be reached into from outside it.
/// </summary>
/// <remarks>
/// Kept as a separate summons rather than grown into ISpreadsheetBridge, which reads a
/// cell's display value back out for whoever asked for it rather than writing anything into the open
/// editor.
/// </remarks>
public interface IWorkbookEditorBridge
{
	/// <summary>Settles whatever cell an open spreadsheet editor is editing right now.</summary>
	void CommitPendingEdit();

	/// <summary>The editor's currently active worksheet's own name, "" when it holds none.</summary>
	string ActiveSheetName { 
		// Returns "" rather than null when the editor holds no worksheet, so a caller such as Page
		// Setup tests for an empty name before looking a sheet up by it.
		get;
	}

	/// <summary>
	/// Lays the workbook's worksheets out one after another down the page and writes that to a
	/// PDF at <paramref name="path"/>.
	/// </summary>
	/// <remarks>
	/// Returns the render rather than waiting on it being written, exactly as
	/// <see cref="IPresentationEditorBridge.ExportPdfAsync"/> does: the file only needs writing
	/// once the render has finished, so the blocking write belongs on a background thread,
	/// whereas rendering the page model to a stream has to happen
	/// here on the thread that owns the visuals.
	/// </remarks>
	Task ExportPdfAsync(string path);
}
