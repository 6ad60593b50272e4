namespace TriEdit.Avalonia.Appearance;

/// <summary>
/// The UI theme TriEdit runs in. Folded off the tool-level customisation work
/// into the per-install settings every application in this suite carries.
/// </summary>
public enum AppearanceMode
{
	/// <summary>The original near-black canvas and grey ink TriEdit has always run in.</summary>
	Dark,

	/// <summary>The near-white page and navy ink of a printed document.</summary>
	Light,

	/// <summary>Follows the operating system's own theme.</summary>
	System,
}
