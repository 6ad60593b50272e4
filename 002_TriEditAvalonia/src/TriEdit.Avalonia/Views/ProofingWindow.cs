/*
 * A window that runs an English proofing check over text read through a delegate, lists the
 * issues, and lets the user change one, ignore it once, ignore its word, or add the word to a
 * personal dictionary. Checks and suggestion lookups run on the thread pool and share one
 * cancellation source, which is cancelled when the window closes. RefreshAsync rebuilds the list
 * and selects an issue. Each selection change drives SelectIssueAsync, which fills the context
 * text, the replacement box and the suggestions. The _busy flag, applied by UpdateButtons,
 * disables the controls while a check or save is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TriEdit.Core.Models;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

internal sealed class ProofingWindow : Window
{
    private readonly EnglishProofingService _service;
    private readonly Func<string> _getText;
    /// <summary>
    /// Returns false when the replacement could not be applied; the Change handler then rechecks
    /// and tells the user the text changed.
    /// </summary>
    private readonly Func<ProofingIssue, string, bool> _replace;
    private readonly Action<ProofingIssue> _select;
    private readonly ProofingKind? _kind;
    /// <summary>
    /// Kept by reference from the caller, so words added through Ignore Word stay in the caller's
    /// set after this window closes.
    /// </summary>
    private readonly HashSet<string> _ignoredWords;
    /// <summary>
    /// Issues skipped by Ignore Once, matched by ProofingIssue equality; cleared after a successful
    /// Change, since a replacement can shift the positions of later issues.
    /// </summary>
    private readonly HashSet<ProofingIssue> _ignoredIssues = [];
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBlock _summary = new() { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
    private readonly ListBox _issues = new();
    private readonly TextBlock _context = new() { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
    private readonly ComboBox _suggestions = new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        PlaceholderText = "No suggestions"
    };
    private readonly TextBox _replacement = new();
    private readonly Button _change = new() { Content = "Change", IsEnabled = false };
    private readonly Button _ignore = new() { Content = "Ignore Once", IsEnabled = false };
    private readonly Button _ignoreAll = new() { Content = "Ignore Word", IsEnabled = false };
    private readonly Button _add = new() { Content = "Add to Dictionary", IsEnabled = false };
    /// <summary>
    /// Bumped on every selection so that a slower suggestion lookup for an earlier issue throws its
    /// result away.
    /// </summary>
    private int _revision;
    private bool _busy;

    public ProofingWindow(EnglishProofingService service, Func<string> getText, Func<ProofingIssue, string, bool> replace, Action<ProofingIssue> select, HashSet<string> ignoredWords, ProofingKind? kind)
    {
        _service = service;
        _getText = getText;
        _replace = replace;
        _select = select;
        _ignoredWords = ignoredWords;
        _kind = kind;
        Title = kind?.ToString() ?? "Spelling and Grammar";
        Width = 720; Height = 620; MinWidth = 600; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var all = new Grid { Margin = new global::Avalonia.Thickness(20), RowDefinitions = new("Auto,*,Auto,Auto,Auto,Auto,Auto") };
        _summary.Margin = new global::Avalonia.Thickness(0, 0, 0, 12);
        all.Children.Add(_summary);
        _issues.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<ProofingIssue>((issue, _) => new TextBlock { Text = issue?.ToString(), TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(4) });
        Grid.SetRow(_issues, 1);
        all.Children.Add(_issues);
        var contextBox = new ScrollViewer { Content = _context, MaxHeight = 95, Margin = new global::Avalonia.Thickness(0, 12) };
        Grid.SetRow(contextBox, 2);
        all.Children.Add(contextBox);
        Grid.SetRow(_suggestions, 3);
        all.Children.Add(_suggestions);
        var replaceLabel = new TextBlock { Text = "Replacement", Margin = new global::Avalonia.Thickness(0, 12, 0, 4) };
        Grid.SetRow(replaceLabel, 4);
        all.Children.Add(replaceLabel);
        Grid.SetRow(_replacement, 5);
        all.Children.Add(_replacement);

        var buttons = new WrapPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Margin = new global::Avalonia.Thickness(0, 16, 0, 0) };
        foreach (var button in new[] { _change, _ignore, _ignoreAll, _add })
        {
            button.Margin = new global::Avalonia.Thickness(0, 0, 8, 8);
            buttons.Children.Add(button);
        }
        var close = new Button { Content = "Close", Margin = new global::Avalonia.Thickness(0, 0, 0, 8) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        Grid.SetRow(buttons, 6);
        all.Children.Add(buttons);
        Content = all;

        // Every selection change, including the one RefreshAsync makes, reloads the context and
        // suggestions.
        _issues.SelectionChanged += async (_, _) => await SelectIssueAsync();
        _suggestions.SelectionChanged += (_, _) => { if (_suggestions.SelectedItem is string suggestion) _replacement.Text = suggestion; };
        _replacement.TextChanged += (_, _) => UpdateButtons();
        _change.Click += async (_, _) =>
        {
            if (_issues.SelectedItem is not ProofingIssue issue) return;
            if (!_replace(issue, _replacement.Text ?? ""))
            {
                await RefreshAsync();
                _summary.Text = "The text changed. Review the updated results.";
                return;
            }
            _ignoredIssues.Clear();
            // Resumes at the start of the changed span, so a new issue in the replacement text is
            // selected first.
            await RefreshAsync(issue.Start);
        };
        _ignore.Click += async (_, _) =>
        {
            // Resumes at the end of the ignored span, so selection moves on to the next issue
            // after it.
            if (_issues.SelectedItem is ProofingIssue issue) { _ignoredIssues.Add(issue); await RefreshAsync(issue.End); }
        };
        _ignoreAll.Click += async (_, _) =>
        {
            // The word is normalized before it joins the set, and the recheck resumes at the same
            // spot.
            if (_issues.SelectedItem is ProofingIssue issue) { _ignoredWords.Add(EnglishProofingService.Normalize(issue.Text)); await RefreshAsync(issue.Start); }
        };
        _add.Click += async (_, _) =>
        {
            if (_issues.SelectedItem is not ProofingIssue issue) return;
            // Disables the buttons while the word is saved, so the same action cannot start twice.
            _busy = true;
            UpdateButtons();
            try
            {
                await _service.AddPersonalWordAsync(issue.Text);
                await RefreshAsync(issue.Start);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _summary.Text = $"Could not save word: {error.Message}";
            }
            finally { _busy = false; UpdateButtons(); }
        };
        // The first check runs only once the window has opened.
        Opened += async (_, _) => await RefreshAsync();
        // Stops any pending check or suggestion lookup; their results are then discarded.
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async Task RefreshAsync(int preferredOffset = 0)
    {
        _busy = true; UpdateButtons(); _summary.Text = "Checking...";
        var text = _getText();
        // Copied case-insensitively, so the background check never sees the set change while it
        // runs.
        var ignored = _ignoredWords.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            var found = await Task.Run(() => _service.Check(text, _kind, ignored, _lifetime.Token), _lifetime.Token);
            // The window may have closed while the check ran; its controls are then left alone.
            if (_lifetime.IsCancellationRequested) return;
            var issues = found.Where(i => !_ignoredIssues.Contains(i)).ToArray();
            _summary.Text = issues.Length is 0 ? "No issues found by the current checks." : $"{issues.Length} issue(s) - {issues.Count(i => i.Kind is ProofingKind.Spelling)} spelling, {issues.Count(i => i.Kind is ProofingKind.Grammar)} grammar";
            _issues.ItemsSource = issues;
            // With preferredOffset 40 and issues starting at 10 and 55, the one at 55 is selected;
            // with none at or past 40, the first issue is.
            _issues.SelectedItem = issues.FirstOrDefault(i => i.Start >= preferredOffset) ?? issues.FirstOrDefault();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _busy = false; UpdateButtons();
        }
    }

    private async Task SelectIssueAsync()
    {
        // Captured so that a later selection can make this call drop its suggestions.
        var revision = ++_revision;
        _suggestions.ItemsSource = null;
        _replacement.Text = "";
        if (_issues.SelectedItem is not ProofingIssue issue) { _context.Text = ""; UpdateButtons(); return; }
        _select(issue);
        var text = _getText();
        // Starts 75 characters before the issue, clamped to the text; Start 30 gives 0, Start 200
        // gives 125.
        var start = Math.Min(text.Length, Math.Max(0, issue.Start - 75));
        // Length is clamped to the rest of the text: with 180 characters and start 125, at most 55
        // are taken. Line breaks become spaces, keeping the excerpt on one line.
        _context.Text = $"{issue.Message}\n{text.Substring(start, Math.Min(text.Length - start, issue.Length + 150)).Replace('\r', ' ').Replace('\n', ' ')}";
        _replacement.Text = issue.Replacement ?? issue.Text;
        UpdateButtons();
        try
        {
            // A fixed replacement is the only suggestion; otherwise up to six are looked up off
            // the UI thread.
            var suggestions = issue.Replacement is { } replacement ? [replacement] : await Task.Run(() => _service.Suggest(issue.Text, 6, _lifetime.Token), _lifetime.Token);
            // Results are dropped if another issue was selected meanwhile or the window closed.
            if (revision != _revision || _lifetime.IsCancellationRequested) return;
            _suggestions.ItemsSource = suggestions;
            if (suggestions.Count > 0) _suggestions.SelectedIndex = 0;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void UpdateButtons()
    {
        var selected = _issues.SelectedItem is ProofingIssue;
        // Change is enabled only when the replacement differs from the flagged text, so a no-op
        // edit cannot be applied.
        _change.IsEnabled = !_busy && selected && (_replacement.Text ?? "") != ((_issues.SelectedItem as ProofingIssue)?.Text ?? "");
        _ignore.IsEnabled = !_busy && selected;
        // Both word actions apply only to spelling issues.
        _add.IsEnabled = _ignoreAll.IsEnabled = !_busy && _issues.SelectedItem is ProofingIssue { Kind: ProofingKind.Spelling };
        // Disabling the list stops selection changes during a refresh or save.
        _issues.IsEnabled = !_busy;
    }
}
