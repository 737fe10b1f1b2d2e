namespace TalbeLio.Engine.Browsers;

using TalbeLio.Core.Model;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;

/// <summary>
/// CONTRACT: every target is a fixed, enumerated path from the audited matrix; no
/// user-chosen path ever reaches a delete. Profile ROOTS come from the scanner's
/// plan; the item SETS below are fixed within each root.
///
/// Booking: Cache lists the files under the cache-content folders that actually
/// exist; those snapshots are the safety-guard baseline. Cookies and History list only the
/// exact well-known files that exist.
/// </summary>
public static class BrowserPrivacy
{
    public static readonly IReadOnlyList<BrowserDefinition> Browsers =
    [
        new("chrome", "Google Chrome", BrowserEngineKind.Chromium, "LOCALAPPDATA",
            @"Google\Chrome\User Data", "chrome.exe", "chrome.exe", "chrome://settings/clearBrowserData"),
        new("edge", "Microsoft Edge", BrowserEngineKind.Chromium, "LOCALAPPDATA",
            @"Microsoft\Edge\User Data", "msedge.exe", "msedge.exe", "edge://settings/clearBrowserData"),
        new("brave", "Brave", BrowserEngineKind.Chromium, "LOCALAPPDATA",
            @"BraveSoftware\Brave-Browser\User Data", "brave.exe", "brave.exe", "brave://settings/clearBrowserData"),
        new("whale", "Naver Whale", BrowserEngineKind.Chromium, "LOCALAPPDATA",
            @"Naver\Naver Whale\User Data", "whale.exe", "whale.exe", "whale://settings/clearBrowserData"),
        new("firefox", "Mozilla Firefox", BrowserEngineKind.Firefox, "APPDATA",
            @"Mozilla\Firefox", "firefox.exe", "firefox.exe", "about:preferences#privacy"),
    ];

    /// <summary>Cache-content folders (everything rebuilt on demand).</summary>
    public static readonly IReadOnlyList<string> ChromiumCacheDirs =
        ["Cache", "Code Cache", "GPUCache", "DawnGraphiteCache", "DawnWebGPUCache"];

    /// <summary>Chromium per-profile privacy files: cookies (current "Network" location
    /// and the legacy profile-root one), history and visited links. Journal companions
    /// only when present.</summary>
    public static readonly IReadOnlyDictionary<PrivacyItemKind, string[]> ChromiumFiles =
        new Dictionary<PrivacyItemKind, string[]>
        {
            [PrivacyItemKind.Cookies] = [@"Network\Cookies", @"Network\Cookies-journal", "Cookies", "Cookies-journal"],
            [PrivacyItemKind.History] = ["History", "History-journal", "Visited Links"],
        };

    /// <summary>Firefox, relative to the profile root (moz_places is SHARED with
    /// bookmarks, so it is never listed here; the History item carries an annotation
    /// instead).</summary>
    public static readonly IReadOnlyDictionary<PrivacyItemKind, string[]> FirefoxFiles =
        new Dictionary<PrivacyItemKind, string[]>
        {
            [PrivacyItemKind.Cookies] = ["cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm"],
            [PrivacyItemKind.History] = [],
        };

    /// <summary>Candidate files that must NEVER reach a privacy delete: the adapter's
    /// fixture sweep asserts none of these basenames is ever passed to the adapter
    /// through a privacy task.</summary>
    public static readonly IReadOnlyList<string> NeverTouched =
    [
        "Login Data", "Login Data-journal", "Login Data For Account",
        "Web Data", "Web Data-journal", "Bookmarks", "Bookmarks.bak",
        "Preferences", "Secure Preferences", "Local State", "Extensions",
        "Local Storage", "Sessions", "Session Storage", "IndexedDB", "Sync Data",
        "logins.json", "key4.db", "key3.db", "places.sqlite", "formhistory.sqlite",
        "favicons.sqlite", "prefs.js", "cert9.db",
    ];

