/*
 * Holds the fixed ribbon layout for three editors: the word processor, the spreadsheet and the
 * presentation. Each editor has a list of tab names, a map from (tab, group) to the dialog that
 * group's launcher opens, and a list of WordCommand entries. Every value is built once, when the
 * static properties are first initialized, and each getter then returns that same instance.
 * Commands are built either through three private helpers that fix the item size, or directly with
 * an object initializer when a box control or an unusual mix of settings is needed. Entries are
 * tied to tabs and launchers only through equal strings.
 */
using TriEdit.Core.Models;

namespace TriEdit.Core.Services;

/// <summary>
/// Ribbon tabs, dialog launchers and command buttons for the word processor, spreadsheet and
/// presentation editors.
/// </summary>

public static class CommandCatalogs

{

    // Shorthands for the two menu kinds a button can carry.

    private const RibbonMenuKind Split = RibbonMenuKind.Split;

    /// <summary>
    /// Both constants alias RibbonMenuKind members, so they can stand wherever a compile-time value
    /// is allowed, including as optional parameter defaults. The short form DropDown appears on the
    /// presentation Layout button; elsewhere the lists spell RibbonMenuKind out in full, which
    /// gives the same value. The constant Split is unrelated to the "Split" string that names a
    /// presentation transition: one is an enum value, the other a command name.
    /// </summary>
    private const RibbonMenuKind DropDown = RibbonMenuKind.DropDown;



    // Builders for large and medium buttons, and for small buttons placed in a given row of their group.

    private static WordCommand Big(string tab, string group, string name, string icon,

        RibbonMenuKind menu = RibbonMenuKind.None, string? label = null, string? tip = null,

        bool toggle = false, string? iconKey = null) =>

        new(tab, group, name, icon, toggle) { Size = RibbonItemSize.Large, Menu = menu, Label = label, ToolTip = tip, IconKey = iconKey };

    /// <summary>
    /// Mid takes the same parameters and defaults as Big and differs only in setting Size to
    /// Medium. Neither helper sets Row, so their entries keep whatever Row default WordCommand has.
    /// Leaving label at null leaves Label unset, which differs from the explicit empty label passed
    /// for Undo, Redo, Cut, Copy and Format Painter. A menu kind can be passed positionally because
    /// menu is the first optional parameter in both helpers, as in Big("Home", "Clipboard",
    /// "Paste", "▤", RibbonMenuKind.Split, tip: ...).
    /// </summary>
    private static WordCommand Mid(string tab, string group, string name, string icon,

        RibbonMenuKind menu = RibbonMenuKind.None, string? label = null, string? tip = null,

        bool toggle = false, string? iconKey = null) =>

        new(tab, group, name, icon, toggle) { Size = RibbonItemSize.Medium, Menu = menu, Label = label, ToolTip = tip, IconKey = iconKey };

    /// <summary>
    /// Row sets Size to Small and places the button in the given row of its group; the lists below
    /// use rows 0 and 1 only. Its optional parameters run menu, toggle, tip, iconKey, label,
    /// whereas Big and Mid put label and tip before toggle, so positional calls must follow this
    /// order. For example, Row(..., "Underline", "U̲", RibbonMenuKind.Split, true, "Underline
    /// (Ctrl+U)") binds menu to Split, toggle to true and tip to the shortcut text. The same
    /// trailing values passed to Big would not compile, because its second optional slot is the
    /// string label.
    /// </summary>
    private static WordCommand Row(string tab, string group, int row, string name, string icon,

        RibbonMenuKind menu = RibbonMenuKind.None, bool toggle = false, string? tip = null,

        string? iconKey = null, string? label = null) =>

        new(tab, group, name, icon, toggle)

        {

            Size = RibbonItemSize.Small,

            Row = row,

            Menu = menu,

            ToolTip = tip,

            IconKey = iconKey,

            Label = label

        };



