/*
 * Describes one ribbon command by tab, group, name and icon, with optional init-only layout and
 * text settings.
 */
namespace TriEdit.Core.Models;

public sealed record WordCommand(
    string Tab,
    string Group,
    string Name,
    string Icon,
    bool IsToggle = false)
{
    public RibbonItemSize Size { get; init; }
    public RibbonMenuKind Menu { get; init; }
    public RibbonControlKind Control { get; init; }
    /// <summary>
    /// Row defaults to -1, not 0.
    /// </summary>
    public int Row { get; init; } = -1;
    public string? Label { get; init; }
    public string? IconKey { get; init; }
    public string? ToolTip { get; init; }

    /// <summary>
    /// Falls back to Name only when Label is null.
    /// </summary>
    public string DisplayLabel => Label ?? Name;
}
