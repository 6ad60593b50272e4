using ClosedXML.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Spreadsheets
{
    public sealed partial class ConditionalFormatting
    {
        private readonly IXLWorksheet _sheet;
        private readonly List<Rule> _rules = new();

        /// <summary>
        /// Reads every conditional format of the sheet once. Each range is clipped to the used area
        /// of the sheet.
        /// </summary>
        public ConditionalFormatting(IXLWorksheet sheet)
        {
            _sheet = sheet;
            IXLCell? last = sheet.LastCellUsed();
            // On an empty sheet LastCellUsed is null and the used area is taken as row 1, column
            // 1.
            int lastRow = last?.Address.RowNumber ?? 1;
            int lastColumn = last?.Address.ColumnNumber ?? 1;

            try
            {
                /* Stored ranges can extend into a sheet's millions of empty
                   canvas rows; condition only the modelled block. */
                foreach (IXLConditionalFormat format in sheet.ConditionalFormats)
                {
                    List<CellBlock> blocks = new();
                    foreach (IXLRange range in format.Ranges)
                    {
                        var address = range.RangeAddress;
                        // A range is clipped to the last used row and column, never above its own
                        // first row or column. With 40 used rows, A1:A1048576 becomes A1:A40, and
                        // a range starting at row 50 keeps only row 50.
                        var block = new CellBlock(
                            address.FirstAddress.RowNumber,
                            address.FirstAddress.ColumnNumber,
                            Math.Min(address.LastAddress.RowNumber,
                                Math.Max(address.FirstAddress.RowNumber, lastRow)),
                            Math.Min(address.LastAddress.ColumnNumber,
                                Math.Max(address.FirstAddress.ColumnNumber, lastColumn)));
                        blocks.Add(block);
                    }
                    // Formats with no ranges are dropped.
                    if (blocks.Count > 0) _rules.Add(new Rule(format, blocks));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // If any format fails to read, all rules are dropped rather than keeping a partial
                // set.
                _rules.Clear();
            }
        }

        public bool IsEmpty => _rules.Count == 0;

        /// <summary>
        /// For each color, scale and bar, the first rule that gives one wins, while bold, italic
        /// and strike add up over all matching rules. Returns null when no rule changes the cell.
        /// </summary>
        public ConditionalLook? LookAt(int row, int column)
        {
            if (_rules.Count == 0) return null;
            string? background = null, foreground = null, scale = null, dataBar = null;
            bool bold = false, italic = false, strike = false, changed = false;
            double? barSize = null;

            foreach (Rule rule in _rules)
            {
                if (!rule.Contains(row, column)) continue;

                try
                {
                    IXLCell cell = _sheet.Cell(row, column);
                    switch (rule.Format.ConditionalFormatType)
                    {
                        case XLConditionalFormatType.ColorScale:
                            // Only the first color scale covering the cell is used. Scale and bar
                            // rules never end the search.
                            scale ??= ScaleColor(rule, cell);
                            changed |= scale != null;
                            continue;
                        case XLConditionalFormatType.DataBar:
                            if (barSize == null)
                            {
                                var size = DataBar(rule, cell);
                                if (size != null)
                                {
                                    barSize = size.Value;
                                    // The bar color is color key 1; if it is missing or cannot be
                                    // resolved, "#638EC6" is used.
                                    var barColour = rule.Format.Colors.TryGetValue(1, out var value) ? value : null;
                                    dataBar = SheetView.ColorHex(barColour, _sheet.Workbook) ?? "#638EC6";
                                    changed = true;
                                }
                            }
                            continue;
                        case XLConditionalFormatType.IconSet:
                            // Icon sets add nothing to the look.
                            continue;
                    }

                    if (!Matches(rule, cell)) continue;
                    changed = true;
                    var style = rule.Format.Style;
                    if (background == null && style.Fill.PatternType != XLFillPatternValues.None)
                        background = SheetView.ColorHex(style.Fill.BackgroundColor, _sheet.Workbook)
                            ?? SheetView.ColorHex(style.Fill.PatternColor, _sheet.Workbook);
                    if (foreground == null)
                    {
                        string? ink = SheetView.ColorHex(style.Font.FontColor, _sheet.Workbook);
                        // A font color of "#000000" counts as no override, so it never replaces a
                        // later rule's color.
                        if (ink != null && ink != "#000000") foreground = ink;
                    }
                    bold |= style.Font.Bold;
                    italic |= style.Font.Italic;
                    strike |= style.Font.Strikethrough;
                    // StopIfTrue is honored only after a match, and it ends the search for every
                    // later rule, scales and bars included.
                    if (rule.Format.StopIfTrue) break;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // evaluation of an unsupported rule stays invisible
                }
            }

            if (!changed) return null;
            return new ConditionalLook(background, foreground, bold, italic, strike, scale, barSize, dataBar);
        }

        private bool Matches(Rule rule, IXLCell cell)
        {
            var format = rule.Format;
            XLCellValue value = WorkbookDocument.SafeValue(cell);
            switch (format.ConditionalFormatType)
            {
                case XLConditionalFormatType.CellIs:
                    return CellIs(format, cell, value);

                case XLConditionalFormatType.ContainsText:
                    // Empty cells never match ContainsText, StartsWith or EndsWith. For
                    // NotContainsText they match unless the operand is empty.
                    return !cell.IsEmpty() && Text(cell).Contains(Operand(format, 1), StringComparison.CurrentCultureIgnoreCase);
                case XLConditionalFormatType.NotContainsText:
                    return !Text(cell).Contains(Operand(format, 1), StringComparison.CurrentCultureIgnoreCase);
                case XLConditionalFormatType.StartsWith:
                    return !cell.IsEmpty() && Text(cell).StartsWith(Operand(format, 1), StringComparison.CurrentCultureIgnoreCase);
                case XLConditionalFormatType.EndsWith:
                    return !cell.IsEmpty() && Text(cell).EndsWith(Operand(format, 1), StringComparison.CurrentCultureIgnoreCase);
                case XLConditionalFormatType.IsBlank:
                    // Whitespace-only text counts as blank.
                    return Text(cell).Trim().Length == 0;
                case XLConditionalFormatType.NotBlank:
                    return Text(cell).Trim().Length > 0;
                case XLConditionalFormatType.IsError:
                    return value.IsError;
                case XLConditionalFormatType.NotError:
                    return !value.IsError;

                case XLConditionalFormatType.Top10:
                {
                    if (!value.IsNumber) return false;
                    // The sorted numbers of all the rule's blocks are built on first use and
                    // shared by Top10, average, scale and bar.
                    var ordered = rule.Numbers ??= Numbers(rule);
                    if (ordered.Count == 0) return false;
                    // The rank defaults to 10 and is at least 1. With Percent, 25 numbers at 10%
                    // give floor(2.5) = 2. Ties with the cut value also match.
                    int count = (int)Math.Max(1, ParseNumber(Operand(format, 1)) ?? 10);
                    int cut = format.Percent
                        ? Math.Max(1, (int)Math.Floor(ordered.Count * count / 100.0))
                        : Math.Min(count, ordered.Count);
                    double number = value.GetNumber();
                    return format.Bottom
                        ? number <= ordered[cut - 1]
                        : number >= ordered[ordered.Count - cut];
                }

                case XLConditionalFormatType.AboveAverage:
                {
                    if (!value.IsNumber) return false;
                    var ordered = rule.Numbers ??= Numbers(rule);
                    if (ordered.Count == 0) return false;
                    double average = ordered.Average();
                    return format.Bottom ? value.GetNumber() < average : value.GetNumber() > average;
                }

                case XLConditionalFormatType.IsUnique:
                case XLConditionalFormatType.IsDuplicate:
                {
                    if (cell.IsEmpty()) return false;
                    // Text is counted without case under the current culture, so "Abc" and "abc"
                    // are duplicates.
                    bool duplicate = (rule.TextCounts ??= Counts(rule)).TryGetValue(Text(cell), out int count) && count > 1;
                    return format.ConditionalFormatType is XLConditionalFormatType.IsDuplicate ? duplicate : !duplicate;
                }

                case XLConditionalFormatType.Expression:
                {
                    // Quotes are kept so that string literals reach the evaluator intact.
                    string formula = Operand(format, 1, keepQuotes: true).TrimStart('=');
                    if (formula.Length == 0) return false;
                    // References are relative to the block's top-left cell; evaluate them
                    // from this cell by shifting them to its own position.
                    var block = rule.Blocks[0];
                    // A formula written as A1>5 for a block starting at B2 is evaluated at D5 as
                    // C4>5: 3 rows down and 2 columns right.
                    string shifted = ShiftReferences(formula, cell.Address.RowNumber - block.FirstRow,
                        cell.Address.ColumnNumber - block.FirstColumn);
                    return IsTrue(_sheet.Evaluate(shifted, cell.Address.ToString()!));
                }

                case XLConditionalFormatType.TimePeriod:
                    // Only the day counts; the time of day is ignored.
                    return value.IsDateTime && InPeriod(value.GetDateTime().Date, format.TimePeriod);

                default:
                    return false;
            }
        }

        private bool CellIs(IXLConditionalFormat format, IXLCell cell, XLCellValue value)
        {
            // An empty cell never matches, not even for NotEqual.
            if (cell.IsEmpty()) return false;
            var operand = Resolve(format, 1, cell);
            var second = Resolve(format, 2, cell);
            int order = Compare(value, operand);
            // Between and NotBetween include their bounds, and the bounds may be given in either
            // order.
            return format.Operator switch
            {
                XLCFOperator.Equal => order == 0,
                XLCFOperator.NotEqual => order != 0,
                XLCFOperator.GreaterThan => order > 0,
                XLCFOperator.LessThan => order < 0,
                XLCFOperator.EqualOrGreaterThan => order >= 0,
                XLCFOperator.EqualOrLessThan => order <= 0,
                XLCFOperator.Between => Compare(value, Min(operand, second)) >= 0 && Compare(value, Max(operand, second)) <= 0,
                XLCFOperator.NotBetween => Compare(value, Min(operand, second)) < 0 || Compare(value, Max(operand, second)) > 0,
                _ => false
            };

            int Compare(XLCellValue left, XLCellValue right)
            {
                // A date is compared with a number as an OLE date serial. Numbers sort before
                // text. Everything else compares the cell's text without case.
                if (left.IsNumber && right.IsNumber)
                    return left.GetNumber().CompareTo(right.GetNumber());
                if (left.IsDateTime && right.IsNumber)
                    return left.GetDateTime().ToOADate().CompareTo(right.GetNumber());
                if (left.IsNumber && right.IsText) return -1;
                if (left.IsText && right.IsNumber) return 1;
                return string.Compare(Text(cell), right.IsText ? right.GetText() : right.ToString(),
                    StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// The operands are reordered only when both are numbers; otherwise they keep the given
        /// order.
        /// </summary>
        private static XLCellValue Min(XLCellValue a, XLCellValue b) =>
            a.IsNumber && b.IsNumber && b.GetNumber() < a.GetNumber() ? b : a;

        private static XLCellValue Max(XLCellValue a, XLCellValue b) =>
            a.IsNumber && b.IsNumber && b.GetNumber() < a.GetNumber() ? a : b;

        private XLCellValue Resolve(IXLConditionalFormat format, int key, IXLCell cell)
        {
            // A missing or empty operand is Blank.
            if (!format.Values.TryGetValue(key, out XLFormula? formula) || formula == null || string.IsNullOrEmpty(formula.Value))
                return Blank.Value;
            string text = formula.Value.Trim();
            // Numbers parse with the invariant culture, so "1.5" is a number and "1,5" is not.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            // A quoted literal loses its outer quotes and doubled quotes collapse, so "a""b"
            // becomes a"b.
            if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                return text[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
            // Formulas are evaluated relative to the cell being formatted.
            if (formula.IsFormula || text.StartsWith('='))
                return _sheet.Evaluate(text.TrimStart('=')!, cell.Address.ToString()!);
            return text;
        }

        private static string Operand(IXLConditionalFormat format, int key, bool keepQuotes = false)
        {
            if (!format.Values.TryGetValue(key, out XLFormula? formula) || formula?.Value == null)
                return string.Empty;
            string text = formula.Value.Trim();
            if (!keepQuotes && text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                return text[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
            return text;
        }

        private static double? ParseNumber(string text) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                ? number : null;

        private static string Text(IXLCell cell) => WorkbookDocument.SafeText(cell);

        /// <summary>
        /// TRUE or any non-zero number counts as true; text, blanks and errors are false.
        /// </summary>
        private static bool IsTrue(XLCellValue value) =>
            (value.IsBoolean && value.GetBoolean()) || (value.IsNumber && Math.Abs(value.GetNumber()) > double.Epsilon);

        private string? ScaleColor(Rule rule, IXLCell cell)
        {
            XLCellValue value = WorkbookDocument.SafeValue(cell);
            if (!value.IsNumber) return null;
            var numbers = rule.Numbers ??= Numbers(rule);
            if (numbers.Count == 0) return null;
            var format = rule.Format;

            var stops = new List<(double At, System.Drawing.Color Colour)>();
            foreach (int key in format.Colors.Keys.OrderBy(key => key))
            {
                string? hex = SheetView.ColorHex(format.Colors[key], _sheet.Workbook);
                if (hex != null) stops.Add((Threshold(rule, key, numbers, cell), System.Drawing.ColorTranslator.FromHtml(hex)));
            }
            // At least two stops with a resolvable color are needed to blend.
            if (stops.Count < 2) return null;

            double number = value.GetNumber();
            // Values below the first stop take its color. Values beyond the last stop are clamped
            // in the last segment and take the last color.
            if (number <= stops[0].At) return Hex(stops[0].Colour);
            for (int i = 1; i < stops.Count; i++)
            {
                var (low, lowColour) = stops[i - 1];
                var (high, highColour) = stops[i];
                if (number <= high || i == stops.Count - 1)
                {
                    // With stops at 0 and 100, a value of 25 lies a quarter of the way along each
                    // channel. Equal stops give the upper color.
                    double fraction = high - low < 1e-12 ? 1 : Math.Clamp((number - low) / (high - low), 0, 1);
                    return Hex(System.Drawing.Color.FromArgb(
                        (int)Math.Round(lowColour.R + (highColour.R - lowColour.R) * fraction),
                        (int)Math.Round(lowColour.G + (highColour.G - lowColour.G) * fraction),
                        (int)Math.Round(lowColour.B + (highColour.B - lowColour.B) * fraction)));
                }
            }
            return Hex(stops[^1].Colour);
        }

        private double? DataBar(Rule rule, IXLCell cell)
        {
            XLCellValue value = WorkbookDocument.SafeValue(cell);
            if (!value.IsNumber) return null;
            var numbers = rule.Numbers ??= Numbers(rule);
            if (numbers.Count == 0) return null;
            // The low end is never above 0, so bars of positive data grow from zero.
            double low = Math.Min(0, Threshold(rule, 1, numbers, cell));
            double high = Threshold(rule, 2, numbers, cell);
            // Equal ends give a full bar.
            if (high - low < 1e-12) return 1;
            // The result runs from 0.1 to 1. With low 0 and high 200, a value of 50 gives 0.1 +
            // 0.9 × 0.25 = 0.325.
            return 0.1 + 0.9 * Math.Clamp((value.GetNumber() - low) / (high - low), 0, 1);
        }

        /* The boundary values of a scale or data bar come from its content type: a
         * minimum or maximum of the data, an explicit number, a formula, or a percentile. */
        private double Threshold(Rule rule, int key, List<double> numbers, IXLCell cell)
        {
            var format = rule.Format;
            // With no configured content type, key 1 is the minimum and any other key the maximum.
            XLCFContentType type = format.ContentTypes.TryGetValue(key, out var configured)
                ? configured
                : key == 1 ? XLCFContentType.Minimum : XLCFContentType.Maximum;
            string text = Operand(format, key);
            double lowest = numbers[0], highest = numbers[^1];
            switch (type)
            {
                case XLCFContentType.Minimum:
                    return lowest;
                case XLCFContentType.Maximum:
                    return highest;
                case XLCFContentType.Number:
                    // A number that does not parse falls back to the lowest value.
                    return ParseNumber(text) ?? lowest;
                case XLCFContentType.Percent:
                    // Linear between the lowest and highest value, 50 by default: with lowest 10
                    // and highest 30, 25 gives 15.
                    return lowest + (highest - lowest) * (ParseNumber(text) ?? 50) / 100;
                case XLCFContentType.Percentile:
                {
                    // The position is interpolated between neighbors. With 5 numbers, 50 is
                    // position 2, the middle number; with 4 numbers, 25 is position 0.75.
                    double position = (numbers.Count - 1) * Math.Clamp(ParseNumber(text) ?? 50, 0, 100) / 100;
                    int below = (int)Math.Floor(position);
                    int above = Math.Min(numbers.Count - 1, below + 1);
                    return numbers[below] + (numbers[above] - numbers[below]) * (position - below);
                }
                case XLCFContentType.Formula:
                {
                    XLCellValue result = _sheet.Evaluate(text.TrimStart('=')!, cell.Address.ToString()!);
                    return result.IsNumber ? result.GetNumber() : lowest;
                }
                default:
                    return lowest;
            }
        }

        private List<double> Numbers(Rule rule)
        {
            var numbers = new List<double>();
            foreach (CellBlock block in rule.Blocks)
            {
                foreach (IXLCell cell in Cells(block))
                {
                    var value = WorkbookDocument.SafeValue(cell);
                    if (value.IsNumber) numbers.Add(value.GetNumber());
                }
            }
            numbers.Sort();
            return numbers;
        }

        private Dictionary<string, int> Counts(Rule rule)
        {
            var counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (CellBlock block in rule.Blocks)
            {
                foreach (IXLCell cell in Cells(block))
                {
                    if (cell.IsEmpty()) continue;
                    string text = Text(cell);
                    counts[text] = counts.TryGetValue(text, out int count) ? count + 1 : 1;
                }
            }
            return counts;
        }

        private IEnumerable<IXLCell> Cells(CellBlock block) =>
            _sheet.Range(block.FirstRow, block.FirstColumn, block.LastRow, block.LastColumn).CellsUsed().Take(200_000);

        /* The week runs from Sunday to the following Saturday. */
        private static bool InPeriod(DateTime date, XLTimePeriod period)
        {
            // sunday is the most recent Sunday, which is today on a Sunday.
            DateTime now = DateTime.Today, sunday = now.AddDays(-(int)now.DayOfWeek), month = new(now.Year, now.Month, 1);
            return period switch
            {
                XLTimePeriod.Today => date == now,
                XLTimePeriod.Yesterday => date == now.AddDays(-1),
                XLTimePeriod.Tomorrow => date == now.AddDays(1),
                XLTimePeriod.InTheLast7Days => date > now.AddDays(-7) && date <= now,
                XLTimePeriod.ThisWeek => date >= sunday && date < sunday.AddDays(7),
                XLTimePeriod.LastWeek => date >= sunday.AddDays(-7) && date < sunday,
                XLTimePeriod.NextWeek => date >= sunday.AddDays(7) && date < sunday.AddDays(14),
                XLTimePeriod.ThisMonth => date >= month && date < month.AddMonths(1),
                XLTimePeriod.LastMonth => date >= month.AddMonths(-1) && date < month,
                XLTimePeriod.NextMonth => date >= month.AddMonths(1) && date < month.AddMonths(2),
                _ => false
            };
        }

        private static string Hex(System.Drawing.Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        /* The relative references of a shared conditional-format formula are written
         * for the block's top-left cell. Each is moved to another cell's own position,
         * leaving anchored ($) references and quoted text untouched. */
        internal static string ShiftReferences(string formula, int rows, int columns)
        {
            // A zero shift returns the formula unchanged.
            if (rows == 0 && columns == 0) return formula;
            return ReferencePattern().Replace(formula, match =>
            {
                // A quoted string matches as a whole and is returned as is, so text that looks
                // like a reference is never shifted.
                if (match.Value.StartsWith('"')) return match.Value;
                string letter = match.Groups["column"].Value;
                int row = int.Parse(match.Groups["row"].Value, CultureInfo.InvariantCulture);
                int column = XLHelper.GetColumnNumberFromLetter(letter);
                if (match.Groups["fixColumn"].Length == 0)
                    column = Math.Clamp(column + columns, 1, XLHelper.MaxColumnNumber);
                if (match.Groups["fixRow"].Length == 0)
                    row = Math.Clamp(row + rows, 1, XLHelper.MaxRowNumber);
                return match.Groups["fixColumn"].Value + WorkbookDocument.ColumnName(column) +
                    match.Groups["fixRow"].Value + row.ToString(CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// A reference must not follow a letter, digit, underscore, $ or dot, and must not be
        /// followed by a letter, digit, underscore or "(". So LOG10( is not shifted. Only upper
        /// case column letters match.
        /// </summary>
        [GeneratedRegex("\"(?:[^\"]|\"\")*\"|(?<![A-Za-z0-9_$.])(?<fixColumn>\\$?)(?<column>[A-Z]{1,3})(?<fixRow>\\$?)(?<row>[0-9]{1,7})(?![A-Za-z0-9_(])")]
        private static partial Regex ReferencePattern();

        /// <summary>
        /// A format with its clipped blocks, plus number and text caches that are built on first
        /// use.
        /// </summary>
        private sealed class Rule
        {
            public Rule(IXLConditionalFormat format, List<CellBlock> blocks) => (Format, Blocks) = (format, blocks);
            public IXLConditionalFormat Format { get; }
            public List<CellBlock> Blocks { get; }
            public List<double>? Numbers { get; set; }
            public Dictionary<string, int>? TextCounts { get; set; }

            public bool Contains(int row, int column)
            {
                foreach (CellBlock block in Blocks)
                    if (block.Contains(row, column)) return true;
                return false;
            }
        }
    }

    public readonly record struct CellRef(int Row, int Column)
    {
        public string Address => WorkbookDocument.ColumnName(Column) + Row.ToString(CultureInfo.InvariantCulture);
    }
}
