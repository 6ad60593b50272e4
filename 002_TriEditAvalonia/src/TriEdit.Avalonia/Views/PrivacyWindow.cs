/*
 * Shows a modal consent dialog for the install report and returns the user's answer. AskAsync
 * builds the window in the owner's theme, awaits ShowDialog, then reads _choice, which only the
 * Allow and Decline handlers set through Choose before closing. Paragraph and AddDetailRow build
 * the text blocks for the itemized report.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TriEdit.Avalonia.Appearance;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The install-report consent screen: what is sent is itemized, and the
/// answer is to allow or decline it.
/// </summary>
internal sealed partial class PrivacyWindow : Window
{
    /// <summary>
    /// Written only by Choose and read by AskAsync after the dialog closes, so it must be assigned
    /// before Close is called.
    /// </summary>
    InstallReportChoice _choice;

    /// <summary>
    /// Builds a wrapping text block with a 20-unit line height; opacity defaults to 0.9, so body
    /// text is slightly dimmed.
    /// </summary>
    static TextBlock Paragraph(string text, double opacity = 0.9) => new()
    {
        Text = text,
        TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        LineHeight = 20,
        Opacity = opacity,
    };

    void Choose(InstallReportChoice choice)
    {
        // Set before Close so that the value is in place when the awaited ShowDialog in AskAsync
        // completes.
        _choice = choice;
        Close();
    }

    /// <summary>
    /// Shows the dialog and returns the chosen answer.
    /// </summary>
    public static async Task<InstallReportChoice> AskAsync(
        Window owner, InstallReport report, InstallReportChoice current,
        bool sent, bool firstRun)
    {
        var window = new PrivacyWindow(report, current, sent, firstRun)
        {
            RequestedThemeVariant = owner.ActualThemeVariant,
        };
        await window.ShowDialog(owner);
        return window._choice;
    }

    internal static PrivacyWindow ForTests(InstallReport report, bool firstRun = true) =>
        new(report, InstallReportChoice.NotAsked, sent: false, firstRun);

    /// <summary>
    /// Puts one label/value pair on the same grid row, with the dimmed label in column 0 and the
    /// bold, wrapping value in column 1.
    /// </summary>
    static void AddDetailRow(Grid details, int row, string label, string value)
    {
        var name = new TextBlock
        {
            Text = label,
            Opacity = 0.75,
            Margin = new global::Avalonia.Thickness(0, 2, 16, 2),
        };
        var content = new TextBlock
        {
            Text = value,
            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Margin = new global::Avalonia.Thickness(0, 2),
        };
        Grid.SetRow(name, row);
        Grid.SetRow(content, row);
        Grid.SetColumn(content, 1);
        details.Children.Add(name);
        details.Children.Add(content);
    }

    async void Open_Privacy_Policy(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The launcher comes from the window's top level; when there is none, the link does
            // nothing.
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher is not null)
            {
                await launcher.LaunchUriAsync(InstallReport.PrivacyPolicy);
            }
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // No browser, or the platform refused the handoff.
        }
    }

    void Allow_Click(object? sender, RoutedEventArgs e) =>
        Choose(InstallReportChoice.Allowed);

    void Decline_Click(object? sender, RoutedEventArgs e) =>
        Choose(InstallReportChoice.Declined);

    void On_Key_Down(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Escape closes without calling Choose, so _choice keeps whatever value it already held.
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Close();
        }
    }
}
