/*
 * Defines what a find-and-replace works with. A match is an item index, a start offset and a
 * length. An abstract scope exposes the number of items, each item's text and the current
 * position, and it selects or replaces a match. The window also gains two nested option enums, one
 * for case changes and one for sheet paste modes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private enum CaseChange
    {
        Sentence,
        Lower,
        Upper,
        Title,
        Toggle
    }

    private enum SheetPasteMode
    {
        Formulas,
        Values,
        Formatting,
        Transpose
    }
}

internal readonly record struct FindMatch(int Item, int Start, int Length)
{
    /// <summary>
    /// One past the last matched character: a match at Start 3 with Length 4 has End 7.
    /// </summary>
    public int End => Start + Length;
}

internal abstract class FindScope
{
    public abstract int ItemCount { get; }
    public abstract string GetText(int item);
    public abstract (int Item, int Start, int Length) CurrentPosition { get; }
    public abstract void Select(FindMatch match);
    public abstract void Replace(FindMatch match, string replacement);
    /// <summary>
    /// The base only invokes the action, and scopes may override it to surround a batch of
    /// replacements.
    /// </summary>
    public virtual void RunBulk(Action action) => action();
    public virtual void ShowHighlights(IReadOnlyList<FindMatch> matches)
    {
    }

    public virtual string ItemName => "places";
}
