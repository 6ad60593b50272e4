/*
 * Shows a modal function picker and types the chosen function's opening call into the sheet's cell
 * editor. The search box and category combo both call Visit to rebuild the filtered list. A list
 * selection change runs Show, which fills the syntax, description and example, enables Insert and
 * records the pick in the captured chosen variable. The dialog returns that pick, and the caller
 * then either starts a new cell edit or splices the call in at the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Presentations;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{

    /// <summary>
    /// Open the spreadsheet function picker. It mirrors Insert ▸ Function in
    /// the editor - and pressing the button puts the function in the cell
    /// editor itself, ready for the arguments - so no-one has to remember the
    /// vocabulary the parser understands.
    /// </summary>
    private async Task InsertFunctionAsync()
    {
        // Without an active sheet there is no cell to receive the function, so the dialog never
        // opens.
        if (_activeSheet is null)
        {
            return;
        }

        var window = new Window
        {
            Title = "Insert Function",
            Width = 560,
            Height = 470,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            RequestedThemeVariant = ActualThemeVariant
        };

        var search = new TextBox { PlaceholderText = "Search for a function, e.g. average" };
        var category = new ComboBox
        {
            ItemsSource = SpreadsheetFunctions.Categories,
            SelectedIndex = 0,
            Width = 200
        };
        var list = new ListBox { Height = 220, DisplayMemberBinding = new Binding(nameof(SpreadsheetFunction.Name)) };
        var syntax = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var example = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#767676"))
        };
        var insert = new Button { Content = "Insert", IsDefault = true, MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };

        // Shared by the handlers: Show writes it on each selection change, and Insert and
        // double-tap return it as the dialog result.
        SpreadsheetFunction? chosen = null;

        void Visit()
        {
            // A selected category other than "All" narrows the pool, and anything else falls back
            // to every function. The search results are then intersected with the pool, keeping
            // search order, and the first match is preselected so its details appear without a
            // click.
            IEnumerable<SpreadsheetFunction> pool = category.SelectedItem is string kind && kind != "All"
                ? SpreadsheetFunctions.InCategory(kind)
                : SpreadsheetFunctions.All;
            var filtered = SpreadsheetFunctions.Search(search.Text ?? string.Empty)
                .Where(pool.Contains)
                .ToList();
            list.ItemsSource = filtered;
            list.SelectedItem = filtered.FirstOrDefault();
        }

        void Show()
        {
            var selected = list.SelectedItem as SpreadsheetFunction;
            chosen = selected;
            insert.IsEnabled = selected != null;
            syntax.Text = selected?.Syntax ?? "Select a function";
            description.Text = selected?.Description ?? string.Empty;
            example.Text = selected == null ? string.Empty : $"Example: {selected.Example}";
        }

        list.SelectionChanged += (_, _) => Show();
        search.TextChanged += (_, _) => Visit();
        category.SelectionChanged += (_, _) => Visit();
        list.DoubleTapped += (_, _) =>
        {
            // Double-tap closes only when a function is selected; Insert needs no such check
            // because Show disables it whenever chosen is null.
            if (chosen != null)
            {
                window.Close(chosen);
            }
        };
        insert.Click += (_, _) => window.Close(chosen);
        cancel.Click += (_, _) => window.Close(null);
        // The first fill runs after the handlers are attached, so its preselection reaches Show
        // and sets the details and Insert's enabled state.
        Visit();

        window.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                search,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Category", VerticalAlignment = VerticalAlignment.Center },
                        category
                    }
                },
                list,
                syntax,
                description,
                example,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { insert, cancel }
                }
            }
        };

        // Resolves with the value passed to Close, so Cancel, Escape and closing the window all
        // yield null.
        var function = await window.ShowDialog<SpreadsheetFunction?>(this);
        if (function is null)
        {
            return;
        }

        // The current text is read only while a cell is already being edited.
        var existing = _sheetEditing ? SheetCellEditor.Text ?? string.Empty : string.Empty;
        if (!_sheetEditing)
        {
            // Not editing: a fresh edit starts with "=Name(".
            BeginCellEdit("=" + function.Name + "(");
        }
        else
        {
            var caret = SheetCellEditor.CaretIndex;
            // The "=" is prefixed only when the editor is empty. For example, text "=A1+" with the
            // caret at 4 and SUM chosen becomes "=A1+SUM(" with the caret at 8. The caret is
            // clamped to the text length.
            var fragment = (existing.Length == 0 ? "=" : string.Empty) + function.Name + "(";
            SheetCellEditor.Text = existing.Insert(Math.Min(caret, existing.Length), fragment);
            // Focus comes before setting the caret, so the caret lands just after the inserted
            // fragment, ready for the arguments.
            SheetCellEditor.Focus();
            SheetCellEditor.CaretIndex = Math.Min(caret, existing.Length) + fragment.Length;
        }
        // The status line repeats the full syntax as a reminder, because the arguments and the
        // closing bracket are left to the user.
        Status($"{function.Syntax} — type the arguments and a closing bracket, then press Enter.");
    }
}
