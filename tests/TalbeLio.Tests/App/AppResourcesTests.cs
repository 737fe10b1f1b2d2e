/*
 * Checks the App's shipped resources against its own source. One test scans every .cs and .xaml
 * file under TalbeLio.App/src for localization keys and L.Format calls and checks them against the
 * en-US resw, then checks the key families the App derives from Core values. The other validates
 * the bundled rule pack, signs it with test keys, loads it through ReleaseTrust, and checks that
 * each rule matches a sample path and has its localized texts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TalbeLio.Core.Localization;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Perf;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Space;

namespace TalbeLio.Tests.App;

/// <summary>The files the App ships next to its exe: the strings and the bundled rule pack.</summary>
public class AppResourcesTests
{
    /// <summary>
    /// Resolved from the repository checkout, so the tests read the source files rather than build
    /// output.
    /// </summary>
    private static readonly string AppSrc = Path.Combine(RepoRoot(), "TalbeLio.App", "src");

    /// <summary>
    /// Loaded once for the class; ToDictionary throws on a duplicate name, which fails the class
    /// before any test runs.
    /// </summary>
    private static readonly Dictionary<string, string> Strings =
        XDocument.Load(Path.Combine(AppSrc, "Strings", "en-US", "Resources.resw")).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    private static string RepoRoot()
    {
        // Walks up from the test binaries until a folder holding TalbeLio.App appears;
        // GetDirectoryName returns null past the filesystem root, which ends the search with an
        // exception.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "TalbeLio.App")))
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("TalbeLio.App");
        return dir;
    }

    /// <summary>
    /// The resw names use underscores where code keys use dots, so "app.x.y" is looked up as
    /// "app_x_y".
    /// </summary>
    private static string? Message(string key) => Strings.GetValueOrDefault(key.Replace('.', '_'));

    [Fact]
    public void Strings_HoldEveryKeyTheAppUses_WithEachFormatCallsArguments()
    {
        var problems = new List<string>();
        // The generated XAML type-info file is skipped.
        foreach (var file in Directory.EnumerateFiles(AppSrc, "*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
                     .Where(f => !f.Contains("TalbeLio_App_XamlTypeInfo")))
        {
            var src = File.ReadAllText(file);
            // A key is any quoted literal starting with app., winapp. or rules. and ending in a
            // word character, so a literal ending in a dot is not taken as a key.
            var keys = Regex.Matches(src, @"""((?:app|winapp|rules)\.[\w.]*\w)""").Select(m => m.Groups[1].Value);
            if (file.EndsWith(".xaml"))
                keys = keys.Concat(Regex.Matches(src, @"Loc Key=([\w.]+)").Select(m => m.Groups[1].Value));
            problems.AddRange(keys.Where(k => Message(k) is null).Select(k => $"{Path.GetFileName(file)}: {k} missing"));

            // L.Format("key", ("name", value), ...): each name is used by the message, and the
            // message asks for no name the call does not pass (it would render as "{name}").
            foreach (Match call in Regex.Matches(src, @"L\.Format\(\s*""([\w.]+)""((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)"))
            {
                // A missing key is already reported above, so its call is not checked further.
                if (Message(call.Groups[1].Value) is not { } message) continue;
                // Argument names are the first string of each tuple; the lookbehind skips a
                // parenthesis preceded by a word character or dot, which is a method call rather
                // than a tuple.
                var names = Regex.Matches(call.Groups[2].Value, @"(?<![\w.])\(\s*""(\w+)""\s*,").Select(m => m.Groups[1].Value).ToList();
                // Every name gets the value 2 so plural branches render; a brace left in the
                // output means the message wants an argument the call does not pass.
                var rendered = IcuMessage.Format(message, "en", names.ToDictionary(n => n, n => (object?)2));
                // Each passed name must also appear in the message as {name} or as {name, ...}.
                if (rendered.Contains('{') || names.Any(n => !Regex.IsMatch(message, @"\{\s*" + n + @"\s*[,}]")))
                    problems.Add($"{Path.GetFileName(file)}: {call.Groups[1].Value} does not fit ({string.Join(", ", names)})");
            }
        }

        // Families the App builds from Core's values (RiskBadge, Treemap, PerformanceViewModel).
        var families = Enum.GetValues<Risk>().SelectMany(r => new[] { $"app.risk.{r.ToWire()}.label", $"app.risk.{r.ToWire()}.description" })
            .Concat(FileTypes.All.Select(t => "winapp.diskmap.type." + t))
            .Concat(MetricNames.All.Select(m => "app.performance.metric." + string.Concat(m.Split('-').Select((p, i) => i == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]))));
        // Metric names become camelCase keys, for example cpu-idle-pct gives
        // app.performance.metric.cpuIdlePct.
        problems.AddRange(families.Where(k => Message(k) is null).Select(k => $"{k} missing"));

        // All problems are gathered before this single assertion so one failing run lists all of
        // them.
        Assert.Empty(problems);
    }

    [Fact]
    public void BundledPack_Validates_AndSignedAndLogged_LoadsAndMatchesEachRule()
    {
        var json = File.ReadAllText(Path.Combine(AppSrc, "rules", "default.rulepack.json"));
        using (var doc = JsonDocument.Parse(json))
            Assert.Empty(RulePackValidator.Validate(doc.RootElement));
        // Separate keys sign the pack and the log, so each signature is checked against its own
        // key set.
        TestSigning packKey = new("pack"), logKey = new("log");
        var dir = Directory.CreateTempSubdirectory("talbelio-bundled").FullName;
        // Writes the pack and its signatures into the temporary directory that LoadBundled then
        // reads.
        TestSigning.WriteRulesDir(dir, json, packKey, logKey);

        var pack = ReleaseTrust.LoadBundled(dir, packKey.Keys, logKey.Keys).Loaded.Pack;
        // Variables that the rule templates expand into roots; values are sample Windows paths.
        var env = new Dictionary<string, string>
        {
            ["TEMP"] = @"C:\Users\u\AppData\Local\Temp", ["LOCALAPPDATA"] = @"C:\Users\u\AppData\Local",
            ["WINDIR"] = @"C:\Windows", ["RECYCLEBIN"] = @"C:\$Recycle.Bin\S-1-5-21-1",
            ["DOCUMENTS"] = @"C:\Users\u\Documents", ["DESKTOP"] = @"C:\Users\u\Desktop", ["PICTURES"] = @"C:\Users\u\Pictures",
        };
        var matcher = new RuleMatcher(pack, RulePlatforms.Windows, env, pathPlatform: PathPlatform.Windows);
        // One sample path per rule id; a rule added to the pack without a sample here makes
        // samples[rule.Id] throw and fails the test.
        var samples = new Dictionary<string, string>
        {
            ["temp.user"] = @"C:\Users\u\AppData\Local\Temp\setup\a.tmp",
            ["temp.system"] = @"C:\Windows\Temp\b.log",
            ["thumbnails.explorer"] = @"C:\Users\u\AppData\Local\Microsoft\Windows\Explorer\thumbcache_256.db",
            ["logs.crash-dumps"] = @"C:\Users\u\AppData\Local\CrashDumps\app.exe.1234.dmp",
            ["windowsupdate.download"] = @"C:\Windows\SoftwareDistribution\Download\0a1b\update.cab",
            ["recyclebin.user"] = @"C:\$Recycle.Bin\S-1-5-21-1\$R1A2B3C.docx",
        };

        Assert.Empty(matcher.Diagnostics);
        Assert.All(pack.Rules, rule =>
        {
            // Each rule's own sample, 48 hours old and 1 byte long, must be matched by that rule
            // and not by another.
            Assert.Equal(rule.Id, matcher.MatchRuleId(samples[rule.Id], ageHours: 48, sizeBytes: 1));
            // Every rule's i18nKey needs title, why and impact strings in the resw.
            Assert.All(new[] { "title", "why", "impact" }, f => Assert.NotNull(Message($"rules.{rule.I18nKey}.{f}")));
        });
    }
}
