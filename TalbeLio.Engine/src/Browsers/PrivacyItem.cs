using TalbeLio.Core.Model;

namespace TalbeLio.Engine.Browsers;

public sealed record PrivacyItem(BrowserProfile Profile, PrivacyItemKind Kind, IReadOnlyList<FileSnapshot> Files)
{
    public long Bytes => Files.Sum(f => f.ReclaimableBytes);
    /// <summary>
    /// Only the default kind (Cache) counts as Safe; every other kind is Caution, and an empty list sums
    /// to zero bytes.
    /// </summary>
    public Risk Risk => Kind != PrivacyItemKind.Cache
        ? Risk.Caution
        : Risk.Safe;
    public bool SharedWithBookmarks { get; init; }
}