    /// <summary>
    /// Every command in WordCommands names one of these ten tabs, and each tab here has at least
    /// one command. Command and group names repeat: Line Spacing appears under both Home/Paragraph
    /// and Layout/Paragraph, and Proofing is a group on both Home and Review. A word processor
    /// command is therefore told apart only by its tab, group and name together. In the list, the
    /// entries of one group sit next to each other. Shortcut text in tooltips such as "Bold
    /// (Ctrl+B)" is only display text; no key is bound here.
    /// </summary>
    public static IReadOnlyList<string> WordTabs { get; } =

        ["File", "Home", "Insert", "Draw", "Design", "Layout", "References", "Review", "View", "Help"];



    /// <summary>
    /// Each of these seven tabs has commands in SpreadsheetCommands, and every command there names
    /// one of them. AutoSum appears twice: in Home/Editing as a medium split button, and in
    /// Formulas/Function Library as a plain large button, so the two share a name but not a menu.
    /// Only two spreadsheet buttons carry an IconKey different from their name: Borders uses Cell
    /// Borders and Fill uses Move Later. The other helper calls leave it null. The three alignment
    /// buttons in row 1 of Alignment share one glyph and differ only by name.
    /// </summary>
    public static IReadOnlyList<string> SpreadsheetTabs { get; } =

        ["File", "Home", "Insert", "Formulas", "Data", "Review", "View"];



    /// <summary>
    /// The eight tab names include "Slide Show", with a space, and the presentation commands use
    /// that exact string. Commands link to tabs only through equal strings, so renaming a tab here
    /// means renaming it in every matching command as well. All eight tabs have at least one
    /// command in PresentationCommands.
    /// </summary>
    public static IReadOnlyList<string> PresentationTabs { get; } =

        ["File", "Home", "Insert", "Design", "Transitions", "Animations", "Slide Show", "View"];



    // The groups whose launcher opens a dialog, and the dialog each one opens.

    public static IReadOnlyDictionary<(string Tab, string Group), string> WordDialogLaunchers { get; } =

        new Dictionary<(string, string), string>

        {

            // Each key names a group that exists in WordCommands: Home/Font, Home/Paragraph,
            // Home/Styles and Layout/Page Setup. Layout also has a Paragraph group, but only the
            // Home one is a key, which is why launchers are keyed by tab as well as group. The
            // value is a dialog name string. Page Setup repeats its group name, while Styles maps
            // to Manage Default Styles, so the value cannot be derived from the key.
            [("Home", "Font")] = "Font Dialog",

            [("Home", "Paragraph")] = "Paragraph Dialog",

            [("Home", "Styles")] = "Manage Default Styles",

            [("Layout", "Page Setup")] = "Page Setup"

        };

    /// <summary>
    /// The tuple keys compare element by element with default string equality, which is ordinal and
    /// case-sensitive. ("Home", "Font") finds Format Cells: Font, while ("home", "Font") or
    /// ("Font", "Home") finds nothing. The element names Tab and Group on the property type exist
    /// only at compile time, so the dictionary built with unnamed tuples can be returned through
    /// this interface.
    /// </summary>
    public static IReadOnlyDictionary<(string Tab, string Group), string> SpreadsheetDialogLaunchers { get; } =

        new Dictionary<(string, string), string>

        {

            // All three spreadsheet launchers sit on Home and name their dialog with a shared
            // "Format Cells:" prefix followed by the group. Each key matches a group defined in
            // SpreadsheetCommands, including Number, whose row 0 holds the number format box and
            // whose row 1 holds the five style buttons.
            [("Home", "Font")] = "Format Cells: Font",

            [("Home", "Alignment")] = "Format Cells: Alignment",

            [("Home", "Number")] = "Format Cells: Number"

        };

    /// <summary>
    /// No presentation group has a launcher, so this map is empty. TryGetValue and ContainsKey
    /// return false for every key, and the indexer throws KeyNotFoundException. Because the map is
    /// empty rather than null, callers can look up launchers for all three editors the same way.
    /// </summary>
    public static IReadOnlyDictionary<(string Tab, string Group), string> PresentationDialogLaunchers { get; } =

        new Dictionary<(string, string), string>();

    // The word processor ribbon, tab by tab.

