using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Event wiring for the document editor (proofing, format painter, undo history)
/// and for the spreadsheet view (cell editing, scrolling, navigation).
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Remembers where a right click landed in the document, so the proofing
    /// context menu knows which word it is about.
    /// </summary>
    private void DocumentBodyEditor_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // This runs for every button, before the right-button filter below.
        TryOpenHeaderFooterDesignerFromPage(e);
        if (!e.GetCurrentPoint(DocumentBodyEditor).Properties.IsRightButtonPressed)
        {
            return;
        }
        var position = DocumentBodyEditor.GetPositionFromPoint(e.GetPosition(DocumentBodyEditor));
        // The offset is null when the click is not over text, and then the menu has no word to act
        // on.
        _proofingContextOffset = position.HasValue
            ? DocumentBodyEditor.Document.GetOffset(position.Value.Location)
            : null;
    }

    /// <summary>
    /// The editor was unloaded; stop any pending proofing so it does not run
    /// after the window is gone.
    /// </summary>
    private void DocumentBodyEditor_Unloaded(object? sender, System.EventArgs e)
    {
        // The flag is set before cancelling, so anything woken by the cancellation already sees
        // the editor as closed.
        _proofingClosed = true;
        _proofingCancellation?.Cancel();
    }

    private void DocumentBodyEditor_Loaded(object? sender, RoutedEventArgs e)
    {
        ScheduleProofing();
    }

    private void DocumentBodyEditor_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ApplyFormatPainter();
    }

    private void DocumentBody_Changed(object? sender, DocumentChangedEventArgs e)
    {
        WatchUndoHistory();
    }

    /// <summary>The window closed; stop a model download and release dictation.</summary>
    private void MainWindow_Closed(object? sender, System.EventArgs e)
    {
        _modelDownload?.Cancel();
        var dictation = _dictation;
        if (dictation != null)
        {
            // The field is cleared before disposal so a second Closed event cannot dispose it
            // twice. Disposal is not awaited.
            _dictation = null;
            _ = dictation.DisposeAsync().AsTask();
        }
    }

    private void SheetGrid_SelectionChanged(object? sender, System.EventArgs e)
    {
        SheetSelectionChanged();
    }

    private void SheetGrid_ViewChanged(object? sender, System.EventArgs e)
    {
        SheetViewChanged();
    }

    private void SheetGrid_EditRequested(object? sender, SheetEditRequest e)
    {
        BeginCellEdit(e.Text, false);
    }

    private void SheetGrid_FilterRequested(object? sender, SheetFilterRequest e)
    {
        ShowFilterMenu(e);
    }

    private void SheetGrid_ResizeStarted(object? sender, System.EventArgs e)
    {
        BeginStructureChange("Resize");
    }

    private void SheetGrid_ResizeCompleted(object? sender, System.EventArgs e)
    {
        EndStructureChange("Size changed.");
    }

    private void SheetGrid_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left-button release applies the painter, so a right click leaves it armed.
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            ApplySheetPainter();
        }
    }

    private void SheetVerticalScrollBar_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // While code is syncing the bars to the grid, their value changes must not scroll the grid
        // again.
        if (!_syncingSheetScrollBars)
        {
            // Only the vertical offset comes from the bar; the horizontal offset stays as it is.
            SheetGrid.ScrollTo(SheetGrid.OffsetX, SheetVerticalScrollBar.Value);
        }
    }

    private void SheetHorizontalScrollBar_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_syncingSheetScrollBars)
        {
            SheetGrid.ScrollTo(SheetHorizontalScrollBar.Value, SheetGrid.OffsetY);
        }
    }

    /// <summary>Mirrors the in-cell editor into the formula bar.</summary>
    private void SheetCellEditor_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_syncingSheetText || !_sheetEditing)
        {
            return;
        }
        // Setting the formula bar raises its own TextChanged. The flag stops that mirror from
        // writing back here in an endless loop.
        _syncingSheetText = true;
        FormulaTextBox.Text = SheetCellEditor.Text;
        _syncingSheetText = false;
    }

    /// <summary>
    /// Commits the edit once focus has left both the cell editor and the formula bar.
    /// </summary>
    private void SheetCellEditor_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        // LostFocus fires before the new focus owner is set. The posted check lets focus settle,
        // so moving between the cell editor and the formula bar does not commit the edit.
        Dispatcher.UIThread.Post(() =>
        {
            if (_sheetEditing && !SheetCellEditor.IsKeyboardFocusWithin && !FormulaTextBox.IsKeyboardFocusWithin)
            {
                CommitCellEdit(0, 0);
            }
        });
    }

    private void FormulaTextBox_GotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (!_sheetEditing)
        {
            if (DataContext is MainWindowViewModel viewModel && viewModel.IsSpreadsheetVisible)
            {
                BeginCellEdit(null, true);
            }
        }
    }

    /// <summary>Mirrors the formula bar into the in-cell editor.</summary>
    private void FormulaTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_syncingSheetText || !_sheetEditing)
        {
            return;
        }
        // Same guard as the cell editor, in the other direction.
        _syncingSheetText = true;
        SheetCellEditor.Text = FormulaTextBox.Text;
        _syncingSheetText = false;
    }

    private void SheetNameBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        GoToAddress(SheetNameBox.Text ?? string.Empty);
        // Marked handled so Enter goes no further once the jump is done.
        e.Handled = true;
    }

    private void AddSheetButton_Click(object? sender, RoutedEventArgs e)
    {
        AddSheet();
    }

    private async void InsertFunctionButton_Click(object? sender, RoutedEventArgs e)
    {
        await InsertFunctionAsync();
    }

    private void FocusSheetGrid()
    {
        SheetGrid.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    /// <summary>Applies a change to the selected cells as one undoable step.</summary>
    private void ApplyToSelection(string label, Action<IXLRange> apply)
    {
        if (_activeSheet == null)
        {
            return;
        }
        // The selection is clamped, so a whole-column or whole-row selection does not touch every
        // empty cell.
        CellBlock block = ClampToUsedOrSelf(SheetGrid.Selection);
        ChangeCells(label, block, sheet => apply(SheetRange(sheet, block)), label + " applied.", false);
    }

    /// <summary>
    /// Writes the formula if there is one and it is accepted; otherwise the value.
    /// </summary>
    internal static void SetCellContent(IXLCell target, XLCellValue value, string? formula)
    {
        if (formula != null)
        {
            // The formula is in R1C1 notation. If it is rejected, the plain value is written
            // instead; out-of-memory is never swallowed.
            try
            {
                target.FormulaR1C1 = formula;
                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
        target.Value = value;
    }

    internal static void PostAtBackgroundPriority(Action action)
    {
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }
}
