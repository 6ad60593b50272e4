/*
 * Drives the app's small dialogs headlessly: the sheet prompt, the résumé form, the unit converter
 * and the custom sort dialog. Each dialog is started against an owner window without awaiting it,
 * and the open dialog is taken from the owner's OwnedWindows. Input is then fed through the
 * headless key and text helpers, or by setting controls directly. Only then is the dialog's task
 * awaited for its answer.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ClosedXML.Excel;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;
using TriEdit.Core.Services;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

public partial class DialogTests
{
    /// <summary>
    /// Dialogs need a shown owner window; the tests then reach each open dialog through that
    /// owner's OwnedWindows.
    /// </summary>
    private static Window Owner()
    {
        var owner = new Window { Width = 800, Height = 600 };
        owner.Show();
        return owner;
    }

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at the lookup.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>
    /// Select-all first, so the typed text replaces what the box already holds instead of being
    /// added to it.
    /// </summary>
    private static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        window.KeyTextInput(text);
    }

    [AvaloniaFact]
    public async Task Prompt_returns_what_was_typed_and_chosen()
    {
        var owner = Owner();
        // The task is held rather than awaited, because the dialog waits for the input sent below
        // and the test would hang otherwise.
        var answer = PromptWindow.ShowAsync(owner, "New Sheet", "Name the sheet.",
            [new PromptField("Name", "Sheet2"), new PromptField("Position", "End", Options: ["Start", "End"])], "Create");
        var prompt = owner.OwnedWindows.Single();

        // The expected answer is "Budget" alone, so the typing lands in the first field and
        // replaces its default "Sheet2".
        prompt.KeyTextInput("Budget");
        Find<ComboBox>(prompt, _ => true).SelectedItem = "Start";
        // Enter accepts the prompt, and the answers come back in field order.
        prompt.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        Assert.Equal(["Budget", "Start"], (await answer)!);
    }

    [AvaloniaFact]
    public async Task Prompt_closed_with_escape_returns_null()
    {
        var owner = Owner();
        var answer = PromptWindow.AskAsync(owner, "Rename", "Name", "Sheet1");

        // Escape closes the prompt without accepting it, so the awaited answer is null.
        owner.OwnedWindows.Single().KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        Assert.Null(await answer);
    }

    [AvaloniaFact]
    public async Task Resume_form_answers_become_the_resume_document()
    {
        var owner = Owner();
        var answer = ResumeWindow.AskAsync(owner);
        var form = owner.OwnedWindows.Single();
        TextBox Box(string hint) => Find<TextBox>(form, box => box.PlaceholderText == hint);

        // Submitting with no name shows the validation text and leaves the form open.
        ClickButton(form, "Create resume");
        Assert.True(Find<TextBlock>(form, text => text.Text == "Type your name first.").IsVisible);
        Assert.True(form.IsVisible);

        Type(form, Box("Full name"), "Jordan Lee");
        Type(form, Box("Your job title"), "Data Analyst");
        Type(form, Box("Comma separated"), "SQL, Python");
        // Design buttons carry their ResumeDesign in Tag; the Segoe UI check at the end depends on
        // the Banner choice made here.
        Find<Button>(form, button => button.Tag is ResumeDesign.Banner).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ClickButton(form, "Create resume");

        var details = await answer;
        Assert.NotNull(details);
        var document = ResumeBuilder.Build(details);
        var text = string.Join("\n", document.Paragraphs.Select(paragraph => paragraph.PlainText));
        Assert.Equal("Jordan Lee", document.Title);
        Assert.Contains("Data Analyst", text);
        Assert.Contains("SQL", text);
        Assert.Equal("Segoe UI", document.StyleOverrides["Normal"].Font.FontFamily);
    }

    [AvaloniaFact]
    public void Unit_converter_converts_a_length()
    {
        var culture = CultureInfo.CurrentCulture;
        // The expected answer uses a decimal point, so the culture is pinned to en-US and put back
        // in finally.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            var window = UnitConverterWindow.ForTests();
            window.Set("Length", "5", 5, 2);
            // 5 miles × 1.609344 = 8.04672, shown to four decimal places as 8.0467 km.
            Assert.Equal("5 mi = 8.0467 km", window.Answer);

            // Text that is not a number gives no answer rather than an exception.
            window.Set("Length", "five", 5, 2);
            Assert.Null(window.Answer);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [AvaloniaFact]
    public async Task Custom_sort_returns_the_chosen_levels()
    {
        var owner = Owner();
        var dialog = new CustomSortDialog(new SortHeaders(1, "A1:C1", [("A", "Name"), ("B", "Price"), ("C", "Stock")]));
        var shown = dialog.ShowDialog<bool?>(owner);
        // Each sort level shows a column combo then an order combo, in logical order.
        var levels = dialog.GetLogicalDescendants().OfType<ComboBox>().ToList();
        // Setting both to index 1 makes the first key column B (Price) in descending order.
        levels[0].SelectedIndex = 1;
        levels[1].SelectedIndex = 1;
        ClickButton(dialog, "Add Level");
        // The added level's column combo is set to index 0, column A, and its order stays at the
        // default Ascending.
        dialog.GetLogicalDescendants().OfType<ComboBox>().ElementAt(2).SelectedIndex = 0;
        ClickButton(dialog, "OK");

        // OK closes the dialog with true, and Keys lists the levels in the order they were added.
        Assert.True(await shown);
        Assert.Equal([("B", XLSortOrder.Descending), ("A", XLSortOrder.Ascending)], dialog.Keys);
    }
}
