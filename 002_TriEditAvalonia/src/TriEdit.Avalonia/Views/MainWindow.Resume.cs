/*
 * Asks for resume details, then, if the user agrees to discard unsaved changes, builds a new
 * document from them and opens it with the design's label in the status text. Cancelling either
 * step leaves the current document untouched.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    async Task CreateResumeAsync(MainWindowViewModel viewModel)
    {
        var details = await ResumeWindow.AskAsync(this);
        if (details is null)
            return;

        if (!await ConfirmDiscardChangesAsync())
            return;

        var label = ResumeDesigns.Find(details.Design).Item2;
        viewModel.StartDocumentFrom(
            ResumeBuilder.Build(details),
            $"{label} resume created. Save it to keep it.");
        UpdateDocumentPagination();
    }
}
