/*
 * Unit tests of the main window's view model alone, with no window: New commands switch the active
 * document kind and its visibility flags, a refused discard keeps a changed document, and
 * page-number placement edits the header and footer text.
 */
using Avalonia.Headless.XUnit;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Models;

namespace TriEdit.Tests.App;

public class MainWindowViewModelTests
{
    [AvaloniaFact]
    public async Task New_commands_switch_the_active_kind()
    {
        var viewModel = new MainWindowViewModel();

        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Assert.Equal(DocumentKind.Spreadsheet, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.IsSpreadsheetVisible);

        await viewModel.NewPresentationCommand.ExecuteAsync(null);
        Assert.Equal(DocumentKind.Presentation, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.IsPresentationVisible);

        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Assert.Equal(DocumentKind.Document, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.IsDocumentVisible);
        Assert.False(viewModel.IsDashboardVisible);
    }

    [AvaloniaFact]
    public async Task New_keeps_a_changed_document_when_discarding_is_refused()
    {
        // ConfirmDiscardChanges always answers false here, so any New that asks before dropping a
        // dirty document has to leave it alone.
        var viewModel = new MainWindowViewModel { ConfirmDiscardChanges = () => Task.FromResult(false) };
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        // Marking the document dirty is what makes the next New ask for confirmation.
        viewModel.IsDirty = true;

        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);

        Assert.Equal(DocumentKind.Document, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.IsDirty);
    }

    [AvaloniaFact]
    public async Task Page_number_moves_between_footer_and_header_and_comes_out()
    {
        var viewModel = new MainWindowViewModel();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        viewModel.DocumentFooter = "Draft";

        // Placing a page number at the bottom appends it to the existing footer after two spaces,
        // giving "Draft" + "  " + "Page {PAGE} of {NUMPAGES}".
        viewModel.SetPageNumberPlacement("bottom", PageNumberFormats.PageOfTotal);
        Assert.Equal("Draft  Page {PAGE} of {NUMPAGES}", viewModel.DocumentFooter);

        // Moving the number to the top takes it out of the footer again and leaves "Draft" there,
        // with the simple format alone in the header.
        viewModel.SetPageNumberPlacement("top", PageNumberFormats.Simple);
        Assert.Equal("{PAGE}", viewModel.DocumentHeader);
        Assert.Equal("Draft", viewModel.DocumentFooter);

        // Removal clears the header that held the number and counts as a change, so the document
        // is marked dirty.
        viewModel.RemovePageNumber();
        Assert.Equal(string.Empty, viewModel.DocumentHeader);
        Assert.True(viewModel.IsDirty);
    }
}
