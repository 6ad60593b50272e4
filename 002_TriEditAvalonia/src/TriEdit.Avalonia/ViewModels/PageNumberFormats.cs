namespace TriEdit.Avalonia.ViewModels;

/// <summary>The page-number texts the Page Number menu puts in a header or footer, in its field codes.</summary>
public static class PageNumberFormats
{
    public const string Simple = "{PAGE}";
    public const string PageOfTotal = "Page {PAGE} of {NUMPAGES}";
}
