/*
 * Turns a flat command sequence into ribbon groups, one per distinct Group value in first-seen
 * order, each with an ordered item list and an optional launcher command. Commands in a group are
 * walked in order while two buffers collect pending medium buttons (stack) and row-placed controls
 * (rows). Adding to one buffer, or emitting a standalone item, flushes the other first, so runs
 * stay contiguous and keep their order. Every button created is also recorded in the caller's
 * buttonsByName map, shared across all groups.
 */
using System.Collections.Generic;
using System.Linq;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.ViewModels;

/// <summary>
/// The ribbon item-placement rule: runs of size-1 (Large) / size-2 (Row2) / size-3 (Row3)
/// controls; size-2 runs wrap into stacks of three vertically-stacked buttons; size-3 runs become
/// two rows by consuming controls in order until the first row reaches ceil(count / 2), with
/// command.Row overriding which row a given control lands in.
/// </summary>
public static class RibbonLayout
{
    public static IReadOnlyList<RibbonGroupViewModel> Build(IEnumerable<WordCommand> commands,
        IReadOnlyDictionary<(string Tab, string Group), string> launchers,
        IDictionary<string, List<RibbonButtonViewModel>> buttonsByName)
    {
        var groups = new List<RibbonGroupViewModel>();
        foreach (var group in commands.GroupBy(command => command.Group))
        {
            var groupCommands = group.ToList();
            var buttonCount = groupCommands.Count(command => command.Control == RibbonControlKind.Button);
            // Only commands left at Default use this. For example, 2 buttons give Large, 5 give
            // Medium and 7 give Small.
            var defaultSize = buttonCount <= 3
                ? RibbonItemSize.Large
                : buttonCount <= 6 ? RibbonItemSize.Medium : RibbonItemSize.Small;

            var items = new List<RibbonItemViewModel>();
            var stack = new List<RibbonButtonViewModel>();
            var rows = new List<(WordCommand Command, object Item)>();

            void FlushStack()
            {
                if (stack.Count == 0)
                {
                    return;
                }

                items.Add(new RibbonStackItemViewModel([.. stack]));
                stack.Clear();
            }

            void FlushRows()
            {
                if (rows.Count == 0)
                {
                    return;
                }

                // Only unpinned entries (Row < 0) count toward the split, rounded up. For example,
                // 5 unpinned entries give targetTop 3, so the first three go to the top row and
                // the last two to the bottom.
                var targetTop = (rows.Count(row => row.Command.Row < 0) + 1) / 2;
                var first = new List<object>();
                var second = new List<object>();
                var unplaced = 0;
                // A pinned entry uses its Row directly, and any Row other than 0 lands in the
                // second row. The unplaced counter advances only for unpinned entries, in their
                // original order.
                foreach (var row in rows)
                {
                    ((row.Command.Row >= 0
                            ? row.Command.Row
                            : unplaced++ < targetTop ? 0 : 1) == 0
                        ? first
                        : second).Add(row.Item);
                }

                items.Add(new RibbonRowsItemViewModel(first, second));
                rows.Clear();
            }

            foreach (var command in groupCommands)
            {
                if (command.Control == RibbonControlKind.StyleGallery)
                {
                    FlushStack();
                    FlushRows();
                    items.Add(new RibbonStyleGalleryItemViewModel(Track(command)));
                    continue;
                }

                // Font boxes join the rows buffer without flushing it, so they can share a two-row
                // block with small buttons.
                if (command.Control == RibbonControlKind.FontFamilyBox)
                {
                    FlushStack();
                    rows.Add((command, new RibbonFontFamilyBoxViewModel()));
                    continue;
                }

                if (command.Control == RibbonControlKind.FontSizeBox)
                {
                    FlushStack();
                    rows.Add((command, new RibbonFontSizeBoxViewModel()));
                    continue;
                }

                var size = command.Size == RibbonItemSize.Default ? defaultSize : command.Size;
                switch (size)
                {
                    case RibbonItemSize.Large:
                        FlushStack();
                        FlushRows();
                        items.Add(new RibbonLargeItemViewModel(Track(command)));
                        break;
                    // A full stack of three flushes at once, so a fourth consecutive medium button
                    // starts a new stack.
                    case RibbonItemSize.Medium:
                        FlushRows();
                        stack.Add(Track(command));
                        if (stack.Count == 3)
                        {
                            FlushStack();
                        }

                        break;
                    // Small and any other non-Large, non-Medium size go into rows. The stored copy
                    // carries the resolved size, so a Default command rendered here reports Small
                    // instead of Default.
                    default:
                        FlushStack();
                        rows.Add((command, Track(command with { Size = size })));
                        break;
                }
            }

            // At most one buffer can be non-empty here, because adding to either flushes the
            // other. This final flush keeps trailing items from being dropped.
            FlushStack();
            FlushRows();

            // Grouping uses the Group name alone, so the launcher lookup takes its tab from the
            // group's first command.
            var tab = groupCommands[0].Tab;
            // A launcher exists only when (tab, group) has an entry. It is a new command built
            // from the target name with a fixed arrow glyph.
            WordCommand? launcher = launchers.TryGetValue((tab, group.Key), out var target)
                ? new WordCommand(tab, group.Key, target, "↘", false) { ToolTip = LauncherTip(target) }
                : null;
            groups.Add(new RibbonGroupViewModel(group.Key, items, launcher));
        }

        // Creates the list for a name on first use, so every button sharing a command name, in any
        // group, is kept under that one key.
        RibbonButtonViewModel Track(WordCommand command)
        {
            var button = new RibbonButtonViewModel(command);
            if (!buttonsByName.TryGetValue(command.Name, out var list))
            {
                buttonsByName[command.Name] = list = [];
            }

            list.Add(button);
            return button;
        }

        return groups;
    }

    /// <summary>
    /// Known launcher targets get a fixed tooltip, and any other name is returned unchanged.
    /// </summary>
    private static string LauncherTip(string name) => name switch
    {
        "Font Dialog" => "Font settings (Ctrl+D)",
        "Paragraph Dialog" => "Paragraph settings",
        "Manage Default Styles" => "Manage the styles of this document",
        "Page Setup" => "Page setup: margins and orientation",
        "Format" => "Format cells",
        "Format Cells: Font" => "Format Cells: font, size, style and colour (Ctrl+1)",
        "Format Cells: Alignment" => "Format Cells: alignment, orientation, wrapping and indent (Ctrl+1)",
        "Format Cells: Number" => "Format Cells: number formats (Ctrl+1)",
        _ => name
    };
}
