/*
 * Lets the shared find and replace machinery search a worksheet by numbering its cells in
 * row-major order, from A1 to the last cell with contents. CellOf turns an item number back into a
 * row and column, and the active-cell calculation in CurrentPosition does the reverse. Select and
 * single Replace both record the match in the window's _lastFindSheetMatch, so the next search
 * resumes from the right spot in the same cell. Replace All runs through RunBulk, which switches
 * Replace to writing cells directly inside one change.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core;
using TriEdit.Core.Presentations;
using TriEdit.Core.Spreadsheets;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{

    /// <summary>A spreadsheet find scope over cells in reading order. An item is
    /// a cell; without a used range the scope holds the first cell only.</summary>
    private sealed class SheetFindScope : FindScope
    {
        private readonly MainWindow _window;
        private readonly IXLWorksheet _sheet;
        private readonly CellBlock _area;
        private bool _bulk;

        public SheetFindScope(MainWindow window, IXLWorksheet sheet)
        {
            _window = window;
            _sheet = sheet;
            var last = sheet.LastCellUsed(XLCellsUsedOptions.Contents)?.Address;
            // The area is clamped to at least 1×1, so an empty sheet still yields cell A1 as the
            // only item.
            _area = new CellBlock(1, 1, Math.Max(1, last?.RowNumber ?? 1), Math.Max(1, last?.ColumnNumber ?? 1));
        }

        /// <summary>
        /// Row-major mapping: with 3 columns, item 4 gives row 4/3+1 = 2 and column 4%3+1 = 2.
        /// </summary>
        private CellRef CellOf(int item) => new(item / _area.ColumnCount + 1, item % _area.ColumnCount + 1);

        /// <summary>
        /// The block's cell count can exceed int range, so it is capped at int.MaxValue.
        /// </summary>
        public override int ItemCount => (int)Math.Min(int.MaxValue, _area.CellCount);
        public override string ItemName => "cells";
        public override string GetText(int item)
        {
            var cell = CellOf(item);
            var entry = _sheet.Cell(cell.Row, cell.Column);
            return entry.IsEmpty() ? string.Empty : WorkbookDocument.GetCellInput(entry);
        }

        /// <summary>The active cell, probed from the end of the last match when
        /// that match lies in it; elsewhere from the start of the cell.</summary>
        public override (int Item, int Start, int Length) CurrentPosition
        {
            get
            {
                var active = _window.SheetGrid.Active;
                int cell = (active.Row - 1) * _area.ColumnCount + (active.Column - 1);
                // The start is always 0. The length reaches the previous match's end only when
                // that match lies in the active cell; otherwise it is 0.
                return (cell, 0, _window._lastFindSheetMatch is { } matched && matched.Item == cell ? matched.End : 0);
            }
        }
        public override void Select(FindMatch match)
        {
            var cell = CellOf(match.Item);
            _window._lastFindSheetMatch = match;
            _window.SheetGrid.Select(cell);
            _window.SheetGrid.ScrollIntoView(cell);
        }

        public override void Replace(FindMatch match, string replacement)
        {
            var cell = CellOf(match.Item);
            string text = GetText(match.Item);
            // The match can outlast the text if the cell changed after it was found; such a stale
            // match is skipped.
            if (match.End > text.Length)
            {
                return;
            }

            // Example: "abcdef" with Start 2, End 4 and replacement "XYZ" becomes "abXYZef".
            string updated = text[..match.Start] + replacement + text[match.End..];
            // Replace all batches the whole run into one change.
            if (_bulk)
            {
                WorkbookDocument.SetCellInput(_sheet.Cell(cell.Row, cell.Column), updated);
                return;
            }
            else
            {
                _window.ChangeCells("Replace", new CellBlock(cell.Row, cell.Column, cell.Row, cell.Column),
                    sheet => WorkbookDocument.SetCellInput(sheet.Cell(cell.Row, cell.Column), updated), "Replaced.");
            }

            // Records the inserted span, here (item, 2, 3), so the next search starts after the
            // replacement rather than inside it.
            _window._lastFindSheetMatch = new FindMatch(match.Item, match.Start, replacement.Length);
        }

        public override void RunBulk(Action action) => _window.RunStructureChange("Replace All", () =>
        {
            _bulk = true;
            // The finally resets the flag even when the action throws, so later single
            // replacements still go through ChangeCells.
            try { action(); }
            finally { _bulk = false; }
        });
    }
}
