using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLio.Engine.Cleanup;

/// <summary>
/// One record of the operation write-ahead log.
/// </summary>
/// <remarks>
/// Preconditions (size/mtime/file ID) travel in the `intent` record itself, so every
/// later state (`moved`, `restored`, `purged`) refers back to them.
/// </remarks>
public sealed record JournalRecord
{
    [JsonPropertyName("t")] public required string Type { get; init; }
    [JsonPropertyName("op")] public required string OperationId { get; init; }
    [JsonPropertyName("ts")] public required string Timestamp { get; init; }
    [JsonPropertyName("seq")] public int? Seq { get; init; }
    [JsonPropertyName("src")] public string? Source { get; init; }
    [JsonPropertyName("dst")] public string? Destination { get; init; }
    [JsonPropertyName("root")] public string? Root { get; init; }
    [JsonPropertyName("rule")] public string? RuleId { get; init; }
    [JsonPropertyName("risk")] public string? Risk { get; init; }

    // Precondition triple (intent).
    [JsonPropertyName("size")] public long? Size { get; init; }
    [JsonPropertyName("mtime")] public long? MtimeTicks { get; init; }
    [JsonPropertyName("fid")] public string? FileId { get; init; }

    [JsonPropertyName("to")] public string? RestoredTo { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("copied")] public bool? Copied { get; init; }
    [JsonPropertyName("recovered")] public bool? Recovered { get; init; }
}

/// <summary>
/// Append-only JSON-lines operation journal. Each record is flushed to disk as it
/// is appended — this is the recovery point.
/// </summary>
public sealed class Journal : IDisposable
{
    /// <summary>
    /// Nulls are omitted on write, so each record type only carries the fields it sets; single-line
    /// output is required because one record must occupy exactly one line.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    private readonly Lock _lock = new();
    private readonly FileStream _stream;

    /// <summary>
    /// Opening creates the parent directory if needed; a bare file name with no directory part
    /// makes GetDirectoryName return an empty string.
    /// </summary>
    public Journal(string path)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileShare.Read lets a reader open the log while this writer holds it; no other writer
        // can open it at the same time.
        _stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096,
            FileOptions.None);
        // If the previous record was cut off mid‑line (crash), start a fresh line so
        // the next record is not glued onto the partial one.
        if (_stream.Length > 0 && LastByte(path) != (byte)'\n') { _stream.WriteByte((byte)'\n'); _stream.Flush(true); }
    }

    public string Path { get; }

    public void Append(JournalRecord record)
    {
        // Serialization and UTF-8 encoding happen outside the lock, so only the write and flush
        // are serialized between threads.
        var line = JsonSerializer.Serialize(record, Options) + "\n";
        var bytes = Encoding.UTF8.GetBytes(line);
        // The lock keeps whole lines from interleaving when several threads append at once.
        using (_lock.EnterScope())
        {
            _stream.Write(bytes);
            // Crash safety: data must reach the disk, not just the page cache.
            _stream.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Reads every intact record. A line that does not parse (e.g. a partial
    /// trailing line from a crash) is skipped and reading continues — the journal
    /// is a recovery log, so it must not abort because it is damaged.
    /// </summary>
    public IReadOnlyList<JournalRecord> ReadAll() => Read(Path);

    public static IReadOnlyList<JournalRecord> Read(string path)
    {
        var records = new List<JournalRecord>();
        // A missing journal reads as empty rather than failing, so a first run has no operations.
        if (!File.Exists(path)) return records;

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines are expected, for example the newline Journal inserts after a cut-off
            // record.
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<JournalRecord>(line, Options);
                if (record is not null) records.Add(record);
            }
            catch (JsonException)
            {
                // A damaged/garbage line (e.g. a crash mid-write): skip it, keep
                // going. Stopping here would strand every later operation.
            }
        }
        return records;
    }

    /// <summary>
    /// Reports a newline for an empty file, so the caller adds no separator there.
    /// </summary>
    private static byte LastByte(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Guards Seek(-1), which would throw on a zero-length file.
        if (fs.Length == 0) return (byte)'\n';
        fs.Seek(-1, SeekOrigin.End);
        return (byte)fs.ReadByte();
    }

    public void Dispose() => _stream.Dispose();
}
