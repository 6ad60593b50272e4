/*
 * Builds the cell styles that the gallery shows and ApplyCellStyle looks up by name. Fixed styles
 * come first, then themed accent fills derived from six base colours, then the number formats. The
 * gallery groups this list in the order it is built, so that order also sets the order of groups
 * and tiles. A null field means ApplyCellStyle leaves that property unset or uses its default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    static List<SheetCellStyle> BuildCellStyles()
    {
        // Heading sizes shrink by level (15, 13, 11), and their bottom borders thin from Thick to
        // Medium, while Heading 4 has no border.
        var styles = new List<SheetCellStyle>
        {
            // name, group, fill, text, bold, italic, size, box, top, bottom, border color, number format
            new("Normal", "Good, Bad and Neutral", null, null, false, false, null, null, null, null, null, null),
        new("Bad", "Good, Bad and Neutral", "#FFC7CE", "#9C0006", false, false, null, null, null, null, null, null),
        new("Good", "Good, Bad and Neutral", "#C6EFCE", "#006100", false, false, null, null, null, null, null, null),
        new("Neutral", "Good, Bad and Neutral", "#FFEB9C", "#9C5700", false, false, null, null, null, null, null, null),
        new("Calculation", "Data and Model", "#F2F2F2", "#FA7D00", true, false, null, XLBorderStyleValues.Thin, null, null, "#7F7F7F", null),
        new("Check Cell", "Data and Model", "#A5A5A5", "#FFFFFF", true, false, null, XLBorderStyleValues.Double, null, null, "#3F3F3F", null),
        new("Explanatory Text", "Data and Model", null, "#7F7F7F", false, true, null, null, null, null, null, null),
        new("Input", "Data and Model", "#FFCC99", "#3F3F76", false, false, null, XLBorderStyleValues.Thin, null, null, "#7F7F7F", null),
        new("Linked Cell", "Data and Model", null, "#FA7D00", false, false, null, null, null, XLBorderStyleValues.Double, "#FF8001", null),
        new("Note", "Data and Model", "#FFFFCC", null, false, false, null, XLBorderStyleValues.Thin, null, null, "#B2B2B2", null),
        new("Output", "Data and Model", "#F2F2F2", "#3F3F3F", true, false, null, XLBorderStyleValues.Thin, null, null, "#3F3F3F", null),
        new("Warning Text", "Data and Model", null, "#FF0000", false, false, null, null, null, null, null, null),
        new("Heading 1", "Titles and Headings", null, "#44546A", true, false, 15, null, null, XLBorderStyleValues.Thick, "#4472C4", null),
        new("Heading 2", "Titles and Headings", null, "#44546A", true, false, 13, null, null, XLBorderStyleValues.Thick, "#A2B8E1", null),
        new("Heading 3", "Titles and Headings", null, "#44546A", true, false, 11, null, null, XLBorderStyleValues.Medium, "#8EA9DB", null),
        new("Heading 4", "Titles and Headings", null, "#44546A", true, false, 11, null, null, null, null, null),
        new("Title", "Titles and Headings", null, "#44546A", false, false, 18, null, null, null, null, null),
        new("Total", "Titles and Headings", null, null, true, false, null, null, XLBorderStyleValues.Thin, XLBorderStyleValues.Double, "#4472C4", null),
        };

        // Each base accent colour is mixed toward white at each of four strengths, giving 24
        // themed styles.
        var colors = new[] { "#4472C4", "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47" };
        // Each tone pairs a name prefix with the share of the gap to 255 that is added to every
        // channel; the empty label with 0.0 keeps the base colour.
        var tones = new[] { ("20%", 0.8), ("40%", 0.6), ("60%", 0.4), (string.Empty, 0.0) };
        foreach (var (label, toward) in tones)
        {
            // For #4472C4 at 0.8: red 68 gives 68 + 187 * 0.8 = 217.6, rounded to 218 (DA); green
            // 114 gives 226.8, rounded to 227 (E3); blue 196 gives 243.2, rounded to 243 (F3); so
            // the fill is #DAE3F3.
            int Mix(int channel) => (int)Math.Round(channel + (255 - channel) * toward);
            for (var i = 0; i < colors.Length; i++)
            {
                var color = ColorTranslator.FromHtml(colors[i]);
                var fill = $"#{Mix(color.R):X2}{Mix(color.G):X2}{Mix(color.B):X2}";
                // Names come out as "20% - Accent1" or plain "Accent1". Tones at 0.6 or above (20%
                // and 40%) get black text, and the darker 60% and base fills get white text.
                styles.Add(new SheetCellStyle(
                    label.Length == 0 ? $"Accent{i + 1}" : $"{label} - Accent{i + 1}",
                    "Themed Cell Styles", fill, toward >= 0.6 ? "#000000" : "#FFFFFF", false, false,
                    null, null, null, null, null, null));
            }
        }

        // Number-format styles set only the format string, so ApplyCellStyle changes nothing else
        // on the cell.
        styles.Add(new SheetCellStyle("Comma", "Number Format", null, null, false, false, null, null, null, null, null, "_(* #,##0.00_);_(* (#,##0.00);_(* \"-\"??_);_(@_)"));
        styles.Add(new SheetCellStyle("Comma [0]", "Number Format", null, null, false, false, null, null, null, null,
            null, "_(* #,##0_);_(* (#,##0);_(* \"-\"_);_(@_)"));
        // Currency builds its pattern through AccountingFormat with a dollar sign, while Currency
        // [0] spells its pattern out in full.
        styles.Add(new SheetCellStyle("Currency", "Number Format", null, null, false, false, null, null, null, null,
            null, AccountingFormat("$")));
        styles.Add(new SheetCellStyle("Currency [0]", "Number Format", null, null, false, false, null,
            null, null, null, null, "_(\"$\"* #,##0_);_(\"$\"* (#,##0);_(\"$\"* \"-\"_);_(@_)"));
        styles.Add(new SheetCellStyle("Percent", "Number Format", null, null, false, false, null, null, null, null,
            null, "0%"));
        return styles;
    }
}
