using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace TalbeLio.Core.Link;

/// <summary>Duplicate finder over the link (protocol-link.md §5 external-hashes-v2): a Bloom round,
/// then candidate and full-tag list exchanges, then bye. Bloom filters are never forwarded.
/// RunAsync disposes the session when it is done.</summary>
public static class LinkDedupe {
    /// <summary>One blob msg carries ≤ 589 824 B of d so it fits the per-message cap; larger blobs
    /// ship as a chunk sequence (see BlobMessages/RecvBlobAsync).</summary>
    public const int BlobChunk = 576 * 1024;
    /// <summary>Hard cap on a reassembled blob: prevents chunking abuse.</summary>
    public const int MaxBlob = 64 * 1024 * 1024;

    /// <summary>k is fixed at 7, m = max(1024, 10·n bits rounded up to a byte). A peer m that does
    /// not match its declared n is rejected by ValidatePeerBloom (§5).</summary>
    public const int BloomK = 7;
    public const int BloomBitsPerItem = 10;
    public const int BloomMinBits = 1024;

    /// <summary>(m, k) for n items: m = max(1024, 10·n rounded up to a byte), k = 7.</summary>
    public static (long M, int K) BloomParams(long n) =>
        (Math.Max(BloomMinBits, (long)Math.Ceiling(n * (double)BloomBitsPerItem / 8) * 8), BloomK);

    /// <summary>k positions for a tag via double hashing over its own first 8 bytes. The tag is
    /// HMAC-derived and uniformly random, so no extra hash is needed.</summary>
    public static IEnumerable<long> BloomPositions(byte[] tag, long m, int k)
    {
        // Only the first 8 tag bytes feed the positions: h1 from bytes 0..3 and h2 from bytes
        // 4..7.
        ulong h1 = BinaryPrimitives.ReadUInt32BigEndian(tag.AsSpan(0, 4));
        // Forcing h2 odd keeps it from being zero, so the k probes never all land on h1.
        ulong h2 = BinaryPrimitives.ReadUInt32BigEndian(tag.AsSpan(4, 4)) | 1UL;
        // For m = 1024, h1 = 5 and h2 = 3, probes are 5, 8, 11, ... up to 23; the ulong sum cannot
        // overflow because h1, h2 and i are small.
        for (ulong i = 0; i < (ulong)k; i++)
            yield return (long)((h1 + i * h2) % (ulong)m);
    }

    /// <summary>Build the filter's bytes (bit p is bit p &amp; 7 of byte p &gt;&gt; 3, least significant first).</summary>
    public static byte[] BloomBuild(IEnumerable<byte[]> tags, long m, int k)
    {
        // BloomParams always gives a multiple of 8, so m / 8 bytes hold every bit with none to
        // spare.
        byte[] bits = new byte[m / 8];
        foreach (byte[] tag in tags)
            foreach (long pos in BloomPositions(tag, m, k))
                bits[pos >> 3] |= (byte)(1 << (int)(pos & 7));
        return bits;
    }

    /// <summary>
    /// Membership may give false positives but never false negatives; a position past the buffer
    /// counts as absent, not as an out-of-range error.
    /// </summary>
    public static bool BloomHas(byte[] bits, long m, int k, byte[] tag)
    {
        foreach (long pos in BloomPositions(tag, m, k))
            if ((pos >> 3) >= bits.Length || (bits[pos >> 3] & (1 << (int)(pos & 7))) == 0) return false;
        return true;
    }

    /// <summary>Enforce §5 peer-declaration rules: byte length m/8, k in 1..16, consistent m for n,
    /// and an implied-saturation guard: popcount ≤ k·n. Throws LinkException ("malformed" or "bad-bloom").</summary>
    public static void ValidatePeerBloom(byte[] bits, long m, long k, long n)
    {
        // These structural checks come first so the later m/n and popcount checks work on a
        // consistent buffer.
        if (m < 8 || m % 8 != 0 || m / 8 != bits.Length || k < 1 || k > 16)
            throw new LinkException("malformed", "bloom parameters");
        // The peer cannot pick its own m: it must be exactly what BloomParams gives for its
        // declared n, so an oversized or undersized filter is refused.
        if (m != BloomParams(n).M)
            throw new LinkException("bad-bloom", $"m={m} does not match n={n}");
        long pop = 0;
        foreach (byte b in bits) pop += BitOperations.PopCount(b);
        // Inserting n tags with k probes sets at most k·n bits, so a higher popcount means a
        // filter padded to match everything.
        if (pop > k * n) throw new LinkException("bad-bloom", $"{pop} bits set > k·n = {k * n}");
    }

