/*
 * Configuration and result types for rule-pack loading: options for signing, trusted keys and
 * version gating, a gate carrying transparency-log keys, the previous trusted head and freshness
 * limits, and records pairing a loaded pack with its checks.
 */
using System.Collections.Immutable;
using TalbeLio.Core.Json;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Core.Rules;

public sealed class RulePackLoadOptions
{
    public bool AllowUnsignedForDevelopment { get; init; }
    public IReadOnlyList<Ed25519PublicKey> TrustedKeys { get; init; } = Array.Empty<Ed25519PublicKey>();
    public Version EngineVersion { get; init; } = new(0, 1, 0);
    public Version? InstalledVersion { get; init; }
    /// <summary>
    /// Defaults to true, so reinstalling the same version passes the downgrade check unless a
    /// caller turns this off.
    /// </summary>
    public bool AllowSameVersion { get; init; } = true;
}

public sealed record LoadedRulePack(RulePack Pack, SignatureStatus Signature, string CanonicalSha256);

public sealed class RulePackTransparencyGate
{
    public IReadOnlyList<Ed25519PublicKey> LogKeys { get; init; } = Array.Empty<Ed25519PublicKey>();
    public TrustedHead? Previous { get; init; }
    public DateTimeOffset? Now { get; init; }
    public TimeSpan? MaxSthAge { get; init; }
}

public sealed record VerifiedRulePackUpdate(LoadedRulePack Loaded, PackTransparencyResult Transparency);
