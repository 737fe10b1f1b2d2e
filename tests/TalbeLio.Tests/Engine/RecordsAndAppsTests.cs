/*
 * Tests the receipt store, the manual review helpers and the Windows app parsers, using in-memory
 * data or the base class's temp folder. The receipt test builds receipt input from an operation
 * result and appends through separate ReceiptStore instances over one folder. That shows the chain
 * and the device key persist on disk, and it then checks recovery from a truncated line. The app
 * tests parse winget upgrade text and uninstall values and match leftover folders through a
 * folder-listing delegate, so neither the registry nor real AppData folders are read.
 */
using System.Text.Json.Nodes;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Apps;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.Receipts;
using TalbeLio.Engine.Updates;

namespace TalbeLio.Tests.Engine;

public sealed class RecordsAndAppsTests : EngineTemp
{
    [Fact]
    public void ReceiptsOfQuarantinedItemsChainUnderAnOwnerOnlyDeviceKey()
    {
        var finding = new Finding("t.tmp", "temp", Risk.Safe, RuleActions.Quarantine, true, "t.tmp", "", "none", [],
            new FileSnapshot("/x/a.tmp", 10, DateTimeOffset.UnixEpoch, null));
        // One item is quarantined and one is skipped as locked. InputFor keeps the quarantined
        // item and counts the locked one as skipped, giving Items 1 and Skipped 1.
        var result = new OperationResult("op", "partial",
            [new ItemResult(1, "/x/a.tmp", ItemOutcome.Quarantined), new ItemResult(2, "/x/b.tmp", ItemOutcome.SkippedLocked)], 10)
        {
            StartedAt = DateTimeOffset.UnixEpoch, FinishedAt = DateTimeOffset.UnixEpoch.AddSeconds(1),
        };
        var pack = new LoadedRulePack(new RulePack(1, "core-rules", "1.2.0", DateTimeOffset.UnixEpoch, null, [], []),
            SignatureStatus.Valid, new string('a', 64));
        var input = ReceiptStore.InputFor(result, [finding], pack, null, null)!;
        Assert.Equal((1, 1L), (input.Items.Count, input.Skipped));

        // Each append comes from a new store instance. The second one still reads the chain on
        // disk, takes seq 2 and first.Hash as prevHash, and reuses the stored device key.
        var first = new ReceiptStore(At("r")).Append(input);
        var second = new ReceiptStore(At("r")).Append(input);

        Assert.Equal([1L, 2L], new ReceiptStore(At("r")).All().Select(r => r.Seq));
        Assert.Equal(first.Hash, (string)JsonNode.Parse(second.Canonical)!["prevHash"]!);
        Assert.Equal(first.DevicePublicKey, second.DevicePublicKey);
        // The device key file is readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(At("r/device-key.bin")));

        File.AppendAllText(At("r/receipts.jsonl"), "{\"v\":1,\"se"); // a line cut short by a crash
        // Numbering resumes at 3 and 4, so the torn fragment is neither counted as a receipt nor
        // returned by All.
        new ReceiptStore(At("r")).Append(input);
        new ReceiptStore(At("r")).Append(input);
        Assert.Equal([1L, 2L, 3L, 4L], new ReceiptStore(At("r")).All().Select(r => r.Seq));
    }

    [Fact]
    public void ManualReviewStopsAtItsCapAndRefusesProtectedFolders()
    {
        foreach (var n in new[] { "a", "b", "sub/c" }) Write("m/" + n);

        // Three files exist. A cap of 2 returns 2 and sets truncated, while a cap of exactly 3
        // returns all three without truncation.
        Assert.Equal(2, ManualReview.CollectFiles(Fs, At("m"), default, out var truncated, max: 2).Count);
        Assert.True(truncated);
        Assert.Equal(3, ManualReview.CollectFiles(Fs, At("m"), default, out truncated, max: 3).Count);
        Assert.False(truncated);

        // The guard protects m/sub, so only that folder is refused for review and any other folder
        // is accepted.
        var guard = new PathGuard(PathPlatform.Posix, [At("m/sub")]);
        Assert.True(ManualReview.FolderIsReviewable(guard, At("other")));
        Assert.False(ManualReview.FolderIsReviewable(guard, At("m/sub")));
    }

