namespace TriEdit.Core.Models;

/// <summary>The kind of file an editor works on.</summary>
public enum DocumentKind { Document, Pdf, Spreadsheet, Presentation }

/// <summary>The paper a document is laid out on.</summary>
public enum DocumentPaperSize { A4, Letter, Legal }

/// <summary>What a proofing issue is about.</summary>
public enum ProofingKind { Spelling, Grammar }
