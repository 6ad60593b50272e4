/*
 * Three states for a yes-or-no choice: not yet asked, allowed, or declined.
 */
namespace TriEdit.Avalonia.Appearance;

internal enum InstallReportChoice
{
	NotAsked,
	Allowed,
	Declined,
}
