using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.ViewModels;

public sealed partial class RibbonButtonViewModel : ObservableObject
{
    /// <summary>The bound command. Never null.</summary>
    public WordCommand Command { get; }

    public RibbonButtonViewModel(WordCommand command)
    {
        Command = command;
        // Buttons start enabled. Setting the backing field directly raises no change notification
        // during construction.
        _isEnabled = true;
        // When the command has no IconKey, its Name is used as the icon key.
        _iconKey = command.IconKey ?? command.Name;
    }

    public string Name => Command.Name;

    /// <summary>
    /// Label and HasLabel are computed from LabelOverride, so bindings to them are notified when
    /// the override changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label), nameof(HasLabel))]
    private string? _labelOverride;

    /// <summary>The caption actually displayed.</summary>
    public string Label => LabelOverride ?? Command.DisplayLabel;

    /// <summary>True when the caption has text.</summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>
    /// Row-size-3 buttons show their caption beside the icon whenever the command has a label.
    /// </summary>
    public bool ShowRowLabel => Command.Size == RibbonItemSize.Small && !IsValueBox
                                && !string.IsNullOrEmpty(Command.Label);

    /// <summary>
    /// True only for value boxes, which are shown without an icon.
    /// </summary>
    public bool IsValueBox => Command.Control == RibbonControlKind.ValueBox;

    public bool ShowRowIcon => !IsValueBox;
    public string? Glyph => Command.Icon;
    /// <summary>
    /// The tooltip falls back to the command name when the command has none.
    /// </summary>
    public string ToolTip => Command.ToolTip ?? Command.Name;

    public bool HasMenu => Command.Menu != RibbonMenuKind.None;
    public bool IsSplit => Command.Menu == RibbonMenuKind.Split;
    public bool IsDropDown => Command.Menu == RibbonMenuKind.DropDown;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _iconKey;

    [ObservableProperty]
    private IBrush? _colorBar;

    /// <summary>
    /// HasColorBar is computed, so its change is raised by hand whenever ColorBar changes.
    /// </summary>
    partial void OnColorBarChanged(IBrush? value) => OnPropertyChanged(nameof(HasColorBar));

    public bool HasColorBar => ColorBar is not null;
}
