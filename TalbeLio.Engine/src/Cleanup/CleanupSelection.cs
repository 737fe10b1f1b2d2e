using TalbeLio.Core.Model;

namespace TalbeLio.Engine.Cleanup;

/// <summary>Turns preview selections into the typed quarantine request. Selection order is preserved,
/// so this is the one place that decides which request leads when a folder holds both ordinary and
/// confirmed user-media items — ordinary items go first and the user-media call is explicit rather than implied.</summary>
public static class CleanupSelection
{
    /// <param name="rootOf">Workspace root containing a candidate's Root target (service layer owns this fact).</param>
    public static IReadOnlyList<QuarantineRequest> Build(
        IEnumerable<Finding> ruleSelected,
        IEnumerable<Finding> confirmedUserMediaItems,
        Func<Finding, string> rootOf)
    {
        var requests = new List<QuarantineRequest>();
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);

        // An ordinary item listed first claims its path, so the same path later in the user-media
        // list is skipped and is never sent with UserMediaItemConfirmed.
        foreach (var item in ruleSelected)   // machine-cleanable tier first, always
        {
            // User-media findings are never taken from the rule-selected list; they enter only
            // through the explicit confirmation list.
            if (item.UserMedia || !seenPaths.Add(item.File.Path)) continue;
            // A null root drops the item silently.
            if (rootOf(item) is { } root)
                requests.Add(new QuarantineRequest(root, item, UserConfirmed: true, UserMediaItemConfirmed: false));
        }
        foreach (var item in confirmedUserMediaItems)
        {
            if (!item.UserMedia || !seenPaths.Add(item.File.Path)) continue;
            if (rootOf(item) is { } root)
                requests.Add(new QuarantineRequest(root, item, UserConfirmed: true, UserMediaItemConfirmed: true));
        }
        return requests;
    }
}
