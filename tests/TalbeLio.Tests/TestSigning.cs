using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalbeLio.Core.Json;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Tests;

/// <summary>
/// A throwaway Ed25519 key pair for tests (never the baked release keys), plus writers for signed
/// tree heads and a signed, transparency-logged rules directory.
/// </summary>
internal sealed class TestSigning
{
    private readonly Ed25519PrivateKeyParameters _private;

    public TestSigning(string keyId = "test")
    {
        _private = new Ed25519PrivateKeyParameters(new SecureRandom());
        var pub = _private.GeneratePublicKey();
        PublicKeyRaw = pub.GetEncoded();
        var pem = PemEncoding.WriteString("PUBLIC KEY",
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).GetEncoded());
        Keys = [Ed25519PublicKey.FromPem(pem, keyId)];
    }

    public byte[] PublicKeyRaw { get; }
    public IReadOnlyList<Ed25519PublicKey> Keys { get; }

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public string SignBase64(byte[] message) => Convert.ToBase64String(Sign(message));

    /// <summary>A signed tree head object (as JSON text) of the default log, signed with this key.</summary>
    public string SignedTreeHead(long treeSize, string rootHash, long timestampMs, string logId = TransparencyClient.DefaultLogId) =>
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["kind"] = "sth",
            ["schemaVersion"] = 1,
            ["logId"] = logId,
            ["treeSize"] = treeSize,
            ["rootHash"] = rootHash,
            ["timestamp"] = timestampMs,
            ["keyId"] = Convert.ToHexStringLower(SHA256.HashData(PublicKeyRaw)),
            ["signature"] = SignBase64(TransparencyClient.SthSigningBytes(logId, treeSize, rootHash, timestampMs)),
        });

    /// <summary>
    /// Writes <c>default.rulepack.json</c>, its detached signature <c>default.rulepack.sig</c> (by
    /// <paramref name="packKey"/>), and <c>transparency/sth.json</c> plus
    /// <c>transparency/default.rulepack.proof.json</c>: the pack's entry is leaf 1 of a two-leaf log
    /// whose head <paramref name="logKey"/> signs. Returns the pack path.
    /// </summary>
    public static string WriteRulesDir(string dir, string packJson, TestSigning packKey, TestSigning logKey)
    {
        using var pack = JsonDocument.Parse(packJson);
        var root = pack.RootElement;
        var entry = new Dictionary<string, object>
        {
            ["type"] = "rulepack",
            ["packId"] = root.GetProperty("packId").GetString()!,
            ["version"] = root.GetProperty("version").GetString()!,
            ["publishedAt"] = root.GetProperty("publishedAt").GetString()!,
            ["packSha256"] = TransparencyClient.RulePackDigest(root),
        };
        var other = Merkle.LeafHash("other entry"u8);
        var leaf = Merkle.LeafHash(Encoding.UTF8.GetBytes(CanonicalJson.Serialize(entry)));
        var rootHash = Merkle.NodeHash(other, leaf);
        var sth = logKey.SignedTreeHead(2, rootHash, DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds());
        var bundle = new Dictionary<string, object>
        {
            ["kind"] = "proof-bundle",
            ["schemaVersion"] = 1,
            ["logId"] = TransparencyClient.DefaultLogId,
            ["entry"] = entry,
            ["leafIndex"] = 1,
            ["inclusionProof"] = new[] { other },
            ["sth"] = JsonDocument.Parse(sth).RootElement,
        };

        var tdir = Path.Combine(dir, "transparency");
        Directory.CreateDirectory(tdir);
        var packPath = Path.Combine(dir, "default.rulepack.json");
        File.WriteAllText(packPath, packJson);
        File.WriteAllText(Path.Combine(dir, "default.rulepack.sig"), packKey.SignBase64(CanonicalJson.CanonicalUtf8(root)));
        File.WriteAllText(Path.Combine(tdir, "sth.json"), sth);
        File.WriteAllText(Path.Combine(tdir, "default.rulepack.proof.json"), CanonicalJson.Serialize(bundle));
        return packPath;
    }
}
