/*
 * Unit tests for separate Core parts, each class with its own small fixture: rule matching and the
 * path guard, helper launch arguments, the storage forecast, treemap layout, performance verdicts,
 * ICU message formatting, redaction, volume size aggregation with privacy collapse, and the link
 * folder policy. They check outcomes and refusal reasons.
 */
using System.Text.Json;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Forecast;
using TalbeLio.Core.Link;
using TalbeLio.Core.Localization;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Perf;
using TalbeLio.Core.Privacy;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Space;

namespace TalbeLio.Tests.Core;

public class RuleMatchingTests
{
    /// <summary>
    /// One rule rooted at {TEMP}, taking .tmp files at any depth except under keep/ and only when
    /// at least 24 hours old, plus a protected path and a user-media path under the same root.
    /// </summary>
    private const string Pack = """
    {"schemaVersion":1,"packId":"test.pack","version":"1.0.0","publishedAt":"2026-01-01T00:00:00Z",
     "rules":[{"id":"temp.user","category":"temp","risk":"safe","platform":"windows","action":"quarantine",
               "recoverable":true,"i18nKey":"temp.user",
               "targets":[{"root":"{TEMP}","include":["**/*.tmp"],"exclude":["keep/**"],"minAgeHours":24}]}],
     "protectedPaths":[{"platform":"windows","template":"{TEMP}\\Protected"}],
     "userMediaPaths":[{"platform":"windows","template":"{TEMP}\\Shots"}]}
    """;

    private static RuleMatcher Matcher()
    {
        using var doc = JsonDocument.Parse(Pack);
        Assert.Empty(RulePackValidator.Validate(doc.RootElement));
        // TEMP is the one variable, expanding the templates in targets, protected paths and media
        // paths alike.
        return new RuleMatcher(RulePackLoader.Parse(doc.RootElement), "windows",
            new Dictionary<string, string> { ["TEMP"] = @"C:\Users\a\AppData\Local\Temp" });
    }

    [Fact]
    public void Matches_a_rule_target_and_honours_exclude_age_protection_and_user_media()
    {
        var m = Matcher();
        // Drive, user folder and extension differ in case from the rule and root, yet the path
        // still matches.
        Assert.Equal("temp.user", m.MatchRuleId(@"c:\users\A\AppData\Local\Temp\x\a.TMP", 48, 10));
        Assert.Null(m.Match(@"C:\Users\a\AppData\Local\Temp\keep\a.tmp", 48, 10));
        // An age of 1 hour is under the rule's 24-hour minimum.
        Assert.Null(m.Match(@"C:\Users\a\AppData\Local\Temp\a.tmp", 1, 10));
        Assert.Null(m.Match(@"C:\Users\a\AppData\Local\Temp\Protected\a.tmp", 48, 10));
        // A user-media path still matches but comes back flagged.
        Assert.True(m.Match(@"C:\Users\a\AppData\Local\Temp\Shots\a.tmp", 48, 10)!.UserMedia);
        // A path with a '..' segment is refused rather than resolved to the root.
        Assert.Null(m.Match(@"C:\Users\a\AppData\Local\Temp\..\x.tmp", 48, 10));
    }

