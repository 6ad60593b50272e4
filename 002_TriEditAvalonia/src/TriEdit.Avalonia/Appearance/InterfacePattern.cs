namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// A seeded texture drawn across the window. Eight families of drawing,
/// each seeded once and reproducible, drawn in a single colour and depth so no pattern may come to
/// draw attention to itself.
/// </summary>
public enum InterfacePattern
{
	/// <summary>No pattern; the colour scheme's own background.</summary>
	None,

	/// <summary>Organic branching with leaves clustered on the distal tips.</summary>
	BotanicalNetwork,

	/// <summary>A Manhattan grid with irregular blocks held back.</summary>
	UrbanGrid,

	/// <summary>Galaxy arms of scattered particles around a cosmic centre.</summary>
	GalacticFlow,

	/// <summary>Flowing wave-fields of parallel strokes.</summary>
	WaveDynamics,

	/// <summary>Woven diagonal strokes with over/under continuity at their crossings.</summary>
	KnottedFabric,

	/// <summary>Rings of hexagon strokes in hexagonal packing.</summary>
	CellularStructure,

	/// <summary>Celtic-style knots of interwoven strands around a central mesh.</summary>
	AncientKnots,

	/// <summary>Scattered crackled facets across the whole window.</summary>
	GeometricFragment,
}
