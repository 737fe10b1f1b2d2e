using System.Text;
using System.Text.RegularExpressions;

namespace TalbeLio.Engine.Apps;

/// <summary>
/// Medium is a whole vendor folder; High is a folder named after the app itself.
/// </summary>
public enum LeftoverConfidence { Medium, High }

public sealed record LeftoverCandidate(string Path, string Base, string MatchedOn, LeftoverConfidence Confidence);

/// <summary>
/// Finds folders an uninstall typically leaves behind. Read-only: callers own the filesystem and
/// the clock, so every decision here is testable with plain strings.
/// </summary>
public static partial class LeftoverMatcher
{
    public const string AppData = "APPDATA";
    public const string LocalAppData = "LOCALAPPDATA";
    public const string ProgramData = "PROGRAMDATA";

    /// <summary>
    /// Trailing words a publisher name may lose and still name the same vendor — legal forms and
    /// generic tech words.
    /// </summary>
    private static readonly string[] CompanySuffixes =
    [
        "incorporated", "inc", "corporation", "corp", "company", "co", "ltd", "limited", "llc",
        "gmbh", "ag", "sa", "srl", "bv", "oy", "ab", "plc", "kk", "pty", "software", "technologies",
        "technology", "labs",
    ];

    /// <summary>
    /// Names that must never become a removal target, whichever app they seem to match.
    /// </summary>
    private static readonly HashSet<string> NeverOffered = new(StringComparer.Ordinal)
    {
        // Windows and shared system folders.
        "microsoft", "windows", "packages", "programs", "temp", "tmp", "comms",
        "connecteddevicesplatform", "commonfiles", "packagecache",
        // Shell and directory conventions.
        "applicationdata", "history", "publishers", "crashdumps", "d3dscache",
        "placeholdertilelogofolder", "virtualstore", "squirreltemp", "downloadedinstallations",
        // Shared vendors used by unrelated installers and user data.
        "nvidia", "nvidiacorporation", "intel", "amd", "apple", "applecomputer",
        "identities", "media", "assembly",
        // Common profile/runtime directories.
        "desktop", "documents", "downloads", "pictures", "music", "videos", "favorites", "fonts",
        "icons", "logs", "cache", "caches", "data", "config", "settings", "updates", "updater",
        "installer", "installers", "backup", "backups", "users", "default", "public", "system",
        "system32",
        // Shared tool and vendor folders.
        "regid19912microsoft", "usoshared", "usoprivate", "ssh", "gnupg", "onedrive", "mozilla",
        "google", "adobe", "jetbrains", "oracle", "sun", "java",
    };

