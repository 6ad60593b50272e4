/*
 * Runs a modal dialog that edits four page margins and the orientation for one paper size. Margins
 * are held in points and shown in the number boxes divided by a points-per-unit factor for inches
 * or centimetres. Each margin, orientation or unit change funnels into Refresh, which redraws the
 * preview. Refresh enables OK only while Current leaves at least MinimumBody points of body across
 * and down the page. ShowAsync opens the dialog over its owner and returns what Apply stored, or
 * null when the dialog closes any other way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Threading.Tasks;
using TriEdit.Avalonia.Controls;

namespace TriEdit.Avalonia.Views;

/// <summary>The File ribbon's Page Setup, with the page drawn where the margins will reach on it.</summary>
internal sealed partial class PageSetupWindow : Window
{
    /// <summary>The narrowest body, in points, that the margins must leave across and down the page.</summary>
    public const double MinimumBody = 72;

    private readonly TriEdit.Core.Models.DocumentPaperSize _paper;
    /// <summary>
    /// The opening margins; Points hands these back exactly for any box whose shown number was left
    /// unchanged.
    /// </summary>
    private readonly TriEdit.Core.Documents.PageMargins _original;
    private readonly NumericUpDown _top, _bottom, _left, _right;
    private readonly ComboBox _units;
    private readonly RadioButton _portrait, _landscape;
    private readonly MarginPreview _preview;
    private readonly TextBlock _problem;
    private readonly Button _ok;
    /// <summary>
    /// Points in one shown unit: MinimumBody for inches, or 72 ÷ 2.54 for centimetres.
    /// </summary>
    private double _pointsPerUnit;
    private bool _updating;
    /// <summary>
    /// Stays null unless Apply accepts valid margins, which is how ShowAsync tells OK apart from
    /// Cancel.
    /// </summary>
    private (TriEdit.Core.Documents.PageMargins Margins, bool Landscape)? _result;

    private static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    private static NumericUpDown NumberBox() => new()
    {
        Minimum = 0, Maximum = 20, FormatString = "0.##",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Reads the landscape radio button, so the size follows the current choice rather than the
    /// opening one.
    /// </summary>
    private Size PageSizeInPoints() => PageSizeInPoints(_paper, _landscape.IsChecked == true);

    internal static Size PageSizeInPoints(TriEdit.Core.Models.DocumentPaperSize paper, bool landscape)
    {
        (double width, double height) = TriEdit.Core.Models.DocumentPageSetup.GetPageSize(paper, landscape);
        double scale = 0.8754052802223252;
        return new Size(width * scale, height * scale);
    }

    /// <summary>
    /// Centimetres are preferred only for A4 paper in a region that uses the metric system.
    /// </summary>
    internal static bool PrefersCentimetres(TriEdit.Core.Models.DocumentPaperSize paper) =>
        paper == TriEdit.Core.Models.DocumentPaperSize.A4 && RegionInfo.CurrentRegion.IsMetric;

    /// <summary>
    /// Divides by 72 for inches, then multiplies by 2.54 for centimetres: 108 points shows as 1.5"
    /// or 3.81 cm, in the current culture's number format.
    /// </summary>
    internal static string FormatMargin(double points, bool centimetres) => centimetres
        ? (points / MinimumBody * 2.54).ToString("0.##", CultureInfo.CurrentCulture) + " cm"
        : (points / MinimumBody).ToString("0.##", CultureInfo.CurrentCulture) + "\"";

    private void Show(TriEdit.Core.Documents.PageMargins margins)
    {
        // Refresh returns early while this is set, so it runs once at the end instead of on boxes
        // still holding old-unit values.
        _updating = true;
        bool inches = _pointsPerUnit == MinimumBody;
        // Inches step by 0.1 up to 20, centimetres by 0.25 up to 50.
        decimal step = inches ? 0.1m : 0.25m;
        foreach ((NumericUpDown box, double points) in new[] { (_top, margins.Top), (_bottom, margins.Bottom), (_left, margins.Left), (_right, margins.Right) })
        {
            box.Increment = step;
            box.Maximum = inches ? 20 : 50;
            // Rounded to hundredths to match the 0.## display, the same rounding Points compares
            // against.
            box.Value = System.Math.Round((decimal)(points / _pointsPerUnit), 2);
        }
        _updating = false;
        Refresh();
    }

    private static void AddField(string label, NumericUpDown box, int row, int column, Grid fields)
    {
        TextBlock caption = new()
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, column);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, column + 1);
        fields.Children.Add(caption);
        fields.Children.Add(box);
    }

    private void Apply(object? _, RoutedEventArgs e)
    {
        TriEdit.Core.Documents.PageMargins? margins = Current();
        if (margins is not null)
        {
            // Apply closes only with valid margins, while Cancel and Escape close with _result
            // still null.
            _result = (margins, _landscape.IsChecked == true);
            Close();
        }
    }

    private void Cancel(object? _, RoutedEventArgs e) => Close();

    private void OnMarginChanged(object? _, NumericUpDownValueChangedEventArgs e) => Refresh();

    private void OnPortraitChanged(object? _, RoutedEventArgs e) => Refresh();

    private void OnLandscapeChanged(object? _, RoutedEventArgs e) => Refresh();

    private void OnUnitsChanged(object? _, SelectionChangedEventArgs e)
    {
        // Reads the margins in the old unit before _pointsPerUnit changes. Without validation,
        // oversized margins survive the switch, and the preview's last margins stand in when a box
        // is empty.
        TriEdit.Core.Documents.PageMargins margins = Current(validate: false) ?? _preview.Margins;
        _pointsPerUnit = _units.SelectedIndex == 1 ? 28.346456692913385 : MinimumBody;
        Show(margins);
    }

    private void FocusFirstMargin(object? _, EventArgs e)
    {
        _top.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Also refreshes, so OK and the warning match the values in the boxes at this point.
        Refresh();
    }

    private void CloseOnEscape(object? _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private TriEdit.Core.Documents.PageMargins? Current(bool validate = true)
    {
        // Any empty box gives null, which Refresh reports as a missing number.
        if (_top.Value is not { } topValue || _bottom.Value is not { } bottomValue ||
            _left.Value is not { } leftValue || _right.Value is not { } rightValue) return null;
        // PageMargins takes left, top, right, bottom in that order.
        TriEdit.Core.Documents.PageMargins margins = new(Points(leftValue, _original.Left), Points(topValue, _original.Top),
            Points(rightValue, _original.Right), Points(bottomValue, _original.Bottom));
        if (!validate) return margins;
        // A 600-point-wide page with 270-point side margins leaves 60 points across, under
        // MinimumBody, so the result is null.
        Size page = PageSizeInPoints();
        return page.Width - margins.Left - margins.Right >= MinimumBody &&
               page.Height - margins.Top - margins.Bottom >= MinimumBody ? margins : null;
    }

    /// <summary>A setting left alone returns the margin's own measurement rather than that measurement rounded to
    /// hundredths of a unit and back. Only a setting the writer actually changed is rounded.</summary>
    private double Points(decimal value, double original)
    {
        // 72 points shows as 1.00 inch, so a box still at 1.00 returns exactly 72.
        if (value == System.Math.Round((decimal)(original / _pointsPerUnit), 2)) return original;
        double points = (double)value * _pointsPerUnit;
        double rounded = System.Math.Round(points);
        // The tolerance is 0.2 points: 2.54 cm gives about 72.0000 points and snaps to 72, while
        // 1.1 inches gives 79.2, too far from 79, so it is kept to two decimals.
        return System.Math.Abs(points - rounded) < MinimumBody / 360 ? rounded : System.Math.Round(points, 2);
    }

    private void Refresh()
    {
        if (_updating) return;
        Size page = PageSizeInPoints();
        _preview.PageSize = page;
        // Unvalidated margins keep the preview in step even when they are too wide; the validated
        // call then decides OK and the warning.
        TriEdit.Core.Documents.PageMargins? margins = Current(validate: false);
        if (margins is not null) _preview.Margins = margins;
        bool usable = Current() is not null;
        _ok.IsEnabled = usable;
        _problem.IsVisible = !usable;
        // The message depends on which check failed: an empty box, or too little body left.
        _problem.Text = margins is null
            ? "Type a number in each margin."
            : "The margins leave no room for text. Make them smaller, so at least an inch is left across and down the page.";
        // The page drawn the way it lies.
        bool isLandscape = _landscape.IsChecked == true;
        _preview.Width = isLandscape ? 190 : 150;
        _preview.Height = isLandscape ? 150 : 190;
    }

    public static async Task<(TriEdit.Core.Documents.PageMargins Margins, bool Landscape)?> ShowAsync(
        Window owner, TriEdit.Core.Documents.PageMargins margins, bool landscape,
        TriEdit.Core.Models.DocumentPaperSize paper)
    {
        PageSetupWindow window = new(margins, landscape, paper)
        {
            RequestedThemeVariant = owner.ActualThemeVariant
        };
        await window.ShowDialog(owner);
        return window._result;
    }

    internal static PageSetupWindow ForTests(TriEdit.Core.Documents.PageMargins margins, bool landscape,
        TriEdit.Core.Models.DocumentPaperSize paper) => new(margins, landscape, paper);

    internal void SetForTests(double top, double bottom, double left, double right, bool landscape)
    {
        // Sets both buttons, so the visible choice agrees with PageSizeInPoints, which reads only
        // _landscape.
        _landscape.IsChecked = landscape;
        _portrait.IsChecked = !landscape;
        _top.Value = (decimal)top;
        _bottom.Value = (decimal)bottom;
        _left.Value = (decimal)left;
        _right.Value = (decimal)right;
    }

    /// <summary>
    /// Mirrors the OK button, which Refresh enables only for margins that pass Current's check.
    /// </summary>
    internal bool CanApply => _ok.IsEnabled;

    internal TriEdit.Core.Documents.PageMargins? MarginsForTests => Current();

    /// <summary>
    /// Index 1 is the choice OnUnitsChanged maps to 72 ÷ 2.54 points per unit.
    /// </summary>
    internal void UseCentimetres() => _units.SelectedIndex = 1;
}
