namespace TriEdit.Core.Services;

/// <summary>The one install report TriEdit may send, if the user allows it: these fields and nothing else.</summary>
public sealed record InstallReport(string Version, string OperatingSystem, string Architecture, string Language)
{
    /// <summary>Where the privacy policy is published. The source names no address, so this one is reserved (.invalid) until it is known.</summary>
    public static Uri PrivacyPolicy { get; } = new("https://triedit.invalid/privacy");
}
