using TalbeLio.Core.Model;

namespace TalbeLio.Engine.Browsers;

public sealed record PrivacyItem(BrowserProfile Profile, PrivacyItemKind Kind, IReadOnlyList<FileSnapshot> Files)
{
    public long Bytes => Files.Sum(f => f.ReclaimableBytes);
    /// <summary>
    /// Only the default kind counts as Low risk; every other kind is High, and an empty list sums
    /// to zero bytes.
    /// </summary>
    public Risk Risk => Kind != default(PrivacyItemKind)
        ? Risk.High
        : Risk.Low;
    public bool SharedWithBookmarks { get; init; }
}
