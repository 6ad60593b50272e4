namespace TriEdit.Core.Documents;

/// <summary>Where a run of text sits against the line.</summary>
public enum BaselinePosition { Normal, Superscript, Subscript }

/// <summary>How an underline is drawn.</summary>
public enum UnderlineStyle { Single, Double, Thick, Dotted, Dashed, Wavy }