    /// <summary>Lowercase alphanumerics only; used for both sides of every comparison.</summary>
    public static string Compact(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormKC folds full-width and compatibility characters, so "Ｎｏｔｅｐａｄ" compacts to
        // "notepad". A name with a lone surrogate has no normal form and is compacted as it is.
        string normalized;
        try { normalized = s.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { normalized = s; }
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The app's identity without version/arch tokens: "Notepad++ 8.6.8" → "notepad", "7-Zip 24.09" → "7zip".
    /// Bracketed suffixes go first so a version inside them doesn't outlive them.
    /// </summary>
    public static string NormalizeAppName(string name)
    {
        string s = Bracketed().Replace(name, " ");
        // "v8.6.8", "24.09", "x64" and "64-bit" are stripped as whole words, but a bare number
        // like "7" stays, so "7-Zip" keeps its 7.
        s = VersionOrArch().Replace(s, " ");
        return Compact(s);
    }

    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"\b(v?\d+([._]\d+)+[a-z]?|v\d+|x64|x86|amd64|arm64|64-bit|32-bit|64bit|32bit|win64|win32)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionOrArch();

    /// <summary>The publisher without trailing legal-form words: "DB Browser for SQLite Team" → "dbbrowserforsqliteteam".</summary>
    public static string NormalizePublisher(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return string.Empty;
        var words = Regex.Split(publisher.ToLowerInvariant(), @"[\s,.]+")
            .Where(w => w.Length > 0)
            .ToList();
        while (words.Count > 1 && CompanySuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
        return Compact(string.Join(' ', words));
    }

    /// <summary>
    /// Every key the app can be known by: its normalized name, and that name minus the publisher
    /// it begins with ("Vendor Tool" by "Vendor" → "tool").
    /// </summary>
    public static IReadOnlySet<string> AppKeys(InstalledApp app)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        string name = NormalizeAppName(app.Name);
        // Keys shorter than 3 characters are dropped; they would match too many unrelated folders.
        if (name.Length >= 3) keys.Add(name);

        string publisher = NormalizePublisher(app.Publisher);
        // "acmetool" by "Acme" adds "tool"; a remainder shorter than 3 is skipped.
        if (publisher.Length >= 3 && name.StartsWith(publisher, StringComparison.Ordinal) && name.Length - publisher.Length >= 3)
            keys.Add(name[publisher.Length..]);

        // A key naming a shared folder would offer that whole folder.
        keys.RemoveWhere(NeverOffered.Contains);
        return keys;
    }

    private static string Join(string a, string b) => a.TrimEnd('\\') + '\\' + b;

    /// <summary>
    /// Orphaned subfolders under the given base folders. Pure over injected listings so the matcher
    /// tests without a disk. A folder that a still-installed program claims is never offered.
    /// </summary>
    public static IReadOnlyList<LeftoverCandidate> Find(
        InstalledApp removed,
        IReadOnlyList<InstalledApp> stillInstalled,
        IReadOnlyDictionary<string, string> bases,
        Func<string, IEnumerable<string>> listSubdirectories)
    {
        var keys = AppKeys(removed);
        if (keys.Count == 0) return [];

        string removedPub = NormalizePublisher(removed.Publisher);
        // Keys of every other installed app; a folder that matches one of them is never offered,
        // even if it matches the removed app too.
        var otherKeys = new HashSet<string>(
            stillInstalled.Where(a => a.Id != removed.Id).SelectMany(AppKeys), StringComparer.Ordinal);
        var otherPubs = new HashSet<string>(
            stillInstalled.Where(a => a.Id != removed.Id).Select(a => NormalizePublisher(a.Publisher))
                .Where(p => p.Length > 0), StringComparer.Ordinal);

        var found = new List<LeftoverCandidate>();
        // Bases are sorted by name, so results come out in a stable order whatever the dictionary
        // order.
        foreach (var (baseName, dir) in bases.OrderBy(b => b.Key, StringComparer.Ordinal))
        {
            foreach (var sub in listSubdirectories(dir))
            {
                string norm = Compact(sub);
                if (norm.Length < 3 || otherKeys.Contains(norm)) continue;

                string subPath = Join(dir, sub);
                // A folder named after the publisher that another installed app shares is a
                // vendor folder, checked below, even when the removed app bears the same name.
                if (keys.Contains(norm) && !NeverOffered.Contains(norm) && !(norm == removedPub && otherPubs.Contains(removedPub)))
                {
                    found.Add(new LeftoverCandidate(subPath, baseName, sub, LeftoverConfidence.High));
                    continue;
                }

                // Some apps live under the company folder, not under their own name.
                if (removedPub.Length >= 3 && norm == removedPub)
                {
                    var children = listSubdirectories(subPath).ToList();
                    // In a vendor folder, only children named after the removed app and claimed by
                    // no other app are offered.
                    var leftover = children.Where(ch => keys.Contains(Compact(ch)) && !otherKeys.Contains(Compact(ch))).ToList();
                    foreach (string ch in leftover)
                        found.Add(new LeftoverCandidate(Join(subPath, ch), baseName, sub + "\\" + ch, LeftoverConfidence.High));

                    bool companyGone = !otherPubs.Contains(removedPub) && !NeverOffered.Contains(norm);
                    bool allOrphaned = children.All(ch => keys.Contains(Compact(ch)));
                    // The whole vendor folder is offered only when no other installed app shares
                    // the publisher and it holds at most one child, which is this app's.
                    if (companyGone && allOrphaned && leftover.Count == children.Count && children.Count <= 1)
                    {
                        // The child found just above is replaced by its parent, so the same files
                        // are not listed twice.
                        if (leftover.Count == 1) found.RemoveAt(found.Count - 1);
                        found.Add(new LeftoverCandidate(subPath, baseName, sub, LeftoverConfidence.Medium));
                    }
                }
            }
        }
        return found;
    }
}
