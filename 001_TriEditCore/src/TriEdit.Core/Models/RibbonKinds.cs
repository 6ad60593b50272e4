namespace TriEdit.Core.Models;

/// <summary>How big a ribbon command is drawn. <see cref="Default"/> lets its group decide.</summary>
public enum RibbonItemSize { Default, Large, Medium, Small }

/// <summary>Whether a ribbon command opens a menu, and how.</summary>
public enum RibbonMenuKind { None, Split, DropDown }

/// <summary>The control a ribbon command is drawn as.</summary>
public enum RibbonControlKind { Button, FontFamilyBox, FontSizeBox, StyleGallery, ValueBox }