    /// <summary>Enumerates the known browsers present under <paramref name="env"/> (the
    /// caller's resolved base folders, keyed by their BaseToken: LOCALAPPDATA/APPDATA).</summary>
    public static IReadOnlyList<BrowserProfile> DetectProfiles(
        IFileSystem fs, IReadOnlyDictionary<string, string> env)
    {
        List<BrowserProfile> found = [];
        foreach (BrowserDefinition browser in Browsers)
        {
            if (!env.TryGetValue(browser.BaseToken, out string? baseDir)) continue;
            // RelativeRoot is written with backslashes; it is rewritten to the host separator so
            // the same table resolves on any IFileSystem.
            string root = Path.Combine(baseDir, browser.RelativeRoot.Replace('\\', fs.DirectorySeparator));
            FsEntry? rootEntry = fs.GetEntry(root);
            // A linked or non-directory root is skipped outright, so no profile is ever discovered
            // through a reparse point.
            if (rootEntry is null || rootEntry.IsLink || !rootEntry.IsDirectory) continue;

            if (browser.Engine == BrowserEngineKind.Chromium)
            {
                // Sorted case-insensitively so profiles come back in a stable order, e.g.
                // "Default", "Profile 1", "Profile 10", "Profile 2".
                foreach (FsEntry child in fs.EnumerateDirectory(root)
                    .Where(e => e.IsDirectory && !e.IsLink)
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // These internal folders hold no user browsing data and are excluded before
                    // the name check.
                    if (child.Name is "System Profile" or "Guest Profile") continue;
                    if (!IsChromiumProfileName(child.Name)) continue;
                    // A folder only counts as a profile when it has a Preferences file; a
                    // directory with that name does not qualify.
                    if (fs.GetEntry(Path.Combine(child.FullPath, "Preferences")) is not { IsDirectory: false }) continue;
                    // For Chromium the cache lives inside the profile folder, so Path and
                    // CachePath are the same.
                    found.Add(new BrowserProfile(browser, child.Name, child.FullPath, child.FullPath));
                }
            }
            else
            {
                // Firefox keeps its cache under LOCALAPPDATA in a folder with the profile's own
                // folder name; without that base the profile is still listed with no cache path.
                foreach ((string profileName, string profileRoot) in FirefoxProfiles(fs, root))
                    found.Add(new BrowserProfile(browser, profileName, profileRoot,
                        env.TryGetValue("LOCALAPPDATA", out string? localAppData)
                            ? Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles", Path.GetFileName(profileRoot))
                            : null));
            }
        }
        return found;
    }

    /// <summary>
    /// Accepts "Default" or "Profile N" with N a positive integer; "Profile 0", "Profile -1" and
    /// "Profile x" are rejected. AsSpan(8) skips the 8-character "Profile " prefix.
    /// </summary>
    public static bool IsChromiumProfileName(string name)
        => name == "Default" || (name.StartsWith("Profile ", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(8), out int n) && n > 0);

    /// <summary>Reads profiles.ini (bounded size, section/key parse) and returns the
    /// profiles whose folder exists; relative paths containing ".." are rejected so a
    /// hostile ini cannot escape the Firefox root.</summary>
    public static IEnumerable<(string Name, string Root)> FirefoxProfiles(
        IFileSystem fs, string firefoxRoot)
    {
        string iniPath = Path.Combine(firefoxRoot, "profiles.ini");
        FsEntry? ini = fs.GetEntry(iniPath);
        // Empty and 1,000,000-byte-or-larger files yield nothing, which keeps the whole-file read
        // bounded.
        if (ini is null || ini.IsDirectory || ini.IsLink || ini.Length <= 0
            || ini.Length >= 1_000_000) yield break;

        string text;
        using (Stream s = fs.OpenRead(iniPath))
        using (var r = new StreamReader(s)) text = r.ReadToEnd();

        foreach ((string name, string path, bool relative) in ParseProfilesIni(text))
        {
            // Checked before resolving, on both relative and absolute paths, so no ".." segment
            // ever reaches GetEntry.
            if (path.Contains("..", StringComparison.Ordinal)) continue;
            // profiles.ini may use either slash; both are normalized to the host separator.
            string resolved = relative
                ? Path.Combine(firefoxRoot, path.Replace('/', fs.DirectorySeparator)
                    .Replace('\\', fs.DirectorySeparator))
                : path;
            // Only existing, non-linked directories are returned; entries naming a missing folder
            // are dropped silently.
            FsEntry? profileDir = fs.GetEntry(resolved);
            if (profileDir is null || !profileDir.IsDirectory || profileDir.IsLink) continue;
            yield return (name, resolved);
        }
    }

