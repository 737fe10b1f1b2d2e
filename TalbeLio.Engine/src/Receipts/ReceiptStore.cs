using TalbeLio.Core.Model;
using TalbeLio.Core.Receipt;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Transparency;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.Security;

namespace TalbeLio.Engine.Receipts;

/// <summary>Device-local, append-only cleanup receipt chain stored as receipts.jsonl.</summary>
public sealed class ReceiptStore
{
    /// <summary>
    /// Entropy strings bind each secret file to its purpose; changing them likely makes existing
    /// key files unreadable.
    /// </summary>
    private static readonly byte[] KeyEntropy = "SafeCleanup receipt device key v1"u8.ToArray();
    private static readonly byte[] SecretEntropy = "SafeCleanup receipt item secret v1"u8.ToArray();

    /// <summary>
    /// Serialises reads and appends so Append's read of the last receipt and its write cannot
    /// interleave within this instance.
    /// </summary>
    private readonly object _gate = new();

    public ReceiptStore(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }
    public string ChainPath => Path.Combine(Directory, "receipts.jsonl");

    private byte[] DeviceKeySeed() =>
        LocalSecretFile.LoadOrCreate(Path.Combine(Directory, "device-key.bin"), 32, KeyEntropy);

    private byte[] ItemSecret() =>
        LocalSecretFile.LoadOrCreate(Path.Combine(Directory, "item-secret.bin"), 32, SecretEntropy);

    /// <summary>
    /// Loading the seed creates device-key.bin on first call.
    /// </summary>
    public string DevicePublicKey() => CleanupReceipts.DevicePublicKey(DeviceKeySeed());

    public IReadOnlyList<CleanupReceipt> All()
    {
        lock (_gate)
        {
            var list = new List<CleanupReceipt>();
            if (!File.Exists(ChainPath))
            {
                return list;
            }
            // Blank and unparseable lines are skipped, so receipts written after a damaged line are
            // still returned.
            foreach (var line in File.ReadLines(ChainPath, System.Text.Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    list.Add(CleanupReceipt.Parse(line));
                }
                catch (ReceiptException)
                {
                    continue; // a damaged line is ignored on read
                }
            }
            return list;
        }
    }

    public CleanupReceipt? Last() => All().LastOrDefault();

    public CleanupReceipt Append(ReceiptInput input, DateTimeOffset? now = null)
    {
        lock (_gate)
        {
            // The new receipt chains to the last readable receipt; lock is re-entrant, so calling
            // All here is fine.
            var previous = Last();
            // The item secret file is only loaded or created when there is at least one item and
            // every item has a path.
            bool needsItemSecret = input.Items is { Count: > 0 } items
                && items.All(i => !string.IsNullOrEmpty(i.Path));
            var receipt = CleanupReceipts.Build(input, previous, new ReceiptBuildOptions
            {
                DeviceKeySeed = DeviceKeySeed(),
                DeviceSecret = needsItemSecret ? ItemSecret() : null,
                Now = now,
            });
            // Directory is created before opening the file, since opening it needs an existing
            // folder.
            LocalSecretFile.CreatePrivateDirectory(Directory);
            using FileStream stream = new(ChainPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            // The last byte is read, which leaves the stream at the end; a last line cut short by a
            // crash is ended first, so the receipt starts a line of its own.
            stream.Seek(Math.Max(0, stream.Length - 1), SeekOrigin.Begin);
            bool torn = stream.ReadByte() is not (-1 or '\n');
            // One canonical receipt per line with a trailing newline, matching the line-based
            // reader.
            byte[] line = System.Text.Encoding.UTF8.GetBytes((torn ? "\n" : "") + receipt.Canonical + "\n");
            stream.Write(line);
            // Flushes to disk before returning so a returned receipt is durable.
            stream.Flush(flushToDisk: true);
            return receipt;
        }
    }

    /// <summary>Map a post-cleanup operation result to receipt input. Only quarantined items with a matching
    /// finding are included; returns null when none remain.</summary>
    public static ReceiptInput? InputFor(
        OperationResult result,
        IReadOnlyList<Finding> findings,
        LoadedRulePack pack,
        PackTransparencyResult? transparency,
        long? volumeTotalBytes,
        string platform = "windows")
    {
        // Paths match case-insensitively; for duplicate paths the first finding wins.
        var byPath = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in findings)
        {
            byPath.TryAdd(f.File.Path, f);
        }

        var items = new List<ReceiptItemInput>();
        foreach (var item in result.Items)
        {
            // Only quarantined items with a matching finding are recorded; everything else counts as
            // skipped.
            if (item.Outcome != ItemOutcome.Quarantined || !byPath.TryGetValue(item.Path, out var finding))
            {
                continue;
            }
            items.Add(new ReceiptItemInput(finding.RuleId, finding.Risk.ToWire(), finding.File.SizeBytes, item.Path));
        }
        if (items.Count == 0)
        {
            return null;
        }

        (ReceiptVolume, ReceiptVolume)? storage = result.FreeBytesBefore is { } freeBefore
            && result.FreeBytesAfter is { } freeAfter
            && volumeTotalBytes is { } total && total >= Math.Max(freeBefore, freeAfter)
                ? (new ReceiptVolume(freeBefore, total), new ReceiptVolume(freeAfter, total))
                : null;

        return new ReceiptInput
        {
            Platform = platform,
            Kind = "cleanup",
            Status = result.Status,
            StartedAt = CleanupReceipts.IsoNow(result.StartedAt),
            FinishedAt = CleanupReceipts.IsoNow(result.FinishedAt < result.StartedAt ? result.StartedAt : result.FinishedAt),
            RulePack = new ReceiptRulePack(
                pack.Pack.PackId,
                pack.Pack.Version,
                pack.CanonicalSha256,
                transparency is null ? null : new ReceiptTransparencyRef(
                    transparency.TrustedHead.LogId,
                    transparency.LeafIndex,
                    transparency.TrustedHead.TreeSize,
                    transparency.TrustedHead.RootHash)),
            Items = items,
            Skipped = result.Items.Count - items.Count,
            Storage = storage,
        };
    }
}
