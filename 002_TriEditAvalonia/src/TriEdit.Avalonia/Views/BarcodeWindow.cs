/*
 * Dialog that edits a barcode's kind and text and shows a live preview. Refresh rebuilds the
 * picture through BarcodePictures.Make, stores it in _picture, and updates the preview, hint,
 * error and Insert state. Kind and caption changes refresh at once. Typing restarts a 150 ms timer
 * that refreshes once the typing pauses. Accept copies the latest picture to _result and closes,
 * and AskAsync returns that result after the modal closes.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZXing;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Makes the barcode or QR code for a piece: the text, and the picture as it stands. Insert
/// puts it in the document.
/// </summary>
internal sealed class BarcodeWindow : AddInWindow
{
    private readonly ComboBox _kind;
    private readonly TextBox _text;
    private readonly TextBlock _hint;
    private readonly CheckBox _caption;
    private readonly Image _preview;
    /// <summary>
    /// One-shot debounce; it is stopped on each tick, so it fires once per pause.
    /// </summary>
    private readonly DispatcherTimer _refresh;

    /// <summary>
    /// Latest preview, null while the text gives an error.
    /// </summary>
    private AddInPicture? _picture;
    /// <summary>
    /// Set only by Accept, so it stays null when the dialog is cancelled.
    /// </summary>
    private AddInPicture? _result;

    private BarcodeWindow(int kind, string text) : base("QR Code and Barcode", 420, 560)
    {
        _kind = new ComboBox { ItemsSource = BarcodePictures.Kinds.Select(i => i.Name).ToList(), MinWidth = 160 };
        _text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64 };
        _hint = new TextBlock { FontSize = 11, Opacity = .75, TextWrapping = TextWrapping.Wrap };
        _caption = new CheckBox { Content = "Show the text under the barcode", IsChecked = true };
        _preview = new Image { Width = 300, Height = 220, Stretch = Stretch.Uniform };
        _refresh = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(150) };

        // Clamped against the list, e.g. 7 with five kinds gives 4 and -1 gives 0.
        _kind.SelectedIndex = System.Math.Clamp(kind, 0, BarcodePictures.Kinds.Count - 1);
        _text.Text = text;
        // Hooked after the initial values are set, so setting them triggers no refresh; the
        // Refresh at the end covers the first draw.
        _kind.SelectionChanged += (_, _) => Refresh();

        // The code is redrawn after a short pause in typing rather than after each keystroke.
        _text.TextChanged += (_, _) => { _refresh.Stop(); _refresh.Start(); };
        _caption.IsCheckedChanged += (_, _) => Refresh();
        _refresh.Tick += (_, _) => { _refresh.Stop(); Refresh(); };
        // Stops a pending tick from refreshing a closed window.
        Closed += (_, _) => _refresh.Stop();
        var stack = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                AddInWindow.Label("Kind of code"), _kind, AddInWindow.Label("Text"), _text, _hint, _caption,
                AddInWindow.Paper(_preview),
            },
        };
        SetBody(stack, "Insert");
        Opened += (_, _) => _text.Focus();
        Refresh();
    }

    internal AddInPicture? Picture => _picture;

    internal void SetText(string text, int kind)
    {
        // Not clamped; -1 falls back to the first kind in Refresh.
        _kind.SelectedIndex = kind;
        _text.Text = text;
        // Refreshes now instead of waiting for the timer that the text change starts.
        Refresh();
    }

    private void Refresh()
    {
        // SelectedIndex is -1 with no selection, which maps to the first kind.
        var kind = BarcodePictures.Kinds[System.Math.Max(0, _kind.SelectedIndex)];
        _hint.Text = kind.Hint;
        // Make draws captions only for linear codes.
        _caption.IsVisible = kind.Format != BarcodeFormat.QR_CODE;
        var (picture, error) = BarcodePictures.Make(kind.Format, _text.Text ?? string.Empty,
            _caption.IsChecked == true);
        _picture = picture;
        _preview.Source = picture?.Image;
        Error.Text = error ?? string.Empty;
        InsertButton.IsEnabled = picture != null;
    }

    protected override void Accept()
    {
        // Picks up text typed within the last 150 ms that the timer has not yet drawn.
        Refresh();
        if (_picture == null)
            return;
        _result = _picture;
        Close();
    }

    /// <summary>Shows the dialog; null if it is closed or Insert stays disabled.</summary>
    public static async Task<AddInPicture?> AskAsync(Window owner, int kind, string text)
    {
        // Follows the owner's light or dark theme.
        var window = new BarcodeWindow(kind, text) { RequestedThemeVariant = owner.ActualThemeVariant };
        await window.ShowDialog(owner);
        return window._result;
    }

    /// <summary>
    /// Builds the window without showing it.
    /// </summary>
    internal static BarcodeWindow ForTests(int kind, string text) => new(kind, text);
}
