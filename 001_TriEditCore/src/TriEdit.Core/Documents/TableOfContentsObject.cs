namespace TriEdit.Core.Documents;

/// <summary>
/// A block-level object representing a Table of Contents listing.
/// </summary>
/// <param name="MaxLevel">The maximum heading level to include (1–9).</param>
public sealed record TableOfContentsObject(int MaxLevel) : DocumentObject;
