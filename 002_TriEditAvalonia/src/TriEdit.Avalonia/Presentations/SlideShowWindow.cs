/*
 * Hosts a SlidePlayer in a window and maps mouse and keyboard input onto it. The player starts
 * when the window opens and then takes focus. Its timer stops when the window closes, and the
 * player's Finished event closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Presentations;

internal sealed class SlideShowWindow : Window
{
    private readonly SlidePlayer _player;

    public SlideShowWindow(PresentationDocument presentation, int firstSlide)
    {
        Title = "Slide Show";
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _player = new SlidePlayer { HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch };
        _player.Finished += (_, _) => Close();
        Content = _player;
        Opened += (_, _) =>
        {
            _player.Start(presentation, firstSlide);
            _player.Focus();
        };
        Closed += (_, _) => _player.Stop();
        // The pointer is hidden at first and comes back for good the first time it moves.
        Cursor = new Cursor(StandardCursorType.None);
        PointerMoved += (_, _) => Cursor = Cursor.Default;
        // The right button goes back; any other press goes forward.
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                                _player.Previous();
            else
                _player.Next();
        };
        PointerWheelChanged += (_, e) =>
        {
            // Scrolling down goes forward, and any other wheel movement goes back.
            if (e.Delta.Y < 0) _player.Next(); else _player.Previous();
        };
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.Right or Key.Down or Key.PageDown or Key.Space or Key.Enter or Key.N:
                    _player.Next();
                    break;
                case Key.Left or Key.Up or Key.PageUp or Key.Back or Key.P:
                    _player.Previous();
                    break;
                case Key.Home:
                    _player.GoTo(0);
                    break;
                case Key.End:
                    // With no slides this passes -1, which ShowSlide clamps to 0.
                    _player.GoTo(_player.SlideCount - 1);
                    break;
                case Key.B or Key.Scroll or Key.Pause:
                    _player.ToggleBlack();
                    break;
            }
            // Every key is marked handled, including keys with no action here.
            e.Handled = true;
        };
    }
}
