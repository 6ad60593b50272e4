/*
 * Builds the page-setup flyouts for margins, orientation and paper size, opens the header or
 * footer designer when a page margin is clicked, and drives the slide editor. Each menu builder
 * fills a panel with rows whose actions call a view-model setter and hide the flyout, then hands
 * both to ShowPageSetupFlyout. For slides, the deck is read from the view model, and the window
 * keeps the selected index, undo and redo stacks and inline-edit state. ShowPresentation rebuilds
 * the thumbnails and shows the current slide, which in turn refits the zoom, highlights the
 * thumbnail and updates the status text.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// The page size is worked out once from paper size and orientation, so every margin preview is
    /// drawn with the same proportions.
    /// </summary>
    private void ShowMarginsMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(300);
        panel.Spacing = 2;
        panel.Children.Add(CreateMenuTitle("Margins"));
        var current = viewModel.DocumentMargins;
        var page = PageSetupWindow.PageSizeInPoints(viewModel.PaperSize, viewModel.IsLandscape);
        var centimetres = PageSetupWindow.PrefersCentimetres(viewModel.PaperSize);
        // A "Custom" row appears only when the current margins match no preset; it is shown
        // checked and only closes the flyout.
        if (PageMargins.PresetName(current) is null)
            panel.Children.Add(CreateMarginsRow("Custom", current, page, centimetres, true, () => flyout.Hide()));
        foreach (var (label, margins) in PageMargins.Presets)
        {
            // Each preset row is checked when it matches the current margins, and its click
            // applies that preset under its own label.
            panel.Children.Add(CreateMarginsRow(label, margins, page, centimetres, margins.Matches(current), () =>
            {
                viewModel.SetPageMargins(label, margins);
                flyout.Hide();
            }));
        }
        panel.Children.Add(CreateMenuSeparator());
        // The flyout is hidden before the dialog is awaited, so it is not left open behind the
        // page-setup window.
        panel.Children.Add(CreateMenuButton("Margins", "Custom Margins…", async () =>
        {
            flyout.Hide();
            await ShowPageSetupWindowAsync(viewModel);
        }));
        ShowPageSetupFlyout(flyout, panel, anchor);
    }

    private async Task ShowPageSetupWindowAsync(MainWindowViewModel viewModel)
    {
        // A null result (the dialog was dismissed) leaves everything unchanged.
        if (await PageSetupWindow.ShowAsync(this, viewModel.DocumentMargins, viewModel.IsLandscape, viewModel.PaperSize) is not { } result) return;
        var (margins, landscape) = result;
        // Orientation and margins are applied separately and only when they differ, so an
        // unchanged value triggers no setter call; margins that match no preset are stored under
        // the name "custom".
        if (landscape != viewModel.IsLandscape)
            viewModel.SetOrientation(landscape);
        if (!margins.Matches(viewModel.DocumentMargins))
            viewModel.SetPageMargins(PageMargins.PresetName(margins) ?? "custom", margins);
    }

    private Button CreateMarginsRow(string label, PageMargins margins, Size page, bool centimetres, bool isChecked, Action action)
    {
        string Format(double value) => PageSetupWindow.FormatMargin(value, centimetres);

        // Landscape is taken from the page size itself, so a page wider than tall gets a 46 by 36
        // preview and a taller page a 36 by 46 one.
        var landscape = page.Width > page.Height;
        var preview = new MarginPreview
        {
            Margins = margins,
            PageSize = page,
            Width = landscape ? 46 : 36,
            Height = landscape ? 36 : 46,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var title = Themed(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "TriEditMenuText");
        var values = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 14 };
        // The four values form a two-by-two grid: Top and Bottom on the first row, Left and Right
        // on the second.
        foreach (var (caption, row, column) in new[]
                 {
                     ("Top: " + Format(margins.Top), 0, 0),
                     ("Bottom: " + Format(margins.Bottom), 0, 1),
                     ("Left: " + Format(margins.Left), 1, 0),
                     ("Right: " + Format(margins.Right), 1, 1)
                 })
        {
            var note = CreateMenuNote(caption);
            note.TextWrapping = TextWrapping.NoWrap;
            Grid.SetRow(note, row);
            Grid.SetColumn(note, column);
            values.Children.Add(note);
        }
        var details = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(title);
        details.Children.Add(values);
        Grid.SetColumn(details, 1);
        // Columns hold the 54-wide preview, the label and values, and an optional check mark.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("54,*,Auto") };
        content.Children.Add(preview);
        content.Children.Add(details);
        if (isChecked)
        {
            var check = Themed(new RibbonIcon { Key = "Check", Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0) }, RibbonIcon.ForegroundProperty, "TriEditMenuIcon");
            Grid.SetColumn(check, 2);
            content.Children.Add(check);
        }
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content,
            Tag = label
        };
        // The tooltip repeats all four margins with the same unit formatting as the row.
        ToolTip.SetTip(button, $"{label}: top {Format(margins.Top)}, bottom {Format(margins.Bottom)}, left {Format(margins.Left)}, right {Format(margins.Right)}");
        button.Click += (_, _) => action();
        return button;
    }

    private void ShowOrientationMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(220);
        panel.Children.Add(CreateMenuTitle("Orientation"));
        // The check mark goes on whichever of the two entries equals the current IsLandscape
        // value.
        foreach (var (label, landscape) in new[] { ("Portrait", false), ("Landscape", true) })
        {
            panel.Children.Add(CreateMenuButton(viewModel.IsLandscape == landscape ? "✓" : string.Empty, label, () =>
            {
                viewModel.SetOrientation(landscape);
                flyout.Hide();
            }));
        }
        ShowPageSetupFlyout(flyout, panel, anchor);
    }

    private void ShowPaperSizeMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(250);
        panel.Children.Add(CreateMenuTitle("Size"));
        // Every DocumentPaperSize value gets a row, labelled by DocumentPageSetup.GetLabel.
        foreach (var size in Enum.GetValues<DocumentPaperSize>())
        {
            panel.Children.Add(CreateMenuButton(viewModel.PaperSize == size ? "✓" : string.Empty, DocumentPageSetup.GetLabel(size), () =>
            {
                viewModel.SetPaperSize(size);
                flyout.Hide();
            }));
        }
        ShowPageSetupFlyout(flyout, panel, anchor);
    }

    private void ShowPageSetupFlyout(Flyout flyout, StackPanel panel, Control? anchor)
    {
        flyout.Content = CreateMenuContainer(panel);
        // The flyout is recorded as LastMenuFlyout even when there is no anchor, in which case it
        // is not shown.
        LastMenuFlyout = flyout;
        if (anchor is not null)
            flyout.ShowAt(anchor);
    }

    private void TryOpenHeaderFooterDesignerFromPage(PointerPressedEventArgs e)
    {
        // Pointer presses count only on a double click, while the Tapped overload below accepts a
        // single tap; both measure Y against DocumentPageBorder.
        if (e.ClickCount == 2 && TryOpenHeaderFooterDesignerAt(e.GetPosition(DocumentPageBorder).Y))
            e.Handled = true;
    }

    private void TryOpenHeaderFooterDesignerFromPage(TappedEventArgs e)
    {
        if (TryOpenHeaderFooterDesignerAt(e.GetPosition(DocumentPageBorder).Y))
            e.Handled = true;
    }

    private bool TryOpenHeaderFooterDesignerAt(double y)
    {
        // A zero width means no page geometry has been applied yet, so no click can be mapped.
        if (DataContext is not MainWindowViewModel vm || _appliedPageGeometry.Width <= 0) return false;
        var geometry = _appliedPageGeometry;
        // Pages repeat every Stride units, so the remainder maps y onto one page. C# % keeps the
        // sign of y, so a negative remainder is shifted up by one stride. With stride 1100, height
        // 1056, BodyTop 96 and BodyBottom 960: y 2250 gives offset 50 (header), y 1000 gives the
        // footer, and y -20 gives 1080, which is in the gap between pages.
        var offset = y % geometry.Stride;
        if (offset < 0) offset += geometry.Stride;
        if (offset > geometry.Height) return false;
        if (offset < geometry.BodyTop)
        {
            vm.OpenHeaderDesigner();
            DocumentHeaderTextBox.Focus();
            return true;
        }
        if (offset > geometry.BodyBottom)
        {
            vm.OpenFooterDesigner();
            DocumentFooterTextBox.Focus();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null when the DataContext is not a MainWindowViewModel or it holds no presentation.
    /// </summary>
    private PresentationDocument? Deck => (DataContext as MainWindowViewModel)?.Presentation;
    /// <summary>
    /// Null when the deck is missing or _slideIndex is outside its slide list, as with an empty
    /// deck.
    /// </summary>
    private Slide? CurrentSlide => Deck?.Slides.ElementAtOrDefault(_slideIndex);

    private void ConfigurePresentation()
    {
        NewSlideButton.Click += (_, _) => ShowNewSlideMenu(NewSlideButton);
        SlideEditorSurface.SelectionChanged += (_, _) => SlideSelectionChanged();
        // Changing records an undo entry before a move, and Changed reports it afterwards.
        SlideEditorSurface.Changing += (_, _) => PushSlideUndo("Move");
        SlideEditorSurface.Changed += (_, _) => AfterSlideChange("Moved.");
        // The edit task is started and its result discarded, so the event handler does not wait
        // for it.
        SlideEditorSurface.EditRequested += (_, request) => _ = BeginSlideEditAsync(request);
        SlideEditorSurface.KeyDown += SlideSurface_KeyDown;
        // Tunnel routing with handledEventsToo lets the surface see every press before its
        // children do, even presses they mark handled.
        SlideEditorSurface.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Finish an inline text edit when the next click lands outside its box.
            if (_slideEditing is { } editing &&
                !TriEdit.Avalonia.Presentations.SlideRenderer.Bounds(editing).Contains(e.GetPosition(SlideEditorSurface)))
                CommitSlideEdit();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        SlideEditorSurface.ContextMenu = CreateSlideElementMenu();
        SlideViewport.SizeChanged += (_, _) => FitSlide();
        // A click below the drawn page (the pasteboard) ends the inline edit.
        SlideViewport.PointerPressed += (_, e) => { if (Equals(e.Source, SlideViewport)) CommitSlideEdit(); };
        // Stopping is posted at background priority, so it runs after the completion event has
        // finished.
        SlidePreviewPlayer.PreviewCompleted += (_, _) => Dispatcher.UIThread.Post(StopSlidePreview, DispatcherPriority.Background);
        SlidePreviewPlayer.PointerPressed += (_, _) => StopSlidePreview();

        // Focusing the notes ends any inline slide edit and resets the flag, so one undo entry is
        // recorded per focus session.
        SlideNotesTextBox.GotFocus += (_, _) => { CommitSlideEdit(); _notesUndoRecorded = false; };
        SlideNotesTextBox.TextChanged += (_, _) =>
        {
            // Skipped while the notes are being set by code, when there is no slide, or when the
            // text equals the stored notes.
            if (_syncingNotes || CurrentSlide is not { } slide || slide.Notes == (SlideNotesTextBox.Text ?? string.Empty)) return;
            if (!_notesUndoRecorded) { PushSlideUndo("Notes"); _notesUndoRecorded = true; }
            slide.Notes = SlideNotesTextBox.Text ?? string.Empty;
            if (DataContext is MainWindowViewModel vm) vm.MarkPresentationChanged("Notes changed.");
        };

        // Tunnel routing lets the list key handler see keys before the controls inside the
        // scroller.
        SlideThumbnailsScroller.AddHandler(KeyDownEvent, SlideList_KeyDown, RoutingStrategies.Tunnel);
        SlidesPane.ContextMenu = CreateSlideListMenu(null, SlidesPane);
        SlidesPane.PointerPressed += (_, _) => SlideThumbnailsScroller.Focus();
    }

    private void ShowPresentation(bool resetUndo)
    {
        if (Deck is not { } deck) return;
        // Any inline edit is committed before the shown deck or index changes.
        CommitSlideEdit();
        if (resetUndo)
        {
            _slideUndo.Clear();
            _slideRedo.Clear();
            _slideIndex = 0;
        }
        _shownPresentation = deck;
        // Without a reset the index is kept but clamped: with index 4 and a new deck of 3 slides
        // it becomes 2, and an empty deck gives 0.
        _slideIndex = Math.Clamp(_slideIndex, 0, Math.Max(0, deck.Slides.Count - 1));
        RebuildSlideThumbnails();
        ShowCurrentSlide();
    }

    private void ShowCurrentSlide()
    {
        if (Deck is not { } deck) return;
        var slide = CurrentSlide;
        SlideEditorSurface.Refresh(deck, slide);
        var size = TriEdit.Avalonia.Presentations.SlideRenderer.SlideSize(deck);
        SlideStage.Width = size.Width;
        SlideStage.Height = size.Height;
        SlideEditCanvas.Width = size.Width;
        SlideEditCanvas.Height = size.Height;
        // The flag keeps the TextChanged handler from treating this assignment as a user edit.
        _syncingNotes = true;
        SlideNotesTextBox.Text = slide?.Notes ?? string.Empty;
        _syncingNotes = false;
        FitSlide();
        HighlightThumbnail();
        UpdateSlideStatus();
    }

    private void UpdateSlideStatus()
    {
        if (DataContext is not MainWindowViewModel vm || Deck is not { } deck) return;
        // A null separator array splits on whitespace, and RemoveEmptyEntries stops runs of spaces
        // from counting as words.
        var words = deck.PlainText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        vm.SlideStatus = $"Slide {_slideIndex + 1} of {deck.Slides.Count}  |  {words} words";
    }

    private void FitSlide()
    {
        if (Deck is not { } deck) return;
        var slide = TriEdit.Avalonia.Presentations.SlideRenderer.SlideSize(deck);
        var viewport = SlideViewport.Bounds.Size;
        // A viewport under 50 units, as before the first layout, leaves the current scale in
        // place.
        if (viewport.Width < 50 || viewport.Height < 50) return;
        // Scale is the smaller fit ratio after reserving 24 units across and 40 down, times the
        // user zoom, clamped to 0.1 to 4. A 1000 by 600 viewport and a 960 by 540 slide at zoom 1
        // give min(976/960, 560/540), about 1.017.
        var scale = Math.Clamp(Math.Min((viewport.Width - 24) / slide.Width, (viewport.Height - 40) / slide.Height) * _slideZoom, 0.1, 4);
        SlideZoomHost.LayoutTransform = new global::Avalonia.Media.ScaleTransform(scale, scale);
    }

    private void RebuildSlideThumbnails()
    {
        SlideThumbnailsPanel.Children.Clear();
        if (Deck is not { } deck) return;
        var size = TriEdit.Avalonia.Presentations.SlideRenderer.SlideSize(deck);
        const double thumbWidth = 160;
        // Thumbnails keep the slide's aspect ratio at a width of 160, so a 960 by 540 slide gives
        // a height of 90.
        var thumbHeight = thumbWidth * size.Height / size.Width;
        for (var i = 0; i < deck.Slides.Count; i++)
        {
            // The loop index is copied so each row's handlers keep their own slide number.
            var n = i;
            var thumbnail = new TriEdit.Avalonia.Presentations.SlideThumbnail { Presentation = deck, Slide = deck.Slides[i], Width = thumbWidth, Height = thumbHeight };
            var thumbBorder = new Border { Child = thumbnail, BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent, CornerRadius = new CornerRadius(2), Background = Brushes.White };
            var number = new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), Width = 18, FontSize = 12, VerticalAlignment = VerticalAlignment.Top, TextDecorations = deck.Slides[i].Hidden ? global::Avalonia.Media.TextDecorations.Strikethrough : null };
            if (deck.Slides[i].Hidden)
                // Hidden slides: mute just the label, keeping the thumbnail's own colours.
                number.Foreground = Brushes.Gray;
            else
                number.Bind(TextBlock.ForegroundProperty, new global::Avalonia.Data.ReflectionBinding(nameof(MainWindowViewModel.PrimaryTextBrush)));
            // The row Tag holds the slide index; HighlightThumbnail and the drop handler both read
            // it.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Tag = i, Background = Brushes.Transparent };
            row.Children.Add(number);
            row.Children.Add(thumbBorder);
            row.PointerPressed += (_, e) =>
            {
                var properties = e.GetCurrentPoint(row).Properties;
                // A right press selects the slide too, so the context menu acts on the slide that
                // was clicked.
                if (properties.IsLeftButtonPressed || properties.IsRightButtonPressed)
                {
                    GoToSlide(n);
                    SlideThumbnailsScroller.Focus();
                }
            };
            // Dropping a thumbnail on another row moves the slide there.
            row.PointerReleased += (_, e) =>
            {
                var y = e.GetPosition(SlideThumbnailsPanel).Y;
                // The target row is the one whose vertical bounds contain the release point in
                // panel coordinates; MoveSlide gets an offset, so dragging slide 1 onto row 3
                // calls MoveSlide(1, 2).
                if (SlideThumbnailsPanel.Children.FirstOrDefault(child => child.Bounds.Top <= y && y < child.Bounds.Bottom)?.Tag is int to && to != n) MoveSlide(n, to - n);
            };
            row.ContextMenu = CreateSlideListMenu(n, row);
            SlideThumbnailsPanel.Children.Add(row);
        }
        HighlightThumbnail();
    }

    private void HighlightThumbnail()
    {
        foreach (var row in SlideThumbnailsPanel.Children.OfType<StackPanel>())
        {
            // Rows without a Border as their second child are skipped.
            if (row.Children.Count < 2 || row.Children[1] is not Border border) continue;
            // Tag holds a boxed int, so Equals compares it by value with _slideIndex.
            var active = Equals(row.Tag, _slideIndex);
            border.BorderBrush = active ? new SolidColorBrush(Color.Parse("#C55A11"), 1) : new SolidColorBrush(Color.Parse("#D0D0D0"), 1);
            // Only the active row is scrolled into view.
            if (active) row.BringIntoView();
        }
    }
}
