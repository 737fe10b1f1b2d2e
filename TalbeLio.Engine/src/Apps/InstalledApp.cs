namespace TalbeLio.Engine.Apps;

/// <summary>
/// CONTRACT: parser + dedup are PURE functions over already-read uninstall-key value
/// bags, so their contract is testable from crafted dictionaries without the registry.
/// The Microsoft.Win32 enumeration behind the adapter and the generic-UI/MSI suppression
/// it performs run only on Windows, so the seam stays thin and data-only.
/// </summary>
public sealed record InstalledApp(
    string Id, string Name, string? Publisher, string? Version,
    InstalledAppSource Source)
{
    public string? InstallLocation { get; init; }
    public string? UninstallString { get; init; }
    public string? DisplayIcon { get; init; }
    /// <summary>Estimated size, bytes (EstimatedSize is KB, 32-bit).</summary>
    public long? EstimatedSizeBytes { get; init; }
    public DateOnly? InstallDate { get; init; }
    public DateTimeOffset? LastUsed { get; init; }
    public string? PackageFullName { get; init; }
    public bool IsMsi { get; init; }
}