    /// <summary>Split a payload into a chunk sequence (i = 0..., last); an empty payload still
    /// yields one message.</summary>
    public static List<Dictionary<string, object>> BlobMessages(
        string type, byte[] bytes, IReadOnlyDictionary<string, long>? meta = null)
    {
        // The sender enforces the same total cap that RecvBlobAsync applies on reassembly.
        if (bytes.Length > MaxBlob) throw new LinkException("blob-too-large", bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var outMsgs = new List<Dictionary<string, object>>();
        int offset = 0, i = 0;
        do
        {
            // take is an end offset, not a length; the final chunk may be short or, for an empty
            // payload, zero bytes.
            int take = Math.Min(bytes.Length, offset + BlobChunk);
            var m = LinkEncoding.Msg(type, ("i", i), ("last", take >= bytes.Length),
                                     ("d", LinkEncoding.B64u(bytes.AsSpan(offset, take - offset))));
            // Meta keys are repeated on every chunk, because the receiver checks they stay the
            // same across chunks.
            if (meta != null) foreach (var (k, v) in meta) m[k] = v;
            outMsgs.Add(m!);
            offset += BlobChunk; i++;
        } while (offset < bytes.Length);
        return outMsgs;
    }

    /// <summary>
    /// Reassembles a chunk sequence from BlobMessages: indexes must run 0, 1, 2... in order, every
    /// non-last chunk must be exactly BlobChunk bytes, and meta must not change.
    /// </summary>
    private static async Task<(byte[] Bytes, Dictionary<string, long>? Meta)> RecvBlobAsync(
        SecureChannel ch, string type, string[] metaKeys, CancellationToken ct)
    {
        var parts = new List<byte[]>();
        long total = 0;
        Dictionary<string, long>? meta = null;
        string[] allowed = new[] { "t", "i", "last", "d" }.Concat(metaKeys).ToArray();
        for (int i = 0; ; i++)
        {
            using LinkMessage msg = await ch.RecvAsync("decrypt-failed", ct).ConfigureAwait(false);
            if (msg.Type != type) throw new LinkException("unexpected-message", "expected " + type + ", got " + msg.Type);
            msg.OnlyKeys(allowed);
            if (msg.Int("i", 0, 1_048_576) != i) throw new LinkException("malformed", "chunk index");
            var cur = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (string k in metaKeys) cur[k] = msg.Int(k, 0, 536_870_912);
            // Meta is taken from the first chunk and then must match on each later one.
            if (meta != null && metaKeys.Any(k => meta[k] != cur[k])) throw new LinkException("malformed", "meta changed between chunks");
            meta = cur;
            byte[] d = LinkEncoding.FromB64u(msg.StrOrNull("d")!);
            bool last = msg.Bool("last");
            if (d.Length > BlobChunk || (!last && d.Length != BlobChunk))
                throw new LinkException("malformed", "chunk size");
            total += d.Length;
            // The running total is checked per chunk, so an endless stream of full chunks fails
            // before more than MaxBlob is buffered.
            if (total > MaxBlob) throw new LinkException("blob-too-large", total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            parts.Add(d);
            if (last) return (LinkEncoding.Concat(parts.ToArray()), meta);
        }
    }

    /// <summary>Byte-wise (= big-endian numeric) compare of two 16-byte tags.</summary>
    public static int CompareTags(byte[] a, byte[] b) => a.AsSpan().SequenceCompareTo(b);

    private static List<byte[]> SortedUnique(IEnumerable<byte[]> tags)
    {
        var s = tags.ToList();
        s.Sort(CompareTags);
        // Duplicates sit next to each other after sorting, so comparing each tag with its
        // predecessor removes them.
        return s.Where((t, i) => i == 0 || CompareTags(t, s[i - 1]) != 0).ToList();
    }

    /// <summary>Strict parse: length % 16 == 0, strictly ascending, else LinkException{"non-canonical"}.</summary>
    public static List<byte[]> ParseTagList(byte[] bytes)
    {
        if (bytes.Length % LinkCrypto.TagLength != 0) throw new LinkException("malformed", "tag list length");
        var outList = new List<byte[]>();
        for (int i = 0; i < bytes.Length; i += LinkCrypto.TagLength)
        {
            byte[] t = bytes[i..(i + LinkCrypto.TagLength)];
            // Strict ascent rules out duplicates and gives each tag set one canonical encoding.
            if (outList.Count > 0 && CompareTags(outList[^1], t) >= 0)
                throw new LinkException("non-canonical", "tag list not strictly ascending");
            outList.Add(t);
        }
        return outList;
    }

    /// <summary>Lowercase hex of bytes.</summary>
    private static string Hex(byte[] b) => Convert.ToHexStringLower(b);

    /// <summary>The dedupe exchange (§5): Bloom filter, candidate list, full-tag list, then bye.
    /// Disposes the session when done.</summary>
    public static async Task<DedupeResult> RunAsync(
        LinkSession session, LinkInventory inv, string deviceRole, CancellationToken ct = default)
    {
        SecureChannel ch = session.Channel;
        byte[] kTag = session.Keys.KTag;
        try
        {
            // Partial-tag groups (§5 rounds ①②).
            char me = session.Role == "initiator" ? 'I' : 'R', peer = me == 'I' ? 'R' : 'I';
            // Entries sharing a partial hash are grouped so each partial is tagged and sent once;
            // keyOrder keeps the groups in inventory order.
            var groups = new Dictionary<string, (List<LinkInventoryEntry> Entries, byte[] Own, string ExpectedPeer)>(StringComparer.Ordinal);
            var keyOrder = new List<string>();
            foreach (var e in inv.Entries)
            {
                string k = Hex(e.Partial);
                if (groups.TryGetValue(k, out var g)) g.Entries.Add(e);
                else { groups[k] = (new List<LinkInventoryEntry> { e }, LinkCrypto.PartialTag(kTag, me, e.Partial), Hex(LinkCrypto.PartialTag(kTag, peer, e.Partial))); keyOrder.Add(k); }
            }
            var all = keyOrder.Select(k => groups[k]).ToList();
            var ownPartialTags = SortedUnique(all.Select(g => g.Own));

            // ① → outbound.
            var (mA, kA) = BloomParams(ownPartialTags.Count);
            byte[] bitsA = BloomBuild(ownPartialTags, mA, kA);
            foreach (var m in BlobMessages("inv-bloom", bitsA, new Dictionary<string, long> { ["m"] = mA, ["k"] = kA, ["n"] = ownPartialTags.Count }))
                await ch.SendAsync(m, ct).ConfigureAwait(false);

            // ② ← inbound.
            var (pBits, pMeta) = await RecvBlobAsync(ch, "inv-bloom", new[] { "m", "k", "n" }, ct).ConfigureAwait(false);
            // Meta is non-null here: RecvBlobAsync returns only after at least one chunk, and
            // metaKeys is non-empty.
            long pm = pMeta!["m"]; long pk = pMeta["k"];
            ValidatePeerBloom(pBits!, pm, pk, pMeta["n"]);
            // Our groups whose predicted peer tag hits the peer's filter are kept; false positives
            // are settled in the later list exchanges.
            var candGroups = all.Where(g => BloomHas(pBits!, pm, (int)pk, Convert.FromHexString(g.ExpectedPeer))).ToList();

            // ③ → outbound.
            foreach (var m in BlobMessages("inv-cand", LinkEncoding.Concat(SortedUnique(candGroups.Select(g => g.Own)).ToArray())))
                await ch.SendAsync(m, ct).ConfigureAwait(false);
            // ④ ← inbound.
            var (candInB, _) = await RecvBlobAsync(ch, "inv-cand", Array.Empty<string>(), ct).ConfigureAwait(false);
            var peerCand = ParseTagList(candInB!).Select(Hex).ToHashSet(StringComparer.Ordinal);
            // Only groups that both sides listed as candidates go on to full hashing.
            var inter = candGroups.Where(g => peerCand.Contains(g.ExpectedPeer)).ToList();

            // Hash each member of the intersected groups (computing H_full where missing) and key it
            // by the peer's full tag; a Bloom false positive can only cost a hash, never a false match.
            var t2Map = new Dictionary<string, List<LinkInventoryEntry>>(StringComparer.Ordinal);
            var ownT2List = new List<byte[]>();
            int fullHashed = 0;
            // Full hashing can be slow, so keepalives run during it to hold the link open.
            using (ch.StartKeepalive())
            {
                foreach (var g in inter)
                    foreach (var e in g.Entries)
                    {
                        // fullHashed counts entries with no full hash yet, even when no
                        // ComputeFull is set; an entry still without one is skipped.
                        if (e.Full == null) { fullHashed++; if (e.ComputeFull != null) e.Full = await e.ComputeFull(ct).ConfigureAwait(false); }
                        if (e.Full == null) continue;
                        string t = Hex(LinkCrypto.FullTag(kTag, peer, e.Size, e.Full));
                        // Entries with identical size and full hash share one map key, and our own
                        // full tag goes out once per key.
                        if (!t2Map.TryGetValue(t, out var l)) { t2Map[t] = l = new List<LinkInventoryEntry>(); ownT2List.Add(LinkCrypto.FullTag(kTag, me, e.Size, e.Full)); }
                        l.Add(e);
                    }
            }
            var ownFull = SortedUnique(ownT2List);

            // ⑤ → outbound.
            foreach (var m in BlobMessages("inv-full", LinkEncoding.Concat(ownFull.ToArray())))
                await ch.SendAsync(m, ct).ConfigureAwait(false);
            // ⑥ ← inbound.
            var (fullInB, _) = await RecvBlobAsync(ch, "inv-full", Array.Empty<string>(), ct).ConfigureAwait(false);
            var peerFull = ParseTagList(fullInB!).Select(Hex).ToHashSet(StringComparer.Ordinal);

            // ⑦ bye in both directions closes the exchange.
            await ch.SendAsync(LinkEncoding.Msg("bye"), ct).ConfigureAwait(false);
            // Only a bare bye with no other fields is accepted.
            using (LinkMessage bye = await ch.RecvAsync("decrypt-failed", ct).ConfigureAwait(false))
            {
                if (bye.Type != "bye") throw new LinkException("unexpected-message", "expected bye, got " + bye.Type);
                bye.OnlyKeys("t");
            }

            // Confirmed matches sorted by their first local id; a phone also gets a removal
            // suggestion for each of them.
            var confirmedGroups = new List<LinkInventoryEntry>();
            foreach (var (k, l) in t2Map)
                if (peerFull.Contains(k)) confirmedGroups.AddRange(l);
            // Every entry is assumed to have at least one local id.
            confirmedGroups.Sort((a, b) => string.CompareOrdinal(a.LocalIds[0], b.LocalIds[0]));
            var confirmed = confirmedGroups.Select(e => new DedupeMatch(
                e.LocalIds.ToList(), e.Size, e.HardLinked)).ToList();
            var suggestions = deviceRole == "phone"
                ? confirmed.Select(c => new RemovalSuggestion(c.LocalIds, c.Size, c.Size, c.HardLinked)).ToList()
                : new List<RemovalSuggestion>();

            // keep lists every local id of the confirmed matches in ordinal order.
            var keep = confirmed.SelectMany(c => c.LocalIds).ToList();
            keep.Sort(string.CompareOrdinal);
            return new DedupeResult(confirmed, keep, suggestions,
                new DedupeStats(inv.Entries.Count, candGroups.Count, inter.Count, fullHashed,
                    confirmedGroups.Count, ch.Connection.BytesSent, ch.Connection.BytesReceived));
        }
        catch (LinkException e) { throw ch.Connection.Fail(e); }
        finally { session.Dispose(); }
    }

    /// <summary>partial(F) of an in-memory buffer: SHA-256 over the big-endian length and the whole
    /// buffer, or its first and last 64 KiB when it is longer than 128 KiB.</summary>
    public static byte[] PartialOfBuffer(byte[] buf)
    {
        // Buffers up to 128 KiB are hashed in full; above that the first and last 64 KiB never
        // overlap. The length prefix makes buffers that share those ends but differ in size give
        // different hashes.
        return buf.Length <= 131072
            ? LinkCrypto.Sha256(LinkEncoding.U64Be((ulong)buf.Length), buf)
            : LinkCrypto.Sha256(LinkEncoding.U64Be((ulong)buf.Length), buf[..65536], buf[^65536..]);
    }
}
