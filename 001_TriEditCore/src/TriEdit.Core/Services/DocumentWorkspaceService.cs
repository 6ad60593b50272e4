/*
 * Keeps an observable most-recent-first list of workspace documents, capped at RecentLimit, and
 * maps file extensions to document kinds and default names. LoadRecent seeds the list from stored
 * paths, OpenRecent and AttachPath move an entry to the top, and RecentPaths reads the list back
 * for storage. Paths are compared through SamePath, which never matches a null path, so unsaved
 * documents are not deduplicated.
 */
using System.Collections.ObjectModel;
using TriEdit.Core.Models;

namespace TriEdit.Core.Services;

public sealed class DocumentWorkspaceService
{
    public const int RecentLimit = 10;
    public ObservableCollection<WorkspaceDocument> RecentDocuments { get; } = new();

    /// <summary>
    /// New documents start with a kind-specific default title and no path.
    /// </summary>
    public WorkspaceDocument Create(DocumentKind kind) => new(kind, GetDefaultTitle(kind), null);

    /// <summary>
    /// Paths are taken in order, so the first ones end up nearest the top; repeats of a listed path
    /// are skipped, and loading stops once the list holds RecentLimit entries.
    /// </summary>
    public void LoadRecent(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (RecentDocuments.Count >= RecentLimit) return;
            if (!RecentDocuments.Any(item => SamePath(item.Path, path)))
                RecentDocuments.Add(new WorkspaceDocument(GetKindFromPath(path), Path.GetFileName(path), path));
        }
    }

    public void RemoveRecent(WorkspaceDocument document)
    {
        RecentDocuments.Remove(document);
    }

    public IReadOnlyList<string> RecentPaths => RecentDocuments
        .Where(item => item.Path is not null)
        .Select(item => item.Path!)
        .ToList();

    /// <summary>
    /// Only reorders: a document not already in the list is not added.
    /// </summary>
    public WorkspaceDocument OpenRecent(WorkspaceDocument document)
    {
        document.Touch();
        MoveToTop(document);
        return document;
    }

    /// <summary>
    /// Saving under a new path keeps the old file as its own recent entry, just after the
    /// document's former position. It removes other entries for the new path, puts the document
    /// first and trims the oldest entries past RecentLimit. Example: [A, B] with B moving from
    /// b.docx to c.docx gives [B(c.docx), A, b.docx].
    /// </summary>
    public WorkspaceDocument AttachPath(WorkspaceDocument document, string path)
    {
        // The old path and index are read before AttachPath changes the document.
        string? previousPath = document.Path;
        int recentIndex = RecentDocuments.IndexOf(document);
        document.AttachPath(path);
        if (previousPath is not null && recentIndex >= 0 && !SamePath(previousPath, path))
            RecentDocuments.Insert(recentIndex + 1, new WorkspaceDocument(GetKindFromPath(previousPath), Path.GetFileName(previousPath), previousPath));
        foreach (WorkspaceDocument duplicate in RecentDocuments.Where(item => item != document && SamePath(item.Path, path)).ToList())
            RecentDocuments.Remove(duplicate);
        if (!RecentDocuments.Contains(document)) AddRecent(document);
        MoveToTop(document);
        while (RecentDocuments.Count > RecentLimit) RecentDocuments.RemoveAt(RecentDocuments.Count - 1);
        return document;
    }

    /// <summary>Windows paths are case-insensitive and may be equivalent after normalization.</summary>
    private static bool SamePath(string? first, string? second)
    {
        if (first is null || second is null) return false;
        try
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths that GetFullPath rejects are compared as written.
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    public string GetPrimaryExtension(DocumentKind kind) => kind switch
    {
        DocumentKind.Document => ".docx",
        DocumentKind.Pdf => ".pdf",
        DocumentKind.Spreadsheet => ".xlsx",
        DocumentKind.Presentation => ".pptx",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    public static DocumentKind GetKindFromPath(string path)
    {
        // Lowercasing makes the match case-insensitive; any unlisted extension, including .docx or
        // none at all, counts as a Document.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => DocumentKind.Pdf,
            ".xls" or ".xlt" or ".csv" or ".tsv" or ".xlsx" or ".xlsm" or ".xltx" or ".xltm" => DocumentKind.Spreadsheet,
            ".ppt" or ".pps" or ".pot" or ".pptx" or ".pptm" or ".ppsx" or ".potx" => DocumentKind.Presentation,
            _ => DocumentKind.Document
        };
    }

    /// <summary>Returns the native modern extension for legacy/native compatibility inputs.</summary>
    public static string? ModernExtensionFor(string path)
    {
        // Gives null for extensions that are already modern or unmapped, such as .docx or .csv;
        // report.DOC maps to .docx.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".doc" or ".dot" => ".docx",
            ".xls" => ".xlsx",
            ".ppt" or ".pps" or ".pot" => ".pptx",
            ".triedit" => ".docx",
            _ => null
        };
    }

    private void AddRecent(WorkspaceDocument document)
    {
        RecentDocuments.Insert(0, document);
    }

    private void MoveToTop(WorkspaceDocument document)
    {
        int index = RecentDocuments.IndexOf(document);
        // An index of -1 (absent) or 0 (already first) leaves the list unchanged.
        if (index > 0) RecentDocuments.Move(index, 0);
    }

    private static string GetDefaultTitle(DocumentKind kind) => kind switch
    {
        DocumentKind.Document => "Untitled document.docx",
        DocumentKind.Pdf => "Untitled PDF.pdf",
        DocumentKind.Spreadsheet => "Untitled workbook.xlsx",
        DocumentKind.Presentation => "Untitled presentation.pptx",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}
