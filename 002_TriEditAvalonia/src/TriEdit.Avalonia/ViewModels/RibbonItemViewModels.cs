/*
 * Defines the kinds of item a ribbon group can hold: one large button, a stack of buttons, two
 * rows of mixed controls, or a style gallery. It also defines the group that lists those items
 * with an optional dialog launcher. The item classes only carry the button view models that
 * RibbonLayout builds, and the font box classes carry no data at all.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject;

public abstract class RibbonItemViewModel;

public sealed class RibbonLargeItemViewModel(RibbonButtonViewModel button) : RibbonItemViewModel
{
    public RibbonButtonViewModel Button { get; } = button;
}

public sealed class RibbonStackItemViewModel(IReadOnlyList<RibbonButtonViewModel> buttons) : RibbonItemViewModel
{
    public IReadOnlyList<RibbonButtonViewModel> Buttons { get; } = buttons;
}

/// <summary>
/// Rows are typed as object so one row can mix RibbonButtonViewModel instances with the font box
/// view models.
/// </summary>
public sealed class RibbonRowsItemViewModel(IReadOnlyList<object> firstRow, IReadOnlyList<object> secondRow) : RibbonItemViewModel
{
    public IReadOnlyList<object> FirstRow { get; } = firstRow;
    public IReadOnlyList<object> SecondRow { get; } = secondRow;
}

public sealed class RibbonStyleGalleryItemViewModel(RibbonButtonViewModel button) : RibbonItemViewModel
{
    public RibbonButtonViewModel Button { get; } = button;
}

/// <summary>Editable font-name box. The control owns its own state.</summary>
public sealed class RibbonFontFamilyBoxViewModel;

/// <summary>Editable font-size box.</summary>
public sealed class RibbonFontSizeBoxViewModel;

public sealed class RibbonGroupViewModel(string name, IReadOnlyList<RibbonItemViewModel> items, WordCommand? launcher)
{
    public string Name { get; } = name;
    public IReadOnlyList<RibbonItemViewModel> Items { get; } = items;
    public WordCommand? Launcher { get; } = launcher;
    public bool HasLauncher => Launcher is not null;
    /// <summary>
    /// Falls back to the launcher's name, and to an empty string when the group has no launcher.
    /// </summary>
    public string LauncherToolTip => Launcher?.ToolTip ?? Launcher?.Name ?? string.Empty;

    /// <summary>True for the "Font" group.</summary>
    public bool IsFontGroup => string.Equals(Name, "Font", System.StringComparison.Ordinal);
}
