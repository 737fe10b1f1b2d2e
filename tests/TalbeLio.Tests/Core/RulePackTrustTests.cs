/*
 * Tests rule pack trust on two paths. RulePackLoader.Load checks the signature over the canonical
 * JSON. ReleaseTrust.LoadBundled also checks a transparency-log inclusion proof for the bundled
 * pack. Each instance gets its own temp directory and two signing identities, one for packs and
 * one for the log. TestSigning.WriteRulesDir writes the signed pack and its proof there, and the
 * tests then alter a file or swap a key to make each check refuse.
 */
using System.Text;
using TalbeLio.Core.Json;
using TalbeLio.Core.Rules;

namespace TalbeLio.Tests.Core;

public class RulePackTrustTests
{
    /// <summary>
    /// One report-only rule at version 1.2.0. Tests sign the canonical form of this text, not its
    /// raw layout.
    /// </summary>
    internal const string Pack = """
        {"schemaVersion":1,"packId":"test.pack","version":"1.2.0","publishedAt":"2025-01-01T00:00:00Z",
         "rules":[{"id":"temp.user","category":"temp","risk":"review","platform":"windows",
                   "targets":[{"root":"{TEMP}"}],"action":"report-only","recoverable":false,"i18nKey":"rule.temp"}]}
        """;

    /// <summary>
    /// Separate pack and log keys, so the pack signature and the log's tree head are verified
    /// against different trust sets.
    /// </summary>
    private readonly TestSigning _packKey = new("pack"), _logKey = new("log");
    private readonly string _dir = Directory.CreateTempSubdirectory("talbelio-rules").FullName;

    private VerifiedRulePackUpdate LoadBundled() => ReleaseTrust.LoadBundled(_dir, _packKey.Keys, _logKey.Keys);

    [Fact]
    public void LoadBundled_VerifiesSignatureAndInclusion()
    {
        TestSigning.WriteRulesDir(_dir, Pack, _packKey, _logKey);

        var update = LoadBundled();

        Assert.Equal("test.pack", update.Loaded.Pack.PackId);
        Assert.Equal(SignatureStatus.Valid, update.Loaded.Signature);
        Assert.Equal(update.Loaded.CanonicalSha256, update.Transparency.PackSha256);
        // The written log holds the pack as the second leaf of a two-leaf tree.
        Assert.Equal(1, update.Transparency.LeafIndex);
        Assert.Equal(2, update.Transparency.TrustedHead.TreeSize);
    }

    [Fact]
    public void Load_SignatureCoversCanonicalFormNotLayout()
    {
        var sig = _packKey.SignBase64(Encoding.UTF8.GetBytes(CanonicalJson.Canonicalize(Pack)));
        // Newlines are flattened, packId is moved from near the front to the end, and a space is
        // appended. Key order and whitespace now differ from the signed text, yet Load still
        // accepts the signature because it verifies the canonical form.
        var relaidOut = Pack.Replace("\n", " ").Replace("\"packId\":\"test.pack\",", "") + " ";
        relaidOut = relaidOut.Insert(relaidOut.LastIndexOf('}'), ",\"packId\":\"test.pack\"");

        var loaded = RulePackLoader.Load(relaidOut, sig, new RulePackLoadOptions { TrustedKeys = _packKey.Keys });

        Assert.Equal(SignatureStatus.Valid, loaded.Signature);
    }

    [Fact]
    public void Load_RefusesUnsignedBadSignatureAndDowngrade()
    {
        var sig = _packKey.SignBase64(Encoding.UTF8.GetBytes(CanonicalJson.Canonicalize(Pack)));
        var keys = new RulePackLoadOptions { TrustedKeys = _packKey.Keys };

        // A missing signature is refused even though trusted keys are set.
        Assert.Throws<RulePackException>(() => RulePackLoader.Load(Pack, null, keys));
        // Installed 1.10.0 compares above pack 1.2.0 as a Version (10 > 2), even though as a
        // string "1.10.0" sorts before "1.2.0", so loading counts as a downgrade.
        Assert.Throws<RulePackException>(() => RulePackLoader.Load(Pack, sig,
            new RulePackLoadOptions { TrustedKeys = _packKey.Keys, InstalledVersion = new Version(1, 10, 0) }));
        // A whitespace-only signature is accepted only with the development flag, and it is
        // reported as UnsignedDevelopment rather than thrown.
        Assert.Equal(SignatureStatus.UnsignedDevelopment,
            RulePackLoader.Load(Pack, " ", new RulePackLoadOptions { AllowUnsignedForDevelopment = true }).Signature);
    }

    [Fact]
    public void LoadBundled_RefusesTamperedPack()
    {
        var packPath = TestSigning.WriteRulesDir(_dir, Pack, _packKey, _logKey);

        // Editing the version after signing changes the canonical bytes, so the signature check is
        // the failure that surfaces.
        File.WriteAllText(packPath, Pack.Replace("1.2.0", "1.3.0"));
        Assert.Equal("Rule pack signature is invalid.", Assert.Throws<RulePackException>(() => LoadBundled()).Message);
    }

    [Fact]
    public void LoadBundled_RefusesBadInclusionProofAndForeignLogKey()
    {
        TestSigning.WriteRulesDir(_dir, Pack, _packKey, _logKey);
        var proofPath = Path.Combine(_dir, "transparency", "default.rulepack.proof.json");
        var proof = File.ReadAllText(proofPath);

        // Pointing the proof at leaf 0 means the audit path no longer rebuilds the signed root,
        // which is reported as "not-included".
        File.WriteAllText(proofPath, proof.Replace("\"leafIndex\":1", "\"leafIndex\":0"));
        Assert.Equal(["not-included"], Assert.Throws<RulePackException>(() => LoadBundled()).Errors);

        // With the proof restored, the only fault left is the log key. A fresh TestSigning fails
        // the tree head check, and that error surfaces as TransparencyException, not
        // RulePackException.
        File.WriteAllText(proofPath, proof);
        Assert.Throws<TalbeLio.Core.Transparency.TransparencyException>(
            () => ReleaseTrust.LoadBundled(_dir, _packKey.Keys, new TestSigning().Keys));
    }

    [Fact]
    public void LoadUpdate_RefusesProofForAnotherPack()
    {
        // The proof is written for a 1.3.0 pack, while the 1.2.0 Pack is signed and loaded. The
        // proof's pack hash therefore differs from the loaded pack's canonical SHA-256, giving
        // pack-hash-mismatch.
        var other = Pack.Replace("1.2.0", "1.3.0");
        TestSigning.WriteRulesDir(_dir, other, _packKey, _logKey);
        var proof = File.ReadAllText(Path.Combine(_dir, "transparency", "default.rulepack.proof.json"));
        var sig = _packKey.SignBase64(Encoding.UTF8.GetBytes(CanonicalJson.Canonicalize(Pack)));

        var e = Assert.Throws<RulePackException>(() => RulePackLoader.LoadUpdate(Pack, sig, proof,
            new RulePackTransparencyGate { LogKeys = _logKey.Keys }, new RulePackLoadOptions { TrustedKeys = _packKey.Keys }));

        Assert.Equal(["pack-hash-mismatch"], e.Errors);
    }
}
