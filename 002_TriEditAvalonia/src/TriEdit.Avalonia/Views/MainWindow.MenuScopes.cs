/*
 * Nested helper classes that give the window's menus, flyouts and slide ribbon the state their
 * callbacks need. Each object is filled through its public fields, and then one of its methods is
 * handed out as a Click handler, an Action or a format transform. The symbol and page-number menus
 * build buttons that insert text or rewrite the header and footer strings. The appearance menu
 * shares one list of refresh callbacks, which runs after every change, and it throttles hue-slider
 * changes through a timer. The slide ribbon classes create choice objects that return (icon,
 * label, action) tuples or write edited models back to the selected slide element. The fields must
 * be set before any method runs, and most methods dereference them without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.Media;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.Presentations;
using AvaloniaEdit;
using TriEdit.Avalonia.Appearance;
using Avalonia.Platform.Storage;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Shared state for the symbol picker: the panel to fill, the window that performs insertion,
    /// the target editor and the view model that receives status messages.
    /// </summary>
    private sealed class SymbolMenuScope
    {
        public StackPanel panel;

        public MainWindow owner;

        public object editor;

        public MainWindowViewModel viewModel;

        /// <summary>
        /// Adds a title and then a wrapping grid of 36x36 buttons, one for each space-separated
        /// token in characters. RemoveEmptyEntries means repeated spaces never produce blank
        /// buttons, so "α  β" yields exactly two buttons.
        /// </summary>
        internal void AddSymbolGroup(string title, string characters, double fontSize)
        {
            panel.Children.Add(owner.CreateMenuTitle(title));
            WrapPanel group = new WrapPanel();
            string[] symbols = characters.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < symbols.Length; ++index)
            {
                // Declared inside the loop so each click lambda captures its own symbol rather
                // than one shared variable.
                string character = symbols[index];
                Button item = new Button()
                {
                    Width = 36.0,
                    Height = 36.0,
                    Margin = new Thickness(0.0, 0.0, 4.0, 4.0),
                    Padding = new Thickness(0.0),
                    FontSize = fontSize,
                    Background = Brushes.Transparent,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Content = character
                };
                Themed(item, TemplatedControl.ForegroundProperty, "TriEditMenuText");
                Themed(item, TemplatedControl.BorderBrushProperty, "TriEditMenuOptionBorder");
                // The tooltip shows the code point of the token's first character, combining a
                // surrogate pair if present, as at least four uppercase hex digits; "α" shows
                // U+03B1.
                ToolTip.SetTip(item, $"U+{char.ConvertToUtf32(character, 0):X4}");
                item.Click += (_, _) => owner.InsertToolText(character, editor, viewModel, "Inserted " + character);
                group.Children.Add(item);
            }
            panel.Children.Add(group);
        }
    }

    /// <summary>
    /// Pairs one symbol with its menu. OnSymbolClick performs the same insertion as the lambda
    /// built in AddSymbolGroup.
    /// </summary>
    private sealed class SymbolButtonScope
    {
        public string character;

        public SymbolMenuScope menu;

        internal void OnSymbolClick(object sender, RoutedEventArgs e)
        {
            menu.owner.InsertToolText(this.character, menu.editor, menu.viewModel, "Inserted " + this.character);
        }
    }

    /// <summary>
    /// Shared state for the page-number flyout; the option methods rewrite the view model's header
    /// and footer strings, which use {PAGE} and {NUMPAGES} field placeholders.
    /// </summary>
    private sealed class PageNumberMenuScope
    {
        public StackPanel panel;

        public MainWindow owner;

        public Flyout flyout;

        public MainWindowViewModel viewModel;

        /// <summary>
        /// Wraps the option's action so that it runs first, then the flyout closes and the success
        /// status is shown.
        /// </summary>
        internal void AddPageNumberOption(string label, Action action)
        {
            panel.Children.Add(owner.CreateMenuButton("#", label, () =>
            {
                action();
                flyout.Hide();
                viewModel.SetRibbonStatus("Page numbers updated.", true);
            }));
        }

        internal void SetFooterPageNumber()
        {
            // Replaces the whole footer, so any existing footer text is discarded.
            viewModel.DocumentFooter = "{PAGE}";
        }

        internal void SetFooterPageOfPages()
        {
            viewModel.DocumentFooter = "Page {PAGE} of {NUMPAGES}";
        }

        internal void AppendHeaderPageNumber()
        {
            // Unlike the footer options, this appends to the existing header through AppendField
            // instead of replacing it.
            viewModel.DocumentHeader = MainWindow.AppendField(viewModel.DocumentHeader, "{PAGE}");
        }

        /// <summary>
        /// Strips fields from both header and footer. This method hides the flyout and sets its own
        /// status message itself.
        /// </summary>
        internal void RemovePageNumbers()
        {
            viewModel.DocumentHeader = MainWindow.RemoveFields(viewModel.DocumentHeader);
            viewModel.DocumentFooter = MainWindow.RemoveFields(viewModel.DocumentFooter);
            flyout.Hide();
            viewModel.SetRibbonStatus("Page numbers removed.", true);
        }
    }

    /// <summary>
    /// Runs one page-number option with the same order as the AddPageNumberOption lambda: action,
    /// then hide the flyout, then report status.
    /// </summary>
    private sealed class PageNumberOptionScope
    {
        public Action action;

        public PageNumberMenuScope menu;

        internal void Run()
        {
            this.action();
            this.menu.flyout.Hide();
            menu.viewModel.SetRibbonStatus("Page numbers updated.", true);
        }
    }

    /// <summary>
    /// State shared by every control in the appearance flyout. Each chip, check mark and title
    /// registers a callback in refreshers, so one Refresh call brings them all in line with the
    /// view model.
    /// </summary>
    private sealed class AppearanceMenuScope
    {
        public List<Action<bool>> refreshers;

        public MainWindowViewModel viewModel;

        public TextBlock colorTitle;

        public DispatcherTimer hueTimer;

        /// <summary>
        /// Latest hue from the slider that has not been applied yet; null means nothing is waiting.
        /// </summary>
        public double? pendingHue;

        /// <summary>
        /// True while code writes the slider value, so OnHueChanged ignores that programmatic
        /// change.
        /// </summary>
        public bool settingSlider;

        public Slider hue;

        public Flyout flyout;

        public MainWindow owner;

        public TextBlock patternTitle;

        /// <summary>
        /// Calls every refresher in registration order. fromSlider is true only for hue-slider
        /// changes, which lets RefreshHueSlider skip the slider the user is dragging.
        /// </summary>
        internal void Refresh(bool fromSlider = false)
        {
            foreach (Action<bool> refresher in this.refreshers)
                refresher(fromSlider);
        }

        internal void RefreshColorTitle(bool fromSlider)
        {
            // Only the "Custom" colour name shows its hex value; named presets show just the name.
            this.colorTitle.Text = this.viewModel.InterfaceColorName == "Custom" ? $"Colour: custom ({InterfaceColors.ToHex(this.viewModel.InterfaceAccent)})" : $"Colour: {this.viewModel.InterfaceColorName}";
        }

        /// <summary>
        /// One-shot tick: the timer stops first, then the pending hue is applied once and cleared.
        /// The refresh passes true so the slider is left where the user put it.
        /// </summary>
        internal void OnHueTimerTick(object sender, EventArgs e)
        {
            this.hueTimer.Stop();
            double? newHue = pendingHue;
            if (!newHue.HasValue)
                return;
            pendingHue = null;
            viewModel.SetInterfaceColor(InterfaceColors.FromHue(newHue.Value));
            this.Refresh(true);
        }

        /// <summary>
        /// Throttles slider drags. Each change overwrites pendingHue, but the timer starts only if
        /// it is idle, so values 10, 20 and 30 arriving within one interval give a single
        /// SetInterfaceColor call with hue 30.
        /// </summary>
        internal void OnHueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (this.settingSlider)
                return;
            pendingHue = e.NewValue;
            if (this.hueTimer.IsEnabled)
                return;
            this.hueTimer.Start();
        }

        /// <summary>
        /// Stops the timer without applying or clearing pendingHue.
        /// </summary>
        internal void StopHueTimer(object sender, EventArgs e)
        {
            hueTimer.Stop();
        }

        /// <summary>
        /// Skipped for slider-driven refreshes so the thumb is not pulled back under the user.
        /// Otherwise the slider is set from the accent's hue inside the settingSlider guard, so the
        /// write does not queue another colour change.
        /// </summary>
        internal void RefreshHueSlider(bool fromSlider)
        {
            if (fromSlider)
                return;
            this.settingSlider = true;
            this.hue.Value = InterfaceColors.HueOf(this.viewModel.InterfaceAccent);
            this.settingSlider = false;
        }

        /// <summary>
        /// Hides the flyout before awaiting the prompt. A null answer means the prompt was
        /// dismissed and nothing changes.
        /// </summary>
        internal async void PromptCustomColor()
        {
            this.flyout.Hide();
            string answer = await PromptWindow.AskAsync(owner, "Interface Colour", "Colour as #RRGGBB", InterfaceColors.ToHex(viewModel.InterfaceAccent), false);
            if (answer == null)
                return;
            Color result;
            // Accepts only text that parses as a colour and starts with '#', so a colour name that
            // Color.TryParse understands is still rejected with the status hint.
            if (Color.TryParse(answer.Trim(), out result) && answer.Trim().StartsWith('#'))
                this.viewModel.SetInterfaceColor(result);
            else
                this.viewModel.SetRibbonStatus("That is not a colour like #2F5496.", false);
        }

        internal void RefreshPatternTitle(bool fromSlider)
        {
            patternTitle.Text = "Pattern: " + InterfacePatterns.NameOf(viewModel.InterfacePattern);
        }

        /// <summary>
        /// Restores dark mode, the teal accent and no pattern, then refreshes once after all three
        /// changes.
        /// </summary>
        internal void ResetAppearance()
        {
            this.viewModel.SetAppearanceMode(AppearanceMode.Dark);
            this.viewModel.SetInterfaceColor(InterfaceColors.Teal.Accent);
            this.viewModel.SetInterfacePattern(InterfacePattern.None);
            this.Refresh();
        }
    }

    /// <summary>
    /// One appearance-mode choice. Apply sets the mode and then refreshes every registered control.
    /// </summary>
    private sealed class AppearanceModeScope
    {
        public AppearanceMode mode;

        public string label;

        public AppearanceMenuScope menu;

        internal void Apply()
        {
            this.menu.viewModel.SetAppearanceMode(this.mode);
            this.menu.Refresh();
        }
    }

    /// <summary>
    /// Marks its chip with a check prefix while the view model's mode equals this choice's mode.
    /// </summary>
    private sealed class AppearanceModeChipScope
    {
        public Button chip;

        public AppearanceModeScope modeChoice;

        internal void RefreshChip(bool fromSlider)
        {
            chip.Content = modeChoice.menu.viewModel.AppearanceMode == modeChoice.mode ? "✓ " + modeChoice.label : modeChoice.label;
        }
    }

    private sealed class ColorPresetScope
    {
        public InterfaceColor preset;

        public AppearanceMenuScope menu;

        internal void Apply()
        {
            this.menu.viewModel.SetInterfaceColor(this.preset.Accent);
            this.menu.Refresh();
        }
    }

    /// <summary>
    /// Shows the preset's check mark only when the current colour name equals the preset name, so a
    /// custom colour checks no preset.
    /// </summary>
    private sealed class ColorPresetCheckScope
    {
        public TextBlock check;

        public ColorPresetScope presetChoice;

        internal void RefreshCheck(bool fromSlider)
        {
            this.check.IsVisible = this.presetChoice.menu.viewModel.InterfaceColorName == this.presetChoice.preset.Name;
        }
    }

    private sealed class PatternScope
    {
        public InterfacePattern pattern;

        public AppearanceMenuScope menu;

        internal void Apply()
        {
            this.menu.viewModel.SetInterfacePattern(this.pattern);
            this.menu.Refresh();
        }
    }

    /// <summary>
    /// Adapts a plain Action to the RoutedEventArgs click-handler signature.
    /// </summary>
    private sealed class ClickActionScope
    {
        public Action action;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.action();
        }
    }

    /// <summary>
    /// Half-open range test on the first tuple item: with start 10 and end 20, 10 is inside and 20
    /// is not.
    /// </summary>
    private sealed class FootnoteRangeScope
    {
        public int start;

        public int end;

        internal bool IsInRange((int, FootnoteObject) item)
        {
            return item.Item1 >= this.start && item.Item1 < this.end;
        }
    }

    /// <summary>
    /// Calls EnsureDocumentCaretVisible again with the attempt count raised by one, so each retry
    /// carries a larger attempt number.
    /// </summary>
    private sealed class CaretRetryScope
    {
        public MainWindow owner;

        public int attempt;

        internal void Retry()
        {
            owner.EnsureDocumentCaretVisible(this.attempt + 1);
        }
    }

    /// <summary>
    /// Carries the centimetre flag so FormatMargin converts points in the chosen unit, plus an
    /// action for a click handler.
    /// </summary>
    private sealed class PageSetupScope
    {
        public bool centimetres;

        public Action action;

        internal string FormatMargin(double points)
        {
            return PageSetupWindow.FormatMargin(points, this.centimetres);
        }

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.action();
        }
    }

    /// <summary>
    /// Thumbnail row handler that selects its slide when clicked.
    /// </summary>
    private sealed class SlideThumbnailScope
    {
        public StackPanel row;

        public int slideIndex;

        public MainWindow owner;

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only left or right presses navigate; other buttons are ignored. Focus then moves to
            // the thumbnail scroller, so keyboard input goes to the list.
            PointerPointProperties properties = e.GetCurrentPoint(row).Properties;
            if (!properties.IsLeftButtonPressed && !properties.IsRightButtonPressed)
                return;
            owner.GoToSlide(this.slideIndex);
            owner.SlideThumbnailsScroller.Focus(NavigationMethod.Unspecified);
        }
    }

    /// <summary>
    /// Deferred add of one element to a slide's element list.
    /// </summary>
    private sealed class AddElementScope
    {
        public Slide slide;

        public SlideElement element;

        internal void Add()
        {
            this.slide.Elements.Add(this.element);
        }
    }

    /// <summary>
    /// Keeps the floating slide text editor aligned with its element.
    /// </summary>
    private sealed class SlideEditorScope
    {
        public TextEditor editor;

        public MainWindow owner;

        /// <summary>
        /// Redraws the text view, then posts PositionSlideEditor at Background priority so it runs
        /// after the current layout work. QueueReposition defers the same way, while Reposition
        /// runs at once.
        /// </summary>
        internal void OnRichTextChanged(object sender, RichTextChangedEventArgs e)
        {
            editor.TextArea.TextView.Redraw();
            Dispatcher.UIThread.Post(owner.PositionSlideEditor, DispatcherPriority.Background);
        }

        internal void QueueReposition(object sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(owner.PositionSlideEditor, DispatcherPriority.Background);
        }

        internal void Reposition(object sender, EventArgs e)
        {
            owner.PositionSlideEditor();
        }
    }

    /// <summary>
    /// The currently selected element of each kind. The edit scopes below read one of these fields
    /// and assume it has been set.
    /// </summary>
    private sealed class SlideSelectionScope
    {
        public SlideTableElement table;

        public SlideChartElement chart;

        public SlideShapeElement shape;

        public SlidePictureElement picture;
    }

    /// <summary>
    /// Replaces the selected table's model wholesale with the edited one; the chart, shape and
    /// picture scopes follow the same pattern.
    /// </summary>
    private sealed class TableEditScope
    {
        public TableModel model;

        public SlideSelectionScope selection;

        internal void Apply()
        {
            this.selection.table.Table = this.model;
        }
    }

    private sealed class ChartEditScope
    {
        public ChartModel model;

        public SlideSelectionScope selection;

        internal void Apply()
        {
            this.selection.chart.Chart = this.model;
        }
    }

    private sealed class ShapeEditScope
    {
        public ShapeModel edited;

        public MainWindow.SlideSelectionScope selection;

        internal void Apply()
        {
            selection.shape.Shape = this.edited;
        }
    }

    private sealed class PictureDescriptionScope
    {
        public string value;

        public MainWindow.SlideSelectionScope selection;

        internal void Apply()
        {
            this.selection.picture.Description = this.value;
        }
    }

    /// <summary>
    /// Starts in-place editing of a slide text element after the editor has been created.
    /// </summary>
    private sealed class SlideEditStartScope
    {
        public MainWindow owner;

        public SlideTextElement element;

        public TextEditor editor;

        public SlideEditRequest request;

        internal void Begin()
        {
            // Does nothing if editing has moved to another element by the time this runs.
            if (owner._slideEditing != element)
                return;
            // Positioning comes first so that Canvas.GetLeft and GetTop give the editor's current
            // place before the click point is converted.
            owner.PositionSlideEditor();
            int documentLength = this.editor.Document.TextLength;
            if (request.Point != null)
            {
                Point point = request.Point.Value;
                // Converts the click point into editor-local coordinates: a point at (300, 200)
                // with the editor at (100, 50) becomes (200, 150).
                Point pointer = new Point(point.X - Canvas.GetLeft(editor), point.Y - Canvas.GetTop(editor));
                TextViewPosition? positionFromPoint = this.editor.GetPositionFromPoint(pointer);
                // When no text lies under the point, the caret goes to the end of the document.
                this.editor.CaretOffset = positionFromPoint.HasValue ? this.editor.Document.GetOffset(positionFromPoint.GetValueOrDefault().Location) : documentLength;
            }
            else
                this.editor.CaretOffset = documentLength;
            // Text carried by the request, if any, is inserted at the chosen caret position.
            if (request.Text != null)
                this.editor.Document.Insert(this.editor.CaretOffset, this.request.Text);
            this.editor.TextArea.Focus();
        }
    }

    /// <summary>
    /// Indents or, when shift is true, outdents a list paragraph.
    /// </summary>
    private sealed class ListIndentScope
    {
        public bool shift;

        internal ParagraphFormat Indent(ParagraphFormat format)
        {
            // The level stays within 0 to 8, so outdenting level 0 keeps 0 and indenting 8 keeps
            // 8. A non-list paragraph becomes bulleted even when outdented.
            return format with {
                ListLevel = Math.Clamp(format.ListLevel + (this.shift ? -1 : 1), 0, 8),
                List = format.List == TriEdit.Core.Documents.ListKind.None ? TriEdit.Core.Documents.ListKind.Bulleted : format.List
            };
        }
    }

    /// <summary>
    /// Holds a character-format change for text elements and a separate change for shape elements.
    /// </summary>
    private sealed class SlideTextFormatScope
    {
        public Func<CharacterFormat, CharacterFormat> change;

        public Func<ShapeModel, ShapeModel> shapeChange;

        public SlideTextElement text;

        public SlideShapeElement shape;

        /// <summary>
        /// Replaces each TextRun with a copy carrying the changed format; inlines that are not
        /// TextRuns are left as they are.
        /// </summary>
        internal void ApplyToText()
        {
            foreach (RichParagraph paragraph in this.text.Paragraphs)
            {
                for (int index = 0; index < paragraph.Inlines.Count; ++index)
                {
                    if (paragraph.Inlines[index] is TextRun textRun)
                        paragraph.Inlines[index] = textRun with {
                            Format = this.change(textRun.Format)
                        };
                }
            }
        }

        internal void ApplyToShape()
        {
            shape.Shape = this.shapeChange(this.shape.Shape);
        }
    }

    private sealed class SlideParagraphFormatScope
    {
        public SlideTextElement text;

        public Func<ParagraphFormat, ParagraphFormat> change;

        internal void Apply()
        {
            foreach (RichParagraph paragraph in this.text.Paragraphs)
                paragraph.Format = this.change(paragraph.Format);
        }
    }

    /// <summary>
    /// Steps a font size up or down through NextSize.
    /// </summary>
    private sealed class FontSizeStepScope
    {
        public CharacterFormat defaults;

        public double factor;

        internal CharacterFormat Step(CharacterFormat format)
        {
            // The size comes from the run first, then from the defaults, then 18. Only the
            // direction of factor matters: above 1 steps up, and anything else steps down.
            double fontSize = format.FontSize ?? defaults.FontSize ?? 18.0;
            double size = factor > 1.0 ? NextSize(fontSize, true) : NextSize(fontSize, false);
            return format with {
                FontSize = size
            };
        }
    }

    /// <summary>
    /// Shared state behind the slide ribbon menus. The *Item methods create a choice object and
    /// return (icon, label, action) tuples for menu entries.
    /// </summary>
    private sealed class SlideRibbonScope
    {
        public Slide slide;

        public MainWindow owner;

        public PresentationDocument deck;

        public Action<Slide> copyBackground;

        public Action<Slide> copyTransition;

        /// <summary>
        /// The current layout is marked with a check mark. With no slide, slide?.Layout is null and
        /// no entry is checked.
        /// </summary>
        internal (string, string, Action) LayoutItem(string layout)
        {
            LayoutChoiceScope choice = new LayoutChoiceScope();
            choice.ribbon = this;
            choice.layout = layout;
            return (slide?.Layout == choice.layout ? "✓" : LayoutIcon(layout), layout, choice.Apply);
        }

        internal void ApplyFontColor(string color)
        {
            // For shapes, a null colour falls back to white text instead of clearing the colour.
            owner.FormatSlideText("Font Color", format => format with {
                Color = color
            }, shape => shape with {
                TextColor = color ?? "#FFFFFF"
            });
        }

        internal void ApplyHighlight(string color)
        {
            owner.FormatSlideText("Highlight", format => format with {
                Highlight = color
            }, null);
        }

        internal (string, string, Action) LineSpacingItem(double value)
        {
            LineSpacingScope choice = new LineSpacingScope();
            choice.ribbon = this;
            choice.value = value;
            // The label shows at least one decimal place in the current culture: 1 shows as "1.0"
            // and 1.15 as "1.15".
            return ("↕", choice.value.ToString("0.0#", CultureInfo.CurrentCulture), choice.Apply);
        }

        internal (string, string, Action) ShapeItem((string, string, ShapeKind) item)
        {
            ShapeChoiceScope choice = new ShapeChoiceScope();
            choice.ribbon = this;
            choice.item = item;
            return (choice.item.Item1, choice.item.Item2, choice.Insert);
        }

        internal (string, string, Action) ThemeItem(PresentationTheme theme)
        {
            ThemeChoiceScope choice = new ThemeChoiceScope();
            choice.ribbon = this;
            choice.theme = theme;
            return (deck.ThemeName == choice.theme.Name ? "✓" : "◐", choice.theme.Name + "  (" + choice.theme.HeadingFont + ")", choice.Apply);
        }

        internal void UseWideSlides()
        {
            // 960x540 gives a 16:9 slide; UseStandardSlides' 720x540 gives 4:3.
            this.owner.ResizeSlides(960.0, 540.0);
        }

        internal void UseStandardSlides()
        {
            this.owner.ResizeSlides(720.0, 540.0);
        }

        internal void ApplyBackground(string color)
        {
            // Does nothing without a slide. A null colour clears the slide background, and the
            // status message calls this restoring the theme background.
            if (this.slide != null)
                owner.ChangeDeck("Background", () => slide.Background = color, color == null ? "Theme background restored." : "Background colour applied.", false);
        }

        internal void ApplyBackgroundToAll()
        {
            // The CopyBackground delegate is created once and cached. Every slide, including the
            // current one, gets the current slide's background, so slide must be set.
            this.deck.Slides.ForEach(this.copyBackground ?? (copyBackground = CopyBackground));
        }

        internal void CopyBackground(Slide item)
        {
            item.Background = this.slide.Background;
        }

        internal (string, string, Action) DurationItem((string, double) item)
        {
            // The lambda checks for a null slide before it replaces only the duration in the
            // transition record.
            return ("◷", item.Item1, () => owner.ChangeDeck("Transition", () => { if (slide != null) slide.Transition = slide.Transition with { DurationSeconds = item.Item2 }; }, "Transition duration set."));
        }

        internal void ApplyTransitionToAll()
        {
            this.deck.Slides.ForEach(this.copyTransition ?? (copyTransition = CopyTransition));
        }

        internal void CopyTransition(Slide item)
        {
            item.Transition = this.slide.Transition;
        }
    }

    /// <summary>
    /// Applies one layout through the window's ChangeLayout.
    /// </summary>
    private sealed class LayoutChoiceScope
    {
        public string layout;

        public SlideRibbonScope ribbon;

        internal void Apply()
        {
            this.ribbon.owner.ChangeLayout(this.layout);
        }
    }

    /// <summary>
    /// Sets or clears one element's entrance animation.
    /// </summary>
    private sealed class AnimationChoiceScope
    {
        public AnimationEffect effect;

        public SlideElement element;

        public SlideRibbonScope ribbon;

        internal void Apply()
        {
            // Removing an animation renumbers the rest of the slide's animations.
            if (this.effect == AnimationEffect.None)
            {
                element.Animation = null;
                MainWindow.RenumberAnimations(this.ribbon.slide);
            }
            else
            {
                SlideAnimation animation = element.Animation;
                int order;
                // An element that is already animated keeps its place in the order. Otherwise it
                // goes after the highest order, and DefaultIfEmpty makes that 1 when nothing is
                // animated: orders 1 and 3 give 4. New animations get a duration of 0.5.
                if (animation != null)
                {
                    order = animation.Order;
                }
                else
                {
                    IEnumerable<SlideElement> elements = ribbon.slide.Elements.Where(item => item.Animation != null);
                    Func<SlideElement, int> selector = item => item.Animation.Order;
                    order = elements.Select(selector).DefaultIfEmpty().Max() + 1;
                }
                this.element.Animation = new SlideAnimation(this.effect, order, 0.5);
            }
        }
    }

    /// <summary>
    /// Exchanges animation order between element and ordered[swap]. The other element's order is
    /// read before it is overwritten, and animation should be the element's current animation.
    /// </summary>
    private sealed class AnimationSwapScope
    {
        public List<SlideElement> ordered;

        public int swap;

        public SlideAnimation animation;

        public SlideElement element;

        internal void Swap()
        {
            SlideElement slideElement = this.ordered[this.swap];
            int order = slideElement.Animation.Order;
            slideElement.Animation = slideElement.Animation with {
                Order = this.animation.Order
            };
            this.element.Animation = this.animation with {
                Order = order
            };
        }
    }

    /// <summary>
    /// Same transforms as the ApplyFontColor lambdas, including the white fallback for shape text.
    /// </summary>
    private sealed class FontColorScope
    {
        public string color;

        internal CharacterFormat ApplyToFormat(CharacterFormat format)
        {
            return format with {
                Color = color
            };
        }

        internal ShapeModel ApplyToShape(ShapeModel shape)
        {
            return shape with {
                TextColor = color ?? "#FFFFFF"
            };
        }
    }

    private sealed class HighlightScope
    {
        public string color;

        internal CharacterFormat Apply(CharacterFormat format)
        {
            return format with {
                Highlight = color
            };
        }
    }

    /// <summary>
    /// Applies one line-spacing value to slide paragraphs. The WithSpacing delegate is created on
    /// first use and cached.
    /// </summary>
    private sealed class LineSpacingScope
    {
        public double value;

        public SlideRibbonScope ribbon;

        public Func<ParagraphFormat, ParagraphFormat> spacingChange;

        internal void Apply()
        {
            ribbon.owner.FormatSlideParagraphs("Line Spacing", spacingChange ?? (spacingChange = WithSpacing));
        }

        internal ParagraphFormat WithSpacing(ParagraphFormat format)
        {
            return format with {
                LineSpacing = value
            };
        }
    }

    /// <summary>
    /// Inserts a new themed shape, centred on the slide.
    /// </summary>
    private sealed class ShapeChoiceScope
    {
        public (string, string, ShapeKind) item;

        public SlideRibbonScope ribbon;

        internal void Insert()
        {
            // Lines are 240x2, ellipses and triangles are 200x160, and every other shape is
            // 200x120.
            double width = this.item.Item3 == ShapeKind.Line ? 240.0 : 200.0;
            double height = this.item.Item3 == ShapeKind.Line ? 2.0 : (this.item.Item3 == ShapeKind.Ellipse || this.item.Item3 == ShapeKind.Triangle ? 160.0 : 120.0);
            SlideShapeElement shape = new SlideShapeElement() {
                Shape = new ShapeModel(this.item.Item3, width, height) {
                    Fill = this.ribbon.deck.Theme.Accent,
                    Stroke = this.ribbon.deck.Theme.Accent
                }
            };
            // The element's size mirrors the model's size so both start the same.
            shape.Width = width;
            shape.Height = height;
            shape.Name = item.Item2;
            (double x, double y) = ribbon.owner.CenteredPosition(width, height);
            shape.X = x;
            shape.Y = y;
            ribbon.owner.InsertSlideElement(shape, item.Item2 + " added. Double-click it to add text.", false);
        }
    }

    /// <summary>
    /// Applies a theme by name through ChangeDeck, which receives true as its last argument, unlike
    /// the background change.
    /// </summary>
    private sealed class ThemeChoiceScope
    {
        public PresentationTheme theme;

        public SlideRibbonScope ribbon;

        public Action themeChange;

        internal void Apply()
        {
            this.ribbon.owner.ChangeDeck("Theme", this.themeChange ?? (themeChange = SetTheme), this.theme.Name + " theme applied.", true);
        }

        internal void SetTheme()
        {
            this.ribbon.deck.ThemeName = this.theme.Name;
        }
    }

    /// <summary>
    /// Sets the current slide's background directly, without going through ChangeDeck.
    /// </summary>
    private sealed class BackgroundChoiceScope
    {
        public string color;

        public SlideRibbonScope ribbon;

        internal void Apply()
        {
            this.ribbon.slide.Background = this.color;
        }
    }

    /// <summary>
    /// Sets a new transition effect, keeping the current duration if it is positive and otherwise
    /// using 0.7 seconds; a duration of 0 becomes 0.7.
    /// </summary>
    private sealed class TransitionChoiceScope
    {
        public TransitionEffect effect;

        public SlideRibbonScope ribbon;

        internal void Apply()
        {
            Slide slide = this.ribbon.slide;
            double duration = ribbon.slide.Transition.DurationSeconds;
            double durationSeconds = duration > 0.0 ? duration : 0.7;
            SlideTransition slideTransition = new SlideTransition(effect, durationSeconds);
            slide.Transition = slideTransition;
        }
    }
}
