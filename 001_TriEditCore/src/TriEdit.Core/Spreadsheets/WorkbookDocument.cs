using System.Globalization;
using ClosedXML.Excel;

namespace TriEdit.Core.Spreadsheets;

/// <summary>The open workbook. Snapshots make undo and redo simple.</summary>
public sealed class WorkbookDocument : IDisposable
{
    /// <summary>Charts that came from the opened workbook. Shown, not edited.</summary>
    public List<SpreadsheetChart> Charts { get; } = new();

    public WorkbookDocument(XLWorkbook workbook) => Workbook = workbook;

    /// <summary>The live workbook. Changes to it mark the document dirty.</summary>
    public XLWorkbook Workbook { get; private set; }

    /// <summary>Note about anything the import could not bring across. Null when clean.</summary>
    public string? ImportNotice { get; set; }

    /// <summary>A new workbook with one sheet, like a fresh spreadsheet.</summary>
    public static WorkbookDocument CreateBlank()
    {
        var wb = new XLWorkbook();
        wb.AddWorksheet("Sheet1");
        return new WorkbookDocument(wb);
    }

    /// <summary>Swap the whole workbook. Used when a file is opened.</summary>
    public void Replace(XLWorkbook workbook, IEnumerable<SpreadsheetChart> charts)
    {
        // Passing the current workbook back must not dispose the instance that stays live.
        if (!ReferenceEquals(workbook, Workbook)) Workbook.Dispose();
        Workbook = workbook;
        Charts.Clear();
        Charts.AddRange(charts);
    }

    /// <summary>A copy of the current workbook that can be put back later.</summary>
    public byte[] Snapshot()
    {
        var buffer = new MemoryStream();
        // Runs the same preparation as saving, so a snapshot restores exactly what a saved file
        // would hold.
        PrepareForSaving(Workbook);
        Workbook.SaveAs(buffer);
        return buffer.ToArray();
    }

    /// <summary>Everything written into the sheet displays as expected, and the
    /// file this becomes agrees with the sheet. The value of a text rule in
    /// conditional formatting that is held as a formula is written back anew.
    /// </summary>
    public static void PrepareForSaving(XLWorkbook workbook)
    {
        foreach (var sheet in workbook.Worksheets)
        {
            foreach (var rule in sheet.ConditionalFormats)
            {
                if (rule.ConditionalFormatType is not (XLConditionalFormatType.ContainsText or XLConditionalFormatType.NotContainsText
                        or XLConditionalFormatType.StartsWith or XLConditionalFormatType.EndsWith)) continue;
                if (rule.Values.TryGetValue(1, out var value) && value is { IsFormula: true } &&
                    value.Value is { } text)
                {
                    rule.Values[1] = new XLFormula(text);
                }
            }
        }
    }

    /// <summary>Bring back a saved copy.</summary>
    public static XLWorkbook Restore(byte[] snapshot) => new(new MemoryStream(snapshot, writable: false));

    public void Dispose() => Workbook.Dispose();

    /// <summary>A sheet name that is not already taken.</summary>
    public string NewSheetName(string prefix = "Sheet")
    {
        // Starts at count + 1, so a one-sheet workbook suggests Sheet2, then steps past names
        // already taken.
        var index = Workbook.Worksheets.Count + 1;
        while (true)
        {
            var candidate = prefix + index.ToString(CultureInfo.InvariantCulture);
            if (!Workbook.Worksheets.Contains(candidate)) return candidate;
            index++;
        }
    }

    /// <summary>What, if anything, is wrong with a formula, spelled out for a
    /// person. A formula that only lacks its closing brackets comes back with
    /// them added.</summary>
    public static (string Input, string? Problem) CheckFormulaInput(IXLWorksheet sheet, string input,
        string? cellAddress = null)
    {
        input ??= string.Empty;
        if (input.Length < 2 || input[0] != '=') return (input, null);

        var formula = input[1..].TrimEnd();
        var problem = FormulaProblem(sheet, formula, cellAddress);
        if (problem is null) return (input, null);

        // Brackets inside quoted text do not count.
        var depth = 0;
        var inText = false;
        foreach (var ch in formula)
        {
            if (ch == '"') inText = !inText;
            else if (!inText && ch == '(') depth++;
            else if (!inText && ch == ')') depth--;
        }

        // Closing brackets are owed whenever more are open than are closed.
        if (depth > 0 && !inText)
        {
            var complete = formula + new string(')', depth);
            if (FormulaProblem(sheet, complete, cellAddress) is null)
                return ("=" + complete, null);
        }

        return (input, problem);
    }

