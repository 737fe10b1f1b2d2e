namespace TalbeLio.Engine.IO;

/// <summary>One directory entry as the filesystem reported it; links are never resolved.</summary>
public sealed record FsEntry(
    string FullPath,
    string Name,
    bool IsDirectory,
    long Length,
    DateTimeOffset LastWriteUtc,
    FileAttributes Attributes,
    bool IsLink)
{
    /// <summary>
    /// Offline or Cloud Files placeholder attributes that cleanup leaves alone
    /// (OFFLINE|RECALL_ON_OPEN|PINNED|UNPINNED|RECALL_ON_DATA_ACCESS).
    /// </summary>
    public const FileAttributes CloudMask = (FileAttributes)0x005C_1000;

    public bool IsCloudPlaceholder => (Attributes & CloudMask) != 0;
}
