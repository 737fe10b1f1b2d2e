/*
 * Tests that cleanup receipts built by CleanupReceipts.Build form a hash-linked, signed chain, and
 * that CleanupReceipt.Parse refuses malformed text. The shared options fix the device key seed,
 * the secret and the clock, so every build is deterministic. Input wraps item lists in one fixed
 * receipt envelope. AssertSealed recomputes the hash and checks the signature from the canonical
 * text alone, without trusting the builder's own fields.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalbeLio.Core.Json;
using TalbeLio.Core.Link;
using TalbeLio.Core.Receipt;

namespace TalbeLio.Tests.Core;

public class ReceiptTests
{
    /// <summary>
    /// The seed is the bytes 1 to 32 and Now is fixed, so both receipts in the chain derive the
    /// same device key and the same createdAt value.
    /// </summary>
    private static readonly ReceiptBuildOptions Opts = new()
    {
        DeviceKeySeed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(),
        DeviceSecret = new byte[32],
        Now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero),
    };

    /// <summary>
    /// Free space goes from 100 to 160 of 1000 bytes, which the first test expects as
    /// freeDeltaBytes 60. Skipped 1 is carried into totals.skipped.
    /// </summary>
    private static ReceiptInput Input(ReceiptItemInput[] items) => new()
    {
        Platform = "windows",
        Status = "completed",
        StartedAt = "2025-03-01T11:59:00.000Z",
        FinishedAt = "2025-03-01T12:00:00.000Z",
        RulePack = new ReceiptRulePack("core-rules", "1.2.0", new string('a', 64)),
        Items = items,
        Skipped = 1,
        Storage = (new ReceiptVolume(100, 1000), new ReceiptVolume(160, 1000)),
    };

    /// <summary>Hash is SHA-256 of the canonical receipt without hash/signature; the signature covers the same bytes.</summary>
    private static void AssertSealed(CleanupReceipt r)
    {
        // Removing hash and signature and then re-canonicalizing rebuilds exactly the bytes that
        // were hashed and signed. Any other serialization of the same object would give a
        // different digest.
        var o = JsonNode.Parse(r.Canonical)!.AsObject();
        o.Remove("hash");
        o.Remove("signature");
        byte[] body = Encoding.UTF8.GetBytes(CanonicalJson.Canonicalize(o.ToJsonString()));
        Assert.Equal(r.Hash, Convert.ToHexStringLower(SHA256.HashData(body)));
        // The public key is decoded as 32 bytes and the signature as 64 bytes, the Ed25519 sizes.
        Assert.True(LinkCrypto.Ed25519Verify(LinkEncoding.FromB64u(r.DevicePublicKey!, 32), body, LinkEncoding.FromB64u(r.Signature!, 64)));
    }

    [Fact]
    public void Chain_of_two_builds_parses_and_links()
    {
        // Items are temp.user safe 10 and 5 and logs.old review 7. That gives totals of 22 bytes
        // and 3 items, a safe riskMix of 15 bytes over 2 items, and two rules entries for the two
        // distinct rule ids.
        var first = CleanupReceipts.Build(Input([new("temp.user", "safe", 10, @"C:\a"), new("temp.user", "safe", 5, @"C:\b"),
            new("logs.old", "review", 7, @"C:\c")]), null, Opts);
        // Passing the first receipt as predecessor makes this one seq 2, with prevHash equal to
        // first.Hash.
        var second = CleanupReceipts.Build(Input([new("temp.user", "safe", 1, @"C:\d")]), first, Opts);

        // Parse is whitespace-insensitive and yields the builder's canonical text.
        var parsed = CleanupReceipt.Parse(JsonNode.Parse(first.Canonical)!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Assert.Equal(first.Canonical, parsed.Canonical);
        Assert.Equal(CleanupReceipts.DevicePublicKey(Opts.DeviceKeySeed!), parsed.DevicePublicKey);
        AssertSealed(first);
        AssertSealed(CleanupReceipt.Parse(second.Canonical));

        var doc = JsonNode.Parse(first.Canonical)!;
        // A receipt with no predecessor starts at seq 1, and its prevHash is 64 zero hex
        // characters.
        Assert.Equal((1L, new string('0', 64)), ((long)doc["seq"]!, (string)doc["prevHash"]!));
        Assert.Equal("{\"bytes\":22,\"items\":3,\"skipped\":1}", doc["totals"]!.ToJsonString());
        Assert.Equal("{\"bytes\":15,\"items\":2}", doc["riskMix"]!["safe"]!.ToJsonString());
        Assert.Equal(2, doc["rules"]!.AsArray().Count);
        Assert.Equal(60, (long)doc["storage"]!["freeDeltaBytes"]!);
        Assert.Equal(3, (long)doc["itemCommitment"]!["count"]!);

        var next = JsonNode.Parse(second.Canonical)!;
        Assert.Equal(2, second.Seq);
        Assert.Equal(first.Hash, (string)next["prevHash"]!);
    }

    [Fact]
    public void Bad_receipts_are_refused()
    {
        var r = CleanupReceipts.Build(Input([new("temp.user", "safe", 10, @"C:\a")]), null, Opts);

        // Duplicate keys, schema breaches and signatures without a device key are refused.
        foreach (var bad in new[]
        {
            r.Canonical.Replace("{\"createdAt\"", "{\"seq\":9,\"createdAt\""),
            r.Canonical.Replace("\"seq\":1", "\"seq\":1.0"),
            Regex.Replace(r.Canonical, "\"device\":\\{[^}]*\\},", ""),
            "{",
        })
        {
            // The repeated seq key, seq written as 1.0, the device object stripped while the
            // signature stays, and truncated JSON all report the same code "decode", not distinct
            // codes.
            Assert.Equal("decode", Assert.Throws<ReceiptException>(() => CleanupReceipt.Parse(bad)).Code);
        }

        // Input outside the schema (an "info" risk) is rejected at build time.
        Assert.Equal("invalid-input", Assert.Throws<ReceiptException>(
            () => CleanupReceipts.Build(Input([new("temp.user", "info", 1, @"C:\a")]), r, Opts)).Code);
    }
}