    public static IEnumerable<(string Name, string Path, bool IsRelative)> ParseProfilesIni(
        string text)
    {
        string? section = null;
        string? name = null, path = null;
        bool isRelative = true;
        // Splitting on '\n' and trimming each line also strips a trailing '\r', so CRLF files
        // parse the same.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A section is emitted when the next header starts, and only if it was a Profile*
                // section with a Path; [General] or [Install...] sections never produce entries.
                if (section?.StartsWith("Profile", StringComparison.Ordinal) == true && path is not null)
                    yield return (name ?? path, path, isRelative);
                section = line[1..^1];
                // Keys do not carry over between sections, and IsRelative defaults back to true.
                name = path = null;
                isRelative = true;
                continue;
            }
            int eq = line.IndexOf('=');
            // Lines without '=' or starting with '=' (empty key) are ignored; keys are matched
            // case-sensitively.
            if (eq <= 0) continue;
            string key = line[..eq], value = line[(eq + 1)..];
            switch (key)
            {
                case "Name": name = value; break;
                case "Path": path = value; break;
                // Any value other than "0" counts as relative.
                case "IsRelative": isRelative = value != "0"; break;
            }
        }
        // The last section has no following header, so it is flushed here.
        if (section?.StartsWith("Profile", StringComparison.Ordinal) == true && path is not null)
            yield return (name ?? path, path, isRelative);
    }

    /// <summary>Measures the privacy kinds under one profile by SAFE PATH: never lists
    /// anything outside the fixed per-engine file sets, never follows links/cloud stubs.</summary>
    public static IReadOnlyList<PrivacyItem> Measure(
        IFileSystem fs, BrowserProfile profile, CancellationToken ct = default)
    {
        List<PrivacyItem> output = [];

        // Cache: whole folders, expanded as folder snapshots.
        List<FileSnapshot> cacheSnaps = [];
        // Firefox profiles found without a LOCALAPPDATA base have no CachePath and get an empty
        // Cache item.
        if (profile.CachePath is { } cacheRoot)
        {
            IEnumerable<string> cacheDirs = profile.Browser.Engine == BrowserEngineKind.Chromium
                ? ChromiumCacheDirs.Select(d => Path.Combine(cacheRoot, d))
                : [Path.Combine(cacheRoot, "cache2"), Path.Combine(cacheRoot, "startupCache")];
            foreach (string dir in cacheDirs)
                Collect(fs, dir, cacheSnaps, ct);
        }
        // A Cache item is always added, even with no snapshots, so every profile reports the same
        // three kinds.
        output.Add(new PrivacyItem(profile, PrivacyItemKind.Cache, cacheSnaps));

        IReadOnlyDictionary<PrivacyItemKind, string[]> fileSet =
            profile.Browser.Engine == BrowserEngineKind.Chromium ? ChromiumFiles : FirefoxFiles;
        // Cookies and History are always produced in this order; Firefox History lists no files
        // and only carries the bookmark annotation.
        foreach (PrivacyItemKind kind in (ReadOnlySpan<PrivacyItemKind>)[PrivacyItemKind.Cookies, PrivacyItemKind.History])
        {
            List<FileSnapshot> snaps = [];
            foreach (string rel in fileSet[kind])
            {
                // A second guard on top of the fixed lists: a basename in NeverTouched is skipped
                // even if someone adds it to a file set.
                if (NeverTouched.Contains(Path.GetFileName(rel), StringComparer.OrdinalIgnoreCase))
                    continue; // saved logins can NEVER ride along into a browsing-data task.
                string full = Path.Combine(profile.Path, rel.Replace('\\', fs.DirectorySeparator));
                FsEntry? e = fs.GetEntry(full);
                // Missing files are normal (e.g. journals, legacy Cookies), so absence just means
                // nothing is booked.
                if (e is null || e.IsDirectory || e.IsLink || e.IsCloudPlaceholder) continue;
                snaps.Add(Snapshot(fs, e));
            }
            output.Add(new PrivacyItem(profile, kind, snaps)
            {
                // Firefox history (moz_places) and bookmarks (also moz_places) share
                // SQLite DBs; ticking History can drag bookmark rows with it.
                SharedWithBookmarks = kind == PrivacyItemKind.History
                    && profile.Browser.Engine == BrowserEngineKind.Firefox
            });
        }
        return output;
    }

    /// <summary>Turns one measured item into quarantine requests, one per booked file, rooted at
    /// the profile folder that holds it (the cache root for Cache, the profile root otherwise).
    /// Each finding requires browser-closed with the browser's process, so QuarantineManager
    /// refuses it while the browser runs; ticking the item and confirming is the user's
    /// confirmation. Undo is the operation's Rollback.</summary>
    public static IReadOnlyList<QuarantineRequest> ClearRequests(PrivacyItem item)
    {
        BrowserProfile p = item.Profile;
        string root = item.Kind == PrivacyItemKind.Cache ? p.CachePath ?? p.Path : p.Path;
        string kind = item.Kind.ToString().ToLowerInvariant();
        return item.Files.Select(f => new QuarantineRequest(root,
            new Finding($"browser.{p.Browser.Id}.{kind}", "browser", item.Risk, RuleActions.Quarantine,
                Recoverable: true, $"winapp.browsers.{kind}", string.Empty,
                item.Kind == PrivacyItemKind.Cache ? "low" : "high", ["browser-closed"], f)
            {
                ProcessNames = [p.Browser.ProcessName],
            },
            UserConfirmed: true)).ToList();
    }

    private static void Collect(
        IFileSystem fs, string dir, List<FileSnapshot> into, CancellationToken ct)
    {
        FsEntry? root = fs.GetEntry(dir);
        // The starting folder is checked too, so a linked cache folder is never walked.
        if (root is null || !root.IsDirectory || root.IsLink) return;
        Stack<string> pending = new();
        pending.Push(dir);
        while (pending.Count > 0)
        {
            // Cancellation is checked once per directory, not per file.
            ct.ThrowIfCancellationRequested();
            foreach (FsEntry e in fs.EnumerateDirectory(pending.Pop()))
            {
                // Links are skipped before the directory test, so a linked subfolder is never
                // pushed or descended into.
                if (e.IsLink || e.IsCloudPlaceholder || (e.Attributes & FileAttributes.Device) != 0)
                    continue; // never descend through reparse points / device nodes
                if (e.IsDirectory) pending.Push(e.FullPath); else into.Add(Snapshot(fs, e));
            }
        }
    }

    /// <summary>
    /// Records identity, hard-link count and allocated size alongside length and write time, to
    /// serve as the baseline snapshot.
    /// </summary>
    private static FileSnapshot Snapshot(IFileSystem fs, FsEntry e)
        => new(e.FullPath, e.Length, e.LastWriteUtc,
            fs.GetIdentity(e.FullPath, out int links), links, fs.GetAllocatedSize(e.FullPath));
}
