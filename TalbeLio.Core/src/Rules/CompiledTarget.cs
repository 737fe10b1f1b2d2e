using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Rules;

/// <summary>
/// A rule target with ITS FACTORY RESTRICTIONS PLACED AT COMPILE TIME: include globs (empty → "**"), exclude globs,
/// age/size floors. Structurally separate from Enabled — disabled targets are never compiled, so they cannot leak into
/// discovery by construction (license-privileged-cleanup-posture v0.23.0: the stored pack is no longer a safety boundary).
/// </summary>
public sealed class CompiledTarget
{
    internal CompiledTarget(Rule rule, RuleTarget target, NormalizedPath root, bool ignoreCase)
    {
        Rule = rule;
        Target = target;
        Root = root;
        // An empty include list means "**", which selects everything under the root unless an
        // exclude removes it.
        Includes = [.. (target.Include.Count > 0 ? target.Include : ["**"]).Select(p => new Glob(p, ignoreCase))];
        Excludes = [.. target.Exclude.Select(p => new Glob(p, ignoreCase))];
    }

    public Rule Rule { get; }

    public RuleTarget Target { get; }

    public NormalizedPath Root { get; }

    public IReadOnlyList<Glob> Includes { get; }

    public IReadOnlyList<Glob> Excludes { get; }

    public double MinAgeHours => Target.MinAgeHours ?? 0;

    public long MinSizeBytes => Target.MinSizeBytes ?? 0;

    /// <summary>The module's traversal-pruning questions as ONE compiled yes/no per subtree — ADR-027's
    /// rule-closure-compiler decision: "if rule closure can answer yes/no, the module gets O(dirty + matches)
    /// automatically". Descend iff this target is recursive, no exclude swallows everything below the directory,
    /// and some include can still match inside it; false PRUNES the whole subtree (license-privileged-cleanup-posture
    /// v0.23.0 discovery contract).</summary>
    public bool ShouldDescend(string relativeDir, int depth)
    {
        if (!Target.Recursive)
        {
            return false;
        }

        // Segments are split on "/" only. A relative directory given with backslashes would be
        // read as a single segment.
        string[] segs = relativeDir.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Excludes are checked before includes. A subtree that is wholly excluded is pruned even
        // when an include could match inside it.
        if (Excludes.Any(e => e.MatchesEverythingBelow(segs)))
        {
            return false; // every path below is excluded: provably dark
        }

        return Includes.Any(i => i.CouldMatchBelow(segs));
    }

    public bool Selects(NormalizedPath p)
    {
        // The root itself is never selected, only paths strictly below it.
        if (!Root.IsStrictAncestorOf(p))
        {
            return false;
        }

        ImmutableArray<string> rel = p.RelativeTo(Root);
        // A non-recursive target selects only direct children of its root.
        if (!Target.Recursive && rel.Length != 1)
        {
            return false;
        }

        return Includes.Any(g => g.IsMatch(rel)) && !Excludes.Any(g => g.IsMatch(rel));
    }

    /// <summary>
    /// The age and size floors are inclusive. A null floor becomes 0, which every non-negative age
    /// or size passes.
    /// </summary>
    public bool Accepts(NormalizedPath p, double ageHours, long sizeBytes) => Selects(p) && ageHours >= MinAgeHours && sizeBytes >= MinSizeBytes;
}
