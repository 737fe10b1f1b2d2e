namespace TalbeLio.Engine.Apps;

public static class InstalledAppParser
{
    /// <summary>Hotfix/update release types that are not listed as applications.</summary>
    private static readonly HashSet<string> HiddenReleaseTypes =
        new(StringComparer.OrdinalIgnoreCase) { "Update", "Hotfix", "Security Update", "Service Pack" };

    /// <summary>Parses one uninstall-key value bag. Null = not a listable application
    /// (system components, parented updates, hidden release types, no DisplayName, no
    /// uninstaller). DisplayIcon paths are retained and displayed as plain data.</summary>
    public static InstalledApp? FromUninstallKey(
        string keyName, IReadOnlyDictionary<string, object> values, InstalledAppSource source)
    {
        string? Str(string name) => values.TryGetValue(name, out object? v) && v is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        // Registry DWORDs may arrive as int or uint, QWORDs as long, or the number as a string;
        // anything else reads as absent.
        long? Num(string name) => values.TryGetValue(name, out object? v) switch
        {
            true when v is int i => i,
            true when v is long l => l,
            true when v is uint u => u,
            true when v is string s && long.TryParse(s, out long l) => l,
            _ => null,
        };

        string? name = Str("DisplayName");
        if (name is null) return null;
        // Only the exact value 1 hides an entry; other numbers leave it listed.
        if (Num("SystemComponent") == 1) return null;
        if (Str("ParentKeyName") is not null) return null;
        string? releaseType = Str("ReleaseType");
        if (releaseType is not null && HiddenReleaseTypes.Contains(releaseType)) return null;
        string? uninstall = Str("UninstallString");
        if (uninstall is null) return null;

        // Only the exact yyyyMMdd form is accepted, e.g. "20240131"; anything else leaves
        // InstallDate null rather than failing.
        DateOnly? installDate = Str("InstallDate") is { } d
            && DateOnly.TryParseExact(d, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateOnly parsed) ? parsed : null;

        // The Id joins source and key name, so the same key name under different sources stays
        // distinct.
        return new InstalledApp($"{source}:{keyName}", name, Str("Publisher"), Str("DisplayVersion"), source)
        {
            InstallLocation = Str("InstallLocation")?.Trim('"'),
            UninstallString = uninstall,
            DisplayIcon = Str("DisplayIcon"),
            EstimatedSizeBytes = Num("EstimatedSize") is { } kb and > 0 and < int.MaxValue ? kb * 1024 : null,
            InstallDate = installDate,
            IsMsi = Num("WindowsInstaller") == 1 || uninstall.Contains("msiexec", StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>Merges the same app in multiple scopes (HKLM + HKCU + WOW6432Node):
    /// collapse entries with the same normalized name + version, keeping the first found.
    /// MSIX entries never merge into classic ones.</summary>
    public static IReadOnlyList<InstalledApp> Deduplicate(IEnumerable<InstalledApp> apps)
        => apps.GroupBy(a => (Name: a.Name.ToUpperInvariant(), Version: (a.Version ?? "").ToUpperInvariant(),
                Family: a.Source == InstalledAppSource.Msix))
            .Select(g => g.First())
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
