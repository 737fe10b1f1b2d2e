using System.Collections.Generic;
using System.IO;
using TalbeLio.Core.Json;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Core.Rules;

/// <summary>The compile-baked Ed25519 public keys that gate EVERY network arrival and local load (ADR-035) — a
/// PUBLIC, non-secret constant: rotation = new keypair + shipped update (a rotated-OUT key stays compiled in so
/// already-signed artifacts still verify — the invariants' rotation responsibility, satisfied today by ARR(n)).</summary>
public static class ReleaseTrust
{
    /// <summary>
    /// Public key only. Verification trusts whatever keys the caller passes in, and these constants
    /// are one source of them.
    /// </summary>
    public const string RulePackPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MCowBQYDK2VwAyEA0ZFf19AAs0rW8GUj4G3uHMHeT5PHL4UJ/TuGIquRZmE=
-----END PUBLIC KEY-----
""";

    public static Ed25519PublicKey RulePackKey => Ed25519PublicKey.FromPem(RulePackPublicKeyPem, "prod");

    /// <summary>The TRANSPARENCY log's public key, DISTINCT from the release-signing key on purpose («transparency-and-
    /// witness-protocol v0.8.0»): the log can attest without holding any release-signing material, and a compromised log key
    /// can never mint a release. Public non-secret like <see cref="RulePackPublicKeyPem"/>; the private half is held by
    /// the log operator and exists NOWHERE in the repo or the client.</summary>
    public const string LogPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MCowBQYDK2VwAyEAd9w7W9lSKBBK0bLzonhYtcp3zruDnnX5THbaX0hpNo4=
-----END PUBLIC KEY-----
""";

    public static Ed25519PublicKey LogKey => Ed25519PublicKey.FromPem(LogPublicKeyPem, "prod-log");

    /// <summary>Load the SEEDED artifacts shipped in the rules directory: the launcher's day-zero path —
    /// verifies against the BAKED key, never a network. First launch after an update swaps ITS copies of these files
    /// before calling this (atomic tmp+replace), so the baked seed is always "the artifacts this build verifies".</summary>
    public static VerifiedRulePackUpdate LoadBundled(string rulesDir, IReadOnlyList<Ed25519PublicKey> packKeys, IReadOnlyList<Ed25519PublicKey> logKeys)
    {
        string pack = Path.Combine(rulesDir, "default.rulepack.json");
        string tdir = Path.Combine(rulesDir, "transparency");
        TrustedHead head = TransparencyClient.PinnedHead(File.ReadAllText(Path.Combine(tdir, "sth.json")), logKeys);

        return RulePackLoader.LoadUpdate(
            File.ReadAllText(pack),
            RulePackLoader.FindDetachedSignature(pack),
            File.ReadAllText(Path.Combine(tdir, "default.rulepack.proof.json")),
            new RulePackTransparencyGate { LogKeys = logKeys, Previous = head, MaxSthAge = TransparencyClient.NoMaxAge },
            new RulePackLoadOptions { TrustedKeys = packKeys });
    }
}