    public static IReadOnlyList<WordCommand> WordCommands { get; } =

    [

        Big("File", "Document", "New", "⊕"),

        Big("File", "Document", "Open", "⌂"),

        Big("File", "Document", "Save", "▣"),

        Big("File", "Document", "Save As", "⇲"),

        Big("File", "Document", "Print", "⎙"),

        Big("File", "Document", "Export PDF", "⇩"),

        Mid("Home", "Undo", "Undo", "↶", label: "", tip: "Undo (Ctrl+Z)"),

        Mid("Home", "Undo", "Redo", "↷", label: "", tip: "Redo (Ctrl+Y)"),

        Big("Home", "Clipboard", "Paste", "▤", RibbonMenuKind.Split, tip: "Paste (Ctrl+V)"),

        Mid("Home", "Clipboard", "Cut", "✂", label: "", tip: "Cut (Ctrl+X)"),

        Mid("Home", "Clipboard", "Copy", "⧉", label: "", tip: "Copy (Ctrl+C)"),

        Mid("Home", "Clipboard", "Format Painter", "🖌", label: "", tip:

            "Format Painter: copy the formatting here, then select text to apply it. " +

            "Double-click to keep it on (Esc stops)."),

        // The font face and size boxes.

        new WordCommand("Home", "Font", "Font", "") { Control = RibbonControlKind.FontFamilyBox, Row = 0 },

        new WordCommand("Home", "Font", "Font Size", "") { Control = RibbonControlKind.FontSizeBox, Row = 0 },

        Row("Home", "Font", 0, "Grow Font", "A⁺", tip: "Grow Font (Ctrl+])"),

        Row("Home", "Font", 0, "Shrink Font", "A⁻", tip: "Shrink Font (Ctrl+[)"),

        Row("Home", "Font", 0, "Change Case", "Aa", RibbonMenuKind.DropDown, tip: "Change Case (Shift+F3)"),

        Row("Home", "Font", 0, "Clear Formatting", "⌫", tip: "Clear All Formatting"),

        Row("Home", "Font", 1, "Bold", "B", toggle: true, tip: "Bold (Ctrl+B)"),

        Row("Home", "Font", 1, "Italic", "I", toggle: true, tip: "Italic (Ctrl+I)"),

        Row("Home", "Font", 1, "Underline", "U̲", RibbonMenuKind.Split, true, "Underline (Ctrl+U)"),

        Row("Home", "Font", 1, "Strikethrough", "S̶", toggle: true),

        Row("Home", "Font", 1, "Subscript", "x₂", toggle: true, tip: "Subscript (Ctrl+=)"),

        Row("Home", "Font", 1, "Superscript", "x²", toggle: true, tip: "Superscript (Ctrl+Shift++)"),

        Row("Home", "Font", 1, "Text Effects", "A", RibbonMenuKind.DropDown, tip:

            "Text Effects: outline, shadow, small caps and all caps"),

        Row("Home", "Font", 1, "Text Highlight", "▰", RibbonMenuKind.Split, tip: "Text Highlight Color"),

        Row("Home", "Font", 1, "Font Color", "A", RibbonMenuKind.Split),

        Row("Home", "Paragraph", 0, "Bullets", "•", RibbonMenuKind.Split, true),

        Row("Home", "Paragraph", 0, "Numbering", "1.", RibbonMenuKind.Split, true),

        Row("Home", "Paragraph", 0, "Multilevel List", "≔", RibbonMenuKind.DropDown),

        Row("Home", "Paragraph", 0, "Decrease Indent", "⇤"),

        Row("Home", "Paragraph", 0, "Increase Indent", "⇥"),

        Row("Home", "Paragraph", 0, "Left-to-Right", "¶→", toggle: true, tip: "Left-to-Right Text Direction"),

        Row("Home", "Paragraph", 0, "Right-to-Left", "←¶", toggle: true, tip: "Right-to-Left Text Direction"),

        Row("Home", "Paragraph", 0, "Show/Hide", "¶", toggle: true, tip: "Show/Hide ¶ (Ctrl+Shift+8)"),

        Row("Home", "Paragraph", 1, "Align Left", "≡", toggle: true, tip: "Align Left (Ctrl+L)"),

        Row("Home", "Paragraph", 1, "Center", "≣", toggle: true, tip: "Center (Ctrl+E)"),

        Row("Home", "Paragraph", 1, "Align Right", "☰", toggle: true, tip: "Align Right (Ctrl+R)"),

        Row("Home", "Paragraph", 1, "Justify", "▤", toggle: true, tip: "Justify (Ctrl+J)"),

        Row("Home", "Paragraph", 1, "Line Spacing", "↕", RibbonMenuKind.DropDown, tip:

            "Line and Paragraph Spacing"),

        Row("Home", "Paragraph", 1, "Paragraph Spacing", "⇳", RibbonMenuKind.DropDown, tip:

            "Space Before and After Paragraphs"),

        Row("Home", "Paragraph", 1, "Borders", "□", RibbonMenuKind.Split),

        Row("Home", "Paragraph", 1, "Shading", "▨", RibbonMenuKind.Split),

        // The quick-style gallery, with a drop-down.

        new WordCommand("Home", "Styles", "Styles", "Aa")

        { Control = RibbonControlKind.StyleGallery, Menu = RibbonMenuKind.DropDown },

        Mid("Home", "Editing", "Find", "⌕", RibbonMenuKind.Split, tip: "Find (Ctrl+F)"),

        Mid("Home", "Editing", "Replace", "⇄", tip: "Replace (Ctrl+H)"),

        Mid("Home", "Editing", "Select", "⬚", RibbonMenuKind.DropDown),

        Big("Home", "Voice", "Dictate", "🎤", RibbonMenuKind.Split, tip:

            "Dictate: type with your voice. Speech is turned into text on this computer."),

        Big("Home", "Proofing", "Editor", "✓", tip: "Editor: check spelling and grammar"),

        Big("Home", "Add-ins", "Add-ins", "⊞", RibbonMenuKind.DropDown),

        Big("Home", "Build and Optimize", "Create Resume", "▣", tip:

            "Create a resume from a short form"),

        Big("Insert", "Pages", "Title Page", "▣"),

        Big("Insert", "Pages", "Blank Page", "□"),

        Big("Insert", "Pages", "Page Break", "↧"),

        Big("Insert", "Tables", "Table", "▦"),

        Big("Insert", "Illustrations", "Pictures", "▧"),

        Big("Insert", "Illustrations", "Shapes", "◇", RibbonMenuKind.DropDown),

        Big("Insert", "Illustrations", "Chart", "▥"),

        Big("Insert", "Header & Footer", "Header", "⌃"),

        Big("Insert", "Header & Footer", "Footer", "⌄"),

        Big("Insert", "Header & Footer", "Page Number", "#", RibbonMenuKind.DropDown),

        Big("Insert", "Text", "Text Box", "▭"),

        Big("Draw", "Tools", "Pen", "╱"),

        Big("Draw", "Tools", "Highlighter", "▰"),

        Big("Draw", "Tools", "Eraser", "⌫"),

        Mid("Draw", "Tools", "Stop Drawing", "↖"),

        Mid("Draw", "Tools", "Clear Ink", "✕"),

        Big("Design", "Document Formatting", "Themes", "◐", RibbonMenuKind.DropDown),

        Big("Design", "Page Background", "Watermark", "◇", RibbonMenuKind.DropDown),

        Big("Design", "Page Background", "Page Color", "▨", RibbonMenuKind.DropDown),

        Big("Design", "Page Background", "Page Borders", "▢", RibbonMenuKind.DropDown),

        Big("Layout", "Page Setup", "Margins", "▢", RibbonMenuKind.DropDown),

        Big("Layout", "Page Setup", "Orientation", "▭", RibbonMenuKind.DropDown),

        Big("Layout", "Page Setup", "Size", "A4", RibbonMenuKind.DropDown),

        Big("Layout", "Page Setup", "Columns", "▥"),

        Mid("Layout", "Page Setup", "Breaks", "↧"),

        Big("Layout", "Paragraph", "Line Spacing", "↕", RibbonMenuKind.DropDown),

        Big("References", "Table of Contents", "Table of Contents", "☰"),

        Mid("References", "Table of Contents", "Update Table", "↻"),

        Big("References", "Footnotes", "Footnote", "¹", label: "Insert Footnote"),

        Big("References", "Citations & Bibliography", "Citation", "❞", label: "Insert Citation"),

        Mid("References", "Citations & Bibliography", "Manage Sources", "☷"),

        Mid("References", "Citations & Bibliography", "Bibliography", "≣"),

        Big("Review", "Proofing", "Spelling", "✓", label: "Spelling"),

        Big("Review", "Proofing", "Grammar", "¶"),

        Mid("Review", "Proofing", "Dictionary", "Aa"),

        Mid("Review", "Proofing", "Word Count", "123"),

        Big("View", "Views", "Print Layout", "▤", toggle: true),

        Big("View", "Show", "Ruler", "▥", toggle: true),

        Big("Help", "Help", "Help", "?"),

        Big("Help", "About", "About", "ⓘ"),

        Big("Help", "Privacy", "Privacy", "🛡")

    ];

