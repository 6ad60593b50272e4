/*
 * Loads the application's XAML and, under the classic desktop lifetime, creates the main window
 * with a new view model as its DataContext.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;

namespace TriEdit.Avalonia;

/// <summary>The TriEdit application: Fluent theme, editor styles and shared resources.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is created here, but the base call below still
        // runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        base.OnFrameworkInitializationCompleted();
    }
}
