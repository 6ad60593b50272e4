/*
 * Exposes a workspace document and its optional icon as the display text for a recent-documents
 * entry.
 */
using Avalonia.Media.Imaging;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.ViewModels;

public sealed record AvaloniaRecentDocumentViewModel(WorkspaceDocument Document, Bitmap? Icon)
{
    public string Title => Document.Title;
    /// <summary>
    /// Documents without a path show their kind; others show the containing folder, falling back to
    /// the path itself when there is none.
    /// </summary>
    public string Subtitle => Document.Path is null ? Document.Kind.ToString() : System.IO.Path.GetDirectoryName(Document.Path) ?? Document.Path;
    public string ToolTip => Document.Path is null ? Document.Title : "Open " + Document.Path;
    public DocumentKind Kind => Document.Kind;
}