    [Fact]
    public void Guard_refuses_root_outside_protected_ancestor_and_tricks()
    {
        var g = new PathGuard(PathPlatform.Windows, [@"C:\Root\Keep"]);
        Assert.True(g.Check(@"C:\Root", @"C:\Root\a.txt").Allowed);
        // The root itself is refused; only paths below it are allowed.
        Assert.Equal("is-root", g.Check(@"C:\Root", @"C:\Root").Reason);
        Assert.Equal("outside-root", g.Check(@"C:\Root", @"C:\Other\a.txt").Reason);
        // The protected check matches keep against Keep regardless of case.
        Assert.Equal("protected", g.Check(@"C:\Root", @"C:\Root\keep\x").Reason);
        // C:\Root is an ancestor of the protected C:\Root\Keep, so it cannot be a target.
        Assert.Equal("protected-ancestor", g.Check(@"C:\", @"C:\Root").Reason);
        // The colon of an alternate data stream is refused, as are the UNC path, the device name
        // CON and lone surrogates on both platforms below.
        Assert.False(g.Check(@"C:\Root", @"C:\Root\a.txt:stream").Allowed);
        Assert.False(g.Check(@"C:\Root", @"\\server\share\a").Allowed);
        Assert.False(PathNormalizer.TryNormalize(@"C:\Root\CON", PathPlatform.Windows, out _, out _));
        Assert.False(PathNormalizer.TryNormalize("C:\\Root\\a\uD800.tmp", PathPlatform.Windows, out _, out _));
        Assert.False(PathNormalizer.TryNormalize("/root/a\uDC00.tmp", PathPlatform.Posix, out _, out _));
    }
}

public class ElevationArgsTests
{
    [Fact]
    public void Launch_arguments_round_trip_and_bad_ones_are_refused()
    {
        var args = HelperLaunchArguments.Create("S-1-5-21-1-2-3-1001", 4242);
        // Create's arguments, turned into an argument list and parsed back, give an equal record.
        Assert.True(HelperLaunchArguments.TryParse(args.ToArgs(), out var parsed, out var error), error);
        Assert.Equal(args, parsed);

        var bad = args.ToArgs().ToArray();
        // Changing only the pipe name's last character to 'G' is enough for TryParse to refuse the
        // arguments.
        bad[Array.IndexOf(bad, args.PipeName)] = args.PipeName[..^1] + "G";
        Assert.False(HelperLaunchArguments.TryParse(bad, out _, out _));
    }
}

public class ForecastTests
{
    /// <summary>
    /// Ten samples exactly one day apart in milliseconds from a fixed start, each with capacity
    /// 1e12 and free space given by the function.
    /// </summary>
    private static List<FreeSpaceSample> Days(Func<int, double> free) =>
        Enumerable.Range(0, 10).Select(d => new FreeSpaceSample(1_700_000_000_000 + d * 86_400_000L, free(d), 1e12)).ToList();

    [Fact]
    public void A_steady_decline_gives_a_date_and_honest_refusals_otherwise()
    {
        // Free space falls 10 GB a day from 100 GB with a 0.1 GB wobble, so day 9 holds about 10
        // GB and zero is about a day away, within 0 to 2.
        var f = StorageForecaster.Forecast(Days(d => 100e9 - d * 10e9 + (d % 2) * 1e8));
        Assert.Equal(ForecastStatus.Forecast, f.Status);
        Assert.InRange(f.DaysEstimate!.Value, 0, 2);
        Assert.True(f.DaysEarliest <= f.DaysEstimate && f.DaysEstimate <= f.DaysLatest);

        Assert.Equal(ForecastStatus.NotDeclining, StorageForecaster.Forecast(Days(d => 50e9 + d * 1e9)).Status);
        // Three samples are too few to forecast.
        Assert.Equal("too-few-samples", StorageForecaster.Forecast(Days(d => 1e9).Take(3).ToList()).Reason);
        // Swinging ±5 GB around a flat level gives no trend the forecaster trusts.
        Assert.Equal("low-confidence", StorageForecaster.Forecast(Days(d => 50e9 + (d % 2 == 0 ? 5e9 : -5e9))).Reason);
    }
}

public class TreemapTests
{
    [Fact]
    public void Layout_tiles_the_bounds_in_proportion_without_overlap()
    {
        var bounds = new TreemapRect(0, 0, 300, 200);
        var rects = SquarifiedTreemap.Layout([6, 6, 4, 3, 2, 2, 1], bounds);
        Assert.Equal(7, rects.Length);
        Assert.Equal(bounds.Area, rects.Sum(r => r.Area), 6);
        Assert.Equal(bounds.Area * 6 / 24, rects[0].Area, 6);
        for (int i = 0; i < rects.Length; i++)
            for (int j = i + 1; j < rects.Length; j++)
                Assert.False(rects[i].X < rects[j].Right - 1e-9 && rects[j].X < rects[i].Right - 1e-9
                          && rects[i].Y < rects[j].Bottom - 1e-9 && rects[j].Y < rects[i].Bottom - 1e-9);
    }
}

public class PerfVerdictTests
{
    [Fact]
    public void Idle_cpu_rising_is_an_improvement_and_boot_time_rising_a_regression()
    {
        // The same rise reads opposite ways: idle CPU higher is better, boot time higher is worse.
        double[] low = [50, 51, 49, 50, 52, 48], high = [80, 81, 79, 80, 82, 78];
        Assert.Equal(Verdicts.Improved, PerfVerdictCalculator.Evaluate(MetricNames.CpuIdlePct, low, high).Verdict);
        Assert.Equal(Verdicts.Regressed, PerfVerdictCalculator.Evaluate(MetricNames.BootMs, low, high).Verdict);
        // Two samples per side are too few for a verdict.
        Assert.Equal(Verdicts.Inconclusive, PerfVerdictCalculator.Evaluate(MetricNames.BootMs, low[..2], high[..2]).Verdict);
    }

    [Fact]
    public void A_baseline_without_an_after_side_keeps_its_median()
    {
        // The median of 50, 52 and 51 is 51; an empty after side gives NotMeasured and a null
        // after median.
        var e = PerfVerdictCalculator.Evaluate(MetricNames.BootMs, [50, 52, 51], []);
        Assert.Equal((Verdicts.NotMeasured, (double?)51.0, (double?)null), (e.Verdict, e.BeforeMedian, e.AfterMedian));
    }
}

public class IcuMessageTests
{
    [Fact]
    public void Formats_arguments_plurals_selects_and_escapes()
    {
        // The exact =0 branch wins over the plural rules, # prints the number, and the doubled
        // quotes print one quote.
        const string p = "{n, plural, =0 {No files} one {# file} other {# files}} in {where}; {k, select, a {A} other {O}} ''x''";
        Assert.Equal("No files in Temp; A 'x'", IcuMessage.Format(p, "en", new Dictionary<string, object?> { ["n"] = 0, ["where"] = "Temp", ["k"] = "a" }));
        Assert.Equal("1 file in Temp; O 'x'", IcuMessage.Format(p, "en", new Dictionary<string, object?> { ["n"] = 1, ["where"] = "Temp", ["k"] = "z" }));
        // In Russian 22 takes the few form.
        Assert.Equal("few", IcuMessage.PluralCategory("ru", 22));
    }
}

public class RedactorTests
{
    [Fact]
    public void Removes_user_names_secrets_and_addresses_but_keeps_the_extension()
    {
        // One folder maps to a fixed token, and one known user name is removed wherever it appears
        // in a path.
        var r = new Redactor(new Dictionary<string, string> { [@"C:\ProgramData"] = "<programdata>" }, ["alice"]);
        Assert.Equal(@"C:\Users\<user>\Documents\<file>.docx", r.RedactPath(@"C:\Users\alice\Documents\Plan.docx"));
        Assert.Equal(@"<programdata>\x password=<redacted> <email> <ip>",
            r.RedactText(@"C:\ProgramData\x password=hunter2 alice@example.com 10.1.2.3"));
    }
}

public class VolumeAggregationTests
{
    /// <summary>
    /// Directories carry 0 bytes; files are named "f" plus their id.
    /// </summary>
    private static SizedEntry Dir(ulong id, ulong parent, string name) => new(new UsnEntry(id, parent, UsnEntry.AttributeDirectory, name), 0);
    private static SizedEntry File(ulong id, ulong parent, long bytes) => new(new UsnEntry(id, parent, 0, "f" + id), bytes);

    [Fact]
    public void A_private_profile_never_becomes_a_row_but_its_bytes_count()
    {
        // Tree: Users holds a private profile and Public; the profile holds Documents. Files: 100
        // bytes in Documents, 7 in Public, 3 directly in the profile.
        var entries = new[]
        {
            Dir(10, 5, "Users"), Dir(11, 10, "alice"), Dir(12, 11, "Documents"), Dir(13, 10, "Public"),
            File(20, 12, 100), File(21, 13, 7), File(22, 11, 3),
        };
        var agg = VolumeSizeAggregator.Aggregate(entries, new VolumeAggregationOptions { CollapseChildren = VolumeSizeAggregator.PrivacyCollapse(null) });
        Assert.DoesNotContain(agg.Directories, d => d.Path.Contains("alice", StringComparison.OrdinalIgnoreCase));
        // Users totals 100 + 7 + 3 = 110: the profile's bytes are folded into Users without a row
        // of their own.
        Assert.Equal(110, agg.Directories.Single(d => d.Path == "Users").Bytes);
        Assert.Equal(7, agg.Directories.Single(d => d.Path == @"Users\Public").Bytes);
        Assert.Equal(110, agg.TotalBytes);

        // a synced file kept on the device (pinned) takes real space; only placeholders do not
        var pinned = VolumeSizeAggregator.Aggregate([Dir(10, 5, "Users"), new(new UsnEntry(30, 10, 0x0008_0000, "kept"), 5)], new());
        // The pinned file's 5 bytes count toward the total.
        Assert.Equal(5, pinned.TotalBytes);
    }
}

public class LinkFolderPolicyTests
{
    [Fact]
    public void A_folder_inside_a_drive_or_filesystem_root_is_standard_and_a_sibling_prefix_is_not()
    {
        // A folder directly inside a listed root counts as standard, whether that root is a drive
        // or the filesystem root.
        Assert.True(LinkFolderPolicy.IsStandardMediaFolder(@"C:\Photos", [@"C:\"], true));
        Assert.True(LinkFolderPolicy.IsStandardMediaFolder("/home/u/Pictures", ["/"], false));
        Assert.True(LinkFolderPolicy.IsStandardMediaFolder("/home/u/Pictures/2024", ["/home/u/Pictures"], false));
        // Pictures2 only shares a text prefix with Pictures, so it is not inside that folder.
        Assert.False(LinkFolderPolicy.IsStandardMediaFolder("/home/u/Pictures2", ["/home/u/Pictures"], false));
    }
}
