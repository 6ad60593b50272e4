using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Models;
using TriEdit.Core.Services;

namespace TriEdit.Tests.App;

/// <summary>The spreadsheet's jobs, run on the real window by their ribbon names.</summary>
public class SheetJobsTests
{
    private static readonly MethodInfo Router = typeof(MainWindow).GetMethod("RunRibbonCommandAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo Options = typeof(MainWindow).GetMethod("ShowRibbonOptions", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenWorkbookAsync()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    /// <summary>Runs a command as the ribbon does, closing any dialog it opens; returns its task.</summary>
    private static Task Run(MainWindow window, string name, Control? anchor = null)
    {
        var task = (Task)Router.Invoke(window, [name, anchor ?? window.SheetGrid, window.SheetGrid, window.DataContext])!;
        Dispatcher.UIThread.RunJobs();
        foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close();
        Dispatcher.UIThread.RunJobs();
        return task;
    }

    [AvaloniaFact]
    public async Task Every_spreadsheet_command_and_launcher_reaches_its_handler()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        var names = CommandCatalogs.SpreadsheetCommands.Select(command => command.Name)
            .Where(name => name is not ("Open" or "Save" or "Save As" or "Print" or "Export PDF" or "Font" or "Font Size"))
            .Concat(CommandCatalogs.SpreadsheetDialogLaunchers.Values).Distinct();
        foreach (var name in names)
        {
            viewModel.StatusText = string.Empty;
            var task = Run(window, name);
            Assert.False(task.IsFaulted, $"{name}: {task.Exception}");
            Assert.DoesNotContain("is not available here", viewModel.StatusText);
        }
        foreach (var split in CommandCatalogs.SpreadsheetCommands.Where(command => command.Menu == RibbonMenuKind.Split))
        {
            viewModel.StatusText = string.Empty;
            Options.Invoke(window, [split.Name, new Button(), window.SheetGrid, viewModel]);
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain("is not available here", viewModel.StatusText);
        }
        window.Close();
    }

    /// <summary>Clicks the entry of the last menu or palette a command opened, by its label or swatch colour.</summary>
    private static void Pick(MainWindow window, string label)
    {
        var content = (Control)window.LastMenuFlyout!.Content!;
        var button = content.GetLogicalDescendants().OfType<Button>().First(button => ToolTip.GetTip(button) as string == label
            || button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == label));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Type(MainWindow window, string text, Key key = Key.Enter)
    {
        window.KeyTextInput(text);
        window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    private static IXLWorksheet Sheet(MainWindowViewModel viewModel) => viewModel.Workbook.Workbook.Worksheet(1);

    [AvaloniaFact]
    public async Task Values_and_formulas_typed_in_the_grid_and_the_formula_bar_give_their_results()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Type(window, "2");
        Type(window, "3");
        Type(window, "=A1+A2", Key.Tab);
        Assert.Equal(5, Sheet(viewModel).Cell("A3").Value.GetNumber());
        Assert.Equal(new CellRef(3, 2), window.SheetGrid.Active);

        window.SheetNameBox.Focus();
        window.SheetNameBox.Text = "A4";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
        window.FormulaTextBox.Focus();
        Type(window, "=A3*2");
        Assert.Equal(10, Sheet(viewModel).Cell("A4").Value.GetNumber());

        window.SheetGrid.SelectBlock(new CellBlock(1, 1, 4, 1));
        await Run(window, "AutoSum");
        Assert.Equal("SUM(A1:A4)", Sheet(viewModel).Cell("A5").FormulaA1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bold_fill_and_number_formats_land_on_the_selected_cells()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Type(window, "1234.5");
        window.SheetGrid.SelectBlock(new CellBlock(1, 1, 2, 2));
        await Run(window, "Bold");
        await Run(window, "Fill Color");
        Pick(window, "#FFC000");
        await Run(window, "Comma Style");
        Options.Invoke(window, ["Accounting Number Format", new Button(), window.SheetGrid, viewModel]);
        Pick(window, "€ Euro (€ 123)");

        var style = Sheet(viewModel).Cell("B2").Style;
        Assert.True(style.Font.Bold);
        Assert.Equal(XLColor.FromHtml("#FFC000"), style.Fill.BackgroundColor);
        Assert.Contains("€", Sheet(viewModel).Cell("A1").Style.NumberFormat.Format);
        window.Close();
    }
}
