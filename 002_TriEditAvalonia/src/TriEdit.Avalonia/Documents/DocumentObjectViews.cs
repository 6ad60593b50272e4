/*
 * Builds the Avalonia controls that show embedded document objects (pictures, tables, charts,
 * shapes, footnotes, citations, contents lists, bibliographies, merge fields and column blocks)
 * and turns user actions on them into calls on IDocumentObjectHost. Create chooses a builder by
 * the object's runtime type. It caches the view per object instance, except for the kinds that
 * show document-wide data. A change is made by building a new object and passing the old and new
 * ones to the host's ReplaceObject, and Reuse lets a table's view carry over to the new object.
 * Resizable views register a selection callback that ShowSelection drives, and tables queue
 * uncommitted typing that CommitPendingEdits flushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// One instance serves one host and holds the state that every builder shares: the view cache, the
/// table commit callbacks and the current selection.
/// </summary>
internal sealed class DocumentObjectViews
{
    private readonly IDocumentObjectHost _host;
    /// <summary>
    /// Views are keyed by object identity. The weak table keeps an entry only while its object is
    /// reachable, so replaced objects do not pin their controls.
    /// </summary>
    private readonly ConditionalWeakTable<DocumentObject, Control> _cache = new();
    /// <summary>
    /// Holds the commit delegates of tables with uncommitted typing. A table adds the same delegate
    /// instance on every keystroke, so the set holds it once, and the delegate removes itself when
    /// it runs.
    /// </summary>
    private readonly HashSet<Action> _pendingEdits = [];
    // Resizable objects register a callback that shows or hides their selection outline.
    private readonly ConditionalWeakTable<DocumentObject, Action<bool>> _selectionViews = [];
    /// <summary>
    /// The object last passed to ShowSelection. Resizable reads it so that a view built for the
    /// selected object starts with its outline shown.
    /// </summary>
    private DocumentObject? _selected;
    /// <summary>
    /// Static brushes shared by every builder and every view.
    /// </summary>
    private static readonly IBrush CellBorder = new SolidColorBrush(Color.Parse("#7F7F7F"));
    private static readonly IBrush HeaderFill = new SolidColorBrush(Color.Parse("#D9E2F3"));
    private static readonly IBrush FieldFill = new SolidColorBrush(Color.Parse("#E7EEF7"));
    private static readonly IBrush MutedText = new SolidColorBrush(Color.Parse("#595959"));
    private static readonly IBrush LinkText = new SolidColorBrush(Color.Parse("#1F3864"));
    private static readonly IBrush HandleBrush = new SolidColorBrush(Color.Parse("#2F7FE0"));

    public DocumentObjectViews(IDocumentObjectHost host) => _host = host;

    /// <summary>
    /// Shows which object is selected, hiding the outline of the previously selected one.
    /// </summary>
    public void ShowSelection(DocumentObject? selected)
    {
        // Passing the same instance again does nothing. A replacement object is a different
        // instance, so it counts as a new selection.
        if (ReferenceEquals(selected, _selected))
        {
            return;
        }
        // Only views built through Resizable register a callback. Footnotes, citations, tables and
        // the other kinds find none here, and the call skips them.
        if (_selected is not null && _selectionViews.TryGetValue(_selected, out var deselect))
        {
            deselect(false);
        }
        _selected = selected;
        if (selected is not null && _selectionViews.TryGetValue(selected, out var select))
        {
            select(true);
        }
    }

    /// <summary>
    /// Stores the typing that tables have not committed yet.
    /// </summary>
    public void CommitPendingEdits()
    {
        // Iterates over a copy because each commit delegate removes itself from the set while it
        // runs.
        foreach (var commit in _pendingEdits.ToList())
        {
            commit();
        }
    }

    public Control Create(DocumentObject documentObject, int offset)
    {
        // Objects that show document-wide data are built fresh each time instead of cached.
        var dynamic = documentObject is TableOfContentsObject or BibliographyObject
            or CitationObject or FootnoteObject;
        // A second call for the same non-dynamic instance returns the same control, so state held
        // in the control, such as table cell text and focus, carries over.
        if (!dynamic && _cache.TryGetValue(documentObject, out var cached))
        {
            return cached;
        }
        Control content = documentObject switch
        {
            ImageObject image => CreateImage(image),
            TableObject table => CreateTable(table),
            ChartObject chart => CreateChart(chart),
            ShapeObject shape => CreateShape(shape),
            FootnoteObject footnote => CreateFootnote(footnote),
            CitationObject citation => CreateCitation(citation),
            TableOfContentsObject contents => CreateContents(contents),
            BibliographyObject bibliography => CreateBibliography(bibliography),
            MergeFieldObject field => CreateMergeField(field),
            ColumnsObject columns => CreateColumns(columns),
            _ => new TextBlock { Text = "?" },
        };
        // Every kind except footnote, citation and merge-field marks gets a NaN baseline offset.
        // Those three are inline TextBlocks and keep their own.
        if (documentObject is not FootnoteObject and not CitationObject and not MergeFieldObject)
        {
            TextBlock.SetBaselineOffset(content, double.NaN);
        }
        if (!dynamic)
        {
            // AddOrUpdate overwrites any entry that Reuse already placed for this instance.
            _cache.AddOrUpdate(documentObject, content);
        }
        return content;
    }

    /// <summary>
    /// Hands the cached view of an object to its replacement.
    /// </summary>
    public void Reuse(DocumentObject previous, DocumentObject replacement)
    {
        // Only a previous object that has a cached view passes it on. The previous entry stays in
        // the table until its key is collected.
        if (_cache.TryGetValue(previous, out var view))
        {
            _cache.AddOrUpdate(replacement, view);
        }
    }

    /// <summary>
    /// Converts a size in points to document pixels.
    /// </summary>
    private double Pixels(double points) => DocumentUnits.PointsToPixels(points);

    /// <summary>
    /// The widest an object may be drawn is the body width less 2 pixels, and never less than 40
    /// pixels, even when the body width is zero or tiny.
    /// </summary>
    private double MaximumWidth => Math.Max(40, _host.BodyWidth - 2);

    /// <summary>
    /// Same rule for height, with 4 pixels taken off the body height and a floor of 40.
    /// </summary>
    private double MaximumHeight => Math.Max(40, _host.BodyHeight - 4);

    /// <summary>
    /// Scales down, never up, so that both sides fit the body. The single scale keeps the
    /// proportions. Example: 900×300 px with a 600 px maximum width and ample height gives scale
    /// min(1, 600/900, …) ≈ 0.667, so 600×200.
    /// </summary>
    private (double Width, double Height) FitToBody(double widthPoints, double heightPoints)
    {
        var width = Pixels(widthPoints);
        var height = Pixels(heightPoints);
        var scale = Math.Min(1.0, Math.Min(MaximumWidth / Math.Max(1, width),
            MaximumHeight / Math.Max(1, height)));
        // The floors of 8 and 2 pixels keep an object with a zero size visible and clickable.
        return (Math.Max(8, width * scale), Math.Max(2, height * scale));
    }

    private Control CreateImage(ImageObject image)
    {
        // The view size comes from the stored point size fitted to the body. The stored size
        // itself is unchanged until a resize or menu command replaces the object.
        var (width, height) = FitToBody(image.WidthPoints, image.HeightPoints);
        Control content;
        try
        {
            // The picture bytes are decoded here. A failure does not stop the view from being
            // built.
            using var stream = new MemoryStream(image.Data);
            content = new global::Avalonia.Controls.Image
            {
                Source = new Bitmap(stream),
                Stretch = Stretch.Fill,
                Width = width,
                Height = height,
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any decode failure other than running out of memory shows a grey placeholder of the
            // same size that names the picture's content type. OutOfMemoryException is left to
            // propagate.
            content = new Border
            {
                Width = width,
                Height = height,
                Background = new SolidColorBrush(Color.Parse("#F2F2F2")),
                BorderBrush = CellBorder,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = $"Picture ({image.ContentType})",
                    Foreground = MutedText,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }
        // This transparent wrapper carries the tooltip, click selection and context menu, and it
        // is the control that Resizable wraps.
        var border = new Border
        {
            Child = content,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // A picture with no description gets a hint about the context menu instead.
        ToolTip.SetTip(border, string.IsNullOrWhiteSpace(image.Description)
            ? "Picture — right-click for size options"
            : image.Description);
        AttachSelection(border, image);

        var menu = new ContextMenu();
        foreach (var (label, scale) in (IEnumerable<(string label, double scale)>)
        [
            ("Small (25%)", 0.25), ("Medium (50%)", 0.5),
            ("Large (75%)", 0.75), ("Original size", 1.0),
        ])
        {
            menu.Items.Add(MenuItem(label, () =>
            {
                // Each preset scales the picture's natural size, falling back to its current
                // stored size when the pixel size cannot be read. Example: a 800×600 pixel picture
                // is 600×450 pt natural, so Medium gives 300×225 pt.
                var natural = OpenXmlSize(image)
                    ?? (image.WidthPoints, image.HeightPoints);
                _host.ReplaceObject(image, image with
                {
                    WidthPoints = natural.Width * scale,
                    HeightPoints = natural.Height * scale,
                });
            }));
        }
        menu.Items.Add(MenuItem("Fit to page width", () =>
        {
            // Sets the width to the usable body width converted to points, and scales the height
            // by the same factor. Example: 400×300 pt to 450 pt wide gives 337.5 pt high. Math.Max
            // avoids a division by zero for a zero width.
            var width = DocumentUnits.PixelsToPoints(_host.BodyWidth - 2);
            _host.ReplaceObject(image, image with
            {
                WidthPoints = width,
                HeightPoints = image.HeightPoints * width / Math.Max(1, image.WidthPoints),
            });
        }));
        // EditObject is left to the host, which opens whatever editor it uses for this object.
        menu.Items.Add(MenuItem("Size and alt text…", () => _host.EditObject(image)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Delete picture", () => _host.DeleteObject(image)));
        border.ContextMenu = menu;
        // Pictures keep their proportions when dragged by the corner. The factory returns a copy
        // of the image record with the new point size.
        return Resizable(border, image, keepRatio: true, (width, height) => image with
        {
            WidthPoints = width,
            HeightPoints = height,
        });
    }

    /// <summary>
    /// The picture's natural size in points, taken from its pixel size, or null when the
    /// size cannot be read.
    /// </summary>
    private static (double Width, double Height)? OpenXmlSize(ImageObject image)
    {
        // Converts pixels to points at 0.75 pt per pixel (72 points per inch at 96 pixels per
        // inch). Returns null when ImageFiles cannot read a pixel size from the data.
        var pixels = ImageFiles.PixelSize(image.Data);
        return pixels is null ? null : (pixels.Value.Item1 * 0.75, pixels.Value.Item2 * 0.75);
    }

    /// <summary>
    /// Builds an editable grid of TextBoxes over a private copy of the table. Typing changes the
    /// copy and marks it dirty, and the copy is committed as one replacement when focus leaves the
    /// table or CommitPendingEdits runs. Row and column commands replace the object straight away.
    /// </summary>
    private Control CreateTable(TableObject table)
    {
        // Cells edit a copy of the table in place.
        var model = table.Table.Clone();
        model.Normalize();
        // Always the object the host last received for this view. Commit and Changed advance it,
        // so that later menu commands, Escape and Delete address the current object rather than
        // the one the view was built for.
        var current = table;
        var dirty = false;
        // At least one column, so that the grid and the Tab wrap-around have a cell to use. The
        // value is fixed for the lifetime of this view.
        var columns = Math.Max(1, model.ColumnCount);
        var grid = new Grid
        {
            Width = Math.Max(80, _host.BodyWidth - 2),
            Background = Brushes.Transparent,
        };
        for (var i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        // Starts at the top-left cell, so menu commands used before any cell has had focus act on
        // row 0 and column 0.
        var focused = (Row: 0, Column: 0);
        var cells = new List<TextBox[]>();
        // Holds the one Commit delegate instance. Add and Remove on the pending set depend on
        // always passing this same instance.
        Action? commitTyping = null;
        // One undo step when you leave the table, not one per keystroke.
        void Commit()
        {
            // The delegate is dropped from the pending set even when nothing changed, so a clean
            // table is never committed.
            _pendingEdits.Remove(commitTyping!);
            if (!dirty)
            {
                return;
            }
            // The replacement takes over this view, so the cells keep their state.
            var previous = current;
            // The model is cloned again so that typing after the commit does not change the table
            // inside the committed object.
            var replacement = new TableObject(model.Clone()) { Format = current.Format };
            // Reuse runs before ReplaceObject, so the cache already maps the replacement to this
            // container when the host asks for its view.
            Reuse(previous, replacement);
            current = replacement;
            dirty = false;
            _host.ReplaceObject(previous, replacement);
        }
        void MarkDirty()
        {
            dirty = true;
            _pendingEdits.Add(commitTyping!);
        }
        // Builds one cell editor bound to model.Rows[row].Cells[column], wraps it in a bordered
        // cell and places it in the grid. The row and column are captured, so the handlers always
        // write back to that position.
        TextBox Cell(int row, int column)
        {
            // Only row 0 is styled as a header, and only when the model has a header row.
            var isHeader = model.HeaderRow && row == 0;
            var box = new TextBox
            {
                Text = model.Rows[row].Cells[column],
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = RichTextResources.DefaultForeground,
                CaretBrush = Brushes.Black,
                Padding = new Thickness(5, 3),
                MinHeight = 22,
                MinWidth = 0,
                FontSize = Pixels(11),
                FontWeight = isHeader ? FontWeight.Bold : FontWeight.Normal,
                VerticalContentAlignment = VerticalAlignment.Top,
                // The theme's hover and focus fills (dark in the dark theme) would hide the text on the page.
                Resources = { ["TextControlBackgroundPointerOver"] = Brushes.Transparent, ["TextControlBackgroundFocused"] = Brushes.Transparent },
            };
            box.Classes.Add("table-cell");
            box.TextChanged += (_, _) =>
            {
                // Writes each change straight into the working copy. A null Text is stored as an
                // empty string.
                model.Rows[row].Cells[column] = box.Text ?? string.Empty;
                MarkDirty();
            };
            // The focused cell is where keyboard moves and the row and column commands start.
            box.GotFocus += (_, _) => focused = (row, column);
            var wrapper = new Border
            {
                BorderBrush = CellBorder,
                BorderThickness = new Thickness(column == 0 ? 1 : 0, row == 0 ? 1 : 0, 1, 1),
                Background = isHeader ? HeaderFill : Brushes.Transparent,
                Child = box,
            };
            Grid.SetRow(wrapper, row);
            Grid.SetColumn(wrapper, column);
            grid.Children.Add(wrapper);
            return box;
        }
        // Adds an auto-height grid row and one cell per column, and appends the editors to cells
        // so keyboard moves can index them as cells[row][column].
        void AddRow(int row)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            cells.Add([.. Enumerable.Range(0, columns).Select(column => Cell(row, column))]);
        }
        // Focuses with Tab navigation and selects the whole text, so typing replaces the cell's
        // content.
        void Focus(int row, int column)
        {
            var box = cells[row][column];
            box.Focus(NavigationMethod.Tab);
            box.SelectAll();
        }
        // Assigned before any row is built, so MarkDirty never adds a null delegate to the pending
        // set.
        commitTyping = Commit;
        for (var row = 0; row < model.Rows.Count; row++)
        {
            AddRow(row);
        }
        var container = new Border
        {
            Child = grid,
            Padding = new Thickness(0, 2, 0, 4),
        };
        // Focus changes inside the cells stay with the table instead of reaching the document.
        container.AddHandler(InputElement.GotFocusEvent, (_, args) => args.Handled = true,
            RoutingStrategies.Bubble);
        // While a cell has the focus the keys belong to the table rather than the
        // document: Tab walks across the cells, Down and Up move between rows. The
        // event is claimed before the document's keyboard handling sees it.
        container.AddHandler(TextBox.KeyDownEvent, (_, args) =>
        {
            // A typed character is left unclaimed: the platform drops the text of a claimed key.
            if (args.Handled || args.KeySymbol is { Length: > 0 } typed && !char.IsControl(typed[0])
                && (args.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None)
            {
                return;
            }
            // Moves start from the last focused cell, not from the event's source.
            var (row, column) = focused;
            var shift = args.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (args.Key)
            {
                case Key.Tab:
                    if (shift)
                    {
                        if (column > 0)
                        {
                            Focus(row, column - 1);
                        }
                        else if (row > 0)
                        {
                            // Shift+Tab at the start of a row wraps to the last cell of the
                            // previous row. At the first cell of the table it does nothing.
                            Focus(row - 1, columns - 1);
                        }
                    }
                    else if (column < columns - 1)
                    {
                        Focus(row, column + 1);
                    }
                    else if (row < cells.Count - 1)
                    {
                        Focus(row + 1, 0);
                    }
                    else
                    {
                        // Tab from the last cell appends an empty row to the model and the grid
                        // and marks the table dirty. The new row is committed with the typing, not
                        // on its own.
                        model.Rows.Add(EmptyRow(columns));
                        AddRow(model.Rows.Count - 1);
                        MarkDirty();
                        // Focus is posted so that it moves after the new cells have joined the
                        // layout.
                        Dispatcher.UIThread.Post(
                            () => Focus(cells.Count - 1, 0),
                            DispatcherPriority.Loaded);
                    }
                    break;
                case Key.Up:
                    if (row > 0)
                    {
                        Focus(row - 1, column);
                    }
                    break;
                case Key.Down:
                    if (row < cells.Count - 1)
                    {
                        Focus(row + 1, column);
                    }
                    break;
            }
            // Every remaining key is claimed, including ones the switch ignores such as Enter or
            // Backspace, so the document's keyboard handling never acts on them while a cell has
            // focus.
            args.Handled = true;
        }, RoutingStrategies.Bubble);
        // Escape leaves the table and returns to the text.
        container.AddHandler(TextBox.KeyDownEvent, (_, args) =>
        {
            // This handler tunnels, so it sees Escape before the cell does. Only a bare Escape
            // leaves the table.
            if (args.Key != Key.Escape || args.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            _host.LeaveObject(current);
            args.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Typed text stays inside the cells instead of reaching the document.
        container.AddHandler(InputElement.TextInputEvent, (_, args) => args.Handled = true,
            RoutingStrategies.Bubble);
        // Applies a structural change to a copy of the working model and replaces the object at
        // once. It does not call Reuse, so the host gets a freshly built view for the changed
        // table, and typing not yet committed is carried in the copy rather than committed
        // separately.
        void Changed(Action<TableModel> change)
        {
            var copy = model.Clone();
            change(copy);
            copy.Normalize();
            var changed = new TableObject(copy) { Format = current.Format };
            var previous = current;
            current = changed;
            dirty = false;
            // Adding or removing a row or column is committed on its own.
            _pendingEdits.Remove(commitTyping!);
            _host.ReplaceObject(previous, changed);
        }
        // Leaving a table (Escape, or clicking elsewhere in the text) stores what was
        // typed as one undo step instead of one per character.
        void MaybeCommit(object? _, FocusChangedEventArgs e)
        {
            // Moving between cells raises lost-focus first, so the table asks once more
            // after the move has happened.
            Dispatcher.UIThread.Post(() =>
            {
                // Commits only when keyboard focus has left the whole table, not when it has only
                // moved from one cell to another.
                if (!container.IsKeyboardFocusWithin)
                {
                    commitTyping();
                }
            });
        }
        container.AddHandler(Control.LostFocusEvent, MaybeCommit,
            RoutingStrategies.Bubble);

        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Insert row above", () =>
            Changed(copy => copy.Rows.Insert(focused.Row, EmptyRow(columns)))));
        menu.Items.Add(MenuItem("Insert row below", () =>
            Changed(copy => copy.Rows.Insert(Math.Min(copy.Rows.Count, focused.Row + 1), EmptyRow(columns)))));
        menu.Items.Add(MenuItem("Insert column left", () =>
            Changed(copy => copy.Rows.ForEach(row => row.Cells.Insert(focused.Column, string.Empty)))));
        menu.Items.Add(MenuItem("Insert column right", () =>
            Changed(copy => copy.Rows.ForEach(row => row.Cells.Insert(Math.Min(row.Cells.Count, focused.Column + 1), string.Empty)))));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Delete row", () =>
        {
            // Deleting the only row deletes the whole table instead of leaving an empty one.
            if (model.Rows.Count <= 1)
            {
                _host.DeleteObject(current);
            }
            else
            {
                Changed(copy => copy.Rows.RemoveAt(focused.Row));
            }
        }));
        menu.Items.Add(MenuItem("Delete column", () =>
        {
            // Uses the column count captured when the view was built. A single-column table is
            // deleted as a whole.
            if (columns <= 1)
            {
                _host.DeleteObject(current);
            }
            else
            {
                // The index is clamped for each row, so a row with fewer cells loses its last
                // cell.
                Changed(copy => copy.Rows.ForEach(row => row.Cells.RemoveAt(Math.Min(focused.Column, row.Cells.Count - 1))));
            }
        }));
        // The label is chosen when the menu is built. The command flips the flag on the copy.
        menu.Items.Add(MenuItem(model.HeaderRow ? "Turn off header row" : "Turn on header row", () => Changed(copy => copy.HeaderRow = !copy.HeaderRow)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Delete table", () => _host.DeleteObject(current)));
        container.ContextMenu = menu;
        return container;
    }

    /// <summary>
    /// Builds a row of the given number of empty cells, used for both inserted and appended rows.
    /// </summary>
    private static TableRowModel EmptyRow(int columns)
    {
        var row = new TableRowModel();
        for (var i = 0; i < columns; i++) row.Cells.Add(string.Empty);
        return row;
    }

    private Control CreateChart(ChartObject chart)
    {
        // The chart follows the width of the page, keeping its proportions.
        var (width, height) = FitToBody(chart.WidthPoints, chart.HeightPoints);
        var view = new TriEdit.Avalonia.Controls.ChartView
        {
            Chart = chart.Chart,
            Width = width,
            Height = height,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        AttachSelection(view, chart);
        view.DoubleTapped += (_, e) =>
        {
            _host.EditObject(chart);
            e.Handled = true;
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Edit chart data…", () => _host.EditObject(chart)));
        var type = new MenuItem { Header = "Chart type" };
        // Adds one submenu entry per ChartKind value, named by the enum name. Each entry replaces
        // the chart with a copy of the same data and the new kind.
        foreach (var kind in Enum.GetValues<ChartKind>())
        {
            type.Items.Add(MenuItem(kind.ToString(), () =>
                _host.ReplaceObject(chart, chart with { Chart = chart.Chart with { Kind = kind } })));
        }
        menu.Items.Add(type);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Delete chart", () => _host.DeleteObject(chart)));
        view.ContextMenu = menu;
        ToolTip.SetTip(view, "Double-click to edit the chart data. Drag a corner or edge to resize.");
        // Charts resize freely on both axes, since keepRatio is false.
        return Resizable(view, chart, keepRatio: false, (width, height) => chart with
        {
            WidthPoints = width,
            HeightPoints = height,
        });
    }

    private Control CreateShape(ShapeObject shape)
    {
        // The shape's own Width and Height are in points and are fitted to the body like the other
        // objects.
        var (width, height) = FitToBody(shape.Shape.Width, shape.Shape.Height);
        var view = new TriEdit.Avalonia.Controls.ShapeView
        {
            Shape = shape.Shape,
            Width = width,
            Height = height,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(view, "Double-click to add text. Drag a corner or edge to resize.");
        AttachSelection(view, shape);
        view.DoubleTapped += (_, e) =>
        {
            _host.EditObject(shape);
            e.Handled = true;
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Edit shape…", () => _host.EditObject(shape)));
        var fill = new MenuItem { Header = "Fill colour" };
        foreach (var (name, color) in (IEnumerable<(string name, string color)>)
        [
            ("Blue", "#4472C4"), ("Orange", "#ED7D31"), ("Green", "#70AD47"),
            ("Gold", "#FFC000"), ("Grey", "#A5A5A5"), ("White", "#FFFFFF"),
        ])
        {
            // Each fill replaces the shape with a new ShapeObject that keeps the Format. Text
            // becomes dark on the white and gold fills and white on the rest.
            fill.Items.Add(MenuItem(name, () => _host.ReplaceObject(shape, new ShapeObject(shape.Shape with
            {
                Fill = color,
                TextColor = color is "#FFFFFF" or "#FFC000" ? "#1F1F1F" : "#FFFFFF",
            })
            { Format = shape.Format })));
        }
        menu.Items.Add(fill);
        var size = new MenuItem { Header = "Size" };
        foreach (var (label, scale) in (IEnumerable<(string label, double scale)>)
            [("Smaller", 0.75), ("Larger", 1.25)])
        {
            size.Items.Add(MenuItem(label, () =>
            {
                // Scales the current pixel size by 0.75 or 1.25 and fits it with the proportions
                // kept, then stores the result in points. Example: a 100×50 px shape made Larger
                // becomes 125×62.5 px, unless that exceeds the body limits.
                var newSize = FitSize(Pixels(shape.Shape.Width) * scale,
                    Pixels(shape.Shape.Height) * scale, keepRatio: true);
                _host.ReplaceObject(shape, new ShapeObject(shape.Shape with
                {
                    Width = DocumentUnits.PixelsToPoints(newSize.Width),
                    Height = DocumentUnits.PixelsToPoints(newSize.Height),
                })
                { Format = shape.Format });
            }));
        }
        menu.Items.Add(size);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Delete shape", () => _host.DeleteObject(shape)));
        view.ContextMenu = menu;
        // Resize factory for shapes. The Format is copied by hand because a new ShapeObject is
        // built rather than a record copy.
        return Resizable(view, shape, keepRatio: false, (width, height) => new ShapeObject(shape.Shape with
        {
            Width = width,
            // A line is a single stroke: the drag sets where it runs, not a second axis.
            Height = shape.Shape.Kind == ShapeKind.Line ? shape.Shape.Height : height,
        })
        { Format = shape.Format });
    }

    /// <summary>
    /// Applies the minimum sizes, then limits the size to the body. Example with limits of
    /// 600×1000: 800×400 with keepRatio gives scale 0.75, so 600×300. Without keepRatio each side
    /// is clamped alone, so 600×400.
    /// </summary>
    private (double Width, double Height) FitSize(double width, double height, bool keepRatio)
    {
        width = Math.Max(12, width);
        // With keepRatio the height floor is only 1 pixel, so a wide, flat picture does not have
        // its ratio changed by the 12-pixel floor.
        height = Math.Max(keepRatio ? 1.0 : 12, height);
        var scale = Math.Min(MaximumWidth / width, MaximumHeight / height);
        return keepRatio && scale < 1
            ? (width * scale, height * scale)
            : (Math.Min(width, MaximumWidth), Math.Min(height, MaximumHeight));
    }

    /// <summary>
    /// Wraps a view in a panel that adds a blue outline and three drag grips (right edge, bottom
    /// edge and corner). The grips show while the view is hovered, selected or being dragged.
    /// During a drag only the outline follows the pointer, and the drop builds a resized object
    /// through the given factory and hands it to ReplaceObject.
    /// </summary>
    private Control Resizable(Control view, DocumentObject documentObject, bool keepRatio,
        Func<double, double, DocumentObject> resized)
    {
        var root = new Panel { Background = Brushes.Transparent };
        root.Children.Add(view);
        var outline = new Border
        {
            BorderBrush = HandleBrush,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        // The outline sits just outside the object.
        Canvas.SetLeft(outline, -3);
        Canvas.SetTop(outline, -3);
        // The overlay ignores hit testing, so clicks pass through the outline to the view.
        var overlay = new Canvas
        {
            IsHitTestVisible = false,
            IsVisible = false,
        };
        overlay.Children.Add(outline);
        root.Children.Add(overlay);
        var handles = new List<Thumb>();
        var dragging = false;
        // A view built while its object is already selected starts in the selected state.
        var selected = ReferenceEquals(_selected, documentObject);
        var start = default(Size);
        // Sizes the outline around the given view size: the live view bounds normally, the
        // proposed size during a drag.
        void Show(double width, double height)
        {
            outline.Width = width + 6;
            outline.Height = height + 6;
        }
        void Sync(bool hovered)
        {
            // Grips and outline stay visible while any of the three conditions holds. During a
            // drag the outline keeps the proposed size instead of being reset to the view bounds.
            var active = hovered || selected || dragging;
            foreach (var handle in handles)
            {
                handle.IsVisible = active;
            }
            overlay.IsVisible = active;
            if (!dragging)
            {
                Show(view.Bounds.Width, view.Bounds.Height);
            }
        }
        // Registers the callback ShowSelection uses for this object. A later view built for the
        // same instance overwrites it.
        _selectionViews.AddOrUpdate(documentObject, value =>
        {
            selected = value;
            Sync(root.IsPointerOver);
        });
        (double Width, double Height) Apply(Vector change, bool width, bool height)
        {
            // Treats the drag vector as the total offset from the start of the drag. An edge grip
            // changes only its own axis.
            var w = width ? start.Width + change.X : start.Width;
            var h = height ? start.Height + change.Y : start.Height;
            // For a proportional corner drag, the larger of the two ratios wins. Example: start
            // 200×100 dragged by (+100, +10) gives 300×110, so the scale is max(1.5, 1.1) = 1.5
            // and the result is 300×150.
            if (keepRatio && width && height)
            {
                var scale = Math.Max(w / Math.Max(1, start.Width), h / Math.Max(1, start.Height));
                w = start.Width * scale;
                h = start.Height * scale;
            }
            // The result is limited to the body, keeping the ratio only for a proportional corner
            // drag.
            return FitSize(w, h, keepRatio && width && height);
        }
        void Add(HorizontalAlignment horizontal, VerticalAlignment vertical,
            StandardCursorType cursor, bool width, bool height, string tip)
        {
            const double handleOuter = 10;
            const double inset = 8;
            // A 10-pixel round grip aligned to the right or bottom edge. The negative right and
            // bottom margins of 8 pixels push it partly outside the view on the axes it resizes.
            var thumb = new Thumb
            {
                Width = handleOuter,
                Height = handleOuter,
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Margin = new Thickness(0, 0,
                    width ? -inset : 0, height ? -inset : 0),
                Cursor = new Cursor(cursor),
                IsVisible = false,
                Template = new FuncControlTemplate<Thumb>((_, _) => new Border
                {
                    Background = Brushes.White,
                    BorderBrush = HandleBrush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(5),
                }),
            };
            ToolTip.SetTip(thumb, tip);
            thumb.DragStarted += (_, _) =>
            {
                // Records the starting bounds that Apply measures from, and shows the outline even
                // if the pointer is not hovering.
                dragging = true;
                start = view.Bounds.Size;
                Show(start.Width, start.Height);
                overlay.IsVisible = true;
            };
            thumb.DragDelta += (_, e) =>
            {
                // Each move only redraws the outline. The document is not changed until the drag
                // ends.
                var (w, h) = Apply(e.Vector, width, height);
                Show(w, h);
            };
            thumb.DragCompleted += (_, e) =>
            {
                var (w, h) = Apply(e.Vector, width, height);
                dragging = false;
                Sync(root.IsPointerOver);
                // A drop within 1 pixel of the start size on both axes counts as a click and
                // changes nothing.
                if (Math.Abs(w - start.Width) < 1 && Math.Abs(h - start.Height) < 1)
                {
                    return;
                }
                // The factory gets the new size in points and returns the object to insert in
                // place of the current one.
                _host.ReplaceObject(documentObject, resized(
                    DocumentUnits.PixelsToPoints(w), DocumentUnits.PixelsToPoints(h)));
            };
            handles.Add(thumb);
            root.Children.Add(thumb);
        }
        // Edge grips resize one axis. The corner grip resizes both and keeps the proportions when
        // keepRatio is set.
        Add(HorizontalAlignment.Right, VerticalAlignment.Center, StandardCursorType.SizeWestEast,
            width: true, height: false, "Drag to change the width");
        Add(HorizontalAlignment.Center, VerticalAlignment.Bottom, StandardCursorType.SizeNorthSouth,
            width: false, height: true, "Drag to change the height");
        Add(HorizontalAlignment.Right, VerticalAlignment.Bottom, StandardCursorType.BottomRightCorner,
            width: true, height: true, keepRatio ? "Drag to resize (keeps the proportions)" : "Drag to resize");
        // Hovering the object shows its grips.
        root.PointerEntered += (_, _) => Sync(true);
        // Leaving hides the grips unless the object is selected or being dragged.
        root.PointerExited += (_, _) => Sync(false);
        // Shows the grips again when the pointer moves over the object while they are hidden, for
        // example after the selection was cleared under a resting pointer.
        root.PointerMoved += (_, _) =>
        {
            if (!overlay.IsVisible)
            {
                Sync(true);
            }
        };
        // Posted at Loaded priority so the view has bounds when the outline is first sized.
        root.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Sync(root.IsPointerOver), DispatcherPriority.Loaded);
        return root;
    }

    private Control CreateFootnote(FootnoteObject footnote)
    {
        // The number comes from the host on every build, which is why footnotes are never cached.
        var number = _host.FootnoteNumber(footnote);
        // A smaller font (0.68 of 11 pt) and a 7-pixel bottom margin raise the number above the
        // text line.
        var mark = new TextBlock
        {
            Text = number.ToString(CultureInfo.CurrentCulture),
            FontSize = Pixels(11) * 0.68,
            Foreground = LinkText,
            Margin = new Thickness(1, 0, 1, 7),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(mark, footnote.NoteText);
        AttachSelection(mark, footnote);
        mark.DoubleTapped += (_, e) =>
        {
            _host.EditObject(footnote);
            e.Handled = true;
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Edit footnote…", () => _host.EditObject(footnote)));
        menu.Items.Add(MenuItem("Delete footnote", () => _host.DeleteObject(footnote)));
        mark.ContextMenu = menu;
        return mark;
    }

    private Control CreateCitation(CitationObject citation)
    {
        // Looks the source up by tag, ignoring case. The first match wins and null means no source
        // has that tag.
        var source = _host.Sources.FirstOrDefault(item =>
            string.Equals(item.Tag, citation.SourceTag, StringComparison.OrdinalIgnoreCase));
        // A missing source still shows the tag in brackets, and the tooltip below reports it as
        // not found.
        var citationMark = new TextBlock
        {
            Text = source?.InTextCitation ?? "(" + citation.SourceTag + ")",
            FontSize = Pixels(citation.Format.FontSize ?? DocumentUnits.DefaultFontSize),
            Foreground = RichTextResources.DefaultForeground,
            Background = FieldFill,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(citationMark, source?.Reference ?? "Source not found: " + citation.SourceTag);
        AttachSelection(citationMark, citation);
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Edit source…", () => _host.EditObject(citation)));
        menu.Items.Add(MenuItem("Delete citation", () => _host.DeleteObject(citation)));
        citationMark.ContextMenu = menu;
        return citationMark;
    }

    /// <summary>
    /// Lists the host's headings with their page numbers. It is rebuilt on each Create, so it
    /// follows the current headings.
    /// </summary>
    private Control CreateContents(TableOfContentsObject contents)
    {
        var panel = new StackPanel
        {
            Width = Math.Max(80, _host.BodyWidth - 2),
            Spacing = 2,
            Background = Brushes.Transparent,
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Contents",
            FontSize = Pixels(16),
            Foreground = new SolidColorBrush(Color.Parse("#2F5496")),
            Margin = new Thickness(0, 0, 0, 6),
        });
        // Keeps the headings whose level is at or above the object's limit. Example: with MaxLevel
        // 3, level-4 headings are left out.
        var entries = _host.Contents.Where(entry => entry.Level <= contents.MaxLevel).ToList();
        if (entries.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No headings yet. Use the Heading styles and the contents list fills in.",
                Foreground = MutedText,
                FontStyle = FontStyle.Italic,
            });
        }
        foreach (var entry in entries)
        {
            // Each level below the first is indented by 11 points. Example: a level-3 heading is
            // indented by 22 points in pixels.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(Pixels(11) * (entry.Level - 1), 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.Transparent,
            };
            var text = new TextBlock
            {
                Text = entry.Text,
                FontSize = Pixels(11),
                Foreground = LinkText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = entry.Level == 1 ? FontWeight.SemiBold : FontWeight.Normal,
            };
            var page = new TextBlock
            {
                Text = entry.Page.ToString(CultureInfo.CurrentCulture),
                FontSize = Pixels(11),
                Foreground = LinkText,
            };
            Grid.SetColumn(page, 1);
            row.Children.Add(text);
            row.Children.Add(page);
            // Captures the heading's offset, which the host receives when the row is clicked.
            var target = entry.Offset;
            row.PointerPressed += (_, e) =>
            {
                // Only a left press navigates, so a right press still opens the context menu.
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                _host.NavigateTo(target);
                e.Handled = true;
            };
            ToolTip.SetTip(row, "Go to this heading");
            panel.Children.Add(row);
        }
        var border = new Border
        {
            Child = panel,
            BorderBrush = new SolidColorBrush(Color.Parse("#BFBFBF")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 2, 0, 8),
        };
        var menu = new ContextMenu();
        // Each choice replaces the object with a new one that shows headings down to that level.
        menu.Items.Add(MenuItem("Show levels 1-2", () => _host.ReplaceObject(contents, new TableOfContentsObject(2))));
        menu.Items.Add(MenuItem("Show levels 1-3", () => _host.ReplaceObject(contents, new TableOfContentsObject(3))));
        menu.Items.Add(MenuItem("Show levels 1-4", () => _host.ReplaceObject(contents, new TableOfContentsObject(4))));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Remove table of contents", () => _host.DeleteObject(contents)));
        border.ContextMenu = menu;
        return border;
    }

    /// <summary>
    /// Lists every source the host knows, ordered by author, whether or not it is cited.
    /// </summary>
    private Control CreateBibliography(BibliographyObject bibliography)
    {
        var panel = new StackPanel
        {
            Width = Math.Max(80, _host.BodyWidth - 2),
            Spacing = 6,
        };
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(bibliography.Heading) ? "References" : bibliography.Heading,
            FontSize = Pixels(16),
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#2F5496")),
        });
        // Sorts by author with the current culture, ignoring case.
        var sources = _host.Sources.OrderBy(source => source.Author,
            StringComparer.CurrentCultureIgnoreCase).ToList();
        if (sources.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "There are no sources yet. Add them with References > Citation.",
                Foreground = MutedText,
                FontStyle = FontStyle.Italic,
            });
        }
        foreach (var source in sources)
        {
            panel.Children.Add(new TextBlock
            {
                Text = source.Reference,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(Pixels(18), 0, 0, 0),
                FontSize = Pixels(11),
                Foreground = RichTextResources.DefaultForeground,
                RenderTransform = new TranslateTransform(-Pixels(18), 0),
            });
        }
        var border = new Border
        {
            Child = panel,
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 2, 0, 6),
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Manage sources…", () => _host.EditObject(bibliography)));
        menu.Items.Add(MenuItem("Remove bibliography", () => _host.DeleteObject(bibliography)));
        border.ContextMenu = menu;
        return border;
    }

    /// <summary>
    /// Shows the field name between guillemets on the field fill, at the field's font size or the
    /// default size.
    /// </summary>
    private Control CreateMergeField(MergeFieldObject field)
    {
        var label = new TextBlock
        {
            Text = "«" + field.FieldName + "»",
            FontSize = Pixels((field.Format.FontSize ?? DocumentUnits.DefaultFontSize)),
            Foreground = RichTextResources.DefaultForeground,
            Background = FieldFill,
        };
        ToolTip.SetTip(label, "Mail merge field: " + field.FieldName);
        AttachSelection(label, field);
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Delete field", () => _host.DeleteObject(field)));
        label.ContextMenu = menu;
        return label;
    }

    private Control CreateColumns(ColumnsObject columns)
    {
        // The column count is clamped to 2–4 whatever the object stores.
        var count = Math.Clamp(columns.ColumnCount, 2, 4);
        var width = Math.Max(80, _host.BodyWidth - 2);
        var gap = Pixels(18);
        var grid = new Grid
        {
            Width = width,
            Background = Brushes.Transparent,
            ColumnSpacing = gap,
        };
        for (var i = 0; i < count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        // The text is split into columns of about equal length.
        var parts = SplitIntoColumns(columns.Text, count);
        // Each part goes into its own star-sized column, so the columns share the width equally,
        // with 18-point gaps.
        for (var i = 0; i < count; i++)
        {
            var part = new TextBlock
            {
                Text = parts[i],
                TextWrapping = TextWrapping.Wrap,
                FontSize = Pixels(11),
                Foreground = RichTextResources.DefaultForeground,
                TextAlignment = TextAlignment.Justify,
            };
            Grid.SetColumn(part, i);
            grid.Children.Add(part);
        }
        var border = new Border
        {
            Child = grid,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(0, 2, 0, 6),
        };
        ToolTip.SetTip(border, "Columns — double-click to edit");
        AttachSelection(border, columns);
        border.DoubleTapped += (_, e) =>
        {
            _host.EditObject(columns);
            e.Handled = true;
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Edit text…", () => _host.EditObject(columns)));
        // The menu offers two and three columns. A stored count of four is still shown as four.
        menu.Items.Add(MenuItem("Two columns", () => _host.ReplaceObject(columns, columns with { ColumnCount = 2 })));
        menu.Items.Add(MenuItem("Three columns", () => _host.ReplaceObject(columns, columns with { ColumnCount = 3 })));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Remove columns", () => _host.DeleteObject(columns)));
        border.ContextMenu = menu;
        return border;
    }

    /// <summary>
    /// Splits text into the given number of columns of roughly equal length, breaking
    /// at word boundaries.
    /// </summary>
    public static string[] SplitIntoColumns(string text, int count)
    {
        // Example: "aa bb cc dd" with count 2 gives a target of 11 and a first break threshold of
        // 11·1/2 = 5. After "aa bb" the running length is 6, and 6 + 2 > 5 closes column 0 as "aa
        // bb". The last column then takes "cc dd".
        var result = new string[count];
        // Carriage returns are removed and words are split on spaces only, so line feeds stay
        // inside words.
        var words = (text ?? string.Empty).Replace("\r", string.Empty).Split(' ');
        // The target is the full text length, at least 1. Column n closes once the running length
        // would pass n+1 shares of it.
        var target = Math.Max(1, (text?.Length ?? 0));
        var column = 0;
        var builder = new StringBuilder();
        var length = 0;
        foreach (var word in words)
        {
            // The last column never closes, and a column is never closed while it is still empty,
            // so a single long word stays in the current column.
            if (column < count - 1 && length + word.Length > target * (column + 1) / count && builder.Length > 0)
            {
                // The closed column is trimmed of the trailing space that each appended word
                // brings.
                result[column++] = builder.ToString().TrimEnd();
                builder.Clear();
            }
            builder.Append(word).Append(' ');
            length += word.Length + 1;
        }
        // Whatever remains goes into the current column. Empty text leaves an empty string there.
        result[column] = builder.ToString().TrimEnd();
        for (var i = 0; i < count; i++)
        {
            // Columns that got no words are filled with empty strings, so callers can index every
            // slot.
            result[i] ??= string.Empty;
        }
        return result;
    }

    /// <summary>
    /// A left click selects the object.
    /// </summary>
    private void AttachSelection(Control control, DocumentObject documentObject)
    {
        // A left press asks the host to select the object and marks the event handled, so the
        // press goes no further up the tree. Other buttons pass through, so context menus still
        // open.
        control.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            {
                return;
            }
            _host.SelectObject(documentObject);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Builds a menu item with the given header whose Click runs the action.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }
}
