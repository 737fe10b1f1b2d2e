/*
 * Gathers installed programs from the 64-bit and 32-bit machine Uninstall keys, the user's
 * Uninstall key and the user's MSIX repository into one list. The parser then merges that list.
 * When asked, each merged app gets its last run time from UserAssist. Each registry entry becomes
 * a plain dictionary of values that InstalledAppParser judges. Package entries are built here from
 * their AppxManifest.xml.
 */
using System.Runtime.Versioning;
using System.Xml.Linq;
using Microsoft.Win32;
using TalbeLio.Engine.Apps;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Apps;

/// <summary>
/// Installed programs: the Uninstall keys (machine, 32-bit machine, user) and the user's MSIX
/// packages, read here and judged by Engine's <see cref="InstalledAppParser"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class InstalledAppsInventory
{
    /// <summary>
    /// Relative to each hive. Under the Registry32 view the same name opens the WOW6432Node copy,
    /// so the two machine reads see different keys on 64-bit Windows.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Per-user repository: one subkey per package full name, each with a PackageRootFolder value.
    /// </summary>
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    /// <summary>
    /// One subkey per GUID, each with a Count subkey whose value names are encoded program paths.
    /// </summary>
    private const string UserAssistKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    /// <summary>
    /// Every listable app, merged across scopes. <paramref name="includeUpdates"/> also reads
    /// when each app was last used (UserAssist); callers that only need names and publishers skip it.
    /// </summary>
    public static IReadOnlyList<InstalledApp> Enumerate(bool includeUpdates)
    {
        var apps = new List<InstalledApp>();
        // An explicit 64-bit view lets a 32-bit process still see 64-bit entries. On 32-bit
        // Windows both views open the same key, so its entries are read twice and both copies go
        // to Deduplicate.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            ReadUninstall(machine, InstalledAppSource.Machine, apps);
        }
        using (var machine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            ReadUninstall(machine32, InstalledAppSource.Machine32, apps);
        }
        // Registry.CurrentUser is a shared static key and is not disposed here.
        ReadUninstall(Registry.CurrentUser, InstalledAppSource.User, apps);
        ReadPackages(apps);

        // Deduplicate gets all four sources in one list, in the order they were read: machine,
        // machine 32-bit, user, packages.
        var merged = InstalledAppParser.Deduplicate(apps);
        if (!includeUpdates)
        {
            return merged;
        }
        // UserAssist is read once and the same list is matched against every app.
        var runs = UserAssistRuns();
        // A match gives a copy with LastUsed set; an app with no match is passed on unchanged.
        return merged.Select(a => UserAssist.LastUsedFor(a, runs) is { } last ? a with { LastUsed = last } : a).ToList();
    }

    private static void ReadUninstall(RegistryKey hive, InstalledAppSource source, List<InstalledApp> into)
    {
        using var uninstall = hive.OpenSubKey(UninstallKey);
        if (uninstall is null)
        {
            return;
        }
        foreach (var keyName in uninstall.GetSubKeyNames())
        {
            // A subkey that cannot be opened gives null and is skipped rather than ending the
            // read.
            using var key = uninstall.OpenSubKey(keyName);
            if (key is null)
            {
                continue;
            }
            // Value names are case-insensitive in the registry, so lookups ignore case; values
            // with no data are left out.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is { } value)
                {
                    values[name] = value;
                }
            }
            // The parser returns null for entries it will not list, and those are dropped.
            if (InstalledAppParser.FromUninstallKey(keyName, values, source) is { } app)
            {
                into.Add(app);
            }
        }
    }

    /// <summary>
    /// The user's packages as the AppModel repository lists them, frameworks and resource
    /// packages left out (their manifest says so); names in <c>@{…}</c> form are resolved.
    /// </summary>
    private static void ReadPackages(List<InstalledApp> into)
    {
        using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
        if (packages is null)
        {
            return;
        }
        foreach (var fullName in packages.GetSubKeyNames())
        {
            using var key = packages.OpenSubKey(fullName);
            // Covers both a subkey that cannot be opened and a package without a string root
            // folder.
            if (key?.GetValue("PackageRootFolder") is not string root)
            {
                continue;
            }
            XElement manifest;
            try
            {
                // An unreadable or malformed manifest skips only that package.
                manifest = XDocument.Load(Path.Combine(root, "AppxManifest.xml")).Root!;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                continue;
            }
            // Matches by local name so manifest namespaces don't matter. It searches the whole
            // document, and the first match wins.
            string? Element(string local) => manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();
            // Trimmed text is compared exactly, so only lower-case "true" marks a framework or
            // resource package.
            if (Element("Framework") == "true" || Element("ResourcePackage") == "true")
            {
                continue;
            }
            // The registry name wins; when it is missing or an unresolved ms-resource: reference,
            // the manifest's DisplayName is tried.
            var name = Indirect(key.GetValue("DisplayName") as string) ?? Indirect(Element("DisplayName"));
            if (name is null)
            {
                continue;
            }
            // Unlike Element, Identity is looked for only among the root's direct children.
            var version = manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Version")?.Value;
            // The Id becomes "Msix:" plus the package full name.
            into.Add(new InstalledApp($"{InstalledAppSource.Msix}:{fullName}", name, Indirect(Element("PublisherDisplayName")), version,
                InstalledAppSource.Msix)
            {
                InstallLocation = root,
                PackageFullName = fullName,
            });
        }
    }

    /// <summary>Plain text as it is; an <c>@{…}</c> resource reference resolved; an unresolved <c>ms-resource:</c> is none.</summary>
    private static string? Indirect(string? text)
    {
        // ms-resource: references are not resolved here, so they count as no name.
        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (!text.StartsWith('@'))
        {
            return text;
        }
        // Fixed 1024-char buffer, passed as the output capacity in characters.
        var buffer = new char[1024];
        // A nonzero HRESULT is a failure and gives no name.
        if (NativeMethods.SHLoadIndirectString(text, buffer, (uint)buffer.Length, nint.Zero) != 0)
        {
            return null;
        }
        // Reads up to the first NUL; an empty result (end 0) or no NUL at all (end -1) both give
        // null.
        var end = Array.IndexOf(buffer, '\0');
        return end > 0 ? new string(buffer, 0, end) : null;
    }

    /// <summary>Every program UserAssist records a last run for, with its decoded path.</summary>
    private static List<(string Path, DateTimeOffset LastRun)> UserAssistRuns()
    {
        var runs = new List<(string, DateTimeOffset)>();
        using var userAssist = Registry.CurrentUser.OpenSubKey(UserAssistKey);
        if (userAssist is null)
        {
            return runs;
        }
        foreach (var guid in userAssist.GetSubKeyNames())
        {
            // Only the Count subkey holds run records; a GUID without one is skipped.
            using var count = userAssist.OpenSubKey(guid + @"\Count");
            if (count is null)
            {
                continue;
            }
            foreach (var encoded in count.GetValueNames())
            {
                // A value counts only when its path decodes, its data is binary and LastRun finds
                // a time in it.
                if (UserAssist.DecodePath(encoded, Environment.GetFolderPath) is { } path
                    && count.GetValue(encoded) is byte[] data
                    && UserAssist.LastRun(data) is { } lastRun)
                {
                    // The same path can appear under several GUIDs; every such record is kept for
                    // LastUsedFor to choose from.
                    runs.Add((path, lastRun));
                }
            }
        }
        return runs;
    }
}
