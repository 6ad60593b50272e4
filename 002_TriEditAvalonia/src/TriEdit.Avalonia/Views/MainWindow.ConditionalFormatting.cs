/*
 * Adds and removes conditional formatting and applies table styles on the active worksheet of the
 * studio window. Each command returns early when no sheet is active, captures the sheet and grid
 * selection, and passes the ClosedXML change as a lambda to RunStructureChange along with a title
 * and a status message. The rule manager and the table-style gallery are flyouts built with the
 * shared menu helpers. DescribeRule turns a rule into the one-line text the manager shows, and
 * gallery tiles send their style name to FormatAsTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Search;
using ClosedXML.Excel;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Spreadsheets;
using System.Diagnostics;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The TriEdit studio window.
/// </summary>
public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Turns typed text into a formula operand. Text starting with '=' is used as a formula without
    /// the '='. Any other text has surrounding double quotes trimmed, inner quotes doubled, and is
    /// wrapped in quotes, so ab"c becomes "ab""c" and =A1*2 becomes A1*2.
    /// </summary>
    private static string Operand(string text) =>
        text.StartsWith('=')
            ? text[1..]                                               // a formula: drop the leading '='
            : $"\"{text.Trim('"').Replace("\"", "\"\"")}\"";          // a value: quote it

    /// <summary>Adds a data bar to the selection on the active sheet.</summary>
    internal void AddDataBar(string color)
    {
        if (_activeSheet == null)
        {
            return;
        }

        // The sheet and the target range are copied into locals, so the lambda uses the values
        // from this call rather than reading the fields when it runs.
        var target = ClampToUsedOrSelf(SheetGrid.Selection);
        var captured = _activeSheet;
        // The bar is scaled from the range's lowest value to its highest, using a colour parsed
        // from an HTML colour string.
        RunStructureChange("Data Bars", () => SheetRange(captured, target).AddConditionalFormat().DataBar(XLColor.FromHtml(color)).LowestValue().HighestValue(), $"Data bars added to {target.Address}.");
    }

    /// <summary>Adds a 2- or 3-color scale.</summary>
    internal void AddColorScale(string[] colors)
    {
        // With fewer than two colours there is nothing to build, so the call does nothing. With
        // more than three colours, only the first three are used, because any length other than 2
        // takes the three-colour branch.
        if (_activeSheet == null || colors.Length < 2)
        {
            return;
        }

        var target = ClampToUsedOrSelf(SheetGrid.Selection);
        var captured = _activeSheet;
        RunStructureChange("Color Scale", () =>
        {
            var scale = SheetRange(captured, target).AddConditionalFormat().ColorScale().LowestValue(XLColor.FromHtml(colors[0]));

            if (colors.Length == 2)
            {
                scale.HighestValue(XLColor.FromHtml(colors[1]));
            }
            else
            {
                // The middle colour is pinned at the 50th percentile, so for three colours the
                // scale runs colours[0] → colours[1] at the median → colours[2].
                scale.Midpoint(XLCFContentType.Percentile, 50, XLColor.FromHtml(colors[1])).HighestValue(XLColor.FromHtml(colors[2]));
            }
        }, $"Color scale added to {target.Address}.");
    }

    /// <summary>Deletes conditional formatting - on the whole sheet, or just the selected cells.</summary>
    internal void ClearConditionalFormats(bool selectionOnly)
    {
        if (_activeSheet == null)
        {
            return;
        }

        var captured = _activeSheet;
        // The raw selection is used here, not passed through ClampToUsedOrSelf as in the add
        // commands, so overlap is tested against exactly what the user selected.
        var block = SheetGrid.Selection;

        // Whether any of the format's ranges overlaps the selected block - used to narrow the count and the removal.
        bool IsInBlock(ClosedXML.Excel.IXLConditionalFormat format) =>
            format.Ranges.Any(range => range.RangeAddress.FirstAddress.RowNumber <= block.LastRow
                                        && range.RangeAddress.LastAddress.RowNumber >= block.FirstRow
                                        && range.RangeAddress.FirstAddress.ColumnNumber <= block.LastColumn
                                        && range.RangeAddress.LastAddress.ColumnNumber >= block.FirstColumn);

        // The count is taken before anything is removed, so the status message can report how many
        // rules go. When selectionOnly is false, every format on the sheet counts.
        var count = captured.ConditionalFormats.Count(format => !selectionOnly || IsInBlock(format));
        if (count == 0)
        {
            Status(selectionOnly ? "The selected cells have no conditional formatting." : "This sheet has no conditional formatting.", false);
            return;
        }

        RunStructureChange(
            "Clear Rules",
            () =>
            {
                if (selectionOnly)
                {
                    // Peel off only the formats that touch the selection.
                    var matching = captured.ConditionalFormats.Where(IsInBlock).ToList();
                    // The matches are copied to a list first, so the collection is not changed
                    // while it is being enumerated. Removal compares by reference, so only that
                    // exact format object is dropped, not other rules that look the same.
                    foreach (var format in matching)
                    {
                        captured.ConditionalFormats.Remove(existing => ReferenceEquals(existing, format));
                    }
                }
                else
                {
                    // The whole-sheet case drops every format at once; no overlap test is needed.
                    captured.ConditionalFormats.RemoveAll();
                }
            },
            count == 1 ? "1 conditional formatting rule removed." : $"{count} conditional formatting rules removed.");
    }

    /// <summary>Deletes individual rules. A flyout listing every rule on the sheet, each with a one-line
    /// description and a Delete button - a mini rule manager.</summary>
    private void ShowManageRulesMenu(Control anchor)
    {
        if (_activeSheet == null)
        {
            return;
        }

        var captured = _activeSheet;
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 360);
        panel.Children.Add(CreateMenuTitle("Conditional Formatting Rules"));

        // A snapshot of the rules at the time the flyout opens; row labels and positions come from
        // this list.
        var rules = captured.ConditionalFormats.ToList();
        if (rules.Count == 0)
        {
            panel.Children.Add(CreateMenuNote("This sheet has no rules. Add one from the Conditional Formatting menu."));
        }

        // One row per rule: its description and a Delete - which acts on that rule only.
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            var label = new TextBlock { Text = DescribeRule(rule), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var deleteButton = new Button { Content = "Delete", Padding = new Thickness(8, 3), Margin = new Thickness(8, 0, 0, 0) };
            // The index is copied into a per-iteration local, because the for-loop variable is
            // shared by all the closures and would hold rules.Count by the time any click runs.
            var position = index;
            deleteButton.Click += (_, _) =>
            {
                // The flyout is closed before the sheet changes.
                flyout.Hide();
                RunStructureChange("Delete Rule", () =>
                {
                    // The rule is looked up again by position when the click happens. If that
                    // position no longer exists, ElementAtOrDefault returns null and nothing is
                    // removed.
                    var target = captured.ConditionalFormats.ElementAtOrDefault(position);
                    if (target != null)
                    {
                        captured.ConditionalFormats.Remove(existing => ReferenceEquals(existing, target));
                    }
                }, "Rule deleted.");
            };

            // The description fills the remaining width and wraps; the Delete button keeps its
            // natural width in the second column.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(label);
            Grid.SetColumn(deleteButton, 1);
            row.Children.Add(deleteButton);
            panel.Children.Add(row);
        }

        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>A one-line, human description of an Excel rule (what it does and where it applies).</summary>
    internal static string DescribeRule(ClosedXML.Excel.IXLConditionalFormat rule)
    {
        // Reads the formula stored under key 1 or 2 and trims double quotes, so a stored "abc"
        // reads as abc. A missing key or a null formula gives an empty string.
        string Value(int key) => rule.Values.TryGetValue(key, out var formula) ? formula?.Value?.Trim('"') ?? string.Empty : string.Empty;

        // CellIs rules fall through to "equal to" for any operator not listed. For Top10, Bottom
        // plus Percent with value 10 gives "Bottom 10%"; without Percent it gives "Top 10 items".
        // Expression rules whose formula mentions AVERAGE are read as average rules:
        // "A1>AVERAGE(A:A)" becomes "Above average", and any formula without '>' becomes "Below
        // average".
        string kind = rule.ConditionalFormatType switch
        {
            ClosedXML.Excel.XLConditionalFormatType.CellIs => rule.Operator switch
            {
                ClosedXML.Excel.XLCFOperator.GreaterThan => $"Cell value greater than {Value(1)}",
                ClosedXML.Excel.XLCFOperator.LessThan => $"Cell value less than {Value(1)}",
                ClosedXML.Excel.XLCFOperator.EqualOrGreaterThan => $"Cell value at least {Value(1)}",
                ClosedXML.Excel.XLCFOperator.EqualOrLessThan => $"Cell value at most {Value(1)}",
                ClosedXML.Excel.XLCFOperator.Between => $"Cell value between {Value(1)} and {Value(2)}",
                ClosedXML.Excel.XLCFOperator.NotBetween => $"Cell value not between {Value(1)} and {Value(2)}",
                ClosedXML.Excel.XLCFOperator.NotEqual => $"Cell value not equal to {Value(1)}",
                _ => $"Cell value equal to {Value(1)}",
            },
            ClosedXML.Excel.XLConditionalFormatType.ContainsText => $"Text contains “{Value(1)}”",
            ClosedXML.Excel.XLConditionalFormatType.NotContainsText => $"Text does not contain “{Value(1)}”",
            ClosedXML.Excel.XLConditionalFormatType.StartsWith => $"Text begins with “{Value(1)}”",
            ClosedXML.Excel.XLConditionalFormatType.EndsWith => $"Text ends with “{Value(1)}”",
            ClosedXML.Excel.XLConditionalFormatType.IsDuplicate => "Duplicate values",
            ClosedXML.Excel.XLConditionalFormatType.IsUnique => "Unique values",
            ClosedXML.Excel.XLConditionalFormatType.Top10 => $"{(rule.Bottom ? "Bottom" : "Top")} {Value(1)}{(rule.Percent ? "%" : " items")}",
            ClosedXML.Excel.XLConditionalFormatType.AboveAverage => rule.Bottom ? "Below average" : "Above average",
            ClosedXML.Excel.XLConditionalFormatType.Expression =>
                Value(1).Contains("AVERAGE", StringComparison.OrdinalIgnoreCase)
                    ? Value(1).Contains('>') ? "Above average" : "Below average"
                    : $"Formula: ={Value(1)}",
            ClosedXML.Excel.XLConditionalFormatType.DataBar => "Data bar",
            ClosedXML.Excel.XLConditionalFormatType.ColorScale => rule.Colors.Count == 3 ? "3-color scale" : "2-color scale",
            ClosedXML.Excel.XLConditionalFormatType.IconSet => "Icon set",
            ClosedXML.Excel.XLConditionalFormatType.TimePeriod => $"Date occurring: {rule.TimePeriod}",
            ClosedXML.Excel.XLConditionalFormatType.IsBlank => "Blank cells",
            ClosedXML.Excel.XLConditionalFormatType.NotBlank => "Cells with something in them",
            ClosedXML.Excel.XLConditionalFormatType.IsError => "Errors",
            ClosedXML.Excel.XLConditionalFormatType.NotError => "No errors",
            _ => rule.ConditionalFormatType.ToString(),
        };

        // The rule's ranges are joined with commas and appended in parentheses, e.g. "Data bar
        // (A1:A10, C1:C5)".
        var where = string.Join(", ", rule.Ranges.Select(range => range.RangeAddress.ToString()));
        return $"{kind} ({where})";
    }

    /// <summary>Excel's table styles as a gallery of preview tiles, in Light, Medium and Dark sections,
    /// each tile with a tooltip naming its style.</summary>
    private void ShowTableStyleGallery(Control anchor)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 414);
        var inner = new StackPanel { Spacing = 6 };

        // Adds a section heading and a wrapping row of tiles. Each tile's click calls
        // FormatAsTable with that tile's own style name; foreach gives each closure a fresh name.
        void Section(string label, IEnumerable<string> names)
        {
            inner.Children.Add(CreateMenuTitle(label));
            var row = new WrapPanel();
            foreach (var name in names)
            {
                row.Children.Add(TableStyleTile(name, () => FormatAsTable(name)));
            }

            inner.Children.Add(row);
        }

        Section("Light", TableStyles.Light);
        Section("Medium", TableStyles.Medium);
        Section("Dark", TableStyles.Dark);
        // The height is capped so the long gallery scrolls. Horizontal scrolling is off, so the
        // WrapPanels wrap to the panel width instead of growing sideways.
        var scroll = new ScrollViewer { MaxHeight = 470, Content = inner, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        panel.Children.Add(scroll);
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>One preview tile: the style's header band and two body tones in its own colours, with a tip.</summary>
    private static Button TableStyleTile(string name, Action action)
    {
        // A style with no line colour gets a light grey border.
        var colors = TableStyles.For(name);
        var border = new SolidColorBrush(Color.Parse(colors.Line ?? "#BFBFBF"));

        var preview = new StackPanel();
        for (var row = 0; row < 5; row++)
        {
            // Rows 0–4 come out as header, band, body, band, body. A row whose chosen fill is null
            // is drawn white.
            var fill = row == 0 ? colors.HeaderFill : row % 2 == 1 ? colors.BandFill : colors.BodyFill;
            // Each cell shows a thin bar in the text colour, standing in for text: header text on
            // row 0, body text on the rest.
            var ink = new SolidColorBrush(Color.Parse(row == 0 ? colors.HeaderText : colors.BodyText));

            var rowPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Four 11-pixel cells give a 44-pixel-wide preview, which fits inside the 54-pixel
            // tile with its padding.
            for (var cell = 0; cell < 4; cell++)
            {
                rowPanel.Children.Add(new Border
                {
                    Width = 11,
                    Height = 6,
                    Child = new Border { Height = 1.4, Margin = new Thickness(2, 0), Background = ink, VerticalAlignment = VerticalAlignment.Center },
                });
            }

            // The header row gets a full 1-pixel bottom rule; body rows get a half-pixel rule.
            preview.Children.Add(new Border
            {
                Background = fill is null ? Brushes.White : new SolidColorBrush(Color.Parse(fill)),
                BorderBrush = border,
                BorderThickness = new Thickness(0, 0, 0, row == 0 ? 1 : 0.5),
                Child = rowPanel,
            });
        }

        var tile = new Button
        {
            Width = 54,
            Height = 42,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(3),
            Background = Brushes.Transparent,
            Content = new Border { BorderBrush = new SolidColorBrush(Color.Parse("#BFBFBF")), BorderThickness = new Thickness(1), Background = Brushes.White, Child = preview },
            Tag = name,
        };
        // The tooltip shows TableStyles.DisplayName rather than the raw theme name; the raw name
        // is kept in Tag.
        ToolTip.SetTip(tile, TableStyles.DisplayName(name));
        tile.Click += (_, _) => action();
        return tile;
    }

    /// <summary>Formats the selection as a table with <paramref name="themeName"/>; when the active cell is
    /// already inside an existing table, that table's style is changed instead.</summary>
    internal void FormatAsTable(string themeName)
    {
        if (_activeSheet == null)
        {
            return;
        }

        var captured = _activeSheet;
        var active = SheetGrid.Active;
        // Finds the first table whose range contains the active cell, with all four bounds
        // inclusive.
        var existing = captured.Tables.FirstOrDefault(table =>
        {
            var range = table.RangeAddress;
            return active.Row >= range.FirstAddress.RowNumber && active.Row <= range.LastAddress.RowNumber
                && active.Column >= range.FirstAddress.ColumnNumber && active.Column <= range.LastAddress.ColumnNumber;
        });
        if (existing != null)
        {
            // A table already exists here, so only its theme is replaced, and the method returns
            // without creating another table.
            RunStructureChange("Table Style", () => existing.Theme = ClosedXML.Excel.XLTableTheme.FromName(themeName), $"Table style changed to {TableStyles.DisplayName(themeName)}.");
            return;
        }

        // The active cell is not inside any table, so a new table is created from the selection
        // with this theme.
        InsertSheetTable(themeName);
    }
}
