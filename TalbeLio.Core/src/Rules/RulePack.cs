namespace TalbeLio.Core.Rules;

/// <summary>
/// Signed cleanup rule pack; revocations, rollout and user-media paths are optional and default to
/// empty lists or no rollout.
/// </summary>
public sealed record RulePack(
    int SchemaVersion,
    string PackId,
    string Version,
    DateTimeOffset PublishedAt,
    string? MinEngineVersion,
    IReadOnlyList<Rule> Rules,
    IReadOnlyList<PathTemplate> ProtectedPaths)
{
    /// <summary>
    /// Rule ids listed here are revoked by this pack.
    /// </summary>
    public IReadOnlyList<string> RevokedRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RevokedPackVersions { get; init; } = Array.Empty<string>();
    public PackRollout? Rollout { get; init; }
    public IReadOnlyList<PathTemplate> UserMediaPaths { get; init; } = Array.Empty<PathTemplate>();
}

/// <summary>
/// Percentage 0 reaches no device; 100 or more reaches every device, since a bucket is always 0 to
/// 99.
/// </summary>
public sealed record PackRollout(int Percentage, string? Salt, string? Channel)
{
    /// <summary>Staged rollout: a device in <see cref="Channel"/> gets the pack only if
    /// its stable bucket is below <see cref="Percentage"/>%. Bucket = SHA-256(Salt:installId)
    /// mod 100 — stable (one device always lands in the same bucket), independent per pack (different
    /// salt → independent buckets), with no coordination between devices. The higher the percentage, the wider.</summary>
    public static int Bucket(string? salt, string installId)
        => (int)(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes((salt ?? string.Empty) + ":" + installId))) % 100u);

    /// <summary>Whether this device gets the pack (its bucket is below the rollout percentage).</summary>
    public bool Applies(string installId) => Bucket(Salt, installId) < Percentage;
}
