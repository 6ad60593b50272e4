namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Which of the three layers of a word in ink is being drawn.
/// An outline puts a solid copy of the word behind the ink in any of
/// eight directions, a shadow does the same in one direction, and the ink goes over the top
/// of both. The behind layers are always drawn before the ink, showing only where they stick
/// out from under it.
/// </summary>
internal enum RichTextPass
{
	/// <summary>
	/// Declared first but drawn last, over the Shadow and Outline passes.
	/// </summary>
	Text,
	Shadow,
	Outline,
}
