/*
 * Tests the Merkle helpers and how a trusted tree head may advance. The static fields build a
 * three-leaf tree by hand: Root2 hashes a with b, and Root3 hashes Root2 with c. Advance parses a
 * signed tree head from the log signer and passes it, with the log's keys, to AdvanceTrustedHead.
 * The tests check that a head only moves forward with a valid consistency proof, and each reason
 * code for refusal.
 */
using System.Text.Json;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Tests.Core;

public class TransparencyTests
{
    private static readonly string A = Merkle.LeafHash("a"u8), B = Merkle.LeafHash("b"u8), C = Merkle.LeafHash("c"u8);
    private static readonly string Root2 = Merkle.NodeHash(A, B), Root3 = Merkle.NodeHash(Root2, C);
    /// <summary>
    /// Read once, so every head in the class is timed relative to it. The last test's two-day
    /// offsets are measured from this value.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly TestSigning _log = new("log");

    [Fact]
    public void Merkle_VerifiesInclusionAndConsistency()
    {
        Assert.Equal(Root3, Merkle.RootFromLeafHashes([A, B, C]));
        // The path for A at index 0 is B, then C. NodeHash(A, B) gives Root2, and NodeHash(Root2,
        // C) gives Root3.
        Assert.True(Merkle.VerifyInclusion(A, 0, 3, [B, C], Root3));
        // C at index 2 has a single sibling, Root2, because the left subtree already covers leaves
        // 0 and 1.
        Assert.True(Merkle.VerifyInclusion(C, 2, 3, [Root2], Root3));
        // Going from size 2 to size 3 needs only C, since NodeHash(Root2, C) = Root3 with Root2
        // already trusted.
        Assert.True(Merkle.VerifyConsistency(2, 3, Root2, Root3, [C]));

        // Failure cases in order: the wrong leaf for index 0, a path one hash short, an index
        // equal to the tree size, a wrong old root, and sizes that shrink.
        Assert.False(Merkle.VerifyInclusion(B, 0, 3, [B, C], Root3));
        Assert.False(Merkle.VerifyInclusion(A, 0, 3, [B], Root3));
        Assert.False(Merkle.VerifyInclusion(A, 3, 3, [B, C], Root3));
        Assert.False(Merkle.VerifyConsistency(2, 3, A, Root3, [C]));
        Assert.False(Merkle.VerifyConsistency(3, 2, Root3, Root2, [C]));
    }

    private TrustedHead Advance(TrustedHead? prev, string sthJson, IReadOnlyList<string>? consistency = null, TimeSpan? maxAge = null)
    {
        using var doc = JsonDocument.Parse(sthJson);
        return TransparencyClient.AdvanceTrustedHead(prev, doc.RootElement, consistency, _log.Keys, maxAge: maxAge);
    }

    [Fact]
    public void AdvanceTrustedHead_MovesForwardOnlyByConsistencyProof()
    {
        // PinnedHead accepts a signed head as the first trust anchor, with no earlier head to
        // check against.
        var head2 = TransparencyClient.PinnedHead(_log.SignedTreeHead(2, Root2, Now - 1000), _log.Keys);

        var head3 = Advance(head2, _log.SignedTreeHead(3, Root3, Now), [C]);

        // The new head keeps the default log id and takes the new size, root and timestamp.
        Assert.Equal(new TrustedHead(TransparencyClient.DefaultLogId, 3, Root3, Now), head3);
    }

    [Fact]
    public void AdvanceTrustedHead_RefusesForksRollbacksAndBadHeads()
    {
        var head2 = new TrustedHead(TransparencyClient.DefaultLogId, 2, Root2, Now - 1000);
        string Code(Action a) => Assert.Throws<TransparencyException>(a).Code;

        // From head2 (size 2, Now-1000): size 3 without a proof gives proof-missing, and [A] as
        // the proof gives proof-invalid. Size 2 with another root is split-view, and size 1 is
        // tree-shrunk. A valid proof with timestamp Now-2000, older than head2, is
        // timestamp-regressed.
        Assert.Equal("consistency-proof-missing", Code(() => Advance(head2, _log.SignedTreeHead(3, Root3, Now))));
        Assert.Equal("consistency-proof-invalid", Code(() => Advance(head2, _log.SignedTreeHead(3, Root3, Now), [A])));
        Assert.Equal("split-view", Code(() => Advance(head2, _log.SignedTreeHead(2, A, Now))));
        Assert.Equal("tree-shrunk", Code(() => Advance(head2, _log.SignedTreeHead(1, A, Now))));
        Assert.Equal("timestamp-regressed", Code(() => Advance(head2, _log.SignedTreeHead(3, Root3, Now - 2000), [C])));
        // A head signed by an unrelated key fails before any size or proof check is reached.
        Assert.Equal("sth-signature-invalid", Code(() => Advance(head2, new TestSigning().SignedTreeHead(3, Root3, Now))));
        Assert.Equal("log-id-mismatch", Code(() => Advance(head2, _log.SignedTreeHead(3, Root3, Now, "other.log"), [C])));
        // With no previous head, only freshness applies. Two days ahead is in the future, and two
        // days back exceeds the one-day maxAge.
        Assert.Equal("timestamp-in-future", Code(() => Advance(null, _log.SignedTreeHead(3, Root3, Now + 2 * 86_400_000L))));
        Assert.Equal("sth-stale", Code(() => Advance(null, _log.SignedTreeHead(3, Root3, Now - 2 * 86_400_000L), maxAge: TimeSpan.FromDays(1))));
    }

    [Fact]
    public void TrustedHeadStore_RoundTripsAndNeverDropsBelowThePin()
    {
        var store = new TrustedHeadStore(Path.Combine(Directory.CreateTempSubdirectory("talbelio-head").FullName, "head.json"));
        var pin = new TrustedHead(TransparencyClient.DefaultLogId, 3, Root3, Now);

        // A stored head below the pin is loaded as saved, but Effective returns the size-3 pin, so
        // the stored size-2 head never takes effect.
        store.Save(new TrustedHead(TransparencyClient.DefaultLogId, 2, Root2, Now));

        Assert.Equal(new TrustedHead(TransparencyClient.DefaultLogId, 2, Root2, Now), store.Load());
        Assert.Equal(pin, TrustedHeadStore.Effective(store.Load(), pin));
    }
}
