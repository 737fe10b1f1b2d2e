/*
 * Computes SHA-256 Merkle tree hashes with a 0x00 prefix for leaves and 0x01 for nodes, builds a
 * root from hex leaf hashes, and checks inclusion and consistency proofs. Public methods use
 * lowercase hex strings, and private helpers use raw 32-byte arrays. RootFromLeafHashes and
 * NodeHash throw on bad hex, but both verifiers return false instead. Both verifiers use fn for
 * the node being rebuilt and sn for the last node of the current level, and halve them at each
 * level.
 */
using System.Security.Cryptography;

namespace TalbeLio.Core.Transparency;

public static class Merkle
{
    /// <summary>
    /// This is 2^53 - 1, the largest integer a double holds exactly, and ValidSize rejects sizes
    /// and indices above it.
    /// </summary>
    public const long MaxSafeInteger = 9007199254740991;

    public static bool IsHash(string? s)
        => s is not null && s.Length == 64 && s.All(c =>
            (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    /// <summary>SHA256(0x00 || data) — raw bytes.</summary>
    public static byte[] LeafHashBytes(ReadOnlySpan<byte> data)
    {
        byte[] buf = new byte[1 + data.Length];
        data.CopyTo(buf.AsSpan(1));
        return SHA256.HashData(buf);
    }

    /// <summary>SHA256(0x01 || left || right) — raw bytes.</summary>
    public static byte[] NodeHashBytes(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        byte[] buf = new byte[65];
        buf[0] = 0x01;
        left.CopyTo(buf.AsSpan(1, 32));
        right.CopyTo(buf.AsSpan(33, 32));
        return SHA256.HashData(buf);
    }

    public static string LeafHash(ReadOnlySpan<byte> data)
        => Convert.ToHexStringLower(LeafHashBytes(data));

    public static string NodeHash(string leftHex, string rightHex)
        => Convert.ToHexStringLower(NodeHashBytes(FromHex(leftHex), FromHex(rightHex)));

    private static byte[] FromHex(string h)
    {
        if (!IsHash(h)) throw new ArgumentException("not a 32-byte lowercase hex hash");
        return Convert.FromHexString(h);
    }

    /// <summary>
    /// Returns the largest power of two strictly below n when n is 2 or more, so n=5 gives 4, n=4
    /// gives 2 and n=2 gives 1.
    /// </summary>
    private static long SplitPoint(long n)
    {
        long k = 1;
        while (k * 2 < n) k *= 2;
        return k;
    }

    /// <summary>
    /// Hashes the half-open range [lo, hi). An empty range hashes empty input, and a single entry
    /// is returned as it is because it is already a leaf hash. Five leaves split into the first
    /// four and the last one.
    /// </summary>
    private static byte[] Mth(IReadOnlyList<byte[]> leaves, int lo, int hi)
    {
        int len = hi - lo;
        if (len == 0) return SHA256.HashData(ReadOnlySpan<byte>.Empty);
        if (len == 1) return leaves[lo];
        int k = (int)SplitPoint(len);
        return NodeHashBytes(Mth(leaves, lo, lo + k), Mth(leaves, lo + k, hi));
    }

    public static string RootFromLeafHashes(IReadOnlyList<string> leafHashes, int? size = null)
    {
        // A smaller size gives the root of that prefix of the list, and FromHex throws
        // ArgumentException on any entry that is not a lowercase hash.
        int n = size ?? leafHashes.Count;
        if (n < 0 || n > leafHashes.Count) throw new ArgumentOutOfRangeException(nameof(size));
        var leaves = leafHashes.Take(n).Select(FromHex).ToList();
        return Convert.ToHexStringLower(Mth(leaves, 0, n));
    }

    private static List<byte[]>? SafeHashes(IReadOnlyList<string>? proof)
    {
        if (proof is null) return null;
        var list = new List<byte[]>(proof.Count);
        foreach (var p in proof)
        {
            if (!IsHash(p)) return null;
            list.Add(Convert.FromHexString(p));
        }
        return list;
    }

    private static bool ValidSize(long n) => n >= 0 && n <= MaxSafeInteger;

    /// <summary>RFC 9162 inclusion verification. Never throws on malformed input.</summary>
    public static bool VerifyInclusion(string leafHashHex, long index, long size,
                                       IReadOnlyList<string> proof, string rootHex)
    {
        if (!IsHash(leafHashHex) || !IsHash(rootHex) || !ValidSize(index) || !ValidSize(size))
            return false;
        if (index >= size) return false;
        List<byte[]>? hashes = SafeHashes(proof);
        if (hashes is null) return false;

        // For example, with index 2, size 3 and proof [h01], fn equals sn, so r = node(h01, leaf).
        // The loop lifts fn and sn to 1, both then shift to 0, and r is compared with the root.
        long fn = index, sn = size - 1;
        byte[] r = Convert.FromHexString(leafHashHex);
        foreach (byte[] p in hashes)
        {
            if (sn == 0) return false;
            // An odd fn is a right child, and an fn equal to sn is the last node of its level with
            // no right sibling, so both cases take the proof hash from the left.
            if ((fn & 1) == 1 || fn == sn)
            {
                r = NodeHashBytes(p, r);
                if ((fn & 1) == 0)
                {
                    while ((fn & 1) == 0 && fn != 0) { fn >>= 1; sn >>= 1; }
                }
            }
            else
            {
                r = NodeHashBytes(r, p);
            }
            fn >>= 1;
            sn >>= 1;
        }
        // Requiring sn to reach 0 rejects a proof too short to reach the root.
        return sn == 0 && r.AsSpan().SequenceEqual(Convert.FromHexString(rootHex));
    }

    public static bool VerifyConsistency(long size1, long size2, string root1Hex, string root2Hex,
                                         IReadOnlyList<string> proof)
    {
        if (!ValidSize(size1) || !ValidSize(size2) || !IsHash(root1Hex) || !IsHash(root2Hex))
            return false;
        List<byte[]>? given = SafeHashes(proof);
        if (given is null) return false;
        if (size1 == 0 || size1 > size2) return false;
        if (size1 == size2) return given.Count == 0 && root1Hex == root2Hex;
        if (given.Count == 0) return false;

        // When size1 is a power of two, the old root is itself a node of the new tree, so it is
        // placed first as the starting hash.
        List<byte[]> pathList = (size1 & (size1 - 1)) != 0 ? given : new List<byte[]>
        {
            Convert.FromHexString(root1Hex)
        }.Concat(given).ToList();

        long fn = size1 - 1, sn = size2 - 1;
        while ((fn & 1) == 1) { fn >>= 1; sn >>= 1; }
        // fr rebuilds the old root and sr the new one, both from the same start.
        byte[] fr = pathList[0], sr = pathList[0];

        for (int i = 1; i < pathList.Count; i++)
        {
            byte[] c = pathList[i];
            if (sn == 0) return false;
            if ((fn & 1) == 1 || fn == sn)
            {
                fr = NodeHashBytes(c, fr);
                sr = NodeHashBytes(c, sr);
                if ((fn & 1) == 0)
                {
                    while ((fn & 1) == 0 && fn != 0) { fn >>= 1; sn >>= 1; }
                }
            }
            else
            {
                // A right sibling lies past size1, so it only enters the new root. For size1 4 and
                // size2 5, fn and sn become 0 and 1, and the one proof hash c gives sr =
                // node(root1, c) while fr stays root1.
                sr = NodeHashBytes(sr, c);
            }
            fn >>= 1;
            sn >>= 1;
        }
        return sn == 0
            && fr.AsSpan().SequenceEqual(Convert.FromHexString(root1Hex))
            && sr.AsSpan().SequenceEqual(Convert.FromHexString(root2Hex));
    }
}