    // The spreadsheet ribbon, tab by tab.

    public static IReadOnlyList<WordCommand> SpreadsheetCommands { get; } =

    [

        Big("File", "Workbook", "New", "⊕"),

        Big("File", "Workbook", "Open", "⌂"),

        Big("File", "Workbook", "Save", "▣"),

        Big("File", "Workbook", "Save As", "⇲"),

        Big("File", "Workbook", "Print", "⎙"),

        Big("File", "Workbook", "Export PDF", "⇩"),

        Mid("Home", "Undo", "Undo", "↶", label: "", tip: "Undo (Ctrl+Z)"),

        Mid("Home", "Undo", "Redo", "↷", label: "", tip: "Redo (Ctrl+Y)"),

        Big("Home", "Clipboard", "Paste", "📋", RibbonMenuKind.Split, tip:

            "Paste (Ctrl+V). Use the arrow to paste only values, formulas or formatting"),

        Mid("Home", "Clipboard", "Cut", "✂", label: "", tip: "Cut (Ctrl+X)"),

        Mid("Home", "Clipboard", "Copy", "⎘", label: "", tip: "Copy (Ctrl+C)"),

        Mid("Home", "Clipboard", "Format Painter", "🖌", label: "", tip:

            "Format Painter: copy the look of the selected cells, then select the cells to paint. " +

            "Double-click to keep it on"),

        // The font face and size boxes.

        new WordCommand("Home", "Font", "Font", "") { Control = RibbonControlKind.FontFamilyBox, Row = 0 },

        new WordCommand("Home", "Font", "Font Size", "") { Control = RibbonControlKind.FontSizeBox, Row = 0 },

        Row("Home", "Font", 0, "Increase Font Size", "A↑", tip: "Increase Font Size (Ctrl+Shift+>)"),

        Row("Home", "Font", 0, "Decrease Font Size", "A↓", tip: "Decrease Font Size (Ctrl+Shift+<)"),

        Row("Home", "Font", 1, "Bold", "B", toggle: true, tip: "Bold (Ctrl+B)"),

        Row("Home", "Font", 1, "Italic", "I", toggle: true, tip: "Italic (Ctrl+I)"),

        Row("Home", "Font", 1, "Underline", "U", toggle: true, tip: "Underline (Ctrl+U)"),

        Row("Home", "Font", 1, "Double Underline", "U", toggle: true),

        Row("Home", "Font", 1, "Strikethrough", "S", toggle: true, tip: "Strikethrough (Ctrl+5)"),

        // Borders, Fill Color and Font Color each carry a drop-down.

        Row("Home", "Font", 1, "Borders", "▦", RibbonMenuKind.DropDown, iconKey: "Cell Borders"),

        Row("Home", "Font", 1, "Fill Color", "▧", RibbonMenuKind.DropDown),

        Row("Home", "Font", 1, "Font Color", "A", RibbonMenuKind.DropDown),

        Row("Home", "Alignment", 0, "Top Align", "⤒"),

        Row("Home", "Alignment", 0, "Middle Align", "↕"),

        Row("Home", "Alignment", 0, "Bottom Align", "⤓"),

        Row("Home", "Alignment", 0, "Text Orientation", "ab↗", RibbonMenuKind.DropDown, tip:

            "Orientation: turn the text diagonally or vertically"),

        Row("Home", "Alignment", 0, "Wrap Text", "↵", toggle: true, tip:

            "Wrap Text: show long text on several lines", label: "Wrap Text"),

        Row("Home", "Alignment", 1, "Align Left", "≡"),

        Row("Home", "Alignment", 1, "Center", "≡"),

        Row("Home", "Alignment", 1, "Align Right", "≡"),

        Row("Home", "Alignment", 1, "Decrease Indent", "⇤"),

        Row("Home", "Alignment", 1, "Increase Indent", "⇥"),

        Row("Home", "Alignment", 1, "Merge & Center", "⇔", RibbonMenuKind.Split, toggle: true, tip:

            "Merge & Center: join the selected cells into one, centred. Use the arrow to merge across " +

            "or unmerge", label: "Merge & Center"),

        // The number format box leads the group, its arrow a drop-down of the number formats.

        new WordCommand("Home", "Number", "Number Format", "123", false)

        {

            Size = RibbonItemSize.Small,

            Row = 0,

            Menu = RibbonMenuKind.DropDown,

            Control = RibbonControlKind.ValueBox,

            Label = "General",

            ToolTip = "Number Format: choose how numbers, dates and times look"

        },

        Row("Home", "Number", 1, "Accounting Number Format", "$", RibbonMenuKind.Split, tip:

            "Accounting Number Format. Use the arrow to choose another currency"),

        Row("Home", "Number", 1, "Percent Style", "%", tip: "Percent Style (Ctrl+Shift+%)"),

        Row("Home", "Number", 1, "Comma Style", ","),

        Row("Home", "Number", 1, "Increase Decimal", ".0+"),

        Row("Home", "Number", 1, "Decrease Decimal", ".0-"),

        Mid("Home", "Styles", "Conditional Formatting", "▤",
            RibbonMenuKind.DropDown, tip:
            "Conditional Formatting: colour cells by their values, with highlight rules, data bars " +
            "and colour scales"),
        Mid("Home", "Styles", "Format as Table", "▦",
            RibbonMenuKind.DropDown, tip:
            "Format as Table: turn the data into a table with a style"),
        Mid("Home", "Styles", "Cell Styles", "▧",
            RibbonMenuKind.DropDown, tip:
            "Cell Styles: give cells a ready-made look such as Good, Bad, Heading or Total"),
        Mid("Home", "Cells", "Insert Cells", "⊞",
            RibbonMenuKind.DropDown, label: "Insert"),
        Mid("Home", "Cells", "Delete Cells", "⊟",
            RibbonMenuKind.DropDown, label: "Delete"),
        Mid("Home", "Cells", "Format", "▤", RibbonMenuKind.DropDown),
        Mid("Home", "Editing", "AutoSum", "Σ", RibbonMenuKind.Split, tip:

            "AutoSum (Alt+=). Use the arrow for Average, Count, Max and Min"),

        Mid("Home", "Editing", "Fill", "⇩", RibbonMenuKind.DropDown, tip:

            "Fill: copy the first cells of the selection down, right, up or left",

            iconKey: "Move Later"),

        Mid("Home", "Editing", "Clear", "⌫", RibbonMenuKind.DropDown),

        Big("Home", "Editing", "Sort & Filter", "⇅", RibbonMenuKind.DropDown, tip:

            "Sort & Filter: sort the data or add filter arrows"),

        Big("Home", "Editing", "Find & Select", "⌕", RibbonMenuKind.DropDown, tip:

            "Find & Select: find, replace or go to cells"),

        Big("Home", "Add-ins", "Add-ins", "⊕", RibbonMenuKind.DropDown),

        Big("Insert", "Tables", "Table", "▦"),

        Big("Insert", "Charts", "Chart", "▥"),

        Big("Insert", "Sheets", "New Sheet", "⊞"),

        Big("Formulas", "Function Library", "Insert Function", "fx"),

        Big("Formulas", "Function Library", "AutoSum", "Σ"),

        Big("Formulas", "Calculation", "Calculate Now", "↻"),

        Big("Data", "Sort & Filter", "Sort A to Z", "A↓"),

        Big("Data", "Sort & Filter", "Sort Z to A", "Z↓"),

        Big("Data", "Sort & Filter", "Filter", "▽"),

        Mid("Data", "Sort & Filter", "Clear Filter", "⊘", label: "Clear"),

        Big("Data", "Data Tools", "Remove Duplicates", "⧉"),

        Big("Review", "Protect", "Protect Sheet", "⌑"),

        Big("View", "Show", "Gridlines", "#", toggle: true),

        Big("View", "Show", "Headings", "A1", toggle: true),

        Big("View", "Zoom", "Zoom In", "+"),

        Big("View", "Zoom", "Zoom Out", "−"),

        Big("View", "Zoom", "100%", "1:1")

    ];

