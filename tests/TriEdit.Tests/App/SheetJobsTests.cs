using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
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
    private static Task Run(MainWindow window, string name, Button? anchor = null)
    {
        var task = (Task)Router.Invoke(window, [name, anchor ?? new Button(), window.SheetGrid, window.DataContext])!;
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
}
