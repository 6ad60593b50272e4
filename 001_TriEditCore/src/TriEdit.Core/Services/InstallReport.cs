namespace TriEdit.Core.Services;

/// <summary>The one install report TriEdit may send, if the user allows it: these fields and nothing else.</summary>
public sealed record InstallReport(string Version, string OperatingSystem, string Architecture, string Language)
{
    /// <summary>Where the privacy policy is published.</summary>
    public static Uri PrivacyPolicy { get; } = new("https://github.com/SyreRix/TriEdit/blob/main/PRIVACY.md");
}
