/*
 * Tracks a workspace document's identity, kind, title and optional path, and refreshes UpdatedAt
 * in local time on each change.
 */
using System.IO;
namespace TriEdit.Core.Models;
public sealed class WorkspaceDocument
{
    public WorkspaceDocument(DocumentKind kind,string title,string? path=null){Id=Guid.NewGuid();Kind=kind;Title=title;Path=path;UpdatedAt=DateTimeOffset.Now;}
    public Guid Id{get;}public DocumentKind Kind{get;}public string Title{get;private set;}public string?Path{get;private set;}public DateTimeOffset UpdatedAt{get;private set;}
    public void Rename(string title){Title=title;Touch();}
    /// <summary>
    /// The title becomes the path's file name, extension included.
    /// </summary>
    public void AttachPath(string path){Path=path;Rename(System.IO.Path.GetFileName(path));}
    public void Touch()=>UpdatedAt=DateTimeOffset.Now;
}
