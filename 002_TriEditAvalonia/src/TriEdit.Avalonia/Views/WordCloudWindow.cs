/*
 * Previews a word cloud built from a caller-supplied list of words and counts, and returns the
 * accepted picture. Changing the palette, the font or the word count, or clicking Shuffle, calls
 * Refresh. Refresh takes the first N entries and has WordCloudPictures.Make draw them with the
 * current seed, then stores the picture in _picture and shows its image. Accept copies _picture
 * into _result and closes, and AskAsync returns _result once the modal dialog ends.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Builds a word cloud from the document's most-used words and inserts it as a picture. The user
/// picks the colours, the font and how many words to take, and can shuffle the layout.
/// </summary>
internal sealed class WordCloudWindow : AddInWindow
{
    /// <summary>
    /// This list is used in the caller's order. Refresh takes entries from the front, so the words
    /// kept depend on how the caller sorted them.
    /// </summary>
    private readonly IReadOnlyList<(string word, int count)> _words;
    private readonly ComboBox _palette;
    private readonly ComboBox _font;
    private readonly ComboBox _count;
    private readonly Image _preview;
    /// <summary>
    /// Only Shuffle changes the seed. Changing the palette, the font or the count redraws with the
    /// same seed.
    /// </summary>
    private int _seed = 1;
    private AddInPicture? _picture;
    private AddInPicture? _result;

    private WordCloudWindow(IReadOnlyList<(string word, int count)> words)
        : base("Word Cloud", 680, 520)
    {
        _words = words;

        _palette = new ComboBox
        {
            ItemsSource = WordCloudPictures.Palettes.Select(palette => palette.Name).ToList(),
            SelectedIndex = 0,
            MinWidth = 120,
        };
        _font = new ComboBox { ItemsSource = WordCloudPictures.Fonts, SelectedIndex = 0, MinWidth = 120 };
        // Index 2 selects 60, the same value Refresh falls back to when no number is selected.
        _count = new ComboBox { ItemsSource = new[] { 20, 40, 60, 80, 100 }, SelectedIndex = 2, MinWidth = 80 };

        _preview = new Image
        {
            Stretch = global::Avalonia.Media.Stretch.Uniform,
            Width = 600,
            Height = 300,
        };

        Button shuffle = new() { Content = "Shuffle", VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom };
        // Incrementing the seed gives Make a different seed for the next picture.
        shuffle.Click += (_, _) => { _seed++; Refresh(); };

        _palette.SelectionChanged += (_, _) => Refresh();
        _font.SelectionChanged += (_, _) => Refresh();
        _count.SelectionChanged += (_, _) => Refresh();

        StackPanel choices = new() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 14 };
        choices.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Label("Colours"), _palette },
        });
        choices.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Label("Font"), _font },
        });
        choices.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Label("Words"), _count },
        });
        choices.Children.Add(shuffle);

        SetBody(new StackPanel { Spacing = 10, Children = { choices, Paper(_preview) } }, "Insert");
        Refresh();
    }

    internal AddInPicture? Picture => _picture;

    private void Refresh()
    {
        // With no words, _picture stays null, so Accept does nothing and AskAsync returns null.
        if (_words.Count == 0)
        {
            Error.Text = "There are no words to show yet. Type or open a document first.";
            InsertButton.IsEnabled = false;
            return;
        }

        // Math.Max maps an unselected palette (-1) to the first palette.
        var palette = WordCloudPictures.Palettes[Math.Max(0, _palette.SelectedIndex)].Colors;
        string font = _font.SelectedItem as string ?? WordCloudPictures.Fonts[0];
        // For example, choosing 20 draws the first 20 entries. If the list is shorter, Take simply
        // returns all of them.
        int count = _count.SelectedItem is int n ? n : 60;

        // A new picture replaces the old one each time. Only the latest one can be accepted.
        _picture = WordCloudPictures.Make(_words.Take(count).ToList(), palette, font, _seed);
        _preview.Source = _picture.Image;
        InsertButton.IsEnabled = true;
    }

    protected override void Accept()
    {
        // This guard handles an empty word list, where Refresh never builds a picture.
        if (_picture is null)
            return;
        _result = _picture;
        Close();
    }

    /// <summary>Choose a word cloud and make it. Null when the user cancels or there are no words.</summary>
    public static async Task<AddInPicture?> AskAsync(
        global::Avalonia.Controls.Window owner, IReadOnlyList<(string word, int count)> words)
    {
        WordCloudWindow window = new(words)
        {
            RequestedThemeVariant = owner.ActualThemeVariant,
        };
        await window.ShowDialog(owner);
        // This is null unless Accept ran before the window closed.
        return window._result;
    }

    internal static WordCloudWindow ForTests(IReadOnlyList<(string word, int count)> words) => new(words);
}