    /// <summary>The cell's value, or #VALUE! when working it out fails.</summary>
    public static XLCellValue SafeValue(IXLCell cell)
    {
        try
        {
            return cell.Value;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return XLError.IncompatibleValue;
        }
    }

    /// <summary>The cell's displayed text, or #VALUE! when working it out fails.</summary>
    public static string SafeText(IXLCell cell)
    {
        try
        {
            return cell.GetFormattedString(null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "#VALUE!";
        }
    }

    private static string? FormulaProblem(IXLWorksheet sheet, string formula, string? cellAddress)
    {
        try
        {
            sheet.Evaluate(formula, cellAddress);
            return null;
        }
        catch (ClosedXML.Excel.CalcEngine.ExpressionParseException ex)
        {
            // Matches the start of the calc engine's message text exactly. If that wording
            // differs, the generic message is shown.
            return ex.Message.StartsWith("Too few parameters", StringComparison.Ordinal)
                ? "a function is missing what it works on, for example =SUM(A1:A10) instead of =SUM()"
                : "it is not complete or has a typing mistake";
        }
        catch (NotImplementedException ex)
        {
            return "TriEdit cannot calculate this kind of formula yet (" + ex.Message.TrimEnd('.') + ")";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure while evaluating counts as no problem. Only parse errors and
            // unsupported functions are reported.
            return null;
        }
    }

    /// <summary>
    /// Put what was typed into a cell. Text that looks like a number becomes a
    /// number, text like TRUE becomes a boolean, anything else is left alone, and
    /// a leading apostrophe forces it as text the way Excel does.
    /// </summary>
    public static void SetCellInput(IXLCell cell, string input, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        input ??= string.Empty;

        if (input.Length == 0)
        {
            cell.Clear(XLClearOptions.Contents);
            return;
        }

        // A lone = is not a formula. It falls through and is stored as text.
        if (input.Length > 1 && input[0] == '=')
        {
            cell.FormulaA1 = input[1..];
            return;
        }

        // Everything after the apostrophe is stored untrimmed. A lone apostrophe stores empty
        // text.
        if (input[0] == '\'')
        {
            cell.Value = input[1..];
            return;
        }

        var trimmed = input.Trim();

        var number = ParseNumber(trimmed, culture);
        if (number is { } value)
        {
            cell.Value = value.Number;
            // Only a cell with no format of its own picks up the implied one, so a format the user
            // chose is kept.
            if (value.Format is not null &&
                cell.Style.NumberFormat.Format is "" or "General")
            {
                cell.Style.NumberFormat.Format = value.Format;
            }
            return;
        }

        // bool.TryParse ignores case and culture, so true and TRUE both become booleans.
        if (bool.TryParse(trimmed, out var boolean))
        {
            cell.Value = boolean;
            return;
        }

        // Only hand something to the date parser when it actually looks like a date.
        // DateTime.TryParse is far too forgiving on its own and turns words into dates.
        if (LooksLikeDate(trimmed) &&
            DateTime.TryParse(trimmed, culture, DateTimeStyles.AllowWhiteSpaces, out var moment))
        {
            cell.Value = moment;
            // A built-in format id other than 0 also counts as a chosen format.
            if (cell.Style.NumberFormat.Format is "" or "General" &&
                cell.Style.NumberFormat.NumberFormatId == 0)
            {
                cell.Style.NumberFormat.Format = moment.TimeOfDay == TimeSpan.Zero
                    ? "yyyy-mm-dd"
                    : "yyyy-mm-dd hh:mm";
            }
            return;
        }

        // The untrimmed input is stored, keeping any surrounding spaces.
        cell.Value = input;
    }

    /// <summary>Reads the things people commonly write in a spreadsheet: 1,234.5,
    /// 50%, £12.00. Returns the number and, when one is implied, a number format
    /// to keep the display matching what was typed.</summary>
    public static (double Number, string? Format)? ParseNumber(string text, CultureInfo culture)
    {
        if (text.Length == 0) return null;

        // A leading zero followed by a digit keeps codes such as 007 as text so the zeros survive.
        // 0.5 still parses because its second character is not a digit.
        if (text.Length > 1 && text[0] == '0' && char.IsDigit(text[1])) return null;

        string? format = null;
        var body = text;
        var percent = false;

        if (body.EndsWith('%'))
        {
            percent = true;
            body = body[..^1].TrimEnd();
            format = body.Contains(culture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal)
                ? "0.00%"
                : "0%";
        }

        var currency = culture.NumberFormat.CurrencySymbol;
        if (!percent &&
            (body.StartsWith(currency, StringComparison.Ordinal) || body.StartsWith('$') ||
             body.StartsWith('€') || body.StartsWith('£')))
        {
            // The culture's symbol is removed at its full length. The other symbols are one
            // character. Example: $12 gives 12 with format "$"#,##0.00.
            var symbol = body.StartsWith(currency, StringComparison.Ordinal) ? currency : body[..1];
            body = body[symbol.Length..].Trim();
            format = "\"" + symbol + "\"#,##0.00";
        }

        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        // The invariant culture is tried only when the current culture rejects the text, so the
        // culture's reading always wins.
        if (!double.TryParse(body, styles, culture, out var number) &&
            !double.TryParse(body, styles, CultureInfo.InvariantCulture, out number))
        {
            return null;
        }

        // NumberStyles.Float accepts the culture's NaN and infinity symbols. These are refused so
        // such words stay text.
        if (double.IsNaN(number) || double.IsInfinity(number)) return null;

        var groupSeparator = culture.NumberFormat.NumberGroupSeparator;
        // Percent and currency formats take precedence over a thousands format. 1,234 gets #,##0
        // and 1,234.5 gets #,##0.00.
        if (format is null && body.Contains(groupSeparator, StringComparison.Ordinal) &&
            groupSeparator.Length > 0)
        {
            format = body.Contains(culture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal)
                ? "#,##0.00"
                : "#,##0";
        }

        // 50% gives 0.5 with format 0%. 12.5% gives 0.125 with format 0.00%.
        return (percent ? number / 100d : number, format);
    }

    private static bool LooksLikeDate(string text)
    {
        // Six characters is the shortest accepted, for example 1/2/24. Longer text is treated as
        // prose.
        if (text.Length is < 6 or > 32) return false;

        // Fewer than two digits cannot make a date.
        if (text.Count(char.IsDigit) < 2) return false;

        return text.Any(char.IsDigit) && (text.Contains('/') || text.Contains('-') ||
               text.Contains('.') || text.Any(char.IsLetter));
    }

    /// <summary>Text to show in, and edit, a cell.</summary>
    public static string GetCellInput(IXLCell cell, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // A formula cell is edited as its formula, not its result.
        if (cell.HasFormula) return "=" + cell.FormulaA1;

        var value = cell.Value;
        return value.Type switch
        {
            XLDataType.Blank => string.Empty,
            XLDataType.Boolean => value.GetBoolean() ? "TRUE" : "FALSE",
            XLDataType.Number => FormatInputNumber(cell, value.GetNumber(), culture),
            XLDataType.DateTime => value.GetDateTime().TimeOfDay == TimeSpan.Zero
                ? value.GetDateTime().ToString("d", culture)
                : value.GetDateTime().ToString("g", culture),
            XLDataType.TimeSpan => value.GetTimeSpan().ToString(),
            XLDataType.Error => cell.GetFormattedString(),
            _ => value.GetText()
        };
    }

    private static string FormatInputNumber(IXLCell cell, double number, CultureInfo culture)
    {
        var format = cell.Style.NumberFormat.Format ?? string.Empty;
        if (format.Contains('%'))
        {
            // A percent-formatted 0.5 is shown as 50%, which ParseNumber reads back as 0.5.
            return (number * 100d).ToString("0.##########", culture) + "%";
        }
        // Shows no group separators and up to 15 decimals, so editing does not lose precision to
        // rounding.
        return number.ToString("0.###############", culture);
    }

    /// <summary>Column number to its letters. 1 is A, 27 is AA.</summary>
    public static string ColumnName(int column)
    {
        var name = string.Empty;
        while (column > 0)
        {
            // Bijective base 26 with no zero digit: 26 is Z and 27 is AA. Zero or a negative
            // number gives an empty string.
            var offset = (column - 1) % 26;
            name = (char)('A' + offset) + name;
            column = (column - 1) / 26;
        }
        return name;
    }
}
