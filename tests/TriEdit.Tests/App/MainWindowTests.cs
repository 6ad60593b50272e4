/*
 * Headless Avalonia UI tests that start the main window through the driver's Start helper and
 * steer it with view-model commands and simulated input. After each step they pump the UI
 * dispatcher, then check which editor is visible and which ribbon tabs and buttons are shown. The
 * first test moves from the dashboard through each editor. The second checks that a ribbon button
 * acts on selected text.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task Starts_on_the_dashboard_and_each_new_command_shows_its_editor_under_its_ribbon()
    {
        var (window, viewModel) = Start();
        Assert.True(window.DashboardTileGrid.IsEffectivelyVisible);

        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        // Runs the queued dispatcher work so bindings and visibility reflect the new document
        // before the asserts read them.
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.SheetGrid.IsEffectivelyVisible);
        Assert.Equal(CommandCatalogs.SpreadsheetTabs, viewModel.RibbonTabs);

        await viewModel.NewPresentationCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.SlideEditorSurface.IsEffectivelyVisible);
        Assert.Equal(CommandCatalogs.PresentationTabs, viewModel.RibbonTabs);

        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.DocumentBodyEditor.IsEffectivelyVisible);
        Assert.Equal(CommandCatalogs.WordTabs, viewModel.RibbonTabs);
        // Ribbon buttons are matched by the view model in their Tag, not by caption text.
        Assert.Contains(window.RibbonGroupsHost.GetVisualDescendants().OfType<Button>(), button => button.Tag is RibbonButtonViewModel { Name: "Bold" });
        // The tab strip is the ListBox bound to the same RibbonTabs instance; setting its
        // selection to the string "Insert" switches the groups shown in RibbonGroupsHost.
        window.GetVisualDescendants().OfType<ListBox>().First(tabs => ReferenceEquals(tabs.ItemsSource, viewModel.RibbonTabs)).SelectedItem = "Insert";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.RibbonGroupsHost.GetVisualDescendants().OfType<Button>(), button => button.Tag is RibbonButtonViewModel { Name: "Table" });
        // A default-size button in a group of seven lands in the small rows and shows its caption there.
        var manyButtons = RibbonLayout.Build(Enumerable.Range(1, 7).Select(number => new WordCommand("Home", "Many", $"Command {number}", "·") { Label = $"Caption {number}" }),
            new Dictionary<(string Tab, string Group), string>(), new Dictionary<string, List<RibbonButtonViewModel>>());
        Assert.All(((RibbonRowsItemViewModel)manyButtons[0].Items[0]).FirstRow.Cast<RibbonButtonViewModel>(), button => Assert.True(button.ShowRowLabel));

        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyTextInput("three little words");
        Dispatcher.UIThread.RunJobs();
        // The typed text "three little words" holds exactly 3 words.
        Assert.Equal(3, viewModel.CurrentPageWordCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_ribbon_button_runs_its_command_on_the_selection()
    {
        var (window, viewModel) = Start();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyTextInput("bold words");
        // Selecting all the typed text gives the Bold command a non-empty selection to act on.
        window.DocumentBodyEditor.SelectAll();

        var bold = window.RibbonGroupsHost.GetVisualDescendants().OfType<Button>()
            .First(button => button.Tag is RibbonButtonViewModel { Name: "Bold" });
        // Raising ClickEvent directly runs the button's click handling without simulated pointer
        // input.
        bold.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // The button's IsChecked state shows that bold now applies to the selection.
        Assert.True(viewModel.RibbonButtons("Bold")[0].IsChecked);
        window.Close();
    }
}
