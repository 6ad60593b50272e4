using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Models;
using TriEdit.Core.Presentations;

namespace TriEdit.Tests.App;

/// <summary>Drives the real main window in tests: starts it, clicks the ribbon and menus, waits.</summary>
internal static class WindowDriver
{
    /// <summary>
    /// A private method found by name. If it is renamed or its parameters change, RunCommand fails
    /// when it runs, not when it compiles.
    /// </summary>
    private static readonly MethodInfo Router = typeof(MainWindow).GetMethod("RunRibbonCommandAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Shows a new main window on the dashboard.</summary>
    public static (MainWindow Window, MainWindowViewModel ViewModel) Start()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (window, viewModel);
    }

    /// <summary>Starts a window on a new document and types the text; each newline presses Enter.</summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> NewDocumentAsync(string text)
    {
        var (window, viewModel) = Start();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        // Runs the queued UI work so the new document's editor exists before it is focused.
        Dispatcher.UIThread.RunJobs();
        window.DocumentBodyEditor.TextArea.Focus();
        foreach (var (line, index) in text.Split('\n').Select((line, index) => (line, index)))
        {
            // Enter is pressed before every line except the first, so "a\nb" gives two lines and
            // no trailing empty one.
            if (index > 0) window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            window.KeyTextInput(line);
        }

        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    /// <summary>Starts a window on a new workbook.</summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenWorkbookAsync()
    {
        var (window, viewModel) = Start();
        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    /// <summary>Starts a window on a new deck.</summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel, PresentationDocument Deck)> OpenDeckAsync()
    {
        var (window, viewModel) = Start();
        await viewModel.NewPresentationCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, viewModel, viewModel.Presentation!);
    }

    /// <summary>Clicks a ribbon button, launcher or split arrow on its tab, as the user does (the press focuses it).</summary>
    public static void ClickRibbon(MainWindow window, string tab, string name, bool arrow = false)
    {
        ((MainWindowViewModel)window.DataContext!).ActiveRibbonTab = tab;
        Dispatcher.UIThread.RunJobs();
        // First throws when nothing matches. Split arrows carry a class ending in "-arrow", and a
        // launcher never matches an arrow click.
        var button = window.RibbonGroupsHost.GetVisualDescendants().OfType<Button>().First(b => b.Tag switch
        {
            RibbonButtonViewModel command => command.Name == name && b.Classes.Any(c => c.EndsWith("-arrow")) == arrow,
            WordCommand launcher => launcher.Name == name && !arrow,
            _ => false
        });
        // Focus moves first, as a real press would move it, so handlers see the editor no longer
        // focused.
        button.Focus();
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks the entry of the last menu or palette the window opened, by its label or tooltip.</summary>
    public static void Choose(MainWindow window, string label)
    {
        // Only valid after a click that opened a menu or palette; otherwise LastMenuFlyout is null
        // and this throws.
        var content = (Control)window.LastMenuFlyout!.Content!;
        content.GetLogicalDescendants().OfType<Button>()
            .First(button => ToolTip.GetTip(button) as string == label
                || button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks the button in a window whose content is the label.</summary>
    public static void ClickButton(Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Clicks the document's text at a line and column (both from 1), as the mouse does.</summary>
    public static void ClickText(MainWindow window, int line, int column)
    {
        var textView = window.DocumentBodyEditor.TextArea.TextView;
        // GetVisualPosition works in document coordinates, so the scroll offset is subtracted to
        // get a point inside the view.
        var place = textView.GetVisualPosition(new AvaloniaEdit.TextViewPosition(line, column), AvaloniaEdit.Rendering.VisualYPosition.LineMiddle) - textView.ScrollOffset;
        var point = textView.TranslatePoint(new Point(place.X, place.Y), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Types letters as the desktop platforms do: each key goes down, and its text follows only when no handler claimed the key.</summary>
    public static void TypeKeys(MainWindow window, string letters)
    {
        foreach (var letter in letters)
        {
            var claimed = false;
            // Registered with handledEventsToo, so the watcher still fires after an earlier
            // handler marked the key handled.
            EventHandler<KeyEventArgs> watch = (_, e) => claimed = e.Handled;
            // The key is looked up by the letter's uppercase name, so letters are the intended
            // input. Shift is held for capitals.
            var key = Enum.Parse<PhysicalKey>(char.ToUpperInvariant(letter).ToString());
            var shift = char.IsUpper(letter) ? RawInputModifiers.Shift : RawInputModifiers.None;
            window.AddHandler(InputElement.KeyDownEvent, watch, RoutingStrategies.Bubble, handledEventsToo: true);
            window.KeyPressQwerty(key, shift);
            window.RemoveHandler(InputElement.KeyDownEvent, watch);
            if (!claimed) window.KeyTextInput(letter.ToString());
            window.KeyReleaseQwerty(key, shift);
        }

        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The colour of one pixel of a captured frame.</summary>
    public static Color Pixel(WriteableBitmap frame, double x, double y)
    {
        using var buffer = frame.Lock();
        var bytes = new byte[4];
        // Byte offset = row * RowBytes + column * 4. For example, (3, 2) with RowBytes 400 gives 2
        // * 400 + 12 = 812.
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + (int)y * buffer.RowBytes + (int)x * 4, bytes, 0, 4);
        // Bgra8888 stores blue first, so the bytes are reversed. Any other format is read as red,
        // green, blue. Alpha is dropped.
        return buffer.Format == PixelFormat.Bgra8888
            ? Color.FromRgb(bytes[2], bytes[1], bytes[0]) : Color.FromRgb(bytes[0], bytes[1], bytes[2]);
    }

    /// <summary>Runs the UI until the condition holds, then checks that it does.</summary>
    public static async Task UntilAsync(Func<bool> done)
    {
        // At most 600 rounds of 25 ms, about 15 seconds. After that the assert fails instead of
        // the test hanging.
        for (var i = 0; i < 600 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Dispatcher.UIThread.RunJobs();
        Assert.True(done());
    }

    /// <summary>Runs a ribbon command through the window's router on the given control and returns its task.</summary>
    public static Task RunCommand(MainWindow window, string name, Control target)
    {
        // The argument list must match the private method's parameters exactly, or Invoke throws.
        var task = (Task)Router.Invoke(window, [name, target, target, window.DataContext])!;
        Dispatcher.UIThread.RunJobs();
        return task;
    }
}
