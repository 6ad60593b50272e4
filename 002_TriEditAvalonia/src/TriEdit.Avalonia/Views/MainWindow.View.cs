/*
 * Routes named slide commands from the combined window onto the current presentation deck.
 * RunPresentationCommandAsync first makes sure that deck is the one on show and reads the current
 * slide, then sends each command name to an edit, formatting, insert, arrange, design, transition,
 * animation, slide-show, view or find action. Most deck edits go through ChangeDeck with an undo
 * name and a status message; text changes go through FormatSlideText, FormatSlideParagraphs or
 * ToggleSlideFormat. Commands that need a choice open a sheet menu or palette anchored to the
 * invoking control, and the change runs only when an item is picked. RenumberAnimations compacts
 * animation orders after edits, InsertPictureBytes sizes and centres pictures, and ResizeSlides
 * rescales every element.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Views;

/// <summary>The presentation (slide) view of the combined window.</summary>
public partial class MainWindow : Window, IPresentationEditorBridge
{
    /// <summary>The next size up (or down) in the usual font-size steps (document).</summary>
    private static double NextSize(double size, bool up) =>
        up ? new[] { 8d, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96 }.FirstOrDefault(v => v > size + 0.01, size + 4)
           : new[] { 8d, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96 }.LastOrDefault(v => v < size - 0.01, Math.Max(1, size - 2));

    /// <summary>
    /// Each helper hands FormatSlideText an undo name and a record `with` copy that changes only
    /// the one field, so the rest of the character format is kept.
    /// </summary>
    private void ApplySlideFontFamily(string family) =>
        FormatSlideText("Font", format => format with { FontFamily = family });
    private void ApplySlideFontSize(double size) =>
        FormatSlideText("Font Size", format => format with { FontSize = size });

    /// <summary>Runs a named slide command; false when the name is not one of them.</summary>
    private async Task<bool> RunPresentationCommandAsync(string name, Control anchor, MainWindowViewModel viewModel)
    {
        // Read once into a local, so the lambdas built below act on this deck even if they run
        // later.
        var deck = Deck;
        if (deck == null)
        {
            // With no deck, no name counts as a slide command, so the caller can try the name
            // elsewhere.
            return false;
        }
        // When the shown presentation is not this deck (compared by reference), the slide view is
        // shown first so the command acts on what the user sees.
        if (!ReferenceEquals(_shownPresentation, deck))
        {
            ShowPresentation(true);
        }
        // May be null; every case that needs a slide checks it before use.
        var slide = CurrentSlide;

        switch (name)
        {
            // ---- Edit ----
            case "Undo":
                UndoSlide();
                return true;
            case "Redo":
                RedoSlide();
                return true;
            case "Copy":
                // While a text element is being edited, the clipboard commands go to its text
                // editor; otherwise they copy or cut the whole selected element.
                if (_slideEditing != null) _slideEditor?.Copy(); else CopySlideElement(cut: false);
                return true;
            case "Cut":
                if (_slideEditing != null) _slideEditor?.Cut(); else CopySlideElement(cut: true);
                return true;
            case "Paste":
                if (_slideEditing != null) _slideEditor?.Paste(); else await PasteSlideElementAsync();
                return true;
            case "Delete":
                // Delete removes an element only when no text is being edited; during editing the
                // name is still consumed but nothing happens here.
                if (_slideEditing == null)
                {
                    DeleteSlideElement();
                }
                return true;
            case "Duplicate":
                // With an element selected this copies the element; with none it copies the whole
                // current slide.
                if (SlideEditorSurface.Selected != null) DuplicateSlideElement(); else DuplicateSlide(_slideIndex);
                return true;
            case "Deselect":
                SlideEditorSurface.Select(null);
                return true;
            case "Select All":
                // Select All works only inside text editing.
                if (_slideEditing != null) _slideEditor?.SelectAll();
                return true;
            case "Next Slide":
                GoToSlide(_slideIndex + 1);
                return true;
            case "Previous Slide":
                GoToSlide(_slideIndex - 1);
                return true;

            // ---- Home ----
            case "New Slide":
                // "New Slide" opens a layout menu, while "New Slide Now" adds a slide straight
                // away with the layout NextLayout picks from the current slide.
                ShowNewSlideMenu(anchor);
                return true;
            case "New Slide Now":
                AddSlide(NextLayout(slide));
                return true;
            case "Layout":
                // Each layout name is both the key and the label of its menu item; picking one
                // calls ChangeLayout with it.
                ShowSheetMenu(anchor, "Layout", SlideLayouts.All.Select(name => (name, name, (Action)(() => ChangeLayout(name))))!);
                return true;
            case "Duplicate Slide":
                DuplicateSlide(_slideIndex);
                return true;
            case "Delete Slide":
                DeleteSlide(_slideIndex, "Delete Slide", "Slide deleted.");
                return true;
            case "Hide Slide":
                ToggleHidden(_slideIndex);
                return true;

            // ---- Character formatting ----
            case "Bold":
                // The predicate reports whether the format is on (`== true` treats an unset value
                // as off) and the setter writes the new state.
                ToggleSlideFormat("Bold", format => format.Bold == true, (format, on) => format with { Bold = on });
                return true;
            case "Italic":
                ToggleSlideFormat("Italic", format => format.Italic == true, (format, on) => format with { Italic = on });
                return true;
            case "Underline":
                ToggleSlideFormat("Underline", format => format.Underline == true, (format, on) => format with { Underline = on });
                return true;
            case "Strikethrough":
                ToggleSlideFormat("Strikethrough", format => format.Strikethrough == true, (format, on) => format with { Strikethrough = on });
                return true;
            case "Subscript":
                // Subscript and superscript share the Baseline field, so turning one on replaces
                // the other and turning either off goes back to Normal.
                ToggleSlideFormat("Subscript", format => format.Baseline == BaselinePosition.Subscript, (format, on) => format with { Baseline = on ? BaselinePosition.Subscript : BaselinePosition.Normal });
                return true;
            case "Superscript":
                ToggleSlideFormat("Superscript", format => format.Baseline == BaselinePosition.Superscript, (format, on) => format with { Baseline = on ? BaselinePosition.Superscript : BaselinePosition.Normal });
                return true;
            case "Font Color":
                // The palette passes null for its "Automatic" entry, which clears the colour; any
                // other value is normalized before it is stored.
                ShowSheetPalette(anchor, "Automatic", hex => FormatSlideText("Font Color", format => format with { Color = hex == null ? null : DocumentUnits.NormalizeColor(hex) }));
                return true;
            case "Text Highlight":
                ShowSheetPalette(anchor, "No Highlight", hex => FormatSlideText("Text Highlight", format => format with { Highlight = hex == null ? null : DocumentUnits.NormalizeColor(hex) }));
                return true;
            case "Increase Font Size":
                // The argument is a scale factor: 1.1 grows the text by ten percent and 0.9
                // shrinks it by ten percent.
                ResizeSlideText(1.1);
                return true;
            case "Decrease Font Size":
                ResizeSlideText(0.9);
                return true;
            case "Clear Formatting":
                // Replaces the whole character format with the empty one, whatever it held before.
                FormatSlideText("Clear Formatting", _ => CharacterFormat.Empty);
                return true;

            // ---- Paragraph formatting ----
            case "Bullets":
                // Toggle: a bulleted paragraph loses its list, and any other paragraph, numbered
                // ones included, becomes bulleted.
                FormatSlideParagraphs("Bullets", format => format with { List = format.List == ListKind.Bulleted ? ListKind.None : ListKind.Bulleted });
                return true;
            case "Numbering":
                FormatSlideParagraphs("Numbering", format => format with { List = format.List == ListKind.Numbered ? ListKind.None : ListKind.Numbered });
                return true;
            case "Align Left":
                FormatSlideParagraphs("Align Left", format => format with { Alignment = ParagraphAlignment.Left });
                return true;
            case "Center":
                FormatSlideParagraphs("Center", format => format with { Alignment = ParagraphAlignment.Center });
                return true;
            case "Align Right":
                FormatSlideParagraphs("Align Right", format => format with { Alignment = ParagraphAlignment.Right });
                return true;
            case "Justify":
                FormatSlideParagraphs("Justify", format => format with { Alignment = ParagraphAlignment.Justify });
                return true;
            case "Line Spacing":
                // Each spacing value becomes the item key and its label, e.g. 1.5 gives "1.5" and
                // "1.5 lines"; the interpolation uses the current culture's number format.
                ShowSheetMenu(anchor, "Line Spacing", new[] { 0.9, 1, 1.2, 1.5, 2d }.Select(spacing =>
                    ($"{spacing}", $"{spacing} lines", (Action)(() => FormatSlideParagraphs("Line Spacing", format => format with { LineSpacing = spacing })))));
                return true;
            case "Decrease Indent":
                // The list level never drops below 0.
                FormatSlideParagraphs("Indent", format => format with { ListLevel = Math.Max(0, format.ListLevel - 1) });
                return true;
            case "Increase Indent":
                // The level is capped at 8, and a paragraph without a list becomes bulleted so the
                // indent has a list level to act on.
                FormatSlideParagraphs("Indent", format => format with { ListLevel = Math.Min(8, format.ListLevel + 1), List = format.List == ListKind.None ? ListKind.Bulleted : format.List });
                return true;

            // ---- Insert ----
            case "Text Box":
                // A new text box is half the slide width and 60 high, centred on the slide.
                var box = new SlideTextElement { Width = deck.SlideWidth * 0.5, Height = 60, Name = "TextBox" };
                (box.X, box.Y) = CenteredPosition(box.Width, box.Height);
                box.SetText(string.Empty, ListKind.None, ParagraphAlignment.Left);
                // edit: true puts the new empty box straight into text editing.
                InsertSlideElement(box, "Text box added. Type your text.", edit: true);
                return true;
            case "Pictures":
            {
                // A cancelled or blank pick returns true without inserting anything.
                var path = await PickImageFileAsync("Insert picture");
                if (string.IsNullOrWhiteSpace(path))
                {
                    return true;
                }
                // Read errors from the file are not caught here and propagate to the caller.
                var bytes = await File.ReadAllBytesAsync(path);
                InsertPictureBytes(bytes, Path.GetFileNameWithoutExtension(path));
                return true;
            }
            case "Shapes":
                // Each tuple holds the menu glyph, the label (also used as the element name and in
                // the status message) and the shape kind.
                ShowSheetMenu(anchor, "Shapes", new[]
                {
                    ("▭", "Rectangle", ShapeKind.Rectangle),
                    ("▢", "Rounded rectangle", ShapeKind.RoundedRectangle),
                    ("◯", "Oval", ShapeKind.Ellipse),
                    ("△", "Triangle", ShapeKind.Triangle),
                    ("➜", "Arrow", ShapeKind.Arrow),
                    ("☆", "Star", ShapeKind.Star),
                    ("╱", "Line", ShapeKind.Line)
                }.Select(pair => (pair.Item1, pair.Item2, (Action)(() =>
                {
                    var kind = pair.Item3;
                    // A line is 260 wide and 0 high; every other shape starts at 170 by 130.
                    var width = kind == ShapeKind.Line ? 260d : 170;
                    var height = kind == ShapeKind.Line ? 0d : 130;
                    var shape = new SlideShapeElement { Shape = new ShapeModel(kind, width, height), Width = width, Height = height, Name = pair.Item2 };
                    (shape.X, shape.Y) = CenteredPosition(width, height);
                    InsertSlideElement(shape, pair.Item2 + " added.");
                })))!);
                return true;
            case "Table":
            {
                // A null answer means the dialog was cancelled.
                var answer = await PromptWindow.ShowAsync(this, "Insert Table", null, new[] { new PromptField("Columns", "3"), new PromptField("Rows", "3") }, okText: "Insert");
                if (answer == null)
                {
                    return true;
                }
                // Both counts fall back to 3 via ParseInt and are then clamped: columns 1–10, rows
                // 1–20, so an entry of 25 rows gives 20.
                var columns = Math.Clamp(ParseInt(answer[0], 3), 1, 10);
                var rows = Math.Clamp(ParseInt(answer[1], 3), 1, 20);
                var table = TableModel.Create(rows, columns);
                // The first row is filled with headers "Column 1", "Column 2", and so on.
                for (var column = 0; column < columns; column++)
                {
                    table.Rows[0].Cells[column] = $"Column {column + 1}";
                }
                var element = new SlideTableElement { Table = table };
                // The width is 160 per column but no more than 80% of the slide, e.g. 10 columns
                // on a slide 1000 wide gives min(800, 1600) = 800; the height is 40 per row.
                element.Width = Math.Min(deck.SlideWidth * 0.8, columns * 160d);
                element.Height = rows * 40d;
                element.Name = "Table";
                (element.X, element.Y) = CenteredPosition(element.Width, element.Height);
                InsertSlideElement(element, "Table added. Double-click it to type in the cells.");
                return true;
            }
            case "Chart":
            {
                var answer = await PromptWindow.ShowAsync(this, "Insert Chart", "One category per line: name, then a value for each series.",
                    new[]
                    {
                        new PromptField("Chart type", "Column", Options: new[] { nameof(ChartKind.Column), nameof(ChartKind.Bar), nameof(ChartKind.Line), nameof(ChartKind.Pie) }),
                        new PromptField("Title", "Chart Title"),
                        new PromptField("Data", "Category, Series 1, Series 2\nQ1, 4.3, 2.4\nQ2, 2.5, 4.4\nQ3, 3.5, 1.8\nQ4, 4.5, 2.8", Multiline: true)
                    }, okText: "Insert");
                if (answer == null)
                {
                    return true;
                }
                // The chart-type options are built from ChartKind names, so the chosen text parses
                // back to the enum; a null result from ParseChart inserts nothing.
                var chart = ParseChart(Enum.Parse<ChartKind>(answer[0]), answer[1], answer[2]);
                if (chart == null)
                {
                    return true;
                }
                var element = new SlideChartElement { Chart = chart };
                // Charts take 62% of the slide in each direction, so they keep the slide's
                // proportions.
                element.Width = deck.SlideWidth * 0.62;
                element.Height = deck.SlideHeight * 0.62;
                element.Name = "Chart";
                (element.X, element.Y) = CenteredPosition(element.Width, element.Height);
                InsertSlideElement(element, "Chart added. Double-click it to change the data.");
                return true;
            }
            case "Bring to Front":
                // int.MaxValue and int.MinValue are passed for all the way to front or back, and 1
                // and -1 for a single step.
                ArrangeElement(int.MaxValue);
                return true;
            case "Send to Back":
                ArrangeElement(int.MinValue);
                return true;
            case "Bring Forward":
                ArrangeElement(1);
                return true;
            case "Send Backward":
                ArrangeElement(-1);
                return true;

            // ---- Design ----
            case "Themes":
                // Applying a theme records its name and overwrites every slide's background with
                // the theme's, replacing any per-slide background; the slide list is rebuilt to
                // show it.
                ShowSheetMenu(anchor, "Themes", PresentationThemes.All.Select(theme => (theme.Name, theme.Name, (Action)(() =>
                    ChangeDeck("Theme", () =>
                    {
                        deck.ThemeName = theme.Name;
                        foreach (var each in deck.Slides) each.Background = theme.Background;
                    }, theme.Name + " theme applied.", rebuildList: true)))));
                return true;
            case "Slide Size":
                // The tick marks the current size: a width more than 1.5 times the height counts
                // as widescreen (16:9 ≈ 1.78), anything else as standard (4:3 ≈ 1.33).
                ShowSheetMenu(anchor, "Slide Size", new[]
                {
                    (deck.SlideWidth > deck.SlideHeight * 1.5 ? "✓" : "▭", "Widescreen (16:9)", (Action)(() => ResizeSlides(PresentationDocument.WideWidth, PresentationDocument.WideHeight))),
                    (deck.SlideWidth <= deck.SlideHeight * 1.5 ? "✓" : "▢", "Standard (4:3)", (Action)(() => ResizeSlides(PresentationDocument.StandardWidth, PresentationDocument.StandardHeight)))
                });
                return true;
            case "Format Background":
                // Null from the palette means "Theme Background" and stores null; the slide is the
                // one current when the command ran.
                ShowSheetPalette(anchor, "Theme Background", hex => ChangeDeck("Background", () =>
                {
                    if (slide != null) slide.Background = hex;
                }, hex == null ? "Background set to the theme colour." : "Slide background changed."));
                return true;
            case "Apply Background To All":
                if (slide != null)
                {
                    // Copies the current slide's background, including a null theme background, to
                    // every slide.
                    ChangeDeck("Background", () => { foreach (var each in deck.Slides) each.Background = slide.Background; }, "Background applied to all slides.", rebuildList: true);
                }
                return true;

            // ---- Transitions ----
            case "Fade":
            // These names match TransitionEffect members, so Enum.Parse maps them; only "No
            // Transition" is mapped by hand.
            case "Push":
            case "Wipe":
            case "Zoom":
            case "Split":
            case "Cover":
            case "No Transition":
            {
                if (slide == null)
                {
                    return true;
                }
                var effect = name == "No Transition" ? TransitionEffect.None : Enum.Parse<TransitionEffect>(name);
                // The `with` copy changes the effect and keeps the slide's existing duration.
                ChangeDeck("Transition", () => { slide.Transition = slide.Transition with { Effect = effect }; }, effect == TransitionEffect.None ? "Transition removed." : name + " transition applied.");
                if (effect != TransitionEffect.None)
                {
                    // Only a real effect is previewed; removing a transition shows nothing.
                    PreviewTransition();
                }
                return true;
            }
            case "Transition Speed":
                // Each label is both the menu key and the text shown; the paired number is the
                // duration in seconds.
                ShowSheetMenu(anchor, "Duration", new[]
                {
                    ("Fast (0.5 s)", 0.5), ("Medium (0.75 s)", 0.75), ("Slow (1 s)", 1.0), ("Very slow (2 s)", 2.0)
                }.Select(pair => (pair.Item1, pair.Item1, (Action)(() =>
                    ChangeDeck("Transition", () => { if (slide != null) slide.Transition = slide.Transition with { DurationSeconds = pair.Item2 }; }, "Transition duration set."))))!);
                return true;
            case "Apply To All":
                if (slide != null)
                {
                    // The whole Transition value, effect and duration together, is assigned to
                    // every slide.
                    ChangeDeck("Transition", () => { foreach (var each in deck.Slides) each.Transition = slide.Transition; }, "Transition applied to all slides.");
                }
                return true;
            case "Preview Transition":
                PreviewTransition();
                return true;

            // ---- Animations ----
            case "Appear":
            case "Fly In":
            case "No Animation":
            case "Fade In":
            case "Grow In":
            case "Wipe In":
            {
                // Animating needs both a current slide and a selected element; otherwise only a
                // status hint is shown.
                if (slide == null || SlideEditorSurface.Selected is not { } element)
                {
                    Status("Select something on the slide to animate.", false);
                    return true;
                }
                // "Grow In" maps to Zoom, and "No Animation" falls through to None via the default
                // arm.
                var effect = name switch { "Appear" => AnimationEffect.Appear, "Fade In" => AnimationEffect.Fade, "Fly In" => AnimationEffect.FlyIn, "Grow In" => AnimationEffect.Zoom, "Wipe In" => AnimationEffect.Wipe, _ => AnimationEffect.None };
                ChangeDeck("Animation", () =>
                {
                    // A new animation takes the order NextAnimationOrder gives, then the slide's
                    // orders are compacted; None removes the animation.
                    element.Animation = effect == AnimationEffect.None ? null : new SlideAnimation(effect, NextAnimationOrder(slide));
                    RenumberAnimations(slide);
                }, effect == AnimationEffect.None ? "Animation removed." : name + " animation added. It plays on a click in the slide show.");
                SlideEditorSurface.Select(element);
                return true;
            }
            case "Move Later":
            case "Move Earlier":
            {
                if (slide == null)
                {
                    return true;
                }
                var element = SlideEditorSurface.Selected;
                if (element?.Animation is not { } animation)
                {
                    return true;
                }
                // Animated elements are sorted by order, and the selected one swaps orders with
                // its neighbour in that list.
                var ordered = slide.Elements.Where(item => item.Animation != null).OrderBy(item => item.Animation!.Order).ToList();
                var index = ordered.IndexOf(element);
                var swap = name == "Move Earlier" ? index - 1 : index + 1;
                // At either end of the list there is no neighbour, e.g. Move Earlier on the first
                // of three animations gives -1, so nothing changes.
                if (swap < 0 || swap >= ordered.Count)
                {
                    return true;
                }
                ChangeDeck("Animation Order", () =>
                {
                    var other = ordered[swap];
                    var otherOrder = other.Animation!.Order;
                    // The two orders are exchanged inside the undoable change, then renumbered so
                    // the orders stay 1, 2, 3, ….
                    other.Animation = other.Animation! with { Order = animation.Order };
                    element.Animation = animation with { Order = otherOrder };
                    RenumberAnimations(slide);
                }, "Animation order changed.");
                SlideEditorSurface.Select(element);
                return true;
            }
            case "Preview Animations":
                PreviewAnimations();
                return true;

            // ---- Slide Show ----
            case "From Beginning":
                // The show starts at slide 0 for "From Beginning" and at the current slide index
                // for "From Current Slide".
                await StartSlideShowAsync(0);
                return true;
            case "From Current Slide":
                await StartSlideShowAsync(_slideIndex);
                return true;

            // ---- View ----
            case "Notes":
                // Flips the notes panel's visibility.
                SlideNotesPanel.IsVisible = !SlideNotesPanel.IsVisible;
                return true;
            case "Zoom In":
                // Zoom steps by a factor of 1.15 and is capped at 3, e.g. 1 → 1.15 → 1.3225;
                // FitSlide then applies it.
                _slideZoom = Math.Min(3, _slideZoom * 1.15);
                FitSlide();
                return true;
            case "Zoom Out":
                // Zooming out divides by 1.15 and never goes below 0.3.
                _slideZoom = Math.Max(0.3, _slideZoom / 1.15);
                FitSlide();
                return true;
            case "Fit to Window":
                // Resets the zoom factor to 1 before refitting.
                _slideZoom = 1;
                FitSlide();
                return true;

            // ---- Find ----
            case "Find":
                ShowFindReplace(replace: false);
                return true;
            case "Replace":
                ShowFindReplace(replace: true);
                return true;
        }
        // Names not listed above return false, so the caller can handle them another way.
        return false;
    }

    /// <summary>Renumbers the slide's animations 1, 2, 3, … in their current order; elements that
    /// share an order keep sharing one.</summary>
    private static void RenumberAnimations(Slide slide)
    {
        // Elements are sorted and grouped by order, and each group gets the next number; GroupBy
        // keeps the sorted key order, so orders 2, 2, 5, 9 become 1, 1, 2, 3.
        var order = 1;
        foreach (var group in slide.Elements.Where(item => item.Animation != null).OrderBy(item => item.Animation!.Order).GroupBy(item => item.Animation!.Order))
        {
            foreach (var element in group)
            {
                element.Animation = element.Animation! with { Order = order };
            }
            order++;
        }
    }

    /// <summary>Inserts a picture from already-read bytes on the current slide.</summary>
    private void InsertPictureBytes(byte[] bytes, string description)
    {
        // Without a deck the picture is dropped.
        if (Deck is not { } deck)
        {
            return;
        }
        // The natural size is computed with 60% of the slide width passed as the limit; Math.Min
        // with the full width leaves that 60% unchanged for any positive width.
        var (width, height) = ImageFiles.NaturalSize(bytes, Math.Min(deck.SlideWidth * 0.6, deck.SlideWidth));
        // A picture taller than 70% of the slide is scaled down in both directions by the same
        // factor, e.g. a 500 × 800 picture on a slide 1000 high becomes 437.5 × 700.
        if (height > deck.SlideHeight * 0.7)
        {
            width *= deck.SlideHeight * 0.7 / height;
            height = deck.SlideHeight * 0.7;
        }
        // The content type is read from the bytes, and the description here comes from the file
        // name without its extension.
        var element = new SlidePictureElement { Data = bytes, ContentType = ImageFiles.ContentType(bytes), Description = description };
        element.Width = width;
        element.Height = height;
        element.Name = "Picture";
        (element.X, element.Y) = CenteredPosition(width, height);
        InsertSlideElement(element, "Picture added. Drag the corners to resize it.");
    }

    /// <summary>Resizes the whole deck (every text box, picture, table and chart scales with it).</summary>
    private void ResizeSlides(double width, double height)
    {
        // No deck, or a new size within half a unit of the current one, returns early, so choosing
        // the current size adds no undo step.
        if (Deck is not { } deck || (Math.Abs(deck.SlideWidth - width) < 0.5 && Math.Abs(deck.SlideHeight - height) < 0.5))
        {
            return;
        }
        ChangeDeck("Slide Size", () =>
        {
            // The scale factors are worked out from the old size, so they must be computed before
            // the new width and height are stored below; X and Y scale separately, so a change of
            // aspect ratio stretches elements, e.g. a width going from 1280 to 960 gives sx =
            // 0.75.
            var sx = width / deck.SlideWidth;
            var sy = height / deck.SlideHeight;
            foreach (var slide in deck.Slides)
            {
                foreach (var element in slide.Elements)
                {
                    element.X *= sx;
                    element.Width *= sx;
                    element.Y *= sy;
                    element.Height *= sy;
                }
            }
            // The new size is stored last, after every element has been scaled by the factors from
            // the old size.
            deck.SlideWidth = width;
            deck.SlideHeight = height;
        }, width > height * 1.5 ? "Slides are now widescreen (16:9)." : "Slides are now standard (4:3).", rebuildList: true);
    }
}