    /// <summary>
    /// Several presentation buttons carry fewer settings than their word processor counterparts.
    /// Paste has no split menu, and Bullets and Numbering are neither toggles nor split buttons,
    /// while the word processor marks both as split toggles. Names and labels recur: New Slide sits
    /// in both Home/Slides and Insert/Slides, None labels both No Transition and No Animation, and
    /// Preview labels both preview buttons. Labels or names alone therefore do not identify a
    /// command. Apply To All in Transitions/Timing and Apply Background To All in Design/Customize
    /// are separate commands with different names.
    /// </summary>
    public static IReadOnlyList<WordCommand> PresentationCommands { get; } =

    [

        Big("File", "Presentation", "New", "⊕"),

        Big("File", "Presentation", "Open", "⌂"),

        Big("File", "Presentation", "Save", "▣"),

        Big("File", "Presentation", "Save As", "⇲"),

        Big("File", "Presentation", "Print", "⎙"),

        Big("File", "Presentation", "Export PDF", "⇩"),

        Mid("Home", "Undo", "Undo", "↶", label: "", tip: "Undo (Ctrl+Z)"),

        Mid("Home", "Undo", "Redo", "↷", label: "", tip: "Redo (Ctrl+Y)"),

        Big("Home", "Clipboard", "Paste", "▤", tip: "Paste (Ctrl+V)"),

        Mid("Home", "Clipboard", "Cut", "✂", label: "", tip: "Cut (Ctrl+X)"),

        Mid("Home", "Clipboard", "Copy", "⧉", label: "", tip: "Copy (Ctrl+C)"),

        Big("Home", "Slides", "New Slide", "⊕"),

        Mid("Home", "Slides", "Layout", "▤", DropDown),

        Mid("Home", "Slides", "Duplicate Slide", "⧉", label: "Duplicate"),

        Mid("Home", "Slides", "Delete Slide", "⊖", label: "Delete"),

        // The font face and size boxes.

        new WordCommand("Home", "Font", "Font", "") { Control = RibbonControlKind.FontFamilyBox, Row = 0 },

        new WordCommand("Home", "Font", "Font Size", "") { Control = RibbonControlKind.FontSizeBox, Row = 0 },

        Row("Home", "Font", 0, "Increase Font Size", "A⁺"),

        Row("Home", "Font", 0, "Decrease Font Size", "A⁻"),

        Row("Home", "Font", 0, "Clear Formatting", "⌫"),

        Row("Home", "Font", 1, "Bold", "B", toggle: true, tip: "Bold (Ctrl+B)"),

        Row("Home", "Font", 1, "Italic", "I", toggle: true, tip: "Italic (Ctrl+I)"),

        Row("Home", "Font", 1, "Underline", "U̲", toggle: true, tip: "Underline (Ctrl+U)"),

        Row("Home", "Font", 1, "Strikethrough", "S̶", toggle: true),

        Row("Home", "Font", 1, "Font Color", "A", RibbonMenuKind.DropDown),

        Row("Home", "Font", 1, "Text Highlight", "▰", RibbonMenuKind.DropDown),

        Row("Home", "Paragraph", 0, "Bullets", "•"),

        Row("Home", "Paragraph", 0, "Numbering", "1."),

        Row("Home", "Paragraph", 0, "Decrease Indent", "⇤"),

        Row("Home", "Paragraph", 0, "Increase Indent", "⇥"),

        Row("Home", "Paragraph", 0, "Line Spacing", "↕", RibbonMenuKind.DropDown),

        Row("Home", "Paragraph", 1, "Align Left", "≡"),

        Row("Home", "Paragraph", 1, "Center", "≣"),

        Row("Home", "Paragraph", 1, "Align Right", "☰"),

        Row("Home", "Paragraph", 1, "Justify", "▤"),

        Mid("Home", "Arrange", "Bring to Front", "⬒"),

        Mid("Home", "Arrange", "Send to Back", "⬓"),

        Mid("Home", "Arrange", "Bring Forward", "↑"),

        Mid("Home", "Arrange", "Send Backward", "↓"),

        Mid("Home", "Editing", "Find", "⌕"),

        Mid("Home", "Editing", "Replace", "⇄"),

        Big("Insert", "Slides", "New Slide", "⊕"),

        Big("Insert", "Tables", "Table", "▦"),

        Big("Insert", "Images", "Pictures", "▧"),

        Big("Insert", "Illustrations", "Shapes", "◇", RibbonMenuKind.DropDown),

        Big("Insert", "Illustrations", "Chart", "▥"),

        Big("Insert", "Text", "Text Box", "▭"),

        Big("Design", "Themes", "Themes", "◐", RibbonMenuKind.DropDown),

        Big("Design", "Customize", "Slide Size", "▭", RibbonMenuKind.DropDown),

        Big("Design", "Customize", "Format Background", "▨"),

        Mid("Design", "Customize", "Apply Background To All", "▦", label: "Apply to All"),

        Big("Transitions", "Transition to This Slide", "No Transition", "∅", label: "None"),

        Big("Transitions", "Transition to This Slide", "Fade", "◐"),

        Big("Transitions", "Transition to This Slide", "Push", "⇧"),

        Big("Transitions", "Transition to This Slide", "Wipe", "⇨"),

        Big("Transitions", "Transition to This Slide", "Split", "⇹"),

        Big("Transitions", "Transition to This Slide", "Cover", "⇦"),

        Big("Transitions", "Transition to This Slide", "Zoom", "⊙"),

        Mid("Transitions", "Timing", "Transition Speed", "◷", label: "Duration"),

        Mid("Transitions", "Timing", "Apply To All", "▦"),

        Big("Transitions", "Preview", "Preview Transition", "▶", label: "Preview"),

        Big("Animations", "Animation", "No Animation", "∅", label: "None"),

        Big("Animations", "Animation", "Appear", "✦"),

        Big("Animations", "Animation", "Fade In", "◐"),

        Big("Animations", "Animation", "Fly In", "⇡"),

        Big("Animations", "Animation", "Grow In", "⊕"),

        Big("Animations", "Animation", "Wipe In", "⇨"),

        Mid("Animations", "Timing", "Move Earlier", "▲"),

        Mid("Animations", "Timing", "Move Later", "▼"),

        Big("Animations", "Preview", "Preview Animations", "▶", label: "Preview"),

        Big("Slide Show", "Start Slide Show", "From Beginning", "▶"),

        Big("Slide Show", "Start Slide Show", "From Current Slide", "▷"),

        Big("Slide Show", "Set Up", "Hide Slide", "◌", toggle: true),

        Big("View", "Show", "Notes", "✎", toggle: true),

        Big("View", "Zoom", "Zoom In", "+"),

        Big("View", "Zoom", "Zoom Out", "−"),

        Big("View", "Zoom", "Fit to Window", "⤢")

    ];

}
