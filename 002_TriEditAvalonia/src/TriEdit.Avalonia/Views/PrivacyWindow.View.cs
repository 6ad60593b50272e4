/*
 * Builds the privacy window's whole content in its constructor: a fixed-width dialog whose height
 * follows its content, centred on its owner and kept off the taskbar. The report's four values go
 * into a two-column grid, and a status line is chosen from whether the report was sent and from
 * the current choice. A link-styled button and the Allow and Decline buttons are added below.
 * Their Click handlers and the KeyDown handler live in the other part of this partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Appearance;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

internal sealed partial class PrivacyWindow
{
    /// <summary>The itemized report, where the answer stands, the policy link, and Allow or Decline.</summary>
    private PrivacyWindow(InstallReport report, InstallReportChoice current, bool sent, bool firstRun)
    {
        // Holds the caller's current choice from the start, before any button is pressed.
        _choice = current;
        Title = "Privacy";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // "Auto,*" sizes the label column to the widest label and gives the values the rest of the
        // width.
        var details = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var items = new[] { ("Version", report.Version), ("System", report.OperatingSystem), ("Processor", report.Architecture), ("Language", report.Language) };
        // An Auto row is added before each call, so row index and item index stay equal: the four
        // items fill rows 0 to 3.
        for (var row = 0; row < items.Length; row++)
        {
            details.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            AddDetailRow(details, row, items[row].Item1, items[row].Item2);
        }

        var state = sent ? "The report has been sent. Nothing more is sent."
            : current switch
            {
                InstallReportChoice.Allowed => "You allowed the report; it is sent once, when TriEdit is next online.",
                InstallReportChoice.Declined => "You declined the report; nothing is sent.",
                _ => string.Empty,
            };
        // Zero padding and a transparent background make this button read as link text.
        var policy = new Button { Content = "Read the privacy policy", Padding = new Thickness(0), Background = Brushes.Transparent, Foreground = Brushes.SteelBlue };
        policy.Click += Open_Privacy_Policy;
        var allow = new Button { Content = "Allow", IsDefault = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        allow.Click += Allow_Click;
        var decline = new Button { Content = "Decline", MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        decline.Click += Decline_Click;

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        // firstRun only changes the heading; the rest of the window is the same.
        body.Children.Add(new TextBlock { Text = firstRun ? "Welcome to TriEdit" : "Install report", FontSize = 18, FontWeight = FontWeight.SemiBold });
        body.Children.Add(Paragraph("TriEdit can send one short report when it is installed, so we know which systems it runs on. " +
            "It holds only what is listed below: no documents, no names, no file contents."));
        body.Children.Add(details);
        if (state.Length > 0)
            body.Children.Add(Paragraph(state, 0.75));
        body.Children.Add(policy);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { allow, decline } });
        Content = body;
        KeyDown += On_Key_Down;
    }
}
