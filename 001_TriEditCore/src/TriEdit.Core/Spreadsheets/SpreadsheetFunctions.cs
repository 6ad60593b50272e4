/*
 * Holds a fixed catalog of worksheet function entries that callers can browse by category or
 * filter by free text, together with a record that places a chart between two cell corners of a
 * named sheet. Both lookups are lazy filters over the single static list, so their results keep
 * the list's order and can be enumerated again. The category lookup treats "Most Used" as a
 * pseudo-category, because no entry carries it as its Category. Instead, it selects entries whose
 * names are in a separate name set. The text search trims its input, matches ordinally without
 * regard to case, and matches every entry when the trimmed text is empty, since an empty substring
 * is always contained; a null text throws because Trim is called on it. The chart record keeps its
 * source range apart from the positional values, as an optional init-only property that stays null
 * unless set.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using TriEdit.Core.Documents;

namespace TriEdit.Core.Spreadsheets;

/// <summary>
/// A worksheet function in the catalog: its name, category, syntax, a short
/// description and an example formula.
/// </summary>
public sealed record SpreadsheetFunction(string Name, string Category, string Syntax, string Description, string Example);

/// <summary>
/// The function catalog.
/// </summary>
public static class SpreadsheetFunctions
{
    /// <summary>The functions in one category, in declaration order; "Most Used" yields the quick-access set.</summary>
    public static IEnumerable<SpreadsheetFunction> InCategory(string category)
        => category == "Most Used"
            ? All.Where(function => MostUsed.Contains(function.Name))
            : All.Where(function => function.Category == category);

    /// <summary>The functions whose name or description holds the text (any case); every function for no text.</summary>
    public static IEnumerable<SpreadsheetFunction> Search(string text)
        => All.Where(function => function.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
            || function.Description.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The categories, with the "Most Used" quick-access set first.</summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        "Most Used", "Math & Trig", "Statistical", "Logical", "Text",
        "Lookup & Reference", "Date & Time", "Financial",
    ];

    /// <summary>
    /// Gives membership for the "Most Used" pseudo-category. The comparison is the default ordinal,
    /// case-sensitive one, so each name must match an entry's Name exactly, as all ten shown here
    /// do. Membership only selects entries and does not order them. The result follows the
    /// catalog's order: SUM, AVERAGE, COUNT, MAX, MIN, COUNTIF, SUMIF, ROUND, IF, VLOOKUP. A name
    /// added here with no matching catalog entry adds nothing to that list.
    /// </summary>
    private static readonly HashSet<string> MostUsed =
        ["SUM", "AVERAGE", "IF", "COUNT", "MAX", "MIN", "VLOOKUP", "COUNTIF", "SUMIF", "ROUND"];

    /// <summary>
    /// Both lookups return entries in this order, so reordering entries changes what callers list.
    /// Entries of one category need not be adjacent. For example, InCategory("Math &amp; Trig")
    /// yields SUM first and then SUMIF onward, skipping the Statistical block between them. Each
    /// Category value must equal one of the Categories strings exactly, because InCategory compares
    /// with ==. An entry whose category is misspelt is still found by Search but never appears
    /// under any category. As a Search example, "count" matches COUNT, COUNTA, COUNTBLANK and
    /// COUNTIF, which it finds by name and description alike.
    /// </summary>
    public static IReadOnlyList<SpreadsheetFunction> All { get; } =
    [
        // Math & Trig
        new("SUM", "Math & Trig", "SUM(number1, [number2], …)", "Adds all the numbers in a range of cells.", "=SUM(A1:A10)"),
        // Statistical
        new("AVERAGE", "Statistical", "AVERAGE(number1, [number2], …)", "Returns the average (arithmetic mean) of its arguments.", "=AVERAGE(B2:B20)"),
        new("COUNT", "Statistical", "COUNT(value1, [value2], …)", "Counts the cells that contain numbers.", "=COUNT(A:A)"),
        new("COUNTA", "Statistical", "COUNTA(value1, [value2], …)", "Counts the cells that are not empty.", "=COUNTA(A1:A50)"),
        new("COUNTBLANK", "Statistical", "COUNTBLANK(range)", "Counts empty cells in a range.", "=COUNTBLANK(A1:A50)"),
        new("MAX", "Statistical", "MAX(number1, [number2], …)", "Returns the largest value.", "=MAX(C2:C30)"),
        new("MIN", "Statistical", "MIN(number1, [number2], …)", "Returns the smallest value.", "=MIN(C2:C30)"),
        new("MEDIAN", "Statistical", "MEDIAN(number1, [number2], …)", "Returns the middle value of the numbers.", "=MEDIAN(A1:A9)"),
        new("STDEV", "Statistical", "STDEV(number1, [number2], …)", "Estimates standard deviation based on a sample.", "=STDEV(A1:A20)"),
        new("COUNTIF", "Statistical", "COUNTIF(range, criteria)", "Counts the cells that meet a condition.", "=COUNTIF(A1:A20, \">10\")"),
        // Math & Trig
        new("SUMIF", "Math & Trig", "SUMIF(range, criteria, [sum_range])", "Adds the cells that meet a condition.", "=SUMIF(A2:A20, \"East\", C2:C20)"),
        new("SUMPRODUCT", "Math & Trig", "SUMPRODUCT(array1, [array2], …)", "Multiplies ranges element by element and adds the products.", "=SUMPRODUCT(B2:B5, C2:C5)"),
        new("PRODUCT", "Math & Trig", "PRODUCT(number1, [number2], …)", "Multiplies all its arguments.", "=PRODUCT(A1:A3)"),
        new("ROUND", "Math & Trig", "ROUND(number, num_digits)", "Rounds a number to a number of digits.", "=ROUND(A1, 2)"),
        new("ROUNDUP", "Math & Trig", "ROUNDUP(number, num_digits)", "Rounds a number up, away from zero.", "=ROUNDUP(A1, 0)"),
        new("ROUNDDOWN", "Math & Trig", "ROUNDDOWN(number, num_digits)", "Rounds a number down, toward zero.", "=ROUNDDOWN(A1, 0)"),
        new("ABS", "Math & Trig", "ABS(number)", "Returns the absolute value of a number.", "=ABS(A1)"),
        new("SQRT", "Math & Trig", "SQRT(number)", "Returns the square root.", "=SQRT(16)"),
        new("POWER", "Math & Trig", "POWER(number, power)", "Raises a number to a power.", "=POWER(2, 8)"),
        new("MOD", "Math & Trig", "MOD(number, divisor)", "Returns the remainder after division.", "=MOD(10, 3)"),
        new("INT", "Math & Trig", "INT(number)", "Rounds a number down to the nearest integer.", "=INT(7.8)"),
        new("PI", "Math & Trig", "PI()", "Returns the value of pi.", "=PI()"),
        new("RAND", "Math & Trig", "RAND()", "Returns a random number between 0 and 1.", "=RAND()"),
        new("RANDBETWEEN", "Math & Trig", "RANDBETWEEN(bottom, top)", "Returns a random whole number between two numbers.", "=RANDBETWEEN(1, 100)"),
        // Logical
        new("IF", "Logical", "IF(logical_test, value_if_true, [value_if_false])", "Returns one value if a condition is true and another if it is false.", "=IF(A1>100, \"High\", \"Low\")"),
        new("AND", "Logical", "AND(logical1, [logical2], …)", "TRUE when all arguments are true.", "=AND(A1>0, B1>0)"),
        new("OR", "Logical", "OR(logical1, [logical2], …)", "TRUE when any argument is true.", "=OR(A1>0, B1>0)"),
        new("NOT", "Logical", "NOT(logical)", "Reverses a logical value.", "=NOT(A1)"),
        new("IFERROR", "Logical", "IFERROR(value, value_if_error)", "Returns a value instead of an error.", "=IFERROR(A1/B1, 0)"),
        // Text
        new("CONCATENATE", "Text", "CONCATENATE(text1, [text2], …)", "Joins several text items into one.", "=CONCATENATE(A1, \" \", B1)"),
        new("LEFT", "Text", "LEFT(text, [num_chars])", "Returns the first characters of a text.", "=LEFT(A1, 3)"),
        new("RIGHT", "Text", "RIGHT(text, [num_chars])", "Returns the last characters of a text.", "=RIGHT(A1, 3)"),
        new("MID", "Text", "MID(text, start_num, num_chars)", "Returns characters from the middle of a text.", "=MID(A1, 2, 3)"),
        new("LEN", "Text", "LEN(text)", "Returns the number of characters.", "=LEN(A1)"),
        new("UPPER", "Text", "UPPER(text)", "Converts text to upper case.", "=UPPER(A1)"),
        new("LOWER", "Text", "LOWER(text)", "Converts text to lower case.", "=LOWER(A1)"),
        new("PROPER", "Text", "PROPER(text)", "Capitalises the first letter of each word.", "=PROPER(A1)"),
        new("TRIM", "Text", "TRIM(text)", "Removes extra spaces.", "=TRIM(A1)"),
        new("TEXT", "Text", "TEXT(value, format_text)", "Formats a number as text.", "=TEXT(A1, \"0.00\")"),
        new("SUBSTITUTE", "Text", "SUBSTITUTE(text, old_text, new_text, [instance_num])", "Replaces text in a string.", "=SUBSTITUTE(A1, \"-\", \"/\")"),
        new("FIND", "Text", "FIND(find_text, within_text, [start_num])", "Finds one text inside another (case-sensitive).", "=FIND(\"@\", A1)"),
        new("VALUE", "Text", "VALUE(text)", "Converts text to a number.", "=VALUE(\"42\")"),
        // Lookup & Reference
        new("VLOOKUP", "Lookup & Reference", "VLOOKUP(lookup_value, table_array, col_index_num, [range_lookup])", "Looks for a value in the first column of a table and returns a value in the same row.", "=VLOOKUP(E2, A2:C50, 3, FALSE)"),
        new("HLOOKUP", "Lookup & Reference", "HLOOKUP(lookup_value, table_array, row_index_num, [range_lookup])", "Looks for a value in the top row of a table.", "=HLOOKUP(\"Q2\", A1:E5, 3, FALSE)"),
        new("INDEX", "Lookup & Reference", "INDEX(array, row_num, [column_num])", "Returns the value at a row and column of a range.", "=INDEX(A2:C10, 3, 2)"),
        new("MATCH", "Lookup & Reference", "MATCH(lookup_value, lookup_array, [match_type])", "Returns the position of a value in a range.", "=MATCH(\"Apples\", A2:A20, 0)"),
        new("ROWS", "Lookup & Reference", "ROWS(array)", "Returns the number of rows in a range.", "=ROWS(A1:A10)"),
        new("COLUMNS", "Lookup & Reference", "COLUMNS(array)", "Returns the number of columns in a range.", "=COLUMNS(A1:D1)"),
        // Date & Time
        new("TODAY", "Date & Time", "TODAY()", "Returns today's date.", "=TODAY()"),
        new("NOW", "Date & Time", "NOW()", "Returns the current date and time.", "=NOW()"),
        new("DATE", "Date & Time", "DATE(year, month, day)", "Returns the date for a year, month and day.", "=DATE(2026, 10, 14)"),
        new("YEAR", "Date & Time", "YEAR(serial_number)", "Returns the year of a date.", "=YEAR(A1)"),
        new("MONTH", "Date & Time", "MONTH(serial_number)", "Returns the month of a date (1–12).", "=MONTH(A1)"),
        new("DAY", "Date & Time", "DAY(serial_number)", "Returns the day of the month (1–31).", "=DAY(A1)"),
        new("WEEKDAY", "Date & Time", "WEEKDAY(serial_number, [return_type])", "Returns the day of the week.", "=WEEKDAY(A1)"),
        // Financial
        new("PMT", "Financial", "PMT(rate, nper, pv, [fv], [type])", "Returns the payment for a loan.", "=PMT(5%/12, 60, 20000)"),
        new("FV", "Financial", "FV(rate, nper, pmt, [pv], [type])", "Returns the future value of an investment.", "=FV(4%/12, 120, -200)"),
    ];
}

/// <summary>
/// A chart placed in a spreadsheet sheet, anchored between two cell corners
/// (column/row).
/// </summary>
public sealed record SpreadsheetChart(
    string SheetName, int FromColumn, int FromRow, int ToColumn, int ToRow, ChartModel Chart)
{
    /// <summary>
    /// The source data this chart was built from, as an A1 range (for example
    /// <c>Sheet1!A1:B13</c>), or null when not known.
    /// </summary>
    public string? SourceRange { get; init; }
}
