using System.Text.Json;

namespace TalbeLio.Core.Transparency;

/// <summary>
/// Persistence for the client's trusted head.
/// Load failure is empty state; <see cref="Effective"/> refuses to let a
/// planted file roll the head back below the pin.
/// </summary>
public sealed class TrustedHeadStore(string path)
{
    public string Path { get; } = path;

    public TrustedHead? Load()
    {
        try
        {
            return File.Exists(Path) ? TrustedHead.FromJson(File.ReadAllText(Path)) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException)
        {
            // This is safe to treat as a first run only because Effective puts the pin back as the
            // floor.
            return null; // malformed/unreadable → treated as first run
        }
    }

    public void Save(TrustedHead head)
    {
        // If the directory already exists this does nothing; the write then goes through a
        // temporary file.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, head.ToJson());
        // Rename-over-replace means a crash leaves either the old file or the new one, never a
        // half-written head.
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>Pinned floor: never let a rolled-back file shrink below the pin.</summary>
    public static TrustedHead Effective(TrustedHead? stored, TrustedHead pinned) =>
        stored is null || stored.LogId != pinned.LogId || stored.TreeSize < pinned.TreeSize ? pinned : stored;
}
