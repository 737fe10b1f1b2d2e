/*
 * Tests browser privacy cleanup on fake profile trees written into a temp folder, which is passed
 * to DetectProfiles as LOCALAPPDATA and APPDATA. Measure lists a detected profile's privacy items,
 * ClearRequests turns each item into quarantine requests, and QuarantineManager moves them. Before
 * moving, the manager consults Probe to learn whether the browser is running. Probe records every
 * process name it is asked about and always returns the fixed answer it was built with.
 */
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Engine.Browsers;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;

namespace TalbeLio.Tests.Engine;

public sealed class BrowserFindingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tl-browser-").FullName;

    /// <summary>
    /// Recursive delete removes the fake profiles and the quarantine folder after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Probe(bool running) : IProcessProbe
    {
        public List<string> Asked { get; } = [];
        public bool AnyRunning(IReadOnlyList<string> processNames)
        {
            Asked.AddRange(processNames);
            return running;
        }
    }

    private string Write(string relative, string text = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ClearingAChromiumProfileIsRefusedWhileTheBrowserRunsAndMovesItsFilesOnceClosed()
    {
        Write("local/Google/Chrome/User Data/Default/Preferences");
        var cache = Write("local/Google/Chrome/User Data/Default/Cache/data_0");
        var cookies = Write("local/Google/Chrome/User Data/Default/Network/Cookies");
        var fs = new PhysicalFileSystem();
        var profile = Assert.Single(BrowserPrivacy.DetectProfiles(fs,
            new Dictionary<string, string> { ["LOCALAPPDATA"] = Path.Combine(_dir, "local") }));
        // Of the three files written, only the cache and cookies files produce requests, and each
        // request is rooted at the profile folder.
        var requests = BrowserPrivacy.Measure(fs, profile).SelectMany(BrowserPrivacy.ClearRequests).ToList();
        Assert.Equal(2, requests.Count);
        Assert.All(requests, r => Assert.Equal(profile.Path, r.Root));

        // Each call builds a new manager over the same quarantine root. That lets the second call
        // succeed after the first was refused.
        OperationResult Clear(Probe probe) => new QuarantineManager(fs, new QuarantineOptions
        {
            QuarantineRoot = Path.Combine(_dir, "q"),
            Guard = new PathGuard(PathPlatform.Posix),
            ProcessProbe = probe,
        }).Quarantine(requests);

        var running = new Probe(true);
        // While the probe reports the browser as running, every item is skipped with a requirement
        // outcome and the cookies file stays. The probe was asked about chrome.exe.
        Assert.All(Clear(running).Items, i => Assert.Equal(ItemOutcome.SkippedRequirement, i.Outcome));
        Assert.Contains("chrome.exe", running.Asked);
        Assert.True(File.Exists(cookies));

        // Once the probe reports no browser, both files are moved and neither path remains.
        Assert.Equal(2, Clear(new Probe(false)).Moved);
        Assert.False(File.Exists(cache) || File.Exists(cookies));
    }

    [Fact]
    public void FirefoxCacheIsRootedAtItsLocalFolderAndHistoryBooksNothing()
    {
        // IsRelative=1 resolves Path against the roaming Firefox folder. The cache file sits under
        // the local Firefox folder with the same relative profile path.
        Write("roaming/Mozilla/Firefox/profiles.ini", "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/abc.default\n");
        Write("roaming/Mozilla/Firefox/Profiles/abc.default/cookies.sqlite");
        Write("roaming/Mozilla/Firefox/Profiles/abc.default/places.sqlite");
        Write("local/Mozilla/Firefox/Profiles/abc.default/cache2/entries/e1");
        var fs = new PhysicalFileSystem();
        var profile = Assert.Single(BrowserPrivacy.DetectProfiles(fs, new Dictionary<string, string>
        {
            ["APPDATA"] = Path.Combine(_dir, "roaming"),
            ["LOCALAPPDATA"] = Path.Combine(_dir, "local"),
        }));
        // Keying by Kind requires each kind to appear only once in Measure's output, or
        // ToDictionary throws.
        var byKind = BrowserPrivacy.Measure(fs, profile).ToDictionary(i => i.Kind, BrowserPrivacy.ClearRequests);

        var guard = new PathGuard(PathPlatform.Posix);
        // Cache requests are rooted at the local CachePath, and cookies at the roaming profile
        // Path. Every request passes the guard against its own root, and History yields no
        // requests at all.
        Assert.Equal(profile.CachePath, Assert.Single(byKind[PrivacyItemKind.Cache]).Root);
        Assert.Equal(profile.Path, Assert.Single(byKind[PrivacyItemKind.Cookies]).Root);
        Assert.All(byKind.Values.SelectMany(r => r), r => Assert.True(guard.Check(r.Root, r.Finding.File.Path).Allowed));
        Assert.Empty(byKind[PrivacyItemKind.History]);
    }
}
