/*
 * Builds a dictionary lookup window in code and wires its behaviour. A local Look function trims
 * the query and clears the old suggestion buttons. It then shows the entry that the service's
 * Lookup returns. On a miss it runs Suggest on a background task and adds one button per
 * alternative. The Look Up button, Enter in the box, opening the window and clicking a suggestion
 * all call Look. A cancellation source is cancelled when the window closes, and a revision counter
 * discards suggestion results that arrive too late.
 */
using Avalonia.Controls;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Standalone dictionary lookup. Shows a definition when the headword
/// is in the dictionary, and otherwise offers alternative words as
/// buttons. Lookup is on demand only.
/// </summary>
internal sealed class DictionaryWindow : Window
{
	public DictionaryWindow(EnglishProofingService service, string initialWord)
	{
		Title = "Dictionary";
		Width = 640;
		Height = 520;
		MinWidth = 400;
		MinHeight = 340;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// Cancelled on close, so a pending Suggest call and its continuation stop instead of
		// filling a closed window.
		var lifetime = new System.Threading.CancellationTokenSource();
		var query = new TextBox { Text = initialWord, PlaceholderText = "Word or phrase" };
		var lookup = new Button { Content = "Look Up", Margin = new global::Avalonia.Thickness(8, 0, 0, 0) };
		var results = new TextBox
		{
			IsReadOnly = true,
			AcceptsReturn = true,
			TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
		};
		ScrollViewer.SetVerticalScrollBarVisibility(results, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
		var summary = new TextBlock
		{
			Text = $"Oxford English Dictionary - {service.EntryCount:N0} entries",
			TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
			Margin = new global::Avalonia.Thickness(0, 0, 0, 12)
		};
		var suggestions = new WrapPanel { Margin = new global::Avalonia.Thickness(0, 8) };
		Grid.SetColumn(lookup, 1);
		var inputRow = new Grid
		{
			Margin = new global::Avalonia.Thickness(0, 0, 0, 12),
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Children = { query, lookup }
		};
		Grid.SetRow(inputRow, 1);
		Grid.SetRow(suggestions, 2);
		Grid.SetRow(results, 3);
		// The rows are the summary, the input row and the suggestion buttons, each sized to its
		// content, then the results box, which takes the remaining height.
		Content = new Grid
		{
			Margin = new global::Avalonia.Thickness(20),
			RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
			Children = { summary, inputRow, suggestions, results }
		};
		// Bumped on every lookup so a suggestion search that finishes
		// after the box moved on cannot repopulate its buttons.
		var revision = 0;
		async System.Threading.Tasks.Task Look()
		{
			var current = ++revision;
			var word = query.Text?.Trim() ?? "";
			// The old buttons are removed before any early return, so an empty query or a found
			// word never keeps suggestions from an earlier miss.
			suggestions.Children.Clear();
			if (word.Length == 0)
			{
				results.Text = "";
				return;
			}
			var entry = service.Lookup(word);
			if (entry is not null)
			{
				results.Text = $"{entry.Word}\n\n{entry.Definition}";
				return;
			}
			results.Text = "No definition found for \"" + word + "\".";
			try
			{
				// Suggest runs off the UI thread; a cancelled token ends here as the
				// OperationCanceledException that the catch below ignores.
				var alternatives = await System.Threading.Tasks.Task.Run(
					() => service.Suggest(word, 6, lifetime.Token), lifetime.Token);
				// Both values are checked after the await: a newer Look call or a closed window
				// means these alternatives are dropped.
				if (current != revision || lifetime.IsCancellationRequested)
					return;
				foreach (var alternative in alternatives)
				{
					// Clicking an alternative puts it in the box and
					// looks it up.
					var button = new Button
					{
						Content = alternative,
						Margin = new global::Avalonia.Thickness(0, 0, 6, 6)
					};
					button.Click += async (sender, e) =>
					{
						query.Text = alternative;
						await Look();
					};
					suggestions.Children.Add(button);
				}
			}
			catch (OperationCanceledException)
			{
			}
		}
		lookup.Click += async (sender, e) => await Look();
		query.KeyDown += async (sender, e) =>
		{
			if (e.Key == global::Avalonia.Input.Key.Enter)
			{
				// Marking Enter handled means the key is treated as already dealt with once the
				// lookup starts.
				e.Handled = true;
				await Look();
			}
		};
		Opened += async (sender, e) =>
		{
			// Selecting the initial word lets typing replace it, and the first lookup runs once
			// the window is shown.
			query.Focus();
			query.SelectAll();
			await Look();
		};
		Closed += (sender, e) => lifetime.Cancel();
	}
}
