using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;

namespace TalbeLio.Core.Elevation;

/// <summary>
/// Validates elevated-helper requests against the helper's own live rule pack and a fixed
/// operation vocabulary.
/// </summary>
public sealed class HelperRequestValidator
{
    /// <summary>
    /// Anchored with \z rather than $, so a trailing newline cannot slip through. Example of an
    /// accepted id: 20240101T120000Z-0a1b2c3d. Hex digits must be lower case.
    /// </summary>
    private const string OperationIdPattern = @"^[0-9]{8}T[0-9]{6}Z-[0-9a-f]{8}\z";

    private static readonly System.Text.RegularExpressions.Regex OperationIdRegex = new(
        OperationIdPattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly RuleMatcher _matcher;
    private readonly IMachineStartupInventory _startup;
    private readonly IVolumeInventory? _volumes;

    public HelperRequestValidator(
        LoadedRulePack pack, RuleMatcher matcher, IMachineStartupInventory startup,
        bool allowUnsignedForDevelopment = false, IVolumeInventory? volumes = null)
    {
        _volumes = volumes;
        // This check runs after _volumes is assigned but before the matcher and inventory are
        // stored, so a rejected pack throws out of the constructor and no validator exists.
        if (pack.Signature != SignatureStatus.Valid && !allowUnsignedForDevelopment)
        {
            // The elevated helper only acts on a validly signed pack.
            throw new RulePackException(
                "The elevated helper only acts on a rule pack with a valid signature.",
                null);
        }

        _matcher = matcher;
        _startup = startup;
    }

    public static bool IsValidOperationId(string? id)
        => id is not null && OperationIdRegex.IsMatch(id);

    /// <summary>
    /// A helper can only ever act on a rule that is itself eligible for it — never on an
    /// arbitrary path the caller describes: actionable, recoverable, file-destructive,
    /// admin-only, and not an Android rule.
    /// </summary>
    public static bool IsEligibleRule(Rule rule)
        => rule.IsActionable
            && rule.Recoverable
            && RuleActions.IsFileDestructive(rule.Action)
            && rule.Requires.Contains("admin")
            && !rule.Requires.Any(req => req.StartsWith("android-", StringComparison.Ordinal));

    /// <summary>Accepts only a request whose op is in the fixed vocabulary and whose arguments
    /// are exactly the ones that op takes.</summary>
    public HelperValidation Validate(HelperRequest r)
    {
        if (!HelperOps.Allowed.Contains(r.Op))
        {
            // Only the first 64 characters of an unknown op are echoed back in the detail, which
            // keeps the rejection message bounded.
            return HelperValidation.Reject("op-not-allowed", r.Op.Length > 64 ? r.Op[..64] : r.Op);
        }

        // Every branch rejects any argument its op does not take, so a stray field never reaches a
        // handler that would ignore it.
        return r.Op switch
        {
            HelperOps.Ping => NoArgs(r) ? HelperValidation.Accept(new ValidatedPing(r.Seq)) : Bad("unexpected arguments"),
            HelperOps.Shutdown => NoArgs(r) ? HelperValidation.Accept(new ValidatedShutdown(r.Seq)) : Bad("unexpected arguments"),
            HelperOps.CreateRestorePoint => NoArgs(r)
                ? HelperValidation.Accept(new ValidatedRestorePoint(r.Seq))
                : Bad("unexpected arguments"),
            HelperOps.SetMachineStartupApproved => ValidateStartup(r),
            HelperOps.QuarantineRulePaths => ValidateCleanup(r),
            HelperOps.EnumerateVolumeSizes => ValidateVolume(r),
            HelperOps.ListOperations => NoArgs(r) ? HelperValidation.Accept(new ValidatedListOperations(r.Seq)) : Bad("unexpected arguments"),
            HelperOps.RollbackOperation => r.RuleId is null && r.Items is null
                && r.Location is null && r.Name is null
                && r.Enabled is null && r.Volume is null
                ? IsValidOperationId(r.OperationId)
                    ? HelperValidation.Accept(new ValidatedRollback(r.Seq, r.OperationId!))
                    : Bad("operationId")
                : Bad("unexpected arguments"),
            _ => HelperValidation.Reject("op-not-allowed"),
        };
    }

    private static HelperValidation Bad(string detail) => HelperValidation.Reject("invalid-arguments", detail);

    private static bool NoArgs(HelperRequest r)
        => r.RuleId is null && r.Items is null
            && r.Location is null && r.Name is null
            && r.Enabled is null && r.OperationId is null
            && r.Volume is null;

    /// <summary>Only an exact one-letter volume shape survives, and then only against a
    /// live inventory record that itself is a local, fixed, NTFS volume.</summary>
    private HelperValidation ValidateVolume(HelperRequest r)
    {
        if (r.RuleId is not null || r.Items is not null
            || r.Location is not null || r.Name is not null
            || r.Enabled is not null || r.OperationId is not null)
        {
            return Bad("unexpected arguments");
        }

        var volume = r.Volume;
        // Only upper-case letters pass; "c", "C:" and "CD" are all rejected before the inventory
        // is consulted.
        if (volume is not { Length: 1 } || volume[0] is < 'A' or > 'Z')
        {
            return Bad("volume");
        }

        // With no volume inventory supplied, every volume request is rejected rather than accepted
        // unchecked.
        if (_volumes is null || !_volumes.IsLocalFixedNtfs(volume[0]))
        {
            return HelperValidation.Reject("volume-not-eligible", volume);
        }

        return HelperValidation.Accept(new ValidatedVolumeEnumeration(r.Seq, volume[0]));
    }

    /// <summary>Location and name are bounded, and the entry must exist in the live startup
    /// inventory.</summary>
    private HelperValidation ValidateStartup(HelperRequest r)
    {
        if (r.RuleId is not null || r.Items is not null || r.OperationId is not null || r.Volume is not null)
        {
            return Bad("unexpected arguments");
        }

        // Enum.IsDefined rejects a numeric value cast into the enum that names no real location.
        if (r.Location is not { } location
            || !Enum.IsDefined(location)
            || r.Enabled is not { } enabled
            || r.Name is not { } name)
        {
            return Bad("location/name/enabled required");
        }

        // Bound, and refuse anything that could be a path or carry a terminator. This is a
        // display-name lookup, not a filesystem path, so containment checks do not apply.
        if (name.Length is > HelperProtocol.MaxStartupNameLength or 0)
        {
            return Bad("name length");
        }

        foreach (var ch in name)
        {
            // Control characters, including NUL and line breaks, are refused anywhere in the name.
            if (char.IsControl(ch))
            {
                return Bad("name characters");
            }
        }

        // StartupFolder identity is the entry's file name only: never let a "name" smuggle a path.
        // Reject before the inventory lookup.
        if (location == MachineStartupLocation.StartupFolder
            && (name.Contains('\\') || name.Contains('/')
                || PathNormalizer.CheckWindowsSegment(name, ParseOptions.Default) is not null))
        {
            return Bad("startup-folder name must be a plain file name");
        }

        // The exact name must exist in the live inventory; the caller cannot create a new entry
        // this way.
        if (!_startup.Exists(location, name))
        {
            return HelperValidation.Reject("unknown-startup-entry");
        }

        return HelperValidation.Accept(new ValidatedStartupChange(r.Seq, location, name, enabled));
    }

    /// <summary>
    /// Every item must individually match a target of the helper's own live rule, and the rule
    /// itself must be eligible for the helper at all. An item may match a destructive pattern in
    /// more than one of the rule's roots; the first root that admits and selects it is used.
    /// </summary>
    private HelperValidation ValidateCleanup(HelperRequest r)
    {
        if (r.Location is not null || r.Name is not null || r.Enabled is not null
            || r.OperationId is not null || r.Volume is not null)
        {
            return Bad("unexpected arguments");
        }

        // ruleId must be 1 to 128 characters, and items must be present even though an empty list
        // is refused just below.
        if (r.RuleId is not { Length: > 0 and <= 128 } ruleId || r.Items is not { } items)
        {
            return Bad("ruleId/items required");
        }

        // Between 1 and 256 items are allowed in one request.
        if (items.Count == 0 || items.Count > HelperProtocol.MaxItemsPerRequest)
        {
            return Bad("item count");
        }

        // One rule can compile into several targets, one for each root, so every target for this
        // id is gathered and tried in order.
        var targets = _matcher.Targets.Where(t =>
            string.Equals(t.Rule.Id, ruleId, StringComparison.Ordinal)).ToList();
        if (targets.Count == 0)
        {
            return HelperValidation.Reject("unknown-rule");
        }

        // All gathered targets share this id, so the first one's rule is taken as the rule for the
        // whole request.
        var rule = targets[0].Rule;
        if (!IsEligibleRule(rule))
        {
            return HelperValidation.Reject("rule-not-eligible", rule.Id);
        }

        var seen = new HashSet<NormalizedPath>();
        var validated = new List<ValidatedCleanupItem>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item is null || item.Path is null)
            {
                return Bad($"items[{i}]");
            }

            // Mtime must fit within DateTime's tick range so it can later be turned back into a
            // DateTime without throwing.
            if (item.Size < 0 || item.MtimeTicks < DateTime.MinValue.Ticks || item.MtimeTicks > DateTime.MaxValue.Ticks)
            {
                return Bad($"items[{i}] size/mtime");
            }

            if (!PathNormalizer.TryNormalize(item.Path, _matcher.PathPlatform, out var normalized, out var reason))
            {
                return HelperValidation.Reject("path-rejected", $"items[{i}]: {reason}");
            }

            // The item must already be in canonical form; anything else is rejected before
            // roots or rule are even considered.
            if (!string.Equals(normalized!.Value, item.Path, StringComparison.Ordinal))
            {
                return HelperValidation.Reject("path-rejected", $"items[{i}]: not-canonical");
            }

            // Protected paths are refused outright, whatever rule or root they fall under.
            if (_matcher.Guard.CheckProtected(normalized!) is { } protectedReason)
            {
                return HelperValidation.Reject("path-rejected", $"items[{i}]: {protectedReason}");
            }

            // Duplicates are detected on the normalized path and fail the whole request instead of
            // being silently dropped.
            if (!seen.Add(normalized!))
            {
                return Bad($"items[{i}] duplicate");
            }

            CompiledTarget? chosen = null;
            // Only the reason from the last target tried is reported; with no targets attempted
            // the item counts as outside-root.
            var reasons = "outside-root";
            foreach (var target in targets)
            {
                var guard = _matcher.Guard.Check(target.Root, item.Path);
                if (!guard.Allowed)
                {
                    reasons = guard.Reason!;
                    continue;
                }

                // A root that admits the path but does not select it is skipped and the next root
                // is tried.
                if (target.Selects(normalized!))
                {
                    chosen = target;
                    break;
                }

                reasons = "not-selected-by-rule";
            }

            if (chosen is null)
            {
                return HelperValidation.Reject("path-rejected", $"items[{i}]: {reasons}");
            }

            // Both the original path and its normalized form are kept, along with the target that
            // matched, so later steps use exactly the root that admitted the item.
            validated.Add(new ValidatedCleanupItem(item.Path, normalized!, chosen, item.Size, item.MtimeTicks));
        }

        // The request is accepted only when every item has passed; the first bad item rejects it
        // all.
        return HelperValidation.Accept(new ValidatedCleanup(r.Seq, rule, validated));
    }
}
