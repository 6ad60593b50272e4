/*
 * Runs background proofing for the document editor and opens the proofing and dictionary windows.
 * ScheduleProofing cancels any pending check and starts a new one. That check waits 600 ms, runs
 * the checker on the thread pool, and passes the issues to the renderer only if the text has not
 * changed meanwhile. OpenProofingAsync and the dictionary lookup both get the service through
 * LoadDictionaryAsync, which turns file errors into a status message. WatchUndoHistory moves its
 * PropertyChanged subscription to the undo stack of whichever document the editor holds.
 */
using System.ComponentModel;
using AvaloniaEdit.Rendering;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Models;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Checks the document again a moment after the last edit and redraws the squiggles.</summary>
    private void ScheduleProofing()
    {
        // Cancelling the earlier token means only the run started after the last edit reaches the
        // renderer.
        _proofingCancellation?.Cancel();
        // Once proofing is closed, the pending run is still cancelled, but no new run starts.
        if (_proofingClosed) return;
        _proofingCancellation = new CancellationTokenSource();
        _ = ProofDocumentAsync(_proofingCancellation.Token);
    }

    private async Task ProofDocumentAsync(CancellationToken token)
    {
        try
        {
            // Edits at 0 ms and 400 ms cancel the first delay, so the check starts at about 1000
            // ms. Cancelling throws OperationCanceledException, which is caught below.
            await Task.Delay(600, token);
            // The text is read on the UI thread before the work moves to the thread pool.
            string text = DocumentBodyEditor.Document.Text;
            // The checker gets a copy of the ignored words that ignores case.
            var ignored = new HashSet<string>(_ignoredProofingWords, StringComparer.OrdinalIgnoreCase);
            EnglishProofingService service = await EnglishDictionary.Value;
            var issues = await Task.Run(() => service.Check(text, null, ignored, token), token);
            // If the text has changed since the snapshot, the issue offsets no longer match it, so
            // the result is dropped.
            if (token.IsCancellationRequested || text != DocumentBodyEditor.Document.Text) return;
            TextView textView = DocumentBodyEditor.TextArea.TextView;
            // The renderer is added to the text view only on its first use.
            if (!textView.BackgroundRenderers.Contains(_proofingRenderer)) textView.BackgroundRenderers.Add(_proofingRenderer);
            _proofingRenderer.Issues = issues;
            // Repaints the layer that the renderer draws in.
            textView.InvalidateLayer(KnownLayer.Selection);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Without a dictionary there is nothing to underline.
        }
    }

    /// <summary>Follows the undo stack of the document now in the editor, so Undo and Redo enable as it changes.</summary>
    private void WatchUndoHistory()
    {
        // Document can be null here, which leaves no stack to watch.
        var stack = DocumentBodyEditor.Document?.UndoStack;
        if (ReferenceEquals(stack, _watchedUndoStack)) return;
        // Unsubscribes from the previous document's stack so that its changes no longer update the
        // buttons.
        if (_watchedUndoStack is not null) _watchedUndoStack.PropertyChanged -= UndoHistoryChanged;
        _watchedUndoStack = stack;
        if (stack is not null) stack.PropertyChanged += UndoHistoryChanged;
        // Updates the buttons now, because the new stack may already hold history.
        WithViewModel(UpdateUndoButtons);
    }

    private void UndoHistoryChanged(object? sender, PropertyChangedEventArgs e) => WithViewModel(UpdateUndoButtons);

    /// <summary>Opens the spelling and grammar window over the given editor's text, on one kind of issue when given.</summary>
    private async Task OpenProofingAsync(object editor, MainWindowViewModel viewModel, ProofingKind? kind = null)
    {
        // Allows only one proofing window at a time. If the dictionary cannot load, nothing opens.
        if (_proofingDialogOpen || await LoadDictionaryAsync(viewModel) is not { } service) return;
        _proofingDialogOpen = true;
        try
        {
            // The window reads the editor's text through a callback. Replacing an issue always
            // reports success, and picking an issue selects its text in the editor.
            var window = new ProofingWindow(service, () => GetEditorText(editor),
                (issue, replacement) => { ReplaceProofingIssue(editor, issue, replacement, viewModel); return true; },
                issue => SelectText(editor, issue.Start, issue.Length), _ignoredProofingWords, kind)
            { RequestedThemeVariant = ActualThemeVariant };
            await window.ShowDialog(this);
        }
        finally
        {
            // Clears the flag even if the window fails, then checks again so the squiggles match
            // the edits made in the window.
            _proofingDialogOpen = false;
            ScheduleProofing();
        }
    }

    /// <summary>Looks up the word at the document caret.</summary>
    private async Task LookUpWordAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel) return;
        var word = EnglishProofingService.WordAt(DocumentBodyEditor.Document.Text, DocumentBodyEditor.CaretOffset);
        // When no word is at the caret, the dictionary opens with an empty word.
        await OpenDictionaryAsync(DocumentBodyEditor, viewModel, word?.Text ?? string.Empty);
    }

    private async Task OpenDictionaryAsync(object editor, MainWindowViewModel viewModel, string word)
    {
        if (await LoadDictionaryAsync(viewModel) is not { } service) return;
        await new DictionaryWindow(service, word) { RequestedThemeVariant = ActualThemeVariant }.ShowDialog(this);
        // Puts back the selection that was tracked before the dialog took focus.
        RestoreTrackedSelection(editor);
    }

    /// <summary>Puts a suggestion in place of the misspelt word, keeping its capitals.</summary>
    private void ReplaceProofingIssue(object editor, ProofingIssue issue, string suggestion, MainWindowViewModel viewModel)
    {
        // MatchCase carries the misspelt word's capitals over to the suggestion.
        string replacement = EnglishProofingService.MatchCase(issue.Text, suggestion);
        SelectText(editor, issue.Start, issue.Length);
        // The caret goes to issue.Start + replacement.Length. For "Teh" at 10 replaced by "The",
        // that is 13, right after the word.
        ReplaceSelection(editor, replacement, issue.Start + replacement.Length, 0);
        viewModel.SetRibbonStatus($"Replaced \"{issue.Text}\" with \"{replacement}\".", true);
        ScheduleProofing();
    }

    private static async Task<EnglishProofingService?> LoadDictionaryAsync(MainWindowViewModel viewModel)
    {
        try
        {
            return await EnglishDictionary.Value;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Shows why the dictionary failed and returns null, so callers stop without opening a
            // window.
            viewModel.SetRibbonStatus($"Dictionary unavailable: {exception.Message}");
            return null;
        }
    }
}
