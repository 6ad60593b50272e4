namespace TriEdit.Core.Documents;

/// <summary>
/// An inline object representing a Word merge field.
/// </summary>
/// <param name="FieldName">The merge field name.</param>
public sealed record MergeFieldObject(string FieldName) : DocumentObject
{
    /// <summary>Displays the field as «FieldName» in the editor.</summary>
    public override string PlainText => "«" + FieldName + "»";
}
