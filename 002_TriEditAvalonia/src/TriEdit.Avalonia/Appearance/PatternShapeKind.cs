namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// How a generation drew, rather than what it drew. A pattern holds a
/// generation as an opaque byte stream ready to write, and the readers - the on-screen canvas, the
/// vector renderers - need to know how to draw one and how much space it takes; so the kind travels
/// with the bytes. <see cref="Stroke"/> and <see cref="Fill"/> bytes are twelve bytes per point;
/// <see cref="Facet"/> bytes are twenty-five per facet.
/// </summary>
internal enum PatternShapeKind
{
	/// <summary>An open line threaded through the points in order.</summary>
	Stroke,

	/// <summary>One outline filled, its first point repeated at the close.</summary>
	Fill,

	/// <summary>A shaded facet per window of three points.</summary>
	Facet,
}
