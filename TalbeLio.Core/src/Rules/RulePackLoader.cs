/*
 * Turns rule-pack JSON into a checked RulePack. RulePackValidator reports every structural problem
 * with its JSON path, Parse builds the model assuming that validation passed, and Lint enforces
 * safety rules that span fields. Load runs these in that order, then canonicalizes the document,
 * verifies the detached signature against the trusted keys, refuses revoked, downgraded or too-new
 * packs, and returns the SHA-256 of the canonical bytes. LoadUpdate wraps Load with a
 * transparency-log check whose reported pack hash must equal that SHA-256, while LoadFile and
 * FindDetachedSignature supply pack text and signature from disk.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalbeLio.Core.Json;
using TalbeLio.Core.Model;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Core.Rules;

/// <summary>
/// Schema validation + signature verification + semantic linting of rule packs.
/// </summary>
public static class RulePackLoader
{
    /// <summary>Parse, schema-validate, signature-verify and lint a rule pack document.</summary>
    public static LoadedRulePack Load(string packJson, string? signatureBase64, RulePackLoadOptions options)
    {
        // Assigned inside the canonicalization try below; its catch always throws, so the value is
        // definitely set afterwards.
        byte[] canonical;
        JsonDocument parsed;
        // Nesting deeper than 64 levels raises JsonException, which is reported as invalid JSON
        // with the parser's message.
        try { parsed = JsonDocument.Parse(packJson, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException e) { throw new RulePackException($"Rule pack is not valid JSON: {e.Message}"); }
        // The document is disposed when Load returns; Parse copies strings into the model first,
        // so nothing built from root outlives it.
        using var doc = parsed;
        var root = doc.RootElement;
        // Schema validation must come before Parse, which calls GetProperty and GetString
        // unchecked and would throw on a missing or mistyped field.
        var schemaErrors = RulePackValidator.Validate(root);
        if (schemaErrors.Count > 0)
            throw new RulePackException("Rule pack failed schema validation.", schemaErrors);
        var pack = Parse(root);
        // Lint runs before any signature check, so even a correctly signed pack that breaks a
        // safety rule is refused, with every problem listed in Errors.
        var lintErrors = Lint(pack);
        if (lintErrors.Count > 0)
            throw new RulePackException("Rule pack failed semantic lint.", lintErrors);
        // The canonical bytes, not the raw text, are what signatures are checked against and what
        // the returned hash covers; a failure is reported only by its code.
        try { canonical = CanonicalJson.CanonicalUtf8(root); }
        catch (CanonicalJsonException e) { throw new RulePackException($"Rule pack cannot be canonicalized: {e.Code}"); }
        SignatureStatus signature;
        // A whitespace-only signature counts as absent and falls through to the unsigned branches.
        if (!string.IsNullOrWhiteSpace(signatureBase64))
        {
            // Supplying a signature with no keys configured is an error, not a fallback to
            // unsigned mode.
            if (options.TrustedKeys.Count == 0)
                throw new RulePackException("No trusted keys configured.");
            // Any one trusted key that verifies the canonical bytes is enough; keys are tried in
            // list order and the first match stops the search.
            if (!options.TrustedKeys.Any(k => k.VerifyBase64(canonical, signatureBase64)))
                throw new RulePackException("Rule pack signature is invalid.");
            signature = SignatureStatus.Valid;
        }
        else if (options.AllowUnsignedForDevelopment)
        {
            // Reached only when no signature was given and the options explicitly allow it; the
            // status records that the pack is unsigned.
            signature = SignatureStatus.UnsignedDevelopment;
        }
        else
        {
            throw new RulePackException("Rule pack is unsigned.");
        }
        // Revocation is checked against the list carried in the pack itself, by exact string match
        // on its own version.
        if (pack.RevokedPackVersions.Contains(pack.Version))
            throw new RulePackException($"Rule pack version {pack.Version} is revoked.");
        // Downgrade protection applies only when an installed version is known. Example: installed
        // 1.4.0 with candidate 1.3.9 gives cmp < 0 and is refused; candidate 1.4.0 gives cmp == 0
        // and passes only while AllowSameVersion is true.
        if (options.InstalledVersion is { } installed)
        {
            var candidate = Version.Parse(pack.Version);
            var cmp = candidate.CompareTo(installed);
            if (cmp < 0 || (cmp == 0 && !options.AllowSameVersion))
                throw new RulePackException($"Rule pack downgrade refused ({pack.Version} <= {installed}).");
        }
        // With the default EngineVersion 0.1.0, a pack whose minEngineVersion is 0.2.0 is refused
        // while 0.1.0 is accepted.
        if (pack.MinEngineVersion is { } min && Version.Parse(min) > options.EngineVersion)
            throw new RulePackException($"Rule pack requires engine {min}, this engine is {options.EngineVersion}.");
        // Lowercase hex of the SHA-256 digest, 64 characters; LoadUpdate compares the transparency
        // result against this exact string.
        var hash = Convert.ToHexStringLower(SHA256.HashData(canonical));
        return new LoadedRulePack(pack, signature, hash);
    }

    /// <summary>
    /// Update-apply entry point: signature + rule-pack schema + Key Transparency
    /// inclusion proof + STH continuity/freshness + pack-hash binding.
    /// </summary>
    public static VerifiedRulePackUpdate LoadUpdate(
        string packJson,
        string signatureBase64,
        string proofBundleJson,
        RulePackTransparencyGate gate,
        RulePackLoadOptions options)
    {
        // Gate configuration is checked before any parsing, so a missing key set or proof bundle
        // fails without touching the pack.
        if (gate.LogKeys.Count == 0)
            throw new RulePackException("No trusted transparency-log keys configured.");
        if (string.IsNullOrWhiteSpace(proofBundleJson))
            throw new RulePackException("Rule pack update has no transparency proof bundle.");
        // The transparency step only sees packs that already passed schema, lint, signature,
        // revocation and version checks.
        var loaded = Load(packJson, signatureBase64, options);
        PackTransparencyResult result;
        try
        {
            // The raw pack text, together with the previous trusted head, log keys and freshness
            // limits from the gate, goes to the transparency verifier.
            result = TransparencyClient.VerifyRulePack(
                packJson, proofBundleJson, gate.Previous, gate.LogKeys, gate.Now, gate.MaxSthAge);
        }
        catch (TransparencyException e)
        {
            // The transparency error code goes into the message and is the sole entry of Errors,
            // so callers can branch on it.
            throw new RulePackException($"Rule pack transparency check failed ({e.Code}).", [e.Code]);
        }
        // Binds the log entry to this exact pack; the comparison is ordinal string equality, so
        // both hashes must use the same hex encoding and case.
        if (result.PackSha256 != loaded.CanonicalSha256)
            throw new RulePackException("Rule pack transparency check failed (pack-hash-mismatch).", ["pack-hash-mismatch"]);
        return new VerifiedRulePackUpdate(loaded, result);
    }

    /// <summary>Load a pack from disk; the detached signature is &lt;path&gt;.sig next to it.</summary>
    public static LoadedRulePack LoadFile(string path, RulePackLoadOptions options)
        => Load(File.ReadAllText(path, Encoding.UTF8), FindDetachedSignature(path), options);

    /// <summary>Accepts &lt;pack&gt;.sig (raw base64) or &lt;pack&gt;.sig.json ({"signature":...}).</summary>
    public static string? FindDetachedSignature(string packPath)
    {
        // For a path ending in .json, a sibling with that suffix swapped for .sig is tried first;
        // rules.json looks for rules.sig.
        if (packPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the five characters of the .json suffix, whatever their case.
            var sidecar = packPath[..^5] + ".sig";
            if (File.Exists(sidecar))
                return File.ReadAllText(sidecar).Trim();
        }
        // Next comes the full path plus .sig, e.g. rules.json.sig; raw signature text is trimmed
        // so trailing newlines are not passed on as part of the signature.
        var raw = packPath + ".sig";
        if (File.Exists(raw)) return File.ReadAllText(raw).Trim();
        // Last, a JSON sidecar: the first of the three property names holding a string wins, and a
        // sidecar with none of them yields null.
        var jsonSig = packPath + ".sig.json";
        if (File.Exists(jsonSig))
        {
            // A malformed sidecar makes JsonDocument.Parse throw JsonException, which is not
            // converted to RulePackException here.
            using var sigDoc = JsonDocument.Parse(File.ReadAllText(jsonSig));
            foreach (var key in new[] { "signature", "signatureBase64", "sig" })
                if (sigDoc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString();
        }
        // With no signature found, Load refuses the pack unless unsigned development packs are
        // allowed.
        return null;
    }

    /// <summary>
    /// Semantic invariants the schema cannot express.
    /// </summary>
    public static IReadOnlyList<string> Lint(RulePack pack)
    {
        // Problems are collected rather than stopping at the first, so one run reports every
        // violation.
        var problems = new List<string>();

        // Local helper appending to problems; a single template can fail both checks and add two
        // entries.
        void CheckTemplate(string t, string where)
        {
            // Requires a leading uppercase token such as {LOCALAPPDATA}; a rooted path like
            // C:\Temp or /data, or a lowercase token, fails.
            if (!Regex.IsMatch(t, @"^\{[A-Z0-9_]+\}"))
                problems.Add($"{where}: template must start with a {{TOKEN}} (no absolute paths): {t}");
            // Matches .. only as a whole segment between slashes, backslashes or the ends, so
            // {TEMP}\..\x is rejected but a name like a..b is not.
            if (Regex.IsMatch(t, @"(^|[\\/])\.\.([\\/]|$)"))
                problems.Add($"{where}: template must not contain '..'");
        }

        // Ordinal comparison; each repeat of an id adds its own problem.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in pack.Rules)
        {
            if (!seenIds.Add(rule.Id)) problems.Add($"duplicate rule id {rule.Id}");
            // Which actions count as file-destructive is decided by RuleActions; the checks below
            // combine that with risk and recoverability.
            var isFileAction = RuleActions.IsFileDestructive(rule.Action);
            // With the safe check below this gives: info rules never use a file action, safe rules
            // always do, and any file-action rule must be recoverable.
            if (rule.Risk == Risk.Info && isFileAction)
                problems.Add($"{rule.Id}: risk=info must not have a file action");
            if (isFileAction && !rule.Recoverable)
                problems.Add($"{rule.Id}: file actions must be recoverable (quarantine first)");
            if (rule.Risk == Risk.Safe && !isFileAction)
                problems.Add($"{rule.Id}: risk=safe requires a file action");
            // Both requirement names imply a running-process check, which needs at least one
            // process name to look for.
            if (rule.Requires.Any(q => q is "browser-closed" or "process-not-running") && rule.ProcessNames.Count == 0)
                problems.Add($"{rule.Id}: requires process check but has no processNames");
            for (var i = 0; i < rule.Targets.Count; i++)
            {
                var t = rule.Targets[i];
                CheckTemplate(t.Root, $"{rule.Id}.targets[{i}]");
                // Roots starting with one of these four system tokens may only carry info-risk
                // rules without a file action; the same tokens later in the template don't trigger
                // this.
                if (Regex.IsMatch(t.Root, @"^\{(WINDIR|PROGRAMFILES|PROGRAMFILESX86|PROGRAMDATA)\}"))
                {
                    if (isFileAction || rule.Risk != Risk.Info)
                        problems.Add($"{rule.Id}: rules under system directories must be risk=info with a non-file action");
                }
                // Case-insensitive substring test anywhere in the root, so WinSxS, winsxs or a
                // longer name containing it all count.
                if (t.Root.Contains("winsxs", StringComparison.OrdinalIgnoreCase) && isFileAction)
                    problems.Add($"{rule.Id}: WinSxS must never be a file-action target");
                // Globs are tested for .. as a segment delimited by forward slashes or the ends;
                // cache/../x matches, cache..x does not.
                foreach (var glob in t.Include.Concat(t.Exclude))
                    if (Regex.IsMatch(glob, @"(^|/)\.\.(/|$)"))
                        problems.Add($"{rule.Id}: glob must not contain '..'");
            }
        }
        // Protected and user-media templates get the same token and .. checks, labelled with their
        // array index.
        for (var i = 0; i < pack.ProtectedPaths.Count; i++)
            CheckTemplate(pack.ProtectedPaths[i].Template, $"protectedPaths[{i}]");
        for (var i = 0; i < pack.UserMediaPaths.Count; i++)
            CheckTemplate(pack.UserMediaPaths[i].Template, $"userMediaPaths[{i}]");

        // A Safe rule must not target any userMediaPaths entry, on any overlapping platform.
        foreach (var rule in pack.Rules)
        {
            // Only safe rules are compared against user-media entries; review and caution rules
            // may reach them.
            if (rule.Risk != Risk.Safe)
                continue;
            for (var i = 0; i < rule.Targets.Count; i++)
            {
                foreach (var media in pack.UserMediaPaths)
                {
                    // Each target root is tested against every media entry, so one target
                    // overlapping two entries yields two problems; overlap, including platform
                    // matching, is decided by UserMediaTemplates.
                    if (UserMediaTemplates.Overlap(
                        rule.Targets[i].Root, rule.Platform, media.Template, media.Platform))
                    {
                        problems.Add($"{rule.Id}.targets[{i}]: safe rule reaches " +
                            $"userMediaPaths entry {media.Template} " +
                            $"(only review/caution rules may target user media)");
                    }
                }
            }
        }
        // An empty list means the pack passed lint.
        return problems;
    }

    /// <summary>
    /// Builds the model from an element that already passed Validate; no value checks are repeated,
    /// and a missing required field would throw from GetProperty.
    /// </summary>
    public static RulePack Parse(JsonElement root)
    {
        // Absent template arrays become empty lists, so the model never holds null collections.
        List<PathTemplate> Templates(string name) => root.TryGetProperty(name, out var arr)
            ? arr.EnumerateArray().Select(t => new PathTemplate(
                t.GetProperty("platform").GetString()!,
                t.GetProperty("template").GetString()!)).ToList()
            : new List<PathTemplate>();

        var rules = root.GetProperty("rules").EnumerateArray().Select(ParseRule).ToList();
        var protectedPaths = Templates("protectedPaths");
        // SchemaVersion is fixed at 1 because Validate accepts no other value.
        return new RulePack(
            SchemaVersion: 1,
            PackId: root.GetProperty("packId").GetString()!,
            Version: root.GetProperty("version").GetString()!,
            PublishedAt: DateTimeOffset.Parse(root.GetProperty("publishedAt").GetString()!, CultureInfo.InvariantCulture),
            MinEngineVersion: root.TryGetProperty("minEngineVersion", out var min) ? min.GetString() : null,
            Rules: rules,
            ProtectedPaths: protectedPaths)
        {
            // Optional arrays default to empty lists and an absent rollout to null; the rollout
            // percentage is read as a double and cast to int, exact because Validate requires an
            // integer 0..100.
            RevokedRuleIds = StringArray(root, "revokedRuleIds"),
            UserMediaPaths = Templates("userMediaPaths"),
            RevokedPackVersions = StringArray(root, "revokedPackVersions"),
            Rollout = root.TryGetProperty("rollout", out var rollout)
                ? new PackRollout(
                    (int)rollout.GetProperty("percentage").GetDouble(),
                    rollout.TryGetProperty("salt", out var s) ? s.GetString() : null,
                    rollout.TryGetProperty("channel", out var c) ? c.GetString() : null)
                : null,
        };
    }

    /// <summary>
    /// Optional strings become null when absent and optional arrays empty lists; risk text is
    /// mapped through RiskExtensions.ParseRisk.
    /// </summary>
    private static Rule ParseRule(JsonElement r) => new(
        Id: r.GetProperty("id").GetString()!,
        Category: r.GetProperty("category").GetString()!,
        Risk: RiskExtensions.ParseRisk(r.GetProperty("risk").GetString()!),
        Platform: r.GetProperty("platform").GetString()!,
        Targets: r.GetProperty("targets").EnumerateArray().Select(ParseTarget).ToList(),
        Action: r.GetProperty("action").GetString()!,
        Recoverable: r.GetProperty("recoverable").GetBoolean(),
        Requires: StringArray(r, "requires"),
        ProcessNames: StringArray(r, "processNames"),
        RegenerationCost: r.TryGetProperty("regenerationCost", out var g) ? g.GetString() : null,
        I18nKey: r.GetProperty("i18nKey").GetString()!,
        Evidence: r.TryGetProperty("evidence", out var e) ? e.GetString() : null);

    /// <summary>
    /// recursive defaults to true when absent; minSizeBytes is read as a double and cast to long,
    /// relying on Validate having required a non-negative integer.
    /// </summary>
    private static RuleTarget ParseTarget(JsonElement t) => new(
        Root: t.GetProperty("root").GetString()!,
        Include: StringArray(t, "include"),
        Exclude: StringArray(t, "exclude"),
        Recursive: !t.TryGetProperty("recursive", out var rec) || rec.GetBoolean(),
        MinAgeHours: t.TryGetProperty("minAgeHours", out var age) ? age.GetDouble() : null,
        MinSizeBytes: t.TryGetProperty("minSizeBytes", out var sz) ? (long)sz.GetDouble() : null);

    /// <summary>
    /// Returns a fresh empty list for a missing property; the null-forgiving GetString relies on
    /// Validate having checked every item is a string.
    /// </summary>
    private static IReadOnlyList<string> StringArray(JsonElement e, string name) =>
        e.TryGetProperty(name, out var arr) ? arr.EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
}

/// <summary>
/// Structural validation of a rule pack — a JSON Schema subset (type, required, enum,
/// pattern, additionalProperties, minItems, minimum, integer). Reports all problems with
/// their paths.
/// </summary>
public static partial class RulePackValidator
{
    /// <summary>
    /// These public lists are the allowed enum values; matching is ordinal and case-sensitive, so
    /// Temp is not a valid category.
    /// </summary>
    public static readonly string[] Categories =
    [
        "temp", "app-cache", "browser-cache", "browser-privacy", "thumbnail-cache", "logs", "recycle-bin",
        "downloads", "large-files", "duplicates", "old-media", "screenshots", "messenger-media",
        "startup", "uninstall-leftovers", "system-update-cache",
    ];
    public static readonly string[] Risks = ["safe", "review", "caution", "info"];
    public static readonly string[] Platforms = ["windows", "android", "any"];
    public static readonly string[] Actions =
        ["quarantine", "recycle", "delete-after-quarantine", "report-only", "open-system-settings", "disable-startup-entry"];
    public static readonly string[] Requirements =
        ["process-not-running", "admin", "browser-closed", "cloud-sync-complete", "explicit-confirm",
         "android-saf-grant", "android-mediastore-consent"];
    public static readonly string[] RegenerationCosts = ["none", "low", "medium", "high"];

    /// <summary>
    /// 3 to 64 characters: a lowercase letter or digit, then lowercase letters, digits, dots or
    /// hyphens; \z rather than $ stops a trailing newline from passing.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{2,63}\\z")]
    private static partial Regex PackIdRegex();

    /// <summary>
    /// Exactly three dot-separated digit runs, e.g. 1.2.0; suffixes such as 1.2.0-beta fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+\z")]
    private static partial Regex SemverRegex();

    /// <summary>
    /// At least two dot-separated segments, the first without hyphens: temp.user-cache passes, temp
    /// fails.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(\.[a-z0-9-]+)+\z")]
    private static partial Regex RuleIdRegex();

    /// <summary>
    /// Checks RFC 3339 shape only: T or t separator, optional fraction, Z or a signed hh:mm offset;
    /// IsDateTime also parses to reject impossible values.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}[Tt][0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]+)?([Zz]|[+-][0-9]{2}:[0-9]{2})\z")]
    private static partial Regex DateTimeRegex();

    /// <summary>
    /// Any top-level name outside this list is reported as an additional property.
    /// </summary>
    private static readonly string[] TopLevelProps =
        ["schemaVersion", "packId", "version", "publishedAt", "minEngineVersion", "rules",
         "revokedRuleIds", "revokedPackVersions", "rollout", "protectedPaths", "userMediaPaths"];
    private static readonly string[] Channels = ["stable", "beta", "canary"];
    private static readonly string[] RuleProps =
        ["id", "category", "risk", "platform", "targets", "action", "recoverable",
         "requires", "processNames", "regenerationCost", "i18nKey", "evidence"];
    private static readonly string[] TargetProps =
        ["root", "include", "exclude", "recursive", "minAgeHours", "minSizeBytes"];
    private static readonly string[] TemplateProps = ["platform", "template"];

    /// <summary>
    /// Walks the document like a JSON Schema check, appending one message per problem with a
    /// $-rooted path such as $.rules[0].targets[1].root, and continues after each problem.
    /// </summary>
    public static IReadOnlyList<string> Validate(JsonElement root)
    {
        var errors = new List<string>();
        // A non-object root stops validation immediately with a single error.
        if (root.ValueKind != JsonValueKind.Object)
        {
            errors.Add("$: must be an object");
            return errors;
        }
        CheckProps(root, "$", TopLevelProps,
            ["schemaVersion", "packId", "version", "publishedAt", "rules"], errors);
        // Any number equal to 1 passes, so 1.0 is accepted as well as 1; a string value is not.
        if (root.TryGetProperty("schemaVersion", out var sv)
            && (sv.ValueKind != JsonValueKind.Number || !sv.TryGetDouble(out var svd) || svd != 1.0))
            errors.Add("$.schemaVersion: must equal 1");
        CheckPattern(root, "packId", "$", PackIdRegex(), errors);
        CheckPattern(root, "version", "$", SemverRegex(), errors);
        CheckPattern(root, "minEngineVersion", "$", SemverRegex(), errors);
        // publishedAt must be a string matching the shape regex and also parse as a
        // DateTimeOffset.
        if (root.TryGetProperty("publishedAt", out var pub)
            && (pub.ValueKind != JsonValueKind.String || !IsDateTime(pub.GetString()!)))
            errors.Add("$.publishedAt: must be an RFC 3339 date-time");
        if (root.TryGetProperty("rules", out var rules))
        {
            if (rules.ValueKind != JsonValueKind.Array) errors.Add("$.rules: must be an array");
            else
            {
                // An empty rules array is reported but checking continues; the running index gives
                // each rule its path.
                if (rules.GetArrayLength() < 1) errors.Add("$.rules: must contain at least 1 item");
                var i = 0;
                foreach (var r in rules.EnumerateArray())
                    ValidateRule(r, $"$.rules[{i++}]", errors);
            }
        }
        // Revocation lists must hold well-formed ids and versions; each repeated value is reported
        // once per repeat.
        CheckUniquePatternArray(root, "revokedRuleIds", "$", RuleIdRegex(), errors);
        CheckUniquePatternArray(root, "revokedPackVersions", "$", SemverRegex(), errors);
        if (root.TryGetProperty("rollout", out var rollout))
        {
            if (rollout.ValueKind != JsonValueKind.Object) errors.Add("$.rollout: must be an object");
            else
            {
                CheckProps(rollout, "$.rollout", ["percentage", "salt", "channel"], ["percentage"], errors);
                // Rejects non-numbers, fractions such as 12.5, and values outside 0..100; both
                // bounds are inclusive.
                if (rollout.TryGetProperty("percentage", out var pct)
                    && (pct.ValueKind != JsonValueKind.Number || !IsInteger(pct) || pct.GetDouble() < 0 || pct.GetDouble() > 100))
                    errors.Add("$.rollout.percentage: must be an integer 0..100");
                // Length counts Unicode scalar values, so a character stored as a surrogate pair
                // counts once toward the limit of 64.
                if (rollout.TryGetProperty("salt", out var salt)
                    && (salt.ValueKind != JsonValueKind.String
                        || CodePoints(salt.GetString()!) > 64))
                    errors.Add("$.rollout.salt: must be a string of at most 64 characters");
                CheckEnum(rollout, "channel", "$.rollout", Channels, errors);
            }
        }
        // Both template arrays share one set of checks, and a non-array value skips only that key.
        foreach (var key in new[] { "protectedPaths", "userMediaPaths" })
        {
            if (!root.TryGetProperty(key, out var arr)) continue;
            if (arr.ValueKind != JsonValueKind.Array) { errors.Add($"$.{key}: must be an array"); continue; }
            var i = 0;
            foreach (var t in arr.EnumerateArray())
            {
                var p = $"$.{key}[{i++}]";
                if (t.ValueKind != JsonValueKind.Object) { errors.Add($"{p}: must be an object"); continue; }
                // Passing TemplateProps as both lists makes every allowed property required, so
                // each item needs exactly platform and template.
                CheckProps(t, p, TemplateProps, TemplateProps, errors);
                CheckEnum(t, "platform", p, Platforms, errors);
                CheckType(t, "template", p, JsonValueKind.String, errors);
            }
        }
        return errors;
    }

    /// <summary>
    /// A non-object rule gets one error and no further checks.
    /// </summary>
    private static void ValidateRule(JsonElement r, string path, List<string> errors)
    {
        if (r.ValueKind != JsonValueKind.Object) { errors.Add($"{path}: must be an object"); return; }
        CheckProps(r, path, RuleProps,
            ["id", "category", "risk", "platform", "targets", "action", "recoverable", "i18nKey"], errors);
        CheckPattern(r, "id", path, RuleIdRegex(), errors);
        CheckEnum(r, "category", path, Categories, errors);
        CheckEnum(r, "risk", path, Risks, errors);
        CheckEnum(r, "platform", path, Platforms, errors);
        CheckEnum(r, "action", path, Actions, errors);
        CheckEnum(r, "regenerationCost", path, RegenerationCosts, errors);
        CheckBool(r, "recoverable", path, errors);
        CheckType(r, "i18nKey", path, JsonValueKind.String, errors);
        CheckType(r, "evidence", path, JsonValueKind.String, errors);
        CheckStringArray(r, "processNames", path, null, errors);
        CheckStringArray(r, "requires", path, Requirements, errors);
        if (r.TryGetProperty("targets", out var targets))
        {
            // Returning here ends the rule's checks, which is harmless because targets are
            // validated last.
            if (targets.ValueKind != JsonValueKind.Array) { errors.Add($"{path}.targets: must be an array"); return; }
            if (targets.GetArrayLength() < 1) errors.Add($"{path}.targets: must contain at least 1 item");
            var i = 0;
            foreach (var t in targets.EnumerateArray())
            {
                var p = $"{path}.targets[{i++}]";
                if (t.ValueKind != JsonValueKind.Object) { errors.Add($"{p}: must be an object"); continue; }
                CheckProps(t, p, TargetProps, ["root"], errors);
                CheckType(t, "root", p, JsonValueKind.String, errors);
                CheckStringArray(t, "include", p, null, errors);
                CheckStringArray(t, "exclude", p, null, errors);
                CheckBool(t, "recursive", p, errors);
                // minAgeHours may be fractional while minSizeBytes must be a whole number; both
                // must be non-negative.
                if (t.TryGetProperty("minAgeHours", out var age)
                    && (age.ValueKind != JsonValueKind.Number || age.GetDouble() < 0))
                    errors.Add($"{p}.minAgeHours: must be a number >= 0");
                if (t.TryGetProperty("minSizeBytes", out var sz)
                    && (sz.ValueKind != JsonValueKind.Number || !IsInteger(sz) || sz.GetDouble() < 0))
                    errors.Add($"{p}.minSizeBytes: must be an integer >= 0");
            }
        }
    }

    /// <summary>
    /// Counts runes, not UTF-16 code units.
    /// </summary>
    private static int CodePoints(string s) => s.EnumerateRunes().Count();

    /// <summary>
    /// Each item must be a string matching the regex; only matching items enter the uniqueness
    /// check, so a bad item is reported only for its pattern.
    /// </summary>
    private static void CheckUniquePatternArray(
        JsonElement obj, string name, string path, Regex regex, List<string> errors)
    {
        if (!obj.TryGetProperty(name, out var arr)) return;
        if (arr.ValueKind != JsonValueKind.Array) { errors.Add($"{path}.{name}: must be an array"); return; }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var i = 0;
        foreach (var item in arr.EnumerateArray())
        {
            // The index advances for every item, matching or not, so reported paths point at the
            // right element.
            if (item.ValueKind != JsonValueKind.String || !regex.IsMatch(item.GetString()!))
                errors.Add($"{path}.{name}[{i}]: does not match {regex}");
            else if (!seen.Add(item.GetString()!))
                errors.Add($"{path}.{name}: items must be unique");
            i++;
        }
    }

    /// <summary>
    /// True for whole-valued numbers such as 3 or 3.0 and false for 2.5; infinities need the
    /// explicit test because Math.Floor leaves them unchanged.
    /// </summary>
    private static bool IsInteger(JsonElement e) =>
        e.TryGetDouble(out var d) && Math.Floor(d) == d && !double.IsInfinity(d);

    /// <summary>
    /// RoundtripKind keeps the stated offset; a string with the right shape but an impossible
    /// value, such as hour 25, fails the parse.
    /// </summary>
    internal static bool IsDateTime(string s) =>
        DateTimeRegex().IsMatch(s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _);

    /// <summary>
    /// Unknown and missing required properties are reported separately, so one object can yield
    /// several errors.
    /// </summary>
    private static void CheckProps(
        JsonElement obj, string path, string[] allowed, string[] required, List<string> errors)
    {
        foreach (var p in obj.EnumerateObject())
            if (Array.IndexOf(allowed, p.Name) < 0)
                errors.Add($"{path}.{p.Name}: additional property not allowed");
        foreach (var req in required)
            if (!obj.TryGetProperty(req, out _))
                errors.Add($"{path}.{req}: required");
    }

    /// <summary>
    /// An absent property passes, since presence is enforced only through required lists; the
    /// message uses the lowercase kind name, e.g. must be string.
    /// </summary>
    private static void CheckType(JsonElement obj, string name, string path, JsonValueKind kind, List<string> errors)
    {
        if (obj.TryGetProperty(name, out var v) && v.ValueKind != kind)
            errors.Add($"{path}.{name}: must be {kind.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// Only JSON true or false pass; a quoted true is a string and fails.
    /// </summary>
    private static void CheckBool(JsonElement obj, string name, string path, List<string> errors)
    {
        if (obj.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            errors.Add($"{path}.{name}: must be boolean");
    }

    /// <summary>
    /// Case-sensitive exact match; a non-string value fails with the same message.
    /// </summary>
    private static void CheckEnum(JsonElement obj, string name, string path, string[] values, List<string> errors)
    {
        if (!obj.TryGetProperty(name, out var v)) return;
        if (v.ValueKind != JsonValueKind.String || Array.IndexOf(values, v.GetString()) < 0)
            errors.Add($"{path}.{name}: must be one of [{string.Join(", ", values)}]");
    }

    /// <summary>
    /// An absent property passes; the message embeds the regex pattern text.
    /// </summary>
    private static void CheckPattern(JsonElement obj, string name, string path, Regex regex, List<string> errors)
    {
        if (!obj.TryGetProperty(name, out var v)) return;
        if (v.ValueKind != JsonValueKind.String || !regex.IsMatch(v.GetString()!))
            errors.Add($"{path}.{name}: does not match {regex}");
    }

    /// <summary>
    /// With allowed null any string item passes; otherwise each item must be one of the listed
    /// values, and errors carry the item index.
    /// </summary>
    private static void CheckStringArray(
        JsonElement obj, string name, string path, string[]? allowed, List<string> errors)
    {
        if (!obj.TryGetProperty(name, out var v)) return;
        if (v.ValueKind != JsonValueKind.Array) { errors.Add($"{path}.{name}: must be an array"); return; }
        var i = 0;
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                errors.Add($"{path}.{name}[{i}]: must be a string");
            else if (allowed is not null && Array.IndexOf(allowed, item.GetString()) < 0)
                errors.Add($"{path}.{name}[{i}]: must be one of [{string.Join(", ", allowed)}]");
            i++;
        }
    }
}