    [Fact]
    public void WingetUpgradeTablesParseThroughProgressNoiseAndMarkExplicitAndPinnedRows()
    {
        // Spinner fragments and carriage returns come first, then two tables. Rows after the
        // second heading are the ones needing explicit targeting.
        const string output =
            "\r   - \r   \\ \r\n" +
            "Name             Id                Version  Available  Source\n" +
            "--------------------------------------------------------------\n" +
            "Mozilla Firefox  Mozilla.Firefox   120.0    121.0      winget\n" +
            "7-Zip            7zip.7zip         < 22.01  23.01      winget\n" +
            "2 upgrades available.\n\n" +
            "The following packages have an upgrade available, but require explicit targeting for upgrade:\n" +
            "Name     Id               Version  Available  Source\n" +
            "-----------------------------------------------------\n" +
            "Discord  Discord.Discord  1.0      1.1        winget\n";

        var upgrades = WingetOutputParser.ParseUpgrades(output, pinnedIds: new HashSet<string> { "7zip.7zip" });

        // Firefox is selectable. 7-Zip is pinned, so it is not selectable even though it needs no
        // explicit targeting, and its "< 22.01" version is kept verbatim. Discord needs explicit
        // targeting yet stays selectable.
        Assert.Equal(
        [
            ("Mozilla.Firefox", "120.0", "121.0", false, true),
            ("7zip.7zip", "< 22.01", "23.01", false, false),
            ("Discord.Discord", "1.0", "1.1", true, true),
        ], upgrades.Select(u => (u.Id, u.InstalledVersion, u.AvailableVersion, u.RequiresExplicit, u.Selectable)));
    }

    [Fact]
    public void UninstallKeysParseAndLeftoversAreMatchedToTheRemovedAppOnly()
    {
        var acme = InstalledAppParser.FromUninstallKey("{A}", new Dictionary<string, object>
        {
            ["DisplayName"] = "Acme Tool 2.1 (x64)", ["Publisher"] = "Acme Inc.", ["DisplayVersion"] = "2.1",
            ["UninstallString"] = "MsiExec.exe /X{A}", ["EstimatedSize"] = 2048, ["InstallDate"] = "20240131",
        }, InstalledAppSource.Machine)!;
        // The id is the source plus ":" plus the key name. EstimatedSize is in KB, so 2048 gives
        // 2,097,152 bytes. InstallDate 20240131 becomes 2024-01-31, and the MsiExec uninstall
        // string sets IsMsi.
        Assert.Equal(("Machine:{A}", 2048L * 1024, new DateOnly(2024, 1, 31), true),
            (acme.Id, acme.EstimatedSizeBytes, acme.InstallDate, acme.IsMsi));
        // A key with SystemComponent 1 yields null, not an app.
        Assert.Null(InstalledAppParser.FromUninstallKey("{S}", new Dictionary<string, object>
        {
            ["DisplayName"] = "Runtime", ["UninstallString"] = "x", ["SystemComponent"] = 1,
        }, InstalledAppSource.Machine));

        var other = new InstalledApp("Machine:{B}", "Other App", "Other Ltd", "1.0", InstalledAppSource.Machine);
        var folders = new Dictionary<string, string[]>
        {
            [@"C:\Roaming"] = ["AcmeTool", "OtherApp", "Google", "Old\uD800"],
            [@"C:\Local"] = ["Acme"],
            [@"C:\Local\Acme"] = ["Tool"],
        };
        var found = LeftoverMatcher.Find(acme, [acme, other],
            new Dictionary<string, string> { [LeftoverMatcher.AppData] = @"C:\Roaming", [LeftoverMatcher.LocalAppData] = @"C:\Local" },
            dir => folders.GetValueOrDefault(dir, []));

        // AcmeTool under Roaming is high confidence, and Local\Acme is medium. OtherApp belongs to
        // another installed app, and Google and the name with a lone surrogate match nothing.
        // Folders missing from the map list as empty.
        Assert.Equal([(@"C:\Roaming\AcmeTool", LeftoverConfidence.High), (@"C:\Local\Acme", LeftoverConfidence.Medium)],
            found.Select(f => (f.Path, f.Confidence)));

        // an app named like its publisher leaves the vendor folder alone while another app of that publisher stays
        var suite = new InstalledApp("Machine:{C}", "Acme", "Acme Inc.", "1.0", InstalledAppSource.Machine);
        var studio = new InstalledApp("Machine:{D}", "Acme Studio", "Acme Inc.", "1.0", InstalledAppSource.Machine);
        // The delegate lists Acme under Local and Studio under every other folder, so Local\Acme
        // holds Studio's folder.
        Assert.Empty(LeftoverMatcher.Find(suite, [suite, studio],
            new Dictionary<string, string> { [LeftoverMatcher.LocalAppData] = @"C:\Local" },
            dir => dir == @"C:\Local" ? ["Acme"] : ["Studio"]));
    }
}
